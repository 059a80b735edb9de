/*
 * Constants for job handling: the Job API version and the name of the update-report pipe.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;

namespace BriteNor.BCOP.Services.Jobs
{
    public static class JobAPI
    {
        public const string UPDATE_REPORT_PIPE_NAME = "bcop-agent-update-results";

        public const string VERSION = "7.1";
    }
}
