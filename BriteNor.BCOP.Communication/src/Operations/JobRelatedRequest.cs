using BriteNor.BCOP.Models.Json;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;


namespace BriteNor.BCOP.Communication.Operations;

#region JobRelatedRequest
public abstract record JobRelatedRequest: AuthenticatedRequest
{

    /// <summary>
    /// Gets the ID of the job the request relates to.
    /// </summary>
    public required int JobId { get; init; }

    /// <summary>
    /// Tells the compiler this copy constructor sets every required member, so record copies and
    /// derived copy constructors compile without re-setting JobId.
    /// </summary>
    [SetsRequiredMembers]
    protected JobRelatedRequest(JobRelatedRequest original)
        : base(original)
    {
        JobId = original.JobId;
    }

    /// <summary>
    /// Declaring a copy constructor removes the implicit parameterless one, so derived records need
    /// this; callers must still initialize JobId.
    /// </summary>
    protected JobRelatedRequest()
    {
    }
}
#endregion // JobRelatedRequest
#region MachineRelatedRequest
public abstract record MachineRelatedRequest : AuthenticatedRequest
{

    /// <summary>
    /// Gets or sets the name of the machine the request relates to.
    /// </summary>
    public required string MachineName { get; set; }


    [SetsRequiredMembers]
    protected MachineRelatedRequest(MachineRelatedRequest original)
        : base(original)
    {
        MachineName = original.MachineName;
    }

    protected MachineRelatedRequest()
    {
    }
}
#endregion // MachineRelatedRequest
