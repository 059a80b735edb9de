/*
 * Acts as a resolver modifier that removes object properties whose public CLR property carries T
 * directly (inherit false). HashIdentity uses it with JsonIgnoreWhenHashingAttribute.
 */
using System.Reflection;
using System.Text.Json.Serialization.Metadata;
using BriteNor.BCOP.Models.ExtensionMethods;

namespace BriteNor.BCOP.Models.Json;

internal class IgnorePropertiesWithAttributeModifier<T> where T : Attribute
{
    static List<string> GetSuppressedProperties(Type type)
    {
        return type
            .GetProperties()
            .Where(property => property.IsDefined(typeof(T), false))
            .Select(prop => prop.Name)
            .ToList();
    }
    
    public void ModifyTypeInfo(JsonTypeInfo ti)
    {
        if (ti.Kind != JsonTypeInfoKind.Object)
            return;
        
        // Compares the JSON name with the CLR name, so a property whose JSON name differs from its
        // CLR name is kept; ListHelpers.RemoveAll works on the IList.
        ti.Properties.RemoveAll(prop => GetSuppressedProperties(ti.Type).Contains(prop.Name));
    }
}
