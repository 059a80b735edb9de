using BriteNor.BCOP.Communication.ODataClient;

namespace BriteNor.BCOP.Communication.Operations;

/// <summary>
/// Either an ODataQuery or an ODataCommand.
/// </summary>
public abstract class ODataOperation
{
    /// <summary>
    /// Resolved once from the runtime type, so each subclass is tied to the endpoint named by its
    /// own attribute.
    /// </summary>
    protected readonly Endpoint endpoint;

    /// <summary>
    /// Derives from ArgumentNullException with ParamName "Client", so handlers catching
    /// ArgumentNullException also catch it.
    /// </summary>
    public class ClientPropertyNullException : ArgumentNullException
    {
        public ClientPropertyNullException()
            : base(nameof(ODataOperation.Client), $"Client should be set via the object initializer before running any {nameof(ODataQuery<object>.GetAsync)} or {nameof(ODataCommand<object, object>.PostAsync)} calls.")
        {
        }
    }

    /// <summary>
    /// Init-only: set through the constructor or an object initializer and never changed
    /// afterwards.
    /// </summary>
    internal IODataClient? Client { get; init; }

    /// <summary>
    /// Creates an operation which needs its client to be set via the object initializer before querying an endpoint.
    /// </summary>
    public ODataOperation()
    {
        // GetType() here returns the most-derived type, not ODataOperation.
        endpoint = EndpointAttribute.GetEndpointForCommand(GetType());
    }

    /// <summary>
    /// Creates an operation which can execute endpoint queries.
    /// </summary>
    /// <param name="client">The client to use to make endpoint requests.</param>
    public ODataOperation(IODataClient client)
    {
        endpoint = EndpointAttribute.GetEndpointForCommand(GetType());
        Client = client;
    }
}
