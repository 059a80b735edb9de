/*
 * Sends a typed payload to a plugin through the DoPluginRequest operation and returns the typed
 * payload from its reply. The operation name is the payload's runtime type name with a trailing
 * "Request" removed, or the caller's member name when that leaves nothing. The plugin name comes
 * from the payload type's assembly. Failures are logged and rethrown wrapped in a new exception.
 */
using BriteNor.BCOP.Communication.Operations;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.ExtensionMethods;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace BriteNor.BCOP.Communication;

/// <summary>
/// Generic implementation of <see cref="IPluginDataRequestor"/>.
/// </summary>
public partial class PluginDataRequestor : IPluginDataRequestor
{
    private readonly ILogger<PluginDataRequestor> logger;
    private readonly IODataOperationFactory operationFactory;
    private static readonly Regex RequestTypeNameCleanup = GetRequestTypeNameCleanupRegex();

    public PluginDataRequestor(
        ILogger<PluginDataRequestor> logger,
        IODataOperationFactory operationFactory)
    {
        this.logger = logger;
        this.operationFactory = operationFactory;
    }

    /// <summary>
    /// Runs given request with <see cref="DoPluginRequest{TRequestPayload,TResponsePayload}"/> operation.
    /// Request and response type names don't have to follow certain convention for <see cref="DoPluginRequest{TRequestPayload,TResponsePayload}"/> to work properly.
    /// </summary>
    public async Task<TResponse> RequestPluginDataAsync<TRequest, TResponse>(
        TRequest payload,
        CancellationToken cancellationToken,
        [CallerMemberName] string fallbackOperationName = "")
        where TRequest : new()
        where TResponse : new()
    {
        var payloadType = payload.GetType();
        // Example: GetItemsRequest yields GetItems, a type named just Request strips to empty and
        // falls back to the caller's name, and a name without the suffix does not match and is
        // kept whole.
        var operationName = 
            RequestTypeNameCleanup.Replace(payloadType.Name, "${minimalName}")
            is var x and not "" ? x : fallbackOperationName;
        var pluginName = payloadType.Assembly.GetPluginName();

        var request = new DoPluginRequest<TRequest, TResponse>.Request
        {
            PluginName = pluginName,
            OperationName = operationName,
            Payload = payload,
        };

        try
        {
            // A fresh operation is created for each call, and the reply's Value carries the
            // response whose Payload is returned.
            return (await operationFactory.Create<DoPluginRequest<TRequest, TResponse>>().PostAsync(request, cancellationToken))
                .Value.Payload;
        }
        catch (Exception e)
        {
            logger.LogError("Error while retrieve plugin data for plugin {Plugin} operation {Operation}: {ExceptionMessage}", pluginName, fallbackOperationName, e.Message);
            throw new Exception($"Error while retrieve plugin data for plugin {pluginName} operation {fallbackOperationName}: {e.Message}", e);
        }
    }

    /// <summary>
    /// Captures everything before a trailing Request suffix as minimalName.
    /// </summary>
    [GeneratedRegex(@"^(?<minimalName>.*)Request$")]
    private static partial Regex GetRequestTypeNameCleanupRegex();
}
