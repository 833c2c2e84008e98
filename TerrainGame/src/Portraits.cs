/*
 * Renders each picture by building a scene on one hidden stage, aiming a single camera and
 * capturing one frame, then caches the result under a string key for the public getters.
 * PrepareAsync walks every picture a game may need and awaits each render in turn. This ordering
 * matters because every render shares the stage, camera and capture step, so renders must never
 * overlap. _Ready must have run first, since it creates the viewport, stage, camera and lights
 * that every render relies on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

/// <summary>
/// Renders pictures of units, buildings, terrain tiles and the mine from
/// their 3-D models. Each picture is taken at a three-quarter angle in one
/// off-screen SubViewport and cached.
///
/// The SubViewport's stage is cleared after every render: the scene is added,
/// the frame is captured, the scene is freed.
/// </summary>
public partial class Portraits : Node
{
    /// <summary>
    /// Used as both width and height, so every picture is a 320 by 320 square.
    /// </summary>
    private const int Size = 320;

    /// <summary>
    /// Keys take the forms "mine", "unit:{Id}:{color}", "building:{type}:{domain}:{color}" and
    /// "terrain:{terrain}:{elevation}" or "terrain:{terrain}:broken". The renderers and getters
    /// must build keys the same way.
    /// </summary>
    private readonly Dictionary<string, ImageTexture> _cache = new();

    private SubViewport _viewport;
    private Node3D _stage;
    private Camera3D _camera;

    public override void _Ready()
    {
        // The disabled update mode keeps the viewport idle until CaptureAsync asks for a single
        // frame. Its own world keeps the stage apart from the game's scene.
        _viewport = new SubViewport { Size = new Vector2I(Size, Size), OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled, Msaa3D = Viewport.Msaa.Msaa4X };
        AddChild(_viewport);
        _stage = new Node3D();
        // Only the stage's children are cleared after a capture. The camera, environment and sun
        // are children of the viewport instead, so they survive every render.
        _viewport.AddChild(_stage);
        _camera = new Camera3D { Current = true, Fov = 30 };
        _viewport.AddChild(_camera);
        _viewport.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color("#2b3640"),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color("#b9c8d8"),
                AmbientLightEnergy = 0.45f,
                TonemapMode = Godot.Environment.ToneMapper.Filmic,
            },
        });
        var sun = new DirectionalLight3D { LightEnergy = 1.2f, ShadowEnabled = true, LightColor = new Color("#fff2dc") };
        sun.RotationDegrees = new Vector3(-52, -38, 0);
        _viewport.AddChild(sun);
    }

    /// <summary>
    /// Renders up front what a game may ask for: the mine, the broken bridge,
    /// every terrain at ground level and the given terrains at their levels,
    /// and per player colour (plus the neutral one) the units and buildings.
    /// Units are not rendered in the neutral colour.
    /// </summary>
    public async Task PrepareAsync(IEnumerable<UnitType> types, IEnumerable<string> colors, IEnumerable<(TerrainType Terrain, Elevation Elevation)> tiles = null)
    {
        await RenderMineAsync();
        await RenderTerrainAsync(TerrainType.Bridge, Elevation.Flat, broken: true);
        foreach (var terrain in System.Enum.GetValues<TerrainType>())
            await RenderTerrainAsync(terrain, Elevation.Flat);
        // Every terrain the game uses, at the levels it uses.
        foreach (var (terrain, elevation) in (tiles ?? System.Array.Empty<(TerrainType, Elevation)>()).Distinct())
            await RenderTerrainAsync(terrain, elevation);

        // The neutral colour is appended and then Distinct runs, so it is rendered once even when
        // the caller also passes it in.
        var hues = colors.Append(BuildingModels.NeutralColor).Distinct().ToList();
        foreach (var color in hues)
        {
            // The types sequence is enumerated again for every colour.
            foreach (var type in types)
                if (color != BuildingModels.NeutralColor)
                    await RenderUnitAsync(type, color);
            await RenderBuildingAsync(BuildingType.Headquarters, Domain.Land, color);
            foreach (var domain in System.Enum.GetValues<Domain>())
                await RenderBuildingAsync(BuildingType.Factory, domain, color);
            foreach (var domain in System.Enum.GetValues<Domain>())
                await RenderBuildingAsync(BuildingType.Depot, domain, color);
        }
    }

    /// <summary>
    /// Each getter returns null when the picture was never rendered, for example before
    /// PrepareAsync has finished.
    /// </summary>
    public ImageTexture BrokenBridge => _cache.GetValueOrDefault("terrain:Bridge:broken");
    public ImageTexture Mine => _cache.GetValueOrDefault("mine");

    public ImageTexture Unit(UnitType type, string color) => _cache.GetValueOrDefault($"unit:{type.Id}:{color}");
    /// <summary>
    /// Falls back to the ground-level picture. For example, Terrain(t, Mountain) with no Mountain render
    /// returns the "terrain:t:Flat" entry.
    /// </summary>
    public ImageTexture Terrain(TerrainType terrain, Elevation elevation = Elevation.Flat) =>
        _cache.GetValueOrDefault($"terrain:{terrain}:{elevation}") ?? _cache.GetValueOrDefault($"terrain:{terrain}:{Elevation.Flat}");
    public ImageTexture Building(BuildingType type, Domain domain, string color) => _cache.GetValueOrDefault($"building:{type}:{domain}:{color}");

    /// <summary>
    /// The mine model on a hex of green ground.
    /// </summary>
    private async Task RenderMineAsync()
    {
        // The cache check comes before anything is added, so a skipped render leaves the stage
        // empty.
        if (_cache.ContainsKey("mine")) return;
        // A six-sided disc of radius 1.3 and height 0.1, centred at -0.06, puts its top at -0.01,
        // just under the model's base.
        _stage.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 1.3f, BottomRadius = 1.3f, Height = .1f, RadialSegments = 6 },
            Position = new Vector3(0, -.06f, 0),
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color("#5f7a3e"), Roughness = 1 },
        });
        _stage.AddChild(new MeshInstance3D { Mesh = MineModel.Mesh, MaterialOverride = ModelBuilder.Painted, Scale = Vector3.One * 2.6f, Rotation = new Vector3(0, Mathf.DegToRad(-30), 0) });
        // The camera sits 2.6 up and 3.2 back and looks at a point 0.15 above the origin.
        Aim(new Vector3(0, 2.6f, 3.2f), new Vector3(0, .15f, 0));
        await CaptureAsync("mine");
    }

    private async Task RenderUnitAsync(UnitType type, string color)
    {
        string key = $"unit:{type.Id}:{color}";
        if (_cache.ContainsKey(key)) return;
        var model = UnitModels.For(type, color);
        var unit = new Node3D { Rotation = new Vector3(0, Mathf.DegToRad(-145), 0) };
        unit.AddChild(new MeshInstance3D { Mesh = model.Body, MaterialOverride = ModelBuilder.Painted });
        // Rotor meshes are added only for models that have one.
        if (model.Rotor is not null)
            unit.AddChild(new MeshInstance3D { Mesh = model.Rotor, MaterialOverride = ModelBuilder.Painted, Position = model.RotorPosition });
        // Air units get no ground disc. Water units get a disc in the water colour instead of the
        // ground colour.
        if (type.Domain != Domain.Air)
            _stage.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 1.3f, BottomRadius = 1.3f, Height = .1f, RadialSegments = 6 },
                Position = new Vector3(0, -.06f, 0),
                MaterialOverride = new StandardMaterial3D { AlbedoColor = type.Domain == Domain.Water ? new Color("#1e5f8f") : new Color("#5f7a3e"), Roughness = 1 },
            });
        _stage.AddChild(unit);
        // Ground and water units are viewed from (0, 1.92, 3.1) toward (0, 0.32, 0). Air units are
        // viewed from (0, 1.7, 3.1) toward (0, 0.1, 0).
        float height = type.Domain == Domain.Air ? .1f : .32f;
        Aim(new Vector3(0, height + 1.6f, 3.1f), new Vector3(0, height, 0));
        await CaptureAsync(key);
    }

    private async Task RenderBuildingAsync(BuildingType type, Domain domain, string color)
    {
        string key = $"building:{type}:{domain}:{color}";
        if (_cache.ContainsKey(key)) return;
        // Buildings are always rendered complete and turned by the same -145 degrees as units.
        _stage.AddChild(new MeshInstance3D { Mesh = BuildingModels.For(type, domain, color, flag: true), MaterialOverride = ModelBuilder.Painted, Rotation = new Vector3(0, Mathf.DegToRad(-145), 0) });
        Aim(new Vector3(0, 2.4f, 3.7f), new Vector3(0, .55f, 0));
        await CaptureAsync(key);
    }

    /// <summary>
    /// A tile rendered through a small board of its own, so it looks as it
    /// does on a map. A raised tile stands on plain at ground level, or on
    /// its own terrain where that is not water or a bridge; a high tile is
    /// ringed by mid-level neighbours.
    /// </summary>
    private async Task RenderTerrainAsync(TerrainType terrain, Elevation elevation, bool broken = false)
    {
        // The broken key carries no elevation. PrepareAsync asks for the broken bridge only at
        // Elevation.Flat.
        string key = broken ? $"terrain:{terrain}:broken" : $"terrain:{terrain}:{elevation}";
        if (_cache.ContainsKey(key)) return;
        // Five by five, the centre tile at two-two.
        var tiles = new Tile[25];
        System.Array.Fill(tiles, new Tile(terrain == TerrainType.Bridge ? TerrainType.Road : terrain, Elevation.Flat));
        if (terrain == TerrainType.Bridge)
        {
            // A road running down the middle column, crossing water along
            // the middle row on the bridge.
            System.Array.Fill(tiles, new Tile(TerrainType.Meadow, Elevation.Flat));
            // The board is row-major, five to a row, so r * 5 + 2 is column 2 of row r and 10 + c
            // is row 2.
            for (int r = 0; r < 5; r++) tiles[r * 5 + 2] = new Tile(TerrainType.Road, Elevation.Flat);
            for (int c = 0; c < 5; c++) tiles[10 + c] = new Tile(c == 2 ? TerrainType.Bridge : TerrainType.Sea, Elevation.Flat);
        }
        else if (terrain is TerrainType.Sea or TerrainType.DeepSea)
        {
            // The water runs across the middle row, with plain around it.
            System.Array.Fill(tiles, new Tile(TerrainType.Meadow, Elevation.Flat));
            for (int c = 0; c < 5; c++) tiles[10 + c] = new Tile(terrain, Elevation.Flat);
        }
        var hex = HexCoord.FromOffset(2, 2);
        // A raised tile discards the bridge or water layout above and refills the whole board. For
        // example, Sea at Hill becomes a plain board with a Sea Hill tile in the centre.
        if (elevation != Elevation.Flat)
        {
            var over = terrain is TerrainType.Sea or TerrainType.DeepSea or TerrainType.Bridge ? TerrainType.Meadow : terrain;
            System.Array.Fill(tiles, new Tile(over, Elevation.Flat));
            // This throwaway map exists only to ask for the centre's neighbours. The map that is
            // actually drawn is built afterwards, once the array holds every edit.
            var empty = new GameMap("portrait", "", 5, 5, tiles,
                System.Array.Empty<MapPlayerSlot>(), System.Array.Empty<MapBuilding>(), System.Array.Empty<MapUnit>());
            if (elevation == Elevation.Mountain)
                foreach (var n in empty.NeighborsOf(hex))
                    tiles[n.Row * 5 + n.Col] = new Tile(over, Elevation.Hill);
            // A raised bridge is drawn as raised plain.
            tiles[hex.Row * 5 + hex.Col] = new Tile(terrain == TerrainType.Bridge ? TerrainType.Meadow : terrain, elevation);
        }
        var map = new GameMap("portrait", "", 5, 5, tiles,
            System.Array.Empty<MapPlayerSlot>(), System.Array.Empty<MapBuilding>(), System.Array.Empty<MapUnit>());
        var view = new BoardView();
        _stage.AddChild(view);
        view.Build(map);
        // The centre hex is the bridge tile set in row 2, column 2, so the broken state lands on
        // it.
        if (broken) view.SetBridgeDestroyed(hex, destroyed: true);
        var center = HexLayout.Center(hex);
        float high = elevation == Elevation.Flat ? 0f : 1.4f;
        // At ground level the camera sits at centre + (0.1, 6.2, 5.6). A raised tile moves it to
        // centre + (0.1, 7.6, 6.44), since high is 1.4 and 5.6 + 1.4 × 0.6 = 6.44. The aim point
        // rises with the elevation's numeric value.
        Aim(center + new Vector3(.1f, 6.2f + high, 5.6f + high * .6f), center + new Vector3(0, (int)elevation * HexLayout.ElevationStep * .5f, 0));
        await CaptureAsync(key);
    }

    /// <summary>
    /// Only moves and turns the shared camera. Its field of view stays fixed at 30.
    /// </summary>
    private void Aim(Vector3 from, Vector3 target)
    {
        _camera.Position = from;
        _camera.LookAt(target, Vector3.Up);
    }

    private async Task CaptureAsync(string key)
    {
        // Once makes the viewport draw a single frame, after which it returns to idle on its own.
        _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // One more frame after the draw before the picture is read back.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // GetImage reads the frame back from the render target, and ImageTexture.CreateFromImage
        // turns it into a texture for the cache. A later capture under the same key replaces the
        // earlier entry.
        var image = _viewport.GetTexture().GetImage();
        _cache[key] = ImageTexture.CreateFromImage(image);
        foreach (var child in _stage.GetChildren())
        {
            // Removing each child first takes it off the stage straight away. QueueFree alone
            // would leave it in place until the end of the frame, where it could show up in the
            // next render.
            _stage.RemoveChild(child);
            child.QueueFree();
        }
    }
}
