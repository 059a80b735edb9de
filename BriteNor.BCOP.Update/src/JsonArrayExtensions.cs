using System.Text.Json.Nodes;

namespace BriteNor.BCOP.Update;

public static class JsonArrayExtensions
{
    public static bool ContainsStringValue(this JsonArray array, string key)
    {
        return array.Any(item => item is JsonValue value && value.TryGetValue(out string? text) && text == key);
    }

    public static bool RemoveStringValue(this JsonArray array, string key)
    {
        bool found = false;

        // Walks backwards so RemoveAt does not shift elements that are still to be checked; every
        // matching entry is removed, not just the first.
        for (int i = array.Count - 1; i >= 0; i--)
        {
            try
            {
                if (array[i].AsValue().GetValue<string>() == key)
                {
                    array.RemoveAt(i);
                    found = true;
                }
            }
            catch
            {
                // Ignore elements that don't have our expected structure, leave them as is.
            }
        }

        return found;
    }

    /// <summary>
    /// Keeps the last occurrence of each value, since the scan runs from the end; null entries are
    /// skipped and never counted as duplicates.
    /// </summary>
    public static bool Deduplicate(this JsonArray array)
    {
        bool removedDuplicate = false;

        // Create a list to keep track of seen strings
        var seen = new List<string>(array.Count);

        // Iterate over the array and remove duplicates
        for (int i = array.Count - 1; i >= 0; i--)
        {
            try
            {
                JsonNode? node = array[i];

                if (node is null)
                {
                    continue;
                }

                // Convert the JSON node to a string
                string? item = node.AsValue().ToString() ?? "";

                if (seen.Contains(item))
                {
                    array.RemoveAt(i);
                    removedDuplicate = true;
                }

                seen.Add(item);
            }
            catch
            {
                // Ignore elements that don't have our expected structure, leave them as is.
            }
        }

        return removedDuplicate;
    }
}
