/*
 * Wraps a received agent job for execution by turning its JSON instructions into a typed object
 * and deriving a per-job work folder beside the entry assembly, with a PowerShell transcript file
 * inside it.
 */
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.Json;
using System.Reflection;
using System.Text.Json;

namespace BriteNor.BCOP.Services.Jobs;

public class ActiveAgentJob : IActiveAgentJob
{
    // Constructor to initialize with AgentJob instance
    public ActiveAgentJob(AgentJob agentJob)
    {
        this.Job = agentJob;
    }

    // Properties to provide access to the job and its details
    public AgentJob Job { get; }

    public bool HasInstructions => !string.IsNullOrWhiteSpace(this.Job.Instructions);

    // Method to get instructions in a specific DTO type
    public T GetInstructions<T>()
         where T : new()
    {
        if (!HasInstructions)
        {
            throw new Exception($"No job instructions supplied by BCOP Management Server. Expected instructions type: {typeof(T)}");
        }

        // A JSON body of null deserializes to null, so the caller gets a default-constructed T
        // instead.
        return JsonSerializer.Deserialize<T>(Job.Instructions!, JsonSerializerOptionsDefaults.BCOData) ?? new T();
    }

    /// <summary>
    /// Recomputed on each read: the entry assembly's folder, or the current directory when it has
    /// no location, then _work, the job type and job_ plus the task id.
    /// </summary>
    public string JobWorkDirectory => Path.Join(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? Environment.CurrentDirectory, "_work", Job.Type.ToString(), $"job_{Job.GetVersionIndependentAgentTaskId()}");

    public void EnsureJobWorkDirectory()
    {
        if (!Directory.Exists(JobWorkDirectory))
        {
            Directory.CreateDirectory(JobWorkDirectory);
        }
    }

    public string LocalPowershellTranscriptPath => Path.Join(JobWorkDirectory, "PSTranscript.txt");
}
