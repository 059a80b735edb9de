namespace BriteNor.BCOP.Models;

/// <summary>
/// A tenant mounted on a server instance.
/// </summary>
public record Tenant
{
    public string Id { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public NavTenantState State { get; init; } = NavTenantState.Unknown;

    public string EnvironmentName { get; init; } = "";

    public string EnvironmentType { get; init; } = "";
}
