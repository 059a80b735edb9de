/*
 * Reads DateTimeOffset from standard date text, falling back to the /Date(milliseconds offset)/
 * form. Every value is written as a UTC round-trip "O" string, so the original offset is not kept.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BriteNor.BCOP.Models.Json;

public partial class DateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset>
{
    [GeneratedRegex(@"/Date\((?<timestamp>\d+)(?<offset>[+-]\d{2}:?\d{2})?\)/", RegexOptions.IgnoreCase, "en-US")]
    private static partial Regex GetJsonDateRegex();
    static readonly Regex JsonDateRegex = GetJsonDateRegex();

    /// <summary>
    /// Returns false for empty text or no match; the pattern is unanchored, case-insensitive and
    /// allows no minus sign before the timestamp.
    /// </summary>
    static bool TryConvertToDateTimeOffsetFromJsonDate(string jsonDate, out DateTimeOffset result)
    {
        result = default;
        if (string.IsNullOrEmpty(jsonDate)) return false;
        
        Match m = JsonDateRegex.Match(jsonDate);
        if (!m.Success) return false;

        long value = long.Parse(m.Groups["timestamp"].Value);
        // The success flag is ignored, so a missing or unparsed offset leaves offset at default,
        // whose Offset is zero, and the result is UTC.
        DateTimeOffset.TryParseExact(
                m.Groups["offset"].Value.Replace(":",""),
                "zzz",
                DateTimeFormatInfo.InvariantInfo,
                DateTimeStyles.None,
                out DateTimeOffset offset);

        // Unspecified Kind lets the constructor below accept any offset; a Utc-kind DateTime with
        // a non-zero offset would make it throw.
        var res = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        res = res.AddMilliseconds(value);
        // Shifting by the offset and then attaching it keeps the instant: timestamp 0 with a
        // one-hour offset gives 01:00 at +01:00.
        result = new DateTimeOffset(res.Add(offset.Offset), offset.Offset);
        return true;
    }

    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string value = reader.GetString() ?? "";
        try
        {
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            if (TryConvertToDateTimeOffsetFromJsonDate(value, out DateTimeOffset result))
                return result;
            // Rethrows the original Parse exception when neither form matches.
            throw;
        }
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset dateTimeValue, JsonSerializerOptions options)
    {
        writer.WriteStringValue(dateTimeValue.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
    }
}
