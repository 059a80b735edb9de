/*
 * Runs as a separate updater process. It reads an UpdateDTO from the named pipe given as the only
 * argument, then waits on a mutex of the same name until the caller has let go of it. Next it
 * copies each task's source directory over its target and applies the SettingsMigrations rules to
 * the copied appsettings.json. Finally it may restart the caller, as an executable or a service,
 * handing it a ReportDTO with one result per task. A failing task is recorded and later tasks
 * still run, while any other error is logged and ends the process with exit code 1.
 */
using BriteNor.BCOP.Update;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;

internal class Program
{
    /// <summary>
    /// Counts retries after the first failed copy, so a file gets up to four attempts in all, with
    /// the one-second pause below (in milliseconds) before each retry.
    /// </summary>
    private const int MAX_FILE_COPY_RETRIES = 3;
    private const int SLEEP_BEFORE_FILE_COPY_RETRY = 1000;
    /// <summary>
    /// Restart retries follow only timeouts, and the multiplier sets the linear back-off in seconds
    /// used by TryActionWithRetries.
    /// </summary>
    private const int MAX_CALLER_RESTART_RETRIES = 20;
    private const int RETRY_BACK_OFF_MULTIPLIER = 6;

    /// <summary>
    /// MigrateSettings runs these rules in list order, and all three name the same package
    /// identifier. Each pairs a ShouldRun check with MigrationCode that returns whether it changed
    /// the JSON. The third rule enables the DeveloperTools plugin when the username has a given
    /// prefix and the plugin is not yet on.
    /// </summary>
    internal static readonly IEnumerable<SettingsMigration> SettingsMigrations = [
        new SettingsMigration {
            // Drops Connection.AlternativeServer when it holds one specific legacy address,
            // compared case-insensitively. The && chain reports a change only if the object was
            // obtained, the key existed and the removal succeeded.
            RelevantPackageIdentifier = "BCOPAgent",
            ShouldRun = migrator => migrator.GetValueByJsonPath("$.Connection.AlternativeServer").Equals("https://bcopagent.example/", StringComparison.InvariantCultureIgnoreCase),
            MigrationCode = migrator => migrator.GetOrCreateObjectProperty("Connection", out JsonObject? connectionObj) && connectionObj.ContainsKey("AlternativeServer") && connectionObj.Remove("AlternativeServer")
        },
        new SettingsMigration {
            RelevantPackageIdentifier = "BCOPAgent",
            ShouldRun = migrator => {
                // Either of two legacy server addresses, compared case-insensitively, makes the
                // rule apply, and both are replaced by one value below.
                string currentServer = migrator.GetValueByJsonPath("$.Connection.Server");
                return currentServer.Equals("https://180midtier.example:7148/bcop_live_bcop_180_nup", StringComparison.InvariantCultureIgnoreCase) ||
                    currentServer.Equals("https://bcop.example:7148/bcop_live_bcop_180_nup", StringComparison.InvariantCultureIgnoreCase);
            },
            MigrationCode = migrator => {
                // When GetOrCreateObjectProperty reports false, the rule counts as no change.
                if (!migrator.GetOrCreateObjectProperty("Connection", out JsonObject? connectionObj))
                {
                    return false;
                }
                connectionObj["Server"] = "https://bcop.example:7148/BCOP_NUP";
                return true;
            }
        },
        new SettingsMigration {
            RelevantPackageIdentifier = "BCOPAgent",
            ShouldRun = migrator => migrator.GetValueByJsonPath("$.Connection.Username").StartsWith("LV\\", StringComparison.InvariantCultureIgnoreCase) && !migrator.IsPluginEnabled("DeveloperTools"),
            MigrationCode = migrator => migrator.EnablePlugin("DeveloperTools")
        }
    ];

    static void Main(string[] args)
    {
        try
        {
            if (args.Length < 1)
            {
                throw new ArgumentException("Not enough arguments provided. Please provide <pipe name> as argument.");
            }
            // The DTO is read while the caller is still alive to write it, and only then does the
            // mutex wait make sure the caller is gone before its files are overwritten.
            var dto = UpdateIPC.ReadDto<UpdateDTO>(args[0]);
            Log("Update task details received via pipe.");
            WaitForCallerReady(args[0]);

            Log($"Running update job {dto.GetVersionIndependentJobReferenceNo()}.");
            List<UpdateTaskResult> taskResults = [];
            // ToList takes a snapshot of the tasks. Each task has its own try, so a copy error
            // becomes an error result and later tasks still run. Files copied before the error
            // stay in place.
            foreach (var fileUpdateTask in dto.FileUpdateTasks.ToList())
            {
                string taskResultMessage = "Update task finished.";
                try
                {
                    Log($"Update task \"{fileUpdateTask.Description}\" started.");
                    var filesCopied = CopyDirectory(fileUpdateTask.SourcePath, fileUpdateTask.TargetPath);
                    taskResultMessage += $" {filesCopied} files copied.";
                    Log(taskResultMessage);
                    // Settings are migrated only after the copy succeeded. MigrateSettings catches
                    // its own errors and returns false, so it cannot fail the task.
                    if (MigrateSettings(fileUpdateTask.PackageIdentifier, Path.Combine(fileUpdateTask.TargetPath, "appsettings.json"), SettingsMigrations))
                    {
                        taskResultMessage += " Migrated legacy settings to newer values.";
                    }
                    Log($"Update task \"{fileUpdateTask.Description}\" finished: {taskResultMessage}");
                    taskResults.Add(new UpdateTaskResult
                    {
                        Timestamp = DateTimeOffset.Now,
                        TaskPackageIdentifier = fileUpdateTask.PackageIdentifier,
                        TaskDescription = fileUpdateTask.Description,
                        ResultIsError = false,
                        ResultMessage = taskResultMessage
                    });
                }
                catch (Exception e)
                {
                    Log($"Update task failed. Error message: {e.Message}");
                    taskResults.Add(new UpdateTaskResult
                    {
                        Timestamp = DateTimeOffset.Now,
                        TaskPackageIdentifier = fileUpdateTask.PackageIdentifier,
                        TaskDescription = fileUpdateTask.Description,
                        ResultIsError = true,
                        ResultMessage = $"Update task failed. Error message: {e.Message}"
                    });
                }
            }
            Log("Update tasks completed.");

            var reportDto = new ReportDTO
            {
                AgentTaskId = dto.GetVersionIndependentAgentTaskId(),
                JobReferenceNo = dto.GetVersionIndependentJobReferenceNo(),
                InitiatedTimestamp = dto.InitiatedTimestamp,
                TaskResults = taskResults.ToArray(),
                LogFiles = [GetLogPath()]
            };
            // The report, with every task result and the log path, reaches the caller only when a
            // restart with a report pipe happens.
            RestartCaller(dto, reportDto);
        }
        catch (Exception ex)
        {
            Log($"FATAL: {ex.Message}", true);
            Environment.Exit(1);
        }

        Environment.Exit(0);
    }


    internal static string GetLogPath()
    {
        // A process path of D:\Upd\Updater.exe gives D:\Upd\Updater.log. When no directory can be
        // taken from the path, the relative ".\\" is used.
        return Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? ".\\", Path.GetFileNameWithoutExtension(Environment.ProcessPath) + ".log");
    }
    internal static void Log(string message, bool alsoWriteToConsole = false)
    {
        try
        {
            // If appending fails, the catch prints the message to the console, so it is shown once
            // either way.
            File.AppendAllText(GetLogPath(), $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff K}] {message}" + Environment.NewLine);
            if (alsoWriteToConsole) { Console.WriteLine(message); }
        }
        catch
        {
            Console.WriteLine(message);
        }
    }


    /// <summary>
    /// Returns the number of files copied at every level, not directories. Two top-level files plus
    /// three in a subfolder give 5, and empty folders are created but add 0. Existing target files
    /// are overwritten, and target files missing from the source are left as they are.
    /// </summary>
    internal static int CopyDirectory(DirectoryInfo source, DirectoryInfo target)
    {
        var filesCopied = 0;

        if (!Directory.Exists(target.FullName))
        {
            Directory.CreateDirectory(target.FullName);
        }

        // Copy each file into the new directory.
        foreach (FileInfo fi in source.GetFiles())
        {
            CopyFile(fi, Path.Combine(target.FullName, fi.Name));
            filesCopied += 1;
        }

        // Copy each subdirectory using recursion.
        foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
        {
            DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
            filesCopied += CopyDirectory(diSourceSubDir, nextTargetSubDir);
        }

        return filesCopied;
    }
    internal static int CopyDirectory(string source, string target)
    {
        return CopyDirectory(new DirectoryInfo(source), new DirectoryInfo(target));
    }

    /// <summary>
    /// The filter lets an IOException retry only while retries &gt; 0, so after three retries the
    /// fourth IOException goes to the task's catch. Other types, such as
    /// UnauthorizedAccessException, fail at once.
    /// </summary>
    internal static void CopyFile(FileInfo sourceFile, string destinationFileName)
    {
        var retries = MAX_FILE_COPY_RETRIES;
        while (true)
        {
            try
            {
                sourceFile.CopyTo(destinationFileName, true);
                break;
            }
            catch (IOException e) when (retries > 0)
            {
                retries -= 1;
                Log($"WARNING: {e.Message} Retrying ({MAX_FILE_COPY_RETRIES - retries} / {MAX_FILE_COPY_RETRIES}). Sleep for {SLEEP_BEFORE_FILE_COPY_RETRY} milliseconds first.");
                Thread.Sleep(SLEEP_BEFORE_FILE_COPY_RETRY);
            }
        }
    }

    /// <summary>
    /// Opens the named mutex without taking ownership. If createdNew is true, no process held the
    /// name, so the caller is already gone. Otherwise WaitOne blocks with no timeout until the
    /// owner releases it or exits. An exit without release surfaces as AbandonedMutexException, the
    /// expected path. The finally always sleeps 2 s, even when another exception then propagates.
    /// </summary>
    internal static void WaitForCallerReady(string mutexName)
    {
        using Mutex mutex = new Mutex(false, mutexName, out bool createdNew);
        try
        {
            if (createdNew)
            {
                Log("Caller has already shutdown.");
            }
            else
            {
                mutex.WaitOne();
            }
        }
        catch (AbandonedMutexException)
        {
            Log("Caller has shutdown after some waiting, as expected.");
        }
        finally
        {
            Thread.Sleep(2000);
            Log("Proceed with update.");
        }
    }

    internal static void RestartCaller(UpdateDTO dto, ReportDTO reportDto)
    {
        // With RestartApp false nothing is started, and the report is not delivered.
        if (!dto.RestartApp)
        {
            return;
        }

        var retryCount = 0;
        switch (dto.CallerType)
        {
            case CallerType.Executable:
                Log("Restart executable " + dto.CallerName);
                retryCount = TryActionWithRetries(() =>
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo()
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Directory.GetCurrentDirectory(),
                        FileName = dto.CallerName,
                        Verb = "runas",
                    };

                    System.Diagnostics.Process? process;
                    // With a report pipe, UpdateIPC starts the process and passes the report.
                    // Without one, the caller starts with no report.
                    if (dto.ReportPipeName != null)
                    {
                        process = UpdateIPC.StartProcessAndSendDto(startInfo, reportDto, dto.ReportPipeName);
                    }
                    else
                    {
                        process = System.Diagnostics.Process.Start(startInfo);
                    }
                    if (process == null || process.HasExited)
                    {
                        // ApplicationException is not a timeout, so TryActionWithRetries rethrows
                        // it at once and Main exits with code 1.
                        throw new System.ApplicationException("Unable to re-launch application executable.");
                    }
                });
                break;
            case CallerType.Service:
                Log("Restart service " + dto.CallerName);
                retryCount = TryActionWithRetries(() =>
                {
                    // Only a timeout retries this block. On each attempt without a report pipe,
                    // the service is started again and gets a fresh 15 s wait.
                    if (dto.ReportPipeName != null)
                    {
                        UpdateIPC.StartServiceAndSendDto(dto.CallerName, reportDto, dto.ReportPipeName);
                    }
                    else
                    {
                        using var controller = new ServiceController(dto.CallerName);
                        controller.Start();

                        // Wait up to 15s.
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    }
                });
                break;
            default:
                // An unknown CallerType is fatal, but it is reached only after all file tasks are
                // done.
                throw new ArgumentException($"Invalid execution type specified: '{dto.CallerType}'. Valid values are: '{nameof(CallerType.Executable)}' and '{nameof(CallerType.Service)}'.");
        }
        Log($"Caller restarted successfully after {retryCount} retries.");
    }

    /// <summary>
    /// Returns how many retries were used, so an action that succeeds on its third call returns 2.
    /// </summary>
    internal static int TryActionWithRetries(Action action)
    {
        var retryCount = 0;
        while (true)
        {
            try
            {
                action();
                break;
            }
            catch (Exception e) when (e is System.TimeoutException or System.ServiceProcess.TimeoutException)
            {
                // Only a TimeoutException (System's or the service wait's) is retried, up to
                // MAX_CALLER_RESTART_RETRIES times; any other exception is logged and rethrown at
                // once. The wait grows linearly: retry n sleeps 6·n seconds, so 6, 12 and so on up
                // to 120 seconds. The 20 retries add up to 6·210 = 1260 seconds.
                if (retryCount == MAX_CALLER_RESTART_RETRIES)
                {
                    Log("ERROR: " + e.Message);
                    throw;
                }
                retryCount += 1;
                var waitForSeconds = RETRY_BACK_OFF_MULTIPLIER * retryCount;
                Log($"WARNING: {e.Message} Retrying ({retryCount} / {MAX_CALLER_RESTART_RETRIES}). Sleep for {waitForSeconds} seconds first.");
                Thread.Sleep(waitForSeconds * 1000);
                Log("         Retrying now.");
                continue;
            }
            catch (Exception e)
            {
                Log("ERROR: " + e.Message);
                throw;
            }
        }
        return retryCount;
    }

    /// <summary>
    /// Returns true only when some migration reported a change and the file was rewritten. A
    /// missing file, unparsable JSON or any error returns false, leaving the caller's task result
    /// unchanged.
    /// </summary>
    internal static bool MigrateSettings(string packageIdentifier, string optionalSettingsFile, IEnumerable<SettingsMigration> settingsMigrations)
    {
        // No settings file exists, nothing to modify.
        if (!File.Exists(optionalSettingsFile)) { return false; }

        JsonObject? settingsObject;
        try
        {
            // A JSON null literal yields null here. A root that is not an object makes AsObject
            // throw, which the catch turns into false.
            settingsObject = JsonNode.Parse(File.ReadAllText(optionalSettingsFile))?.AsObject();

            // Could not read JSON content, aborting.
            if (settingsObject == null) { return false; }

            var settingsMigrator = new SettingsMigrator(settingsObject);
            var changesMade = false;

            // The non-short-circuit |= runs every selected migration even after one has changed
            // something. Each sees the changes of those before it, and any single true marks the
            // file for rewriting.
            settingsMigrations.FilteredByPackage(packageIdentifier).ToList().ForEach(migration => changesMade |= settingsMigrator.RunMigration(migration));

            if (!changesMade) { return false; }

            // Write the changes to disk if we actually made any.
            using var stream = File.Create(optionalSettingsFile);
            // File.Create above has already truncated the file. The writer is disposed and flushed
            // at the end of the try, so a write error still lands in the catch and returns false.
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            settingsObject.WriteTo(writer);
        }
        catch
        {
            return false;
        }

        return true;
    }
}
