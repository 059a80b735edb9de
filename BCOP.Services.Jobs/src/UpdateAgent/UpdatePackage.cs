/*
 * Describes one update package: where its archive lies, the folder it is extracted to, and where
 * its contents go. FromPackageDetails works from instruction entries and FromFilePath from bare
 * archive names. Both place the extraction folder under the work directory. Plugins go to a
 * per-plugin folder under the application base directory, and everything else goes to the base
 * directory itself.
 */
using BriteNor.BCOP.Models;
using BriteNor.BCOP.Update;
using Microsoft.Extensions.Logging;

namespace BriteNor.BCOP.Services.Jobs.UpdateAgent;

internal class UpdatePackage : FileUpdateTask
{
    /// <summary>
    /// Package archive path.
    /// </summary>
    public string PackagePath { get; init; } = string.Empty;

    public static UpdatePackage FromPackageDetails(PackageDetails package, string workDirectory)
    {
        if (package.Filename is not {Length: >0 })
        {
            throw new ArgumentException("Package doesn't have a valid filename", nameof(package));
        }

        // Without an identifier, the filename with its extension serves as one; e.g. Description
        // "Agent" and Version "2.1" give "Agent v2.1".
        var packageIdentifier = package.Identifier ?? package.Filename;
        var description = $"{package.Description} v{package.Version}";
        return new UpdatePackage
        {
            PackageIdentifier = packageIdentifier,
            Description = description,
            SourcePath = GetExtractedArchiveFolder(workDirectory, package.Filename),
            TargetPath = package.Type == PackageType.Plugin ? GetPluginPath(packageIdentifier) : AppContext.BaseDirectory,
            PackagePath = Path.Join(workDirectory, package.Filename)
        };
    }

    public static UpdatePackage FromFilePath(string filePath, string workDirectory)
    {
        var packageIdentifier = GetPackageIdentifier(filePath);
        var isPlugin = false;
        string description;
        // Unrecognised identifiers are treated as plugins, so any other zip in the work directory
        // gets a target under Plugins.
        switch (packageIdentifier.ToLower())
        {
            case "bcopagent":
                description = "BCOP Management Agent";
                break;
            case "updater":
                description = "Self-contained updater executable";
                break;
            case "clitool":
                description = "BCOP Tool packaged as BCOP Agent drop-in tool";
                break;
            default:
                description = $"BCOP Management Agent plugin {packageIdentifier}";
                isPlugin = true;
                break;
        }

        return new UpdatePackage
        {
            PackageIdentifier = packageIdentifier,
            Description = description,
            SourcePath = GetExtractedArchiveFolder(workDirectory, filePath),
            TargetPath = isPlugin ? GetPluginPath(packageIdentifier) : AppContext.BaseDirectory,
            PackagePath = filePath
        };
    }

    private static string GetPluginPath(string packageIdentifier)
        => Path.Combine(AppContext.BaseDirectory, "Plugins", packageIdentifier);

    /// <summary>
    /// E.g. work directory W and "agent-1.zip" give W/.update-agent-1.
    /// </summary>
    private static string GetExtractedArchiveFolder(string workDirectory, string fileNameOrPath)
        => Path.Combine(workDirectory, ".update-" + Path.GetFileNameWithoutExtension(fileNameOrPath));

    /// <summary>
    /// Gets the package identifier from agent package file path (e.g. "bcopagent-update-20221123.zip" => "bcopagent").
    /// </summary>
    /// <param name="updatePackagePath">Path to package file.</param>
    /// <returns>Package identifier.</returns>
    private static string GetPackageIdentifier(string updatePackagePath)
        => Path.GetFileNameWithoutExtension(updatePackagePath).Split('-', 2, StringSplitOptions.RemoveEmptyEntries)[0];
}
