/*
 * A dated collection of long running queries that reports when it was last checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriteNor.BCOP.Models;

public record LongRunningQueryCollection
{
    private readonly DateTimeOffset collectionDate;
    private readonly List<LongRunningQuery> queries = [];

    public DateTimeOffset CollectionDate { get => collectionDate; init => collectionDate = value; }
    public List<LongRunningQuery> Queries { get => queries; init => queries = value; }
    /// <summary>
    /// Returns the later of CollectionDate and the newest query EventDate. An empty list returns
    /// CollectionDate.
    /// </summary>
    public DateTimeOffset LastChecked => Queries.Count == 0 ? CollectionDate : Queries.Max(query => query.EventDate) is { } maxDate && maxDate > CollectionDate ? maxDate : CollectionDate;
}
