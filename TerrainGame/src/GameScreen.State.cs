/*
 * Holds the per-player state behind the game screen. This covers AI and LLM players, the scene
 * nodes and highlighted hexes, reasoning text arriving through a concurrent queue, and the
 * planning progress sets. It also keeps time and token totals and the end-of-game statistics. The
 * per-player dictionaries are keyed by the same integer player index that the stat helpers read
 * through p.Index. Each *Text helper turns a PlayerState into one cell string, with a dash where
 * there is nothing to show. AddEndCell then puts such a string into _endStats as a wrapped label.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;

namespace Terrain.Game;

public partial class GameScreen : Node {
    /// <summary>
    /// Starts empty, so code that walks the configs before setup finds no slots.
    /// </summary>
    private IReadOnlyList<PlayerConfig> _configs = Array.Empty<PlayerConfig>();

    private IReadOnlyDictionary<int, LlmPlayer> _llmPlayers = new Dictionary<int, LlmPlayer>();

    private readonly Dictionary<int, IAiPlayer> _ais = new();

    /// <summary>
    /// Starts true and has a private setter, so only this class can ever clear it.
    /// </summary>
    public bool Busy { get; private set; } = true;

    public string LastLlmLog { get; private set; } = "";

    /// <summary>
    /// One cancellation source for the whole screen; its token can be handed to long-running work
    /// so all of it stops together.
    /// </summary>
    private readonly CancellationTokenSource _exit = new();

    // ---- node / flash references ---------------------------------------

    private readonly Dictionary<int, UnitNode> _unitNodes = new();

    private readonly Dictionary<int, Sprite3D> _engineerWrenches = new();

    private HashSet<HexCoord> _targetHexes = new(), _repairHexes = new();
    /// <summary>
    /// A concurrent queue, so other threads can enqueue reasoning text while this one dequeues it;
    /// each entry names the player, says whether the line is a task heading, and carries the text.
    /// </summary>
    private readonly ConcurrentQueue<(int Player, bool Heading, string Text)> _reasoningQueue = new();
    /// <summary>
    /// Keeps each hex's sprite together with the mark it shows, so the mark can be compared before
    /// the sprite is replaced.
    /// </summary>
    private readonly Dictionary<HexCoord, (Sprite3D Node, string Icon)> _hexSymbols = new();
    private readonly HashSet<HexCoord> _hiddenForScan = new();

    /// <summary>The settings each slot began the game with, for the statistics.</summary>
    private IReadOnlyList<StoredPlayerConfig> _slotSettings = Array.Empty<StoredPlayerConfig>();

    public string GameId { get; private set; } = "";

    /// <summary>Each failed agent's latest protocol or wiring error, in its own
    /// words.</summary>
    private readonly Dictionary<int, string> _llmFailures = new();

    private readonly HashSet<HexCoord> _minesAboutToBlow = new();

    private HashSet<HexCoord> _workHexes = new(), _layHexes = new();

    private readonly List<(Label Sub, Label[] Colored)> _statLabels = new();

    private readonly Dictionary<string, Label3D> _objectiveTitles = new();

    private readonly List<string> _photoIds = new();

    /// <summary>
    /// Starts as an already completed task, so awaiting it before any animation has run returns at
    /// once.
    /// </summary>
    private Task _animations = Task.CompletedTask;

    private readonly Dictionary<int, int> _animatingUnits = new();

    /// <summary>Seconds spent by each player on their rounds and on thinking;
    /// a person's own thinking is invisible and counts as nothing.</summary>
    private readonly Dictionary<int, PlayerTimes> _times = new();

    /// <summary>When each LLM's plan began, in real milliseconds.</summary>
    private readonly Dictionary<int, ulong> _computerPlanning = new();

    private readonly List<PanelContainer> _windows = new();

    /// <summary>Tokens already spent before THIS run of the game.</summary>
    private readonly Dictionary<int, (long In, long Out, double Seconds)> _earlierTokens = new();

    private bool _openingView = true;

    /// <summary>Which mines have already been told about in an animation.</summary>
    private readonly HashSet<(int Player, HexCoord Tile)> _blastsSeen = new();

    /// <summary>Who still has to plan.</summary>
    private List<int> _waiting = new();

    /// <summary>
    /// Command lists kept per player index, for steps that still have to be run.
    /// </summary>
    private readonly Dictionary<int, List<AiCommand>> _resumeSteps = new();

    private readonly HashSet<int> _shownUnits = new();

    private readonly Dictionary<int, List<AiCommand>> _restoredHumanSteps = new();

    /// <summary>Each failed agent's own reasons, in the order they were refused.</summary>
    private readonly Dictionary<int, List<string>> _failures = new();

    private readonly List<PlayerCell> _cells = new();

    /// <summary>
    /// The sets below hold player indices for the planning progress: begun, finished, and reasoned.
    /// </summary>
    private readonly HashSet<int> _planningStarted = new();

    private readonly HashSet<int> _planned = new();

    private readonly Dictionary<int, StringBuilder> _reasoningTexts = new();

    private readonly Dictionary<int, int> _headlines = new();

    private readonly HashSet<int> _reasoned = new();

    /// <summary>Speed factor for the replay animations; default 1x.</summary>
    public static float AnimationSpeed { get; set; } = 1f;

    public static float FailureNoticeSeconds { get; set; } = 10f;

    /// <summary>Whether a new game opens on the objectives window.</summary>
    public static bool ShowObjectivesIntro { get; set; } = true;

    /// <summary>
    /// The grey used to shade a slot.
    /// </summary>
    private static readonly Color ShadedSlot = new(0.55f, 0.55f, 0.55f);

    public static bool PlannedRounds { get; set; } = true;

    private static readonly Color ActiveBorder = new("#ffd83d");

    /// <summary>
    /// Pairs a statistic key with a function that yields its cell text; the *Text helpers below
    /// match that function shape.
    /// </summary>
    private sealed record StatItem(string Key, Func<PlayerState, string> Value);

    /// <summary>
    /// Falls back to the localized human label whenever ControllerLabel yields null.
    /// </summary>
    private string ControllerText(PlayerState p) => ControllerLabel(p.Index) ?? Localization.T("controller.Human");
    /// <summary>
    /// A budget of 120 with an income of 15 reads "120 (+15)".
    /// </summary>
    private string BudgetText(PlayerState p) => $"{p.Budget} (+{Engine.IncomeOf(p.Index)})";
    private string UnitCountText(PlayerState p) => Engine.AllUnits().Count(u => u.Owner == p.Index).ToString();
    private string BuildingCountText(PlayerState p) => Engine.Buildings.Count(b => b.Owner == p.Index).ToString();
    /// <summary>
    /// Steps done out of all steps, for example "3/7".
    /// </summary>
    private string StepsText(PlayerState p) => $"{Engine.StepsDoneBy(p.Nation)}/{Engine.StepCountOf(p.Nation)}";
    private string SolvedObjectivesText(PlayerState p) => SolvedObjectives(p.Nation);
    private string TurnCountText(PlayerState p) => TimesOf(p.Index).Turns.ToString();
    /// <summary>
    /// Gives a dash for a missing record or zero turns, which also avoids dividing by zero; 300
    /// seconds over 4 turns passes 75 to Clock.
    /// </summary>
    private string TurnAverageText(PlayerState p) {
        var t = TimesOf(p.Index);
        return t == null || t.Turns <= 0 ? "–" : Clock(t.TurnSeconds / t.Turns);
    }
    private string ThinkTimeText(PlayerState p) => Clock(TimesOf(p.Index).ThinkSeconds);
    /// <summary>
    /// Gives a dash unless a token record exists and its count is positive; Short formats the
    /// count.
    /// </summary>
    private string TokensInText(PlayerState p) => TokensOf(p.Index) is { Input: > 0 } v ? Short(v.Input) : "–";
    private string TokensOutText(PlayerState p) => TokensOf(p.Index) is { Output: > 0 } v ? Short(v.Output) : "–";
    /// <summary>
    /// Output tokens per second, to one decimal place: 1500 tokens over 60 seconds gives "25.0".
    /// Both parts must be positive, so there is never a division by zero.
    /// </summary>
    private string TokenRateText(PlayerState p) => TokensOf(p.Index) is { Output: > 0, Answering: > 0 } v
        ? (v.Output / v.Answering).ToString("0.0") : "–";

    /// <summary>One cell of the end statistics table.</summary>
    private void AddEndCell(string text, Color? color, bool right, float column) {
        // Right-aligned cells take the given column width as their minimum; left-aligned ones use
        // EndLabelWidth. Long text wraps at word boundaries.
        var label = new Label { Text = text, HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(right ? column : EndLabelWidth, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        // Only a given color overrides the theme; otherwise the label keeps the default font
        // color.
        if (color is { } c) label.AddThemeColorOverride("font_color", c);
        _endStats.AddChild(label);
    }

    /// <summary>
    /// Only the Movement phase counts as planning moves; every other phase counts as planning
    /// actions.
    /// </summary>
    private static Doing PlanningDoing(GamePhase phase) => phase == GamePhase.Movement
        ? Doing.PlansMoves
        : Doing.PlansActions;

    /// <summary>
    /// Groups one drone's strike on a target with its execution records and the ids of the units
    /// that follow it; Told marks a story that has already been shown.
    /// </summary>
    private sealed class StrikeStory {
        public required int Drone { get; init; }
        public required int Target { get; init; }
        public required List<ExecutionRecord> Records { get; init; }
        public required HashSet<int> Followers { get; init; }
        public bool Told { get; set; }
    }

    /// <summary>Every player's time on this game: rounds covered, seconds spent
    /// on those rounds, and seconds their own model took to answer.</summary>
    private sealed class PlayerTimes { public int Turns; public double TurnSeconds, ThinkSeconds; }

    /// <summary>
    /// The widgets of one player's slot; Doing is the only member not required at creation, and it
    /// can change afterwards.
    /// </summary>
    private sealed class PlayerCell {
        public required PanelContainer Panel;
        public required StyleBoxFlat Box;
        public required Control[] Content;
        public required ColorRect Swatch;
        public required Label Name, Budget, Team;
        public required ActivityIcon Icon;
        public required Label State;
        public required Button Reasoning;
        public Doing Doing;
    }
}
