/*
 * Instructions passed to the updater: job identity, caller, restart flag, file update tasks and an
 * optional report pipe name. JSON properties with no matching member are kept in ExtensionData.
 */
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Update;

[Serializable]
public class UpdateDTO
{
    public DateTimeOffset InitiatedTimestamp { get; init; } = DateTimeOffset.Now;

    public string JobIdentifier { get; init; } = "";

    public int? AgentTaskId { get; init; }

    public int? JobReferenceNo { get; init; }

    /// <summary>
    /// Falls back to parsing JobIdentifier, so "42" gives 42. An empty or non-numeric identifier
    /// throws FormatException.
    /// </summary>
    public int GetVersionIndependentAgentTaskId() { return AgentTaskId ?? int.Parse(JobIdentifier); }

    public int GetVersionIndependentJobReferenceNo() { return JobReferenceNo ?? int.Parse(JobIdentifier); }

    public string CallerName { get; init; } = "";

    public CallerType CallerType { get; init; } = CallerType.Executable;

    public bool RestartApp { get; init; } = true;

    public FileUpdateTask[] FileUpdateTasks { get; init; } = [];

    public string? ReportPipeName { get; init; } = null;


    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> ExtensionData { get; set; } = new Dictionary<string, System.Text.Json.JsonElement>();
}
