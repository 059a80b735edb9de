/*
 * Checks the model layer, comparing derived properties built from literal input so that the
 * expected values record each parsing rule. It covers job types and values read and written
 * through the shared JSON options, license files in both text layouts, and grouping of long
 * running queries. It also covers copies of log entries, server instance hashes, service image
 * paths and duration formatting.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.ExtensionMethods;
using BriteNor.BCOP.Models.Json;

namespace BCOP.Tests;

public class ModelsTests
{
    /// <summary>
    /// A license in the older text layout: labelled header lines between star rules, then one line
    /// per licensed item ending in its amount. Amounts may carry thousands separators.
    /// </summary>
    private const string FlfText = """
        Microsoft Dynamics 365 Business Central License
        ****************************************
        Licensed to          : Contoso Ltd.
        VOICE Account Number : 4711
        Product Line         : Microsoft Dynamics 365 Business Central on premises
        Product Version      : 2018
        Country              : Denmark
        Language             : English (US)
        Created Date         : 05/31/2024 (10:15)
        Expires              : 12/31/2025
        ****************************************
        1,010 Basic                          5
        Partner Demo/Dev Module              1
        Page Designer                    1,000
        ****************************************
        """;

    [Fact]
    public void JobType_travels_as_its_bare_name_through_BCOData()
    {
        var job = new AgentJob { AgentTaskId = 4, Type = (JobType)"TriggerRescan" };

        // JobType is written as its plain name string, not as an object.
        var json = JsonSerializer.Serialize(job, JsonSerializerOptionsDefaults.BCOData);
        var read = JsonSerializer.Deserialize<AgentJob>(json, JsonSerializerOptionsDefaults.BCOData)!;

        Assert.Contains("\"type\":\"TriggerRescan\"", json);
        Assert.Equal((JobType)"TriggerRescan", read.Type);
        // A null type reads back as JobType.None instead of failing.
        Assert.Equal(JobType.None, JsonSerializer.Deserialize<AgentJob>("{\"type\":null}", JsonSerializerOptionsDefaults.BCOData)!.Type);
    }

    [Fact]
    public void Json_converters_read_the_legacy_date_form_dates_and_versions()
    {
        var options = JsonSerializerOptionsDefaults.ExtendedInfo;
        // The legacy form holds milliseconds since the Unix epoch with an optional offset. Zero
        // with +0200 is the epoch instant, shown as 02:00 local time.
        Assert.Equal(new DateTimeOffset(1970, 1, 1, 2, 0, 0, TimeSpan.FromHours(2)), JsonSerializer.Deserialize<DateTimeOffset>("\"/Date(0+0200)/\"", options));
        // Without an offset the count is read as UTC.
        Assert.Equal(new DateTimeOffset(2001, 9, 9, 1, 46, 40, TimeSpan.Zero), JsonSerializer.Deserialize<DateTimeOffset>("\"/Date(1000000000000)/\"", options));
        Assert.Equal(new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(1)), JsonSerializer.Deserialize<DateTimeOffset>("\"2024-05-06T07:08:09+01:00\"", options));
        // Writing converts to UTC: 07:08:09 at +01:00 becomes 06:08:09 at +00:00, with seven
        // fraction digits.
        Assert.Equal("\"2024-05-06T06:08:09.0000000+00:00\"", JsonSerializer.Serialize(new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(1)), options));
        // Text that is neither form raises a FormatException.
        Assert.ThrowsAny<FormatException>(() => JsonSerializer.Deserialize<DateTimeOffset>("\"yesterday\"", options));

        var bcodata = JsonSerializerOptionsDefaults.BCOData;
        Assert.Equal("\"2024-02-29\"", JsonSerializer.Serialize(new DateOnly(2024, 2, 29), bcodata));
        Assert.Equal(new DateOnly(2024, 2, 29), JsonSerializer.Deserialize<DateOnly>("\"2024-02-29\"", bcodata));
        Assert.Equal(new Version(1, 2, 3), JsonSerializer.Deserialize<Version>("\"1.2.3\"", bcodata));
        // Both an empty string and the text "null" read as a null Version.
        Assert.Null(JsonSerializer.Deserialize<Version>("\"\"", bcodata));
        Assert.Null(JsonSerializer.Deserialize<Version>("\"null\"", bcodata));
        // A two-part version stays two parts when written.
        Assert.Equal("\"1.2\"", JsonSerializer.Serialize(new Version(1, 2), bcodata));
    }

    [Fact]
    public void An_FLF_license_text_yields_its_details_amounts_and_dates()
    {
        // The byte and trailer after the license text end it and must not reach LicenseText.
        var license = LicenseInfo.FromFileContents([.. Encoding.UTF8.GetBytes(FlfText), 26, .. "trailer"u8]);

        Assert.Equal(LicenseFileFormat.FLF, license.LicenseFileFormat);
        Assert.Equal("Contoso Ltd.", license.Licensee);
        Assert.Equal("4711", license.AccountNumber);
        // The product version field is expected with a number in front and the field in
        // parentheses: "2018" gives "11 (2018)".
        Assert.Equal("11 (2018)", license.ProductVersion);
        Assert.Equal("v11 (2018) BC On-prem", license.ShortProductId);
        // The created date is month/day/year, with the time in parentheses.
        Assert.Equal(new DateTime(2024, 5, 31, 10, 15, 0), license.CreateDate.DateTime);
        Assert.Equal(new DateOnly(2025, 12, 31), license.ExpiryDate);
        // The item written "Basic" is found under "basic", and the number in front of it is not
        // part of the name.
        Assert.Equal(5, license.LicenseAmounts["basic"]);
        // "1,000" is read as a thousand.
        Assert.Equal(1000, license.LicenseAmounts["Page Designer"]);
        // The Partner Demo/Dev Module line sets this flag.
        Assert.True(license.PartnerDemoDevModule);
        Assert.False(license.DemoLicense);
        Assert.DoesNotContain("trailer", license.LicenseText);
        // The description joins licensee, short product id and both dates in year-month-day form.
        Assert.Equal("Contoso Ltd. - v11 (2018) BC On-prem - 2024-05-31 / 2025-12-31", license.Description);
    }

    [Fact]
    public async Task A_BCLicense_text_is_read_as_UTF16_in_its_language_also_from_a_zip()
    {
        var text = """
            ********************
            Lizenziert für : Beispiel GmbH
            Produktversion : 24
            Sprache : German
            Erstellungsdatum : 31.05.2024
            Ablaufdatum : 01.02.2026
            ********************
            Basic 3
            ********************
            """;
        // The bytes start with the UTF-16 little-endian byte order mark. The 0xFF after the text
        // and the XML behind it are not part of the license text.
        byte[] contents = [0xFF, 0xFE, .. Encoding.Unicode.GetBytes(text), 0xFF, .. Encoding.Unicode.GetBytes("<xml/>")];

        var license = LicenseInfo.FromFileContents(contents);

        Assert.Equal(LicenseFileFormat.BCLicense, license.LicenseFileFormat);
        Assert.Equal("Beispiel GmbH", license.Licensee);
        // Dates in this layout are day.month.year, so "01.02" is day one of month two.
        Assert.Equal(new DateOnly(2026, 2, 1), license.ExpiryDate);
        Assert.Equal(new DateTime(2024, 5, 31), license.CreateDate.Date);
        Assert.Equal(3, license.LicenseAmounts["Basic"]);

        var folder = Directory.CreateTempSubdirectory().FullName;
        var zipPath = Path.Combine(folder, "customer.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("license.bclicense").Open())
            entry.Write(contents);
        // When reading a zip, the license entry inside the archive is parsed.
        Assert.Equal("Beispiel GmbH", (await LicenseInfo.ReadFromFileAsync(new FileInfo(zipPath), CancellationToken.None)).Licensee);

        var empty = Path.Combine(folder, "empty.flf");
        File.WriteAllBytes(empty, []);
        // An empty file has no license text and raises ApplicationException, while a missing file
        // raises FileNotFoundException.
        await Assert.ThrowsAsync<ApplicationException>(() => LicenseInfo.ReadFromFileAsync(new FileInfo(empty), CancellationToken.None));
        await Assert.ThrowsAsync<FileNotFoundException>(() => LicenseInfo.ReadFromFileAsync(new FileInfo(Path.Combine(folder, "none.flf")), CancellationToken.None));
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void Long_running_queries_group_by_a_generalised_statement_and_advance_LastChecked()
    {
        // Each statement gets two trailing spaces, which the identifier does not keep.
        LongRunningQuery Query(string statement, DateTimeOffset date) => new()
        {
            Message = "Long running SQL statement.",
            EventDate = date,
            LRQSpecificDetails = new() { ["Statement"] = statement + "  " },
        };
        var start = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

        var first = Query("SELECT \"50100_e12\" FROM [Item$50100_e3]", start.AddMinutes(5));
        var second = Query("SELECT \"50100_e7\" FROM [Item$50100_e3]", start.AddMinutes(1));

        // The number after "_e" in a quoted column becomes X, so both queries share one
        // identifier. The bracketed table name keeps its number, and the message's final period
        // becomes a colon.
        Assert.Equal("Long running SQL statement: SELECT \"50100_eX\" FROM [Item$50100_e3]", first.Identifier);
        Assert.Equal(first.Identifier, second.Identifier);
        // LastChecked is the later of CollectionDate and the newest EventDate. With no queries it
        // is the collection date; events at 1 and 5 minutes give 5 minutes; a collection an hour
        // in is later than both.
        Assert.Equal(start, new LongRunningQueryCollection { CollectionDate = start }.LastChecked);
        Assert.Equal(start.AddMinutes(5), new LongRunningQueryCollection { CollectionDate = start, Queries = [second, first] }.LastChecked);
        Assert.Equal(start.AddHours(1), new LongRunningQueryCollection { CollectionDate = start.AddHours(1), Queries = [first] }.LastChecked);
    }

    [Fact]
    public void LogEntries_prefix_copies_and_CloneAndFlush_empties_the_original()
    {
        var entries = new LogEntries();
        entries.AddInfo("started");
        entries.AddError(new Exception("boom"), "failed", "Own");

        // GetPrefixed runs before the flush, so it still sees both entries.
        var prefixed = entries.GetPrefixed("[Job] ", "Instance");
        var flushed = entries.CloneAndFlush();

        Assert.Equal(["[Job] started", "[Job] failed"], prefixed.Select(entry => entry.Message));
        // The given context fills only entries that have none, so "Own" is kept.
        Assert.Equal(["Instance", "Own"], prefixed.Select(entry => entry.Context));
        Assert.Equal("boom", prefixed[1].Exception!.Message);
        Assert.Equal(["started", "failed"], flushed.Select(entry => entry.Message));
        // CloneAndFlush handed back the entries and left the original empty.
        Assert.Empty(entries);
    }

    [Fact]
    public void ServerInstance_hashes_follow_the_content_but_not_the_hash_itself()
    {
        ServerInstance Instance(params string[] tenants) => new()
        {
            InstanceName = "BC",
            ScanContext = new(),
            Tenants = [.. tenants.Select(tenant => new Tenant { Id = tenant })],
            Configuration = new() { ["DatabaseServer"] = "SQL01", ["DatabaseInstance"] = "BC" },
        };

        Assert.Equal(Instance("a", "b").Hash, Instance("a", "b").Hash);
        Assert.NotEqual(Instance("a", "b").Hash, Instance("a", "c").Hash);
        // Tenant order changes TenantsHash, so the tenant list is hashed in order.
        Assert.NotEqual(Instance("a", "b").TenantsHash, Instance("b", "a").TenantsHash);
        // ConfigurationHash does not depend on the tenants.
        Assert.Equal(Instance().ConfigurationHash, Instance("x").ConfigurationHash);
        // HashIdentity leaves the Hash property out, so a hash never feeds into itself.
        Assert.DoesNotContain("\"Hash\"", JsonSerializer.Serialize(Instance("a"), JsonSerializerOptionsDefaults.HashIdentity));
        // DatabaseServer joins server and instance with a backslash.
        Assert.Equal(@"SQL01\BC", Instance().DatabaseServer);
    }

    [Fact]
    public void A_service_image_path_yields_its_parts_and_a_quoted_config_file_without_quotes()
    {
        var service = new ServerInstanceService { ImagePath = @"""C:\Srv\Server.exe"" $BC /config ""C:\Srv\BC.config""" };

        // The quoted path splits into directory and executable, the next token is the instance
        // argument, and the /config value loses its quotes.
        Assert.Equal((@"C:\Srv\Server.exe", @"C:\Srv", "Server.exe", "$BC", @"C:\Srv\BC.config"),
            (service.Path, service.Directory, service.Executable, service.InstanceArgument, service.ConfigFile));
    }

    [Theory]
    [InlineData(26, 3, 4, 0, false, "26h  3′  4″")]
    [InlineData(0, 5, 7, 0, false, "5′  7″")]
    [InlineData(0, 5, 7, 0, true, "    5′  7″")]
    [InlineData(0, 0, 12, 600, false, "13″")]
    [InlineData(0, 0, 1, 500, false, "1″ 500ms")]
    [InlineData(0, 0, 0, 250, true, "             250ms")]
    public void Durations_are_formatted_by_their_largest_unit(int hours, int minutes, int seconds, int milliseconds, bool padded, string expected)
    {
        Assert.Equal(expected, new TimeSpan(0, hours, minutes, seconds, milliseconds).ToFormattedDuration(padded));
    }
}
