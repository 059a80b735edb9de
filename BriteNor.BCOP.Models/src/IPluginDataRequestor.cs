/*
 * Declares an async request from a typed payload to a typed response; when fallbackOperationName
 * is omitted, CallerMemberName fills it with the caller's member name.
 */
using System.Runtime.CompilerServices;

namespace BriteNor.BCOP.Models;

public interface IPluginDataRequestor
{
    Task<TResponse> RequestPluginDataAsync<TRequest, TResponse>(
        TRequest payload,
        CancellationToken cancellationToken,
        [CallerMemberName]string fallbackOperationName = "")
        where TRequest : new()
        where TResponse : new();
}
