/*
 * Describes a Windows service hosting an instance. Setting ImagePath splits the service command
 * line into path, directory, executable, instance argument and config file, first with a compiled
 * regex and, when that fails, by splitting on '$'.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
namespace BriteNor.BCOP.Models;

public partial record ServerInstanceService
{
    private static readonly Regex BcImagePathRegex = GetBcImagePathRegex();
    private string imagePath;
    public string InstanceName { get; init; } = string.Empty;
    public string ServiceName { get; init; } = string.Empty;
    public string ServiceDisplayName { get; init; } = string.Empty;
    [JsonIgnore] public string ImagePath
    {
        // The init accessor runs the parser, so the derived properties follow whichever value was
        // set last.
        get => imagePath; [param: DisallowNull] init => SetAndParseNewImagePath(value);
    }
    public bool IsRunning { get; init; }
    /// <summary>
    /// This and the next four properties are set only by the parser.
    /// </summary>
    public string Directory { get; private set; } = string.Empty;
    public string Executable { get; private set; } = string.Empty;
    public string Path { get; private set; } = string.Empty;
    public string InstanceArgument { get; private set; } = string.Empty;
    public string ConfigFile { get; private set; } = string.Empty;
    public string ServiceStatus { get; init; } = string.Empty;
    public string ServiceStartType { get; init; } = string.Empty;



    /// <summary>
    /// Given `"C:\BC\Server.exe" $BC /config "C:\BC\x.config"`, path is C:\BC\Server.exe, directory
    /// C:\BC, executable Server.exe, instanceArgument $BC and configFile C:\BC\x.config.
    /// </summary>
    [GeneratedRegex(@"^""?(?<path>(?<directory>.*)\\(?<executable>[^\\]+\.exe))""?(\s(?<instanceArgument>\$?\S+))?(\s+(/?config\s+)?""?(?<configFile>.*?)""?)?$")]
    private static partial Regex GetBcImagePathRegex();

    private void SetAndParseNewImagePath(string newPath)
    {
        // Null throws; the derived properties then reset, so values from an earlier path never
        // survive a failed parse.
        imagePath = newPath ?? throw new ArgumentNullException(nameof(newPath), "Cannot set to null");
        Path = "";
        Directory = "";
        Executable = "";
        InstanceArgument = "";
        ConfigFile = "";

        var match = BcImagePathRegex.Match(imagePath);
        if (match.Success)
        {
            Path = match.Groups["path"]?.Value ?? "";
            Directory = match.Groups["directory"]?.Value ?? "";
            Executable = match.Groups["executable"]?.Value ?? "";
            InstanceArgument = match.Groups["instanceArgument"]?.Value ?? "";
            ConfigFile = match.Groups["configFile"]?.Value ?? "";
        }
        else
        {
            // Without a '$' the derived properties stay empty.
            var split = imagePath.Split('$');
            if (split.Length < 2)
            {
                return;
            }

            // Only the text before the first '$' is kept, with spaces and quotes trimmed.
            Path = split[0].Trim(' ', '"');
            Directory = System.IO.Path.GetDirectoryName(Path) ?? "";
            Executable = System.IO.Path.GetFileName(Path) ?? "";
            split = split[1].Split(' ');
            // Unlike the regex branch, this argument lacks the leading '$'.
            InstanceArgument = split[0];
            if (split.Length > 1)
            {
                // Uses only the second space-separated token after the '$', with quotes trimmed.
                ConfigFile = split[1].Replace("/config ", "").Trim(' ', '"');
            }
        }
    }
}
