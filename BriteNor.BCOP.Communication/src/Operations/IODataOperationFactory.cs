/*
 * Declares a factory exposing an OData client and creating ODataOperation subclasses.
 */
using BriteNor.BCOP.Communication.ODataClient;

namespace BriteNor.BCOP.Communication.Operations;

public interface IODataOperationFactory {
	IODataClient Client { get; init; }
	T            Create<T>() where T : ODataOperation, new();
}
