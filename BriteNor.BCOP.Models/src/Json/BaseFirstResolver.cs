/*
 * Writes a type's inherited properties before the ones it declares itself, by adding 100 to the
 * Order of every property declared directly on the requested type.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace BriteNor.BCOP.Models.Json;

public class BaseFirstResolver : DefaultJsonTypeInfoResolver
{
    public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        JsonTypeInfo jsonTypeInfo = base.GetTypeInfo(type, options);
        if(jsonTypeInfo.Kind == JsonTypeInfoKind.Object)
        {
            foreach (JsonPropertyInfo property in jsonTypeInfo.Properties)
            {
                Type? declarationType = (property.AttributeProvider as MemberInfo)?.DeclaringType;
                // Example: Derived adds Name to Base's Id, both at Order 0; Name becomes 100, so
                // Id is written first.
                property.Order = property.Order + (type == declarationType ? 100 : 0);
            }
        }
        return jsonTypeInfo;
    }
}
