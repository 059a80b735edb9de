/*
 * License file kinds with explicit values; Unknown, 0, is the default.
 */
namespace BriteNor.BCOP.Models;

public enum LicenseFileFormat
{
    Unknown = 0,
    FLF = 1,
    BCLicense = 2,
}
