/*
 * Gives workers a millisecond Interval, five minutes by default, and a UTC NextDeadline that
 * starts at construction time, so workers are due at once.
 */
namespace BriteNor.BCOP.Agent.Tasks;

public abstract class WorkerBase
{
    protected const uint SEC = 1000;
    protected const uint MIN = 60 * SEC;

    public virtual uint Interval => 5 * MIN;

    public void CalculateNextDeadline()
    {
        NextDeadline = DateTimeOffset.UtcNow.AddMilliseconds(Interval);
    }

    public DateTimeOffset NextDeadline { get; private set; } = DateTimeOffset.UtcNow;
}
