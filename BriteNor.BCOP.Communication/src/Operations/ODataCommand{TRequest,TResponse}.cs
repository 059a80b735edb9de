using System.Threading;
using System.Threading.Tasks;
using BriteNor.BCOP.Communication.ODataClient;

namespace BriteNor.BCOP.Communication.Operations;

/// <summary>
/// A command with arguments and a return type.
/// </summary>
public abstract class ODataCommand<TRequest, TResponse> : ODataOperation
where TResponse : new()
{
   /// <summary>
   /// Sends the command to the appropriate HTTP endpoint.
   /// </summary>
   /// <exception cref="ClientPropertyNullException">The command was instantiated without a client and without an object initializer setting the client.</exception>
   public async Task<ODataEncodedJsonResponse<TResponse>> PostAsync(TRequest request, CancellationToken cancellationToken)
   {
       // Checked here rather than in the constructor because Client is init-only and may be set by
       // an object initializer after construction.
       if (Client is null) throw new ClientPropertyNullException();
       // The reply is an envelope whose value is JSON text. Reading Value on the result parses
       // that text into TResponse.
       return await Client.PostAsync<TRequest, ODataEncodedJsonResponse<TResponse>>(endpoint.ToString(), request, cancellationToken);
   }
   
   /// <summary>
   /// Creates a command which can be sent directly to an HTTP endpoint, but needs its Client property set.
   /// </summary>
   protected ODataCommand() {}
}
