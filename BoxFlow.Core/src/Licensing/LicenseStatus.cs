/*
 * Lists license check results; a default-initialized value reads as NotRegistered.
 */
namespace BoxFlow.Core.Licensing;

public enum LicenseStatus
{
    NotRegistered,
    Active,
    Expired,
    Moved,
    OfflineTooLong,
    ClockRolledBack,
}
