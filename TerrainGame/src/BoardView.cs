/*
 * Builds a 3D hex board from one GameMap and then repaints the parts that change between turns.
 * Build stores the map, which every later call reads, so it must run first. It bakes the ground
 * prisms grouped by surface material, then road strips, then bridges (which record their deck
 * heights and a standing/fallen model pair), then scattered scenery, and finally the empty
 * highlight layers. Mines, buildings and highlights are pooled nodes whose instance lists are
 * rewritten whole on each call. Hexes that hold a building are remembered so highlights can draw
 * them as rings. Pick casts a pointer ray against horizontal planes from the top down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

/// Builds and shows the board. Unchanging ground, roads and scenery are baked
/// once into instanced meshes; what changes per turn is pooled and repainted.
public partial class BoardView : Node3D
{
    /// <summary>
    /// Full deck width; the bridge code works with half of it as the side offset from each foot's
    /// centre line.
    /// </summary>
    private const float BridgeWidth = 0.62f;
    /// <summary>
    /// Floor for every deck height: BridgeLevel never returns less, and the moss boxes are pushed
    /// down by how far a deck sits above it.
    /// </summary>
    public const float BridgeMinLevel = 0.16f;
    /// <summary>
    /// One layer per kind, all created in BuildHighlights. SetHighlight and HighlightCount index
    /// this directly, so a kind that was never added there throws.
    /// </summary>
    private readonly Dictionary<HighlightKind, MultiMeshInstance3D> _highlights = new();
    /// <summary>
    /// Only kinds made through Zone get an entry; it draws those hexes of the highlight that carry
    /// a building.
    /// </summary>
    private readonly Dictionary<HighlightKind, MultiMeshInstance3D> _buildingRings = new();
    /// <summary>
    /// Filled by UpdateBuilding and never shrunk; SetHighlight and Fill use it to tell building
    /// hexes apart.
    /// </summary>
    private readonly HashSet<HexCoord> _buildingHexes = [];
    /// <summary>
    /// Keyed by building Id, so repeated updates reuse one node and only swap its mesh.
    /// </summary>
    private readonly Dictionary<int, MeshInstance3D> _buildings = new();
    private readonly Dictionary<HexCoord, (MeshInstance3D Stone, MeshInstance3D Destroyed)> _bridgeNodes = new();
    /// <summary>
    /// Written by BuildBridge; BridgeDeckLevel and Pick read it, and Pick also takes these values
    /// as extra planes.
    /// </summary>
    private readonly Dictionary<HexCoord, float> _bridgeLevels = new();
    /// <summary>
    /// Scenery layers that SetDetailVisible shows or hides together.
    /// </summary>
    private readonly List<MultiMeshInstance3D> _detail = [];
    /// <summary>
    /// Unset until Build runs; every member that reads the map needs Build first.
    /// </summary>
    private GameMap _map = null!;
    /// <summary>
    /// Both mine layers are created on the first SetMines call, so their counts read 0 before that.
    /// </summary>
    private MultiMeshInstance3D? _mines;
    private MultiMeshInstance3D? _waterMines;

    /// <summary>
    /// Order matters: bridges are built inside BuildRoads and fill _bridgeLevels there. Nothing
    /// here removes earlier children, so a second call stacks a second board on the first.
    /// </summary>
    public void Build(GameMap map)
    {
        _map = map;
        BuildTerrain();
        BuildRoads();
        BuildDecoration();
        BuildHighlights();
    }

    /// A hexagonal prism, straight over the hexagon, with its edges rounded off.
    static ArrayMesh HexPrism()
    {
        // Top face at the origin, so an instance placed at HexLayout.Top sits flush. Each of the
        // six sectors gives a top wedge, a bevel from radius 0.965 down to the full rim 0.05
        // lower, and a skirt reaching 4 units down.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        void Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            // Each triangle gets one face normal, so the prism shades flat. The normal follows the
            // a-b-c argument order, while the vertices are emitted as a, c, b.
            var normal = (b - a).Cross(c - a).Normalized();
            tool.SetNormal(normal); tool.AddVertex(a);
            tool.SetNormal(normal); tool.AddVertex(c);
            tool.SetNormal(normal); tool.AddVertex(b);
        }
        for (int d = 0; d < 6; d++)
        {
            var top0 = HexLayout.Corner(d, 0.965f);
            var top1 = HexLayout.Corner(d + 1, 0.965f);
            var side0 = HexLayout.Corner(d, 1.0f) + new Vector3(0, -0.05f, 0);
            var side1 = HexLayout.Corner(d + 1, 1.0f) + new Vector3(0, -0.05f, 0);
            var base0 = HexLayout.Corner(d, 1.0f) + new Vector3(0, -4f, 0);
            var base1 = HexLayout.Corner(d + 1, 1.0f) + new Vector3(0, -4f, 0);
            Triangle(Vector3.Zero, top1, top0);
            Triangle(top0, top1, side1);
            Triangle(top0, side1, side0);
            Triangle(side0, side1, base1);
            Triangle(side0, base1, base0);
        }
        return tool.Commit();
    }

    /// <summary>
    /// Water and bridge hexes stay white so their material shows unchanged. Other hexes get a
    /// per-hex variation of 0.93 to 1.0 times an elevation factor, and Hill ground also loses some
    /// blue. Example: Hill with a hash of 0.5 gives shade 0.965 and colour (0.965, 0.965, 0.849).
    /// </summary>
    static Color Tint(Tile tile, HexCoord hex)
    {
        if (Rules.IsWater(tile.Terrain) || tile.Terrain == TerrainType.Bridge)
            return Colors.White;
        float variation = 0.93f + 0.07f * Hash(hex.Q, hex.R, 3);
        float shade = variation * (tile.Elevation switch
        {
            Elevation.Hill => 1.0f,
            Elevation.Hollow => 0.82f,
            _ => 0.94f,
        });
        return new Color(shade, shade, tile.Elevation == Elevation.Hill ? shade * 0.88f : shade);
    }

    void BuildTerrain()
    {
        // One shared prism mesh; each surface group becomes one MultiMesh with one material, and
        // the per-hex tint is carried as instance colour.
        var shape = HexPrism();
        // Terrain batched by surface: each kind keeps its own short material.
        foreach (var group in _map.AllHexes().GroupBy(h => TerrainArt.SurfaceFor(_map[h])))
        {
            var list = group.ToList();
            var multi = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                Mesh = shape,
                InstanceCount = list.Count,
            };
            for (int i = 0; i < list.Count; i++)
            {
                multi.SetInstanceTransform(i, new Transform3D(Basis.Identity, HexLayout.Top(_map, list[i])));
                multi.SetInstanceColor(i, Tint(_map[list[i]], list[i]));
            }
            var node = new MultiMeshInstance3D { Multimesh = multi };
            node.MaterialOverride = TerrainArt.MaterialFor(group.Key);
            AddChild(node);
        }
    }

    /// <summary>
    /// Off-map neighbours never connect. Road, bridge and dirt road tiles connect, and so does any hex
    /// holding a building. The building test scans the whole building list on every call.
    /// </summary>
    bool ConnectsRoad(HexCoord hex)
    {
        if (!_map.Contains(hex)) return false;
        var terrain = _map[hex].Terrain;
        if (terrain is TerrainType.Road or TerrainType.Bridge or TerrainType.DirtRoad) return true;
        // Buildings are where roads actually get to.
        return _map.Buildings.Any(b => HexCoord.FromOffset(b.Col, b.Row) == hex);
    }

    /// Roads built from straight strips of thin road lying along their connection
    /// lines. Bridges get a small foot on land, where the road continues.
    void BuildRoads()
    {
        // Main roads (Road tiles and building hexes) go into mainRoads, dirt road strips into dirtRoads; each
        // becomes one mesh with its own road material.
        var mainRoads = new ModelBuilder();
        var dirtRoads = new ModelBuilder();
        // One deck material shared by every bridge's standing and fallen models.
        var deckMaterial = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            AlbedoColor = new Color("#d8d2c4"),
            Roughness = 0.85f,
        };

        foreach (var hex in _map.AllHexes())
        {
            var type = _map[hex].Terrain;
            // Buildings carry a road of their own, as on the map art.
            bool hasBuilding = _map.Buildings.Any(b => HexCoord.FromOffset(b.Col, b.Row) == hex);
            // A DirtRoad counts as road here but is drawn as a narrower dirt-road strip (0.34 against
            // 0.44).
            bool road = type is TerrainType.Road or TerrainType.DirtRoad || hasBuilding;
            bool bridge = type == TerrainType.Bridge;
            if (!road && !bridge) continue;
            // Bridges are built whole by BuildBridge and get no plain road arms.
            if (bridge) { BuildBridge(hex, deckMaterial); continue; }

            bool main = type == TerrainType.Road || hasBuilding;
            var into = main ? mainRoads : dirtRoads;
            float width = main ? 0.44f : 0.34f;
            // The strip sits 0.02 above the hex top; BridgeEndHeight uses the same lift so bridge
            // feet meet these strips.
            float height = HexLayout.TopHeight(_map[hex]) + 0.02f;
            Vector3 center = HexLayout.Center(hex);
            center.Y = height;

            // Arms go out to every neighbour the road carries on to.
            var arms = new List<int>();
            for (int d = 0; d < 6; d++)
                if (ConnectsRoad(hex.Neighbor(d)))
                    arms.Add(d);
            // A road with no connecting neighbour still gets one stub arm toward direction 0, so
            // it is drawn. A building hex with no arms gets none.
            if (arms.Count == 0 && !hasBuilding)
                arms.Add(0);
            // Indexing the neighbour is fine here because every arm came from ConnectsRoad, which
            // already checked the hex is on the map.
            if (hasBuilding)
                // A building's own road goes out to reach the roads, not to the next building.
                arms = arms.Where(d => _map[hex.Neighbor(d)].Terrain is TerrainType.Road
                    or TerrainType.DirtRoad or TerrainType.Bridge).ToList();

            foreach (int d in arms)
            {
                var tip = HexLayout.EdgeMiddle(hex, d);
                tip.Y = height;
                // along is the flat direction to the edge middle and side is its horizontal
                // perpendicular at half the width. Starting 0.1 behind the centre makes arms from
                // the same hex overlap there.
                var along = new Vector3(tip.X - center.X, 0, tip.Z - center.Z).Normalized();
                var side = new Vector3(-along.Z, 0, along.X) * (width / 2);
                AddStrip(into, center - along * 0.1f, tip, side, Colors.White);
            }
        }

        // Built after the loop, so all strips of each kind land in a single mesh.
        var roadMesh = new MeshInstance3D { Mesh = mainRoads.Build() };
        roadMesh.MaterialOverride = TerrainArt.RoadMaterial(true);
        AddChild(roadMesh);
        var dirtRoadMesh = new MeshInstance3D { Mesh = dirtRoads.Build() };
        dirtRoadMesh.MaterialOverride = TerrainArt.RoadMaterial(false);
        AddChild(dirtRoadMesh);
    }

    /// <summary>
    /// Bridges are neither water nor land, so a bridge next to a bridge never counts as a land
    /// foot.
    /// </summary>
    bool IsLand(HexCoord hex) =>
        _map.Contains(hex) && !Rules.IsWater(_map[hex].Terrain) && _map[hex].Terrain != TerrainType.Bridge;

    /// The directions in which a bridge hex meets road or land.
    ///
    /// A single road foot gets a land foot opposite, or as near opposite as
    /// there is; with no road foot, the two land feet furthest apart are taken.
    List<int> BridgeLegs(HexCoord hex)
    {
        // Keeps an offset direction in 0..5 even after wrapping past 6.
        int Wrap(int o) => ((o % 6) + 6) % 6;
        var legs = Enumerable.Range(0, 6).Where(d => ConnectsRoad(hex.Neighbor(d))).ToList();
        // With exactly one road foot, offsets are tried opposite first (3), then 2 and 4, then 1
        // and 5; the first land neighbour wins. If none is land the list stays at one leg. Two or
        // more road feet are returned as they are.
        if (legs.Count == 1)
            foreach (int extra in new[] { 3, 2, 4, 1, 5 })
            {
                int other = Wrap(legs[0] + extra);
                if (IsLand(hex.Neighbor(other))) { legs.Add(other); break; }
            }
        else if (legs.Count == 0)
        {
            // Every pair of land directions is compared. span is the shorter way round, so 3 means
            // straight across. The strict > keeps the first pair found at the best span. Example:
            // land at {0, 2, 3} gives spans 2, 3 and 1, so (0, 3) is taken.
            var land = Enumerable.Range(0, 6).Where(d => IsLand(hex.Neighbor(d))).ToList();
            // Straight across wins. When there is no straight pair, take the
            // one that leaves the bigger angle between the feet.
            (int From, int To, int Span) best = (-1, -1, -1);
            foreach (int a in land)
                foreach (int b in land.Where(b => b > a))
                {
                    int span = Math.Min(b - a, 6 - (b - a));
                    if (span > best.Span) best = (a, b, span);
                }
            // A single land neighbour yields one leg; no land at all yields an empty list.
            if (best.From >= 0) legs.AddRange([best.From, best.To]);
            else if (land.Count == 1) legs.Add(land[0]);
        }
        return legs;
    }

    /// How high the named hex's bridge actually sits.
    public float? BridgeDeckLevel(HexCoord hex) =>
        _bridgeLevels.TryGetValue(hex, out float level) ? level : null;

    /// A level bridge over the water, from each land foot to the next, with a
    /// simple picket rail on each side - as on the map art.
    void BuildBridge(HexCoord hex, StandardMaterial3D deckMaterial)
    {
        const float halfWidth = BridgeWidth / 2;
        var stone = new ModelBuilder();
        var fallen = new ModelBuilder();

        // BridgeLevel runs BridgeLegs itself, so the legs are worked out twice for each bridge.
        float level = BridgeLevel(hex);
        _bridgeLevels[hex] = level;
        var center = HexLayout.Center(hex);
        center.Y = level;
        var legs = BridgeLegs(hex);
        // With no feet at all, the bridge is drawn straight across from direction 0 to 3.
        if (legs.Count == 0) legs = [0, 3];
        var angles = legs.Select(d =>
        {
            // Arrive at a land foot at its own height, so the deck meets the road there.
            var edge = HexLayout.EdgeMiddle(hex, d);
            edge.Y = BridgeEndHeight(hex, d, level);
            // Each leg keeps its direction, its angle round the centre in the XZ plane (Atan2, so
            // -π to π), its edge point at its own meeting height, and whether it stands on land.
            // Sorting by angle puts neighbouring feet next to each other in the list.
            return new BridgeLeg(d, Mathf.Atan2(edge.Z - center.Z, edge.X - center.X), edge, IsLand(hex.Neighbor(d)));
        }).OrderBy(l => l.Angle).ToList();

        // Road surface: strips along each foot, then around the two sides of the
        // crossing - the rail runs the edge away, so what is left is the pavement.
        foreach (var leg in angles)
        {
            var dir = Dir(leg.Angle);
            // Pull each foot a little into the crossing, so the middle has no gap.
            var from = center - dir * 0.1f;
            // AddStrip uses only the length of the side vector, so passing the forward direction
            // still gives a strip BridgeWidth wide. The strip pitches from the deck level down or
            // up to the foot's edge height.
            AddStrip(stone, from, leg.Edge, dir * halfWidth, Colors.White);

            // A slope and a rail on each side:
            var slopeEnd = leg.Edge.Lerp(center, 0.4f);
            slopeEnd.Y -= 0.14f;
            var side = Dir(leg.Angle + Mathf.Pi / 2) * halfWidth;
            AddStrip(fallen, leg.Edge, slopeEnd, side, new Color("#8a8070"));
            AddRail(fallen, leg.Edge + side, slopeEnd + side);
            // Pickets only where the foot stands on land.
            if (leg.Land)
            {
                // Posts go into the standing model, at both corners of a land foot's edge.
                AddPost(stone, leg.Edge + side);
                AddPost(stone, leg.Edge - side);
            }

        }
        // A dead-end deck: rails run from the edge corners back to the point pulled in behind the
        // centre and across it, closing the end, with posts at the two inner corners.
        if (angles.Count == 1)
        {
            var leg = angles[0];
            var dir = Dir(leg.Angle);
            var from = center - dir * 0.1f;
            var side = Dir(leg.Angle + Mathf.Pi / 2) * halfWidth;
            var a = leg.Edge + side;
            var b = leg.Edge - side;
            AddRail(stone, a, from + side);
            AddRail(stone, from + side, from - side);
            AddRail(stone, from - side, b);
            AddPost(stone, from + side);
            AddPost(stone, from - side);
        }
        else
        {
            for (int i = 0; i < angles.Count; i++)
            {
                var leg = angles[i];
                // The rails of two neighbouring feet meet halfway between them.
                var next = angles[(i + 1) % angles.Count];
                // The gap to the next foot counter-clockwise; the last foot wraps to the first,
                // whose angle is smaller, so a full turn is added.
                float span = next.Angle - leg.Angle;
                if (span <= 0) span += Mathf.Tau;
                float aim = leg.Angle + span / 2;
                // Follow the bridge's own slope where the two feet would meet,
                // so the top stays level with both without a step.
                var join = center + Dir(aim) * (halfWidth / Mathf.Sin(span / 2));
                // Each foot's slope is read at the join and the two are averaged, so the rail
                // corner sits between both slopes.
                join.Y = (DeckHeightAt(leg, join, center, level) + DeckHeightAt(next, join, center, level)) / 2;
                // legSide is this foot's side facing the next foot, and nextSide is the next foot's
                // side facing back, so both rails bound the same gap.
                var legSide = Dir(leg.Angle + Mathf.Pi / 2) * halfWidth;
                var nextSide = Dir(next.Angle - Mathf.Pi / 2) * halfWidth;
                AddRail(stone, leg.Edge + legSide, join);
                AddRail(stone, join, next.Edge + nextSide);
                AddPost(stone, join);
                // Only a gap wider than half a turn gets a deck patch. Two feet straight across
                // make two gaps of exactly π and get none; two feet at an angle fill only the wide
                // side.
                if (span > Mathf.Pi + 0.01f)
                {
                    // A wide gap between two feet gets its own piece of deck.
                    stone.QuadUp(center, center + legSide, join, center + nextSide, Colors.White);
                }
            }
        }

        // The arch. Two models per bridge: one standing, one fallen - flipping
        // between them shows the bridge being destroyed and rebuilt.
        float bottom = -0.45f, top = level - 0.02f;
        // A pillar from -0.45 to just under the deck. Both models get the same one, so it shows
        // whether the bridge stands or has fallen.
        var pillar = new Vector3(center.X, (bottom + top) / 2, center.Z);
        foreach (var model in new[] { stone, fallen })
        {
            model.Reset();
            model.Cylinder(pillar, 0.14f, 0.14f, top - bottom, new Color("#807d76"), 8);
        }
        // Moss on the legs - where the dark shows through as damp.
        fallen.Box(center + new Vector3(0.12f, -0.12f - (level - BridgeMinLevel), 0.05f),
            new Vector3(0.3f, 0.05f, 0.14f), new Color("#6d6558"));
        fallen.Box(center + new Vector3(-0.1f, -0.18f - (level - BridgeMinLevel), -0.1f),
            new Vector3(0.24f, 0.05f, 0.12f), new Color("#5a5448"));

        var node = new MeshInstance3D { Mesh = stone.Build() };
        node.MaterialOverride = deckMaterial;
        var ruin = new MeshInstance3D { Mesh = fallen.Build() };
        ruin.MaterialOverride = deckMaterial;
        // Every bridge starts standing; only SetBridgeDestroyed changes that.
        ruin.Visible = false;
        AddChild(node);
        AddChild(ruin);
        _bridgeNodes[hex] = (node, ruin);
        // The foam belongs to neither model, so it stays whichever one is showing.
        AddChild(Effects.BridgeFoam(new Vector3(center.X, -0.05f - 0.075f, center.Z)));
    }

    /// Flips which of the bridge's two models is showing - standing or fallen.
    public void SetBridgeDestroyed(HexCoord hex, bool destroyed)
    {
        // A hex without a bridge is ignored.
        if (!_bridgeNodes.TryGetValue(hex, out var nodes)) return;
        nodes.Stone.Visible = !destroyed;
        nodes.Destroyed.Visible = destroyed;
    }

    /// <summary>
    /// False for any hex without a bridge, and false until SetBridgeDestroyed has marked one
    /// fallen.
    /// </summary>
    public bool IsBridgeShownDestroyed(HexCoord hex) =>
        _bridgeNodes.TryGetValue(hex, out var nodes) && nodes.Destroyed.Visible;

    /// Shows a mine on each given land hex, and on each given water hex.
    public void SetMines(IReadOnlyCollection<HexCoord> hexes, IReadOnlyCollection<HexCoord>? waterHexes = null)
    {
        // Water mines are replaced on every call, so leaving the second argument out clears them.
        SetWaterMines(waterHexes ?? []);
        if (_mines is null)
        {
            _mines = new MultiMeshInstance3D
            {
                Multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    Mesh = MineModel.Mesh,
                    InstanceCount = 0,
                },
            };
            _mines.MaterialOverride = ModelBuilder.Painted;
            AddChild(_mines);
        }
        var multi = _mines.Multimesh;
        // Resizing and then rewriting every transform makes each call replace the whole set; an
        // empty collection hides every land mine. Land mines sit 0.02 above the top, water mines
        // exactly on it.
        multi.InstanceCount = hexes.Count;
        int i = 0;
        foreach (var hex in hexes)
            multi.SetInstanceTransform(i++, new Transform3D(Basis.Identity, HexLayout.Top(_map, hex) + new Vector3(0, 0.02f, 0)));
    }

    public int MineCount => _mines?.Multimesh.InstanceCount ?? 0;

    void SetWaterMines(IReadOnlyCollection<HexCoord> hexes)
    {
        if (_waterMines is null)
        {
            _waterMines = new MultiMeshInstance3D
            {
                Multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    Mesh = MineModel.WaterMesh,
                    InstanceCount = 0,
                },
            };
            _waterMines.MaterialOverride = ModelBuilder.Painted;
            AddChild(_waterMines);
        }
        var multi = _waterMines.Multimesh;
        multi.InstanceCount = hexes.Count;
        int i = 0;
        foreach (var hex in hexes)
            multi.SetInstanceTransform(i++, new Transform3D(Basis.Identity, HexLayout.Top(_map, hex)));
    }

    public int WaterMineCount => _waterMines?.Multimesh.InstanceCount ?? 0;

    /// How high one foot of a bridge meets the road end on its own land.
    float BridgeEndHeight(HexCoord hex, int direction, float level)
    {
        var neighbor = hex.Neighbor(direction);
        // An off-map foot stays at the deck level, as a water foot does.
        if (!_map.Contains(neighbor)) return level;
        // Bridge across bridge: meet in the middle, both decks sloping alike.
        if (_map[neighbor].Terrain == TerrainType.Bridge) return (level + BridgeLevel(neighbor)) / 2;
        // A land foot uses the same top-plus-0.02 height as the road strips, so the deck meets the
        // road there.
        return Rules.IsWater(_map[neighbor].Terrain) ? level : HexLayout.TopHeight(_map[neighbor]) + 0.02f;
    }

    /// The deck of a bridge is as high as the land it stands between, on
    /// average, but never lower than the minimum level.
    float BridgeLevel(HexCoord hex)
    {
        // Only feet that stand on land count; road feet that are ports or other bridges are left
        // out. Example: land heights 0.47 and 0.02 average to 0.245, which is kept. Two feet at
        // 0.02 give 0.02, which is raised to 0.16.
        var neighbors = BridgeLegs(hex).Select(d => hex.Neighbor(d)).Where(IsLand).ToList();
        var heights = neighbors.Select(n => HexLayout.TopHeight(_map[n]) + 0.02f).ToList();
        return heights.Count == 0 ? BridgeMinLevel : Mathf.Max(BridgeMinLevel, heights.Average());
    }

    /// <summary>
    /// A flat unit vector with the angle measured from +X toward +Z, the same convention as the
    /// Atan2 in BuildBridge.
    /// </summary>
    static Vector3 Dir(float angle) => new(Mathf.Cos(angle), 0, Mathf.Sin(angle));
    static readonly Color RailColor = new("#5f5b52");

    /// <summary>
    /// The post's base stands at the given point and it rises 0.15.
    /// </summary>
    static void AddPost(ModelBuilder builder, Vector3 at) =>
        builder.Box(at + new Vector3(0, 0.075f, 0), new Vector3(0.07f, 0.15f, 0.07f), RailColor);

    /// Where the deck is at a point of this little flat plan. Each foot slopes
    /// along its own line, so across the crossing there is no single height.
    static float DeckHeightAt(BridgeLeg leg, Vector3 point, Vector3 center, float level)
    {
        // The point is projected on the foot's direction, scaled, and clamped to 0..1. The deck
        // level is then blended toward the foot's edge height. Points behind the centre keep the
        // deck level. Example: a projection of 0.433 gives 0.5, halfway between the two heights.
        float along = (point - center).Dot(Dir(leg.Angle)) / 0.866f;
        return level + (leg.Edge.Y - level) * Mathf.Clamp(along, 0, 1);
    }

    /// <summary>
    /// Angle is in radians round the bridge centre; Edge already carries the foot's meeting height.
    /// </summary>
    readonly record struct BridgeLeg(int Direction, float Angle, Vector3 Edge, bool Land);

    /// A thin road lying flat along the line from one point to another.
    static void AddStrip(ModelBuilder builder, Vector3 from, Vector3 to, Vector3 side, Color color)
    {
        var middle = (from + to) / 2;
        float length = (to - from).Length();
        var along = (to - from).Normalized();
        // The yaw from Atan2(-x, -z) lines the box's length axis up with the segment, and the
        // pitch from Asin tilts it for the height difference. The box is 0.03 thick and lowered by
        // 0.015, so its centre plane follows the line.
        float yaw = Mathf.RadToDeg(Mathf.Atan2(-along.X, -along.Z));
        float pitch = Mathf.RadToDeg(Mathf.Asin(along.Y));
        builder.At(middle + new Vector3(0, -0.015f, 0), yaw, pitch, 0);
        builder.Box(Vector3.Zero, new Vector3(side.Length() * 2, 0.03f, length), color);
        // Clears the placement set by At so later pieces in the same builder are not moved with
        // it.
        builder.Reset();
    }

    /// A slim flat-topped rail along the line from one point to another.
    static void AddRail(ModelBuilder builder, Vector3 from, Vector3 to)
    {
        var along = (to - from).Normalized();
        float yaw = Mathf.RadToDeg(Mathf.Atan2(-along.X, -along.Z));
        float pitch = Mathf.RadToDeg(Mathf.Asin(along.Y));
        // Same orientation as AddStrip; raising by 0.07 with a height of 0.1 spans the rail from
        // 0.02 to 0.12 above the line.
        builder.At((from + to) / 2 + new Vector3(0, 0.07f, 0), yaw, pitch, 0);
        builder.Box(Vector3.Zero, new Vector3(0.04f, 0.1f, (to - from).Length()), RailColor);
        builder.Reset();
    }

    /// A plain repeatable hash: the same map builds the same scatter each run.
    static float Hash(int a, int b, int salt)
    {
        // Integer products are allowed to overflow and wrap, as in C#'s default unchecked context.
        // The result is scaled into 0..1. The salt gives separate streams for the same hex.
        int h = (a * 73856093) ^ (b * 19349663) ^ (salt * 83492791);
        h = (h ^ (h >>> 13)) * 1274126177;
        return (uint)(h ^ (h >>> 16)) / (float)uint.MaxValue;
    }

    void BuildDecoration()
    {
        // Each model is built once around the origin and later drawn once per transform, so
        // changing a model changes every copy.
        var tree = new ModelBuilder();
        tree.Cylinder(new Vector3(0, 0.08f, 0), 0.035f, 0.03f, 0.16f, new Color("#4d3a26"), 5);
        tree.Cylinder(new Vector3(0, 0.26f, 0), 0.22f, 0.05f, 0.30f, new Color("#1b4f26"), 7);
        tree.Cylinder(new Vector3(0, 0.42f, 0), 0.17f, 0.03f, 0.26f, new Color("#256332"), 7);
        tree.Cylinder(new Vector3(0, 0.56f, 0), 0.11f, 0, 0.22f, new Color("#327a3c"), 7);

        var shrub = new ModelBuilder();
        shrub.Cylinder(new Vector3(0, 0.1f, 0), 0.04f, 0.035f, 0.2f, new Color("#5a4530"), 5);
        shrub.Ball(new Vector3(0, 0.38f, 0), new Vector3(0.24f, 0.22f, 0.24f), new Color("#2f7a34"), 4, 7);
        shrub.Ball(new Vector3(0.1f, 0.46f, -0.05f), new Vector3(0.15f, 0.13f, 0.15f), new Color("#3d9442"), 3, 6);

        var bush = new ModelBuilder();
        bush.Ball(new Vector3(0, 0.07f, 0), new Vector3(0.15f, 0.1f, 0.15f), new Color("#5f7a33"), 3, 6);
        bush.Ball(new Vector3(0.09f, 0.08f, 0.06f), new Vector3(0.1f, 0.08f, 0.1f), new Color("#73903d"), 3, 6);

        var building = new ModelBuilder();
        building.Box(new Vector3(0, 0.48f, 0), new Vector3(1.0f, 0.96f, 1.0f), new Color("#b5ada0"));
        building.Box(new Vector3(0, 0.985f, 0), new Vector3(1.08f, 0.05f, 1.08f), new Color("#5c5550"));
        building.Box(new Vector3(0, 0.2f, 0.5f), new Vector3(0.3f, 0.4f, 0.03f), new Color("#3a3a40"));

        var grass = new ModelBuilder();
        grass.Cylinder(new Vector3(0, 0.1f, 0), 0.018f, 0.004f, 0.2f, new Color("#8a8f46"), 4);

        var patch = new ModelBuilder();
        patch.Ball(Vector3.Zero, new Vector3(0.32f, 0.07f, 0.2f), new Color("#e2c27f"), 3, 7);

        var rock = new ModelBuilder();
        rock.Ball(Vector3.Zero, new Vector3(0.22f, 0.2f, 0.2f), new Color("#7b766f"), 3, 5);

        var treeAt = new List<Transform3D>();
        var shrubAt = new List<Transform3D>();
        var bushAt = new List<Transform3D>();
        var buildingAt = new List<Transform3D>();
        var buildingTint = new List<Color>();
        var grassAt = new List<Transform3D>();
        var patchAt = new List<Transform3D>();
        var rockAt = new List<Transform3D>();
        // Hexes holding a building get no scenery at all.
        var buildingHexes = new HashSet<HexCoord>(_map.Buildings.Select(b => HexCoord.FromOffset(b.Col, b.Row)));

        foreach (var hex in _map.AllHexes())
        {
            if (buildingHexes.Contains(hex)) continue; // bases stand alone
            var tile = _map[hex];
            var top = HexLayout.Top(_map, hex);

            Transform3D Place(Vector3 to, float scale, int salt)
            {
                var basis = Basis.Identity;
                // The yaw comes from salt+40, so turn and position do not share a hash.
                basis = basis.Rotated(Vector3.Up, Hash(hex.Q, hex.R, salt + 40) * Mathf.Tau);
                return new Transform3D(basis.Scaled(Vector3.One * scale), to);
            }

            // Props stand out in the middle of a hex, not along its walls.
            Vector3 Spot(int salt, float radius)
            {
                float angle = Hash(hex.Q, hex.R, salt * 2 + 10) * Mathf.Tau;
                // The square root spreads spots evenly over the disc instead of bunching them at
                // the centre. Salts salt*2+10 and salt*2+11 keep the angle and distance streams apart.
                float distance = Mathf.Sqrt(Hash(hex.Q, hex.R, salt * 2 + 11)) * radius;
                return top + new Vector3(Mathf.Cos(angle) * distance, 0, Mathf.Sin(angle) * distance);
            }

            switch (tile.Terrain)
            {
                case TerrainType.Forest:
                    for (int i = 0; i < 9; i++)
                    {
                        var spot = Spot(i, 0.8f);
                        // Trees scale from 1.0 to 1.65. Roughly three in ten go to shrubAt, which
                        // is drawn with the shrub model.
                        float scale = 1.0f + Hash(hex.Q, hex.R, i) * 0.65f;
                        (Hash(hex.Q, hex.R, i + 60) < 0.3f ? shrubAt : treeAt).Add(Place(spot, scale, i));
                    }
                    break;
                case TerrainType.Scrub:
                    for (int i = 0; i < 9; i++)
                        bushAt.Add(Place(Spot(i, 0.82f), 0.7f + Hash(hex.Q, hex.R, i) * 0.8f, i));
                    break;
                case TerrainType.City:
                    // Several heights around the centre, so the city stands as a cluster.
                    for (int i = 0; i < 4; i++)
                    {
                        // Four pieces around the hex at radius 0.46, turned together by one hashed
                        // offset. They use the box model in buildingAt, 0.36 wide and 0.25 to 0.9
                        // tall, each with its own grey tint.
                        float angle = i * Mathf.Tau / 4 + Hash(hex.Q, hex.R, 5) * 0.5f;
                        var at = top + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 0.46f;
                        float height = 0.25f + Hash(hex.Q, hex.R, i) * 0.65f;
                        var basis = new Basis(Vector3.Up, angle).Scaled(new Vector3(0.36f, height, 0.36f));
                        buildingAt.Add(new Transform3D(basis, at));
                        float tint = 0.72f + Hash(hex.Q, hex.R, i + 20) * 0.3f;
                        buildingTint.Add(new Color(tint, tint * 0.97f, tint * 0.92f));
                    }
                    break;
                case TerrainType.Meadow:
                    for (int i = 0; i < 14; i++)
                        grassAt.Add(Place(Spot(i, 0.85f), 0.8f + Hash(hex.Q, hex.R, i), i));
                    break;
                case TerrainType.SandDesert:
                    for (int i = 0; i < 3; i++)
                        patchAt.Add(Place(Spot(i, 0.55f), 0.9f + Hash(hex.Q, hex.R, i) * 0.6f, i));
                    break;
            }

            // This relies on the enum order placing Mountain above Hill. Mountain elevation gets 5
            // rocks and anything else above Hill gets 3. Spot indices from 30 keep rock spots
            // apart from the terrain props' spots.
            if (tile.Elevation > Elevation.Hill && tile.Terrain
                is not TerrainType.Road and not TerrainType.DirtRoad)
                for (int i = 0; i < (tile.Elevation == Elevation.Mountain ? 5 : 3); i++)
                    rockAt.Add(Place(Spot(i + 30, 0.7f), 0.8f + Hash(hex.Q, hex.R, i + 30) * 1.1f, i));
        }

        // Only the building-model pieces and sand patches are not marked as detail, so they stay
        // visible in the simple graphics mode.
        AddInstances(tree.Build(), treeAt, detail: true);
        AddInstances(shrub.Build(), shrubAt, detail: true);
        AddInstances(bush.Build(), bushAt, detail: true);
        AddInstances(building.Build(), buildingAt, buildingTint);
        AddInstances(grass.Build(), grassAt, detail: true);
        AddInstances(patch.Build(), patchAt);
        AddInstances(rock.Build(), rockAt, detail: true);
        // Applies the current graphics setting right after building.
        SetDetailVisible(!GameScreen.SimpleGraphics);
    }

    /// Trees, bushes, grass and stones are decoration only - the simple
    /// graphics mode hides them.
    public void SetDetailVisible(bool visible)
    {
        foreach (var node in _detail) node.Visible = visible;
    }

    /// How many decoration instances are visible right now.
    public int VisibleDetailInstances =>
        _detail.Where(n => n.Visible).Sum(n => n.Multimesh.InstanceCount);

    /// A single painted material whose color comes from each instance - one
    /// draw call no matter how many pieces of this model there are.
    void AddInstances(ArrayMesh mesh, List<Transform3D> transforms, List<Color>? colors = null, bool detail = false)
    {
        // An empty list adds no node, so that model never appears in _detail. A colour list, when
        // given, needs one entry for every transform.
        if (transforms.Count == 0) return;
        var multi = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = colors is not null,
            Mesh = mesh,
            InstanceCount = transforms.Count,
        };
        for (int i = 0; i < transforms.Count; i++)
        {
            multi.SetInstanceTransform(i, transforms[i]);
            if (colors is not null) multi.SetInstanceColor(i, colors[i]);
        }
        var node = new MultiMeshInstance3D { Multimesh = multi };
        node.MaterialOverride = ModelBuilder.Painted;
        AddChild(node);
        if (detail) _detail.Add(node);
    }

    /// Creates a building's node on first use and gives it the model for its
    /// type, domain and colour.
    public void UpdateBuilding(BuildingState building, string color, bool flag = true)
    {
        // The node is placed only when it is created, so later updates keep the first position and
        // only change the mesh. Its hex is recorded here for highlight splitting.
        if (!_buildings.TryGetValue(building.Id, out var node))
        {
            node = new MeshInstance3D();
            node.MaterialOverride = ModelBuilder.Painted;
            AddChild(node);
            _buildings[building.Id] = node;
            node.Position = HexLayout.Top(_map, building.Position);
            _buildingHexes.Add(building.Position);
        }
        node.Mesh = BuildingModels.For(building.Type, BuildingModels.DomainOf(building.Kind), color, flag);
    }

    /// A flat hexagonal disc over the ground.
    static ArrayMesh HexDisc(float radius)
    {
        // Six triangles fanned from the centre out to the corners at the given radius, all facing
        // up.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        for (int d = 0; d < 6; d++)
        {
            tool.SetNormal(Vector3.Up); tool.AddVertex(Vector3.Zero);
            tool.SetNormal(Vector3.Up); tool.AddVertex(HexLayout.Corner(d + 1, radius));
            tool.SetNormal(Vector3.Up); tool.AddVertex(HexLayout.Corner(d, radius));
        }
        return tool.Commit();
    }

    /// A flat ring on the ground between two radii.
    static ArrayMesh HexRing(float outer, float inner)
    {
        // Each sector is a quad, split into two triangles, between the outer and inner corners;
        // the middle is left open.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        void Vertex(Vector3 v) { tool.SetNormal(Vector3.Up); tool.AddVertex(v); }
        for (int d = 0; d < 6; d++)
        {
            var a0 = HexLayout.Corner(d, outer);
            var a1 = HexLayout.Corner(d + 1, outer);
            var b0 = HexLayout.Corner(d, inner);
            var b1 = HexLayout.Corner(d + 1, inner);
            Vertex(a0); Vertex(b0); Vertex(a1);
            Vertex(a1); Vertex(b0); Vertex(b1);
        }
        return tool.Commit();
    }

    /// A flat gear of eight teeth on the ground.
    static ArrayMesh Gear()
    {
        // Eight teeth of four outline points each, 32 points in all, running between radius 0.4
        // and 0.58. Every band reaches only down to radius 0.2, so the hub centre stays open.
        Vector3 Point(float angle, float radius) => new(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        void Vertex(Vector3 v) { tool.SetNormal(Vector3.Up); tool.AddVertex(v); }
        var outline = new List<(float Angle, float Radius)>();
        for (int t = 0; t < 8; t++)
        {
            float at = t * Mathf.Tau / 8;            // a tooth
            float w = Mathf.Tau / 8;
            outline.Add((at, 0.4f));                 // the valley before the tooth
            outline.Add((at + w * 0.18f, 0.58f));    // the flank up
            outline.Add((at + w * 0.5f - w * 0.18f, 0.58f)); // the top of the tooth
            outline.Add((at + w * 0.5f, 0.4f));      // the flank down
        }
        for (int i = 0; i < outline.Count; i++)
        {
            var p0 = Point(outline[i].Angle, outline[i].Radius);
            var p1 = Point(outline[(i + 1) % outline.Count].Angle, outline[(i + 1) % outline.Count].Radius);
            var hub0 = Point(outline[i].Angle, 0.2f);
            var hub1 = Point(outline[(i + 1) % outline.Count].Angle, 0.2f);
            // The outer edge and the drop to the hub, as two triangles each.
            Vertex(p0); Vertex(hub0); Vertex(p1);
            Vertex(p1); Vertex(hub0); Vertex(hub1);
        }
        return tool.Commit();
    }

    /// A sight: four arms with a gap left open in the middle.
    static ArrayMesh Crosshair()
    {
        // Each arm starts 0.22 from the centre and runs 0.5 outward, all 0.01 thick.
        var model = new ModelBuilder();
        var color = Colors.White;
        float arm = 0.5f, thick = 0.07f, gap = 0.22f;
        model.Box(new Vector3(0, 0, -(gap + arm / 2)), new Vector3(thick, 0.01f, arm), color);
        model.Box(new Vector3(0, 0, gap + arm / 2), new Vector3(thick, 0.01f, arm), color);
        model.Box(new Vector3(-(gap + arm / 2), 0, 0), new Vector3(arm, 0.01f, thick), color);
        model.Box(new Vector3(gap + arm / 2, 0, 0), new Vector3(arm, 0.01f, thick), color);
        // A ring across the four arms.
        float ring = 0.62f;
        // Sixteen short dashes, each turned by its own angle, placed round radius 0.62.
        for (int i = 0; i < 16; i++)
        {
            float a = i * Mathf.Tau / 16;
            model.At(new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * ring, -Mathf.RadToDeg(a), 0, 0);
            model.Box(Vector3.Zero, new Vector3(0.05f, 0.01f, 0.25f), color);
        }
        // Clears the last dash's placement before building.
        model.Reset();
        return model.Build();
    }

    void BuildHighlights()
    {
        // Every layer starts empty, is unshaded and alpha-blended, casts no shadow, and draws both
        // faces.
        MultiMeshInstance3D Layer(HighlightKind kind, Mesh mesh, Color color)
        {
            var multi = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = mesh,
                InstanceCount = 0,
            };
            var node = new MultiMeshInstance3D
            {
                Multimesh = multi,
                MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = color,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    // The target and work marks are drawn over whatever stands in the way.
                    NoDepthTest = kind is HighlightKind.Target or HighlightKind.Work,
                },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(node);
            return node;
        }
        void Add(HighlightKind kind, Mesh mesh, Color color) => _highlights[kind] = Layer(kind, mesh, color);
        // Plain hexes get a disc of radius 0.92. Building hexes get a ring from 0.76 to 0.98 with
        // alpha raised 1.8 times and capped at 1. Example: Reach 0.30 becomes 0.54, and Route 0.6
        // becomes 1.0.
        void Zone(HighlightKind kind, Color color)
        {
            Add(kind, HexDisc(0.92f), color);
            _buildingRings[kind] = Layer(kind, HexRing(0.98f, 0.76f),
                color with { A = Mathf.Min(1, color.A * 1.8f) });
        }
        // Buildings draw above every fill below, so the fill alone leaves them
        // without a coloured stand - the contrast has to come from a ring.
        Zone(HighlightKind.Reach, new Color(0.25f, 0.78f, 1f, 0.30f));   // movement
        Zone(HighlightKind.Route, new Color(0.05f, 0.35f, 0.85f, 0.6f)); // the chosen path
        Zone(HighlightKind.AttackRange, new Color(1f, 0.15f, 0.1f, 0.30f));
        Zone(HighlightKind.HoverRange, new Color(1f, 0.6f, 0.1f, 0.17f));
        // Target and Work have no ring layer, so SetHighlight puts all their hexes, building or
        // not, in one layer.
        Add(HighlightKind.Target, Crosshair(), new Color(1f, 0.12f, 0.08f, 1f));
        Add(HighlightKind.Work, Gear(), new Color(0.25f, 0.6f, 1f, 1f));
        Zone(HighlightKind.Scan, new Color(1f, 0.55f, 0.08f, 0.38f));
        Zone(HighlightKind.Repair, new Color(0.15f, 1f, 0.3f, 0.50f));
        // Layers added with Add are rings only; they have no building layer either.
        Add(HighlightKind.Selection, HexRing(0.98f, 0.82f), Look.Amber with { A = 0.95f });
        Add(HighlightKind.Hover, HexRing(0.98f, 0.90f), Look.CyanSoft with { A = 0.80f });
        Add(HighlightKind.Objective, HexRing(0.98f, 0.60f), new Color(1f, 0.82f, 0.2f, 0.9f));
        Add(HighlightKind.ObjectiveArea, HexRing(0.98f, 0.88f), new Color(1f, 0.82f, 0.2f, 0.55f));
    }

    public void SetHighlight(HighlightKind kind, IReadOnlyCollection<HexCoord> hexes)
    {
        // For zone kinds the hexes are split: building hexes go to the ring layer and the rest to
        // the fill. Each call replaces both sets.
        if (_buildingRings.TryGetValue(kind, out var ring))
        {
            Fill(ring.Multimesh, kind, hexes.Where(_buildingHexes.Contains).ToList());
            Fill(_highlights[kind].Multimesh, kind, hexes.Where(h => !_buildingHexes.Contains(h)).ToList());
        }
        else Fill(_highlights[kind].Multimesh, kind, hexes);
    }

    void Fill(MultiMesh multi, HighlightKind kind, IReadOnlyCollection<HexCoord> hexes)
    {
        // The count is reset before writing, so the layer holds exactly the given hexes.
        multi.InstanceCount = hexes.Count;
        int i = 0;
        foreach (var hex in hexes)
        {
            var at = HexLayout.Top(_map, hex);
            var tile = _map[hex];
            if (tile.Terrain == TerrainType.Bridge) at.Y = BridgeDeckLevel(hex) ?? BridgeMinLevel; // the deck's actual height
            // Heights keep layers apart. Target and Work sit 0.12 up, the Route 0.065 and other
            // fills 0.05, with 0.03 more on building hexes. Example: Reach on a building hex sits
            // at its top plus 0.08.
            at.Y += kind is HighlightKind.Target or HighlightKind.Work
                ? 0.12f // above the fills
                : kind == HighlightKind.Route ? 0.065f : 0.05f;
            if (_buildingHexes.Contains(hex)) at.Y += 0.03f; // clear of the roof
            multi.SetInstanceTransform(i++, new Transform3D(Basis.Identity, at));
        }
    }

    /// <summary>
    /// Counts both the fill and the building ring of a kind.
    /// </summary>
    public int HighlightCount(HighlightKind kind) =>
        _highlights[kind].Multimesh.InstanceCount + BuildingRingCount(kind);

    public int BuildingRingCount(HighlightKind kind) => _buildingRings.TryGetValue(kind, out var ring)
        ? ring.Multimesh.InstanceCount : 0;

    public void ClearHighlights()
    {
        // The objective marks are level data, not highlights - they stay.
        foreach (var kind in _highlights.Keys.Where(k => k is not HighlightKind.Objective and not HighlightKind.ObjectiveArea))
            SetHighlight(kind, []);
    }

    /// The hex under a point of the view: the topmost thing the ray reaches.
    /// Deck levels are tried as flat planes, tallest first.
    public HexCoord? Pick(Vector3 origin, Vector3 direction)
    {
        // A flat ray never crosses a horizontal plane.
        if (Mathf.Abs(direction.Y) < 0.0001f) return null;
        // The planes are -0.45, 0, 0.45, 0.9 and 1.35, then -0.14, then every recorded deck level.
        // Only hexes whose top height or deck equals one of these can ever be picked.
        float[] levels = [.. Enumerable.Range(-1, 5).Select(e => e * HexLayout.ElevationStep), HexLayout.WaterLevel, .. _bridgeLevels.Values];
        // Tallest first, so the first match is the topmost surface the ray reaches.
        foreach (var level in levels.Distinct().OrderByDescending(l => l))
        {
            float distance = (level - origin.Y) / direction.Y;
            // Planes behind the ray's origin are skipped.
            if (distance <= 0) continue;
            var point = origin + direction * distance;
            var hex = HexLayout.FromWorld(point.X, point.Z);
            if (!_map.Contains(hex)) continue;
            // The hex under the crossing must actually lie at this height; otherwise the ray
            // passes above it, and a lower plane is tried further along the ray.
            if (Mathf.IsEqualApprox(HexLayout.TopHeight(_map[hex]), level) ||
                (_bridgeLevels.TryGetValue(hex, out float bridge) && Mathf.IsEqualApprox(bridge, level)))
                return hex;
        }
        // Null when the ray leaves the board or hits no plane at a matching hex.
        return null;
    }
}
