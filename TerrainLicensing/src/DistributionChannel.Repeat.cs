/*
 * Lists the install channels; Steam and Itch are sent as their own build names, Direct as direct.
 */
namespace Terrain.Licensing;

/// <summary>
/// Which distribution channel the install came from.
/// </summary>
public enum DistributionChannel
{
	Direct,
	Steam,
	Itch,
}
