namespace BriteNor.BCOP.Models;

/// <summary>
/// Identification of the BCOP Management Server, as it reports itself.
/// </summary>
public record BcopServerInfo
{
    public string? Name { get; init; }

    public string? Version { get; init; }

    public override string ToString() => $"{Name} v{Version}";
}
