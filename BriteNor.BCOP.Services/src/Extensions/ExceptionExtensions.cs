/*
 * Case-insensitive, culture-invariant tests of an exception's Message text, for whole-message
 * equality, a prefix or a suffix, used to recognise known error messages.
 */
namespace BriteNor.BCOP.Services.Extensions;
public static class ExceptionExtensions
{
    internal static bool ExactMessage(this Exception ex, string message)
        => ex.Message.Equals(message, StringComparison.InvariantCultureIgnoreCase);
    internal static bool StartsWith(this Exception ex, string messageStart)
        => ex.Message.StartsWith(messageStart, StringComparison.InvariantCultureIgnoreCase);
    internal static bool EndsWith(this Exception ex, string messageEnd)
        => ex.Message.EndsWith(messageEnd, StringComparison.InvariantCultureIgnoreCase);
}
