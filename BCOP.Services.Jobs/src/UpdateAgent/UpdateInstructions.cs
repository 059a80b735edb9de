using BriteNor.BCOP.Models;

namespace BriteNor.BCOP.Services.Jobs.UpdateAgent;

/// <summary>
/// Both members are optional, so a job may carry packages, an updater, both or neither. Callers
/// check each for null before use, and Packages may also be empty.
/// </summary>
internal record UpdateInstructions : JobInstructionsBase
{
    /// <summary>
    /// List of package details that will be extracted:
    ///   - The current Updater package will be extracted into a temporary
    ///     directory where the updater executable will be started
    ///   - Other packages will be extracted into the current installation
    ///     directory after the services are stopped.
    /// </summary>
    public IEnumerable<PackageDetails>? Packages { get; init; }

    /// <summary>
    /// The details of an updater that is installed under the BCOP installation
    /// folder.
    /// </summary>
    /// <remarks>
    /// If a <see cref="PackageDetails"/> object appears in this field then this
    /// will supercede any similarly-named updater package that is included in
    /// the <see cref="Packages"/> container.
    /// </remarks>
    public PackageDetails? Updater { get; init; }
}
