/*
 * Names the preset filters a query can apply; QueryInfo carries the chosen one together with its
 * parameters.
 */
namespace ADReportingLib.Data.Filtering
{
    public enum QuickFilterType
    {
        RecentlyCreated,
        RecentlyModified,
        PasswordsExpireinDays,
        LockedOutForDays,
        InactiveDays,
        Expired,
        NotExpiredOrExpireInXDays,
        LastLogonMoreThanNDays,
        LastLogonLessThanNDays,
        PasswordExpired
    }
}
