/*
 * Lists the reasons a start or activation stops and the modes in which a start is allowed;
 * LicenseService maps every server reason, local check and failure to one of them.
 */
namespace Terrain.Licensing;

/// <summary>
/// Why the start and license operation stops.
/// </summary>
public enum LicenseProblem
{
	/// <summary>
	/// None is the value for answers that are not rejections.
	/// </summary>
	None,

	/// <summary>No license key stored and no usable license file present.</summary>
	NoLicense,

	/// <summary>A key does not have the license shape.</summary>
	BadFormat,

	/// <summary>The server does not know the key.</summary>
	Unknown,
	/// <summary>
	/// Revoked and Expired come from the server's reasons revoked and expired.
	/// </summary>
	Revoked,
	Expired,

	/// <summary>device_limit - the license's device limit is full.</summary>
	DeviceLimit,

	/// <summary>Server not reachable and no valid license file present.</summary>
	Unreachable,

	/// <summary>
	/// The last successful online check is missing or too old - the server must be reached before the next start.
	/// </summary>
	OnlineCheckRequired,

	/// <summary>
	/// The server answered 429 - too many requests.
	/// </summary>
	TooManyRequests,

	/// <summary>
	/// Steam channel: the customer does not own the product.
	/// </summary>
	NotOwned,

	/// <summary>Internal failure during start check or activation - the start is stopped, logged.</summary>
	Failure,
}

/// <summary>
/// How the start was allowed.
/// </summary>
public enum LicenseMode
{
	/// <summary>No license, do not start.</summary>
	None,

	/// <summary>Server answer <c>ok</c>.</summary>
	Online,

	/// <summary>
	/// Server not reachable, a recent enough online check and a valid license file are present.
	/// </summary>
	Offline,

	/// <summary>
	/// Store channel: no license key is sent to the server.
	/// </summary>
	Store,
}
