/*
 * Declares a collector of long-running queries with a last-checked time, set by InitCollection and
 * by SetLastChecked apart from Collect.
 */
using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.EventLogCollectors;

public interface ILongRunningQueriesCollector
{
    bool IsInitialized { get; }

    public DateTimeOffset? LastChecked { get; }

    void InitCollection(DateTimeOffset lastChecked);

    Task<LongRunningQueryCollection> Collect(CancellationToken cancellationToken);

    void SetLastChecked(DateTimeOffset processedUntil);
}
