/*
 * Contract for agent tasks: run interval, description, deadline handling and execution, plus two
 * optional hooks whose default bodies do nothing or return false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriteNor.BCOP.Common;

namespace BriteNor.BCOP.Agent.Tasks;
public interface IWorkerTask
{
    /// <summary>
    /// Interval at which to run this task in milliseconds
    /// </summary>
    uint Interval { get; }
    string Description { get; }
    bool HadOngoingWork { get; }
    DateTimeOffset NextDeadline { get; }

    Task ExecuteAsync(CancellationToken cancellationToken);
    void CalculateNextDeadline();

    void Initialize() { }
    /// <summary>
    /// The default returns false whatever tasks are passed; an implementation can override it and
    /// use the full task list.
    /// </summary>
    bool HasAnotherReasonToRun(IEnumerable<IWorkerTask> allTasks) => false;
}
