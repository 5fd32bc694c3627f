/*
 * Drives LicenseManager through its .license file, whose first line is a Base64 DPAPI-protected
 * JSON trial record and whose second is the licence key. The tests cover the three-day trial
 * counted from the first run, a clock set back, keys signed with the wrong RSA key, and Activate
 * refusing bad input without writing it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TeleprompterApp.Models;
using TeleprompterApp.Services;
using Xunit;

namespace TeleprompterApp.Tests;

public class LicenseManagerTests : AppDataFolder
{
    private string LicenseFile => Path.Combine(AppFolder, ".license");

    /// <summary>Writes the .license file as LicenseManager does: [0] protected trial record, [1] key.</summary>
    private void WriteLicenseFile(DateTime firstRunUtc, DateTime lastSeenUtc, string key = "")
    {
        // The property names must match the record LicenseManager reads.
        var json = JsonSerializer.Serialize(new { FirstRunUtc = firstRunUtc, LastSeenUtc = lastSeenUtc, Tampered = false });
        // Protected for the current user with no extra entropy, then Base64 encoded.
        var record = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
        Directory.CreateDirectory(AppFolder);
        // The key line defaults to empty, meaning no key is stored.
        File.WriteAllLines(LicenseFile, new[] { record, key });
    }

    private static LicenseManager Started()
    {
        var lm = new LicenseManager();
        lm.Initialize();
        return lm;
    }

    [Fact]
    public void FirstStartBeginsTheTrialAndWritesAProtectedRecord()
    {
        var lm = Started();

        Assert.Equal(LicenseEdition.Trial, lm.Edition);
        // A first start gives the full three days.
        Assert.Equal(3, lm.DaysLeft);
        var record = File.ReadAllLines(LicenseFile)[0];
        // The field names must not appear in the file as plain text.
        Assert.DoesNotContain("FirstRunUtc", record);
        var plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(record), null, DataProtectionScope.CurrentUser));
        Assert.Contains("FirstRunUtc", plain);
    }

    [Theory]
    [InlineData(2, LicenseEdition.Trial, 1)]
    [InlineData(3, LicenseEdition.Expired, 0)]
    public void TrialCountsWholeUtcDaysSinceTheFirstRun(int daysAgo, LicenseEdition edition, int daysLeft)
    {
        var firstRun = DateTime.UtcNow.AddDays(-daysAgo);
        WriteLicenseFile(firstRun, firstRun);

        var lm = Started();

        Assert.Equal(edition, lm.Edition);
        Assert.Equal(daysLeft, lm.DaysLeft);
    }

    [Fact]
    public void ClockSetBackExpiresTheTrialAlthoughDaysRemain()
    {
        // A last-seen time a day ahead of now looks like a clock set back.
        WriteLicenseFile(DateTime.UtcNow, DateTime.UtcNow.AddDays(1));

        var lm = Started();

        Assert.True(lm.DaysLeft > 0);
        Assert.Equal(LicenseEdition.Expired, lm.Edition);
    }

    [Fact]
    public void StoredKeyThatDoesNotVerifyLeavesTheTrialClockInCharge()
    {
        var firstRun = DateTime.UtcNow.AddDays(-3);
        // Three days have passed and the stored key fails verification, so the trial's expiry
        // decides the edition.
        WriteLicenseFile(firstRun, firstRun, key: SignedWithAnotherKey());

        var lm = Started();

        Assert.Equal(LicenseEdition.Expired, lm.Edition);
        Assert.Null(lm.LicensedTo);
    }

    [Fact]
    public void ActivateAsksForAKeyWhenOnlyBlanksAreGiven()
    {
        // No Initialize is needed; a key of only spaces and line breaks is refused before any
        // check.
        Assert.Equal((false, "Please paste your license key."), new LicenseManager().Activate("  \r\n "));
    }

    [Fact]
    public void ActivateRefusesMalformedAndForeignKeysAndStoresNothing()
    {
        var lm = Started();

        // A key with no dot, one that is not Base64, and a well-formed one with the wrong
        // signature; none may leave the trial or fill the key line.
        foreach (var key in new[] { "not a key", "not.base64!", SignedWithAnotherKey() })
        {
            var (ok, message) = lm.Activate(key);

            Assert.False(ok);
            Assert.Contains("not valid", message);
            Assert.Contains(LicenseConfig.SupportEmail, message);
            Assert.Equal(LicenseEdition.Trial, lm.Edition);
            Assert.Equal("", File.ReadAllLines(LicenseFile)[1]);
        }
    }

    /// <summary>A well-formed key, signed with an RSA key made here rather than the vendor's.</summary>
    private static string SignedWithAnotherKey()
    {
        // Key format: Base64 JSON payload, a dot, then a Base64 RSA PKCS#1 SHA-256 signature over
        // the payload.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { Name = "N", Email = "e@example.com", Edition = "Pro" });
        using var rsa = RSA.Create(2048);
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature);
    }
}
