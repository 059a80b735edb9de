/*
 * Formats a duration in the largest fitting unit tier: hours, minutes, seconds, or milliseconds.
 * keepSpaceForMoreThanAnHour left-pads the lower tiers to a fixed width so they line up, and the
 * hour tier ignores it.
 */
namespace BriteNor.BCOP.Models.ExtensionMethods;

public static class TimeSpanExtensions
{
    public static string ToFormattedDuration(this TimeSpan value, bool keepSpaceForMoreThanAnHour = false)
    {
        int valueHours = (int)Math.Floor(value.TotalHours);
        // Example: 1 h 2 min 5 s gives "1h  2′  5″", with minutes and seconds padded to two
        // characters.
        if (valueHours > 0) return string.Format("{2}h {1,2}′ {0,2}″", value.Seconds, value.Minutes, valueHours);

        int valueMinutes = (int)Math.Floor(value.TotalMinutes);
        if (valueMinutes > 0)
            return string.Format(keepSpaceForMoreThanAnHour ? "{1,5}′ {0,2}″" : "{1}′ {0,2}″", value.Seconds, valueMinutes);

        int valueSeconds = (int)Math.Floor(value.TotalSeconds);
        if (valueSeconds >= 10)
            return string.Format(keepSpaceForMoreThanAnHour ? "       {0,2}″" : "{0}″", Math.Round(value.TotalSeconds, 0));

        if (valueSeconds >= 1)
            return string.Format(keepSpaceForMoreThanAnHour ? "        {0}″ {1,3}ms" : "{0}″ {1}ms", valueSeconds, value.Milliseconds);

        // Spans under one second, and negative spans, land here and show only the millisecond
        // component, for example "250ms".
        return string.Format(keepSpaceForMoreThanAnHour ? "             {0,3}ms" : "{0}ms", value.Milliseconds);
    }
}
