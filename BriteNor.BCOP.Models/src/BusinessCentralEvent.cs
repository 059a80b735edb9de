namespace BriteNor.BCOP.Models;

/// <summary>
/// An event a Business Central server instance wrote to the event log.
/// </summary>
public record BusinessCentralEvent
{
    /// <summary>
    /// Groups events that stand for the same occurrence; by default the message itself.
    /// </summary>
    public virtual string Identifier => Message;

    public string Message { get; init; } = "";

    public DateTimeOffset EventDate { get; init; }

    public Dictionary<string, string> EventDetails { get; init; } = [];
}
