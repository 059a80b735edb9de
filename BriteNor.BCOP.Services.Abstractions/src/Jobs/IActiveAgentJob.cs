/*
 * Describes an active agent job: its AgentJob, typed instructions for any type with a
 * parameterless constructor, a work directory and a transcript path.
 */
using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Jobs
{
    public interface IActiveAgentJob
    {
        public AgentJob Job { get; }

        public bool HasInstructions { get; }

        public void EnsureJobWorkDirectory ();

        public T GetInstructions<T> () where T : new ();

        public string JobWorkDirectory { get; }

        public string LocalPowershellTranscriptPath { get; }
    }
}
