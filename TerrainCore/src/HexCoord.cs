/*
 * Axial hex coordinates that convert to and from an odd-row offset grid, list their six neighbours
 * in direction order and measure distance in hex steps.
 */
namespace Terrain.Core;

public readonly record struct HexCoord(int Q, int R)
{
    // Direction order: E, NE, NW, W, SW, SE (counter-clockwise starting at east).
    static readonly HexCoord[] Directions =
    [
        new(1, 0), new(1, -1), new(0, -1), new(-1, 0), new(-1, 1), new(0, 1)
    ];

    /// <summary>
    /// Odd rows shift: for R = 2, (R - (R &amp; 1)) / 2 is 1, so Q = 2 gives column 3, and
    /// FromOffset(3, 2) maps back.
    /// </summary>
    public int Col => Q + (R - (R & 1)) / 2;
    public int Row => R;

    public static HexCoord FromOffset(int col, int row) => new(col - (row - (row & 1)) / 2, row);

    public IEnumerable<HexCoord> Neighbors()
    {
        for (int i = 0; i < 6; i++)
            yield return Neighbor(i);
    }

    public HexCoord Neighbor(int direction) => new(Q + Directions[direction].Q, R + Directions[direction].R);

    public int DistanceTo(HexCoord other)
    {
        int dq = Q - other.Q, dr = R - other.R;
        return (Math.Abs(dq) + Math.Abs(dr) + Math.Abs(dq + dr)) / 2;
    }

    public override string ToString() => $"({Col},{Row})";
}
