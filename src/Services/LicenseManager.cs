/*
 * Decides from local state alone whether the app runs as Pro, as a trial or as expired. Initialize
 * first looks for a stored license key: the registry value, then the second line of a hidden file
 * in the application data folder. It accepts the key only if its RSA signature verifies against
 * the public key in LicenseConfig. Otherwise EvaluateTrial reads a DPAPI-protected trial record
 * from the registry and from the first line of the same file, keeps the record with the earlier
 * first run, and writes it back to both. Activate verifies a pasted key and stores it in both
 * places. Storage helpers swallow their own errors.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using TeleprompterApp.Models;

namespace TeleprompterApp.Services;

/// <summary>
/// Local, fully offline licensing for one-time purchases (Gumroad license keys).
/// Keys are RSA-2048 signed; the app only ships the public key, so a key can only be
/// generated with the matching private key.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Per-user key; the values named by RegTrial and RegLicense hold the protected trial blob and
    /// the license key.
    /// </summary>
    private const string RegPath = @"Software\ElteRia Labs\TelePrompter Pro"; // HKCU
    private const string RegTrial = "t";
    private const string RegLicense = "k";
    /// <summary>
    /// The file keeps the same two values as the registry, one per line, so either store can
    /// restore the other.
    /// </summary>
    private const string FileName = ".license"; // second storage location (reinstall / uninstall durability)

    /// <summary>
    /// Stays Trial until Initialize or Activate sets it; DaysLeft is only computed by EvaluateTrial
    /// and stays 0 for Pro.
    /// </summary>
    public LicenseEdition Edition { get; private set; } = LicenseEdition.Trial;
    public int DaysLeft { get; private set; }
    public string? LicensedTo { get; private set; }

    public bool IsPro => Edition == LicenseEdition.Pro;
    public bool IsTrialActive => Edition == LicenseEdition.Trial;
    public bool IsExpired => Edition == LicenseEdition.Expired;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Teleprompter", FileName);

    // ---------- public API ----------

    public void Initialize()
    {
        // 1) A valid stored license wins.
        var key = ReadLicenseKey();
        // who is the display string TryValidateKey builds from the payload.
        if (key != null && TryValidateKey(key, out var who))
        {
            Edition = LicenseEdition.Pro;
            LicensedTo = who;
            return;
        }
        // 2) Otherwise run the trial clock.
        EvaluateTrial();
    }

    /// <summary>
    /// Returns a success flag and a user-facing message; a null key is treated as empty after
    /// trimming.
    /// </summary>
    public (bool ok, string message) Activate(string key)
    {
        key = (key ?? "").Trim();
        if (string.IsNullOrEmpty(key))
            return (false, "Please paste your license key.");

        if (!TryValidateKey(key, out var who))
            return (false, "This license key is not valid. Please check you copied it in full, or contact "
                           + LicenseConfig.SupportEmail + ".");

        // Both writes are best effort, so the in-memory Pro state is set even if neither store
        // could be written.
        WriteReg(RegLicense, key);
        WriteFile(key, isLicense: true);
        Edition = LicenseEdition.Pro;
        LicensedTo = who;
        return (true, $"Thank you! {LicenseConfig.ProductName} is now activated for {who}.");
    }

    // ---------- key validation (RSA-2048 / PKCS#1 v1.5 / SHA-256) ----------

    private bool TryValidateKey(string key, out string? who)
    {
        who = null;
        try
        {
            // Expected form is base64 payload, a dot, then base64 signature; base64 has no dots,
            // so exactly two parts are required.
            var parts = key.Trim().Split('.');
            if (parts.Length != 2) return false;
            var payloadBytes = Convert.FromBase64String(parts[0]);
            var sigBytes = Convert.FromBase64String(parts[1]);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(LicenseConfig.PublicKeyPem);
            // The signature covers the decoded payload bytes (the raw JSON), hashed with SHA-256
            // and padded with PKCS#1 v1.5.
            if (!rsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;

            // Default options match property names case-sensitively, so the JSON keys must read
            // Name, Email and so on.
            var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
            if (payload == null) return false;

            // Example: Name "A" and Email "a@b" give "A <a@b>"; a blank Name gives just "a@b".
            who = string.IsNullOrWhiteSpace(payload.Name) ? payload.Email : payload.Name + " <" + payload.Email + ">";
            return true;
        }
        catch
        {
            // Bad base64, an unreadable key block or invalid JSON all end here as an invalid key.
            return false;
        }
    }

    // ---------- trial clock (registry + file, mutual anti-rollback) ----------

    private sealed class TrialRecord
    {
        /// <summary>
        /// Both stamps are UTC, so time-zone changes do not move them.
        /// </summary>
        public DateTime FirstRunUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        /// <summary>
        /// Once set, this flag is saved with the record, so it survives later runs.
        /// </summary>
        public bool Tampered { get; set; }
    }

    /// <summary>
    /// The record from the most recent EvaluateTrial; only that method reads and writes it.
    /// </summary>
    private TrialRecord _trial = new();

    private void EvaluateTrial()
    {
        var now = DateTime.UtcNow;
        var fromReg = LoadRecord(ReadReg(RegTrial));
        var fromFile = LoadRecord(ReadFile());

        // Use the EARLIEST first-run across both stores (clock rollback doesn't extend the trial).
        TrialRecord? chosen = null;
        // Picking the earlier first run means deleting or resetting one store cannot restart the
        // trial while the other survives.
        foreach (var r in new[] { fromReg, fromFile })
            if (r != null && (chosen == null || r.FirstRunUtc < chosen.FirstRunUtc)) chosen = r;

        if (chosen == null)
        {
            chosen = new TrialRecord { FirstRunUtc = now, LastSeenUtc = now, Tampered = false };
        }
        else
        {
            // System clock moved backwards meaningfully → tampering.
            if (now < chosen.LastSeenUtc.AddMinutes(-5)) chosen.Tampered = true;
            // LastSeenUtc only moves forward. Example: last seen 12:00, now 11:56, so no tampering
            // and the stamp stays 12:00; now 11:54 sets Tampered.
            if (now > chosen.LastSeenUtc) chosen.LastSeenUtc = now;
        }
        _trial = chosen;
        // Written back on every evaluation, which also re-creates a store that was deleted.
        Persist(_trial);

        // Counts UTC calendar days, not elapsed hours. First run on day D at 23:59 and a check at
        // D+1 00:01 gives 1 day used, so 3 − 1 = 2 days left; from D+3 on, DaysLeft is 0.
        var daysUsed = (int)(now.Date - _trial.FirstRunUtc.Date).TotalDays;
        DaysLeft = Math.Max(0, LicenseConfig.TrialDays - daysUsed);

        // Expired if either the clock was rolled back or the days ran out.
        Edition = (!_trial.Tampered && DaysLeft > 0) ? LicenseEdition.Trial : LicenseEdition.Expired;
    }

    private void Persist(TrialRecord rec)
    {
        var json = Protect(JsonSerializer.Serialize(rec));
        WriteReg(RegTrial, json);
        WriteFile(json, isLicense: false);
    }

    /// <summary>
    /// Returns null for a missing value, bad base64, a blob another user protected, or invalid
    /// JSON.
    /// </summary>
    private static TrialRecord? LoadRecord(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try { return JsonSerializer.Deserialize<TrialRecord>(Unprotect(stored)); }
        catch { return null; }
    }

    // User-bound at-rest protection of the small trial blob (DPAPI).
    private static string Protect(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        // CurrentUser scope means only the same Windows user can decrypt the blob.
        return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }
    private static string Unprotect(string b64)
    {
        var data = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(b64), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(data);
    }

    // ---------- storage ----------

    private static string? ReadReg(string name)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            // A value of any non-string type reads as null.
            return k?.GetValue(name) as string;
        }
        catch { return null; }
    }
    private static void WriteReg(string name, string value)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RegPath);
            // CreateSubKey opens the key if it exists and creates it otherwise.
            k?.SetValue(name, value);
        }
        catch { /* best effort */ }
    }

    private static string? ReadFile()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var lines = File.ReadAllLines(FilePath);
            return lines.Length > 0 ? lines[0] : null; // line 0 = trial record
        }
        catch { return null; }
    }
    private static string? ReadLicenseKey()
    {
        // The registry copy takes precedence; the file copy is used only when the registry value
        // is missing or empty.
        var v = ReadReg(RegLicense);
        if (!string.IsNullOrEmpty(v)) return v;
        try
        {
            if (File.Exists(FilePath))
            {
                var lines = File.ReadAllLines(FilePath);
                // An empty second line means no key, not an empty key.
                return lines.Length > 1 && !string.IsNullOrEmpty(lines[1]) ? lines[1] : null;
            }
        }
        catch { }
        return null;
    }
    private static void WriteFile(string value, bool isLicense)
    {
        try
        {
            // Creates the shared Teleprompter folder if it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Two lines: [0] trial record, [1] license key.
            var lines = new string[] { "", "" };
            // Keeps the line not being written, so saving the trial never erases the key and the
            // reverse.
            if (File.Exists(FilePath))
            {
                var cur = File.ReadAllLines(FilePath);
                if (cur.Length > 0) lines[0] = cur[0];
                if (cur.Length > 1) lines[1] = cur[1];
            }
            // isLicense selects which of the two lines receives the new value.
            if (isLicense) lines[1] = value; else lines[0] = value;
            File.WriteAllLines(FilePath, lines);
            // soft-hide the file
            try { File.SetAttributes(FilePath, FileAttributes.Hidden); } catch { }
        }
        catch { /* best effort */ }
    }

    // ---------- payload model ----------
    private sealed class LicensePayload
    {
        /// <summary>
        /// Only Name and Email feed the display string; Name may be blank.
        /// </summary>
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string Edition { get; set; } = "Pro";
        public string Issued { get; set; } = "";
        public string Id { get; set; } = "";
    }
}
