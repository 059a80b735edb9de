using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BcopServerStandIn;

// The tests run one after the other, so that the agent's short shutdown timeouts (500 ms for
// ReportAgentStopped) hold on a busy two-core machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BCOP.Tests;

/// <summary>
/// Runs the built agent program from a private copy of its output folder against a BCOP
/// Management Server stand-in on a free loopback port.
/// </summary>
internal sealed class AgentRun : IDisposable
{
    public const string Username = "AGENT";
    public const string AccessKey = "test-access-key";

    private readonly StringBuilder output = new();
    private Process? process;

    public AgentRun(string jobsJson = "[]")
    {
        Root = Directory.CreateTempSubdirectory("bcop-agent-").FullName;
        AgentDirectory = Path.Combine(Root, "agent");
        CopyDirectory(BuildOutput("BCOPAgent"), AgentDirectory);

        var serverDirectory = Directory.CreateDirectory(Path.Combine(Root, "server")).FullName;
        File.WriteAllText(Path.Combine(serverDirectory, "jobs.json"), jobsJson);
        Port = GetFreePort();
        Server = new BcopServer(new StandInSettings
        {
            Port = Port,
            Username = Username,
            WebServiceAccessKey = AccessKey,
            ServerName = "Stand-in",
            ServerVersion = "9.9",
            Companies = [new() { Id = "c0ffee", Name = "BCOP Server" }],
        }, serverDirectory);
        Server.Start();
    }

    public string Root { get; }
    public string AgentDirectory { get; }
    public int Port { get; }
    public BcopServer Server { get; }

    /// <summary>
    /// Extra environment variables for the agent, such as settings overrides.
    /// </summary>
    public Dictionary<string, string> Settings { get; } = [];

    public string Output { get { lock (output) return output.ToString(); } }

    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    /// <summary>
    /// The output folder of a project of the solution, in the configuration the tests were built in.
    /// </summary>
    public static string BuildOutput(string projectFolder)
    {
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        return Path.Combine(RepositoryRoot, projectFolder, "bin", configuration, "net10.0");
    }

    public Process Start(string accessKey = AccessKey, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AgentDirectory, "BCOPAgent"))
        {
            WorkingDirectory = AgentDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["Connection__Server"] = $"http://127.0.0.1:{Port}/BCOP",
                ["Connection__Username"] = Username,
                ["Connection__WebServiceAccessKey"] = accessKey,
                ["Logging__LogLevel__Default"] = "Debug",
            },
        };
        foreach (var (name, value) in Settings)
            startInfo.Environment[name] = value;
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        process = Process.Start(startInfo)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Sends SIGTERM, as a service manager or Ctrl+C would, and waits for the agent to exit.
    /// </summary>
    public async Task<int> StopAsync()
    {
        Process.Start("kill", ["-TERM", process!.Id.ToString()])!.WaitForExit();
        return await WaitForExitAsync();
    }

    public async Task<int> WaitForExitAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process!.WaitForExitAsync(timeout.Token);
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Copies a built test plugin into the agent's Plugins folder.
    /// </summary>
    public void AddPlugin(string projectFolder, string pluginFile, string subfolder)
    {
        var target = Directory.CreateDirectory(Path.Combine(AgentDirectory, "Plugins", subfolder)).FullName;
        File.Copy(Path.Combine(BuildOutput(projectFolder), pluginFile), Path.Combine(target, pluginFile));
    }

    public IEnumerable<BcopServer.Report> Reports(string endpoint) => Server.Reports.Where(report => report.Endpoint == endpoint);

    /// <summary>
    /// Polls until the condition holds, failing with the agent's output after the timeout.
    /// </summary>
    public async Task WaitUntil(Func<bool> condition, string description, int timeoutSeconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                Assert.Fail($"Timed out waiting for {description}. Agent output:\n{Output}");
            await Task.Delay(200);
        }
    }

    public void Dispose()
    {
        if (process is { HasExited: false })
            process.Kill(entireProcessTree: true);
        Server.Dispose();
        Directory.Delete(Root, recursive: true);
    }

    public static int GetFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "BCOP.sln")))
            directory = directory.Parent!;
        return directory.FullName;
    }

    public static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        foreach (var directory in Directory.GetDirectories(source).Where(directory => Path.GetFileName(directory) is not ("_work" or "Plugins")))
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }
}
