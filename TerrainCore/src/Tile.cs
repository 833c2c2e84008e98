/*
 * Defines the immutable map tile value with a custom printed form.
 */
namespace Terrain.Core;

/// <summary>
/// One hex on the map deck: its base terrain type and its elevation tier in the
/// <see cref="ElevationMap"/> grid. Bridge spans are not part of the tile record; they
/// live in each game's <see cref="GameState.DestroyedBridges"/> /
/// <see cref="GameState.RevealedBridges"/> sets.
/// </summary>
public readonly record struct Tile(TerrainType Terrain, Elevation Elevation)
{
    /// <summary>
    /// Replaces the record's generated member printer; returning true tells the generated ToString
    /// that members were written, so it adds a space before the closing brace.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append(nameof(Terrain)).Append(" = ").Append(Terrain);
        builder.Append(", ").Append(nameof(Elevation)).Append(" = ").Append(Elevation);
        return true;
    }
}
