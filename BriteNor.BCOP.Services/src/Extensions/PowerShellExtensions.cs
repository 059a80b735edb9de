/*
 * Sorts exceptions from PowerShell runs into known failure kinds by comparing their messages with
 * fixed texts and regexes, and builds and wires up PowerShell pipelines. The predicates check the
 * message as a whole, by its start or end, or by regex. IsPowershellSessionIssue combines the
 * broken session, unrecognized command and missing assembly checks, and recurses into
 * InstanceScanStepException inner exceptions. The script helpers put an en-US UI culture
 * assignment ahead of each script, the same language as the texts matched here. The two
 * ConnectStreams methods subscribe to the error, warning and information streams and map each new
 * record to a log level.
 */
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Management.Automation;
using System.Text.RegularExpressions;
using BriteNor.BCOP.Services.Powershell;

namespace BriteNor.BCOP.Services.Extensions
{
  public static partial class PowerShellExtensions
  {
    /// <summary>
    /// These fields are set once at type initialization from the source-generated factories
    /// declared below.
    /// </summary>
    private static readonly Regex InstanceNotRunningMessageRegEx = GetInstanceNotRunningMessageRegEx();

    private static readonly Regex CommandNotRecognizedRegEx = GetCommandNotRecognizedRegEx();

    private static readonly Regex OperationTimeoutRegEx = GetOperationTimeoutRegEx();

    /// <summary>
    /// Accepts "Server Instance" or "ServerInstance" in any case, e.g. ServerInstance 'main' is not
    /// running., and it can match anywhere in the message.
    /// </summary>
    [GeneratedRegex(@"Server\s?Instance '.*' is not running\.", RegexOptions.IgnoreCase, "en-US")]
    private static partial Regex GetInstanceNotRunningMessageRegEx();

    [GeneratedRegex(@"The term '.*' is not recognized as the name of a cmdlet, function, script file, or operable program\.", RegexOptions.IgnoreCase, "en-US")]
    private static partial Regex GetCommandNotRecognizedRegEx();

    /// <summary>
    /// Unlike the two patterns above, this one is case-sensitive.
    /// </summary>
    [GeneratedRegex(@"The open operation did not complete within the allotted timeout of .*\. The time allotted to this operation may have been a portion of a longer timeout\.")]
    private static partial Regex GetOperationTimeoutRegEx();

    private const string LicenseNoneMessage = "No license file has been uploaded to the server.";

    private const string LicenseExpiredErrorMessage = "Your program license has expired.";

    private const string LicenseUnreadableErrorMessageStart = "An error occurred while reading the license file. Verify the license file is in the correct BCLicense file format and try again.";

    private const string LicenseCorruptMessageStart = "The license file is corrupt.";

    private const string NoEndpointListeningErrorMessageStart = "There was no endpoint listening";

    private const string ApiOperationFailedMessageStart = "Operation failed. Please make sure that ManagementApiServicesEnabled server configuration is set to true.";

    /// <summary>
    /// The text holds a CRLF line break between the two parts.
    /// </summary>
    private const string ServiceRequestFailedMessageStart = "Service request failed.\r\nStatus: 404 (Not Found)";

    private const string SessionBrokenErrorMessageEnd = "The session state is Broken.";

    private const string SessionDisconnectedErrorMessageEnd = "The session state is Disconnected.";

    private const string NoValidOpenSessionMessage = "No valid sessions were specified.  Ensure you provide valid sessions that are in the Opened state and are available to run commands.";

    private const string OOMExceptionThrownMessage = "Exception of type 'System.OutOfMemoryException' was thrown.";

    private const string OutOfMemoryExceptionMessageStart = "Out of memory";

    /// <summary>
    /// Treats the session as unusable when no Opened session was available or the message ends in a
    /// Broken or Disconnected state.
    /// </summary>
    internal static bool IsRemoteSessionBrokenException(this Exception ex) =>
      ex.ExactMessage(NoValidOpenSessionMessage) || ex.EndsWith(SessionBrokenErrorMessageEnd) || ex.EndsWith(SessionDisconnectedErrorMessageEnd);

    public static bool IsLicenseIssueException(this Exception ex) =>
      ex.ExactMessage(LicenseExpiredErrorMessage) || ex.ExactMessage(LicenseNoneMessage) || ex.StartsWith(LicenseUnreadableErrorMessageStart) || ex.StartsWith(LicenseCorruptMessageStart);

    public static bool IsNoEndpointListeningException(this Exception ex) => ex.StartsWith(NoEndpointListeningErrorMessageStart);

    public static bool IsApiOperationFailedException(this Exception ex) => ex.StartsWith(ApiOperationFailedMessageStart) || ex.StartsWith(ServiceRequestFailedMessageStart);

    /// <summary>
    /// The regex checks scan only ex.Message, not inner exceptions.
    /// </summary>
    public static bool IsInstanceNotRunningException(this Exception ex) => InstanceNotRunningMessageRegEx.IsMatch(ex.Message);

    private static bool IsCommandNotRecognizedException(this Exception ex) => CommandNotRecognizedRegEx.IsMatch(ex.Message);

    public static bool IsOperationTimeoutException(this Exception ex) => OperationTimeoutRegEx.IsMatch(ex.Message);

    /// <summary>
    /// Matches a module load failure caused by a missing assembly; the lazy '.+?,' stops at the
    /// first comma after the assembly name.
    /// </summary>
    [GeneratedRegex(@"The '[\w-]+' command was found in the module '[\w.]+', but the module could not be loaded due to the following error: \[Could not load file or assembly '.+?,")]
    private static partial Regex GetCommandMissingAssemblyRegEx();

    private static readonly Regex CommandMissingAssemblyRegEx = GetCommandMissingAssemblyRegEx();

    private static bool IsCommandMissingAssemblyException(this Exception ex) => CommandMissingAssemblyRegEx.IsMatch(ex.Message);

    /// <summary>
    /// True for any of the three direct session faults; otherwise only an InstanceScanStepException
    /// is unwrapped, recursing down its inner chain, and other wrapper types are not looked into.
    /// </summary>
    public static bool IsPowershellSessionIssue(this Exception ex)
    {
      if (ex.IsRemoteSessionBrokenException() || ex.IsCommandNotRecognizedException() || ex.IsCommandMissingAssemblyException())
        return true;
      return ex is InstanceScanStepException && ex.InnerException != null && ex.InnerException.IsPowershellSessionIssue();
    }

    public static bool IsOutOfMemoryException(this Exception ex) => ex.ExactMessage(OOMExceptionThrownMessage) || ex.StartsWith(OutOfMemoryExceptionMessageStart);

    /// <summary>
    /// Captures the text after the red bold ANSI sequence ESC[31;1m up to an ESC[0m that ends the
    /// message apart from trailing whitespace; the captured text cannot contain ESC.
    /// </summary>
    [GeneratedRegex("(?<=\\u001b\\[31;1m)[^\\u001b]+?(?=\\u001b\\[0m\\s*?$)", RegexOptions.Singleline, "en-US")]
    private static partial Regex GetBridgeUnwrapperRegex();

    public static Exception UnwrapBuggedBridgeOutput(this Exception exception)
    {
      Match match = GetBridgeUnwrapperRegex().Match(exception.Message);
      // For example, ESC[31;1mLicense expiredESC[0m becomes a new Exception with message "License
      // expired" that wraps the original; without a match the same instance is returned.
      return !match.Success ? exception : new Exception(match.Value, exception);
    }

    public static PowerShell AddScriptBlockInSession(this PowerShell powershell, PSObject psSession, string scriptBlock)
    {
      // The culture assignment is part of the script block, so it runs in the remote session;
      // ScriptBlock.Create parses the text here, so a syntax error throws while building the
      // pipeline.
      powershell.AddCommand("Invoke-Command").AddParameter("Session", psSession).AddParameter("ScriptBlock", ScriptBlock.Create("[CultureInfo]::CurrentUICulture = 'en-US'; " + scriptBlock));
      return powershell;
    }

    public static PowerShell AddScriptBlock(this PowerShell powershell, string scriptBlock)
    {
      // AddScript treats prefix and caller text as one script, so the culture is set before the
      // caller's code runs.
      powershell.AddScript("[CultureInfo]::CurrentUICulture = 'en-US'; " + scriptBlock);
      return powershell;
    }

    public static PowerShell ConnectStreamsToLogger(
      this PowerShell powershell,
      ILogger logger,
      bool onlySimpleMessages = false)
    {
      // Each handler reads the record just added via e.Index; the sender type check skips events
      // raised by any other collection type.
      powershell.Streams.Error.DataAdded += (sender, e) =>
      {
        if (!(sender is PSDataCollection<ErrorRecord> errorRecords))
          return;
        Exception exception = errorRecords[e.Index].Exception;
        // With onlySimpleMessages the exception object is not passed, so the entry holds the
        // message without the exception details.
        if (onlySimpleMessages)
          logger.LogError("{PowershellOutput}", exception.Message);
        else
          logger.LogError(exception, "{PowershellOutput}", exception.Message);
      };
      powershell.Streams.Warning.DataAdded += (sender, e) =>
      {
        if (!(sender is PSDataCollection<WarningRecord> warningRecords))
          return;
        logger.LogWarning("{PowershellOutput}", warningRecords[e.Index].Message);
      };
      powershell.Streams.Information.DataAdded += (sender, e) =>
      {
        if (!(sender is PSDataCollection<InformationRecord> informationRecords))
          return;
        // MessageData is logged through ToString, so structured data appears only in its string
        // form.
        logger.LogInformation("{PowershellOutput}", informationRecords[e.Index].MessageData.ToString()!);
      };
      return powershell;
    }

    /// <summary>
    /// A quieter mapping: errors become warnings, or debug for an expired license, warnings become
    /// information and information becomes debug, with the WRN and INF prefixes marking the source
    /// stream.
    /// </summary>
    public static PowerShell ConnectStreamsToLoggerBackgroundTask(
      this PowerShell powershell,
      ILogger logger)
    {
      powershell.Streams.Error.DataAdded += (sender, e) =>
      {
        if (!(sender is PSDataCollection<ErrorRecord> errorRecords))
          return;
        Exception exception = errorRecords[e.Index].Exception;
        // Trim allows surrounding whitespace; only the exact expired license text is lowered, and
        // other license messages stay at warning level.
        if (exception.Message.Trim() == LicenseExpiredErrorMessage)
          logger.LogDebug("{PowershellOutput}", exception.Message);
        else
          logger.LogWarning("{PowershellOutput}", exception.Message);
      };
      powershell.Streams.Warning.DataAdded += (sender, e) =>
      {
        if (!(sender is PSDataCollection<WarningRecord> warningRecords))
          return;
        logger.LogInformation("WRN: {PowershellOutput}", warningRecords[e.Index].Message);
      };
      powershell.Streams.Information.DataAdded += (sender, e) =>
      {
        if (!(sender is PSDataCollection<InformationRecord> informationRecords))
          return;
        logger.LogDebug("INF: {PowershellOutput}", informationRecords[e.Index].MessageData.ToString()!);
      };
      return powershell;
    }
  }
}
