using BriteNor.BCOP.Communication;
using BriteNor.BCOP.Communication.Operations;

namespace BCOP.Tests;

public class CommunicationTests
{
    [Fact]
    public void Every_endpoint_has_exactly_one_operation_class()
    {
        var operationTypes = typeof(ODataOperation).Assembly.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(ODataOperation)) && !type.IsAbstract)
            .ToArray();

        var endpoints = operationTypes.Select(EndpointAttribute.GetEndpointForCommand).ToArray();

        Assert.Equal(Enum.GetValues<Endpoint>().Order(), endpoints.Order());
        Assert.Equal(Endpoint.ToolServices_UploadAppEx, EndpointAttribute.GetEndpointForCommand(typeof(UploadAppEx)));
    }
}
