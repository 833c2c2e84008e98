/*
 * Builds one seeded hex map in stages. Callers lay terrain and elevation into two row-major arrays
 * with Fill, Landscape, Line, Patch, Ridge, Hills, Sea and RiverNorthSouth, then add towns,
 * harbors, roads, buildings, units, minefields, broken bridges and objectives, and finally call
 * Build, which turns the arrays and lists into a GameMap. All randomness is a hash of coordinates,
 * a salt and the seed, so the same calls with the same seed give the same map. On a
 * point-symmetric map PointSymmetric must come first: Road, Harbor and Build each call Symmetrize,
 * merging the bottom half with the top half's image, and Build then adds the image of every placed
 * item. The shared _reserved set keeps roads from repaving town centres, harbors and building
 * sites.
 */
namespace Terrain.Core;

/// <summary>
/// A seeded generator of one hex map. It lays terrain and elevation, rivers, seas,
/// towns, harbors and roads, places buildings, units, minefields and objectives, and
/// turns the result into a <see cref="GameMap"/>.
/// <para>
/// A map declared <see cref="PointSymmetric"/> is built from its top half.
/// <see cref="Symmetrize"/> reflects the terrain onto the other half. At
/// <see cref="Build"/> every building, unit, broken bridge and objective is added again
/// at its image, with the owner the mirror names and the other nation's matching unit
/// type. A unit whose image is already taken fails the build.
/// </para>
/// </summary>
internal sealed class MapBuilder
{
    private readonly string _id;
    private readonly string _name;
    private readonly int _width;
    private readonly int _height;
    private readonly int _seed;
    /// <summary>
    /// Terrain per hex, indexed by Index as row * width + col; _elevation uses the same layout.
    /// </summary>
    private readonly TerrainType[] _terrain;
    private readonly Elevation[] _elevation;
    /// <summary>
    /// Image owner per player slot, as given to PointSymmetric; null means the map is not
    /// symmetric, and every symmetric branch tests this through Symmetric.
    /// </summary>
    private int[]? _imageOwners;

    /// <summary>
    /// Placed buildings and units. Harbor and PlaceAround skip their hexes, and Build keeps mines
    /// off them.
    /// </summary>
    private readonly List<MapBuilding> _buildings = [];
    private readonly List<MapUnit> _units = [];
    /// <summary>
    /// Minefield rectangles stay unresolved until Build, which picks the mined hexes only after
    /// every building and unit, images included, is in place.
    /// </summary>
    private readonly List<(int Owner, int MinCol, int MaxCol, int MinRow, int MaxRow, int Percent)> _mineFields = [];
    /// <summary>
    /// Hexes that roads never repave and that Symmetrize turns into flat city on both halves: town
    /// centres, harbors and building sites. Harbor also refuses them as sites.
    /// </summary>
    private readonly HashSet<(int Col, int Row)> _reserved = [];
    /// <summary>
    /// Objectives in declaration order; Build numbers repeated keys per nation in this order.
    /// </summary>
    private readonly List<(string Key, Nation Nation, List<ObjectiveStep> Steps)> _objectives = [];

    /// <summary>
    /// Bridges the map opens as destroyed.
    /// </summary>
    private readonly List<(int Col, int Row)> _brokenBridges = [];

    /// <summary>
    /// Terrain starts at the enum's default value for every hex until Fill or Landscape lays
    /// ground; elevation starts Flat.
    /// </summary>
    public MapBuilder(string id, string name, int width, int height, int seed)
    {
        _id = id;
        _name = name;
        _width = width;
        _height = height;
        _seed = seed;
        _terrain = new TerrainType[width * height];
        _elevation = new Elevation[width * height];
        Array.Fill(_elevation, Elevation.Flat);
    }

    /// <summary>
    /// Declares the map half-turn point-symmetric and names, for each player slot, the
    /// slot that owns its image. Call it before placing anything; the terrain you lay
    /// is then reflected, and buildings, towns and harbors come out with their image.
    /// </summary>
    public void PointSymmetric(params int[] imageOwners)
    {
        // Image sends row r to height - 1 - r, so with an even height no row is its own image and
        // the top rows 0 to height/2 - 1 pair off exactly with the bottom ones. Example: height 10
        // pairs row 4 with row 5.
        if (_height % 2 != 0)
            throw new InvalidOperationException($"Map {_id}: point symmetry needs an even height.");
        _imageOwners = imageOwners;
    }

    private bool Symmetric => _imageOwners is not null;

    /// <summary>
    /// The half-turn image of a hex through the map's centre.
    /// </summary>
    public (int Col, int Row) Image(int col, int row) => (_width - 1 - col, _height - 1 - row);

    /// <summary>
    /// The reflection across the map's vertical middle, one column further in on odd rows.
    /// </summary>
    public (int Col, int Row) MirrorX(int col, int row) =>
        (Math.Max(0, _width - 1 - col - (row & 1)), row);

    /// <summary>
    /// The two hexes either side of the map's centre between its middle rows; which pair
    /// depends on whether the height is divisible by four.
    /// </summary>
    public ((int Col, int Row) ToLine, (int Col, int Row) FromLine) CenterPair() =>
        _height / 2 % 2 == 0
            ? ((_width / 2 - 1, _height / 2 - 1), (_width / 2, _height / 2))
            : ((_width / 2, _height / 2 - 1), (_width / 2 - 1, _height / 2));

    /// <summary>
    /// Road-like tiles are the ones Symmetrize settles by surface rank instead of as ground.
    /// </summary>
    private static bool IsRoadLike(TerrainType t)
        => t is TerrainType.Road or TerrainType.DirtRoad or TerrainType.Bridge;

    /// <summary>
    /// Rank used when merging surfaces: a bridge beats a paved road, which beats a dirt road;
    /// anything else ranks 0. Example: Road against DirtRoad merges to Road.
    /// </summary>
    private static int RoadRank(TerrainType t) => t switch
    {
        TerrainType.Bridge => 3,
        TerrainType.Road => 2,
        TerrainType.DirtRoad => 1,
        _ => 0,
    };

    /// <summary>
    /// Merges the top half with its image: a reserved hex on either side becomes flat
    /// city, a road keeps the better surface, water under a road stays water, and a
    /// river on either side wins over plain ground. A road meeting a river at its image
    /// fails. Reserved hexes are reserved at their image too.
    /// </summary>
    public void Symmetrize()
    {
        // Without PointSymmetric this does nothing, so Road and Harbor can call it
        // unconditionally.
        if (!Symmetric) return;
        // Only the top half is visited; each hex is merged with its image and both get the result,
        // so one pass covers the map. Example: on a 20 by 10 map hex (3, 2) pairs with (16, 7).
        for (var r = 0; r < _height / 2; r++)
        {
            for (var c = 0; c < _width; c++)
            {
                var (c2, r2) = Image(c, r);
                var i = Index(c, r);
                var j = Index(c2, r2);
                var a0 = _terrain[i];
                var b0 = _terrain[j];

                TerrainType merged;
                // Elevation always comes from the top-half hex, so relief laid only on the bottom
                // half is replaced at each call.
                var elevation = _elevation[i];
                // Reserved wins over everything, so a town centre, harbor or building on either
                // half is city on both.
                if (_reserved.Contains((c, r)) || _reserved.Contains((c2, r2)))
                {
                    merged = TerrainType.City;
                    elevation = Elevation.Flat;
                }
                else if (IsRoadLike(a0) || IsRoadLike(b0))
                {
                    if (a0 is TerrainType.River && b0 != TerrainType.Bridge ||
                        b0 is TerrainType.River && a0 != TerrainType.Bridge)
                        throw new InvalidOperationException(
                            $"Map {_id}: road and river meet at {c},{r} and its image.");
                    // The higher-ranked surface wins, ties going to the top half; if the top-half
                    // hex is water by Rules.IsWater, it stays as it is instead.
                    merged = RoadRank(a0) >= RoadRank(b0) ? a0 : b0;
                    if (Rules.IsWater(a0))
                        merged = a0;
                }
                else if (a0 is TerrainType.River || b0 is TerrainType.River)
                    merged = TerrainType.River;
                else
                    merged = a0;

                // Water and bridge decks are forced flat, matching what Set does.
                if (Rules.IsWater(merged) || merged == TerrainType.Bridge)
                    elevation = Elevation.Flat;
                _terrain[i] = _terrain[j] = merged;
                _elevation[i] = _elevation[j] = elevation;
            }
        }

        // Reserved hexes are copied to their images after the merge; ToList snapshots the set,
        // because adding to a HashSet while enumerating it throws.
        foreach (var (col, row) in _reserved.ToList())
            _reserved.Add(Image(col, row));
    }

    /// <summary>
    /// Marks a bridge the map opens as destroyed. Laying one onto a tile that is not a
    /// bridge is a generator bug and fails.
    /// </summary>
    public void BrokenBridge(int col, int row)
    {
        if (TerrainAt(col, row) != TerrainType.Bridge)
            throw new InvalidOperationException($"Map {_id}: no bridge at {col},{row}.");
        // Only one side's bridge need be marked; AddImages adds the image and Build drops
        // duplicates with Distinct.
        _brokenBridges.Add((col, row));
    }

    /// <summary>
    /// An objective of the given nation under the given key, its steps in order.
    /// </summary>
    public void Objective(string key, Nation nation, params ObjectiveStep[] steps)
        => _objectives.Add((key, nation, steps.ToList()));

    private bool InBounds(int col, int row) => col >= 0 && col < _width && row >= 0 && row < _height;
    private int Index(int col, int row) => row * _width + col;
    private TerrainType TerrainAt(int col, int row) => _terrain[Index(col, row)];

    public void Fill(TerrainType terrain) => Array.Fill(_terrain, terrain);

    public void Set(int col, int row, TerrainType terrain)
    {
        // Off-map hexes are ignored without error, which lets Line, Patch, the river and the sea
        // run past the edges.
        if (!InBounds(col, row)) return;
        _terrain[Index(col, row)] = terrain;
        if (Rules.IsWater(terrain) || terrain == TerrainType.Bridge)
            _elevation[Index(col, row)] = Elevation.Flat;   // water and bridge decks are flat
    }

    /// <summary>
    /// Yields the in-bounds hexes within radius of the centre. The scan box is one column wider
    /// than the radius on each side, and the exact distance test trims it; radius 0 yields only the
    /// centre.
    /// </summary>
    private IEnumerable<(int Col, int Row)> Disc(int col, int row, int radius)
    {
        var center = HexCoord.FromOffset(col, row);
        for (var r = Math.Max(0, row - radius); r <= Math.Min(_height - 1, row + radius); r++)
        for (var c = Math.Max(0, col - radius - 1); c <= Math.Min(_width - 1, col + radius + 1); c++)
        {
            // Exact test: hex distance to the center hex.
            if (HexCoord.FromOffset(c, r).DistanceTo(center) <= radius)
                yield return (c, r);
        }
    }

    /// <summary>
    /// The tiles a straight line between two hexes passes over, each once, found by
    /// interpolating in cube coordinates and rounding every step to a hex.
    /// </summary>
    public static List<(int Col, int Row)> LineTiles(int fromCol, int fromRow, int toCol, int toRow)
    {
        var from = HexCoord.FromOffset(fromCol, fromRow);
        var to = HexCoord.FromOffset(toCol, toRow);
        // The hex distance is the number of steps, so a line of distance n samples n + 1 points;
        // equal endpoints give one tile.
        var steps = from.DistanceTo(to);
        var tiles = new List<(int Col, int Row)>();
        for (var i = 0; i <= steps; i++)
        {
            // Cube coordinates, so the rounding can pull whichever component disagrees.
            var t = steps == 0 ? 0 : (double)i / steps;
            // The small, unequal offsets push points that fall exactly between two hexes to the
            // same side every time, so ties round the same way.
            var x = from.Q + (to.Q - from.Q) * t + 1e-6;
            var y = from.R + (to.R - from.R) * t + 2e-6;
            var z = -x - y;
            var rx = Math.Round(x);
            var ry = Math.Round(y);
            var rz = Math.Round(z);
            var dx = Math.Abs(rx - x);
            var dy = Math.Abs(ry - y);
            var dz = Math.Abs(rz - z);
            // Cube rounding: the component with the largest rounding error is recomputed from the
            // other two, so the three still sum to 0.
            if (dx > dy && dx > dz) rx = -ry - rz;
            else if (dy > dz) ry = -rx - rz;
            var c = new HexCoord((int)rx, (int)ry);
            // Two samples may round to the same hex, so only the first is kept.
            if (!tiles.Contains((c.Col, c.Row))) tiles.Add((c.Col, c.Row));
        }
        return tiles;
    }

    /// <summary>
    /// Every hex the lines between the waypoints cross is laid; a non-zero radius widens
    /// each one into a patch.
    /// </summary>
    public void Line(TerrainType terrain, int radius, params (int Col, int Row)[] points)
    {
        // Consecutive waypoints form segments; a shared waypoint is laid twice, which only
        // overwrites it with the same terrain.
        for (var i = 0; i + 1 < points.Length; i++)
            foreach (var (col, row) in LineTiles(points[i].Col, points[i].Row, points[i + 1].Col, points[i + 1].Row))
            {
                if (radius == 0) Set(col, row, terrain);
                else Patch(terrain, col, row, radius);
            }
    }
    /// <summary>
    /// Each hex on each segment becomes the centre of a Hills disc of the given radius, so the
    /// ridge follows the line with that radius on both sides.
    /// </summary>
    public void Ridge(Elevation elevation, int radius, params (int Col, int Row)[] points)
    {
        for (var i = 0; i + 1 < points.Length; i++)
            foreach (var (col, row) in LineTiles(points[i].Col, points[i].Row, points[i + 1].Col, points[i + 1].Row))
                Hills(col, row, radius, elevation);
    }

    /// <summary>
    /// Lays terrain over a disc through Set, so any water or bridge in it also comes out flat.
    /// </summary>
    public void Patch(TerrainType terrain, int col, int row, int radius)
    {
        foreach (var (c, r) in Disc(col, row, radius))
            Set(c, r, terrain);
    }

    /// <summary>
    /// Sets elevation over a disc but skips water, so seas and rivers stay flat; terrain is left
    /// unchanged.
    /// </summary>
    public void Hills(int col, int row, int radius, Elevation elevation)
    {
        foreach (var (c, r) in Disc(col, row, radius))
            if (!Rules.IsWater(TerrainAt(c, r)))
                _elevation[Index(c, r)] = elevation;
    }

    /// <summary>
    /// Covers the whole map with noise-driven ground: meadow, forest, scrub and moor,
    /// over hollows, hills and mountains.
    /// </summary>
    public void Landscape(double forest, double scrub, double moor, double hills, double mountains)
    {
        for (var r = 0; r < _height; r++)
        {
            for (var c = 0; c < _width; c++)
            {
                // Three noise fields with different scales and salts vary independently. Each is a
                // blend of hash values in 0 to 1, so it stays in that range.
                var cover = Noise(c, r, 7, 1);
                var wet = Noise(c, r, 6, 2);
                var relief = Noise(c, r, 9, 3);
                var t = TerrainType.Meadow;
                // Cover above forest gives forest, else above scrub gives scrub, so scrub appears
                // only where scrub is below forest. Wetness above moor then overrides either.
                // Example: cover 0.7, forest 0.65, wetness 0.3, moor 0.75 gives Forest.
                if (cover > forest) t = TerrainType.Forest;
                else if (cover > scrub) t = TerrainType.Scrub;
                if (wet > moor)
                    t = TerrainType.Moor;
                var e = Elevation.Flat;
                // Relief above mountains + 0.09 is high mountain, above mountains a mountain,
                // above hills a hill, and below the fixed 0.28 a hollow. Example: mountains 0.7
                // and relief 0.8 gives HighMountain, since 0.8 exceeds 0.79.
                if (relief > mountains + 0.09) e = Elevation.HighMountain;
                else if (relief > mountains) e = Elevation.Mountain;
                else if (relief > hills) e = Elevation.Hill;
                else if (relief < 0.28) e = Elevation.Hollow;
                // The arrays are written directly, so every hex laid before this call is
                // overwritten.
                _terrain[Index(c, r)] = t;
                _elevation[Index(c, r)] = e;
            }
        }
    }

    private double Noise(int col, int row, double scale, int salt)
    {
        // Value noise from integer lattice points: smoothed bilinear interpolation.
        var fx = col / scale;
        var fy = row / scale;
        var x0 = (int)Math.Floor(fx);
        var y0 = (int)Math.Floor(fy);
        var tx = Smooth(fx - x0);
        var ty = Smooth(fy - y0);
        var a = Lerp(Lattice(x0, y0, salt), Lattice(x0 + 1, y0, salt), tx);
        var b = Lerp(Lattice(x0, y0 + 1, salt), Lattice(x0 + 1, y0 + 1, salt), tx);
        return Lerp(a, b, ty);
    }

    /// <summary>
    /// Smoothstep: 0 at 0, 1 at 1 and 0.5 at 0.5, with zero slope at both ends, so neighbouring
    /// cells join without creases.
    /// </summary>
    private static double Smooth(double t) => t * t * (3 - 2 * t);
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>
    /// Deterministic pseudo-random value from (x, y) and the map seed — a hash, so the
    /// same seed always rebuilds the same map.
    /// </summary>
    private double Lattice(int x, int y, int salt)
    {
        // Coordinates, salt and seed are mixed by multiplying and adding in int arithmetic, which
        // wraps in the default unchecked context; the shifts and xors then fold the high bits
        // down.
        uint h = (uint)(x * 374761393 + y * 668265263 + salt * 2147483647 + _seed * 1274126177);
        h = (h ^ (h >> 13)) * 1274126177;
        h ^= h >> 16;
        // Scales the 32-bit hash onto 0 to 1.
        return h / 4.294967295e9;
    }

    /// <summary>
    /// A river from the north edge to the south, <paramref name="width"/> hexes wide and
    /// wandering with the noise. On the given rows it is a bridge instead, and the
    /// westmost hex of every bridge is returned.
    /// </summary>
    public List<(int Col, int Row)> RiverNorthSouth(int startCol, int width, int[] bridgeRows)
    {
        var bridges = new List<(int Col, int Row)>();
        for (var r = 0; r < _height; r++)
        {
            // A slow sine swing of up to 4 columns plus noise of up to 2 either way, so the river
            // strays at most 6 columns from startCol. Example: at row 0 the sine is 0 and drift is
            // round((n - 0.5) * 4) for noise value n.
            var drift = (int)Math.Round(Math.Sin(r / 7.0) * 4 + (Noise(r, 0, 5, 9) - 0.5) * 4);
            var col = startCol + drift;
            var bridge = bridgeRows.Contains(r);
            // Hexes pushed off the map are dropped by Set, so the river narrows at an edge.
            for (var w = 0; w < width; w++)
                Set(col + w, r, bridge ? TerrainType.Bridge : TerrainType.River);
            // Only the westmost deck hex is returned; ConnectBridge walks east to find the last
            // one.
            if (bridge) bridges.Add((col, r));
        }
        return bridges;
    }

    /// <summary>
    /// Hangs a road off both banks of a crossing, past whatever deck lies between them,
    /// in the same surface.
    /// </summary>
    public void ConnectBridge((int Col, int Row) bridge, (int Col, int Row) west, (int Col, int Row) east, TerrainType road)
    {
        // The west road ends on the deck hex; RoadCore never repaves a bridge, so the deck
        // survives.
        Road(west.Col, west.Row, bridge.Col, bridge.Row, road);
        var end = bridge.Col;
        while (InBounds(end + 1, bridge.Row) && TerrainAt(end + 1, bridge.Row) == TerrainType.Bridge) end++;
        Road(end, bridge.Row, east.Col, east.Row, road);
    }

    /// <summary>Sea along the south edge, a ragged coastline from <paramref name="coastRow"/> on.</summary>
    public void Sea(int coastRow)
    {
        for (var c = 0; c < _width; c++)
        {
            // The shore row per column moves up to 4 rows either side of coastRow with the noise,
            // giving the ragged coast.
            var shore = coastRow + (int)Math.Round((Noise(c, 0, 8, 5) - 0.5) * 8);
            // Hexes more than 9 rows past the shore are deep water. Example: shore 30 gives Sea on
            // rows 30 to 39 and DeepSea from row 40.
            for (var r = shore; r < _height; r++)
                Set(c, r, r - shore > 9 ? TerrainType.DeepSea : TerrainType.Sea);
        }
    }

    /// <summary>
    /// A town and the ground under it: every land hex within <paramref name="radius"/> is
    /// flat city, and the centre hex is reserved. A point-symmetric map builds the town's
    /// image too.
    /// </summary>
    public void Town(int col, int row, int radius)
    {
        TownCore(col, row, radius);
        // Building the image town directly keeps the whole disc city on both halves; Symmetrize
        // alone would make only the reserved centre city and take the rest from the top half.
        if (Symmetric)
        {
            var (c, r) = Image(col, row);
            TownCore(c, r, radius);
        }
    }

    private void TownCore(int col, int row, int radius)
    {
        foreach (var (c, r) in Disc(col, row, radius))
        {
            // Water and bridge hexes in the disc keep their terrain, so the town wraps around
            // rivers and coast.
            if (Rules.IsWater(TerrainAt(c, r)) || TerrainAt(c, r) == TerrainType.Bridge) continue;
            Set(c, r, TerrainType.City);
            _elevation[Index(c, r)] = Elevation.Flat;   // a city is a level square
        }
        // Only the centre is reserved, so roads may still be laid through the rest of the town.
        _reserved.Add((col, row));
    }

    /// <summary>
    /// A harbor on the free land hex nearest to the given one that touches water, joined
    /// to it by a dirt road. A point-symmetric map gets the harbor's image as well.
    /// </summary>
    public (int Col, int Row) Harbor(int col, int row)
    {
        // Merges the halves first, so the search below sees the terrain as already mirrored.
        Symmetrize();
        var origin = HexCoord.FromOffset(col, row);
        var best = (Col: -1, Row: -1);
        var bestDistance = int.MaxValue;
        for (var r = 0; r < _height; r++)
        {
            for (var c = 0; c < _width; c++)
            {
                // Candidates are unreserved land hexes without a building that have an in-bounds
                // water neighbour. Only a strictly smaller distance replaces the best, so ties go
                // to the first candidate in row-major order.
                if (Rules.IsWater(TerrainAt(c, r)) || _reserved.Contains((c, r))) continue;
                if (_buildings.Any(b => b.Col == c && b.Row == r)) continue;
                var hex = HexCoord.FromOffset(c, r);
                if (!hex.Neighbors().Any(n => InBounds(n.Col, n.Row) && Rules.IsWater(TerrainAt(n.Col, n.Row)))) continue;
                var distance = hex.DistanceTo(origin);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = (c, r);
                }
            }
        }

        // The site becomes flat, reserved city, so the road below ends on it but never repaves it.
        Set(best.Col, best.Row, TerrainType.City);
        _elevation[Index(best.Col, best.Row)] = Elevation.Flat;
        _reserved.Add(best);
        if (Symmetric)
        {
            var (ic, ir) = Image(best.Col, best.Row);
            Set(ic, ir, TerrainType.City);
            _elevation[Index(ic, ir)] = Elevation.Flat;
            _reserved.Add((ic, ir));
        }
        // On a symmetric map Road also joins the image origin to the image harbor.
        Road(col, row, best.Col, best.Row, TerrainType.DirtRoad);
        return best;
    }

    /// <summary>
    /// The cheapest road between two hexes, laid in <paramref name="type"/>; a
    /// point-symmetric map lays its image as well.
    /// </summary>
    public void Road(int fromCol, int fromRow, int toCol, int toRow, TerrainType type, bool flatten = false)
    {
        // Merging first means the image route is searched on terrain that matches the original
        // side.
        Symmetrize();
        RoadCore(fromCol, fromRow, toCol, toRow, type, flatten);
        if (Symmetric)
        {
            var from = Image(fromCol, fromRow);
            var to = Image(toCol, toRow);
            RoadCore(from.Col, from.Row, to.Col, to.Row, type, flatten);
        }
    }

    private void RoadCore(int fromCol, int fromRow, int toCol, int toRow, TerrainType type, bool flatten)
    {
        var start = HexCoord.FromOffset(fromCol, fromRow);
        var goal = HexCoord.FromOffset(toCol, toRow);
        // Equal endpoints lay nothing.
        if (start == goal) return;

        // Dijkstra over hex neighbours, with each hex's entry cost from RoadCost; cost holds the
        // best known total and previous the link back along that route.
        var cost = new Dictionary<HexCoord, int> { [start] = 0 };
        var previous = new Dictionary<HexCoord, HexCoord>();
        var queue = new PriorityQueue<HexCoord, int>();
        queue.Enqueue(start, 0);
        while (queue.TryDequeue(out var current, out var soFar))
        {
            // Stopping when the goal is dequeued is sound because every entry cost is at least 1.
            if (current == goal) break;
            // A queue entry left behind after a cheaper total was found is stale and skipped.
            if (soFar > cost[current]) continue;
            foreach (var next in current.Neighbors())
            {
                if (!InBounds(next.Col, next.Row)) continue;
                // Entering the goal costs 1 whatever its ground, so the goal's own terrain never
                // bends the route; water still returns int.MaxValue first and is never entered.
                var step = RoadCost(next.Col, next.Row, next == goal);
                if (step == int.MaxValue) continue;
                var total = soFar + step;
                if (cost.TryGetValue(next, out var known) && known <= total) continue;
                cost[next] = total;
                previous[next] = current;
                queue.Enqueue(next, total);
            }
        }

        // The goal has a back link only if it was reached; a goal on water or cut off by water
        // fails the build.
        if (!previous.ContainsKey(goal))
            throw new InvalidOperationException($"Map {_id}: no road route from {start} to {goal}.");

        // Walks back from the goal; the loop stops at the start, so the start hex itself is never
        // repaved.
        for (var hex = goal; hex != start; hex = previous[hex])
        {
            var terrain = TerrainAt(hex.Col, hex.Row);
            // Bridges and reserved hexes keep their terrain, so decks, town centres, harbors and
            // building sites survive.
            if (terrain == TerrainType.Bridge || _reserved.Contains((hex.Col, hex.Row))) continue;
            if (terrain == TerrainType.Road && type == TerrainType.DirtRoad) continue;   // a dirt road never replaces a paved one
            Set(hex.Col, hex.Row, type);
            // Flattening applies only to the hexes actually repaved.
            if (flatten) _elevation[Index(hex.Col, hex.Row)] = Elevation.Flat;
        }
    }

    private int RoadCost(int col, int row, bool isGoal)
    {
        var terrain = TerrainAt(col, row);
        if (Rules.IsWater(terrain)) return int.MaxValue;
        // Paved road and bridges cost 1, so new routes join and follow existing ones.
        if (isGoal || terrain == TerrainType.Road || terrain == TerrainType.Bridge) return 1;
        // Entry cost is ground plus climb; any terrain not listed costs 14. Example: forest on a
        // hill costs 8 + 4 = 12, while two flat meadow hexes cost 8, so the route detours around
        // the wooded hill.
        var ground = terrain switch
        {
            TerrainType.DirtRoad => 2,
            TerrainType.City => 2,
            TerrainType.Meadow or TerrainType.SandDesert => 4,
            TerrainType.Scrub => 6,
            TerrainType.Forest => 8,
            _ => 14,
        };
        var climb = _elevation[Index(col, row)] switch
        {
            Elevation.Hill => 4,
            Elevation.Mountain => 16,
            Elevation.HighMountain => 40,
            Elevation.Hollow => 1,
            _ => 0,
        };
        return ground + climb;
    }

    /// <summary>
    /// A building on a flat city hex, reserved (with its image on a point-symmetric map).
    /// Placing one on water fails.
    /// </summary>
    public void Building(BuildingType type, int col, int row, int? owner = null, Domain factoryDomain = Domain.Land, int? budgetValue = null)
    {
        if (Rules.IsWater(TerrainAt(col, row)))
            throw new InvalidOperationException($"Map {_id}: building on water at {col},{row}.");
        // Building on land forces flat city and reserves the hex on both halves, so Symmetrize
        // makes the image city as well; the image building itself is only added in AddImages.
        if (TerrainAt(col, row) != TerrainType.City) Set(col, row, TerrainType.City);
        _elevation[Index(col, row)] = Elevation.Flat;
        _reserved.Add((col, row));
        if (Symmetric) _reserved.Add(Image(col, row));
        _buildings.Add(new MapBuilding(type, col, row, owner, factoryDomain, budgetValue));
    }

    /// <summary>
    /// A unit at a hex; ground the unit cannot enter is turned into sea for a naval unit
    /// and flat meadow for any other.
    /// </summary>
    public void Unit(string typeId, int col, int row, int owner)
    {
        // First throws if no catalogue entry has this id.
        var type = UnitCatalog.All.First(t => t.Id == typeId);
        // Symmetrize lets a river on either half win over plain ground, so the meadow laid below
        // for a land unit could turn back into river; the build fails here instead.
        if (Symmetric && TerrainAt(col, row) == TerrainType.River && type.Domain == Domain.Land)
            throw new InvalidOperationException($"Map {_id}: a land unit at {col},{row} would stand in a river.");
        // Ground the unit cannot enter is rewritten under it instead of the unit being moved.
        if (type.CostToEnter(TerrainAt(col, row), _elevation[Index(col, row)]) == Rules.Impassable)
        {
            if (type.Domain == Domain.Water)
                Set(col, row, TerrainType.Sea);
            else
            {
                Set(col, row, TerrainType.Meadow);
                _elevation[Index(col, row)] = Elevation.Flat;
            }
        }
        _units.Add(new MapUnit(typeId, col, row, owner));
    }

    /// <summary>The nation's standard land force, placed around a hex.</summary>
    public void Army(int owner, int col, int row, Nation nation)
    {
        // Every nation other than Ukraine gets the second roster.
        var roster = nation == Nation.Ukraine
            ? new[] { "ua_infantry", "ua_infantry", "ua_hmmwv", "ua_engineers", "ua_t64bv", "ua_t64bv", "ua_leopard2a6", "ua_m777", "ua_gepard", "ua_tb2" }
            : new[] { "ru_infantry", "ru_infantry", "ru_tigr", "ru_engineers", "ru_t72b3", "ru_t72b3", "ru_t90m", "ru_2s19", "ru_tor", "ru_orion" };
        PlaceAround(owner, col, row, roster, false);
    }

    /// <summary>The nation's standard flotilla, placed on the water around a hex.</summary>
    public void Fleet(int owner, int col, int row, Nation nation)
    {
        var roster = nation == Nation.Ukraine
            ? new[] { "ua_gyurza", "ua_magura", "ua_magura" }
            : new[] { "ru_buyan", "ru_buyan", "ru_sargan" };
        PlaceAround(owner, col, row, roster, true);
    }

    private void PlaceAround(int owner, int col, int row, string[] roster, bool water)
    {
        var next = 0;
        // Discs grow from radius 0 to 11, filling the roster in order. Inner hexes come up again
        // in each larger disc and are tested anew, since a hex unfit for one type may suit the
        // next.
        for (var radius = 0; radius < 12 && next < roster.Length; radius++)
        {
            foreach (var (c, r) in Disc(col, row, radius))
            {
                if (next >= roster.Length) break;
                if (_units.Any(u => u.Col == c && u.Row == r) || _buildings.Any(b => b.Col == c && b.Row == r)) continue;
                var terrain = TerrainAt(c, r);
                var type = UnitCatalog.All.First(t => t.Id == roster[next]);
                // The hex must be water for a fleet and land for an army, and the current roster
                // entry must be able to enter it; an unfit hex is skipped for that entry only.
                if (water != Rules.IsWater(terrain) || type.CostToEnter(terrain, _elevation[Index(c, r)]) == Rules.Impassable) continue;
                _units.Add(new MapUnit(roster[next++], c, r, owner));
            }
        }
        // If the whole roster does not fit within radius 11, the build fails instead of leaving
        // the force short.
        if (next < roster.Length)
            throw new InvalidOperationException($"Map {_id}: no room for the army of player {owner}.");
    }

    /// <summary>A minefield over a rectangle of land, <paramref name="percent"/>% of the hexes.</summary>
    public void MineField(int owner, int minCol, int maxCol, int minRow, int maxRow, int percent)
        => _mineFields.Add((owner, minCol, maxCol, minRow, maxRow, percent));

    /// <summary>
    /// The unit type at the same position in the given nation's part of the catalogue.
    /// </summary>
    private static string Counterpart(string typeId, Nation nation)
    {
        // Pairs types by their position within each nation's slice of the catalogue, in catalogue
        // order. Example: the third type of its nation maps to the third type of the other nation.
        var from = UnitCatalog.All.First(t => t.Id == typeId);
        // A type already of the wanted nation is kept as it is.
        if (from.Nation == nation) return typeId;
        var same = UnitCatalog.All.Where(t => t.Nation == from.Nation).ToList();
        var other = UnitCatalog.All.Where(t => t.Nation == nation).ToList();
        return other[same.IndexOf(from)].Id;
    }

    /// <summary>
    /// Adds the image of every building, unit, broken bridge and objective: buildings and
    /// units go to the owner the mirror names, units become the matching type of that
    /// player's nation, and objectives pass to the other nation.
    /// </summary>
    private void AddImages(IReadOnlyList<MapPlayerSlot> players)
    {
        // Only called on a symmetric map, so the image owners are set.
        var images = _imageOwners!;

        // ToList snapshots each list, since the image items are appended to the same lists;
        // Building also reserves the image hex and lays city there.
        foreach (var b in _buildings.ToList())
        {
            var (c, r) = Image(b.Col, b.Row);
            // A building without an owner stays without one; otherwise its owner slot is looked up
            // in the image table.
            Building(b.Type, c, r, b.Owner is { } o ? images[o] : null, b.FactoryDomain, b.BudgetValue);
        }

        foreach (var m in _units.ToList())
        {
            var (c, r) = Image(m.Col, m.Row);
            var owner = images[m.Owner];
            // The check also sees images added earlier in this loop, so a unit standing on another
            // unit's image fails the build.
            if (_units.Any(u => u.Col == c && u.Row == r))
                throw new InvalidOperationException($"Map {_id}: the image of the unit at {m.Col},{m.Row} is taken.");
            // The image unit becomes the counterpart type for the nation of the slot that owns it,
            // with players indexed by slot.
            _units.Add(new MapUnit(Counterpart(m.TypeId, players[owner].Nation), c, r, owner));
        }

        foreach (var b in _brokenBridges.ToList()) _brokenBridges.Add(Image(b.Col, b.Row));

        foreach (var (key, nation, steps) in _objectives.ToList())
        {
            // Ukraine's objectives pass to Russia, and any other nation's pass to Ukraine.
            var other = nation is Nation.Ukraine ? Nation.Russia : Nation.Ukraine;
            _objectives.Add((key, other, steps.Select(step =>
            {
                var (c, r) = Image(step.Col, step.Row);
                // The with-expression copies each step with only its position moved to the image.
                return step with { Col = c, Row = r };
            }).ToList()));
        }
    }

    public GameMap Build(IReadOnlyList<MapPlayerSlot> players)
    {
        if (Symmetric)
        {
            // Terrain laid since the last Road or Harbor is mirrored here, before AddImages places
            // the image items on it.
            Symmetrize();
            AddImages(players);
        }

        var tiles = new Tile[_width * _height];
        for (var i = 0; i < tiles.Length; i++)
            tiles[i] = new Tile(_terrain[i], _elevation[i]);

        // Hexes holding a building or unit never get a mine; mines join this set as they are laid,
        // so overlapping fields mine a hex only once.
        var reserved = _buildings.Select(b => (b.Col, b.Row))
            .Concat(_units.Select(u => (u.Col, u.Row))).ToHashSet();
        var mines = new List<MapMine>();
        foreach (var (owner, minCol, maxCol, minRow, maxRow, percent) in _mineFields)
            for (var r = minRow; r <= maxRow; r++)
                for (var c = minCol; c <= maxCol; c++)
                {
                    var terrain = _terrain[Index(c, r)];
                    if (Rules.IsWater(terrain) || terrain == TerrainType.Bridge) continue;
                    if (reserved.Contains((c, r))) continue;
                    // The choice is a hash of column, row and seed, so it does not depend on call
                    // order and comes out the same on every build; roughly percent hexes in 100
                    // pass.
                    var hash = (uint)(c * 73856093 ^ r * 19349663 ^ _seed * 83492791);
                    // Percent 0 mines nothing, and 100 or more mines every eligible hex.
                    if (hash % 100 >= percent) continue;
                    if (!Symmetric)
                    {
                        mines.Add(new MapMine(c, r, owner));
                        reserved.Add((c, r));
                        continue;
                    }
                    var (imgCol, imgRow) = Image(c, r);
                    // On a symmetric map a mine is laid only together with its image, owned by the
                    // image owner; if the image hex is taken, neither is laid.
                    if (reserved.Contains((imgCol, imgRow))) continue;
                    mines.Add(new MapMine(c, r, owner));
                    mines.Add(new MapMine(imgCol, imgRow, _imageOwners![owner]));
                    reserved.Add((c, r));
                    reserved.Add((imgCol, imgRow));
                }

        // Counts each key per nation in list order. Example: two Ukrainian objectives keyed hold
        // get ids hold.ua and hold.ua.2, and their Russian images hold.ru and hold.ru.2.
        var counts = new Dictionary<(string Key, Nation Nation), int>();
        var objectives = _objectives.Select(o =>
        {
            // A repeated key of the same nation gets a numeric suffix.
            var n = counts[(o.Key, o.Nation)] = counts.GetValueOrDefault((o.Key, o.Nation)) + 1;
            var id = o.Key + "." + (o.Nation == Nation.Ukraine ? "ua" : "ru") + (n > 1 ? $".{n}" : "");
            return new MapObjective(id, o.Key, o.Nation, o.Steps);
        }).ToList();
        // Broken bridges are handed over as mines of the neutral slot 0.
        var bridges = _brokenBridges.Distinct().Select(b => new MapMine(b.Col, b.Row, 0)).ToList();
        return new GameMap(_id, _name, _width, _height, tiles, players, _buildings, _units, mines, objectives, bridges);
    }
}
