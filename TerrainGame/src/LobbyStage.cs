/*
 * Builds a slowly turning 3D miniature of a map inside its own sub-viewport and world. ShowMap
 * must run first: it rebuilds the board, buildings and units from a fresh GameEngine, and sets the
 * centre and distance that PlaceCamera uses. Each frame, _Process advances the yaw and moves the
 * camera. Under simple graphics it instead drops the viewport to a single update, so the last
 * frame stays on screen.
 */
using System.Linq;
using Terrain.Core;
using Godot;

namespace Terrain.Game;

/// <summary>
/// A miniature of the selected map, slowly turning, shown on the lobby.
///
/// It is its own SubViewport with its own World3D, so the miniature does not
/// share lights or environment with the menu that drapes over it - the lobby
/// keeps one atmosphere around all of its screens.
///
/// When Simple Graphics is on it stops drawing: the frame it already has stays
/// on screen and costs nothing to keep up.
/// </summary>
public partial class LobbyStage : SubViewportContainer
{
	private readonly Main _main;

	private SubViewport _viewport;
	private Node3D _scene;
	private Camera3D _camera;
	private string _mapId = null;
	private Vector3 _center;
	private float _distance = 30f;
	private float _yaw;
	private const float TurnSpeed = 2.4f;

	public LobbyStage(Main main) { _main = main; }

	/// <summary>The map whose miniature is shown, for the tests.</summary>
	public string MapIdForTest => _mapId;

	public override void _Ready()
	{
		// The miniature is for looking at; it gets no clicks of its own.
		MouseFilter = MouseFilterEnum.Ignore;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Stretch = true;
		// Renders the viewport at half the container's size.
		StretchShrink = 2;

		// Its own world: no shared lights, no shared environment.
		_viewport = new SubViewport { OwnWorld3D = true, Msaa3D = Viewport.Msaa.Msaa2X, HandleInputLocally = false };
		AddChild(_viewport);
		Scenery.Add(_viewport);

		_camera = new Camera3D { Fov = 40f, Far = 400f };
		_viewport.AddChild(_camera);
	}

	/// <summary>Shows a miniature of this map, from a fresh board and a fresh set of units.</summary>
	public void ShowMap(GameMap map)
	{
		// _mapId starts null, so the first map is always built, while choosing the same map again
		// keeps the existing miniature.
		if (map.Id == _mapId) return;
		_mapId = map.Id;

		// Deferred so that, under simple graphics, the freshly built scene gets one drawn frame
		// instead of keeping the previous map's image.
		if (GameScreen.SimpleGraphics) CallDeferred(MethodName.ApplyGraphics);

		_scene?.QueueFree();
		_scene = new Node3D();
		_viewport.AddChild(_scene);

		var board = new BoardView();
		_scene.AddChild(board);
		board.Build(map);

		// No game has been set up yet, so the map's default players are used;
		// buildings without an owner show the unclaimed colour.
		var slots = map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList();
		var engine = new GameEngine(map, slots, _main.UnitTypes);
		foreach (var building in engine.Buildings)
			board.UpdateBuilding(building, building.Owner is { } owner ? engine.Players[owner].Color : BuildingModels.NeutralColor);

		// The centre is the middle of the bounding box of all hex centres, at height zero.
		var centres = map.AllHexes().Select(HexLayout.Center).ToList();
		var lo = new Vector3(centres.Min(c => c.X), 0, centres.Min(c => c.Z));
		var hi = new Vector3(centres.Max(c => c.X), 0, centres.Max(c => c.Z));
		_center = (lo + hi) / 2f;

		// Units that start on a building are not given a node.
		foreach (var unit in engine.Units.Where(u => engine.BuildingAt(u.Position) is null))
		{
			var node = new UnitNode();
			_scene.AddChild(node);
			node.Setup(unit, engine.Players[unit.Owner].Color);
			var top = HexLayout.Top(map, unit.Position);
			// Units on sea sit at a fixed height of 0.16, whatever top the hex reports.
			if (map[unit.Position].Terrain == TerrainType.Sea) top.Y = 0.16f;
			node.Position = top + new Vector3(0, node.Altitude, 0);
			node.Face(_center - node.Position);
		}

		// The distance grows with the larger side of the map. For example, a 20 by 12 footprint
		// gives 20 × 1.25 + 6 = 31.
		_distance = Mathf.Max(hi.X - lo.X, hi.Z - lo.Z) * 1.25f + 6f;
		PlaceCamera();
	}

	public override void _Process(double delta)
	{
		// Nothing is drawn or turned until ShowMap has built a scene.
		if (_scene is null) return;
		if (GameScreen.SimpleGraphics)
		{
			// Only a switch away from Always asks for one more frame, so the view settles on a
			// single final image and is not redrawn again.
			if (_viewport.RenderTargetUpdateMode is SubViewport.UpdateMode.Always)
				_viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
			return;
		}
		_viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;

		// _yaw is in degrees, so at 2.4 degrees per second a full turn takes 150 seconds.
		_yaw += TurnSpeed * (float)delta;
		PlaceCamera();
	}

	/// <summary>True when nothing is being drawn - the frame it has stays on screen.</summary>
	public bool IsStill => _viewport.RenderTargetUpdateMode is not SubViewport.UpdateMode.Always;

	public void ApplyGraphics()
	{
		Scenery.ApplyGraphics(_viewport);
		if (GameScreen.SimpleGraphics) _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
	}

	private void PlaceCamera()
	{
		// The camera circles the centre of the map, looking down at it.
		var yaw = Mathf.DegToRad(_yaw);
		// The camera sits 38 degrees above the horizontal. Cos and sin split _distance so that the
		// camera stays exactly _distance from the centre.
		var flat = Mathf.Cos(Mathf.DegToRad(38f)) * _distance;
		var offset = new Vector3(Mathf.Sin(yaw) * flat, Mathf.Sin(Mathf.DegToRad(38f)) * _distance, Mathf.Cos(yaw) * flat);
		_camera.Position = _center + offset;
		_camera.LookAt(_center, Vector3.Up);
	}
}
