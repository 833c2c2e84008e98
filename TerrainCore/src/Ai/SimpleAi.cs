/*
 * Returns one command per call for the current player. In the movement phase it builds a
 * priority-ordered queue of the player's own units, including carried ones, and returns the first
 * destination found; any other phase returns the first unit action, and a factory build only when
 * no unit acts. Destinations come from terrain-cost distance fields computed backward from goal
 * hexes and cached for the round. BestTowards, ShipMove and Disembark compare those fields across
 * each unit's reachable tiles. Units that found nothing are remembered until round, phase or
 * player changes, so repeated calls skip them and the movement phase ends with null.
 */
using Terrain.Core;

namespace Terrain.Core.Ai;

/// <summary>
/// A rule-based opponent that picks one command at a time from the game state.
///
///   • units that can capture head for buildings that are not their side's;
///   • wounded units fall back to a building that repairs them;
///   • units work the objective steps of their nation: occupying, securing, clearing
///     mines, repairing or blowing bridges; engineers also repair broken bridges and
///     lay mines toward nearby threats;
///   • ships and trucks carry foot units toward foreign buildings.
///
/// Movement order: transports first, then capturing units, then other units, ranged
/// units last.
/// </summary>
public sealed class SimpleAi : IAiPlayer
{
    /// <summary>Distance field per (movement profile, domain, goal), cleared each round.</summary>
    private readonly Dictionary<(MoveProfile Profile, Domain Domain, HexCoord Goal), Dictionary<HexCoord, int>> _distanceFields = [];

    /// <summary>Units that found no move this phase; cleared when round, phase or player changes.</summary>
    private readonly HashSet<int> _idleUnits = [];
    /// <summary>
    /// Key compared on every call to decide when _idleUnits is stale; the -1 entries only mark that
    /// no turn has been seen yet.
    /// </summary>
    private (int Round, GamePhase Phase, int Player) _turn = (-1, GamePhase.Movement, -1);
    /// <summary>
    /// Round the cached distance fields were built in; a different engine.Round empties the cache
    /// before any field is looked up.
    /// </summary>
    private int _fieldRound = -1;

    /// <summary>
    /// The command is computed synchronously before the task is created, and the cancellation token
    /// is never consulted.
    /// </summary>
    public Task<AiCommand?> NextCommandAsync(GameEngine engine, CancellationToken cancellationToken) =>
        Task.FromResult(NextCommand(engine));

    public AiCommand? NextCommand(GameEngine engine)
    {
        // Distance fields are rebuilt each round.
        if (_fieldRound != engine.Round)
        {
            // The cache is only ever emptied here, so MoveFor and ActionFor called on their own
            // use fields from the round of the last NextCommand call.
            _distanceFields.Clear();
            _fieldRound = engine.Round;
        }

        // Any change of round, phase or player makes earlier idle units eligible again; within one
        // turn a unit stays skipped even if later moves by others would open a path for it.
        var pointer = (engine.Round, engine.Phase, engine.CurrentPlayer.Index);
        if (_turn != pointer)
        {
            _idleUnits.Clear();
            _turn = pointer;
        }
        // Every phase other than Movement is treated as an action phase.
        return engine.Phase == GamePhase.Movement ? NextMove(engine) : NextAction(engine);
    }

    private AiCommand? NextMove(GameEngine engine)
    {
        int me = engine.CurrentPlayer.Index;
        // Cargo is added through SelectMany so passengers can be told to get off. Units whose
        // MovePointsLeft is not null, idle units and naval mines are left out. OrderByDescending
        // keeps the engine's order among equal priorities, so transports (3) come before capturers
        // (2), other units (1) and ranged units (0).
        var queue = engine.Units.Concat(engine.Units.SelectMany(u => u.Cargo))
            .Where(u => u.Owner == me && engine.CanMove(u) && u.MovePointsLeft is null && !_idleUnits.Contains(u.Id) && !u.Type.IsNavalMine)
            .OrderByDescending(MovePriority)
            .ToList();
        foreach (var unit in queue)
        {
            var reach = engine.GetReachable(unit);
            // With no path and no strike tile nothing can be chosen, so the unit is marked idle
            // without running the destination search.
            if (reach.Paths.Count == 0 && reach.Strikes.Count == 0)
            {
                _idleUnits.Add(unit.Id);
                continue;
            }
            var destination = ChooseDestination(engine, unit, reach);
            // With nowhere better to go, a unit steps out of a crowded factory.
            destination ??= engine.Actor.HasValue ? ClearFactoryExit(engine, unit, reach) : null;
            // Only the first unit with a destination is returned; the queue is rebuilt from the
            // updated state on the next call.
            if (destination is { } hex) return new MoveCommand(unit.Id, hex);
            // Marking the unit idle keeps it from being searched again on every later call this
            // phase, and it is what lets the loop finally return null.
            _idleUnits.Add(unit.Id);
        }
        return null;
    }

    /// <summary>The free reachable tile nearest an enemy HQ, for a unit standing in a
    /// factory it shares with other units; null otherwise.</summary>
    private static HexCoord? ClearFactoryExit(GameEngine engine, UnitState unit, Reachability reach)
    {
        var building = engine.BuildingAt(unit.Position);
        // Only applies to a unit on a factory tile holding at least two units.
        if (building is not { Type: BuildingType.Factory } || engine.UnitsAt(unit.Position).Count() < 2) return null;
        // Unowned headquarters are not counted as enemy ones.
        var enemyHqs = engine.Buildings.Where(b => b.Type == BuildingType.Headquarters && b.Owner is int o && !engine.AreAllied(o, unit.Owner)).Select(b => b.Position).ToList();
        // Candidates are reachable tiles with neither a building nor a unit, ranked by hex
        // distance to the nearest enemy HQ. With no enemy HQ every tile ties at 0 and the first in
        // Paths order wins. The cast to nullable makes FirstOrDefault give null, not a default
        // coordinate, when no tile qualifies.
        return reach.Paths.Keys
            .Where(h => engine.BuildingAt(h) is null && !engine.UnitsAt(h).Any())
            .OrderBy(h => enemyHqs.Count == 0 ? 0 : enemyHqs.Min(q => q.DistanceTo(h)))
            .Cast<HexCoord?>()
            .FirstOrDefault();
    }

    /// <summary>
    /// The checks run in order, so a transport that can also capture still ranks 3, and a ranged
    /// unit that can capture ranks 2, not 0.
    /// </summary>
    private static int MovePriority(UnitState unit) =>
        unit.Type.TransportCount > 0 ? 3 : unit.Type.CanCapture ? 2 : unit.Type.IsRangedWeapon ? 0 : 1;

    /// <summary>One unit's move off the shared field cache.</summary>
    public MoveCommand? MoveFor(GameEngine engine, UnitState unit)
    {
        // Same choice as NextMove but without the idle set or the factory-exit fallback; distance
        // fields still come from the shared cache.
        var reach = engine.GetReachable(unit);
        return reach.Paths.Count == 0 && reach.Strikes.Count == 0 ? null : ChooseDestination(engine, unit, reach) is { } hex ? new MoveCommand(unit.Id, hex) : null;
    }

    // ---- movement destinations ------------------------------------------

    private HexCoord? ChooseDestination(GameEngine engine, UnitState unit, Reachability reach)
    {
        int me = unit.Owner;
        // Carried units are handled only by Disembark; no later rule applies to them.
        if (unit.IsCargo) return Disembark(engine, unit, reach);

        // Self-destructing units take the most valuable strike in reach.
        if (unit.Type.SelfDestructs &&
            BestStrike(engine, unit, reach) is { } drop)
            return drop;

        // Ships and trucks are routed before the conquering check and the retreat rule, so those
        // rules never apply to transports.
        if (IsShip(unit)) return ShipMove(engine, unit, reach);
        if (IsTruck(unit)) return TruckMove(engine, unit, reach);
        // Returning null leaves the unit in place; in NextMove that marks it idle for the rest of
        // the phase.
        if (engine.IsConquering(unit)) return null; // holds the building it is taking
        // The retreat test below uses integer percent arithmetic: with MaxHealth 10, Health 3
        // gives 300 < 400 and heads for repair, while Health 4 gives 400 and does not.
        var goals = new List<HexCoord>();

        // Wounded units heal somewhere they are allowed to get repaired.
        if (unit.Health * 100 < unit.Type.MaxHealth * 40 &&
            BestTowards(engine, unit, reach, RepairPoints(engine, unit)) is { } refit)
            return refit;

        // A passenger waits where a truck or ship will come for it.
        if (RideTo(engine, unit, reach) is { } spot) return spot;

        // Then the objective steps this unit is assigned to, in order; a unit already
        // in place for one holds still.
        foreach (var step in AssignedSteps(engine, unit))
        {
            // Holding one step ends the whole search, so a unit in place for an earlier step never
            // considers later steps, bridges or captures.
            if (HoldsStep(engine, unit, step)) return null;
            // When a step's goals give no tile nearer than the start, the loop falls through to
            // the next assigned step.
            if (BestTowards(engine, unit, reach, ObjectiveGoals(engine, unit, step)) is { } step1)
                return step1;
        }

        if (unit.Type.CanRepairOthers &&
            BrokenBridgeToRepair(engine, unit) is { } brokenBridge)
        {
            // An engineer beside the broken bridge stays put; the repair itself is issued in the
            // action phase by EngineerWork.
            if (unit.Position.DistanceTo(brokenBridge) == 1) return null;
            // A RepairBridge step is built on the spot so that ObjectiveGoals supplies the intact,
            // enterable neighbours of the bridge as goals.
            if (BestTowards(engine, unit, reach, ObjectiveGoals(engine, unit, new ObjectiveStep(ObjectiveGoal.RepairBridge, brokenBridge.Col, brokenBridge.Row, Reward: 0))) is { } repairSite)
                return repairSite;
        }

        // Units that can take buildings head for the nearest opponent's one.
        if (unit.Type.CanCapture)
        {
            // Any building whose owner is not allied, unowned ones included, as long as the engine
            // reports a free slot on it.
            var captureGoals = engine.Buildings
                .Where(b => b.Owner is not int o || !engine.AreAllied(o, me))
                .Where(b => engine.HasFreeSlot(b))
                .Select(b => b.Position).ToList();
            // Ranged capturers only aim at buildings they can reach this move; otherwise they fall
            // through to the firing rules.
            if (unit.Type.IsRangedWeapon) captureGoals = captureGoals.Where(reach.Paths.ContainsKey).ToList();
            if (BestTowards(engine, unit, reach, captureGoals) is { } dest)
                return dest;
        }

        // Self-destructing units close in on anything they can strike; others look
        // for a tile to hit from, then head for enemy headquarters and targets.
        if (unit.Type.SelfDestructs)
        {
            // Goals are the positions of every unit that engine.CanStrikeTarget accepts, whatever
            // its owner.
            if (BestTowards(engine, unit, reach, engine.Units.Where(u => engine.CanStrikeTarget(unit, u)).Select(u => u.Position).ToList()) is { } diver) return diver;
        }
        else
        {
            // Direct attackers look for a firing tile first; ranged units are handled by the next
            // two branches.
            if (unit.Type.CanAttack && !unit.Type.IsRangedWeapon)
            {
                if (BestStrikePosition(engine, unit, reach) is { } hitter) return hitter;
            }
            // A ranged unit that can already fire from where it stands stays put.
            else if (unit.Type.IsRangedWeapon && EnemyInRangeFrom(engine, unit, unit.Position))
            {
                // Staying keeps the unit on a tile from which the action phase can attack.
                return null;
            }
            // Reached only when the ranged unit cannot fire from where it stands; any reachable
            // tile that can damage a visible enemy is taken.
            if (unit.Type.IsRangedWeapon && BestStrikePosition(engine, unit, reach) is { } sniper) return sniper;

            // Enemy headquarters are only those with an owner not allied to this unit.
            var objectives = engine.Buildings
                .Where(b => b.Type == BuildingType.Headquarters && b.Owner is int o && !engine.AreAllied(o, me))
                .Select(b => b.Position).ToList();
            // BestTowards gives null when no reachable tile is nearer than the start, and the unit
            // then heads for enemy units and foreign buildings instead.
            if (BestTowards(engine, unit, reach, objectives) is { } destination) return destination;
            return BestTowards(engine, unit, reach, EnemyTargets(engine, unit));
        }
        // Reached only by self-destructing units that found nothing to strike or close in on.
        return null;
    }

    /// <summary>The current, unmet step of each of the nation's objectives.</summary>
    private static IEnumerable<ObjectiveStep> OpenSteps(GameEngine engine, Nation nation) =>
        engine.ObjectivesOf(nation).Select(engine.CurrentStep).OfType<ObjectiveStep>()
            .Where(step => !engine.IsStepMet(nation, step));

    /// <summary>Whether the unit is the kind of force an objective step needs — a capturer
    /// for a capture, a unit of the step's domain for occupying or securing, an engineer
    /// for anything else.</summary>
    private static bool Suits(UnitState unit, ObjectiveStep step) => step.Goal switch
    {
        ObjectiveGoal.Capture => unit.Type.CanCapture,
        ObjectiveGoal.Occupy or ObjectiveGoal.Secure => step.Domain is not { } domain || unit.Type.Domain == domain,
        _ => unit.Type.CanRepairOthers,
    };

    /// <summary>The steps this unit is among the nearest suitable units of its nation for:
    /// the two nearest for securing an area, the nearest one otherwise.</summary>
    private static List<ObjectiveStep> AssignedSteps(GameEngine engine, UnitState unit)
    {
        // Nation is taken from the owning player, and assignment is shared by every player of that
        // nation.
        var nation = engine.Players[unit.Owner].Nation;
        var mine = new List<ObjectiveStep>();
        foreach (var step in OpenSteps(engine, nation))
        {
            if (!Suits(unit, step)) continue;
            // Ranking covers every suitable unit of the nation, this unit included, ordered by hex
            // distance and then Id, so each unit computes the same ranking.
            var claimants = engine.Units
                .Where(u => engine.Players[u.Owner].Nation == nation && Suits(u, step))
                .OrderBy(u => u.Position.DistanceTo(step.Hex)).ThenBy(u => u.Id)
                .Take(step.Goal == ObjectiveGoal.Secure ? 2 : 1); // an area takes more than one hull
            // Example: for a Secure step with suitable units at distances 1, 2 and 5, the first
            // two are assigned and the third goes on to the other rules.
            if (claimants.Contains(unit)) mine.Add(step);
        }
        return mine;
    }

    /// <summary>Whether the unit already stands where its step is worked, so it stops
    /// there.</summary>
    private static bool HoldsStep(GameEngine engine, UnitState unit, ObjectiveStep step) => step.Goal switch
    {
        ObjectiveGoal.Occupy => unit.Position == step.Hex,
        ObjectiveGoal.Secure => unit.Position.DistanceTo(step.Hex) <= step.Radius,
        ObjectiveGoal.RepairBridge or ObjectiveGoal.DestroyBridge => unit.Position.DistanceTo(step.Hex) == 1,
        ObjectiveGoal.ClearMines => unit.Position.DistanceTo(step.Hex) <= step.Radius && !RevealedEnemyMines(engine, unit, step).Any(),
        _ => false,
    };

    /// <summary>
    /// Non-allied mines visible to the unit's owner inside the step's radius. HoldsStep uses it so
    /// a clearing unit keeps moving while any revealed mine remains, and ObjectiveGoals uses it to
    /// aim beside those mines.
    /// </summary>
    private static IEnumerable<MineState> RevealedEnemyMines(GameEngine engine, UnitState unit, ObjectiveStep step) =>
        engine.Mines.Where(m => !engine.AreAllied(m.Owner, unit.Owner) &&
                                engine.IsMineVisible(m, unit.Owner) &&
                                m.Position.DistanceTo(step.Hex) <= step.Radius);

    /// <summary>Where a step is worked: the intact, enterable neighbours of a bridge; the
    /// mine-free hexes beside revealed enemy mines in the area; otherwise the step's hex.</summary>
    private static List<HexCoord> ObjectiveGoals(GameEngine engine, UnitState unit, ObjectiveStep step)
    {
        switch (step.Goal)
        {
            case ObjectiveGoal.RepairBridge or ObjectiveGoal.DestroyBridge:
                // Neighbours that are themselves destroyed bridges or that the unit type cannot
                // enter are dropped; an empty list makes BestTowards return null.
                return engine.Map.NeighborsOf(step.Hex).Where(h => !engine.IsBridgeDestroyed(h) && engine.CostToEnterHex(unit.Type, h) != Rules.Impassable).ToList();
            // The when-clause sends a ClearMines step with no revealed mines to the default
            // branch, which aims at the step's centre hex.
            case ObjectiveGoal.ClearMines when RevealedEnemyMines(engine, unit, step).ToList() is { Count: > 0 } mines:
                // Neighbours of several mines are kept once, and any tile holding a mine of any
                // owner is excluded.
                return mines.SelectMany(m => engine.Map.NeighborsOf(m.Position)).Distinct().Where(h => engine.MineAt(h) is null).ToList();
            default:
                return [step.Hex];
        }
    }

    /// <summary>Work an engineer can do on the spot for its nation's open steps, or null.</summary>
    private static AiCommand? ObjectiveWork(GameEngine engine, UnitState engineer)
    {
        var nation = engine.Players[engineer.Owner].Nation;
        foreach (var step in OpenSteps(engine, nation))
        {
            switch (step.Goal)
            {
                case ObjectiveGoal.RepairBridge or ObjectiveGoal.DestroyBridge:
                    // A bridge is worked only when its state differs from the wanted one: a
                    // destroyed bridge for RepairBridge, an intact one for DestroyBridge.
                    bool destroy = step.Goal == ObjectiveGoal.DestroyBridge;
                    if (engine.BridgeTargets(engineer).Any(t => t.Hex == step.Hex && t.Destroyed != destroy))
                        return new BridgeCommand(engineer.Id, step.Hex, destroy);
                    break;
                case ObjectiveGoal.ClearMines:
                    // Example: with Radius 2 an engineer 6 hexes from the step's hex skips the
                    // step, while one 5 away may scan if a hidden enemy mine lies within 3 hexes
                    // of it.
                    if (engineer.Position.DistanceTo(step.Hex) > step.Radius + Rules.MineScanRadius) break; // not on the way
                    // Unseen enemy mines close by in the step's area: scan to reveal them.
                    if (engine.Mines.Any(m => !engine.AreAllied(m.Owner, engineer.Owner) && !engine.IsMineVisible(m, engineer.Owner) &&
                                              m.Position.DistanceTo(step.Hex) <= step.Radius &&
                                              m.Position.DistanceTo(engineer.Position) <= Rules.MineScanRadius) &&
                        engine.CanScanMines(engineer))
                        return new ScanMinesCommand(engineer.Id);
                    // A ClearMines step with nothing to scan produces no work, and the next open
                    // step is tried.
                    break;
            }
        }
        // Null lets EngineerWork go on to bridges, mine laying and scanning.
        return null;
    }

    /// <summary>The nearest destroyed bridge that no open objective wants kept broken and
    /// for which this engineer is the closest engineer of its nation.</summary>
    private static HexCoord? BrokenBridgeToRepair(GameEngine engine, UnitState engineer)
    {
        var nation = engine.Players[engineer.Owner].Nation;
        // Bridges targeted by an open DestroyBridge step are left broken.
        var keepBroken = OpenSteps(engine, nation).Where(s => s.Goal == ObjectiveGoal.DestroyBridge).Select(s => s.Hex).ToHashSet();
        // Nearest bridge first; the first one for which this engineer wins the ranking below is
        // returned, so each bridge is claimed by a single engineer.
        foreach (var bridge in engine.DestroyedBridges.Where(b => !keepBroken.Contains(b)).OrderBy(b => b.DistanceTo(engineer.Position)))
        {
            // Engineers of every player of the nation compete; equal distances go to the lower Id.
            var closest = engine.Units.Where(u => u.Type.CanRepairOthers && engine.Players[u.Owner].Nation == nation)
                .MinBy(u => (u.Position.DistanceTo(bridge), u.Id));
            // Only the winning engineer gets this bridge; others try the next nearest.
            if (closest == engineer) return bridge;
        }
        // Null when no bridge is claimed, including when there are no destroyed bridges.
        return null;
    }

    /// <summary>
    /// Visible non-allied units plus every non-allied or unowned building; Distinct keeps a hex
    /// holding both only once.
    /// </summary>
    private static List<HexCoord> EnemyTargets(GameEngine engine, UnitState unit) =>
        engine.Units.Where(u => !engine.AreAllied(u.Owner, unit.Owner) && !engine.IsHidden(u, unit.Owner)).Select(u => u.Position)
            .Concat(engine.Buildings.Where(b => b.Owner is not int o || !engine.AreAllied(o, unit.Owner)).Select(b => b.Position))
            .Distinct().ToList();

    /// <summary>Buildings that repair the unit, leaving out factories that already hold
    /// units.</summary>
    private static List<HexCoord> RepairPoints(GameEngine engine, UnitState unit) =>
        engine.Buildings.Where(b => engine.RepairsUnit(b, unit))
            .Where(b => b.Type != BuildingType.Factory || !engine.UnitsAt(b.Position).Any())
            .Select(b => b.Position).ToList();

    /// <summary>The reachable strike tile whose target loses the most of its cost, a kill
    /// scoring extra.</summary>
    private static HexCoord? BestStrike(GameEngine engine, UnitState drone, Reachability reach)
    {
        HexCoord? best = null;
        // Starting at 0 means a strike is chosen only when its value is positive.
        double bestValue = 0;
        // Sorting by target id makes equal values resolve to the lowest target id, because only a
        // strictly greater value replaces the best.
        foreach (var (hex, option) in reach.Strikes.OrderBy(s => s.Value.TargetId))
        {
            var target = engine.FindUnit(option.TargetId);
            // Damage is capped at the target's remaining health, so overkill adds nothing.
            int dealt = Math.Min(engine.CalculateDamage(drone.Type, target).Total, target.Health);
            if (dealt <= 0) continue;
            // Value is the share of the target's cost destroyed plus 1000 for a kill. Example:
            // cost 300, MaxHealth 10, Health 4, damage 6 capped to 4 gives 300 * 4 / 10 = 120,
            // plus 1000 = 1120.
            double value = target.Type.Cost * (double)dealt / target.Type.MaxHealth + (dealt >= target.Health ? 1000 : 0);
            if (value > bestValue) { bestValue = value; best = hex; }
        }
        return best;
    }

    /// <summary>The reachable tile outside buildings from which the unit scores best on a
    /// visible enemy in range: damage, kills and cover count.</summary>
    private HexCoord? BestStrikePosition(GameEngine engine, UnitState unit, Reachability reach)
    {
        HexCoord? best = null;
        // The score may stay at or below zero; the best-is-null test below still accepts the first
        // valid pair.
        int bestScore = 0;
        var targets = engine.Units.Where(u => !engine.AreAllied(u.Owner, unit.Owner) && !engine.IsHidden(u, unit.Owner)).ToList();
        // Building tiles are never used as firing spots.
        foreach (var hex in reach.Paths.Keys.Where(h => engine.BuildingAt(h) is null))
        {
            foreach (var target in targets)
            {
                // Targets whose hit domain is outside the unit's Targets mask are skipped.
                if ((unit.Type.Targets & engine.HitDomainOf(target)) == 0) continue;
                int distance = hex.DistanceTo(target.Position);
                // The target must lie between MinRange and MaxRange inclusive from the candidate
                // tile.
                if (distance < unit.Type.MinRange || distance > unit.Type.MaxRange) continue;
                int damage = engine.CalculateDamage(unit.Type, target).Total;
                if (damage == 0) continue;
                var terrainHere = Rules.Terrain[engine.Map[hex].Terrain];
                // Score = 3 * damage - target health + the tile's PierceProtection + 2 * distance.
                // Example: damage 5, target health 8, protection 2, distance 3 gives 15 - 8 + 2 +
                // 6 = 15; a kill adds 50. The distance term favours firing from farther away.
                int score = damage * 3 - target.Health + terrainHere.PierceProtection + distance * 2;
                if (damage >= target.Health) score += 50;
                // The first tile and target pair that can do damage is always accepted, so a tile
                // is returned whenever any enemy can be damaged from a reachable tile.
                if (score > bestScore || best is null) { bestScore = score; best = hex; }
            }
        }
        return best;
    }

    /// <summary>Can the unit, standing on hex outside a building, damage a visible enemy?</summary>
    private static bool EnemyInRangeFrom(GameEngine engine, UnitState unit, HexCoord hex) =>
        engine.BuildingAt(hex) is null &&
        engine.Units.Any(enemy => !engine.AreAllied(enemy.Owner, unit.Owner) && !engine.IsHidden(enemy, unit.Owner) &&
                                  (unit.Type.Targets & engine.HitDomainOf(enemy)) != 0 &&
                                  hex.DistanceTo(enemy.Position) >= unit.Type.MinRange &&
                                  hex.DistanceTo(enemy.Position) <= unit.Type.MaxRange &&
                                  engine.CalculateDamage(unit.Type, enemy).Total > 0);

    /// <summary>The reachable tile that gets nearest to any of the goal hexes (terrain-
    /// aware distance fields, so roads are used); null if none is nearer than the
    /// start.</summary>
    private HexCoord? BestTowards(GameEngine engine, UnitState unit, Reachability reach, List<HexCoord> goals)
    {
        // No goals means no direction, so callers fall through to their next rule.
        if (goals.Count == 0) return null;
        // One cached field per goal; the distance at a hex is the minimum across them.
        var fields = goals.Select(g => DistanceField(engine, unit.Type, g)).ToList();
        HexCoord? best = null;
        // The origin's own value is the bar to beat, so only strictly nearer tiles win; if the
        // origin lies in no field the bar is int.MaxValue and any tile in a field wins.
        int bestDistance = Distance(fields, reach.Origin);
        // Stop in an allied factory only when it is a goal, and never on an open tile
        // held by another transport.
        foreach (var reachable in reach.Paths.Keys.Where(h => (goals.Contains(h) || !BlocksOwnFactory(engine, unit, h)) &&
            (engine.BuildingAt(h) is not null || !engine.UnitsAt(h).Any(c => c.Id != unit.Id && c.Type.TransportCount > 0))))
        {
            // Tiles in no field get int.MaxValue and can never win.
            int distance = Distance(fields, reachable);
            if (distance < bestDistance) { bestDistance = distance; best = reachable; }
        }
        return best;
    }

    /// <summary>Whether the hex is a factory of the unit's side.</summary>
    private static bool BlocksOwnFactory(GameEngine engine, UnitState unit, HexCoord hex) =>
        engine.BuildingAt(hex) is { Type: BuildingType.Factory } f && f.Owner is int o && engine.AreAllied(o, unit.Owner);

    /// <summary>
    /// Minimum over the fields; int.MaxValue when the hex appears in none, which callers treat as
    /// unreachable.
    /// </summary>
    private static int Distance(List<Dictionary<HexCoord, int>> fields, HexCoord hex)
    {
        int best = int.MaxValue;
        foreach (var field in fields)
            if (field.TryGetValue(hex, out int d) && d < best) best = d;
        return best;
    }

    /// <summary>
    /// Terrain-cost distances from a goal for the type's movement.
    /// </summary>
    private Dictionary<HexCoord, int> DistanceField(GameEngine engine, UnitType type, HexCoord goal)
    {
        // Cached per movement profile and domain, not per unit type, so all units of
        // equal profile share the same search.
        var key = (type.Profile, type.Domain, goal);
        // The key holds profile and domain rather than the unit type, so every type with the same
        // pair shares one search per goal.
        if (_distanceFields.TryGetValue(key, out var cached)) return cached;
        var distance = new Dictionary<HexCoord, int> { [goal] = 0 };
        var queue = new PriorityQueue<HexCoord, int>();
        // Dijkstra run backward from the goal over the whole map.
        queue.Enqueue(goal, 0);
        while (queue.TryDequeue(out var hex, out var d))
        {
            // Stale queue entries for a hex already settled at a lower distance are skipped.
            if (d > distance[hex]) continue;
            // The cost added is that of the hex being left toward the goal, with the goal itself
            // costing 1. Example: goal G, neighbour A with enter cost 2, and B beyond A: A gets 1
            // and B gets 1 + 2 = 3, which is the walk B to A to G.
            int cost = hex == goal ? 1 : engine.CostToEnterHex(type, hex);
            // An impassable hex still gets a distance as someone's neighbour but never passes
            // distance on, so no field value leads through it.
            if (cost == Rules.Impassable) continue;
            foreach (var next in engine.Map.NeighborsOf(hex))
            {
                int candidate = d + cost;
                // Only a strictly shorter distance is recorded and queued again.
                if (distance.TryGetValue(next, out int old) && old <= candidate) continue;
                distance[next] = candidate;
                queue.Enqueue(next, candidate);
            }
        }
        _distanceFields[key] = distance;
        return distance;
    }

    // ---- actions ---------------------------------------------------------

    private AiCommand? NextAction(GameEngine engine)
    {
        int me = engine.CurrentPlayer.Index;
        // The list is snapshotted; the first unit with an action wins. There is no idle set here,
        // so units with nothing to do are checked again on every call.
        foreach (var unit in engine.Units.Where(u => u.Owner == me && engine.CanAct(u)).ToList())
        {
            if (ActionFor(engine, unit) is { } action) return action;
        }
        // Building is considered only after no unit has an action.
        return BuildFor(engine, me);
    }

    /// <summary>One unit's action off the shared field cache.</summary>
    public AiCommand? ActionFor(GameEngine engine, UnitState unit)
    {
        // The target a hit leaves weakest; attacked if the attacker survives or the
        // target dies.
        var target = engine.AttackTargets(unit)
            .Where(t => engine.CalculateDamage(unit.Type, t).Total > 0)
            .OrderBy(t => t.Health - engine.CalculateDamage(unit.Type, t).Total).ThenBy(t => t.Health)
            .FirstOrDefault();

        // A unit below 40 percent health repairs itself before considering an attack.
        if (unit.Health * 100 < unit.Type.MaxHealth * 40 && engine.CanRepairSelf(unit)) return new RepairSelfCommand(unit.Id);
        if (target is not null)
        {
            var preview = engine.PreviewAttack(unit, target);
            // Attacks when the attacker keeps some health or the target is left with none; an
            // exchange that only loses the attacker is skipped.
            if (preview.AttackerHealthAfter != 0 || preview.TargetHealthAfter <= 0) return new AttackCommand(unit.Id, target.Id);
        }
        int budget = engine.Players[unit.Owner].Budget;
        // Self-repair also happens at any health when the budget is at least four repairs;
        // example: a RepairCost of 50 needs a budget of 200.
        if (engine.CanRepairSelf(unit) && budget >= GameEngine.RepairCost(unit.Type) * 4) return new RepairSelfCommand(unit.Id);
        // Only units that can repair others go on; every other unit returns null here.
        if (unit.Type.CanRepairOthers)
        {
            // Repair the weakest unit in reach first.
            if (engine.RepairTargets(unit).OrderBy(t => t.Health).FirstOrDefault() is { } wounded)
                return new RepairOtherCommand(unit.Id, wounded.Id);
            // Otherwise the engineer's own work.
            return EngineerWork(engine, unit);
        }
        // Null sends NextAction to the next unit.
        return null;
    }

    /// <summary>An engineer's own work: defuse an enemy mine, do objective work, repair a
    /// destroyed bridge, lay a mine toward the nearest threat, or scan for mines.</summary>
    private static AiCommand? EngineerWork(GameEngine engine, UnitState engineer)
    {
        var threats = engine.Units.Where(u => !engine.AreAllied(u.Owner, engineer.Owner) && !engine.IsHidden(u, engineer.Owner)).ToList();
        // Null when no enemy is visible, which makes both distance tests below fail.
        int? threatNear = threats.Count == 0 ? null : threats.Min(u => u.Position.DistanceTo(engineer.Position));

        // Defuse an enemy mine in reach first.
        var defuse = engine.DefusableMines(engineer).FirstOrDefault(m => !engine.AreAllied(m.Owner, engineer.Owner));
        // Defusing comes before objective work and bridges, and only non-allied mines are defused.
        if (defuse is not null) return new DefuseMineCommand(engineer.Id, defuse.Position);
        // Objective work covers bridge steps and scanning for a nearby mine-clearing step.
        if (ObjectiveWork(engine, engineer) is { } fieldWork) return fieldWork;

        foreach (var (hex, destroyed) in engine.BridgeTargets(engineer))
        {
            // Distance from this bridge to the nearest visible enemy land unit, int.MaxValue when
            // there is none.
            int land = threats.Where(u => u.Type.Domain == Domain.Land).Select(u => u.Position.DistanceTo(hex)).DefaultIfEmpty(int.MaxValue).Min();
            bool openObjective = OpenSteps(engine, engine.Players[engineer.Owner].Nation)
                .Any(s => s.Goal == ObjectiveGoal.DestroyBridge && s.Hex == hex);
            // A destroyed bridge no objective wants broken is repaired when no land threat
            // is near it, or when it is the one this engineer is the closest to.
            if (destroyed && !openObjective && (land > 7 || BrokenBridgeToRepair(engine, engineer) == hex))
                return new BridgeCommand(engineer.Id, hex, Destroy: false);
        }

        // Example: mines carried, not standing on a building, nearest visible enemy 5 hexes away
        // (within 7): a mine is laid on the engine-offered spot nearest that enemy.
        if (engineer.Mines > 0 && threatNear is <= MineLayingDistance && engine.BuildingAt(engineer.Position) is null &&
            threats.MinBy(u => u.Position.DistanceTo(engineer.Position)) is { } target)
        {
            // Spots come from engine.MineLayingHexes, sorted by hex distance to the nearest
            // threat.
            var spots = engine.MineLayingHexes(engineer).OrderBy(h => h.DistanceTo(target.Position)).ToList();
            if (spots.Count > 0) return new LayMineCommand(engineer.Id, spots[0]);
        }

        // Scan every other round while a threat is near.
        if (threatNear is <= ScanDistance && engine.Round % 2 == 0 && engine.CanScanMines(engineer)) return new ScanMinesCommand(engineer.Id);
        // Null when no rule applies, leaving the engineer idle for this call.
        return null;
    }

    /// <summary>The actions an engineer can take now, each with a key, a label and its
    /// command: defuse each mine in reach, lay a mine on up to two spots
    /// nearest the enemy, scan, and repair or blow each bridge in reach. What the engineer
    /// would do by itself lives in <see cref="EngineerWork"/>.</summary>
    public static IEnumerable<(string Key, string Label, AiCommand Command)> EngineerOptions(GameEngine engine, UnitState engineer)
    {
        // Engineers that cannot act, and units that cannot repair others, yield nothing.
        if (!engine.CanAct(engineer) || !engineer.Type.CanRepairOthers)
            yield break;

        // Each defusable mine; an engineer already carrying its maximum loses it.
        foreach (var mine in engine.DefusableMines(engineer))
            yield return ($"defuse{mine.Position.Col}_{mine.Position.Row}", engineer.Mines < engineer.Type.MineCapacity
                    ? $"defuse the mine at {mine.Position} and pick it up"
                    : $"defuse the mine at {mine.Position} (you already carry the maximum, so it is lost)",
                new DefuseMineCommand(engineer.Id, mine.Position));

        // Up to two laying spots, nearest the visible enemy first.
        if (engineer.Mines > 0)
        {
            // Visible non-allied units; the laying spots below are ranked by hex distance to the
            // nearest of them.
            var enemy = engine.Units.Where(u => !engine.AreAllied(u.Owner, engineer.Owner) && !engine.IsHidden(u, engineer.Owner)).ToList();
            // With no visible enemy every spot ties at 0 and the first two in engine order are
            // offered.
            foreach (var spot in engine.MineLayingHexes(engineer).OrderBy(h => enemy.Count == 0 ? 0 : enemy.Min(u => u.Position.DistanceTo(h))).Take(2))
                yield return ($"lay{spot.Col}_{spot.Row}", $"lay a mine on {spot} (hidden from the enemy; any land unit that enters sets it off)",
                    new LayMineCommand(engineer.Id, spot));
        }

        // Scanning is offered whenever the engine allows it, with no distance or round condition.
        if (engine.CanScanMines(engineer))
            yield return ("scan", "scan for enemy mines within 3 tiles and make them visible",
                new ScanMinesCommand(engineer.Id));

        // Keys combine the action word with column and row, so each hex gets its own key;
        // destroyed bridges offer repair, intact ones demolition.
        foreach (var (hex, destroyed) in engine.BridgeTargets(engineer))
            yield return destroyed
                ? ($"fix{hex.Col}_{hex.Row}", $"repair the destroyed bridge at {hex}", new BridgeCommand(engineer.Id, hex, Destroy: false))
                : ($"blow{hex.Col}_{hex.Row}", $"blow up the bridge at {hex} (land and water units can no longer cross it)", new BridgeCommand(engineer.Id, hex, Destroy: true));
    }

    /// <summary>
    /// Engineers lay mines only while the nearest visible enemy is at most this many hexes away.
    /// </summary>
    private const int MineLayingDistance = 7;
    /// <summary>
    /// Engineers scan on even rounds only while a visible enemy is at most this many hexes away.
    /// </summary>
    private const int ScanDistance = 8;
    private const int BridgeDangerDistance = 4;

    /// <summary>
    /// Most units of one type a player keeps buying.
    /// </summary>
    private const int MaxPerType = 6;
    private const int RideTurns = 3; // a passenger rides when its goal is more than three moves away

    /// <summary>
    /// Passengers a ship goes to collect.
    /// </summary>
    private const int ShipPassengers = 3;

    /// <summary>Distance every enemy headquarters must be from the own one before a
    /// truck is worth buying.</summary>
    private const int TruckMapDistance = 20;

    /// <summary>Production by simple needs assessment: a transport when one
    /// is wanted, capturing foot units while there are few of them, otherwise the combat
    /// class furthest below its share, capped per type.</summary>
    /// <returns>The best command to spend the budget on now, or null to do nothing.</returns>
    public static AiCommand? BuildFor(GameEngine engine, int me)
    {
        // Every affordability test below compares against this one budget; nothing is subtracted
        // within a call.
        int budget = engine.Players[me].Budget;
        var ownUnits = engine.Units.Where(u => u.Owner == me).ToList();
        // Foot units that can capture.
        int have = ownUnits.Count(u => u.Type.CanCapture && !u.Type.IsRangedWeapon);
        // Only factories owned by this exact player, not by allies, can build.
        var factories = engine.Buildings.Where(b => b.Owner == me && b.Type == BuildingType.Factory).ToList();
        // While there are fewer than three of them and a land factory is free, land
        // factories build only those.
        bool wantMoreInfantry = have < 3 && factories.Any(f =>
            f.FactoryDomain == Domain.Land && engine.CanBuildAt(f) && engine.UnitsAt(f.Position).Count() < 2);
        // Any non-allied air unit counts, whether hidden or not.
        bool enemyAir = engine.Units.Any(u => !engine.AreAllied(u.Owner, me) && u.Type.Domain == Domain.Air);
        // Land factories are tried first, and the first factory that produces a choice ends the
        // search.
        foreach (var factory in factories.Where(engine.CanBuildAt).OrderBy(f => f.FactoryDomain == Domain.Land ? 0 : 1))
        {
            // A factory with two units on it is full.
            if (engine.UnitsAt(factory.Position).Count() >= 2) continue;
            // A wanted transport beats every other choice at that factory.
            var landTransport = TransportToBuild(engine, factory, ownUnits, budget);
            if (landTransport is not null)
                return new BuildCommand(factory.Id, landTransport.Id);
            // While infantry is wanted, non-land factories build nothing.
            if (wantMoreInfantry && factory.FactoryDomain != Domain.Land) continue;
            var options = engine.BuildableTypes(factory)
                .Where(t => t.Cost <= budget && (t.CanAttack || t.CanCapture))
                // Anti-air only while the enemy has air units.
                .Where(t => enemyAir || t.Class != UnitClass.AntiAir)
                .Where(t => ownUnits.Count(u => u.Type.Id == t.Id) < MaxPerType)
                .ToList();
            // In that case only capturing, non-ranged types remain.
            if (wantMoreInfantry) options = options.Where(t => t.CanCapture && !t.IsRangedWeapon).ToList();
            // A factory with nothing affordable or allowed passes to the next one.
            if (options.Count == 0) continue;
            // The class furthest below its share first, dearest first within it.
            var pick = options
                .OrderBy(t => ownUnits.Count(u => u.Type.Class == t.Class) / ForceShare(t.Class))
                .ThenByDescending(t => t.Cost)
                .ThenBy(t => t.Id)
                .First();
            // Example: 3 tanks (share 4) give 0.75 and 1 infantry (share 3) gives 0.33, so
            // infantry is picked; ties go to the dearer type, then the lower Id.
            return new BuildCommand(factory.Id, pick.Id);
        }
        return null;
    }

    /// <summary>How large a share of the force a combat class should be — armour the most,
    /// foot next, helicopters, drones and ships after, engineers and snipers the least:
    /// a player buys what it has too few of.</summary>
    private static double ForceShare(UnitClass unitClass) => unitClass switch
    {
        UnitClass.Tank => 4,
        UnitClass.Infantry => 3,
        UnitClass.Helicopter or UnitClass.Drone or UnitClass.Ship => 2,
        UnitClass.Engineer => 0.5,
        UnitClass.Sniper => 0.7,
        _ => 1,
    };

    /// <summary>
    /// Ships and trucks are told apart by CarriesLandUnits, so a transport type is always exactly
    /// one of the two.
    /// </summary>
    private static bool IsShip(UnitState unit) => unit.Type.CarriesLandUnits;
    private static bool IsTruck(UnitState unit) => unit.Type.TransportCount > 0 && !unit.Type.CarriesLandUnits;
    /// <summary>
    /// Passengers are land units that can capture and are not ranged.
    /// </summary>
    private static bool IsPassenger(UnitState unit) => unit.Type.Domain == Domain.Land && unit.Type.CanCapture && !unit.Type.IsRangedWeapon;

    /// <summary>Buildings of any kind that are not the player's side's.</summary>
    private static List<HexCoord> ForeignBuildings(GameEngine engine, int player) =>
        engine.Buildings.Where(b => b.Owner is not int o || !engine.AreAllied(o, player)).Select(b => b.Position).ToList();

    /// <summary>Every land tile the walker can reach from start.</summary>
    private static HashSet<HexCoord> OnFoot(GameEngine engine, UnitType walker, HexCoord start)
    {
        // Flood fill over land hexes the walker can enter; the start is included even if it is
        // water.
        var reached = new HashSet<HexCoord> { start };
        var frontier = new Stack<HexCoord>([start]);
        while (frontier.TryPop(out var hex))
            foreach (var next in engine.Map.NeighborsOf(hex))
                if (!Rules.IsWater(engine.Map[next].Terrain) && engine.CostToEnterHex(walker, next) != Rules.Impassable &&
                    reached.Add(next))
                    frontier.Push(next);
        // The set is rebuilt on each call and never cached.
        return reached;
    }

    /// <summary>Foreign buildings the player's infantry cannot walk to from its
    /// headquarters; empty without a headquarters.</summary>
    private static List<HexCoord> OverseasGoals(GameEngine engine, int player)
    {
        var home = engine.Buildings.FirstOrDefault(b => b.Type == BuildingType.Headquarters && b.Owner == player);
        if (home is null) return [];
        // The walker type is fixed per nation from the catalog, so reachability is judged for that
        // infantry type rather than for any particular unit.
        var walker = engine.Catalog[engine.Players[player].Nation == Nation.Ukraine ? "ua_infantry" : "ru_infantry"];
        var land = OnFoot(engine, walker, home.Position);
        // Goals are foreign buildings outside the flood fill from the player's HQ.
        return ForeignBuildings(engine, player).Where(h => !land.Contains(h)).ToList();
    }

    /// <summary>Where passengers should head: overseas if there is anything overseas, else
    /// any foreign building.</summary>
    private static List<HexCoord> LandingGoals(GameEngine engine, int player)
    {
        // OverseasGoals always returns a list, so only its count matters here.
        var overseas = OverseasGoals(engine, player);
        return overseas is not null && overseas.Count > 0 ? overseas : ForeignBuildings(engine, player);
    }

    /// <summary>Sea distances to the goals: <paramref name="shore"/> supplies the distance
    /// at the water's edge, growing by the ship's cost to enter each hex.</summary>
    private static Dictionary<HexCoord, int> SeaField(GameEngine engine, UnitType ship, Func<HexCoord, int> shore)
    {
        // A hex is sailable when it is water, has no building and the ship type can enter it.
        bool Sailable(HexCoord h) => Rules.IsWater(engine.Map[h].Terrain) &&
                                     engine.BuildingAt(h) is null &&
                                     engine.CostToEnterHex(ship, h) != Rules.Impassable;

        var field = new Dictionary<HexCoord, int>();
        var queue = new PriorityQueue<HexCoord, int>();
        // Every sailable hex next to land is seeded with 1 plus the smallest shore value among its
        // land neighbours.
        foreach (var water in engine.Map.AllHexes().Where(Sailable))
        {
            int first = int.MaxValue;
            foreach (var land in engine.Map.NeighborsOf(water))
                if (!Rules.IsWater(engine.Map[land].Terrain)) first = Math.Min(first, shore(land));
            // Water with no land neighbour, or whose shore lies in no field, is not seeded.
            if (first == int.MaxValue) continue;
            // Example: a coastal hex beside land whose walking distance is 6 starts at 7.
            field[water] = first + 1;
            queue.Enqueue(water, first + 1);
        }
        while (queue.TryDequeue(out var hex, out var d))
        {
            if (d > field[hex]) continue;
            // As in DistanceField, the cost of the hex being left is added, so values grow by the
            // ship's costs outward from the coast.
            int onward = d + engine.CostToEnterHex(ship, hex);
            foreach (var next in engine.Map.NeighborsOf(hex).Where(Sailable))
            {
                // Only strictly shorter values are kept and queued again.
                if (field.TryGetValue(next, out int old) && old <= onward) continue;
                field[next] = onward;
                queue.Enqueue(next, onward);
            }
        }
        return field;
    }

    /// <summary>Land distance fields for a walker type over the goals.</summary>
    private List<Dictionary<HexCoord, int>> Fields(GameEngine engine, UnitType type, List<HexCoord> goals) =>
        goals.Select(g => DistanceField(engine, type, g)).ToList();

    /// <summary>The passengers a ship should collect: own foot units that cannot walk to a
    /// landing goal, nearest first, as many as it has seats left.</summary>
    private static List<UnitState> ShipWants(GameEngine engine, UnitState ship)
    {
        // Goals are chosen for the ship's owner, and each candidate is tested by its own flood
        // fill.
        var goals = LandingGoals(engine, ship.Owner);
        // A unit is wanted only if it is a passenger not conquering, loadable, and unable to walk
        // to any landing goal; nearest first, at most ShipPassengers minus current cargo and never
        // fewer than zero.
        return engine.Units.Where(u => u.Owner == ship.Owner && IsPassenger(u) && !engine.IsConquering(u) &&
                                       engine.CanLoad(ship, u) && !OnFoot(engine, u.Type, u.Position).Overlaps(goals))
            .OrderBy(u => u.Position.DistanceTo(ship.Position)).ThenBy(u => u.Id)
            .Take(Math.Max(0, ShipPassengers - ship.Cargo.Count))
            .ToList();
    }

    /// <summary>Sea moves: loaded, toward the shore nearest the
    /// landing goals; empty, toward the passengers it wants, waiting while one of them can
    /// reach it this turn.</summary>
    private System.Nullable<HexCoord> ShipMove(GameEngine engine, UnitState ship, Reachability reach)
    {
        Dictionary<HexCoord, int> field;
        // Naval mines in the hold do not count as passengers.
        if (ship.Cargo.Any(c => !c.Type.IsNavalMine))
        {
            // Loaded: by the passenger's walking distance from the shore to the goals.
            var land = Fields(engine, ship.Cargo.First(c => !c.Type.IsNavalMine).Type, LandingGoals(engine, ship.Owner));
            // Loaded: the sea field is seeded by the first passenger's walking distance from each
            // shore hex to the landing goals.
            field = SeaField(engine, ship.Type, h => Distance(land, h));
        }
        else
        {
            var wants = ShipWants(engine, ship);
            // Empty: it waits when nobody is wanted or when any wanted unit can already reach the
            // ship's tile this turn.
            if (wants.Count == 0 || wants.Any(u => engine.GetReachable(u).Paths.ContainsKey(ship.Position))) return null;
            // Walking fields for all wanted units use the first one's type.
            var walk = Fields(engine, wants[0].Type, wants.Select(u => u.Position).ToList());
            field = SeaField(engine, ship.Type, h => Distance(walk, h));
        }
        HexCoord? best = null;
        // Staying is the bar; a ship on a tile outside the field moves to any reachable tile
        // inside it.
        int bestValue = field.GetValueOrDefault(ship.Position, int.MaxValue);
        foreach (var hex in reach.Paths.Keys)
            if (field.TryGetValue(hex, out int d) && d < bestValue) { bestValue = d; best = hex; }
        // Null when no reachable tile improves on the current one.
        return best;
    }

    /// <summary>Truck moves: loaded, toward foreign buildings; empty,
    /// toward foot units that want a ride, waiting while one of them can reach it this
    /// turn. Tiles with buildings are left out.</summary>
    private HexCoord? TruckMove(GameEngine engine, UnitState truck, Reachability reach)
    {
        List<HexCoord> goals;
        if (truck.Cargo.Count > 0)
            goals = ForeignBuildings(engine, truck.Owner); // anywhere overland gets it out
        else
        {
            // Wanters are own passengers the truck can load and whose nearest foreign building is
            // far enough for a ride.
            var wanters = engine.Units.Where(u => u.Owner == truck.Owner && engine.CanLoad(truck, u) &&
                IsPassenger(u) && WantsRide(engine, u)).ToList();
            // The truck waits when nobody wants a ride or when one of them can already reach it
            // this turn.
            if (wanters.Count == 0 || wanters.Any(u => engine.GetReachable(u).Paths.ContainsKey(truck.Position)))
                return null;
            // Empty, it heads for the wanters' positions.
            goals = wanters.Select(u => u.Position).ToList();
        }
        // Building tiles are removed from the reachable set before BestTowards, so a truck never
        // ends its move on a building.
        var overland = new Reachability(reach.Origin, reach.Paths.Where(p => engine.BuildingAt(p.Key) is null)
                .ToDictionary(p => p.Key, p => p.Value), reach.Costs);
        return BestTowards(engine, truck, overland, goals);
    }

    /// <summary>Whether the nearest foreign building is reachable and more than
    /// <see cref="RideTurns"/> moves away.</summary>
    private bool WantsRide(GameEngine engine, UnitState unit)
    {
        // Field distance from the unit's tile to the nearest foreign building, using its own
        // movement costs.
        int distance = Distance(Fields(engine, unit.Type, ForeignBuildings(engine, unit.Owner)), unit.Position);
        // Example: Move 3 and field distance 10 gives 10 > 9, so a ride is wanted; an unreachable
        // building (int.MaxValue) never wants one.
        return distance != int.MaxValue && distance > RideTurns * unit.Type.Move;
    }

    /// <summary>
    /// Where a passenger should go to be picked up: onto a ship that wants
    /// it and is in reach, else toward the land beside such ships; or onto a truck in
    /// reach when it wants a ride.
    /// </summary>
    private System.Nullable<HexCoord> RideTo(GameEngine engine, UnitState unit, Reachability reach)
    {
        // Only passengers not already carried look for a ride.
        if (!IsPassenger(unit) || unit.IsCargo) return null;
        // ShipWants runs for every own ship, so a unit answers only ships that list it among their
        // chosen passengers.
        var ships = engine.Units.Where(s => s.Owner == unit.Owner && IsShip(s) && ShipWants(engine, s).Contains(unit)).ToList();
        if (ships.Count > 0)
        {
            // Board a reachable ship outside a building, else walk to the shore beside one.
            var aboard = ships.Where(s => engine.BuildingAt(s.Position) is null && reach.Paths.ContainsKey(s.Position)).ToList();
            // The first such ship in unit order is boarded.
            if (aboard.Count > 0) return aboard[0].Position;
            // Land neighbours of those ships that the unit can enter; ShipMove waits while a
            // wanted unit can reach the ship.
            var landing = ships.SelectMany(s => engine.Map.NeighborsOf(s.Position))
                .Where(h => !Rules.IsWater(engine.Map[h].Terrain) && engine.CostToEnterHex(unit.Type, h) != Rules.Impassable).Distinct().ToList();
            return BestTowards(engine, unit, reach, landing);
        }
        // Only a truck already in reach that can load the unit counts; if the unit wants no ride,
        // null lets ChooseDestination go on to its other rules.
        if (engine.Units.FirstOrDefault(t => IsTruck(t) && t.Owner == unit.Owner && engine.BuildingAt(t.Position) is null &&
            reach.Paths.ContainsKey(t.Position) && engine.CanLoad(t, unit)) is { } truck)
            return WantsRide(engine, unit) ? truck.Position : null;
        return null;
    }

    /// <summary>Where a carried unit should get off: the reachable tile nearest its goals.
    /// From a ship, only when that is no farther than staying aboard;
    /// from a truck that can still move, only within the unit's own move or when the
    /// truck has no better step toward the goals itself.</summary>
    private HexCoord? Disembark(GameEngine engine, UnitState unit, Reachability reach)
    {
        var carrier = unit.Carrier;
        // A carried unit with no carrier gets no destination.
        if (carrier is null) return null;
        bool ship = IsShip(carrier);
        // Ship passengers aim at LandingGoals, truck passengers at any foreign building.
        var goals = ship ? LandingGoals(engine, unit.Owner) : ForeignBuildings(engine, unit.Owner);
        var fields = Fields(engine, unit.Type, goals);
        HexCoord? best = null;
        int bestValue = int.MaxValue;
        // Tiles nearest the carrier are visited first, and only strictly lower values replace the
        // best, so ties keep the tile closest to the carrier.
        foreach (var hex in reach.Paths.Keys.OrderBy(h => h.DistanceTo(carrier.Position)))
        {
            // A goal tile itself scores 0.
            int value = goals.Contains(hex) ? 0 : Distance(fields, hex);
            if (value < bestValue) { bestValue = value; best = hex; }
        }
        // No reachable tile means the unit stays aboard.
        if (best is null) return null;
        if (ship)
        {
            // Stay aboard while the ship is nearer the goals than the landing tile.
            var openLeg = SeaField(engine, carrier.Type, h => Distance(fields, h));
            // Compares the landing tile's walking distance with the sea field at the ship's tile,
            // which includes the +1 for stepping ashore. Example: landing value 6 against a ship
            // value of 7 unloads; 8 against 7 stays.
            if (bestValue > openLeg.GetValueOrDefault(carrier.Position, int.MaxValue)) return null;
        }
        else if (bestValue > unit.Type.Move && carrier.MovePointsLeft is not null)
        {
            // Stay aboard while the truck can still step closer to the goals.
            var roadFields = Fields(engine, carrier.Type, goals);
            // The truck's own field value at its current tile.
            int here = Distance(roadFields, carrier.Position);
            // The unit stays aboard when any building-free neighbour of the truck is nearer by the
            // truck's field; with a goal within the unit's own Move, or MovePointsLeft null, it
            // gets off at once.
            if (engine.Map.NeighborsOf(carrier.Position).Any(h =>
                    engine.BuildingAt(h) is null && Distance(roadFields, h) < here))
                return null;
        }
        // The best tile found, subject to the carrier tests above.
        return best;
    }

    /// <summary>A ship from a naval factory while the player has none and something lies
    /// overseas; a truck from a land factory when there is no truck yet, at least two
    /// passengers exist and every enemy headquarters is far away.</summary>
    private static UnitType? TransportToBuild(GameEngine engine, BuildingState factory, List<UnitState> own, int budget)
    {
        // Value throws for an unowned factory; BuildFor only passes factories owned by the player.
        int me = factory.Owner.Value;
        // Carrier types this factory can build within the budget.
        var carriers = engine.BuildableTypes(factory).Where(t => t.Cost <= budget && t.TransportCount > 0);
        // Naval factory: a carrier of land units only while the player owns no ship and some
        // foreign building lies beyond walking range of its HQ.
        if (factory.FactoryDomain == Domain.Water)
        {
            if (own.Any(IsShip) || OverseasGoals(engine, me).Count == 0) return null;
            return carriers.FirstOrDefault(t => t.CarriesLandUnits);
        }
        // Land factory: needs no truck yet and at least two passengers.
        if (factory.FactoryDomain != Domain.Land || own.Any(IsTruck) || own.Count(IsPassenger) < 2)
            return null;
        // A truck is worth buying only when every enemy headquarters is far.
        var hq = engine.Buildings.FirstOrDefault(b => b.Type == BuildingType.Headquarters && b.Owner == me);
        // Null without a home HQ; with no enemy HQ at all, All is true and a truck may be built.
        // Example: an enemy HQ 21 hexes away passes, one 20 away does not.
        return hq is not null && engine.Buildings.Where(b => b.Type == BuildingType.Headquarters && b.Owner is int o && !engine.AreAllied(o, me))
            .All(b => b.Position.DistanceTo(hq.Position) > TruckMapDistance) ? carriers.FirstOrDefault(t => !t.CarriesLandUnits) : null;
    }
}
