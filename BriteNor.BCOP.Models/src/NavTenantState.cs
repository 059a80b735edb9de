/*
 * Tenant states with explicit values from -1 to 18; options without JsonStringEnumConverter, such
 * as ExtendedInfo and HashIdentity, write these numbers.
 */
namespace BriteNor.BCOP.Models;

public enum NavTenantState
{
    Unknown = -1,
    /// <summary>
    /// Mounted is 0, so an unset value reads as Mounted rather than Unknown.
    /// </summary>
    Mounted = 0,
    Dismounted = 1,
    Failed = 2,
    OperationalWithSyncPending = 3,
    OperationalWithSyncFailure = 4,
    OperationalSyncInProgress = 5,
    Operational = 6,
    OperationalDataUpgradePending = 7,
    OperationalDataUpgradeInProgress = 8,
    OperationalWithDataUpgradeFailure = 9,
    OperationalWithMissingApplicationVersionFailure = 10,
    Mounting = 11,
    OperationalTenantDataCopyInProgress = 12,
    OperationalTenantDataCopyFailed = 13,
    OperationalTenantDataMoveInProgress = 14,
    OperationalTenantRemoveInProgress = 15,
    OperationalTenantRemoveFailed = 16,
    Pending = 17,
    Active = 18,
}
