namespace Terrain.Licensing;

/// <summary>
/// What the Steam build says until it is integrated.
///
/// A build put together for Steam that has no Steamworks SDK to ask says that.
/// Nothing is granted by it.
/// </summary>
public sealed class SteamOwnershipNotIntegrated : ISteamOwnership
{
    /// <summary>The answer while no SDK is linked.</summary>
    public SteamOwnership Check() => SteamOwnership.NotIntegrated;
}
