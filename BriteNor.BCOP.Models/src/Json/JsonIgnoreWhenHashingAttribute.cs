/*
 * Marks properties that the HashIdentity options omit from JSON output.
 */
namespace BriteNor.BCOP.Models.Json;

[AttributeUsage(AttributeTargets.Property)]
public class JsonIgnoreWhenHashingAttribute : Attribute
{
}
