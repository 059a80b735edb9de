namespace BriteNor.BCOP.Models;

/// <summary>
/// A company of the BCOP Management Server, as the OData Company query lists it.
/// </summary>
public record Company
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";
}
