using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Jobs
{
    /// <summary>
    /// Abstraction of the job execution component of BCOP. This is a higher level interface than IScannerRegistry and IScannerExtension,
    /// providing functionality that is initialized with a client (for input), an agent configuration (for output), and a list of jobs to perform.
    /// Recommend to include constructor-defined DI parameters to access the ILogger, ISecretStore, IClientProvider, IConfigurationCache,
    /// and IAgentConfigurationProvider == very overrideable.
    /// </summary>
    public interface IJobExecutor
    {
        /// <summary>
        /// Required method to perform the functions of the BCOP Agent. A registered implementation of this service must be able to
        /// perform the functions described by the list of jobs passed in, using the client and agent configuration before returning.
        /// On exception, implementations should include as much context as possible, reporting what went wrong independent of typical logging
        /// as this information will be collected for further analysis.
        /// </summary>
        public Task<string> Execute (IEnumerable<string> jobFiles, Action<string> progressUpdateCallback, CancellationToken cancellationToken);
        /// <summary>
        /// Default interface methods: an executor that does not override them reports no log
        /// entries and no attachments.
        /// </summary>
        public Task<LogEntries> GetExecutionLogEntries(bool includeErrorLog, CancellationToken cancellationToken)
        {
            return Task.FromResult(LogEntries.Empty);
        }
        /// <summary>
        /// Both defaults ignore the error flag and the token and complete synchronously.
        /// </summary>
        public Task<FileTransfers> GetExecutionOutputAttachments (bool includeErrorLog, CancellationToken cancellationToken)
        {
            return Task.FromResult(FileTransfers.Empty);
        }
    }
}
