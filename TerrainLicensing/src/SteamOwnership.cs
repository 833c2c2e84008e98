/*
 * Holds the result of the Steam ownership check, which CheckSteam maps to a start or a stop;
 * ISteamOwnership supplies it through _options.Steam.
 */
namespace Terrain.Licensing;

/// <summary>
/// The answer of the Steam ownership check.
/// </summary>
public enum SteamOwnership
{
	/// <summary>The customer owns the product.</summary>
	Owned,

	/// <summary>The customer doesn't own the product - the start is stopped with
	/// <see cref="LicenseProblem.NotOwned"/>.
	/// </summary>
	NotOwned,

	/// <summary>Steamworks is not built in, so ownership is not checked: the start goes on
	/// and a warning is logged.
	/// </summary>
	NotIntegrated,
}

/// <summary>
/// The ownership check of the Steam path.
/// </summary>
public interface ISteamOwnership
{
	/// <summary>
	/// Called once per start on the Steam channel.
	/// </summary>
	SteamOwnership Check();
}
