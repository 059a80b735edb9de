namespace BriteNor.BCOP.Models;

/// <summary>
/// A file travelling with a job or a job result; in JSON its contents are base64 text.
/// </summary>
public record JobFile
{
    public string Name { get; init; } = "";

    public byte[] Contents { get; init; } = [];
}
