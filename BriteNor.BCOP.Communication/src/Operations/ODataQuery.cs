using System.Threading;
using System.Threading.Tasks;
using BriteNor.BCOP.Communication.ODataClient;

namespace BriteNor.BCOP.Communication.Operations;

/// <summary>
/// A read-only query to the command broker.
/// </summary>
public abstract class ODataQuery<TResponse> : ODataOperation
where TResponse : new() {
    /// <summary>
    /// Sends the query to the appropriate OData endpoint.
    /// </summary>
    /// <exception cref="ClientPropertyNullException">The query was instantiated without a client and without an object initializer setting the client.</exception>
    public async Task<ODataResponse<TResponse>> GetAsync(CancellationToken cancellationToken)
    {
        // Null when the parameterless constructor was used and no initializer set Client.
        if (Client is null) throw new ClientPropertyNullException();
        // No request body is sent. Unlike commands, the value is deserialized directly as
        // TResponse, not from JSON text.
        return await Client.GetAsync<ODataResponse<TResponse>>(endpoint.ToString(), cancellationToken);
    }
    
    /// <summary>
    /// Creates an OData query which can be sent directly to an OData endpoint, but needs its Client property set.
    /// </summary>
    protected ODataQuery() {}
}
