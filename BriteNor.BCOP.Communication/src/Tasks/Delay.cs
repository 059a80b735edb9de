/*
 * Builds delay tasks, either jittered around a base delay or lasting until a given deadline.
 */
namespace BriteNor.BCOP.Communication.Tasks;

public static class Delay
{
    private static readonly Random random = System.Random.Shared;

    public static Task Random(int millisecondsDelay, int maxRandomMillisecondsDifference, CancellationToken cancellationToken)
    {
        // Keeping the spread below the base delay makes the shortest wait at least one
        // millisecond.
        if (maxRandomMillisecondsDifference >= millisecondsDelay)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxRandomMillisecondsDifference),
                maxRandomMillisecondsDifference,
                $"Value can not be greater than {nameof(millisecondsDelay)} (which is {millisecondsDelay} in this case).");
        }

        // Example: delay 1000 and spread 200 pick an offset from 0 to 400, giving waits of 800 to
        // 1200 ms.
        var randomOffset = random.Next(2 * maxRandomMillisecondsDifference + 1);
        return Task.Delay(millisecondsDelay - maxRandomMillisecondsDifference + randomOffset, cancellationToken);
    }

    public static Task ForDeadline(DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        // Rounded up and clamped, so past deadlines finish at once and waits cap at one hour.
        var milliseconds = Math.Ceiling(deadline.ToUniversalTime().Subtract(DateTimeOffset.UtcNow).TotalMilliseconds);
        return Task.Delay((int)Math.Clamp(milliseconds, 0, 3600000), cancellationToken);
    }
}
