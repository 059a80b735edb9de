/*
 * Reads named properties of a PowerShell PSObject as typed values, giving null when the property
 * is missing, holds null or holds another type. The OrDefault variants call the nullable readers
 * and replace that null with the caller's default. The Guid and enum readers go through the string
 * reader, so they parse the value's ToString text.
 */
using System.Management.Automation;

namespace BriteNor.BCOP.Services.Extensions
{
  public static class PSObjectExtensions
  {
    public static T? GetTypedProperty<T>(this PSObject psobject, string propertyName) where T : class => psobject.Properties[propertyName]?.Value as T;

    public static string? GetStringProperty(this PSObject psobject, string propertyName)
    {
      return psobject.Properties[propertyName]?.Value?.ToString();
    }

    /// <summary>
    /// The as bool? cast succeeds only for a boxed bool, so a string value such as "true" yields
    /// null.
    /// </summary>
    public static bool? GetBoolProperty(this PSObject psobject, string propertyName) => psobject.Properties[propertyName]?.Value as bool?;

    public static Guid? GetGuidProperty(this PSObject psobject, string propertyName)
    {
      var stringValue = psobject.GetStringProperty(propertyName);
      return Guid.TryParse(stringValue, out var result) ? result : null;
    }

    public static T GetTypedPropertyOrDefault<T>(this PSObject psobject, string propertyName, T defaultValue) where T : class => psobject.GetTypedProperty<T>(propertyName) ?? defaultValue;

    public static string GetStringPropertyOrDefault(this PSObject psobject, string propertyName, string defaultValue = "") => psobject.GetStringProperty(propertyName) ?? defaultValue;

    public static bool GetBoolPropertyOrDefault(this PSObject psobject, string propertyName, bool defaultValue = false) => psobject.GetBoolProperty(propertyName).GetValueOrDefault(defaultValue);

    /// <summary>
    /// A missing property yields a null string, which Enum.TryParse rejects, so the default is
    /// returned; names and numeric text both parse.
    /// </summary>
    public static TEnum GetParsedEnumPropertyOrDefault<TEnum>(this PSObject psobject, string propertyName, TEnum defaultValue) where TEnum : struct => !Enum.TryParse<TEnum>(psobject.GetStringProperty(propertyName), out var result) ? defaultValue : result;
  }
}
