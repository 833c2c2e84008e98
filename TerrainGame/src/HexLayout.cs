/*
 * Maps axial hex coordinates to board positions for pointy-top hexes of radius one, and back.
 * Center gives the flat position, TopHeight the surface height from terrain and elevation, and Top
 * joins them for a map hex. FromWorld inverts Center with cube rounding, while Corner and
 * EdgeMiddle give outline geometry.
 */
namespace Terrain.Game;

using Godot;
using Terrain.Core;

/// <summary>
/// Converts the axial hex coordinates of the game core into world space.
/// Pointy-top hexes, one tile lifted by 0.45 units per elevation step.
/// </summary>
public static class HexLayout
{
    public const float ElevationStep = 0.45f;
    public const float WaterLevel = -0.14f;

    private static readonly float Sqrt3 = Mathf.Sqrt(3f);

    /// <summary>
    /// For hex (1, 2): x is √3 times 2, about 3.46, and z is 3.
    /// </summary>
    public static Vector3 Center(HexCoord hex)
    {
        // radius 1 (centre to corner): x = √3 (q + r/2), z = 1.5 r
        return new Vector3(Sqrt3 * (hex.Q + hex.R / 2f), 0f, 1.5f * hex.R);
    }

    public static float TopHeight(Tile tile)
    {
        // Water and bridge tiles sit just below zero whatever their elevation.
        if (Rules.IsWater(tile.Terrain) || tile.Terrain == TerrainType.Bridge)
            return WaterLevel;
        // Elevation 2 gives a top at 0.9.
        return (int)tile.Elevation * ElevationStep;
    }

    public static Vector3 Top(GameMap map, HexCoord hex)
    {
        var center = Center(hex);
        center.Y = TopHeight(map[hex]);
        return center;
    }

    /// <summary>Map a point on the table back to the hex under it.</summary>
    public static HexCoord FromWorld(float x, float z)
    {
        // The inverse of Center: x 3.46 and z 3 give qf 1 and rf 2, back to hex (1, 2).
        float qf = Sqrt3 / 3f * x - z / 3f;
        float rf = 2f / 3f * z;
        float sf = -qf - rf;

        int q = Mathf.RoundToInt(qf);
        int r = Mathf.RoundToInt(rf);
        int s = Mathf.RoundToInt(sf);

        // The component with the largest rounding error is rebuilt from the other two, so q + r +
        // s stays zero.
        float dq = Mathf.Abs(q - qf), dr = Mathf.Abs(r - rf), ds = Mathf.Abs(s - sf);
        if (dq > dr && dq > ds)
            q = -r - s;
        else if (dr > ds)
            r = -q - s;

        return new HexCoord(q, r);
    }

    /// <summary>
    /// Corner i of a pointy-top hex (i = 0 … 5) at the given distance from the
    /// centre, at height zero.
    /// </summary>
    public static Vector3 Corner(int i, float radius = 1f)
    {
        // Angles run from -30 to 270 degrees; i = 2 gives (0, 0, radius), the point toward +z.
        float angle = Mathf.DegToRad(60f * i - 30f);
        return new Vector3(radius * Mathf.Cos(angle), 0f, radius * Mathf.Sin(angle));
    }

    /// <summary>
    /// The centre of the edge shared with the neighbour in the given direction,
    /// at height zero.
    /// </summary>
    public static Vector3 EdgeMiddle(HexCoord hex, int direction)
    {
        // Neighbouring centres are √3 apart, so their midpoint lies on the shared edge, √3/2 from
        // each centre.
        return (Center(hex) + Center(hex.Neighbor(direction))) * 0.5f;
    }
}
