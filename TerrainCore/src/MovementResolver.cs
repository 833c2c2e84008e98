/*
 * Resolves one round of queued moves on a cloned board and reports, for each intent, the path it
 * took or the error that stopped it. Run keeps a queue of intents for each player, in input order,
 * and only ever looks at the first intent in each queue. On each pass it orders those heads by
 * priority and tries them in turn: the first head that does not have to wait for another player is
 * either walked or rejected. If every head is waiting, the circle of waiting players is broken by
 * rejecting their heads. When a unit's move is cut short or rejected, its remaining moves are
 * dropped. Any exception, or any hex that becomes overfilled during the round, turns the whole
 * round into a failure that rejects every intent.
 */
namespace Terrain.Core;

public static class MovementResolver
{
    public const string Blocked = "error.move_blocked";
    public const string CutOff = "error.move_cut_off";
    public const string Cycle = "error.move_cycle";
    public const string Unresolved = "error.move_resolution";
    public const string Shortened = "move.shortened";

    public static MovementResolution Compute(
        GameEngine current,
        IReadOnlyList<MoveIntent> intents,
        IReadOnlyList<int> playerOrder,
        int round)
    {
        try
        {
            // All moves are applied to a clone, so the caller's engine is never changed, even when
            // the round fails.
            var board = current.Clone();
            var all = new Run(board, intents, playerOrder, round).All();

            // Only hexes that are overfilled after the round and were not overfilled before it
            // count. A stack that already existed at the start is not blamed on this round.
            var fresh = Overfilled(board).Except(Overfilled(current)).ToList();
            return fresh.Count == 0
                ? new MovementResolution(all, null)
                : Failed(intents, $"Round {round}: too many units on {string.Join(", ", fresh)} after resolving the moves.");
        }
        catch (Exception exn)
        {
            // This also catches the exception Walk throws when an executed move fails, so a round
            // never propagates an error.
            return Failed(intents, $"Round {round}: {exn}");
        }
    }

    /// <summary>
    /// Every intent gets a ResolvedMove with no path and the Unresolved error, ordered by player
    /// index.
    /// </summary>
    private static MovementResolution Failed(IEnumerable<MoveIntent> intents, string reason) =>
        new(intents.OrderBy(i => i.Activity.PlayerIndex)
            .Select(i => new ResolvedMove(i.Activity, null, Unresolved))
            .ToList(),
            reason);

    /// <summary>
    /// A hex without a building may hold only one unit. A hex with a building fails only when
    /// OccupiedSlots exceeds 6.
    /// </summary>
    private static IEnumerable<HexCoord> Overfilled(GameEngine board) =>
        from g in board.Units.GroupBy(u => u.Position)
        where board.BuildingAt(g.Key) == null
            ? g.Count() > 1
            : board.OccupiedSlots(g.Key) > Rules.BuildingSlots
        select g.Key;

    private sealed class Run
    {
        private readonly GameEngine _board;
        /// <summary>
        /// Maps each player to a turn rank that rotates with the round. A lower rank moves earlier
        /// among moves of equal cost.
        /// </summary>
        private readonly Dictionary<int, int> _rank;
        /// <summary>
        /// Maps each unit id to the summed cost of all of that unit's intents in the round, not
        /// just the next one.
        /// </summary>
        private readonly Dictionary<int, int> _cost;
        private readonly SortedDictionary<int, List<MoveIntent>> _queues = [];
        /// <summary>
        /// Holds the units that completed at least one Walk this round. Evaluate uses it to report
        /// CutOff instead of cannot_move.
        /// </summary>
        private readonly HashSet<int> _moved = [];
        private readonly List<ResolvedMove> _done = [];

        public Run(GameEngine board, IReadOnlyList<MoveIntent> intents, IReadOnlyList<int> playerOrder,
            int round)
        {
            _board = board;
            foreach (var i in intents)
            {
                if (!_queues.TryGetValue(i.Activity.PlayerIndex, out var q))
                    _queues[i.Activity.PlayerIndex] = q = [];
                q.Add(i);
            }

            // Players listed in playerOrder who have intents come first, in that order. Any other
            // players with intents follow in ascending index, because the queue keys are sorted.
            var movers = playerOrder.Where(_queues.ContainsKey)
                .Concat(_queues.Keys.Where(p => !playerOrder.Contains(p))).ToList();
            // For example, with three movers in round 2, index 0 gets ((0-1)%3+3)%3 = 2, index 1
            // gets 0 and index 2 gets 1, so the second mover goes first. The double modulo keeps
            // the negative remainder in range.
            _rank = movers.Select((player, index) => (player, index))
                .ToDictionary(m => m.player, m => ((m.index - (round - 1)) % movers.Count + movers.Count) % movers.Count);
            _cost = intents.GroupBy(i => i.Activity.UnitId)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Cost));
        }

        /// <summary>
        /// The lowest tuple wins. Cheaper total unit cost comes first, then the lower rank, and
        /// finally the lower unit id, which makes the order deterministic.
        /// </summary>
        private (int, int, int) Priority(MoveIntent intent) =>
            (_cost[intent.Activity.UnitId], _rank[intent.Activity.PlayerIndex], intent.Activity.UnitId);

        public List<ResolvedMove> All()
        {
            // Every pass removes at least one intent, through Walk, Reject or BreakCircle, so the
            // loop always ends.
            while (_queues.Values.Any(q => q.Count > 0))
            {
                var heads = _queues.Values.Where(q => q.Count > 0).Select(q => q[0])
                    .OrderBy(Priority).ToList();
                var waiting = new Dictionary<int, List<int>>();
                var walked = false;
                foreach (var head in heads)
                {
                    var step = Evaluate(head);
                    if (step.WaitsFor is {} stuckOn)
                    {
                        waiting[head.Activity.PlayerIndex] = stuckOn;
                        continue;
                    }
                    if (step.Error is {} error)
                        Reject(head, error);
                    else
                        Walk(head, step.Length, step.Strikes);
                    // Only one move is applied per pass, because it changes the board and
                    // therefore every other head's evaluation.
                    walked = true;
                    break;
                }

                // Reached only when every head is waiting. The chain of waits is followed starting
                // from the highest-priority head.
                if (!walked) BreakCircle(heads[0].Activity.PlayerIndex, waiting);
            }

            return _done;
        }

        private void BreakCircle(int start, Dictionary<int, List<int>> waiting)
        {
            var circle = new List<int>();
            var player = start;
            // Every player named in a wait has a queued head, and every head waited, so each
            // lookup succeeds. For example, the chain 2→5→3→5 forms the circle 5,3; player 2 is
            // left out and retries on a later pass.
            while (!circle.Contains(player)) { circle.Add(player); player = waiting[player][0]; }
            foreach (var p in circle.Skip(circle.IndexOf(player)).ToList())
                Reject(_queues[p][0], Cycle);
        }

        private sealed record Step(int Length, string? Error, List<int>? WaitsFor, int? Strikes = null);

        /// <summary>
        /// The returned Step means one of three things: an Error to reject the head, WaitsFor to
        /// defer it until those players move, or a Length in path steps to walk, with an optional
        /// strike.
        /// </summary>
        private Step Evaluate(MoveIntent head)
        {
            var activity = head.Activity;
            if (_board.Winner != null)
                return new Step(0, "error.game_over", null);
            var unit = _board.FindUnit(activity.UnitId);
            if (unit == null)
                return new Step(0, "error.plan_unit_gone", null);
            if (unit.Owner != activity.PlayerIndex)
                return new Step(0, "error.plan_owner_changed", null);
            if (unit.Position != head.Path[0])
                return new Step(0, CutOff, null);
            bool mayMove;
            using (_board.ActAs(activity.PlayerIndex))
                mayMove = _board.CanMove(unit);
            if (!mayMove)
                return new Step(0, _moved.Contains(unit.Id) ? CutOff : "error.cannot_move", null);

            var others = _queues.Where(q => q.Key != activity.PlayerIndex).SelectMany(q => q.Value).ToList();

            // Other players boarding this transport or leaving it move first.
            if (unit.Type.TransportCount > 0)
            {
                // Matches other players' intents that board this unit and end on its hex, and
                // other players' cargo units that start from its hex.
                var unboardings = others
                    .Where(o => (o.Boards is {} b && b == unit.Id && o.Path[^1] == unit.Position)
                                || (o.Path[0] == unit.Position && unit.Cargo.Any(c => c.Id == o.Activity.UnitId)))
                    .ToList();
                if (unboardings.Count > 0)
                    return new Step(0, null, unboardings.Select(i => i.Activity.PlayerIndex).Distinct().ToList());
            }

            // Claims made by higher-priority units are applied only when this unit has a single
            // intent queued.
            var solo = _queues[activity.PlayerIndex].Count(i => i.Activity.UnitId == unit.Id) == 1;
            var claims = solo
                ? others.Where(o => Priority(o).CompareTo(Priority(head)) < 0)
                    .Select(o => o.Activity.UnitId).Distinct()
                    .Select(id => (Unit: _board.FindUnit(id), Claim: Claim(id)))
                    .Where(c => c.Claim != null).Select(c => (Unit: c.Unit!, Claim: c.Claim!.Value)).ToList()
                : [];

            IReadOnlyList<UnitState> ClaimedAt(HexCoord hex) =>
                claims.Where(c => c.Claim == hex && c.Unit.Id != unit.Id).Select(c => c.Unit).ToList();

            var path = head.Path;
            // If CanStrike refuses the full path, the unit still moves, planned on the path
            // without its final hex.
            if (head.Strikes is { } strikeTarget)
            {
                using (_board.ActAs(activity.PlayerIndex))
                {
                    if (_board.CanStrike(unit, head.Path, strikeTarget))
                        return new Step(head.Path.Count - 1, null, null, strikeTarget);
                }
                path = head.Path.Take(head.Path.Count - 1).ToList();
            }
            var queued = others.Select(o => o.Activity.UnitId).Where(id => id != unit.Id).ToHashSet();
            // stop is computed with an empty set of ids; open is computed with the ids of units
            // that other players still plan to move. If open goes further and a non-cargo queued
            // unit stands on path[open], its owners must move first.
            var stop = _board.FurthestStop(unit, path, new HashSet<int>(), ClaimedAt);
            var open = _board.FurthestStop(unit, path, queued, ClaimedAt);
            if (open > stop)
            {
                var target = path[open];
                var friendFirst = others
                    .Where(o => _board.FindUnit(o.Activity.UnitId) is { } u && !u.IsCargo && u.Position == target)
                    .Select(o => o.Activity.PlayerIndex)
                    .Distinct().ToList();
                if (friendFirst.Count > 0)
                    return new Step(0, null, friendFirst);
            }
            // A stop of 0 means the unit cannot leave its start hex.
            return stop switch
            {
                0 => new Step(0, Blocked, null),
                _ => new Step(stop, null, null),
            };
        }

        /// <summary>
        /// Predicts the hex a queued unit will end on. The result is null if the unit is gone, has
        /// no intents, is not at its first path start, ends with a strike, or cannot move. A
        /// boarding move claims its final hex.
        /// </summary>
        private HexCoord? Claim(int unitId)
        {
            var unit = _board.FindUnit(unitId);
            var moves = _queues.Values.SelectMany(q => q).Where(i => i.Activity.UnitId == unitId).ToList();
            if (unit == null || moves.Count == 0 || unit.Position != moves[0].Path[0]) return null;
            if (moves[^1].Strikes != null) return null;
            if (moves[^1].Boards != null) return moves[^1].Path[^1];
            var path = moves[0].Path.ToList();
            // Paths are chained while each one starts where the previous ended. For example, A-B-C
            // followed by C-D becomes A-B-C-D; the first gap stops the chaining.
            foreach (var later in moves.Skip(1))
            {
                if (later.Path[0] != path[^1]) break;
                path.AddRange(later.Path.Skip(1));
            }
            var queued = _queues.Values.SelectMany(q => q).Select(o => o.Activity.UnitId).ToHashSet();
            using (_board.ActAs(unit.Owner))
            {
                if (!_board.CanMove(unit)) return null;
                var ahead = _board.FurthestStop(unit, path, queued, _ => Array.Empty<UnitState>());
                return ahead > 0 ? path[ahead] : null;
            }
        }

        private void Walk(MoveIntent head, int length, int? strikes)
        {
            var activity = head.Activity;
            // Length counts steps, so the move keeps length + 1 hexes, start included.
            var path = head.Path.Take(length + 1).ToList();
            var step = _board.ExecuteAs(activity.PlayerIndex, e => e.MoveAlong(activity.UnitId, path, strikes));
            if (!step.Ok)
                throw new InvalidOperationException(
                    $"The resolved move of unit {activity.UnitId} to {path[^1]} failed: {step.Error}");

            _queues[activity.PlayerIndex].Remove(head);
            _moved.Add(activity.UnitId);
            var exploded = step.Events.Any(e => e is MineExplodedEvent);
            var shortened = path.Count < head.Path.Count;
            // A shortened move is marked Shortened only when no mine exploded during it.
            _done.Add(new ResolvedMove(activity, path, null, shortened && !exploded ? Shortened : null, strikes));
            // The unit's remaining intents are dropped: as plan_unit_gone if the unit was
            // destroyed, or as CutOff if its move was shortened.
            if (_board.FindUnit(activity.UnitId) == null) Drop(activity.UnitId, "error.plan_unit_gone");
            else if (shortened) Drop(activity.UnitId, CutOff);
        }

        private void Reject(MoveIntent head, string error)
        {
            _queues[head.Activity.PlayerIndex].Remove(head);
            _done.Add(new ResolvedMove(head.Activity, null, error));
            // Later intents of the rejected unit keep the game_over or plan_unit_gone error; any
            // other rejection cuts them off.
            Drop(head.Activity.UnitId, error is "error.game_over" or "error.plan_unit_gone" ? error : CutOff);
        }

        /// <summary>
        /// Removes every remaining intent of the unit from all queues and records each one with the
        /// given error.
        /// </summary>
        private void Drop(int unitId, string error)
        {
            foreach (var q in _queues.Values)
                foreach (var later in q.Where(i => i.Activity.UnitId == unitId).ToList())
                {
                    q.Remove(later);
                    _done.Add(new ResolvedMove(later.Activity, null, error));
                }
        }
    }
}
