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
        LicenseProblem.MissingActivation
     or LicenseProblem.ChannelMismatch
     or LicenseProblem.InvalidLicense
     or LicenseProblem.HardwareMismatch;

    internal static LicenseResult Start( LicenseMode mode, bool overdue = false, DateTimeOffset? last = null ) => new( true,  mode, LicenseProblem.None, overdue, last );
    /// <summary>
    /// A stopped result always has mode None, no overdue flag and no last online check time.
    /// </summary>
    internal static LicenseResult Stop( LicenseProblem problem ) => new( false, LicenseMode.None, problem );
}
