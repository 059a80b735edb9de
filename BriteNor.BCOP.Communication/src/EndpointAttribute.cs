using System.Reflection;

namespace BriteNor.BCOP.Communication;

/// <summary>
/// This attributes defines the endpoint to be used for communicating with the target host via OData.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class EndpointAttribute(Endpoint endpoint) : Attribute
{
    public Endpoint Endpoint { get; init; } = endpoint;

    /// <summary>
    /// Resolves the endpoint declared on a request type; a type without the attribute throws
    /// instead of falling back to any default.
    /// </summary>
    public static Endpoint GetEndpointForCommand(Type requestType)
    {
        if (Attribute.GetCustomAttribute(requestType, typeof(EndpointAttribute)) is EndpointAttribute operationAttribute)
        {
            return operationAttribute.Endpoint;
        }
        throw new Exception($"No {nameof(EndpointAttribute)} specified on {requestType} (BcopOperation) type");
    }
}
