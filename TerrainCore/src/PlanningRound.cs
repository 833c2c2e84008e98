/*
 * Runs one planning turn. At construction it records the engine's round, version and snapshot, and
 * creates one plan for each player still in the game. Each activity is checked against that
 * player's phase and ownership, and Validate gathers every problem across all plans. Resolve runs
 * once, only after every plan is confirmed and valid. It first executes the non-move activities,
 * then plans moves on restored snapshot copies, hands them to MovementResolver together, and runs
 * the resolved paths through the engine, recording every outcome in order. After Resolve,
 * FinishPart or Finish hands control back to the engine; helper methods convert activities to and
 * from saved data and AI commands.
 */
namespace Terrain.Core;

/// <summary>
/// The two-part player-phase: both plans exist before anything executes, the movement
/// resolver works on all of them together, and execution follows the generated order.
/// </summary>
public sealed class PlanningRound
{
    private readonly GameEngine _engine;
    /// <summary>
    /// Set only after Resolve's preconditions pass, so a rejected Resolve call leaves the round
    /// resolvable; it blocks a second Resolve and is required by FinishPart and Finish.
    /// </summary>
    private bool _executionStarted;
    /// <summary>
    /// Keyed by player index and filled only in the constructor, so players eliminated at that
    /// point never get a plan and PlanOf throws for them.
    /// </summary>
    private readonly Dictionary<int, PlayerPlan> _plans = new();

    /// <summary>
    /// Stays empty until Resolve has run Consolidate.
    /// </summary>
    public IReadOnlyList<GameEvent> ConsolidationEvents { get; private set; } = Array.Empty<GameEvent>();
    /// <summary>
    /// Filled by Resolve before movement resolution: for each unit, the joined scouted paths of all
    /// its move intents.
    /// </summary>
    public IReadOnlyDictionary<int, IReadOnlyList<HexCoord>> PlannedWays { get; private set; } = new Dictionary<int, IReadOnlyList<HexCoord>>();
    /// <summary>
    /// Filled by Resolve: maps a unit to the target id of the attack event seen while scouting its
    /// move.
    /// </summary>
    public IReadOnlyDictionary<int, int> PlannedStrikes { get; private set; } = new Dictionary<int, int>();

    public PlanningRound(GameEngine engine, int part = 0)
    {
        // Only parts 0 and 1 exist; CycleId and PhaseOf both rely on this range.
        if (part is not (0 or 1)) throw new ArgumentOutOfRangeException(nameof(part));
        _engine = engine;
        Part = part;
        // TeamLayout.From returns null with a reason when the players cannot be split into teams,
        // and construction then fails with that reason.
        Teams = TeamLayout.From(engine.Players, out var reason) ?? throw new InvalidOperationException(reason);
        RoundId = engine.Round;
        // Validate compares this against the live engine version to detect changes made after
        // planning began.
        StateVersion = engine.Version;
        // MoveIntents restores every scouting copy from this snapshot, so all moves are planned
        // against the state at the start of planning.
        Snapshot = engine.CreateSnapshot();
        foreach (var p in engine.Players.Where(p => !p.Eliminated))
            _plans[p.Index] = new PlayerPlan(RoundId, p.Index, Teams.TeamIdOf(p.Index));
    }

    public int RoundId { get; }
    public int Part { get; }
    /// <summary>
    /// Counts parts from 1 across rounds, e.g. RoundId 3, Part 1 gives 3*2+1+1 = 8.
    /// </summary>
    public int CycleId => RoundId * 2 + Part + 1;
    public int StateVersion { get; }
    public TeamLayout Teams { get; }
    /// <summary>Which kind of work this planning provides for a player. Depends on whose turn
    /// the team order assigns to movement in this part.</summary>
    public GamePhase PhaseOf(int player)
    {
        // Zero-based part counter that starts at round 1: round 1 part 0 gives 0, round 1 part 1
        // gives 1, round 2 part 0 gives 2.
        var cycle = (RoundId - 1) * 2 + Part;
        var teamA = Teams.TeamA.Contains(player);
        // True when the player belongs to the team that moves first.
        var movementByTeam = teamA == MovesFirstIsTeamA;
        // On even cycles the first-moving team gets Movement and the other team Action; odd
        // cycles swap them. For example, at cycle 1 with team A first, a team A player gets
        // Action.
        return movementByTeam == (cycle % 2 == 0) ? GamePhase.Movement : GamePhase.Action;
    }
    /// <summary>Which team moves first in this part. A mixed pairing follows the human;
    /// otherwise team A moves first.</summary>
    public bool MovesFirstIsTeamA =>
        !Teams.TeamB.Any(p => _engine.Players[p].Controller == ControllerType.Human)
        || Teams.TeamA.Any(p => _engine.Players[p].Controller == ControllerType.Human);
    public GameSnapshot Snapshot { get; }
    public IReadOnlyCollection<PlayerPlan> Plans => _plans.Values;
    public PlayerPlan PlanOf(int player) => _plans.TryGetValue(player, out var p) ? p :
        throw new KeyNotFoundException($"Player {player} is not in this round.");

    /// <summary>
    /// Any status other than Planning counts as confirmed; with no plans at all this is true.
    /// </summary>
    public bool AllConfirmed => _plans.Values.All(p => p.Status != PlanStatus.Planning);

    /// <summary>Preview mode for planning: lets the engine act as the given player.
    /// Dispose restores the state.</summary>
    public IDisposable PlanningView(int player) => _engine.ActAs(player);

    /// <summary>
    /// Checks one planned activity against the player's phase and ownership; returns an
    /// error key, or null when the activity is allowed.
    /// </summary>
    public string ValidateActivity(PlayerPlan plan, PlannedActivity activity)
    {
        // Errors in the activity's own fields are reported before any phase or ownership check.
        var structure = activity.StructureError();
        if (structure is not null) return structure;
        // Moves are allowed only in the Movement phase, and every other kind only in the Action
        // phase.
        if ((activity.Kind == ActivityKind.Move) != (PhaseOf(plan.PlayerIndex) == GamePhase.Movement))
            return "error.plan_wrong_phase";
        if (activity.Kind == ActivityKind.Build)
        {
            // For Build, UnitId holds a building id; only a factory owned by the player
            // passes, and a missing building also reports not_owner.
            var building = _engine.Buildings.FirstOrDefault(b => b.Id == activity.UnitId);
            return building is { Owner: var o, Type: BuildingType.Factory } && o == plan.PlayerIndex
                ? null : "error.plan_not_owner";
        }
        var unit = _engine.FindUnit(activity.UnitId);
        if (unit is null) return "error.plan_unknown_unit";
        if (unit.Owner != plan.PlayerIndex) return "error.plan_not_owner";
        // Counts all of this plan's non-build activities for the unit, including this one, so an
        // attack and a repair for the same unit both get the error; a move is never rejected here.
        if (activity.Kind != ActivityKind.Move
            && plan.Activities.Count(a => a.UnitId == unit.Id && a.Kind != ActivityKind.Build) > 1)
            return "error.plan_two_activities";
        return null;
    }

    /// <summary>Structural validation – at most one activity per unit, genuinely free slots –
    /// returning every problem. Nothing executes while errors remain.</summary>
    public List<(int Player, string PlanId, string ErrorKey)> Validate()
    {
        var errors = new List<(int, string, string)>();
        // A stale engine yields one error per plan with an empty plan id, in addition to any
        // per-activity errors.
        if (_engine.Version != StateVersion) errors.AddRange(_plans.Values.Select(p => (p.PlayerIndex, "", "error.plan_stale")));
        foreach (var p in _plans.Values)
        {
            foreach (var a in p.Activities)
            {
                var reason = ValidateActivity(p, a);
                if (reason is not null) errors.Add((p.PlayerIndex, a.Id, reason));
            }
            // Build activities reserve slots before execution. A slot is genuinely free when
            // its occupants fit the six slots.
            foreach (var group in p.Activities.Where(a => a.Kind == ActivityKind.Build).GroupBy(a => a.UnitId))
            {
                // A missing building is skipped here because ValidateActivity already reported it.
                var b = _engine.Buildings.FirstOrDefault(x => x.Id == group.Key);
                if (b is null) continue;
                // For example, 4 occupied slots leave 2 free, so the third and later builds for
                // that building are flagged; Math.Max turns a negative count into flagging every
                // build.
                var freeSlots = Rules.BuildingSlots - _engine.OccupiedSlots(b.Position);
                foreach (var extra in group.Skip(Math.Max(0, freeSlots)))
                    errors.Add((p.PlayerIndex, extra.Id, "error.slot_taken"));
            }
        }
        // An empty list means Resolve may proceed.
        return errors;
    }

    /// <summary>
    /// Plans every move on copies of the round's snapshot, one copy per player, and collects
    /// the resulting paths as intents; moves that cannot be planned are recorded as failed.
    /// </summary>
    private List<MoveIntent> MoveIntents(Action<PlannedActivity, ExecutionStatus, string, IReadOnlyList<GameEvent>, string?> record)
    {
        var players = _engine.Players.Select(p => new PlayerConfig(p.Name, p.Nation, p.Color, p.Controller)).ToList();
        var intents = new List<MoveIntent>();
        // One restored copy shared by all players and passed to TakeMineOnWay.
        var restored = GameEngine.Restore(_engine.Map, players, _engine.Catalog.Values, Snapshot);
        // Players are taken in index order, so the intents list is grouped by player in that
        // order.
        foreach (var plan in _plans.Values.OrderBy(p => p.PlayerIndex))
        {
            var moving = plan.Activities.Where(a => a.Kind == ActivityKind.Move).ToList();
            if (moving.Count == 0) continue;
            // A fresh copy per player keeps one player's planned moves from affecting another's,
            // while that player's own moves build on each other in plan order.
            var scout = GameEngine.Restore(_engine.Map, players, _engine.Catalog.Values, Snapshot);
            // The copy acts as the planning player in the Movement phase, and RemoveUnknownMines
            // is called for that player before any move is tried.
            scout.SetActor(plan.PlayerIndex);
            scout.SetPhase(GamePhase.Movement);
            scout.RemoveUnknownMines(plan.PlayerIndex);
            foreach (var a in moving)
            {
                var unit = scout.FindUnit(a.UnitId);
                if (unit is not null) scout.TakeMineOnWay(restored, unit, a.Hex!.Value);
                var result = unit is null ? ActionResult.Fail("error.plan_unit_gone")
                    : scout.Move(a.UnitId, a.Hex!.Value);
                // A move that cannot be planned is recorded as Failed right away and produces no
                // intent.
                if (!result.Ok) { record(a, ExecutionStatus.Failed, result.Error!, Array.Empty<GameEvent>(), null); continue; }
                var path = result.Events.OfType<UnitMovedEvent>().First().Path;
                // Each intent carries the path, its cost for the unit's type, the carrier id if
                // the move loaded the unit, and the target id if the move attacked.
                intents.Add(new MoveIntent(a, path, scout.PathCost(unit!.Type, path),
                    result.Events.OfType<UnitLoadedEvent>().FirstOrDefault()?.CarrierId,
                    result.Events.OfType<AttackEvent>().FirstOrDefault()?.TargetId));
            }
        }
        return intents;
    }

    public IReadOnlyList<ExecutionRecord> Resolve()
    {
        // Checks run in this order: resolve only once, then every plan confirmed, then no
        // validation problems.
        if (_executionStarted) throw new InvalidOperationException("The round is already resolved.");
        if (!AllConfirmed) throw new InvalidOperationException("Every player must confirm the plan first.");
        var problems = Validate();
        if (problems.Count > 0)
            throw new InvalidOperationException("The plans are not valid; call Validate and correct them.");
        _executionStarted = true;
        var records = new List<ExecutionRecord>();
        void record(PlannedActivity activity, ExecutionStatus status, string? reason, IReadOnlyList<GameEvent> events, string? note = null)
        {
            activity.Status = status;
            activity.Reason = reason;
            // The order number is the record's 1-based position, so records number every outcome
            // in the order it happened.
            records.Add(new ExecutionRecord(records.Count + 1, activity, status, reason, events, note));
        }
        void run(PlannedActivity activity, Func<ActionResult> action, string? note = null)
        {
            // The winner check runs before each activity, so once the game is decided during
            // execution every later activity is cancelled.
            activity.Status = ExecutionStatus.Executing;
            // Nothing is carried out once the game is decided.
            if (_engine.Winner.HasValue)
            { record(activity, ExecutionStatus.Cancelled, "error.game_over", Array.Empty<GameEvent>(), null); return; }
            var result = action();
            // The note is kept only on success.
            record(activity, result.Ok ? ExecutionStatus.Success : ExecutionStatus.Failed, result.Error,
                result.Events, result.Ok ? note : null);
        }
        // Non-move activities first, in unit order; moves afterwards.
        foreach (var activity in _plans.Values
                     .SelectMany(p => p.Activities)
                     .Where(a => a.Kind != ActivityKind.Move)
                     .OrderBy(a => a.UnitId).ThenBy(a => a.Id, StringComparer.Ordinal))
            run(activity, () => Run(activity));
        // Moves are planned on copies, resolved together, then executed through the engine.
        var intents = MoveIntents(record);
        PlannedWays = intents.GroupBy(i => i.Activity.UnitId).ToDictionary(
            g => g.Key, g => (IReadOnlyList<HexCoord>)g.Skip(1).Aggregate(g.First().Path.ToList(),
                (way, next) => { way.AddRange(next.Path.Skip(1)); return way; }));
        PlannedStrikes = intents.Where(i => i.Strikes is not null).ToDictionary(i => i.Activity.UnitId, i => i.Strikes!.Value);
        // The resolver receives every intent together, along with the snapshot's order and the
        // round id.
        var resolution = MovementResolver.Compute(_engine, intents, Snapshot.Order, RoundId);
        MovementFailure = resolution.Failure;
        var moveActivity = intents.ToDictionary(i => i.Activity);
        foreach (var m in resolution.Moves)
        {
            var path = m.Path;
            // A null path means the resolver rejected the move; a game_over error counts as
            // Cancelled, any other error as Failed, and nothing is executed.
            if (path is null)
            { record(m.Activity, m.Error == "error.game_over" ? ExecutionStatus.Cancelled : ExecutionStatus.Failed,
                m.Error, Array.Empty<GameEvent>(), null); continue; }
            var activity = moveActivity[m.Activity].Activity;
            // Runs the resolver's path and strikes through the engine as the owning player, so the
            // result goes through the same game-over check and recording as other activities.
            run(activity, () => _engine.ExecuteAs(activity.PlayerIndex, e => e.MoveAlong(activity.UnitId, path, m.Strikes)), m.Note);
        }
        // Consolidation runs once, after every activity and move.
        ConsolidationEvents = _engine.Consolidate();
        // Processed status is what FinishPart and Finish require.
        foreach (var p in _plans.Values) p.MarkProcessed();
        _engine.Touch();
        return records;
    }

    /// <summary>The movement resolver's failure, if any.</summary>
    public string? MovementFailure { get; private set; }

    /// <summary>Alias for Resolve.</summary>
    public IEnumerable<ExecutionRecord> Execute() => Resolve();

    /// <summary>Presentation order: one player at a time.</summary>
    public static IEnumerable<ExecutionRecord> InPresentationOrder(IEnumerable<ExecutionRecord> records) =>
        records.OrderBy(r => r.Activity.PlayerIndex).ThenBy(r => r.Order);

    /// <summary>
    /// Executes one non-move activity as its player, after checking that the unit still
    /// exists and still belongs to that player.
    /// </summary>
    private ActionResult Run(PlannedActivity a)
    {
        // Build skips the unit checks because its UnitId is a building id.
        if (a.Kind != ActivityKind.Build)
        {
            var unit = _engine.FindUnit(a.UnitId);
            if (unit is null) return ActionResult.Fail("error.plan_unit_gone");
            // Ownership is checked again at execution because earlier activities in this round may
            // have changed it.
            if (unit.Owner != a.PlayerIndex) return ActionResult.Fail("error.plan_owner_changed");
        }
        return _engine.ExecuteAs(a.PlayerIndex, e => a.Kind switch
        {
            ActivityKind.Attack => e.Attack(a.UnitId, a.TargetUnitId!.Value),
            ActivityKind.RepairSelf => e.RepairSelf(a.UnitId),
            ActivityKind.RepairOther => e.RepairOther(a.UnitId, a.TargetUnitId!.Value),
            ActivityKind.LayMine => e.LayMine(a.UnitId, a.Hex!.Value),
            ActivityKind.DefuseMine => e.DefuseMine(a.UnitId, a.Hex!.Value),
            ActivityKind.ScanMines => e.ScanMines(a.UnitId),
            ActivityKind.DemolishBridge => e.DemolishBridge(a.UnitId, a.Hex!.Value),
            ActivityKind.RepairBridge => e.RepairBridge(a.UnitId, a.Hex!.Value),
            ActivityKind.Build => e.Build(a.UnitId, a.TypeId!, a.Slot),
            _ => ActionResult.Fail("error.plan_unsupported"),
        });
    }

    /// <summary>Persists planned activities in a flat, saveable shape.</summary>
    public static List<SavedActivity> ToSaved(IEnumerable<PlannedActivity> activities) =>
        activities.Select(a => new SavedActivity(
            a.Kind.ToString(), a.UnitId, a.TargetUnitId,
            a.Hex?.Col, a.Hex?.Row, a.TypeId, a.Slot)).ToList();

    public static Ai.AiCommand ToCommand(SavedActivity a)
    {
        // Without both column and row the hex becomes the default coordinate.
        var hex = a.Col is { } c && a.Row is { } r ? HexCoord.FromOffset(c, r) : default;
        // Enum.Parse throws on an unknown kind name; a missing target becomes -1 and the resulting
        // command decides what that means.
        return Enum.Parse<ActivityKind>(a.Kind) switch
        {
            ActivityKind.Move => new Ai.MoveCommand(a.UnitId, hex),
            ActivityKind.Attack => new Ai.AttackCommand(a.UnitId, a.TargetUnitId ?? -1),
            ActivityKind.RepairSelf => new Ai.RepairSelfCommand(a.UnitId),
            ActivityKind.RepairOther => new Ai.RepairOtherCommand(a.UnitId, a.TargetUnitId ?? -1),
            ActivityKind.LayMine => new Ai.LayMineCommand(a.UnitId, hex),
            ActivityKind.DefuseMine => new Ai.DefuseMineCommand(a.UnitId, hex),
            ActivityKind.ScanMines => new Ai.ScanMinesCommand(a.UnitId),
            ActivityKind.DemolishBridge => new Ai.BridgeCommand(a.UnitId, hex, true),
            ActivityKind.RepairBridge => new Ai.BridgeCommand(a.UnitId, hex, false),
            ActivityKind.Build => new Ai.BuildCommand(a.UnitId, a.TypeId ?? "", a.Slot),
            var other => throw new InvalidDataException($"Unknown activity {other}."),
        };
    }

    /// <summary>Fills a plan from one of the existing action commands.</summary>
    public static PlannedActivity AddCommand(PlayerPlan plan, Ai.AiCommand command) => command switch
    {
        Ai.MoveCommand c => plan.Add(ActivityKind.Move, c.UnitId, hex: c.Destination),
        Ai.AttackCommand c => plan.Add(ActivityKind.Attack, c.AttackerId, c.TargetId),
        Ai.RepairSelfCommand c => plan.Add(ActivityKind.RepairSelf, c.UnitId),
        Ai.RepairOtherCommand c => plan.Add(ActivityKind.RepairOther, c.EngineerId, c.TargetId),
        Ai.BuildCommand c => plan.Add(ActivityKind.Build, c.BuildingId, typeId: c.TypeId, slot: c.Slot),
        Ai.DefuseMineCommand c => plan.Add(ActivityKind.DefuseMine, c.EngineerId, hex: c.Hex),
        Ai.LayMineCommand c => plan.Add(ActivityKind.LayMine, c.EngineerId, hex: c.Hex),
        Ai.ScanMinesCommand c => plan.Add(ActivityKind.ScanMines, c.EngineerId),
        Ai.BridgeCommand c => plan.Add(c.Destroy ? ActivityKind.DemolishBridge : ActivityKind.RepairBridge, c.EngineerId, hex: c.Hex),
        _ => throw new ArgumentOutOfRangeException(nameof(command)),
    };

    /// <summary>Ends part 0 of the round and lets the engine begin the next part.</summary>
    public void FinishPart()
    {
        // FinishPart requires Resolve to have run and every plan to be marked processed.
        if (!_executionStarted || _plans.Values.Any(p => p.Status != PlanStatus.Processed))
            throw new InvalidOperationException("Execute the round first.");
        _engine.BeginPart();
    }

    /// <summary>Ends part 1 and lets the engine end the round.</summary>
    public ActionResult Finish()
    {
        if (!_executionStarted || _plans.Values.Any(p => p.Status != PlanStatus.Processed))
            throw new InvalidOperationException("Execute the round first.");
        // The engine's result from ending the round is returned unchanged.
        return _engine.EndRound();
    }
}
