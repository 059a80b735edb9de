/*
 * Two exceptions: one wraps a failed scan step, the other reports a platform version too old for
 * the management cmdlets.
 */
using System;

namespace BriteNor.BCOP.Services.Powershell
{
	internal class InstanceScanStepException : Exception
	{
		public string StepDescription { get; }

		/// <summary>
		/// The step name is kept separately and also prefixed to the inner message, e.g. "tenants"
		/// with "Access denied" gives "Error retrieving tenants: Access denied".
		/// </summary>
		public InstanceScanStepException(Exception innerException, string stepDescription)
			: base($"Error retrieving {stepDescription}: {innerException.Message}", innerException)
		{
			StepDescription = stepDescription;
		}
	}

	internal class NoCmdletSupportException : Exception
	{
		public NoCmdletSupportException(Version detectedPlatformVersion)
			: base($"Platform version {detectedPlatformVersion} doesn't support the Powershell management cmdlets. They've only been added with NAV 2016 (v9.0).")
		{ }
	}
}
