namespace BriteNor.BCOP.Models;

/// <summary>
/// An extension published on a server instance, with its state per tenant.
/// </summary>
public record PublishedExtension : BcopExtension
{
    public string Description { get; init; } = "";

    public string Brief { get; init; } = "";

    public string Scope { get; init; } = "";

    public List<BcopExtension> Dependencies { get; init; } = [];

    /// <summary>
    /// Keyed by tenant id.
    /// </summary>
    public Dictionary<string, TenantSpecificProperties> DetailsPerTenant { get; init; } = [];
}

/// <summary>
/// The state of an extension in one tenant.
/// </summary>
public record TenantSpecificProperties
{
    public Version ExtensionDataVersion { get; init; } = new();

    public bool? IsInstalled { get; init; }

    public NavAppSyncState SyncState { get; init; } = NavAppSyncState.Unknown;
}
