using BriteNor.BCOP.Models;
using BriteNor.BCOP.Services.Extensions;

using Microsoft.Extensions.Logging;
using Microsoft.PowerShell;
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BriteNor.BCOP.Services.Powershell
{


	public partial class PowershellRunnerCore : IDisposable
	{
		private readonly ILogger<PowershellRunnerCore> logger;

		private PowershellRunnerCore(ILogger<PowershellRunnerCore> logger, Version platformVersion, string path, RunnerStrategy runnerStrategy)
		{
			this.logger = logger;
			PlatformVersion = platformVersion;
			PlatformPath = path;
			Strategy = runnerStrategy;
		}

		/// <summary>
		/// Constructor
		/// Async due to:
		/// - Module loading
		/// - Running Powershell
		/// - PS Remoting (for PowerShell v5-compatible commandlets)
		/// </summary>
		/// <param name="logger"></param>
		/// <param name="platformVersion"></param>
		/// <param name="platformPath"></param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		[MemberNotNull(nameof(PowershellRunspace), nameof(RemotePsSession))]
		public static async Task<PowershellRunnerCore> CreateAsync(ILogger<PowershellRunnerCore> logger, Version platformVersion, string platformPath)
		{
			var runnerStrategy = RunnerStrategy.GetForPlatformVersion(platformVersion);


			var adminModulesPath = runnerStrategy.GetAdminModulesPath(platformPath);

			// All modules are checked before any runspace is created, so a missing module throws
			// with nothing left to clean up.
			var missingAdminModules = runnerStrategy.AdminModules.Where(module => !File.Exists(Path.Join(adminModulesPath, module)));
			if (missingAdminModules.Any())
			{
				throw new Exception($"{runnerStrategy.AdminModulesDescription} for BC platform version {platformVersion} not found in '{adminModulesPath}': {string.Join(", ", missingAdminModules)}.");
			}

			var adminModules = runnerStrategy.AdminModules.Select(module => Path.Join(adminModulesPath, module));

			var runspace = RunspaceFactory.CreateRunspace(CreateInitialSessionState(runnerStrategy, [.. adminModules]));
			runspace.Open();

			var runner = new PowershellRunnerCore(logger, platformVersion, platformPath, runnerStrategy)
			{
				PowershellRunspace = runspace,
				AdminModules = adminModules.ToArray(),
			};
			if (runner.UseRemoting)
			{
				// The name is the base that GetReplacementSessionName later extends with
				// "-replace". No runner is returned on failure, so the runspace is disposed here.
				try
				{
					await runner.OpenPowershellRemotingSession($"BCOP-BC{platformVersion}");
				}
				catch
				{
					runspace.Dispose();
					throw;
				}
			}
			return runner;
		}
		public Version PlatformVersion { get; private init; }
		public string PlatformPath { get; private init; }

		public RunnerStrategy Strategy { get; private init; }

		public string AdminModulesPath => Strategy.GetAdminModulesPath(PlatformPath);

		private bool UseRemoting => Strategy.RemotingType != RemotingType.None;

		public Runspace PowershellRunspace { get; private init; }

		/// <summary>
		/// Only there is Powershell v5-compatible commands are required by version
		/// </summary>
		private PSObject RemotePsSession { get; set; }

		/// <summary>
		/// The platform path with the default Business Central installation folders
		/// abbreviated to "~" and "~(x86)".
		/// </summary>
		public string ShortformPlatformPath
		{
			get
			{
				// String.Replace is ordinal and case-sensitive, so only these exact casings
				// shorten. Example: "C:\Program Files\Microsoft Dynamics 365 Business Central\240"
				// becomes "~\240".
				return PlatformPath.Replace(@"C:\Program Files\Microsoft Dynamics 365 Business Central", "~")
					.Replace(@"C:\Program Files (x86)\Microsoft Dynamics 365 Business Central", "~(x86)")
					;
			}
		}

		[GeneratedRegex(@"-replace(?<number>\d*)$")]
		private static partial Regex ReplacementSessionRegex();

		public string[] AdminModules { get; private init; } = [];

		/// <summary>
		/// Creates the Powershell runtime environment
		/// 
		/// When running on Powershell v5 commands, this will use Powershell to import the required modules,
		/// so that the Powershell commands below can use them. This will be the default case. However, for
		/// BC 26+, the required module contain v7-only syntax that cannot work with the Powershell v5
		/// engine (not the same as C#, but close enough). There, we will use a special Powershell v5 session
		/// initiated by C# through Powershell remoting to run those commands.
		/// 
		/// Those workaround are status quo as long as AL commands are Powershell bound, and as long as
		/// the submitted PR re BC Powershell commands is not adopted.
		/// </summary>
		private static InitialSessionState CreateInitialSessionState(RunnerStrategy strategy, params string[] adminModules)
		{
			var iss = InitialSessionState.CreateDefault();
			iss.ExecutionPolicy = ExecutionPolicy.RemoteSigned;

			foreach (var env in BcopEnvironment.BcopEnvironmentVariables)
				iss.EnvironmentVariables.Add(env);

			// With remoting, the admin modules are not imported locally but loaded into the remote
			// session after it opens.
			if (strategy.RemotingType == RemotingType.None)
				iss.ImportPSModule(adminModules);

			return iss;
		}

		/// <summary>
		/// Each Powershell instance can only handle 1 Powershell task at once
		/// </summary>
		/// <returns></returns>
		private PowerShell CreatePowershell()
		{
			// Every call returns a new PowerShell instance on the same shared runspace.
			return PowerShell.Create(PowershellRunspace);
		}

		/// <summary>
		/// This function will run the given Powershell script
		/// 
		/// You should write the script just as you would normally,
		/// and it will return the result of the script and errors
		/// </summary>
		/// <param name="scriptBlock"></param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public async Task<PowershellResult> RunScriptAsync(string scriptBlock)
		{
			PowershellResult? result = null;

			// For standard way, local execution
			if (!UseRemoting)
			{
				// In the local path the PowerShell instance is disposed when this returns.
				using var localPowershell = CreatePowershell();
				return await InvokeScriptAsync(logger, localPowershell, scriptBlock, (ps, script) => ps.AddScriptBlock(script));
			}

			// For remoting execution, we need to run Powershell commands through a remoting session
			// This logic will support reconnecting to relaunch new remoting sessions, because sometimes
			// PS sessions will just fail with unrecoverable errors that cannot be separated out from
			// actual command errors.
			var logEntries = new LogEntries();

			var powershell = CreatePowershell();
			var retry = false;
			do
			{
				try
				{
					result = await InvokeScriptAsync(logger, powershell, scriptBlock, (ps, script) => ps.AddScriptBlockInSession(RemotePsSession, scriptBlock));
					retry = false;
				}
				catch (Exception e) when (e.IsPowershellSessionIssue())
				{
					powershell.Dispose();

					var reopenedSessionResult = await RecreatePowershellRemotingSession();
					// Warnings from recreating the session go into the log entries of the returned
					// result.
					reopenedSessionResult.Unwrap(logEntries);

					powershell = CreatePowershell();
					// The flag flips on each session failure, so the first failure sets it and
					// loops once more on a recreated session, and a second failure clears it and
					// rethrows. At most two attempts run, and the session is recreated even before
					// that final rethrow.
					retry = !retry; // meaning, retry once only
					if (!retry)
					{
						powershell.Dispose();
						throw;
					}
				}
				catch
				{
					powershell.Dispose();
					throw;
				}
			} while (retry);
			powershell.Dispose();

			return PowershellResult.FromPowershellResult(result, logEntries);
		}

		/// <summary>
		/// Used to invoke a valid Powershell expression that was setup in the runner, and return
		/// the result.
		/// </summary>
		/// <param name="localLogger"></param>
		/// <param name="ps"></param>
		/// <param name="scriptBlock"></param>
		/// <param name="scriptBuilder"></param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		private static async Task<PowershellResult> InvokeScriptAsync(ILogger localLogger, PowerShell ps, string scriptBlock, Action<PowerShell, string> scriptBuilder)
		{
			var errors = 0;
			// Errors without an exception are only logged as warnings. An error with an exception
			// is logged and rethrown from inside the handler. LineNo is the running error count,
			// not a script line.
			ps.Streams.Error.DataAdded += delegate (object? sender, DataAddedEventArgs e)
			{
				errors++;

				var errorsWithAdded = sender as PSDataCollection<ErrorRecord>;
				if (errorsWithAdded == null)
					return;

				var error = errorsWithAdded[e.Index];
				if (error == null)
					return;

				var exception = error.Exception;
				var invocation = error.InvocationInfo?.MyCommand?.ToString() ?? string.Empty;
				if (invocation != string.Empty)
				{
					invocation = $" ({invocation})";
				}
				if (exception == null)
				{
					localLogger.LogWarning("Error output in Powershell execution without proper exception: [{LineNo}] {ErrorId}{InvocationInfo}", errors, error.FullyQualifiedErrorId, invocation);
					return;
				}

				exception = exception.UnwrapBuggedBridgeOutput();

				localLogger.LogDebug("Error output in Powershell execution: [{LineNo}] {ExceptionMessage}{InvocationInfo}\r\nCommand: {Command}", errors, exception.Message, invocation, scriptBlock);
				throw exception;
			};


			scriptBuilder(ps, scriptBlock);
			PSDataCollection<PSObject> result;
			try
			{
				result = await ps.InvokeAsync();
			}
			catch (Exception e)
			{
				localLogger.LogDebug("Exception in Powershell execution: {ExceptionMessage}", e.Message);
				throw;
			}
			if (errors > 0)
			{
				localLogger.LogWarning("Unknown error(s) occured during Powershell execution: {Count}", errors);
			}
			return result;
		}

		private async Task<PowershellResult> OpenPowershellRemotingSession(string? name = null)
		{
			if (!UseRemoting)
				throw new Exception("Cannot open Powershell remoting session for instances that don't need remoting.");

			// This is a fresh instance because the retry below needs a new pipeline.
			var ps = CreateNewPSSessionPowershell(name);
			var results = await ps.InvokeAsync();

			// If we cannot connect to PowerShell remoting, try to enable it
			// Then try again
			if (results.Count == 0 && Strategy.RemotingType != RemotingType.WindowsPowershell)
			{
				try
				{
					await EnablePowershellRemoting();
				}
				catch (Exception e)
				{
					logger.LogWarning("Error while enabling PS Remoting: {Message}", e.Message);
				}
				ps.Dispose();
				ps = CreateNewPSSessionPowershell(name);
				results = await ps.InvokeAsync();
			}

			if (results.Count == 0)
			{
				var errorMessages = new List<string>();
				// ErrorDetails.Message is preferred, and the exception message is used only when
				// it is empty.
				if (ps.HadErrors && ps.Streams.Error.Count > 0)
				{
					foreach (var error in ps.Streams.Error)
					{
						if (!string.IsNullOrEmpty(error.ErrorDetails?.Message))
						{
							errorMessages.Add(error.ErrorDetails.Message);
						}
						else
						{
							errorMessages.Add(error.Exception.Message);
						}
					}
				}
				ps.Dispose();
				if (errorMessages.Count > 0)
				{
					throw new Exception($"Unable to setup Powershell Remoting Session to {Strategy.RemotingType}: {string.Join(", ", errorMessages)}");
				}
				throw new Exception($"Unable to setup Powershell Remoting Session to {Strategy.RemotingType}");
			}
			ps.Dispose();

			// This must be set before the two steps below, because both check it for null and
			// target this session.
			RemotePsSession = results[0];

			// Set-up new remote session
			await SetEnvironmentVariablesInRemoteSession(BcopEnvironment.BcopEnvironmentVariables);
			await LoadModulesInRemoteSession();

			return results;
		}

		private PowerShell CreateNewPSSessionPowershell(string? name = null)
		{
			var psNewSession = CreatePowershell()
				.AddCommand("New-PSSession");
			if (Strategy.RemotingType == RemotingType.WindowsPowershell)
			{
				psNewSession.AddParameter("UseWindowsPowerShell", true);
			}
			else
			{
				psNewSession
					.AddParameter("ConfigurationName", "Powershell.7")
					.AddParameter("EnableNetworkAccess", true)
					;
			}
			if (name != null)
				psNewSession.AddParameter("Name", name);

			return psNewSession;
		}

		private async Task EnablePowershellRemoting()
		{
			// we need an elevated powershell for Enable-PSRemoting, this assumes it's available
			using var powershell = CreatePowershell();
			await powershell
				.AddCommand("Enable-PSRemoting")
				.AddParameter("Force", true)
				.AddParameter("SkipNetworkProfileCheck", true) // some Windows users fail to respond to this
				.InvokeAsync();
		}

		private async Task ClosePowershellRemotingSession()
		{
			if (!UseRemoting)
				throw new Exception("Cannot close Powershell remoting session for instances that don't need remoting.");

			using var powershell = CreatePowershell();
			await powershell
				.AddCommand("Remove-PSSession")
				.AddParameter("Session", RemotePsSession)
				.InvokeAsync();
		}

		private async Task<string> GetPowershellRemotingSessionName()
		{
			// Strips the "[PSSession]" part of the session's string form. A null session gives an
			// empty name, which GetReplacementSessionName maps to "BCOP-Unknown-replace".
			return await Task.FromResult(RemotePsSession?.ToString().Replace("[PSSession]", "") ?? "");
		}

		private async Task<PowershellResult> RecreatePowershellRemotingSession()
		{
			if (!UseRemoting)
				throw new Exception("Cannot recreate Powershell remoting session for instances that don't need remoting.");

			var logEntries = new LogEntries();

			// Close bugged session
			var brokenSessionName = await GetPowershellRemotingSessionName();
			var newSessionName = GetReplacementSessionName(brokenSessionName);
			logger.LogWarning("Recreating Powershell remoting sessions for {BrokenSession} (new session name: {NewSession})", brokenSessionName, newSessionName);
			logEntries.AddWarning($"Recreating Powershell remoting sessions for {brokenSessionName} (new session name: {newSessionName})");
			await ClosePowershellRemotingSession();

			// Open new remote session
			return PowershellResult.FromPowershellResult(await OpenPowershellRemotingSession(newSessionName), logEntries);
		}

		/// <summary>
		/// Example: "BCOP-BC24.0" becomes "BCOP-BC24.0-replace", "X-replace" becomes "X-replace2",
		/// and "X-replace2" becomes "X-replace3". A blank name yields "BCOP-Unknown-replace".
		/// </summary>
		private static string GetReplacementSessionName(string currentSessionName)
		{
			if (string.IsNullOrWhiteSpace(currentSessionName))
				return "BCOP-Unknown-replace";

			var regex = ReplacementSessionRegex();

			var match = regex.Match(currentSessionName);
			if (!match.Success)
				return currentSessionName + "-replace";

			// A bare "-replace" suffix has an empty number group and counts as the first
			// replacement, so the next one is 2.
			var number = 2;
			if (!string.IsNullOrEmpty(match.Groups["number"]?.Value))
				number = int.Parse(match.Groups["number"].Value) + 1;

			return regex.Replace(currentSessionName, $"-replace{number}");
		}

		private async Task SetEnvironmentVariablesInRemoteSession(SessionStateVariableEntry[] environmentVariables)
		{
			if (RemotePsSession == null)
				throw new Exception("Cannot set environment variables in a Powershell remoting session for instances that don't need remoting.");

			using var ps = CreatePowershell();
			// All assignments are queued on one PowerShell and run in a single invocation. Single
			// quotes are doubled to stay valid inside a single-quoted PowerShell string.
			foreach (var env in environmentVariables)
			{
				ps.AddScriptBlockInSession(RemotePsSession, $"$env:{env.Name}='{env.Value?.ToString()?.Replace("'", "''")}' # {env.Description}");
			}
			var tries = 0;

			var success = false;
			// Only a CmdletInvocationException wrapping a NullReferenceException is retried, up to
			// 3 tries in all. Any other exception propagates on the first try.
			while (!success)
			{
				try
				{
					tries++;
					await ps.InvokeAsync();
					success = true;
				}
				catch (CmdletInvocationException c) when (c.InnerException is NullReferenceException)
				{
					logger.LogDebug("Failed on try {N} to use Windows Powershell remoting session", tries);
					if (tries == 3) { throw; }
				}
			}
		}

		private async Task LoadModulesInRemoteSession()
		{
			if (RemotePsSession == null)
				throw new Exception("Cannot load admin / management cmdlet modules in a Powershell remoting session for instances that don't need remoting.");

			// need to redo in new remote session
			foreach (var module in AdminModules)
			{
				// There is a use case where these fail on initialization when they shouldn't, so we just import a blank result
				await RunScriptAsync("(Import-Module -Name '" + module.Replace("'", "''") + "' 2>&1 | Out-Null)");
			}
		}

		private bool disposedValue;

		/// <summary>
		/// Shared by all instances and created on first use. Dispose never closes it.
		/// </summary>
		private static Runspace? GenericPowershellRunspace;

		/// <summary>
		/// Used to release Powershell handle
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// Guards against a repeated Dispose closing the session or runspace twice.
			if (!disposedValue)
			{
				if (disposing)
				{
					// The remote session is removed through the local runspace, so it must happen
					// before that runspace is closed. Wait blocks until removal finishes.
					if (UseRemoting)
						ClosePowershellRemotingSession().Wait();
					PowershellRunspace?.Close();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static Runspace GetGenericPowershellRunspace()
		{
			if (GenericPowershellRunspace == null)
			{
				// Carries the environment variables but imports no admin modules.
				var iss = InitialSessionState.CreateDefault();
				iss.ExecutionPolicy = ExecutionPolicy.RemoteSigned;

				foreach (var env in BcopEnvironment.BcopEnvironmentVariables)
					iss.EnvironmentVariables.Add(env);

				GenericPowershellRunspace = RunspaceFactory.CreateRunspace(iss);
				GenericPowershellRunspace.Open();
			}

			return GenericPowershellRunspace;
		}

		public static async Task<PowershellResult> RunPowershellCommands(ILogger logger, string scriptBlock)
		{
			using var powershell = PowerShell.Create(GetGenericPowershellRunspace());
			return await InvokeScriptAsync(logger, powershell, scriptBlock, (ps, script) => ps.AddScript(script));
		}

		public static async Task<PowershellResult> RunPowershellCommands(ILogger logger, IEnumerable<string> commands)
		{
			// Commands are joined with newlines so each runs as its own statement in one script.
			var concatenated = string.Join('\n', commands);
			return await RunPowershellCommands(logger, concatenated);
		}
	}
}
