/*
 * Outcome of one update task: package identifier, description, error flag, message and optional
 * timestamp.
 */
namespace BriteNor.BCOP.Update;

[Serializable]
public class UpdateTaskResult
{
    public string TaskPackageIdentifier { get; init; } = "";

    public string TaskDescription { get; init; } = "";

    public bool ResultIsError { get; init; }

    public string ResultMessage { get; init; } = "";

    public DateTimeOffset? Timestamp { get; init; }
}
