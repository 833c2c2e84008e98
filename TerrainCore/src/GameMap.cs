/*
 * Holds a map as one flat tile array in row-major order, together with read-only lists of its
 * player slots, buildings, units, mines, objectives and destroyed bridges. The constructor checks
 * the array size, and the indexers compute each tile's position from a hex's column and row.
 * AllHexes and NeighborsOf produce coordinates that index into the array.
 */
namespace Terrain.Core;

/// <summary>
/// A grid of tiles plus the map's metadata (player slots, starting buildings, starting units).
/// Tiles are stored in row-major order.
/// </summary>
public sealed class GameMap
{
    private readonly Tile[] _tiles;

    public GameMap(string id, string name, int width, int height, Tile[] tiles,
        IReadOnlyList<MapPlayerSlot> players, IReadOnlyList<MapBuilding> buildings, IReadOnlyList<MapUnit> units,
        IReadOnlyList<MapMine>? mines = null, IReadOnlyList<MapObjective>? objectives = null,
        IReadOnlyList<MapMine>? destroyedBridges = null)
    {
        // A 10 by 8 map needs exactly 80 tiles, or construction fails.
        if (tiles.Length != width * height)
            throw new ArgumentException("Tile count does not match the map size.", nameof(tiles));
        Id = id;
        Name = name;
        Width = width;
        Height = height;
        _tiles = tiles;
        Players = players;
        Buildings = buildings;
        Units = units;
        // Missing optional lists become empty arrays, so these properties are never null.
        Mines = mines ?? Array.Empty<MapMine>();
        Objectives = objectives ?? Array.Empty<MapObjective>();
        DestroyedBridges = destroyedBridges ?? Array.Empty<MapMine>();
    }

    public string Id { get; }
    public string Name { get; }
    public int Width { get; }
    public int Height { get; }
    public IReadOnlyList<MapPlayerSlot> Players { get; }
    public IReadOnlyList<MapBuilding> Buildings { get; }
    public IReadOnlyList<MapUnit> Units { get; }
    public IReadOnlyList<MapMine> Mines { get; }
    public IReadOnlyList<MapObjective> Objectives { get; }
    public IReadOnlyList<MapMine> DestroyedBridges { get; }
    public IReadOnlyList<Tile> Tiles => _tiles;

    /// <summary>
    /// Call this before indexing, because an off-map column can still land inside the array: with
    /// Width 10, col 12 at row 0 reads index 12, which is tile (2, 1).
    /// </summary>
    public bool Contains(HexCoord hex) => hex.Col >= 0 && hex.Col < Width && hex.Row >= 0 && hex.Row < Height;

    public Tile this[HexCoord hex] => _tiles[(hex.Row * Width) + hex.Col];
    public Tile At(int col, int row) => _tiles[(row * Width) + col];

    /// <summary>Every hex of the grid, in row-major order.</summary>
    public IEnumerable<HexCoord> AllHexes()
    {
        // Rows form the outer loop so that hexes come out in the same order as the tiles are
        // stored.
        for (var row = 0; row < Height; row++)
            for (var col = 0; col < Width; col++)
                yield return HexCoord.FromOffset(col, row);
    }

    /// <summary>The on-map neighbours of a hex.</summary>
    public IEnumerable<HexCoord> NeighborsOf(HexCoord hex) => hex.Neighbors().Where(Contains);
}
