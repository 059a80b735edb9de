namespace BriteNor.BCOP.Models;

/// <summary>
/// Base of the instructions a job carries as JSON text, read per job type.
/// </summary>
public abstract record JobInstructionsBase;
