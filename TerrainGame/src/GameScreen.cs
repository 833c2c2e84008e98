/*
 * Runs the in-game screen: Setup stores the map, player configs, language-model players and an
 * optional snapshot, and _Ready then builds or restores the GameEngine, the 3D board, the unit
 * nodes and the HUD before starting the game loop. Unit nodes are kept in _unitNodes by unit id
 * and are placed and greyed again by LayoutUnits whenever the engine state changes. While a human
 * plans with an engineer, RefreshWrenches keeps sprite markers in step with what the engine
 * reports that unit can do. SaveIfUnfinished writes unfinished games to the database, and a
 * language-model failure saves the game, shows a notice and returns to the lobby.
 */
namespace Terrain.Game;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Core;
using Core.Ai;
using Data;

public partial class GameScreen : Node
{
    private Main _main = null!;
    private GameMap _map = null!;
    private BoardView _board = null!;
    private CameraRig _camera = null!;
    private UnitState? _selected;
    private Reachability? _reach;
    private UnitState? _focusedTarget;
    private HexCoord? _hover;
    private int _clearToken;

    private bool _started;

    private CanvasLayer _hud = null!;
    private Label _helpLabel = null!;
    private Label _tokenLabel = null!;
    private TextureRect _helpIcon = null!;
    private UnitNode? _previewedNode;
    private Button _endTurnButton = null!;
    private PanelContainer _side = null!;
    private Button _sideTab = null!;
    private TabBar _tabs = null!;
    private ScrollContainer _sideScroll = null!;
    private PanelTab _tab;
    private VBoxContainer _slotDetail = null!;
    private PanelContainer _reasoningWaiting = null!;
    private Button _reasoningCopy = null!;
    private bool _reasoningDirty;
    private PanelContainer _reasoningPanel = null!;
    private Label _reasoningTitle = null!;
    private RichTextLabel _reasoningText = null!;
    private TaskCompletionSource? _reasoningRead;
    private TextureRect _portrait = null!;
    private Label _panelTitle = null!;
    private VBoxContainer _details = null!;
    private GridContainer _slots = null!;
    private VBoxContainer _actions = null!;
    private VBoxContainer _photoBox = null!;
    private VBoxContainer _scanBox = null!;
    private Label _previewLabel = null!;
    private bool _hasItem;
    private bool _hasTerrain;
    private bool _itemIsBuilding;
    private VBoxContainer _mapPage = null!;
    private Label _mapTitle = null!;
    private VBoxContainer _mapInfo = null!;
    private VBoxContainer _statsPage = null!;
    private VBoxContainer _itemPage = null!;
    private VBoxContainer _terrainPage = null!;
    private Label _terrainTitle = null!;
    private TextureRect _terrainPortrait = null!;
    private VBoxContainer _terrainBox = null!;
    private VBoxContainer _objectiveBox = null!;
    private PanelContainer _buildDialog = null!;
    private VBoxContainer _buildList = null!;
    private PanelContainer _endPanel = null!;
    private Label _endTitle = null!;
    private Label _endDetail = null!;
    private GridContainer _endStats = null!;
    private Godot.PanelContainer _topBar = null!;
    private Label _roundLabel = null!;
    private Label _phaseLabel = null!;
    private const float CellFrame = 23f;
    private Label _toast = null!;
    private Control _loadingCover = null!;
    private const float RoundCellWidth = 100;
    private HBoxContainer _footer = null!;
    private Control _cameraHelp = null!;
    private Control _footerSettings = null!;
    private const float HelpIconRoom = 32f;
    private Godot.Control _hudRoot = null!;
    /// <summary>
    /// Set by Setup and read once in _Ready; when present, the engine is restored from it instead
    /// of starting a new game.
    /// </summary>
    private GameSnapshot? _snapshot;
    private const float SidePanelWidth = 372;
    private const int PlayersBesideSidePanel = 4;
    private const float TopBarBottom = 84;
    private const float BottomBarHeight = 86;
    private float _wrenchSpin;
    private int? _lastHuman;
    private int? _reasoningShown;

    private Button _sideHandle = null!;
    private Label _objectiveCount = null!;
    private const float SlotHeight = 72f;
    private const float PortraitHeight = 230f;
    private const int HeadlineCount = 5;
    private int _headline;
    private HexCoord? _pendingClick;
    private bool _pendingBackground;
    private int? _inspectedUnit;
    private bool _inspectedFromSlot;
    private HexCoord? _inspectedHex;
    private const float ModelPickRadius = 20f;
    private ulong _gameStartedUsec;
    private int? _turnPlayer;
    private ulong _turnStartedUsec;
    private ulong _turnAsideUsec;
    private StyleBoxFlat _reasoningGlass = null!;
    private double _earlierGameSeconds;
    private bool _aiActing;
    private const float EndPanelWidth = 770f;
    private const float EndLabelWidth = 200f;
    private const float EndMargin = 80f;
    private const float EndOverhead = 230f;
    private ScrollContainer _endScroll = null!;
    private GameEngine? _shared;
    /// <summary>
    /// During planned rounds this is the state at the start of the current part, and
    /// SaveIfUnfinished stores it in place of the live engine state.
    /// </summary>
    private GameSnapshot? _partStart;
    private PlanSession? _plan;
    private PlanningRound? _round;
    private TaskCompletionSource? _planDone;
    private Button _resetPlanButton = null!;
    private bool _executing;
    private List<SavedPlan>? _restoredPlans;
    private int _statusPlayer;
    private int _part;
    private (int Player, LlmFailure Failure)? _llmStop;
    private bool _confirming;
    private PanelContainer? _failurePanel;
    private const double PlanNoticeSeconds = 3d;

    public GameEngine Engine { get; private set; } = null!;
    public Core.UnitState? SelectedUnit => _selected;
    public Core.Reachability? CurrentReach => _reach;
    public System.Collections.Generic.IReadOnlySet<HexCoord> TargetHexes => _targetHexes;
    public System.Collections.Generic.IReadOnlySet<HexCoord> RepairHexes => _repairHexes;
    public Button EndTurnButton => _endTurnButton;
    public PanelContainer ReasoningPanel => _reasoningPanel;
    public string ReasoningContent => _reasoningText.GetParsedText();
    public bool ReasoningSignVisible => _reasoningWaiting.Visible;
    public string HexSymbol(HexCoord hex) => _hexSymbols.TryGetValue(hex, out var s) ? s.Icon : "";
    public int HexSymbolCount => _hexSymbols.Count;
    public VBoxContainer ActionsBox => _actions;
    public VBoxContainer ScanBox => _scanBox;
    public VBoxContainer BuildList => _buildList;
    public bool BuildDialogVisible => _buildDialog.Visible;
    public PanelContainer EndPanel => _endPanel;
    public CameraRig Rig => _camera;
    public GridContainer SlotGrid => _slots;
    /// <summary>
    /// False once the node has been freed or has left the tree, so code that resumes after an await
    /// can check it before touching the scene.
    /// </summary>
    private bool Alive => GodotObject.IsInstanceValid(this) && IsInsideTree();
    public HBoxContainer SpeedSlider { get; private set; } = null!;

    /// <summary>
    /// Lets a task run without being awaited. An ObjectDisposedException is ignored and any other
    /// exception goes to the Godot error log, so a failure never escapes an async void method.
    /// </summary>
    private static async void Fire(Task task)
    {
        try { await task; }
        catch (ObjectDisposedException) { }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }

    /// <summary>
    /// Must run before the node enters the tree, because _Ready reads _snapshot, _configs and
    /// _main. With no slots given, the stored slot settings come from each config's name, colour
    /// and controller. With no game id, a new Guid in "N" form, 32 hex digits without hyphens, is
    /// used.
    /// </summary>
    public void Setup(Main main, GameMap map, System.Collections.Generic.IReadOnlyList<PlayerConfig> configs, System.Collections.Generic.IReadOnlyDictionary<int, LlmPlayer> llm, IReadOnlyList<StoredPlayerConfig>? slots = null, string? gameId = null, GameSnapshot? snapshot = null)
    {
        _main = main;
        _map = map;
        _configs = configs;
        _llmPlayers = llm;
        _slotSettings = slots ?? configs.Select(c => new StoredPlayerConfig(c.Name, c.Color, c.Controller)).ToList();
        GameId = gameId ?? Guid.NewGuid().ToString("N");
        _snapshot = snapshot;
    }

    public Button LobbyButton { get; private set; } = null!;

    /// <summary>Saves the game as it stands unless it has ended. During planned
    /// rounds the state from the start of the part is stored, together with the
    /// pending plans.</summary>
    /// <param name="interruption">Why the game stops here, for an unhappy ending.</param>
    public void SaveIfUnfinished(string? interruption = null)
    {
        // Nothing is saved before the engine exists or once a player has won.
        if (Engine == null || Engine.Winner.HasValue) return;
        // Only language-model players add an entry, keyed by player index and holding the Strategy
        // text of their LlmAi.
        var notebooks = _ais.Where(a => a.Value is LlmAi).ToDictionary(a => a.Key, a => ((LlmAi)a.Value).Strategy);
        // The with expression copies _partStart, so the PendingPlans set on the next line never
        // changes the stored part-start snapshot.
        var current = PlannedRounds && _partStart != null ? _partStart with { } : Engine.CreateSnapshot();
        if (PlannedRounds && _partStart != null) current = current with { PendingPlans = CollectPendingPlans() };
        // Notebooks stay null rather than an empty dictionary when no language-model player takes
        // part.
        var saved = current with { Notebooks = notebooks.Count > 0 ? notebooks : null, Statistics = CurrentStatistics() };
        _main.Database.SaveGame(new SavedGame(GameId, _map.Id, Engine.Round,
            DateTime.UtcNow, saved.ToJson(), _slotSettings.ToList(), interruption));
    }

    public IReadOnlyDictionary<int, string> LlmFailures => _llmFailures;
    public PanelContainer FailurePanel { get; private set; } = null!;
    public Button FailureLobbyButton { get; private set; } = null!;

    private async Task StopForLlmFailureAsync(int player, LlmFailure failure)
    {
        // A player without an LlmPlayer entry gets an empty provider name for the error text.
        var provider = _llmPlayers.TryGetValue(player, out var llm) ? llm.Settings.Provider : "";
        var reason = LlmConfigDialog.ErrorText(failure.Error, provider);
        // The attempt count is added only after retries, so a single failed call shows just the
        // error.
        if (failure.Attempts > 1) reason += " " + Localization.T("llm.failure.tries", failure.Attempts);
        var controller = ControllerLabel(player) ?? Engine.Players[player].Name;
        _llmFailures[player] = controller + ": " + reason;
        GD.PrintErr($"[LLM {Engine.Players[player].Name}] stopped: {failure.Kind}, {failure.Attempts} tries, {failure.Error.Message}");
        // The game is saved before any UI changes, with an interruption text naming the player and
        // controller, so the failure survives even if the screen closes early.
        SaveIfUnfinished($"{Engine.Players[player].Name} ({controller}): {reason}");
        _main.Audio.Play("turn");
        ShowNothing();
        ShowTab(PanelTab.Map);
        Toast(controller + ": " + reason);

        // The offsets give a 570 by 300 panel anchored at the screen centre. Its horizontal centre
        // is (-380 + 190) / 2 = -95, which puts it 95 pixels left of the middle.
        FailurePanel = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -380, OffsetRight = 190, OffsetTop = -150, OffsetBottom = 150
        };
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 12);
        FailurePanel.AddChild(box);
        var title = new Label { Text = Localization.T("llm.failure.title") };
        title.AddThemeFontSizeOverride("font_size", 28);
        title.AddThemeColorOverride("font_color", new Color("#ff8a70"));
        box.AddChild(title);
        box.AddChild(new Label { Text = Engine.Players[player].Name + " – " + controller, AutowrapMode = TextServer.AutowrapMode.WordSmart });
        var detail = new Label { Text = reason, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        detail.AddThemeColorOverride("font_color", new Color("#ffb3a3"));
        box.AddChild(detail);
        box.AddChild(new Label { Text = Localization.T("llm.failure.saved"), AutowrapMode = TextServer.AutowrapMode.WordSmart });
        FailureLobbyButton = new Button { Text = Localization.T("llm.failure.to_lobby"), SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd };
        // The player can leave at once; otherwise the timer below does it.
        FailureLobbyButton.Pressed += () => _main.ShowLobby();
        box.AddChild(FailureLobbyButton);
        _hudRoot.AddChild(FailurePanel);
        _helpLabel.Text = Localization.T("llm.failure.title");
        SetStatusIcon("status_alert", "#ff8a70");
        // After the notice time the screen returns to the lobby by itself. Alive guards the case
        // where the button was already pressed and this screen has left the tree.
        await ToSignal(GetTree().CreateTimer(FailureNoticeSeconds), SceneTreeTimer.SignalName.Timeout);
        if (Alive) _main.ShowLobby();
    }

    /// <summary>Label of the LLM controlling the player, the computer player's
    /// label otherwise, or null for a human.</summary>
    public string? ControllerLabel(int player) => Engine.Players[player].Controller switch
    {
        ControllerType.Human => null,
        ControllerType.LlmAi when _llmPlayers.TryGetValue(player, out var l) => l.Label,
        _ => Localization.T("controller.SimpleAi"),
    };

    public override void _Ready()
    {
        // The engine must exist before BuildScene and BuildHud, since both read its players, units
        // and buildings.
        Engine = _snapshot != null
            ? GameEngine.Restore(_map, _configs, _main.UnitTypes, _snapshot)
            : new GameEngine(_map, _configs, _main.UnitTypes);
        // Null in a game without human players.
        _lastHuman = Engine.Players.FirstOrDefault(p => p.Controller == ControllerType.Human)?.Index;
        BuildScene();
        BuildHud();
        // Started without awaiting so _Ready returns at once; errors are logged by Fire.
        Fire(InitializeMatchAsync());
    }

    /// <summary>
    /// Cancels _exit and stops the looping sound when the screen leaves the tree.
    /// </summary>
    public override void _ExitTree() { _exit.Cancel(); _main.Audio.StopLoop(); }

    public IEnumerable<LlmAi> LlmPlayers => _ais.Values.OfType<LlmAi>();
    public bool WithoutHumans => _configs.All(c => c.Controller != ControllerType.Human);

    /// <summary>Screen area beside the side panel, for framing the whole board.</summary>
    private Rect2 FreeScreenArea()
    {
        // Example for a 1920 by 1080 viewport: width max(1920 - 372, 960) = 1548 and height
        // max(1080 - 84 - 86, 540) = 910, from y = 84. On small screens each side falls back to at
        // least half the viewport.
        var size = GetViewport().GetVisibleRect().Size;
        return new Rect2(0, TopBarBottom, Mathf.Max(size.X - SidePanelWidth, size.X / 2f),
            Mathf.Max(size.Y - TopBarBottom - BottomBarHeight, size.Y / 2f));
    }

    private void ShowWholeBoard(float seconds) => _camera.Overview(FreeScreenArea(), seconds, 60f);

    public IReadOnlyDictionary<int, IAiPlayer> Ais => _ais;

    private void BuildScene()
    {
        Scenery.Add(this);

        _board = new BoardView();
        AddChild(_board);
        _board.Build(_map);

        // The camera limits are the smallest and largest X and Z over all hex centres, so it can
        // pan across the whole board and no further.
        var centers = _map.AllHexes().Select(HexLayout.Center).ToList();
        _camera = new CameraRig();
        AddChild(_camera);
        _camera.Setup(new Vector2(centers.Min(c => c.X), centers.Min(c => c.Z)),
            new Vector2(centers.Max(c => c.X), centers.Max(c => c.Z)));
        foreach (var building in Engine.Buildings) _board.UpdateBuilding(building, BuildingColor(building), true);
        // Cargo units get a node but start hidden, because they ride inside their carrier.
        foreach (var unit in Engine.AllUnits()) AddUnitNode(unit).Visible = !unit.IsCargo;
        foreach (var hex in Engine.DestroyedBridges) _board.SetBridgeDestroyed(hex, true);

        // Applies placement, health, greying and fog-of-war visibility to the units on the board
        // after all nodes exist.
        LayoutUnits();
    }

    private string BuildingColor(BuildingState building)
        => building.Owner is { } o ? Engine.Players[o].Color : BuildingModels.NeutralColor;

    private Vector3 BoardCenter()
        => HexLayout.Center(HexCoord.FromOffset(_map.Width / 2, _map.Height / 2));

    private UnitNode AddUnitNode(UnitState unit)
    {
        // Adding a unit that already has a node frees the old one, so each id maps to exactly one
        // node.
        if (_unitNodes.Remove(unit.Id, out var old)) old.QueueFree();
        var node = new UnitNode();
        AddChild(node);
        node.Setup(unit, Engine.Players[unit.Owner].Color);
        node.SetMeta("signature", $"{unit.Type.Id}/{unit.Owner}");
        _unitNodes[unit.Id] = node;
        // New units face the middle of the board.
        node.Face(BoardCenter() - HexLayout.Center(unit.Position));
        PlaceUnitNode(unit, node);
        // Hidden as cargo, or when a Viewer is set and the engine reports the unit as hidden from
        // that player.
        node.Visible = !unit.IsCargo && !(Viewer is { } v && Engine.IsHidden(unit, v));
        return node;
    }

    private void PlaceUnitNode(UnitState unit, UnitNode node)
    {
        var c = StandingPoint(unit.Position);
        if (Engine.BuildingAt(unit.Position) != null)
        {
            // Inside a building each unit steps on its own point of a small ring, so they
            // never stack on top of each other; the slot is its position in the engine list.
            var slot = System.Array.IndexOf(Engine.SlotLayout(unit.Position), unit);
            // Six points, 60 degrees apart, starting at 0.5 rad: slot 0 sits at 0.5 rad, slot 1 at
            // about 1.55 rad, each 0.68 units from the hex centre, with the model shrunk to 0.42.
            var angle = slot * Mathf.Tau / 6f + 0.5f;
            node.Position = c + new Vector3(Mathf.Cos(angle) * 0.68f, 0.06f, Mathf.Sin(angle) * 0.68f);
            node.Scale = Vector3.One * 0.42f;
        }
        else
        {
            // Outside buildings the unit stands on the hex centre, raised by its own Altitude, at
            // full scale.
            node.Position = c + new Vector3(0, node.Altitude, 0);
            node.Scale = Vector3.One;
        }
    }

    private void LayoutUnits()
    {
        foreach (var unit in Engine.Units)
        {
            if (!_unitNodes.TryGetValue(unit.Id, out var node)) continue;
            // A unit that is being animated keeps the position the animation gives it, and only
            // its greying is updated. While a plan is executing, it is greyed only once it has
            // been shown.
            if (_animatingUnits.ContainsKey(unit.Id)) { node.SetGreyed((!_executing || _shownUnits.Contains(unit.Id)) && IsGreyed(unit)); continue; }
            PlaceUnitNode(unit, node);
            node.SetHealth(unit.Health);
            node.SetGreyed(IsGreyed(unit));
            node.Visible = !(Viewer is { } v && Engine.IsHidden(unit, v));
        }
        // Loaded cargo is hidden unless it is animating, for example while it unloads.
        foreach (var unit in Engine.Units.SelectMany(u => u.Cargo))
            if (_unitNodes.TryGetValue(unit.Id, out var node) && !_animatingUnits.ContainsKey(unit.Id)) node.Visible = false;
        // Markers are refreshed after the nodes move, because wrench positions are taken from node
        // positions.
        RefreshMines();
        RefreshWrenches();
        RefreshHoverRange();
        RefreshObjectives();
    }

    /// <summary>Markers for the selected engineer while a human plans: wrenches over
    /// the units it can repair, and symbols on the hexes where it can repair or blow
    /// up a bridge, lay a mine or defuse one.</summary>
    private void RefreshWrenches()
    {
        var planning = new HashSet<int>();
        var wanted = new Dictionary<HexCoord, string>();
        // Markers appear only for a selected unit during the Action phase of a human player, and
        // not while inspecting.
        if (_selected is { } u && Engine.Phase == GamePhase.Action && Engine.CurrentPlayer.Controller == ControllerType.Human && !Inspecting)
        {
            // Only repair targets whose node is visible get a wrench. Units inside a building are
            // scaled below 0.9, so their wrench floats lower, at 0.55 instead of 0.8.
            foreach (var t in Engine.RepairTargets(u)) if (_unitNodes.TryGetValue(t.Id, out var node) && node.Visible) { planning.Add(t.Id); if (!_engineerWrenches.TryGetValue(t.Id, out var w)) _engineerWrenches[t.Id] = w = NewMarker("#4aa8ff", pixelSize: 0.019f, flat: true); w.Position = node.Position + Vector3.Up * (node.Scale.X < 0.9f ? 0.55f : 0.8f); }
            // A true flag from BridgeTargets shows the wrench icon and false shows the bomb.
            foreach (var (hex, destroy) in Engine.BridgeTargets(u)) wanted[hex] = destroy ? "wrench" : "bomb";
            foreach (var mine in Engine.MineLayingHexes(u)) wanted[mine] = "mine";
            // These run in order and a later one overwrites a hex's icon, so defuse wins over
            // mine, and mine wins over a bridge symbol.
            foreach (var mine in Engine.DefusableMines(u)) wanted[mine.Position] = "defuse";
        }
        DropWrenchesExcept(_engineerWrenches, planning);
        // Iterates over a copy because entries are removed during the loop. A symbol whose hex is
        // no longer wanted, or whose icon changed, is freed so it can be rebuilt below.
        foreach (var (hex, (node, icon)) in _hexSymbols.ToList())
            if (!wanted.TryGetValue(hex, out var want) || want != icon) { node.QueueFree(); _hexSymbols.Remove(hex); }
        foreach (var (hex, icon) in wanted)
            if (!_hexSymbols.ContainsKey(hex))
            {
                var node = icon switch { "wrench" => NewMarker("#4aa8ff", pixelSize: 0.019f, flat: true),
                    "bomb" => NewMarker("#ff4a3a", "bomb", 0.012f, 1f, false),
                    "defuse" => NewMarker("#4aa8ff", "defuse", 0.012f, 1f, false),
                    _ => NewMarker("#ff3b30", "mine_top", 0.0115f, 0.6f, true) };
                // Mine symbols lie just above the ground, wrenches float at 0.6 and the upright
                // bomb and defuse icons at 1.
                node.Position = StandingPoint(hex) + Vector3.Up * (icon == "mine" ? 0.12f : icon == "wrench" ? 0.6f : 1f);
                _hexSymbols[hex] = (node, icon);
            }
    }

    private Sprite3D NewMarker(string color, string icon = "wrench", float pixelSize = 0.012f,
        float alpha = 1f, bool flat = false)
    {
        var node = new Sprite3D { Texture = IconTexture(icon) };
        node.PixelSize = pixelSize;
        // Flat sprites lie on the ground, turned -π/2 about X and using the current spin so a new
        // one matches the existing ones. The others always face the camera.
        node.Billboard = flat ? BaseMaterial3D.BillboardModeEnum.Disabled : BaseMaterial3D.BillboardModeEnum.Enabled;
        node.Rotation = flat ? new Vector3(-Mathf.Pi / 2, _wrenchSpin, 0) : Vector3.Zero;
        // With depth testing off and a raised render priority, markers are drawn over terrain and
        // models instead of being hidden by them.
        node.NoDepthTest = true;
        node.RenderPriority = 5;
        node.Modulate = new Color(color) with { A = alpha };
        node.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
        AddChild(node);
        return node;
    }

    /// <summary>Flat wrenches turn slowly in place.</summary>
    private void SpinWrenches(double delta)
    {
        // Turns at 1.6 rad per second, one full turn in about 3.9 seconds. Wrap keeps the angle
        // within 0 to Tau.
        _wrenchSpin = Mathf.Wrap(_wrenchSpin + (float)delta * 1.6f, 0f, Mathf.Tau);
        var flat = new Vector3(-Mathf.Pi / 2, _wrenchSpin, 0);
        foreach (var w in _engineerWrenches.Values) w.Rotation = flat;
        // Only wrench hex symbols spin; the bomb, defuse and mine symbols keep their rotation.
        foreach (var s in _hexSymbols.Values) if (s.Icon == "wrench") s.Node.Rotation = flat;
    }

    private static void DropWrenchesExcept(Dictionary<int, Sprite3D> wrenches, HashSet<int> keep)
    {
        // Iterates over a copy so entries can be removed from the dictionary in the loop. Removed
        // sprites are freed.
        foreach (var (id, node) in wrenches.ToList()) if (!keep.Contains(id)) { wrenches.Remove(id); node.QueueFree(); }
    }

    public int EngineerWrenchCount => _engineerWrenches.Count;
}
