/*
 * Holds four shared option sets that differ in naming, ordering and converters. BCOData and
 * ToolOutput use web defaults with camelCase, string enums and the JobType converter; BCOData is
 * compact and orders base-class properties first, while ToolOutput is indented. ExtendedInfo and
 * HashIdentity use general defaults, so names keep their CLR casing and enums are written as
 * numbers, and they add the DateTimeOffset converter. Each instance becomes read-only once used
 * for serialization, so later changes to it throw.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization.Metadata;

namespace BriteNor.BCOP.Models.Json;

public static class JsonSerializerOptionsDefaults
{
    /// <summary>
    /// Only this set uses BaseFirstResolver; the others keep the default property order.
    /// </summary>
    public static readonly JsonSerializerOptions BCOData = new(JsonSerializerDefaults.Web)
    {
        TypeInfoResolver = new BaseFirstResolver(),
        
        Converters = {
            new VersionJsonConverter(),
            new ExceptionJsonConverter(),
            new DateOnlyJsonConverter(),
            new JsonStringEnumConverter(),
            new JobTypeJsonConverter()
        },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
    
    /// <summary>
    /// UnsafeRelaxedJsonEscaping leaves HTML-sensitive and non-ASCII characters unescaped in the
    /// output.
    /// </summary>
    public static readonly JsonSerializerOptions ToolOutput = new(JsonSerializerDefaults.Web)
    {
        Converters = {
            new VersionJsonConverter(),
            new ExceptionJsonConverter(),
            new DateOnlyJsonConverter(),
            new JsonStringEnumConverter(),
            new JobTypeJsonConverter()
        },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    
    public static readonly JsonSerializerOptions ExtendedInfo = new(JsonSerializerDefaults.General)
    {
        Converters = {
            new VersionJsonConverter(),
            new ExceptionJsonConverter(),
            new DateTimeOffsetJsonConverter(),
            new DateOnlyJsonConverter() 
        },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    
    /// <summary>
    /// Same as ExtendedInfo plus a modifier that drops JsonIgnoreWhenHashing properties, so objects
    /// differing only in those properties produce identical text.
    /// </summary>
    public static readonly JsonSerializerOptions HashIdentity = new(JsonSerializerDefaults.General)
    {
        Converters = {
            new VersionJsonConverter(),
            new ExceptionJsonConverter(),
            new DateTimeOffsetJsonConverter(),
            new DateOnlyJsonConverter() 
        },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
        {
            Modifiers =
            {
                new IgnorePropertiesWithAttributeModifier<JsonIgnoreWhenHashingAttribute>().ModifyTypeInfo
            }
        },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
