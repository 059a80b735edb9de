using BriteNor.BCOP.Update;

namespace BriteNor.BCOP.Services.Jobs.UpdateAgent;

/// <summary>
/// Every member is nullable and set only at initialization, so nothing here enforces the documented
/// rules, such as a present Filename or a new Identifier on change; callers must check. As a
/// record, two instances with equal values in all five members compare equal.
/// </summary>
internal record PackageDetails
{
    /// <summary>
    /// A unique identifier for the package. If any aspect of the package changes
    /// then the identifier must change as well.
    /// </summary>
    public string? Identifier { get; init; }

    /// <summary>
    /// A human-readable description of what the package is for. This is meant for
    /// situations where a user must select a specific package, such as via a GUI,
    /// command line tool, or web interface.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// The version of the package. This may not reflect the actual version of the
    /// software, but the process used to package the files. As such it is based on
    /// a date string (YYYY-MM-DD) along with one or more digits.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// Specifies whether the package contains an "Updater" or "Content" package.
    /// </summary>
    /// <remarks>
    /// When the files are extracted from the package file, "Updater" packages will
    /// be extracted to a temporary directory while "Content" packages will be
    /// extracted to the installation directory.
    /// </remarks>
    public PackageType? Type { get; init; }

    /// <summary>
    /// The full filename of the package.
    /// </summary>
    /// <remarks>
    /// If the file is not found then this will be considered an updater failure.
    /// </remarks>
    public string? Filename { get; init; }
}
