/*
 * Wraps a PowershellRunnerCore to run server management cmdlets against a named server instance
 * and turns their output into configuration dictionaries, license info, tenant lists and published
 * extension lists. Each query builds a script string with the instance name escaped into a
 * single-quoted literal, awaits the core's RunScriptAsync, times the call, and maps the returned
 * PSObjects into model objects via the result's ReplaceValue. Slow calls and unidentifiable
 * extensions are also written to the Log property and to the injected logger. The OEM code page is
 * cached in a field after the first successful lookup and reused by later license queries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Models.ExtensionMethods;
using BriteNor.BCOP.Services.Extensions;
using BriteNor.Reflection;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Services.Powershell
{
	public class PowershellRunner : IPowershellRunner
	{
		private ILogger<PowershellRunner> logger;
		private PowershellRunnerCore runner;

		/// <summary>
		/// Collects entries across every call on this runner, separately from the entries carried
		/// in each returned result; this class never clears it.
		/// </summary>
		public LogEntries Log { get; set; }

		public PowershellRunner(ILogger<PowershellRunner> logger, PowershellRunnerCore runner)
		{
			this.logger = logger;
			this.runner = runner;
			Log = new LogEntries();
		}

		public Version PlatformVersion => runner.PlatformVersion;
		public string PlatformPath => runner.PlatformPath;

		/// <summary>
		/// Seconds a cmdlet may take before LogIfLongDuration reports it; the extensions query gets
		/// the longer limit because it issues one extra cmdlet call per published app.
		/// </summary>
		private const int DEFAULT_CMD_DURATION_THRESHOLD_IN_SECONDS = 15;
		private const int GET_EXTENSIONS_DURATION_THRESHOLD_IN_SECONDS = 60;

		public async Task<PowershellResult> RunCommand(string scriptBlock)
		{
			// Rejects null, empty and whitespace-only scripts before they reach the core runner.
			if (string.IsNullOrWhiteSpace(scriptBlock))
			{
				throw new ArgumentException($"'{nameof(scriptBlock)}' cannot be null or whitespace.", nameof(scriptBlock));
			}

			return await runner.RunScriptAsync(scriptBlock);
		}

		public async Task<PowershellResult> StartTranscript(string filename)
		{
			if (string.IsNullOrWhiteSpace(filename))
			{
				throw new ArgumentException($"'{nameof(filename)}' cannot be null or whitespace.", nameof(filename));
			}

			// The path is escaped so a single quote in it, as in it's.txt, is doubled and cannot
			// close the literal early.
			var result = await runner.RunScriptAsync($"Start-Transcript -Path '{EscapeLiteral(filename)}'");
			logger.LogDebug("Powershell Transcript started in {Filename}", filename);

			return result;
		}

		public async Task<PowershellResult> StopTranscript()
		{
			var result = await runner.RunScriptAsync("Stop-Transcript");
			logger.LogDebug("Powershell Transcript stopped");

			return result;
		}

		public async Task<PowershellResult> SetWorkingDirectory(string newWorkingDirectory)
		{
			// Unlike the transcript path, the directory is not validated; a null value becomes an
			// empty quoted literal through EscapeLiteral.
			var result = await runner.RunScriptAsync($"Set-Location '{EscapeLiteral(newWorkingDirectory)}'");
			logger.LogDebug("Powershell working directory changed to {Directory}", newWorkingDirectory);

			return result;
		}


		public async Task<ValueWithLogEntries<Dictionary<string, object>>> GetServerInstanceConfiguration(ServerInstanceService service)
		{
			// Keys compare case-insensitively, so "DatabaseName" and "databasename" map to one
			// entry and the second Add of such a pair throws.
			var config = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			var startingTimestamp = Stopwatch.GetTimestamp();
			var result = await runner.RunScriptAsync($"Get-NAVServerConfiguration -ServerInstance '{EscapeLiteral(service.InstanceName)}'");
			var resultObject = result.Value;

			LogIfLongDuration(startingTimestamp, service.InstanceName);

			// Three output shapes are read into the same dictionary: a single XmlNodeList of
			// elements with key and value attributes, a single ArrayList of PSObjects, or a plain
			// sequence of PSObjects with key and value properties.
			if (resultObject[0].BaseObject is XmlNodeList configList)
			{
				foreach (var item in configList)
				{
					// Non-element nodes are skipped; a missing attribute yields an empty string
					// from GetAttribute.
					if (item is XmlElement el)
					{
						config.Add(el.GetAttribute("key"), el.GetAttribute("value"));
					}
				}
			}
			else if (resultObject[0].BaseObject is ArrayList arrayList)
			{
				foreach (PSObject psobject in arrayList)
				{
					ReadDictionaryFromPSObject(psobject, ref config);
				}
			}
			else if (resultObject is not null)
			{
				foreach (var psobject in resultObject)
				{
					ReadDictionaryFromPSObject(psobject, ref config);
				}
			}

			

			return result.ReplaceValue(config);
		}

		public async Task<ValueWithLogEntries<int>> GetOEMCodePage()
		{
			// Zero means "not yet known": a cached nonzero code page skips the script, while a
			// failed parse leaves zero so the next call queries again.
			if (cachedOEMCodePage != 0) return cachedOEMCodePage;

			var result = await runner.RunScriptAsync("(Get-WinSystemLocale).TextInfo.OEMCodePage");

			foreach (var returnObj in result.Value)
			{
				// Each returned object is parsed in turn and the last one wins; an unparsable item
				// resets the cache to zero because TryParse writes 0 on failure, while "850"
				// caches 850.
				int.TryParse(returnObj.ToString() ?? "0", out cachedOEMCodePage);
			}

			return result.ReplaceValue(cachedOEMCodePage);
		}

		public async Task<ValueWithLogEntries<LicenseInfo>> GetServerLicense(ServerInstanceService service)
		{
			string licenseText = "";

			var startingTimestamp = Stopwatch.GetTimestamp();
			var result = await runner.RunScriptAsync($"Export-NAVServerLicenseInformation -ServerInstance '{EscapeLiteral(service.InstanceName)}'");
			LogIfLongDuration(startingTimestamp, service.InstanceName);

			foreach (var returnObj in result.Value)
			{
				// Only the last output object is kept as the license text; with no output it stays
				// empty.
				licenseText = returnObj.ToString() ?? "";
			}

			// The code page goes into LicenseInfo with the text, and the lookup's log entries are
			// passed to ReplaceValue alongside the license.
			var oemCodePage = await GetOEMCodePage();

			return result.ReplaceValue(
				new LicenseInfo(licenseText, oemCodePage.Value),
				oemCodePage.LogEntries
				);
		}

		public async Task<ValueWithLogEntries<List<Tenant>>> GetTenants(ServerInstanceService service, bool managementApiServicesDisabled = false)
		{
			var tenants = new List<Tenant>();
			var startingTimestamp = Stopwatch.GetTimestamp();
			
			try
			{
				var result = await runner.RunScriptAsync($"Get-NAVTenant -ServerInstance '{EscapeLiteral(service.InstanceName)}'");

				LogIfLongDuration(startingTimestamp, service.InstanceName);

				// Missing properties fall back to empty strings and an unreadable State to
				// Pending, so every returned object yields a tenant.
				foreach (var psobject in result.Value)
				{
					var tenant = new Tenant()
					{
						Id = psobject.GetStringPropertyOrDefault("Id", ""),
						DisplayName = psobject.GetStringPropertyOrDefault("DisplayName", ""),
						State = psobject.GetParsedEnumPropertyOrDefault<NavTenantState>("State", NavTenantState.Pending),
						EnvironmentName = psobject.GetStringPropertyOrDefault("EnvironmentName", ""),
						EnvironmentType = psobject.GetStringProperty("EnvironmentType") ?? "",
					};
					tenants.Add(tenant);
				}

				return result.ReplaceValue(tenants);
			}
			catch (Exception ex) when (ex.IsApiOperationFailedException())
			{
				var logEntries = new LogEntries();
				if (managementApiServicesDisabled)
					logEntries.AddInfo("Management API Services still disabled. Assuming a single default tenant.", service.InstanceName);
				else
					logEntries.AddWarning(ex, "Management API Services seem to be disabled/unusable unexpectedly. Assuming a single default tenant.", service.InstanceName);
				// The assumed tenant has Id "default", the Id GetPublishedExtensions prefers when
				// choosing its main tenant.
				tenants.Add(new Tenant() { Id = "default", DisplayName = "", State = NavTenantState.Active, EnvironmentName = "", EnvironmentType = "Production" });
				return tenants.Wrap(logEntries);
			}
		}

		public async Task<ValueWithLogEntries<List<PublishedExtension>>> GetPublishedExtensions(ServerInstanceService service, IEnumerable<Tenant> tenants)
		{
			var extensions = new List<PublishedExtension>();
			var extensionsWithoutIdentity = new List<string>();

			// Main tenant: the one with Id "default" if present, else the first; with no tenants a
			// new Tenant with Id "default" is used. E.g. [A, default] picks default, [A, B] picks
			// A.
			var mainTenant = new Tenant() { Id = "default" };
			if (tenants.Any())
				mainTenant = tenants.Where(tenant => tenant.Id == "default").FirstOrDefault() ?? tenants.First();

			var script = $"Get-NAVAppInfo -ServerInstance '{EscapeLiteral(service.InstanceName)}'";
			// Under the bridge strategy AppId can arrive as a deserialized object, so the appended
			// step casts it back to a Guid before the next cmdlet uses it.
			if (runner.Strategy == RunnerStrategy.BridgeStrategy)
			{
				// this is apparently still needed for the Bridge Strategy
				script += " | Foreach-Object { if ($_.AppId.PSObject.TypeNames[0].StartsWith('Deserialized')) { $_.AppId = [System.Guid]\"$($_.AppId)\" }; $_ }";
				logger.LogDebug("About to retrieve the list of published extensions for instance {ServerInstance}. This will probably take some time as we're using the compatiblity cmdlets.", service.InstanceName);
				Log.AddTrace("About to retrieve the list of published extensions. This will probably take some time as we're using the compatiblity cmdlets.", service.InstanceName);
			}

			// Each listed app is piped into a second per-app query for the main tenant with
			// -TenantSpecificProperties, which supplies the install and sync data read below; N
			// apps mean N extra cmdlet calls.
			script += $$$""" | Foreach-Object { Get-NAVAppInfo -ServerInstance '{{{EscapeLiteral(service.InstanceName)}}}' -Id $_.AppId -Name $_.Name -Version $_.Version -Tenant '{{{EscapeLiteral(mainTenant.Id)}}}' -TenantSpecificProperties } """;

			var startingTimestamp = Stopwatch.GetTimestamp();
			var result = await runner.RunScriptAsync(script);
			// Passing the activity name explicitly overrides CallerMemberName, and the 60-second
			// limit replaces the default 15.
			LogIfLongDuration(startingTimestamp, service.InstanceName, GET_EXTENSIONS_DURATION_THRESHOLD_IN_SECONDS, "GetPublishedExtensions");

			foreach (var psext in result.Value)
			{
				Guid? id = psext.GetGuidProperty("AppId");
                var version = psext.GetTypedProperty<Version>("Version");
				var name = psext.GetStringPropertyOrDefault("Name", "");
				var publisher = psext.GetStringPropertyOrDefault("Publisher", "");

                // An app without a readable AppId or Version cannot be identified, so it is only
                // named in the warning below and left out of the result.
                if (id == null || version == null)
                {
					extensionsWithoutIdentity.Add($"{name} by {publisher}");
					continue;
				}

				var extension = new PublishedExtension()
				{
					Id = id.Value,
					Name = name,
					Publisher = publisher,
					Version = version,
					Description = psext.GetStringPropertyOrDefault("Description", ""), 
					Brief = psext.GetStringPropertyOrDefault("Brief", ""),
					Scope = psext.GetStringPropertyOrDefault("Scope", ""),
					Dependencies = new List<BcopExtension>(),
					
					DetailsPerTenant = new()
				};

				// A missing ExtensionDataVersion becomes Version 0.0 and an unreadable SyncState
				// becomes None.
				var defaultDetails = new TenantSpecificProperties()
				{
					ExtensionDataVersion = psext.GetTypedProperty<Version>("ExtensionDataVersion") ?? new Version(),

					IsInstalled = psext.GetBoolProperty("IsInstalled"),
					SyncState = psext.GetParsedEnumPropertyOrDefault<NavAppSyncState>("SyncState", NavAppSyncState.None)
				};
				// Only the main tenant's details are filled in; other tenants get no
				// DetailsPerTenant entry here.
				extension.DetailsPerTenant.Add(mainTenant.Id, defaultDetails);

				extensions.Add(extension);
			}

			if (extensionsWithoutIdentity.Count > 0)
			{
				logger.LogWarning("Unable to determine AppId or Version for {Count} extensions from server instance {ServerInstance}", extensionsWithoutIdentity.Count, service.InstanceName);
				// Each skipped app gets its own line, e.g. two apps give "...2 extensions:\n- A by
				// X\n- B by Y".
				Log.AddWarning($"Unable to determine AppId or Version for {extensionsWithoutIdentity.Count} extensions: {string.Join("", extensionsWithoutIdentity.Select((string ext) => "\n- " +ext))}",
					service.InstanceName);
			}

			return result.ReplaceValue(extensions);
		}

		/// <summary>
		/// CallerMemberName fills activityDescription with the calling method's name, so a slow
		/// GetTenants call is reported as "GetTenants"; elapsed time comes from
		/// Stopwatch.GetElapsedTime on the raw timestamp.
		/// </summary>
		private void LogIfLongDuration(long startingTimestamp, string instanceName, int durationThresholdInSeconds = DEFAULT_CMD_DURATION_THRESHOLD_IN_SECONDS, [CallerMemberName] string? activityDescription = "RunScriptAsync")
		{
			LogIfLongDuration(Stopwatch.GetElapsedTime(startingTimestamp), instanceName, durationThresholdInSeconds, activityDescription);
		}

		[Obsolete("Use <long> startingTimestamp as first parameter instead")]
		private void LogIfLongDuration(Stopwatch executionTimer, string instanceName, int durationThresholdInSeconds = DEFAULT_CMD_DURATION_THRESHOLD_IN_SECONDS, [CallerMemberName] string? activityDescription = "RunScriptAsync")
		{
			// Stops a running timer so Elapsed stays fixed at the measured value.
			if (executionTimer.IsRunning)
				executionTimer.Stop();

			LogIfLongDuration(executionTimer.Elapsed, instanceName, durationThresholdInSeconds, activityDescription);
		}

		private void LogIfLongDuration(TimeSpan elapsed, string instanceName, int durationThresholdInSeconds, string? activityDescription)
		{
			// The check is strict less-than, so a call of exactly 15 seconds is already reported.
			if (elapsed.TotalSeconds < durationThresholdInSeconds)
				return;
			string elapsedFormatted = elapsed.ToFormattedDuration();
			
			// Doubled braces keep {Activity} and {Elapsed} as structured-logging placeholders,
			// while the combined message inlines the values for the plain-text Log entries.
			var logMsg = $"{{Activity}} took more than {durationThresholdInSeconds} seconds ({{Elapsed}} in total)";
			var logMsgCombined = $"{activityDescription} took more than {durationThresholdInSeconds} seconds ({elapsedFormatted} in total)";

			// Under the bridge strategy long runs are expected and logged at debug level;
			// otherwise they count as warnings.
			if (runner.Strategy == RunnerStrategy.BridgeStrategy)
			{
				logger.LogDebug(logMsg, activityDescription, elapsedFormatted);
				Log.AddDebug(logMsgCombined, instanceName);
			}
			else
			{
				logger.LogWarning(logMsg, activityDescription, elapsedFormatted);
				Log.AddWarning(logMsgCombined, instanceName);
			}
		}

		private int cachedOEMCodePage = default;

		private static void ReadDictionaryFromPSObject(PSObject psobject, ref Dictionary<string, object> config)
		{
			// A missing or non-string key skips the object; a missing or non-string value is
			// stored as an empty string.
			var valueProperty = psobject.Properties["value"];
			var key = psobject.Properties["key"]?.Value as string;

			if (key != null)
				config.Add(key, valueProperty?.Value as string ?? "");
		}

		private static string EscapeLiteral(string? value)
		{
			// Null becomes an empty literal; otherwise single quotes are doubled so the value
			// stays inside the surrounding quotes of the generated script.
			return value is null ? "" : CodeGeneration.EscapeSingleQuotedStringContent(value);
		}
	}
}
