/*
 * Job outcome codes with explicit values; Unknown, 0, is the default.
 */
namespace BriteNor.BCOP.Models;

public enum JobResultType
{
    Unknown = 0,
    Completed = 1,
    Error = 2,
    Pending = 3,
    Success = 4,
}
