/*
 * Models one scanned server instance, extending its service record with platform, tenant,
 * configuration, extension, license and plugin data. The database name and server and the base app
 * version are read from the Configuration dictionary and the Extensions list. Each hash property
 * serializes part of the record with the shared HashIdentity options and returns a Base64 SHA-256
 * digest, so equal content gives an equal hash. The protected copy constructor backs record `with`
 * expressions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Models;

public record ServerInstance : ServerInstanceService
{
    public Version? PlatformVersion { get; init; }
    /// <summary>
    /// Serializes the whole record, computed properties included, so any change to the listed data
    /// changes this value.
    /// </summary>
    [JsonIgnoreWhenHashing] public string Hash => Convert.ToBase64String(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this, JsonSerializerOptionsDefaults.HashIdentity)));
    public bool ScanDetailsUnusable { get; init; }
    public bool ScanDetailsUnreliable { get; init; }
    public required ServerInstanceScanContext ScanContext { get; init; }
    /// <summary>
    /// A missing "default" tenant yields null, which fails the pattern, so this is false unless
    /// that tenant exists and is Failed.
    /// </summary>
    public bool DefaultTenantFailed => Tenants.FirstOrDefault(tenant => tenant.Id == "default")?.State is NavTenantState.Failed;
    public string DatabaseName => $"{Configuration.GetValueOrDefault("DatabaseName") ?? ""}";
    /// <summary>
    /// Server "SQL01" and instance "BC" give "SQL01\BC"; a blank instance leaves just "SQL01".
    /// </summary>
    public string DatabaseServer => DatabaseServerName + (!string.IsNullOrWhiteSpace(DatabaseInstance) ? "\\" : "") + DatabaseInstance;
    public string BaseAppVersion
    {
        get
        {
            // Only the first extension matching both name and publisher is used; none found gives
            // "".
            PublishedExtension? baseApp = Extensions.Where(extension => extension.Name == "Base Application" && extension.Publisher == "Microsoft").FirstOrDefault();
            if (baseApp is null)
            {
                return "";
            }
            // Version 22.1 with Brief "Base Application W1" gives "22.1 W1"; the prefix is removed
            // in any letter case.
            return $"{baseApp.Version} {baseApp.Brief.Replace("Base Application ", "", StringComparison.InvariantCultureIgnoreCase)}";
        }
    }
    public string TenantsHash => Convert.ToBase64String(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Tenants.ToArray(), JsonSerializerOptionsDefaults.HashIdentity)));
    public List<Tenant> Tenants { get; init; } = new();
    public string ConfigurationHash => Convert.ToBase64String(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Configuration.ToArray(), JsonSerializerOptionsDefaults.HashIdentity)));
    /// <summary>
    /// Keys ignore case, so lookups such as "DatabaseName" match however the key was written.
    /// </summary>
    public Dictionary<string, object> Configuration { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string ExtensionsHash => Convert.ToBase64String(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Extensions.ToArray(), JsonSerializerOptionsDefaults.HashIdentity)));
    /// <summary>
    /// Unlike the other members, this list can be replaced after construction.
    /// </summary>
    public List<PublishedExtension> Extensions { get; set; } = new();
    public LicenseInfo? License { get; init; }
    /// <summary>
    /// A missing key and a null value both become "".
    /// </summary>
    private string DatabaseServerName => $"{Configuration.GetValueOrDefault("DatabaseServer") ?? ""}";
    private string DatabaseInstance => $"{Configuration.GetValueOrDefault("DatabaseInstance") ?? ""}";
    public Dictionary<string, Dictionary<string, object>>? PluginData { get; init; }

    /// <summary>
    /// Collections are assigned by reference, so a copy shares its Tenants, Configuration,
    /// Extensions and PluginData with the original; the hash properties are computed and need no
    /// copying.
    /// </summary>
    [SetsRequiredMembers]
    protected ServerInstance(ServerInstance original) : base(original)
    {
        // Update all these members as needed if ServerInstance receives new properties.
        PlatformVersion = original.PlatformVersion;
        ScanDetailsUnusable = original.ScanDetailsUnusable;
        ScanDetailsUnreliable = original.ScanDetailsUnreliable;
        ScanContext = original.ScanContext;
        Tenants = original.Tenants;
        Configuration = original.Configuration;
        Extensions = original.Extensions;
        License = original.License;
        PluginData = original.PluginData;
    }

    public ServerInstance()
    {
    }
}
