/*
 * Sends the same request shape as RegisterServerInstances to its own endpoint, chosen from the
 * Endpoint attribute when the operation is constructed.
 */
using System.Text.Json.Serialization;

using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.Json;

namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.AgentServices_RegisterServerInstancesPartial)]
public class RegisterServerInstancesPartial : ODataCommand<RegisterServerInstancesPartial.Request>
{
    public record Request : RegisterServerInstances.Request
    {
    }
}
