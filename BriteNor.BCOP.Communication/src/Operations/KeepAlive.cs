/*
 * Posts a machine-related request with no extra fields and returns no result.
 */
namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.AgentServices_KeepAlive)]
public class KeepAlive : ODataCommand<KeepAlive.Request>
{
    public record Request : MachineRelatedRequest
    {
    }
}
