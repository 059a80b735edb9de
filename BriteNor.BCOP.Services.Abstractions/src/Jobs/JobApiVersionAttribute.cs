/*
 * Class-level attribute that records the minimal Job API version an executor type needs and the
 * sorted, distinct set of major versions it accepts. Each constructor parses the minimal version
 * with Version.Parse and then builds the major list from nothing, an int array or a comma
 * separated string. Any extra major below the minimal one is rejected, and the minimal major is
 * always added. The static helpers read the attribute off a Type by reflection and answer version
 * questions.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;

namespace BriteNor.BCOP.Services.Jobs
{
    /// <summary>
    /// The Job API version is used by the agent to validate the format of job files, and can be used to validate jobs received by the agent,
    /// This attribute should be used on each IJobExecutor implementation to specify at what Job API version support was added.
    /// If the Agent is given a job that requires a newer API version than it is currently running, that job will be skipped. 
    /// </summary>
    [AttributeUsage (AttributeTargets.Class, AllowMultiple = false)]
    public class JobApiVersionAttribute : Attribute
    {
        /// <summary>
        /// Set only by the constructors; the private setter keeps it fixed after construction.
        /// </summary>
        public Version MinimalApiVersion { get; private set; }

        public ImmutableArray<int> SupportedMajorVersions { get; private set; }

        /// <summary>
        /// Single-argument form, where the supported majors are just the minimal major, e.g. "7.1"
        /// gives [7].
        /// </summary>
        public JobApiVersionAttribute (string minimalApiVersion)
        {
            MinimalApiVersion = Version.Parse (minimalApiVersion);
            SupportedMajorVersions = [MinimalApiVersion.Major];
        }
        public JobApiVersionAttribute (string minimalApiVersion, int[] additionalySupportedMajorVersions)
        {
            MinimalApiVersion = Version.Parse (minimalApiVersion);

            // Distinct drops duplicates before validation, so [8, 8, 9] becomes [8, 9].
            List<int> list = [.. additionalySupportedMajorVersions.Distinct ()];

            foreach (int supportedExtraMajorVersion in list)
            {
                // With minimal "7.1", passing 6 throws, while 7 is accepted because it equals the
                // minimal major.
                if (supportedExtraMajorVersion < MinimalApiVersion.Major)
                {
                    throw new ArgumentException ($"Additionally supported major versions should be higher than major part of the Minimal API Version ({MinimalApiVersion} in this case). " +
                        $"So, major version {supportedExtraMajorVersion} is invalid.");
                }
            }

            // The minimal major must always be present, so [9] with minimal "7.1" ends as [7, 9]
            // after sorting.
            if (!list.Contains(MinimalApiVersion.Major))
            {
                list.Add(MinimalApiVersion.Major); 
            }

            // Sorting makes the stored order independent of the order the caller listed the
            // versions in.
            list.Sort();
            SupportedMajorVersions = [.. list];
        }

        public JobApiVersionAttribute (string minimalApiVersion, string additionalySupportedMajorVersions)
        {
            MinimalApiVersion = Version.Parse (minimalApiVersion);

            List<int> list = [];

            // Splits on commas only. int.TryParse tolerates surrounding spaces, so "8, 9" parses,
            // but an empty string or an empty entry such as in "8,,9" fails and throws.
            foreach (string sMajorVersion in additionalySupportedMajorVersions.Split (','))
            {
                if (!int.TryParse (sMajorVersion, out int supportedExtraMajorVersion))
                {
                    throw new ArgumentException ("Only a comma separated list of integer major versions is allowed.", nameof (additionalySupportedMajorVersions));
                }

                if (supportedExtraMajorVersion < MinimalApiVersion.Major)
                {
                    throw new ArgumentException ($"Additionally supported major versions should be higher than major part of the Minimal API Version ({MinimalApiVersion} in this case). " +
                        $"So, major version {supportedExtraMajorVersion} is invalid.");
                }

                // Duplicates are skipped by hand here, matching the Distinct call in the array
                // overload.
                if (!list.Contains (supportedExtraMajorVersion))
                {
                    list.Add (supportedExtraMajorVersion);
                }
            }

            if (!list.Contains(MinimalApiVersion.Major))
            {
                list.Add(MinimalApiVersion.Major); 
            }

            list.Sort();
            SupportedMajorVersions = [.. list];
        }

        /// <summary>
        /// Only exact major matches count, so with [7, 9] a job at major 8 is unsupported even
        /// though 8 lies between them.
        /// </summary>
        public bool MajorApiVersionIsSupported (int majorApiVersion)
        {
            return SupportedMajorVersions.Contains (majorApiVersion);
        }

        /// <summary>
        /// Each static helper throws through GetApiVersionAttribute when the type carries no
        /// JobApiVersionAttribute.
        /// </summary>
        public static Version GetMinimalApiVersionForExecutor (Type executorType)
        {
            return GetApiVersionAttribute (executorType).MinimalApiVersion;
        }

        public static ImmutableArray<int> GetSupportedMajorApiVersionsForExecutor(Type executorType)
        {
            return GetApiVersionAttribute (executorType).SupportedMajorVersions;
        }

        public static bool ExecutorSupportsMajorApiVersion(Type executorType, int majorApiVersion)
        {
            return GetApiVersionAttribute (executorType).MajorApiVersionIsSupported (majorApiVersion);
        }

        /// <summary>
        /// Only apiVersion.Major is passed on, so minor and build parts never affect the answer.
        /// </summary>
        public static bool ExecutorSupportsMajorApiVersion (Type executorType, Version apiVersion)
        {
            return ExecutorSupportsMajorApiVersion (executorType, apiVersion.Major);
        }

        private static JobApiVersionAttribute GetApiVersionAttribute (Type executorType)
        {
            // Uses Attribute's static lookup on the given type; a missing attribute throws a plain
            // Exception that names the type.
            return GetCustomAttribute (executorType, typeof (JobApiVersionAttribute)) as JobApiVersionAttribute ??
                throw new Exception ($"No {nameof (JobApiVersionAttribute)} specified on {executorType.Name} type");
        }
    }
}
