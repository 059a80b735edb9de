/*
 * App sync states; Unknown is -1, so default(NavAppSyncState) is Cleaned, not Unknown.
 */
namespace BriteNor.BCOP.Models;

public enum NavAppSyncState
{
    Unknown = -1,
    Cleaned = 0,
    Removed = 1,
    Added = 2,
    NotSynced = 3,
    Synced = 4,
    None = 5,
}
