namespace BriteNor.BCOP.Models;

/// <summary>
/// The kind of a job, by name: built-in job types carry the executor's name without "Executor",
/// plugin job types are prefixed with the plugin name. Two job types are equal when their names
/// are.
/// </summary>
public readonly record struct JobType(string Name)
{
    /// <summary>
    /// A job without a type; it is skipped rather than executed.
    /// </summary>
    public static readonly JobType None = new("None");

    public static implicit operator string(JobType jobType) => jobType.Name;

    public static explicit operator JobType(string name) => new(name);

    public override string ToString() => Name;
}
