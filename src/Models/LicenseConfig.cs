namespace TeleprompterApp.Models;

/// <summary>
/// TrialDays feeds a calendar-day count in which the first-run day is day 0. A value of 3 allows
/// days 0–2 and expires on day 3.
/// </summary>
public static class LicenseConfig
{
    // ---- Product & publisher ----
    public const string ProductName = "TelePrompter Pro";
    public const string Vendor = "ElteRia Labs";
    public const string VendorUrl = "https://elterialabs.org";

    // Trial length in days.
    public const int TrialDays = 3;

    // ---- PUBLIC verification key (RSA-2048, X.509 SPKI PEM) ----
    // This is PUBLIC and safe to ship inside the EXE — it can only *verify* license keys,
    // never create them. Any change to this block invalidates all keys already issued.
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1d75Kg0prPx7rv85sgPl\n" +
        "od+SLLL1uuwE3R/iZm6gK1N5+LkmOByp/wDr8q0+ItWZeseY5EpvpaOP94URQs41\n" +
        "NNttlhdMnR/uLXn6kWMXVTN6O8TtalNSEv7WQMnRrGdXhzZ8AqjzUvliXpsvYvR5\n" +
        "145z7FeHrwogu85QyC8wE64tIHqyIiwjpLW1Em94ZXaIwxcBywAiL3XHpirgXp5r\n" +
        "768XbSqh3M7V9DcE0b90pTkb8lwIjPoR+9w8lfN5OIfltOHaZT1xHAKAJC4VSM3a\n" +
        "8fC7YC6+BcUP16Pbu/Zgve7B3TzSdLpT40tcen1VbzpmsvlD8YP72Ao+ZKZ2gwOL\n" +
        "TQIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    // ---- Pricing + where to buy ----
    public static string PriceDisplay = "$17";
    /// <summary>
    /// These price strings are for display only and take no part in validating keys.
    /// </summary>
    public static string PriceWasDisplay = "$27";
    public static string PriceTagline = "One-time payment · lifetime license · no subscription";
    public static string PurchaseUrl = "https://elterialabs.gumroad.com/l/teleprompter-pro";
    /// <summary>
    /// SupportEmail is concatenated into the invalid-key message in LicenseManager.Activate.
    /// </summary>
    public static string SupportEmail = "support@elterialabs.org";
}
