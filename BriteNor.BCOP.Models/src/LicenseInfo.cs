/*
 * Parses a license text into two case-insensitive tables and exposes typed views over them.
 * Setting the text parses it at once. Non-empty lines made only of asterisks split the text into
 * sections: lines in the first section become key/value details, and lines in the second become
 * module/amount pairs. Most properties look a detail up under English, German or Danish keys, and
 * two dates are parsed with a culture picked from the Language detail. Two SHA-1 hashes identify
 * the text: one over the text as held, and one after re-encoding it from the reading code page to
 * code page 850.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BriteNor.BCOP.Models;

public partial record LicenseInfo
{
    const int DEFAULT_FLF_OEM_CODEPAGE = 850;
    /// <summary>
    /// Stays at 850 unless the constructor gets another code page, which also switches on the
    /// re-encoding in AltEncodedLicenseText.
    /// </summary>
    private readonly int readWithOEMCodePage = DEFAULT_FLF_OEM_CODEPAGE;
    private string licenseText = string.Empty;
    private Dictionary<string, string> licenseDetails = [];
    private Dictionary<string, int> licenseAmounts = [];

    /// <summary>
    /// The code-page provider is registered only for a non-default code page, because
    /// AltEncodedLicenseText calls Encoding.GetEncoding only in that case.
    /// </summary>
    public LicenseInfo(string licenseText, int readWithOEMCodePage = DEFAULT_FLF_OEM_CODEPAGE)
    {
        LicenseText = licenseText;
        if (readWithOEMCodePage != DEFAULT_FLF_OEM_CODEPAGE)
        {
            RegisterLegacyCodepages();
            this.readWithOEMCodePage = readWithOEMCodePage;
        }
    }

    /// <summary>
    /// Leaves the text and both tables empty, so every detail reads "" and both hashes return "".
    /// </summary>
    protected internal LicenseInfo() { }

    public static async Task<LicenseFile> ReadFromFileAsync(FileInfo licenseFile, CancellationToken cancellationToken)
    {
        if(!licenseFile.Exists)
            throw new FileNotFoundException("License file does not exist.", nameof(licenseFile));
        byte[] licenseFileContents = await File.ReadAllBytesAsync(licenseFile.FullName, cancellationToken);
        if(licenseFileContents.Length == 0)
            throw new ApplicationException("License file is empty : " + licenseFile.FullName);
        // The bytes pass through LicenseFile.UnwrapZipArchiveAsync before wrapping, while
        // FromFileContents wraps raw bytes with no emptiness check or unwrapping.
        return new LicenseFile(await LicenseFile.UnwrapZipArchiveAsync(licenseFileContents, cancellationToken));
    }
    public static LicenseFile FromFileContents(byte[] licenseFileContents)
    {
        return new LicenseFile(licenseFileContents);
    }

    public string IdentifierHash
    {
        get
        {
            // The setter turns whitespace-only input into "\r\n", which still counts as whitespace
            // here, so such a license hashes to "".
            if (string.IsNullOrWhiteSpace(licenseText))
                return "";
            var @string = licenseText;
            // The hash covers the appended CRLF, so texts that differ only in trailing whitespace
            // get the same identifier.
            var hash = SHA1.HashData(Encoding.UTF8.GetBytes(@string));
            return Convert.ToBase64String(hash);
        }
    }
    public string AlternateEncodingHash // original encoding FLF license is actually IBM850
    {
        get
        {
            if (string.IsNullOrWhiteSpace(licenseText))
                return "";
            // Any failure other than NotSupportedException is swallowed and gives "", while
            // NotSupportedException reaches the caller.
            try
            {
                var @string = AltEncodedLicenseText;
                var hash = SHA1.HashData(Encoding.UTF8.GetBytes(@string));
                return Convert.ToBase64String(hash);
            }
            catch (Exception ex) when (ex is not NotSupportedException)
            {
            }
            return "";
        }
    }

    public string LicenseText
    {
        get { return licenseText; }
        protected set
        {
            // A single trailing CRLF makes the stored text, and so both hashes, independent of how
            // the input ended.
            licenseText = value.TrimEnd() + "\r\n";
            // Both tables are rebuilt on every assignment, so they always match the current text.
            LicenseDetails = GetDetailsFromLicenseText(licenseText);
            LicenseAmounts = GetAmountsFromLicenseText(licenseText);
        }
    }
    /// <summary>
    /// With a reading code page of 1252, for example, the text is encoded to 1252 bytes and those
    /// bytes are decoded as 850, which gives the characters a code page 850 reader would have seen.
    /// </summary>
    protected virtual string AltEncodedLicenseText => readWithOEMCodePage != DEFAULT_FLF_OEM_CODEPAGE
                                                        ? Encoding.GetEncoding(DEFAULT_FLF_OEM_CODEPAGE).GetString(Encoding.GetEncoding(readWithOEMCodePage).GetBytes(licenseText))
                                                        : licenseText;
    public Dictionary<string, string> LicenseDetails
    {
        get => licenseDetails;
        private set => licenseDetails = value;
    }
    public Dictionary<string, int> LicenseAmounts
    {
        get => licenseAmounts;
        private set => licenseAmounts = value;
    }

    /// <summary>
    /// A null ExpiryDate formats as empty, which drops the " / " part, and a failed CreateDate
    /// prints as 0001-01-01, e.g. "&lt;licensee&gt; - v11 (2018) NAV - 2018-10-01".
    /// </summary>
    public string Description => $"{Licensee} - {ShortProductId} - {CreateDate:yyyy-MM-dd}{ExpiryDate:' / 'yyyy-MM-dd}";
    public string Licensee => GetLicenseDetail("Licensed to", "Lizenziert für");
    public string AccountNumber => GetLicenseDetail("VOICE Account Number", "VOICE Kundenaccount", "VOICE Kontonummer");

    public string ProductLine => GetLicenseDetail("Product Line", "Produkt Linie", "Produktlinie");
    private string MarketingVersion => GetLicenseDetail("Product Version", "Produkt-Version", "Produktversion");
    /// <summary>
    /// A known marketing year maps to a major version, e.g. "2018" gives "11 (2018)".
    /// </summary>
    public string ProductVersion => string.IsNullOrWhiteSpace(MarketingVersion) ? "<unknown>" : GetRealProductMajorVersion(MarketingVersion);
    public string Country => GetLicenseDetail("Country", "Land");
    public string Language => GetLicenseDetail("Language", "Sprache", "Sprog");

    /// <summary>
    /// Replacements are case-insensitive and applied in order, e.g. "Microsoft Dynamics 365
    /// Business Central on premises Perpetual" becomes "BC On-prem Perp".
    /// </summary>
    private string ShortProductName => ProductLine.Replace("Microsoft Dynamics 365 Business Central", "BC", StringComparison.InvariantCultureIgnoreCase)
                                                   .Replace("Microsoft Dynamics NAV", "NAV", StringComparison.InvariantCultureIgnoreCase)
                                                   .Replace("on premises", "On-prem", StringComparison.InvariantCultureIgnoreCase)
                                                   .Replace("Subscription", "Sub", StringComparison.InvariantCultureIgnoreCase)
                                                   .Replace("Perpetual", "Perp", StringComparison.InvariantCultureIgnoreCase);
    /// <summary>
    /// E.g. version "2018" with product line "Microsoft Dynamics NAV" gives "v11 (2018) NAV", and a
    /// missing version gives "NAV (Unknown Version)".
    /// </summary>
    public string ShortProductId => string.IsNullOrWhiteSpace(MarketingVersion) ? $"{ShortProductName} (Unknown Version)"
                                                                                 : "v" + ProductVersion + " " + ShortProductName;
    /// <summary>
    /// Parentheses are removed so a bracketed date still parses, and a missing or unparsable date
    /// gives DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset CreateDate => DateTimeOffset.TryParse(GetLicenseDetail("Created Date", "Erstellungsdatum", "Oprettet Dato").Replace("(", "").Replace(")", ""), LicenseCultureInfo, DateTimeStyles.None, out var value)
                                            ? value
                                            : DateTimeOffset.MinValue;
    /// <summary>
    /// A missing or unparsable expiry gives null, which Description uses to leave out the end date.
    /// </summary>
    public DateOnly? ExpiryDate => DateOnly.TryParse(GetLicenseDetail("Expires", "Läuft ab", "Ablaufdatum", "Udløber", "Udl›ber"), LicenseCultureInfo, DateTimeStyles.None, out var value)
                                            ? value
                                            : null;
    /// <summary>
    /// Always parsed day-first as en-GB, whatever the Language detail, so "01/10/2018" means 1
    /// October 2018.
    /// </summary>
    public DateOnly? FirstRegistrationDate => DateOnly.TryParse(GetLicenseDetail("First registration Date", "Erstes Registrierungsdatum", "Første registreringsdato"), CultureInfo.GetCultureInfo("en-GB"),  DateTimeStyles.AllowWhiteSpaces, out var value)
                                            ? value
                                            : null;
    public string Configuration => GetLicenseDetail("Configuration", "Konfiguration");



    private CultureInfo LicenseCultureInfo
    {
        get
        {
            // The match is exact and case-sensitive, and a missing Language ("") or any other name
            // falls back to en-US.
            var  cultureName = Language switch
            {
                "Danish" => "da-DK",
                "German" => "de-DE",
                "English (US)" => "en-US",
                _ =>"en-US"
            };
            return CultureInfo.GetCultureInfo(cultureName);
        }
    }

    /// <summary>
    /// Only presence in the second section counts, so a module listed with amount 0 still sets the
    /// flag.
    /// </summary>
    public bool DemoLicense => ContainsModule("CRONUS Product Demo Module", "Demonstration Basic Module", "Demonstration Basic Granule");
    public bool AllowNotCloudOptimized => ContainsModule("Implemented code is not cloud-optimized");
    public bool AllowCustomizedBaseApp => ContainsModule("Implemented code is not in extensions");
    public bool PartnerDemoDevModule => ContainsModule("Partner Demo/Dev Module");
    public bool ProductSpecialist => ContainsModule("Product Specialist");
    public bool  SolutionDeveloper => ContainsModule("Solution Developer");



    #region Helpers
    public override string ToString()
    {
        return Description;
    }
    /// <summary>
    /// Keys are tried in order and the first one present wins, compared without regard to case.
    /// </summary>
    private string GetLicenseDetail(params string[] TranslatedKeys)
    {
        foreach (var translatedKey in TranslatedKeys)
        {
            if (LicenseDetails.TryGetValue(translatedKey, out var value))
                return value;
        }
        return "";
    }
    private bool ContainsModule(params string[] possibleModuleNames)
    {
        foreach (var moduleName in possibleModuleNames)
        {
            if (LicenseAmounts.ContainsKey(moduleName))
                return true;
        }
        return false;
    }


    protected static void RegisterLegacyCodepages()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Lines before the first asterisk line are skipped, lines after it are parsed as details, and
    /// the scan stops at the first content line after the second asterisk line.
    /// </summary>
    private static Dictionary<string, string> GetDetailsFromLicenseText(string text)
    {
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var part = 0;
        string[] lines = text.Split('\n');
        foreach (string aLine in lines)
        {
            var line = aLine.TrimEnd('\r');
            // Only a non-empty line of asterisks separates sections, while a blank line falls
            // through and then fails the details pattern.
            if (line.Length > 0 && line.Trim('*').Length == 0)
            {
                //beginning or end of text
                part++;
            }
            else
            {
                if (part >= 1)
                {
                    //first text part - license key = license text pairs
                    if (part > 1)
                        break;
                    var pair = GetDetail(line);
                    if (pair != null)
                        dictionary.Add(pair.Value.Key, pair.Value.Value);
                }
            }
        }
        return dictionary;
    }
    /// <summary>
    /// Same scan as for details, but it keeps lines between the second and third asterisk lines.
    /// </summary>
    private static Dictionary<string, int> GetAmountsFromLicenseText(string text)
    {
        var dictionary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int part = 0;
        string[] lines = text.Split('\n');
        foreach (string aLine in lines)
        {
            var line = aLine.TrimEnd('\r');
            if (line.Length > 0 && line.Trim('*').Length == 0)
            {
                //beginning or end of text
                part++;
            }
            else
            {
                if (part >= 2)
                {
                    //second text part - module to amount pairs
                    if (part > 2)
                        break;

                    var pair = GetAmount(line);
                    if (pair != null)
                        dictionary.Add(pair.Value.Key, pair.Value.Value);
                }
            }
        }
        return dictionary;
    }

    /// <summary>
    /// Whitespace is needed on both sides of the colon, e.g. "Licensed to     : Some Name" gives
    /// key "Licensed to" and value "Some Name", and "Expires : " gives an empty value.
    /// </summary>
    [GeneratedRegex(@"^(?<key>.+?)\s+:\s+(?<value>.*?)[\s\r]?$")]
    private static partial Regex GetDetailsRegex();
    static readonly Regex DetailsRegex = GetDetailsRegex();
    private static KeyValuePair<string, string>? GetDetail(string line)
    {
        var match = DetailsRegex.Match(line);
        if (!match.Success)
            return null;
        var key = match.Groups["key"]?.Value;
        if (string.IsNullOrEmpty(key))
            return null;
        var value = match.Groups["value"]?.Value;
        return new KeyValuePair<string, string>(key, (value ?? ""));
    }



    /// <summary>
    /// An optional leading number is dropped, and the key must not end in a colon, so "key : 5"
    /// lines are rejected, e.g. "5,010 Product Specialist 1" gives key "Product Specialist" and
    /// value "1".
    /// </summary>
    [GeneratedRegex(@"^(?:\s*)(?<no>[\d.,]+\s)?(?<key>.+?[^:])\s+(?<value>[\d,.]+)(?:\s*)$")]
    private static partial Regex GetAmountsRegex();
    static readonly Regex AmountsRegex = GetAmountsRegex();
    private static KeyValuePair<string, int>? GetAmount(string line)
    {
        var match = AmountsRegex.Match(line);
        if (!match.Success)
            return null;
        var key = match.Groups["key"]?.Value;
        if (string.IsNullOrEmpty(key))
            return null;
        var stringValue = match.Groups["value"]?.Value;
        if (stringValue == null)
            return null;
        // Commas and dots are removed before parsing, so "1,000" and "1.000" both give 1000, and a
        // value too large for int fails TryParse and the line is skipped.
        if (!int.TryParse(stringValue.Replace(",", "").Replace(".", ""), out int value))
            return null;
        return new KeyValuePair<string, int>(key, value);
    }

    /// <summary>
    /// Unlisted versions pass through unchanged.
    /// </summary>
    private static string GetRealProductMajorVersion(string marketingVersion)
    {
        return marketingVersion switch
        {
            "2009" => "6 (2009)",
            "2009 SP1" => "6 (2009 SP1)",
            "2009 R2" => "6 (2009 R2)",
            "2013" => "7 (2013)",
            "2013 R2" => "7 (2013 R2)",
            "2015" => "8 (2015)",
            "2016" => "9 (2016)",
            "2017" => "10 (2017)",
            "2018" => "11 (2018)",
            _ => marketingVersion
        };
    }
    #endregion
}
