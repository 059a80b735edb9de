/*
 * Helpers for JSON settings trees. A typed JSONPath lookup turns any failure into the type's
 * default value, and the get-or-create helpers return a child object or array, adding an empty one
 * when the name is absent.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Json.Path;

namespace BriteNor.BCOP.Update;

public static class JsonObjectExtensions
{
    public static T? GetValueByJsonPath<T>(this JsonObject jsonObject, string jsonPath)
    {
        T? foundValue = default;

        // A malformed path makes Parse throw, which ends up in the empty catch and returns
        // default.
        try
        {
            PathResult pathResult = JsonPath.Parse(jsonPath).Evaluate(jsonObject);

            if (pathResult.Matches.Count == 0)
            {
                return default;
            }

            // Only the first match counts. A null value, or one that can't be read as T, yields
            // default.
            if (pathResult.Matches[0]?.Value?.TryGetValue(out foundValue) != true)
            {
                return default;
            }

            return foundValue;
        }
        catch { }

        return default;
    }

    public static bool GetOrCreateObject(this JsonObject parent, string propertyName, [NotNullWhen(true)] out JsonObject? foundObject)
    {
        // AsObject throws when the property holds a non-object, so an existing array or value is
        // never replaced.
        foundObject = parent[propertyName]?.AsObject();

        if (foundObject is null)
        {
            parent.Add(propertyName, new JsonObject());
            foundObject = parent[propertyName]?.AsObject();
        }

        return foundObject is not null;
    }

    public static bool GetOrCreateArray(this JsonObject parent, string propertyName, [NotNullWhen(true)] out JsonArray? foundArray)
    {
        foundArray = parent[propertyName]?.AsArray();

        if (foundArray is null)
        {
            parent.Add(propertyName, new JsonArray());
            foundArray = parent[propertyName]?.AsArray();
        }

        return foundArray is not null;
    }
}
