using BriteNor.BCOP.Common.InfoProviders;
using BriteNor.Reflection;

namespace BriteNor.BCOP.Agent.InfoProviders
{
    public class AgentInfoProvider : IBcopClientInfoProvider
    {
        readonly private AssemblyQuickInfo info = new();

        /// <summary>
        /// UncommittedChanges is a count held as a string, and any value other than "0" counts as
        /// dirty.
        /// </summary>
        private static bool IsDirty => GitVersionInformation.UncommittedChanges != "0";
        /// <summary>
        /// For example, a count of "3" yields "-dirty.3", which Version appends to the
        /// informational version. A clean build appends nothing.
        /// </summary>
        private static string DirtyMarker => IsDirty ? "-dirty." + GitVersionInformation.UncommittedChanges : "";

        /// <inheritdoc />
        public string Version => info.InfoVersion + DirtyMarker;

        /// <inheritdoc />
        public string Name => info.Name;

        /// <inheritdoc />
        public string Copyright => info.Copyright;

        /// <inheritdoc />
        public string Product => info.Product;

        /// <inheritdoc />
        public Version AssemblyVersion => info.AssemblyVersion;

        /// <inheritdoc />
        public string AssemblyLocation
        {
            get
            {
                var location = info.Assembly.Location;
                if (location.EndsWith(".dll"))
                {
                    // Drops the four-character ".dll" suffix, so a path ending in Agent.dll is
                    // reported as Agent.exe. Other paths are returned unchanged.
                    location = location[..^4] + ".exe";
                }

                return location;
            }
        }

        /// <inheritdoc />
        public DateOnly LastCommit => DateOnly.Parse(GitVersionInformation.CommitDate);
    }
}
