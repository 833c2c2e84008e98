/*
 * Runs each player's turn planning and records the result into the shared round. PlanningScheduler
 * sorts planners into lanes that run at the same time. For each planner it builds a PlanSession on
 * a private copy of the real engine, awaits the planner's delegate against that copy, copies the
 * session's accepted commands into the player's plan and confirms the plan. A session keeps only
 * commands that succeeded on its copy, and it replays them on a fresh copy whenever one is
 * removed, so its command list always matches its board.
 */
namespace Terrain.Core;

/// <summary>Кто планирует ход игрока и как: живой, бот или модель.</summary>
public sealed record Planner(
    int Player,
    PlannerKind Kind,
    Func<PlanSession, CancellationToken, Task> Plan);

/// <summary>Кто с кем делит время. Живые игроки идут по очереди в одной группе, модели без параллельных запросов — в другой; боты и параллельные модели — каждый в своей.</summary>
public static class PlanningScheduler
{
    /// <summary>Модель, которая выдерживает одновременные запросы, идёт параллельно, остальные — по одной.</summary>
    public static PlannerKind KindOfModel(Ai.LlmSettings settings) => settings.RunsInParallel
        ? PlannerKind.ParallelLlm
        : PlannerKind.ExclusiveLlm;

    /// <summary>Группы идут параллельно, внутри группы — по очереди, в порядке номеров игроков.</summary>
    public static async Task PlanAllAsync(PlanningRound round, GameEngine engine, IReadOnlyList<PlayerConfig> configs,
        IEnumerable<Planner> planners, CancellationToken cancellationToken,
        Action<int>? confirmed = null, Action<int>? started = null)
    {
        // Sorting first fixes the order inside the shared lanes: with human players 3 and 1,
        // player 1 plans before player 3.
        var all = planners.OrderBy(p => p.Player).ToList();
        var lanes = new List<List<Planner>>
        {
            all.Where(p => p.Kind == PlannerKind.Human).ToList(),
            all.Where(p => p.Kind == PlannerKind.ExclusiveLlm).ToList()
        };
        // The human lane and the exclusive-model lane are always created, even if empty, and each
        // bot and parallel model gets a lane of its own, so two humans and two bots give four
        // lanes.
        lanes.AddRange(all.Where(p => p.Kind is PlannerKind.SimpleAi or PlannerKind.ParallelLlm).Select(p => new List<Planner> { p }));

        // Empty lanes are skipped, and every lane runs on the thread pool, so the started and
        // confirmed callbacks can fire from several threads at once.
        await Task.WhenAll(lanes.Where(l => l.Count > 0).Select(lane => Task.Run(async () =>
        {
            foreach (var planner in lane)
            {
                var plan = round.PlanOf(planner.Player);
                var session = new PlanSession(engine, configs, planner.Player, round.PhaseOf(planner.Player));
                started?.Invoke(planner.Player);
                await planner.Plan(session, cancellationToken);
                // Ход пишется, только если состояние игры не менялось за время планирования.
                if (round.StateVersion == engine.Version) session.WriteTo(plan);
                // The plan is confirmed even when the version check skipped WriteTo, so a stale
                // round still ends with every plan confirmed, just without that session's
                // commands.
                plan.Confirm();
                confirmed?.Invoke(planner.Player);
            }
        }, cancellationToken)));
    }
}

/// <summary>Своя доска своего игрока: его туман, его фаза. Команды выполняются по одной, сразу; сбойная команда не записывается.</summary>
public sealed class PlanSession
{
    /// <summary>
    /// The live engine, used as the source of every board snapshot and passed to the board copy
    /// whenever mines are taken from it.
    /// </summary>
    readonly GameEngine _real;
    readonly IReadOnlyList<PlayerConfig> _configs;
    readonly List<Ai.AiCommand> _commands = new();
    readonly List<MineExplodedEvent> _blasts = new();
    /// <summary>
    /// Ids of mines this player has set off. The set is never cleared, so every rebuilt board shows
    /// them again.
    /// </summary>
    readonly HashSet<int> _seenMines = new();

    public PlanSession(GameEngine real, IReadOnlyList<PlayerConfig> configs, int player, GamePhase phase)
    {
        _real = real;
        _configs = configs;
        Player = player;
        Phase = phase;
        Board = NewBoard();
    }

    public int Player { get; }
    public GamePhase Phase { get; }
    public GameEngine Board { get; private set; }
    public IReadOnlyList<Ai.AiCommand> Commands => _commands;

    /// <summary>Мины, которые наступили во время выполнения команд.</summary>
    public IReadOnlyList<MineExplodedEvent> MinesSetOff => _blasts;

    /// <summary>
    /// A fresh private board is restored from a snapshot of the real engine and set to this player
    /// and phase. Mines the player does not know are then removed, and the mines in _seenMines are
    /// given back.
    /// </summary>
    GameEngine NewBoard()
    {
        var board = GameEngine.Restore(_real.Map, _configs, _real.Catalog.Values, _real.CreateSnapshot());
        board.SetActor(Player);
        board.SetPhase(Phase);
        board.RemoveUnknownMines(Player);
        board.ShowMines(_real, _seenMines, Player);
        return board;
    }

    /// <summary>Одна команда. Мины на пути взлетают сейчас: результат хода виден сразу.</summary>
    public ActionResult Run(Ai.AiCommand command)
    {
        // A scan takes mines from the real engine only when the engineer exists on the private
        // board and is able to scan.
        if (command is Ai.ScanMinesCommand { EngineerId: var engineerId } && Board.FindUnit(engineerId) is { } engineer && Board.CanScanMines(engineer))
            Board.TakeMinesNear(_real, engineer);

        int? revealedMine = null;
        // For a move, the real engine is checked for a mine on the way; the returned id counts
        // only if the move actually sets off a mine.
        if (command is Ai.MoveCommand { UnitId: var uid, Destination: var to } && Board.FindUnit(uid) is { } unit)
            revealedMine = Board.TakeMineOnWay(_real, unit, to);

        var result = Ai.AiCommandExecutor.Execute(Board, command);
        // A failed command leaves _commands and _blasts untouched.
        if (!result.Ok) return result;

        _commands.Add(command);
        // Only the first explosion event of a move is recorded.
        if (command is Ai.MoveCommand && result.Events.OfType<MineExplodedEvent>().FirstOrDefault() is { } blast)
        {
            _blasts.Add(blast);
            if (revealedMine is { } id) _seenMines.Add(id);
        }
        return result;
    }

    /// <summary>Можно ли бросить ход: есть что отменять, кроме поиска мин.</summary>
    public bool CanReset => _commands.Any(c => c is not Ai.ScanMinesCommand);

    /// <summary>Убрать одну команду и пересчитать ход заново. Поиск мин не убирается.</summary>
    public void RemoveAt(int index) => Rebuild(_commands.Where((c, i) => i != index || c is Ai.ScanMinesCommand).ToList());

    /// <summary>
    /// Reset keeps only the mine scans, so mines found by scanning are taken again on the rebuilt
    /// board.
    /// </summary>
    public void Reset() => Rebuild(_commands.Where(c => c is Ai.ScanMinesCommand).ToList());

    /// <summary>
    /// The kept commands are replayed through Run on a new board, and any command that now fails is
    /// silently dropped. Example: RemoveAt(0) on [scan, move] removes nothing, because scans
    /// survive, and both are replayed.
    /// </summary>
    void Rebuild(List<Ai.AiCommand> keep)
    {
        _commands.Clear();
        _blasts.Clear();
        Board = NewBoard();
        foreach (var command in keep) Run(command);
    }

    public async Task PlanWithAsync(Ai.IAiPlayer ai, CancellationToken cancellationToken)
    {
        var failures = 0;
        // The loop stops on a winner, on a null command, after 4000 commands, or after 50 failures
        // in a row; any success resets the failure count to zero.
        for (var steps = 0; steps < 4000 && failures < 50 && !Board.Winner.HasValue; steps++)
        {
            var command = await ai.NextCommandAsync(Board, cancellationToken);
            if (command is null) break;
            failures = Run(command).Ok ? 0 : failures + 1;
        }
    }

    public void WriteTo(PlayerPlan plan)
    {
        // Commands are added in the order they succeeded on the board.
        foreach (var command in _commands) PlanningRound.AddCommand(plan, command);
    }
}
