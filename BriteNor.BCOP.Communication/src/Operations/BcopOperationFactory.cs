/*
 * Creates operations of any parameterless ODataOperation type, giving each one this factory's
 * shared Client.
 */
using BriteNor.BCOP.Communication.ODataClient;

namespace BriteNor.BCOP.Communication.Operations;

public class BcopOperationFactory : IODataOperationFactory
{
    public IODataClient Client { get; init; } = default!;

    public T Create<T>() where T : ODataOperation, new()
    {
        return new T
        {
            Client = Client
        };
    }
}
