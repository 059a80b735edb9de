using System.Threading;
using System.Threading.Tasks;
using BriteNor.BCOP.Communication.ODataClient;
using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Communication.Operations;

/// <summary>
/// A command with arguments and no return type.
/// </summary>
public abstract class ODataCommand<TRequest> : ODataOperation
{
    /// <summary>
    /// Sends the command to the appropriate HTTP endpoint.
    /// </summary>
    /// <exception cref="ClientPropertyNullException">The command was instantiated without a client and without an object initializer setting the client.</exception>
    public async Task PostAsync(TRequest request, CancellationToken cancellationToken) 
    {
        // Client is init-only, so a command built without it can only fail here, at send time.
        if (Client is null) throw new ClientPropertyNullException();
        // Nothing is read from the reply; the caller only awaits completion of the post.
        await Client.PostAsync(endpoint.ToString(), request, cancellationToken);
    }
    
    /// <summary>
    /// Creates a command which can be sent directly to an HTTP endpoint, but needs its Client property set.
    /// </summary>
    protected ODataCommand() {}
   
}
