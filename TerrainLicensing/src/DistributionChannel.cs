namespace Terrain.Licensing;

/// <summary>
/// How this copy of the program was delivered, which decides how its
/// ownership is checked.
/// </summary>
public enum DistributionChannel
{
    /// <summary>A copy from this site; the key the seller sent names its owner.</summary>
    Direct,

    /// <summary>A copy from Steam; Steam decides who owns it.</summary>
    Steam,

    /// <summary>A copy from itch.io; like Direct it needs a key, and is sent as build itch.</summary>
    Itch,
}

public static class DistributionInfo
{
    /// <summary>Which ownership check this copy is built to use.</summary>
    public static DistributionChannel Channel { get; } =
#if STEAM
        DistributionChannel.Steam;
#else
        DistributionChannel.Direct;
#endif

    /// <summary>True for a copy that gets its ownership from a store.</summary>
    public static bool IsStoreBuild => Channel != DistributionChannel.Direct;

    /// <summary>
    /// Whether a copy delivered through the given channel needs a license key;
    /// a Steam copy gets its ownership from Steam instead.
    /// </summary>
    public static bool RequiresLicenseKey(DistributionChannel channel) =>
        channel != DistributionChannel.Steam;
}
