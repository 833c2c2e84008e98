/*
 * Runs one part of a round for the game screen: it builds a planning round on the shared session,
 * restores saved plans, gives every other player a human or computer planner and waits for them
 * all, then resolves the orders and plays the resulting records on the board. While records are
 * played, the units and buildings they touch are held, so syncing leaves their nodes in the old
 * state until their own animation shows the change; consolidation events play last. SyncWithEngine
 * matches unit nodes, bridges and buildings to whatever board Engine points at, which is the
 * shared session or a plan overlay. CollectPendingPlans and ApplyRestoredPlans carry plans across
 * a save: one gathers confirmed plans and the current draft, the other puts them back at the start
 * of the next part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

public partial class GameScreen
{
    /// <summary>
    /// Has every player plan this part of the round, then plays out
    /// what was planned.
    /// </summary>
    private async Task<PlanningRound?> PlanAndExecutePartAsync(int part)
    {
        // The shared session must already exist; planning, resolving and playing out all work on
        // this one board.
        var session = _shared!;

        Engine = session;
        _plan = null;
        _executing = false;
        // The snapshot is cleared only at the very end of a normal finish, so every early return
        // of null leaves it set.
        _partStart = session.CreateSnapshot();
        var round = new PlanningRound(session, part);
        _round = round;
        // Cancelling this token makes PlanAllAsync throw, which is caught below and ends the part
        // with null.
        var token = _exit.Token;
        ClearSelection();
        SyncWithEngine();
        Busy = true;
        _aiActing = false;
        // The status starts on the first player in plan order that has a computer player, or else
        // on the first plan's player; for players 0, 1, 2 with computer players on 1 and 2 it is
        // 1. The cast to int? lets "no match" be null and not the valid player 0.
        _statusPlayer = round.Plans.Select(p => p.PlayerIndex)
            .Where(_ais.ContainsKey).Cast<int?>().FirstOrDefault()
                        ?? round.Plans.First().PlayerIndex;
        UpdateHud();

        // Plans saved for this round come back instead of being asked
        // for again.
        var restored = ApplyRestoredPlans(round);
        // Must follow ApplyRestoredPlans, which fills the human step table this call reads.
        ShowRestoredHumanPlan(round, restored);

        var planners = new List<Planner>();
        // Players whose saved plan was confirmed get no planner; unfinished saved plans are
        // planned again here.
        foreach (var plan in round.Plans.Where(p => !restored.Contains(p.PlayerIndex)))
        {
            var playerIndex = plan.PlayerIndex;
            // A slot with no entry in _ais is planned through the human interface even if its
            // controller is not Human.
            if (_shared.Players[playerIndex].Controller == ControllerType.Human
                || !_ais.TryGetValue(playerIndex, out var ai))
            {
                planners.Add(new Planner(playerIndex, PlannerKind.Human,
                    (board, cancel) => HumanPlanAsync(board)));
                continue;
            }

            // Only an LlmAi with an entry in _llmPlayers gets a kind from its model settings;
            // every other computer player is SimpleAi.
            var kind = ai is LlmAi && _llmPlayers.TryGetValue(playerIndex, out var llmPlayer)
                ? PlanningScheduler.KindOfModel(llmPlayer.Settings) : PlannerKind.SimpleAi;
            planners.Add(
                new Planner(playerIndex, kind,
                    (board, cancel) => AiPlanAsync(board, ai, cancel)));
        }

        _planningStarted.Clear();
        _planned.Clear();
        _blastsSeen.Clear();
        // Restored players count as planned from the start, since no planner will report them.
        _planned.UnionWith(restored);
        ResetReasoning(planners.Select(p => p.Player).Where(IsAi).ToList());
        RefreshWaiting();
        try
        {
            await PlanningScheduler.PlanAllAsync(
                round, _shared, _configs, planners, token,
                started: player => _planningStarted.Add(player),
                confirmed: player => _planned.Add(player));
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        if (!Alive)
        {
            return null;
        }
        // AiPlanAsync keeps the first model failure here; it is cleared before stopping so the
        // next part starts without it.
        if (_llmStop is { } stop)
        {
            _llmStop = null;
            await StopForLlmFailureAsync(stop.Player, stop.Failure);
            return null;
        }
        if (!await HoldForReasoningAsync(token))
        {
            return null;
        }

        // Back to the shared board, which ShowRestoredHumanPlan or human planning may have
        // replaced with an overlay; _executing also makes CollectPendingPlans save every plan.
        _plan = null;
        Engine = session;
        _executing = true;
        ClearSelection();
        SyncWithEngine();
        UpdateHud();
        Toast(Localization.T("hud.phase.Activity"));

        // Where everything stood before the moments begin, so that
        // what changed can be followed.
        var names = session.AllUnits().ToDictionary(u => u.Id, u => Localization.UnitName(u.Type));
        var before = session.AllUnits().ToDictionary(
            u => u.Id, u => (State: u, u.Owner, u.Health));

        // Resolve applies every order to the session; when movement is refused, nobody moves but
        // the other records still play.
        var records = round.Resolve();
        var refused = round.MovementFailure;
        if (refused is not null)
        {
            GD.PrintErr("Movement could not be resolved, nobody moved: " + refused);
        }
        NoteFailures(records, names);

        var stories = StrikeStories(round, records, before);
        // Kept as a set so the loop below can tell quickly whether a record belongs to a strike
        // story.
        var storyRecords = stories.SelectMany(s => s.Records).ToHashSet();

        var replays = ReplayUnits(round, records, before);
        // A planned strike has no reason to be replayed.
        replays.ExceptWith(round.PlannedStrikes.Keys);
        var shown = records.Where(IsPresented).ToList();
        var consolidation = round.ConsolidationEvents;
        var falling = consolidation.OfType<BuildingCapturedEvent>()
            .Select(e => e.BuildingId).ToHashSet();
        var knockedOut = consolidation.OfType<PlayerEliminatedEvent>()
            .Select(e => e.PlayerIndex).ToHashSet();
        // Units named by consolidation events plus those that were in buildings before resolving;
        // they stay held until consolidation plays.
        var consolidating = consolidation.SelectMany(HeldUnits)
            .Concat(before.Where(InBuilding).Select(u => u.Key)).ToHashSet();
        // Every unit touched by a shown event or a story is held, so SyncWithEngine neither frees
        // nor rebuilds its node before the animation reaches it.
        var held = shown.SelectMany(r => r.Events).SelectMany(HeldUnits)
            .Concat(consolidating).ToHashSet();
        held.UnionWith(stories.SelectMany(s => s.Followers.Append(s.Drone).Append(s.Target)));
        _shownUnits.Clear();
        foreach (var id in held)
        {
            // A count, starting at 0 for an absent id, is raised once per unit held in this part.
            _animatingUnits[id] = _animatingUnits.GetValueOrDefault(id) + 1;
        }
        // Held units and falling buildings keep their look from before resolving while everything
        // else jumps to the result.
        SyncWithEngine(held, falling);
        foreach (var story in stories)
        {
            // Story units are placed where they were planned before any record plays.
            ShowAsPlanned(round, story, before);
        }

        var presented = PlanningRound.InPresentationOrder(shown).ToList();
        // Targets already replayed, so a target shot by several records is replayed once.
        var replayed = new HashSet<int>();
        foreach (var record in presented)
        {
            if (!Alive)
            {
                return null;
            }
            if (storyRecords.Contains(record))
            {
                // The first record of a story tells all of it; its later records find it marked
                // Told and are skipped.
                var story = stories.FirstOrDefault(s => !s.Told && s.Records.Contains(record));
                if (story is not null)
                {
                    story.Told = true;
                    await ReplayStrikeAsync(round, story, before);
                }
                continue;
            }
            if (record.Activity.Kind == ActivityKind.Move
                && replays.Contains(record.Activity.UnitId))
            {
                continue;
            }
            if (ShotAt(record) is { } firedAt && replays.Contains(firedAt))
            {
                // One replay per target shows everything that shot it.
                if (!replayed.Add(firedAt))
                {
                    continue;
                }
                await ReplayAsync(round.PlannedWays[firedAt], before[firedAt],
                    presented.Where(r => ShotAt(r) == firedAt).ToList(),
                    presented.Where(r => r.Activity.Kind == ActivityKind.Move
                        && r.Activity.UnitId == firedAt && r.Events.Count > 0).ToList());
                continue;
            }

            var player = session.Players[record.Activity.PlayerIndex];
            // Failed records and records without events are not animated.
            if (!IsPresented(record))
            {
                continue;
            }

            _statusPlayer = player.Index;
            _aiActing = true;
            UpdateHud();
            if (!WithoutHumans)
            {
                // The camera follows only when humans are playing.
                FollowAction(HexesOf(record.Events), record.Activity.Kind == ActivityKind.Move);
            }
            // Mines that blow up are held before the events animate.
            HoldBlastingMines(record.Events);
            await AnimateAsync(record.Events);

            // After resolving, a destroyed unit is not found and its node is left as it is.
            var seen = session.FindUnit(record.Activity.UnitId);
            if (seen is not null && _unitNodes.TryGetValue(seen.Id, out var node))
            {
                node.SetGreyed(IsGreyed(seen));
                _shownUnits.Add(seen.Id);
            }
        }

        // Consolidation is played out after all the moments.
        if (Alive && consolidation.Count > 0)
        {
            // Units held only for the moments are released, while those still waiting for
            // consolidation are synced separately.
            ReleaseHeld(held.Except(consolidating));
            SyncWithEngine(consolidating, falling);
            UpdateHud();
            await Delay(0.6f);
            if (!Alive)
            {
                return null;
            }
            if (!WithoutHumans)
            {
                // The camera follows only the first falling building.
                FollowAction(session.Buildings.Where(b => falling.Contains(b.Id))
                    .Select(b => b.Position).Take(1).ToList(), true);
            }
            await AnimateAsync(consolidation);
            ReleaseHeld(consolidating);
        }
        else
        {
            // With nothing to consolidate, every held unit is released at once.
            ReleaseHeld(held);
        }

        if (!Alive)
        {
            return null;
        }
        // Everything is synced to the final board and input is released only on a normal finish.
        SyncWithEngine();
        UpdateHud();
        RefreshInspection();
        _aiActing = false;
        _executing = false;
        _partStart = null;
        Busy = false;
        return round;
    }

    private void SyncWithEngine(ISet<int>? held = null, ISet<int>? heldBuildings = null)
    {
        var board = Engine;
        var liveUnits = board.AllUnits().ToDictionary(u => u.Id);
        // Copied to a list because nodes are removed from the dictionary while looping.
        foreach (var id in _unitNodes.Keys.ToList())
        {
            if (held is not null && held.Contains(id))
            {
                continue;
            }
            // A unit keeps its node as long as its type and owner are
            // unchanged.
            var stale = _unitNodes[id];
            // The signature is type id and owner joined by a slash; if a unit passes from owner 0
            // to owner 1 it no longer matches, so the node is freed and rebuilt by the loop below.
            // Units gone from the board lose their node too.
            if (liveUnits.TryGetValue(id, out var unit)
                && stale.GetMeta("signature", "").AsString() == $"{unit.Type.Id}/{unit.Owner}")
            {
                continue;
            }
            _unitNodes.Remove(id);
            stale.QueueFree();
        }
        foreach (var unit in liveUnits.Values)
        {
            if (!_unitNodes.ContainsKey(unit.Id) && (held is null || !held.Contains(unit.Id)))
            {
                // Cargo units get a node, but it starts hidden.
                AddUnitNode(unit).Visible = !unit.IsCargo;
            }
        }
        // The bridge state of every bridge hex is read again from the current board.
        foreach (var hex in _map.AllHexes().Where(h => _map[h].Terrain == TerrainType.Bridge))
        {
            _board.SetBridgeDestroyed(hex, board.IsBridgeDestroyed(hex));
        }
        // With no held buildings given, every building is updated.
        foreach (var building in board.Buildings.Where(b => heldBuildings?.Contains(b.Id) != true))
        {
            _board.UpdateBuilding(building, BuildingColor(building));
        }
        LayoutUnits();
    }


    /// <summary>
    /// Puts back the plans saved for this round. Returns the players whose
    /// plans were confirmed.
    /// </summary>
    private HashSet<int> ApplyRestoredPlans(PlanningRound round)
    {
        var handled = new HashSet<int>();
        // The saved plans are taken once, so they apply only to the first part after a restore;
        // both step tables are rebuilt each part.
        var restored = _restoredPlans;
        _restoredPlans = null;
        _resumeSteps.Clear();
        _restoredHumanSteps.Clear();
        foreach (var plan in restored ?? new List<SavedPlan>())
        {
            // Saved plans for players with no plan in this round are ignored.
            if (round.Plans.All(p => p.PlayerIndex != plan.Player))
            {
                continue;
            }
            var orders = plan.Activities.Select(PlanningRound.ToCommand).ToList();
            if (plan.Confirmed)
            {
                var planned = round.PlanOf(plan.Player);
                foreach (var order in orders)
                {
                    PlanningRound.AddCommand(planned, order);
                }
                // Confirmed only after all saved orders are added, so the plan holds them all.
                planned.Confirm();
                handled.Add(plan.Player);
                // A human player's orders are kept to show the plan again.
                if (round.PlanOf(plan.Player) is not null
                    && Engine.Players[plan.Player].Controller == ControllerType.Human)
                {
                    _restoredHumanSteps[plan.Player] = orders;
                }
            }
            else if (orders.Count > 0)
            {
                // Not finished: what was decided is there, the planner
                // is asked about the rest.
                _resumeSteps[plan.Player] = orders;
            }
        }
        return handled;
    }

    /// <summary>
    /// Shows the restored plan of a human player by running its orders
    /// on a plan session of its own.
    /// </summary>
    private void ShowRestoredHumanPlan(PlanningRound round, HashSet<int> restored)
    {
        // Only one restored human plan is shown; the cast lets "none" be null and not player 0.
        var human = restored.Where(_restoredHumanSteps.ContainsKey).Cast<int?>().LastOrDefault();
        if (human is not int player)
        {
            return;
        }
        // A fresh overlay on the shared session replays the orders, and Engine then points at its
        // board so SyncWithEngine draws the planned positions; the part sets Engine back to the
        // session before execution.
        var replay = new PlanSession(_shared!, _configs, player, round.PhaseOf(player));
        foreach (var order in _restoredHumanSteps[player])
        {
            replay.Run(order);
        }
        Engine = replay.Board;
        _lastHuman = player;
        ClearSelection();
        SyncWithEngine();
        UpdateHud();
    }

    /// <summary>
    /// What has been decided this turn, to leave it and come back to it.
    /// Null when there is nothing.
    /// </summary>
    private List<SavedPlan>? CollectPendingPlans()
    {
        var pending = new List<SavedPlan>();
        // While planning, only plans that are no longer being made count.
        if (_round is not null && !_executing)
        {
            // Plans still in Planning status are left out; the rest are saved as confirmed.
            foreach (var restorable in _round.Plans.Where(p => p.Status != PlanStatus.Planning))
            {
                pending.Add(new SavedPlan(restorable.PlayerIndex, true,
                    PlanningRound.ToSaved(restorable.Activities)));
            }
        }
        else if (_round is not null)
        {
            // The round is being played out: every plan in it counts.
            foreach (var restorable in _round.Plans)
            {
                pending.Add(new SavedPlan(restorable.PlayerIndex, true,
                    PlanningRound.ToSaved(restorable.Activities)));
            }
        }
        // The draft of the plan being edited is saved unconfirmed, so a restore puts it back as
        // steps to resume.
        if (_plan is not null && _plan.Commands.Count > 0)
        {
            // Round id 0 is used when there is no round.
            var draft = new Terrain.Core.PlayerPlan(_round?.RoundId ?? 0, _plan.Player, "");
            _plan.WriteTo(draft);
            pending.Add(new SavedPlan(_plan.Player, false,
                PlanningRound.ToSaved(draft.Activities)));
        }
        // Null rather than an empty list when nothing was decided.
        return pending.Count > 0 ? pending : null;
    }

    /// <summary>
    /// Up to two hexes that the events are about: where a move starts and
    /// ends, attacker and target, or where a repair, bridge or mine is.
    /// </summary>
    private static List<HexCoord> HexesOf(IReadOnlyList<GameEvent> events)
    {
        var hexes = new List<HexCoord>();
        foreach (var gameEvent in events)
        {
            switch (gameEvent)
            {
                // The pattern makes sure the path has a hex before indexing it; a one-hex path
                // adds that hex twice.
                case UnitMovedEvent { Path.Count: > 0 } move:
                    hexes.AddRange(new[] { move.Path[0], move.Path[^1] });
                    break;
                case AttackEvent attack:
                    hexes.AddRange(new[] { attack.AttackerHex, attack.TargetHex });
                    break;
                case UnitRepairedEvent repaired:
                    hexes.Add(repaired.Position);
                    break;
                case BridgeChangedEvent bridge:
                    hexes.Add(bridge.Hex);
                    break;
                case MineLaidEvent mine:
                    hexes.Add(mine.Hex);
                    break;
            }
            // The check runs after each event, so a move or attack, which adds two hexes, always
            // ends the loop.
            if (hexes.Count >= 2)
            {
                break;
            }
        }
        return hexes;
    }

    /// <summary>
    /// The units an event is about.
    /// </summary>
    private static IEnumerable<int> HeldUnits(GameEvent gameEvent) => gameEvent switch
    {
        UnitBuiltEvent built => new[] { built.UnitId },
        UnitsTakenOverEvent taken => taken.UnitIds,
        _ => UnitsIn(gameEvent),
    };

    /// <summary>
    /// Whether a computer player plans for this seat.
    /// </summary>
    private bool IsAi(int player) => _ais.ContainsKey(player);

    /// <summary>
    /// Whether a record is played on the board: only what was carried out and left events to show.
    /// </summary>
    private static bool IsPresented(ExecutionRecord record) =>
        record.Status == ExecutionStatus.Success && record.Events.Count > 0;

    /// <summary>
    /// Whether the unit stood in a building when the part began. The unit itself has already been
    /// moved by resolving, so its place is read from the part-start snapshot.
    /// </summary>
    private bool InBuilding(KeyValuePair<int, (UnitState State, int Owner, int Health)> unit) =>
        _partStart?.Units.FirstOrDefault(u => u.Id == unit.Key) is { } start
        && _shared!.BuildingAt(HexCoord.FromOffset(start.Col, start.Row)) != null;

    /// <summary>
    /// Lets go of units held for the animations: each id gives back the count the part raised
    /// for it and leaves the table once nothing holds it, so the next sync lays it out again.
    /// </summary>
    private void ReleaseHeld(IEnumerable<int> ids)
    {
        foreach (var id in ids.ToList())
        {
            if (_animatingUnits.TryGetValue(id, out var count) && count > 1)
                _animatingUnits[id] = count - 1;
            else
                _animatingUnits.Remove(id);
        }
    }

    /// <summary>
    /// Plans for a computer player and counts the time it took.
    /// </summary>
    private async Task AiPlanAsync(PlanSession session, IAiPlayer ai, CancellationToken token)
    {
        var player = session.Player;
        lock (_times)
        {
            // The start time is written under the same lock that the finally block takes to read
            // and remove it.
            _computerPlanning[player] = Time.GetTicksUsec();
        }
        var planned = false;
        try
        {
            if (AiPlanDelaySecondsForTest > 0f)
            {
                // A test-only delay that the token can cancel.
                await Task.Delay(System.TimeSpan.FromSeconds(AiPlanDelaySecondsForTest), token);
            }
            await session.PlanWithAsync(ai, token);
            // False when the model player reports a failure; an exception also leaves it false.
            planned = ai is not LlmAi { Failure: { } };
        }
        finally
        {
            // Only a plan that was made counts towards the player's time.
            lock (_times)
            {
                // The start time is removed on every exit, including cancellation and exceptions,
                // but time is added only for a plan that was made.
                if (_computerPlanning.Remove(player, out var began) && planned)
                {
                    // Ticks are microseconds, so 2,500,000 becomes 2.5 seconds.
                    var seconds = (Time.GetTicksUsec() - began) / 1_000_000.0;
                    var times = TimesOf(player);
                    times.Turns++;
                    times.TurnSeconds += seconds;
                    times.ThinkSeconds += seconds;
                }
            }
        }

        // The first model failure is kept so the round can stop for it.
        if (ai is LlmAi { Failure: { } failure } && _llmStop is null)
        {
            _llmStop = (player, failure);
        }
    }

    /// <summary>
    /// Lets a human player work on its own overlay of the game until it
    /// confirms.
    /// </summary>
    private Task HumanPlanAsync(PlanSession session)
    {
        // Continuations run asynchronously, so completing this task from the planning interface
        // does not run the scheduler's code inline on that call.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Deferred, so the planning interface is set up on Godot's main thread at idle time and
        // not on the caller's stack.
        Callable.From(() => BeginHumanPlanning(session, done)).CallDeferred();
        return done.Task;
    }
}
