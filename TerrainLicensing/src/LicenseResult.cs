/*
 * Carries the outcome of a launch check: whether the game may start, its mode, the problem if any,
 * and whether an online check is overdue, built through the Start and Stop factories.
 */
namespace Terrain.Licensing;

/// <summary>Licence validation result.</summary>
public sealed record LicenseResult(
    bool            CanStart,
    LicenseMode     Mode,
    LicenseProblem  Problem,
    bool            OnlineCheckOverdue = false,
    DateTimeOffset? LastOnlineCheck    = null)
{
    /// <summary>
    /// True only for these four problems; None and any other problem value are not rejections.
    /// </summary>
    public bool IsRejection => Problem is
        LicenseProblem.Unknown
     or LicenseProblem.Revoked
     or LicenseProblem.Expired
     or LicenseProblem.DeviceLimit;

    internal static LicenseResult Start( LicenseMode mode, bool licenseExpiringSoon = false, DateTimeOffset? lastOnlineCheck = null ) => new( true,  mode, LicenseProblem.None, licenseExpiringSoon, lastOnlineCheck );
    /// <summary>
    /// A stopped result always has mode None, no overdue flag and no last online check time.
    /// </summary>
    internal static LicenseResult Stop( LicenseProblem problem ) => new( false, LicenseMode.None, problem );
}
