/*
 * One file update unit: a package identifier and description, plus source and target paths. By
 * default it goes from ".update" into the application's base directory.
 */
namespace BriteNor.BCOP.Update;

[Serializable]
public class FileUpdateTask
{
    public string PackageIdentifier { get; init; } = "BCOPAgent";

    public string Description { get; init; } = "BCOP Management Agent";

    public string SourcePath { get; init; } = ".update";

    public string TargetPath { get; init; } = AppContext.BaseDirectory;
}
