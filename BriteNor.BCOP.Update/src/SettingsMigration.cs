/*
 * Bundles a settings migration with its package, a check that decides whether it applies, and the
 * code that edits the settings.
 */
using System.Text.Json.Nodes;
using System.Text.Json;

namespace BriteNor.BCOP.Update;

public readonly struct SettingsMigration
{
    public required string RelevantPackageIdentifier { get; init; }
    public required RelevancyChecker ShouldRun { get; init; }
    public required SettingsFileMigrationCode MigrationCode { get; init; }
}

public static class SettingsMigrationExtensions
{
    public static IEnumerable<SettingsMigration> FilteredByPackage(
        this IEnumerable<SettingsMigration> migrations,
        string packageIdentifier
    )
    {
        // Matching ignores case, so "bcopagent" selects migrations registered for "BCOPAgent".
        return migrations.Where(migration => string.Equals(migration.RelevantPackageIdentifier, packageIdentifier, StringComparison.InvariantCultureIgnoreCase));
    }
}
