/*
 * Immutable records that describe an extension and its metadata. ExtensionIdentity holds the id
 * and version, BcopExtensionIdentity adds a branch, and BcopExtension adds name, publisher and
 * build platform version. ExtensionDependency describes a required extension and keeps any
 * unmapped JSON fields. ExtendedExtensionAppInfo.FromJson turns a JSON string into build details
 * and returns null, without throwing, for any text it cannot read.
 */
using BriteNor.BCOP.Models.Json;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Models;

public record BcopExtension : BcopExtensionIdentity
{
    /// <summary>
    /// Name and Publisher start as empty strings, so they are not null when an initializer leaves
    /// them out; the other fields have no default.
    /// </summary>
    private readonly string name = string.Empty;
    private readonly string publisher = string.Empty;
    private readonly Version? buildPlatformVersion;

    public string Name { get => name; init => name = value; }
    public string Publisher { get => publisher; init => publisher = value; }
    public Version? BuildPlatformVersion { get => buildPlatformVersion; init => buildPlatformVersion = value; }
};

public record BcopExtensionIdentity : ExtensionIdentity
{
    private readonly string branch;

    public string Branch { get => branch; init => branch = value; }
}

public record ExtendedExtensionAppInfo
{
    private readonly string version;
    private readonly string branch;
    private readonly string commitHash;
    private readonly DateTimeOffset? commitDate;
    private readonly string projectCode;
    private readonly string baseVariant;

    public string Version { get => version; init => version = value; }
    public string Branch { get => branch; init => branch = value; }
    public string CommitHash { get => commitHash; init => commitHash = value; }
    public DateTimeOffset? CommitDate { get => commitDate; init => commitDate = value; }
    public string ProjectCode { get => projectCode; init => projectCode = value; }
    public string BaseVariant { get => baseVariant; init => baseVariant = value; }

    /// <summary>
    /// Returns null for blank text, for text that is not wrapped in braces after trimming, and for
    /// text that fails to deserialize. For example, "  {\"branch\":\"main\"} " is trimmed and then
    /// parsed, while "[1]" returns null before the serializer is called.
    /// </summary>
    public static ExtendedExtensionAppInfo? FromJson(string extendedInfoAsJson)
    {
        if (string.IsNullOrWhiteSpace(extendedInfoAsJson))
        {
            return null;
        }

        extendedInfoAsJson = extendedInfoAsJson.Trim();

        // This cheap shape check rejects arrays, scalars and plain text before the parse is tried.
        if (!extendedInfoAsJson.StartsWith('{') || !extendedInfoAsJson.EndsWith('}'))
        {
            return null;
        }

        // Every exception from deserialization, such as malformed JSON or a type mismatch, is
        // caught and turned into null.
        try
        {
            return JsonSerializer.Deserialize<ExtendedExtensionAppInfo>(extendedInfoAsJson, JsonSerializerOptionsDefaults.ExtendedInfo);
        }
        catch
        {
            return null;
        }
    }
}

public record ExtensionDependency
{
    private readonly Guid id;
    private readonly Version minVersion;
    private readonly string name;
    private readonly string publisher;
    private readonly Dictionary<string, JsonElement> extensionData;

    public Guid Id { get => id; init => id = value; }
    public Version MinVersion { get => minVersion; init => minVersion = value; }
    public string Name { get => name; init => name = value; }
    public string Publisher { get => publisher; init => publisher = value; }

    /// <summary>
    /// System.Text.Json stores JSON properties with no matching member here instead of dropping
    /// them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get => extensionData; init => extensionData = value; }
}

public record ExtensionIdentity
{
    private readonly Guid id;
    private readonly Version version;

    /// <summary>
    /// Id is read from and written to the JSON name "appId" rather than "Id".
    /// </summary>
    [JsonPropertyName("appId")]
    public Guid Id { get => id; init => id = value; }
    public Version Version { get => version; init => version = value; }
}
