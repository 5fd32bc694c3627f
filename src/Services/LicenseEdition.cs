namespace TeleprompterApp.Services;

/// <summary>What the running copy may do.</summary>
public enum LicenseEdition
{
    /// <summary>
    /// Only these three editions exist; callers decide what each permits.
    /// </summary>
    Trial,
    Expired,
    Pro,
}
