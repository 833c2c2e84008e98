/*
 * Declares the screen node's state as a set of Godot-exported fields and properties, plus private
 * references and flags. Exported members appear in the Godot inspector and are saved with the
 * scene, so their values can be assigned there or read back from outside the node. The private
 * fields are not exported and hold internal references and flags. Reference-type members use the
 * null-forgiving `null!`, which only silences nullable warnings: each stays null until something
 * assigns it.
 */
using System.Collections.Generic;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

public partial class GameScreen : Node
{
    /// <summary>
    /// Exported value-type properties like this bool start at their default unless the scene or
    /// code sets them: false for bools, and 0 for the int and double ones further down.
    /// </summary>
    [Export] public bool Busy { get; set; }
    [Export] public Node3D Board = null!;
    [Export] public Node Rig = null!;
    [Export] public Camera3D Camera = null!;
    [Export] public Control HudRoot = null!;
    [Export] public Control TopBar = null!;
    [Export] public Label3D RoundLabel = null!;
    [Export] public Label3D PhaseLabel = null!;
    [Export] public Control Footer = null!;
    [Export] public Label CameraHelp = null!;
    [Export] public Button FooterSettings = null!;
    [Export] public Button EndTurnButton = null!;
    [Export] public HSlider SpeedSlider = null!;
    [Export] public VBoxContainer ActionsBox = null!;
    [Export] public Label ScanBox = null!;
    /// <summary>
    /// Exported strings are likewise null until assigned, so readers must treat null as distinct
    /// from an empty string.
    /// </summary>
    [Export] public string TokenTextForTest = null!;
    [Export] public CheckBox SimpleGraphicsCheck = null!;
    [Export] public bool SideCollapsed { get; set; }

    [Export] public Control SideHandle = null!;
    [Export] public Control SlotDetail = null!;
    [Export] public CheckBox ObjectivesTabVisibleForTest = null!;
    [Export] public CheckBox PlayersTabVisibleForTest = null!;
    [Export] public Label StatsText = null!;
    [Export] public Label ObjectiveNation = null!;
    [Export] public Label ObjectiveMarkCount = null!;
    [Export] public Label ObjectivesText = null!;
    [Export] public PanelContainer ObjectivesWindow = null!;
    [Export] public bool CanCommandNow { get; set; }
    [Export] public ColorRect UnitPhotoForTest = null!;
    [Export] public Control UnitPhotoCreditForTest = null!;
    [Export] public Label PortraitBadgeForTest = null!;
    [Export] public Label SourceLinkForTest = null!;
    [Export] public Button ReasoningCopyButton = null!;
    [Export] public VScrollBar ReasoningScrollBar = null!;
    [Export] public Label ReasoningTitleForTest = null!;
    [Export] public Control ReasoningPanel = null!;
    [Export] public RichTextLabel ReasoningContent = null!;
    [Export] public bool ReasoningSignVisible { get; set; }
    [Export] public bool Inspecting { get; set; }
    [Export] public bool AnimationsPlaying { get; set; }
    [Export] public bool WindowsTransparentForTest { get; set; }
    [Export] public int GameSeconds { get; set; }
    [Export] public Label StatusText = null!;
    [Export] public Control EndStatsForTest = null!;
    [Export] public Control StartedForTest = null!;
    [Export] public Label WithoutHumans = null!;
    [Export] public Control BuildDialogVisibleForTest = null!;
    [Export] public ItemList BuildList = null!;
    [Export] public RichTextLabel PreviewFullyVisibleForTest = null!;
    [Export] public int HoverRangeCountForTest { get; set; }
    [Export] public bool IsPlanning { get; set; }
    [Export] public int StatusPlayerForTest { get; set; }
    [Export] public Button ResetPlanButtonForTest = null!;
    [Export] public bool IsExecuting { get; set; }
    [Export] public ColorRect PartForTest = null!;
    [Export] public string WaitingNamesForTest = null!;
    [Export] public int EngineerWrenchCount { get; set; }
    [Export] public Label HexSymbolCount = null!;
    [Export] public int SlotGrid { get; set; }
    [Export] public string LastLlmLog = null!;
    [Export] public string FailureNoticeForTest = null!;
    /// <summary>
    /// Declared as an auto-property rather than a field, as are BuildDialogVisible and
    /// GearsVisible. Godot exports both forms the same way, and the initializer only suppresses the
    /// nullable warning.
    /// </summary>
    [Export] public Label Alive { get; set; } = null!;
    [Export] public Button LobbyButton = null!;
    [Export] public string GameId = null!;
    [Export] public Control FailurePanel = null!;
    [Export] public string ReplaysForTest = null!;
    [Export] public Button FailureLobbyButton = null!;
    [Export] public Label HeadlineText = null!;
    [Export] public TabContainer CurrentTab = null!;
    [Export] public string Tabs = null!;
    [Export] public Label CurrentTitle = null!;
    [Export] public string CurrentBox = null!;
    [Export] public Label PanelTitleForTest = null!;
    [Export] public RichTextLabel PanelText = null!;
    [Export] public TextureRect PortraitRect = null!;
    [Export] public Control PierceBlastRowsForTest = null!;
    [Export] public Control WideTopBar = null!;
    [Export] public int CellWidth { get; set; }
    [Export] public Label BuildDialogVisible { get; set; } = null!;
    [Export] public Control EndPanel = null!;
    [Export] public Label GearsVisible { get; set; } = null!;
    [Export] public double GearsAngle { get; set; }
    [Export] public bool HeldForReasoningForTest { get; set; }
    [Export] public Control TopBarRectForTest = null!;
    [Export] public Control SideRectForTest = null!;
    [Export] public Button ReasoningButton = null!;
    [Export] public Control FooterSettingsForTest = null!;

    /// <summary>
    /// Public but not exported, so it is neither saved with the scene nor shown in the inspector.
    /// It must be assigned in code before use, since `null!` leaves it null.
    /// </summary>
    public GameState Engine = null!;

    /// <summary>
    /// None of the private fields below are exported, so they never appear in the inspector and
    /// carry no value saved with the scene.
    /// </summary>
    MainView _main = null!;
    HexMaps _board = null!;
    RtsCamera _camera = null!;
    Control _clearToken = null!;
    bool _started;
    CanvasLayer _hud = null!;
    Label _helpLabel = null!;
    Label _tokenLabel = null!;
    TextureRect _helpIcon = null!;
    /// <summary>
    /// One of the few members declared nullable, along with _pendingBackground and _openingView.
    /// For these, null is an expected state to check for rather than a reference that was never
    /// set.
    /// </summary>
    Node3D? _previewedNode;
    Button _endTurnButton = null!;
    PanelContainer _side = null!;
    Button _sideTab = null!;
    Label _slotDetail = null!;
    bool _reasoningWaiting;
    /// <summary>
    /// Starts as an empty string rather than null, so it can be read or concatenated before
    /// anything else is assigned.
    /// </summary>
    string _reasoningCopy = "";
    bool _reasoningDirty;
    PanelContainer _reasoningPanel = null!;
    Label _reasoningTitle = null!;
    RichTextLabel _reasoningText = null!;
    TextureRect _portrait = null!;
    Label _panelTitle = null!;
    Label _details = null!;
    VBoxContainer _slots = null!;
    VBoxContainer _actions = null!;
    Control _photoBox = null!;
    /// <summary>
    /// The readonly modifier fixes only the list reference: entries can still be added or removed.
    /// The list starts empty from the collection expression.
    /// </summary>
    readonly List<PlayerCell> _players = [];
    Label _scanBox = null!;
    Label _previewLabel = null!;
    PanelContainer _buildDialog = null!;
    ItemList _buildList = null!;
    PanelContainer _endPanel = null!;
    Label _endTitle = null!;
    Label _endDetail = null!;
    Label _endStats = null!;
    ColorRect _loadingCover = null!;
    Label _toast = null!;
    Control _hudRoot = null!;
    Label _wrenchSpin = null!;
    Button _sideHandle = null!;
    Label _objectiveCount = null!;
    Label _headline = null!;
    StyleBoxFlat? _pendingBackground;
    bool _inspectedFromSlot;
    /// <summary>
    /// These three ulong fields default to 0 until something sets them.
    /// </summary>
    ulong _gameStartedUsec;
    ulong _turnStartedUsec;
    ulong _turnAsideUsec;
    PanelContainer _reasoningGlass = null!;
    int _earlierGameSeconds;
    Control? _openingView;
    bool _aiActing;
    ScrollContainer _endScroll = null!;
    Button _resetPlanButton = null!;
    bool _executing;
    Label _statusPlayer = null!;
    Label _part = null!;
    bool _confirming;
    PanelContainer _failurePanel = null!;
    TabContainer _tabs = null!;
    ScrollContainer _sideScroll = null!;
    int _tab;
    /// <summary>
    /// Declaring three bools in one statement gives each the default value false.
    /// </summary>
    bool _hasItem, _hasTerrain, _itemIsBuilding;
    /// <summary>
    /// Each name in a multi-name declaration needs its own initializer, so `null!` is repeated for
    /// every one of the three labels.
    /// </summary>
    Label _mapPage = null!, _mapTitle = null!, _mapInfo = null!;
    Control _statsPage = null!, _itemPage = null!, _terrainPage = null!;
    Label _terrainTitle = null!;
    TextureRect _terrainPortrait = null!;
    VBoxContainer _terrainBox = null!, _objectiveBox = null!;
    HBoxContainer _topBar = null!;
    Label _roundLabel = null!, _phaseLabel = null!;
    Control _footer = null!;
    Label _cameraHelp = null!;
    Button _footerSettings = null!;
}
