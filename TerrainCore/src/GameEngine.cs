/*
 * Keeps a whole match as mutable state: players, units on the map, buildings with a hex index,
 * mines, destroyed bridges, the turn order and objective progress. Every public command checks its
 * preconditions through a matching Can… method, changes that state and returns an ActionResult
 * with the events it caused. Movement plans with a cost-limited shortest-path search over hex and
 * contact-stage pairs in GetReachable, and WalkAlong then applies one path, cutting it at mines
 * and boarding carriers. A round runs each living player through the movement phase, then through
 * the action phase, then pays income and restarts. Snapshots and Clone rebuild an engine from map,
 * players and catalog and overwrite its state, and the actor fields let a caller act for a player
 * outside the normal turn.
 */
using System.Linq;

namespace Terrain.Core;

/// <summary>
/// The rule engine: it holds the match state (unit positions, health, budgets, etc.)
/// and performs all state-changing actions itself.
///
/// Every action returns an ActionResult with an event log.
/// </summary>
public sealed class GameEngine
{
    /// <summary>
    /// Capacity of a building hex, counted as units plus their cargo. It also caps how many units a
    /// carrier may hold, because CanLoad and CanStay take the smaller of this and the carrier's
    /// TransportCount.
    /// </summary>
    private const int Slots = 6;
    /// <summary>
    /// Contact stages along a move. Entering a hex next to an enemy raises Unpressed to Engaging,
    /// and any further step from Engaging gives Embattled, which ends the move. For example, a unit
    /// at stage 0 steps into a threatened hex and reaches 1, then takes one more step to any hex
    /// and reaches 2, where it must stop. BeginPart and the round reset write Unpressed as the
    /// literal 0.
    /// </summary>
    private const int Unpressed = 0;
    private const int Engaging = 1;
    private const int Embattled = 2;

    /// <summary>
    /// Players are indexed by their position in this list, and that index is what unit and building
    /// owners hold.
    /// </summary>
    private readonly List<PlayerState> _players = [];
    /// <summary>
    /// Holds only units standing on the map. A carried unit is removed from here and kept in its
    /// carrier's Cargo list, so AllUnits, FindUnit and the snapshot look into cargo as well.
    /// </summary>
    private readonly List<UnitState> _units = [];
    private readonly List<BuildingState> _buildings = [];
    /// <summary>
    /// Mirrors _buildings by position. It is filled only in the constructor, which is enough
    /// because buildings never move; only their owner changes.
    /// </summary>
    private readonly Dictionary<HexCoord, BuildingState> _buildingAt = [];
    private readonly IReadOnlyDictionary<string, UnitType> _catalog;
    /// <summary>
    /// Incremented by AddUnit for every new unit, and taken from the snapshot on restore.
    /// </summary>
    private int _nextUnitId = 1;
    /// <summary>
    /// Index into _order, not into _players. AdvanceTurn moves it past eliminated players and
    /// resets it to 0 whenever the order is rebuilt.
    /// </summary>
    private int _turnIndex;
    /// <summary>
    /// Player indices in the order they take turns within the current phase, rebuilt by TurnOrder
    /// at each phase change and each new round.
    /// </summary>
    private List<int> _order = [];
    /// <summary>
    /// Steps completed per objective id. Steps are done strictly in order, so one count per
    /// objective is enough.
    /// </summary>
    private readonly Dictionary<string, int> _objectiveProgress = [];
    private readonly List<MineState> _mines = [];
    /// <summary>
    /// Hexes whose bridge is down. CostToEnterHex makes them impassable for every unit that is not
    /// an aircraft.
    /// </summary>
    private readonly HashSet<HexCoord> _destroyedBridges = [];
    private int _nextMineId = 1;
    /// <summary>
    /// Ids of real-game mines already copied into this planning copy by TakeMineOnWay or ShowMines,
    /// so that each is added only once. It is not part of the snapshot, so a fresh Clone starts
    /// with it empty.
    /// </summary>
    private readonly HashSet<int> _minesTaken = [];

    /// <summary>
    /// Resumes a game from a saved moment. One must use the same map, players, and catalog as when the game was saved (everything else
    /// the snapshot restores).
    /// </summary>
    public static GameEngine Restore(GameMap map, IReadOnlyList<PlayerConfig> players,
        IEnumerable<UnitType> catalog, GameSnapshot snapshot)
    {
        // Only the map id and the number of players are checked. A building or unit type that no
        // longer fits the map or catalog throws later inside Apply.
        if (snapshot.MapId != map.Id)
            throw new ArgumentException($"The saved game belongs to map {snapshot.MapId}, not {map.Id}.", nameof(snapshot));
        if (snapshot.Players.Count != map.Players.Count)
            throw new ArgumentException("The saved game does not match the players of the map.", nameof(snapshot));
        // The constructor first sets up the map's starting units, mines, budgets and owners; Apply
        // then replaces all of them with the saved values.
        var engine = new GameEngine(map, players, catalog);
        engine.Apply(snapshot);
        return engine;
    }

    /// <summary>Freezes the entire match state (for saving the game).</summary>
    public GameSnapshot CreateSnapshot() => new()
    {
        MapId = Map.Id,
        Round = Round,
        Phase = Phase,
        Order = [.. _order],
        TurnIndex = _turnIndex,
        NextUnitId = _nextUnitId,
        Players = [.. _players.Select(p => new PlayerSnapshot(p.Budget, p.Eliminated, p.Kills, p.Losses, p.Captures))],
        Units = [.. AllUnits().Select(u => new UnitSnapshot(u.Id, u.Type.Id, u.Owner,
            u.Position.Col, u.Position.Row, u.Health, u.Slot, u.HasMoved, u.HasActed, u.Mines,
            u.Carrier?.Id, u.MovePointsLeft, u.ContactStage, u.LeftBuilding))],
        Buildings = [.. _buildings.Select(b => new BuildingSnapshot(b.Id, b.Owner))],
        DestroyedBridges = [.. _destroyedBridges.Select(h => new HexSnapshot(h.Col, h.Row))],
        Mines = [.. _mines.Select(m => new MineSnapshot(m.Id, m.Position.Col, m.Position.Row, m.Owner,
            [.. m.RevealedTo.Select(n => n.ToString())], m.Water))],
        NextMineId = _nextMineId,
        ObjectiveProgress = new(_objectiveProgress),
    };

    /// <summary>
    /// Overwrites the state of a freshly constructed engine. Players are matched by index, units
    /// and mines are rebuilt from scratch, and buildings keep their map data and take only their
    /// saved owner.
    /// </summary>
    private void Apply(GameSnapshot snapshot)
    {
        // Relies on Restore having checked that the snapshot holds as many players as the map.
        for (var i = 0; i < _players.Count; i++)
        {
            var saved = snapshot.Players[i];
            _players[i].Budget = saved.Budget;
            _players[i].Eliminated = saved.Eliminated;
            _players[i].Kills = saved.Kills;
            _players[i].Losses = saved.Losses;
            _players[i].Captures = saved.Captures;
        }
        // Units created by the constructor from the map are dropped; every unit comes back with
        // its saved id, so event logs and stored orders that refer to ids stay valid.
        _units.Clear();
        var byId = new Dictionary<int, UnitState>();
        // The first pass creates every unit and registers it by id. Only units without a carrier
        // go into _units, because carried units live in their carrier's cargo.
        foreach (var saved in snapshot.Units)
        {
            var unit = new UnitState
            {
                Id = saved.Id,
                Type = _catalog[saved.TypeId],
                Owner = saved.Owner,
                Position = HexCoord.FromOffset(saved.Col, saved.Row),
                Health = saved.Health,
                Slot = saved.Slot,
                HasMoved = saved.HasMoved,
                HasActed = saved.HasActed,
                Mines = saved.Mines,
                MovePointsLeft = saved.MovePointsLeft,
                ContactStage = saved.ContactStage,
                LeftBuilding = saved.LeftBuilding,
            };
            byId[unit.Id] = unit;
            if (saved.CarrierId is null) _units.Add(unit);
        }
        // The cargo links are made in a second pass, once every unit exists, since a carrier may
        // come after its cargo in the saved list.
        foreach (var saved in snapshot.Units.Where(u => u.CarrierId is not null))
        {
            var unit = byId[saved.Id];
            unit.Carrier = byId[saved.CarrierId!.Value];
            unit.Carrier.Cargo.Add(unit);
        }
        _destroyedBridges.Clear();
        // A null collection in the snapshot counts as empty, here and for mines and objective
        // progress below.
        foreach (var hex in snapshot.DestroyedBridges ?? [])
            _destroyedBridges.Add(HexCoord.FromOffset(hex.Col, hex.Row));
        // Mines placed by the constructor from the map are replaced entirely by the saved ones.
        _mines.Clear();
        foreach (var saved in snapshot.Mines ?? [])
        {
            _mines.Add(new MineState
            {
                Id = saved.Id,
                Position = HexCoord.FromOffset(saved.Col, saved.Row),
                Owner = saved.Owner,
                Water = saved.Water,
                RevealedTo = saved.RevealedTo.Select(Enum.Parse<Nation>).ToHashSet(),
            });
        }
        // A saved value below 1 restarts mine numbering at 1.
        _nextMineId = Math.Max(snapshot.NextMineId, 1);
        _objectiveProgress.Clear();
        foreach (var (key, value) in snapshot.ObjectiveProgress ?? [])
            _objectiveProgress[key] = value;
        // Building ids were given 1, 2, 3 … in map order by the constructor, so the same map
        // yields the same ids. A saved id with no such building throws, and buildings missing from
        // the snapshot keep their map owner.
        foreach (var saved in snapshot.Buildings)
            _buildings.First(b => b.Id == saved.Id).Owner = saved.Owner;
        // Turn state is taken as saved. Round, phase, order and index together decide
        // CurrentPlayer, so they must come from the same snapshot.
        _nextUnitId = snapshot.NextUnitId;
        Round = snapshot.Round;
        Phase = snapshot.Phase;
        _order = snapshot.Order.ToList();
        _turnIndex = snapshot.TurnIndex;
    }

    /// <summary>
    /// Builds the starting state of a match from the map. Restore reuses this and then overwrites
    /// the result.
    /// </summary>
    public GameEngine(GameMap map, IReadOnlyList<PlayerConfig> players, IEnumerable<UnitType> catalog)
    {
        // Players are paired with the map's player entries by index, so the counts must match.
        if (players.Count != map.Players.Count)
            throw new ArgumentException("Player count does not match the map.", nameof(players));
        Map = map;
        // ToDictionary throws if two types share an id.
        _catalog = catalog.ToDictionary(t => t.Id);

        // Each player's starting budget comes from the map entry at the same index, not from the
        // player configuration.
        for (var i = 0; i < players.Count; i++)
        {
            _players.Add(new PlayerState
            {
                Index = i,
                Name = players[i].Name,
                Nation = players[i].Nation,
                Color = players[i].Color,
                Controller = players[i].Controller,
                Budget = map.Players[i].StartBudget,
            });
        }

        // Ids follow the order of the map's building list, starting at 1; Apply and every building
        // id in a saved game depend on this.
        var buildingId = 1;
        foreach (var mb in map.Buildings)
        {
            var b = new BuildingState
            {
                Id = buildingId++,
                Type = mb.Type,
                Position = HexCoord.FromOffset(mb.Col, mb.Row),
                FactoryDomain = mb.FactoryDomain,
                Kind = KindFor(mb, map),
                BudgetValue = mb.BudgetValue ?? Rules.DefaultBudgetValue(mb.Type),
                Owner = mb.Owner,
            };
            _buildings.Add(b);
            // Buildings on the same hex would overwrite each other here, and the last one wins in
            // BuildingAt.
            _buildingAt[b.Position] = b;
        }

        // AddUnit also gives units in buildings a slot, so the order of the map's unit list
        // decides slot numbers where several units share a building.
        foreach (var mu in map.Units)
            AddUnit(_catalog[mu.TypeId], mu.Owner, HexCoord.FromOffset(mu.Col, mu.Row));
        // PlaceMine skips hexes that cannot hold a land mine, including water, bridges, buildings
        // and hexes with a unit. Units are placed just before, so a map mine on a starting unit's
        // hex is dropped.
        foreach (var mine in map.Mines) PlaceMine(HexCoord.FromOffset(mine.Col, mine.Row), mine.Owner);
        foreach (var bridge in map.DestroyedBridges) _destroyedBridges.Add(HexCoord.FromOffset(bridge.Col, bridge.Row));

        // The match starts in round 1 in the movement phase with _turnIndex still 0, so the first
        // player of TurnOrder moves first.
        Round = 1;
        Phase = GamePhase.Movement;
        _order = TurnOrder();
    }

    /// <summary>What kind of building this is, from its type, its factory domain and whether it borders water.</summary>
    private static BuildingKind KindFor(MapBuilding b, GameMap map)
    {
        // Factories are classed by their domain. Any other building that is not a headquarters
        // becomes an airport for the air domain, a harbour for the water domain or when a
        // neighbouring hex is water, and a depot otherwise. For example, a land-domain depot next
        // to a lake hex becomes a Harbor.
        var hex = HexCoord.FromOffset(b.Col, b.Row);
        return b.Type switch
        {
            BuildingType.Headquarters => BuildingKind.Headquarters,
            BuildingType.Factory => b.FactoryDomain switch
            {
                Domain.Air => BuildingKind.AirYard,
                Domain.Water => BuildingKind.Shipyard,
                _ => BuildingKind.Factory,
            },
            _ => b.FactoryDomain == Domain.Air
                ? BuildingKind.Airport
                : b.FactoryDomain == Domain.Water || map.NeighborsOf(hex).Any(n => Rules.IsWater(map[n].Terrain))
                ? BuildingKind.Harbor
                : BuildingKind.Depot,
        };
    }

    /// <summary>
    /// The map given to the constructor; Restore and Clone need the same map.
    /// </summary>
    public GameMap Map { get; }
    public int Round { get; private set; }
    public GamePhase Phase { get; private set; }
    /// <summary>
    /// Set once by CheckEliminations when only one nation is left. After that every Can… check
    /// fails and the turn commands return game_over.
    /// </summary>
    public Nation? Winner { get; private set; }

    public IReadOnlyList<PlayerState> Players => _players;
    public IReadOnlyList<UnitState> Units => _units;
    public IReadOnlyList<BuildingState> Buildings => _buildings;
    public IReadOnlyDictionary<string, UnitType> Catalog => _catalog;

    /// <summary>Player whose turn it is now.</summary>
    public PlayerState CurrentPlayer => _players[_actor ?? _order[_turnIndex]];

    /// <summary>
    /// Searches map units first, then one level of cargo. That is enough because CanLoad refuses to
    /// load a unit that carries cargo. Returns null for an unknown id.
    /// </summary>
    public UnitState? FindUnit(int id) =>
        _units.FirstOrDefault(u => u.Id == id) ??
        _units.SelectMany(u => u.Cargo).FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Returns null for a hex without a building.
    /// </summary>
    public BuildingState? BuildingAt(HexCoord hex) => _buildingAt.GetValueOrDefault(hex);

    /// <summary>Units standing on the hex, not counting those carried as cargo.</summary>
    public IEnumerable<UnitState> UnitsAt(HexCoord hex) => _units.Where(u => u.Position == hex);

    /// <summary>
    /// Alliance means the same nation, so a player is allied with itself and every enemy test below
    /// also excludes the player's own units.
    /// </summary>
    public bool AreAllied(int a, int b) => _players[a].Nation == _players[b].Nation;

    /// <summary>
    /// Turn order of the players still in the game: the nations take turns, one player of each nation after another.
    /// </summary>
    public List<int> TurnOrder()
    {
        // Living players are grouped by nation, with groups in the order their first member
        // appears by index, and one player is then taken from each group in turn. For example,
        // players 0:A, 1:A, 2:B, 3:C, 4:B give queues A[0,1], B[2,4], C[3] and the order 0, 2, 3,
        // 1, 4.
        var queues = Enumerable.Range(0, _players.Count)
            .Where(i => !_players[i].Eliminated)
            .GroupBy(i => _players[i].Nation)
            .Select(g => new Queue<int>(g))
            .ToList();
        var order = new List<int>();
        while (queues.Any(t => t.Count > 0))
            foreach (var team in queues.Where(t => t.Count > 0))
                order.Add(team.Dequeue());
        return order;
    }

    /// <summary>Current income of a player: the sum of the value of the buildings they own.</summary>
    public int IncomeOf(int player) =>
        _buildings.Where(b => b.Owner == player).Sum(b => b.BudgetValue);

    /// <summary>
    /// New units start at full health with one mine if their type can carry mines. HasMoved and
    /// HasActed are left as the caller needs them; Build sets HasActed itself.
    /// </summary>
    private UnitState AddUnit(UnitType type, int owner, HexCoord position, int? slot = null)
    {
        var unit = new UnitState { Id = _nextUnitId++, Type = type, Owner = owner, Position = position,
            Health = type.MaxHealth, Mines = type.MineCapacity > 0 ? Rules.EngineerStartMines : 0 };
        _units.Add(unit);
        // The slot is given after the unit joins _units, so AssignSlot sees every unit on the hex.
        AssignSlot(unit, slot);
        return unit;
    }

    /// <summary>The slots of the building on the hex: units keep their own slot, the rest fill the free ones.</summary>
    public UnitState?[] SlotLayout(HexCoord hex)
    {
        // Units are taken in id order. A unit keeps its stored slot if that slot is in range and
        // not already claimed by a lower id; the others fill the lowest free slots. For example,
        // ids 3 and 5 both holding slot 2 and id 7 holding none give slot 2 to 3, slot 0 to 5 and
        // slot 1 to 7. Units beyond six are left out of the layout.
        var layout = new UnitState?[Slots];
        var loose = new List<UnitState>();
        foreach (var unit in UnitsAt(hex).OrderBy(u => u.Id).ToList())
        {
            // The layout is only computed. Stored slots on the units are not changed, so
            // duplicates in the stored data survive until AssignSlot runs again.
            if (unit.Slot is { } s && s >= 0 && s < layout.Length && layout[s] is null) layout[s] = unit;
            else loose.Add(unit);
        }
        foreach (var unit in loose)
        {
            var free = Array.IndexOf(layout, null);
            if (free < 0) break;
            layout[free] = unit;
        }
        return layout;
    }

    /// <summary>
    /// Gives a unit in a building a slot: the one it wants if that is free, otherwise the first free one.
    /// Units outside buildings have no slot.
    /// </summary>
    private void AssignSlot(UnitState unit, int? wanted = null)
    {
        // A unit on a hex without a building has no slot.
        if (BuildingAt(unit.Position) is null)
        {
            unit.Slot = null;
            return;
        }
        // Collects the slots held by every unit standing on the hex. Cargo has no slot, so carried
        // units do not appear here.
        var taken = UnitsAt(unit.Position).Where(u => u.Slot is not null).Select(u => u.Slot!.Value).ToHashSet();
        // If the wanted slot is free it is used, otherwise the lowest free one. For example, with
        // slots {0,1,3} taken, wanting 1 gives 2. When all six are taken, FirstOrDefault over
        // nullable ints yields null and the unit gets no slot.
        unit.Slot = wanted is { } s && s is >= 0 and < Slots && !taken.Contains(s)
            ? s
            : Enumerable.Range(0, Slots).Cast<int?>().FirstOrDefault(s => !taken.Contains(s!.Value));
    }

    // --- Movement ------------------------------------------------------

    public Reachability GetReachable(UnitState unit)
    {
        // A naval mine follows its own rule (see NavalMineReach) and never walks.
        if (unit.Type.IsNavalMine) return NavalMineReach(unit);
        // Index of the other map units by hex. The moving unit is left out so it does not block
        // itself; cargo is left out because it travels with its carrier.
        var occupied = new Dictionary<HexCoord, List<UnitState>>();
        foreach (var other in _units)
        {
            if (other.Id == unit.Id) continue;
            if (!occupied.TryGetValue(other.Position, out var list)) occupied[other.Position] = list = [];
            list.Add(other);
        }

        // Every hex next to a unit of another nation. Entering one of these raises the contact
        // stage.
        var threat = new HashSet<HexCoord>();
        foreach (var other in _units.Where(o => !AreAllied(o.Owner, unit.Owner)))
            foreach (var h in other.Position.Neighbors()) threat.Add(h);

        // Uses the points left from earlier moves in this phase, or the full allowance (halved in
        // a building or aboard a carrier) if the unit has not moved yet.
        var budget = MovePointsLeft(unit);
        // A unit that left a building earlier in this phase still counts as starting in one, so it
        // cannot enter any building for the rest of the phase.
        var startInBuilding = BuildingAt(unit.Position) is not null || unit.LeftBuilding;
        var startStage = unit.ContactStage;

        // The search states are (hex, stage) pairs, not bare hexes. Reaching a hex as Engaging
        // allows less afterwards than reaching it Unpressed, so a cheaper arrival cannot replace a
        // calmer one.
        var dist = new Dictionary<(HexCoord Pos, int Stage), int> { [(unit.Position, startStage)] = 0 };
        var prev = new Dictionary<(HexCoord Pos, int Stage), (HexCoord Pos, int Stage)>();
        var queue = new PriorityQueue<(HexCoord Pos, int Stage), int>();
        queue.Enqueue((unit.Position, startStage), 0);
        // For each hex where a drone can strike: the state it strikes from, the total cost and the
        // id of the unit it would hit. Only the cheapest approach is kept.
        var strikes = new Dictionary<HexCoord, ((HexCoord Pos, int Stage) Prev, int Cost, int Target)>();

        while (queue.TryDequeue(out var node, out var cost))
        {
            // A queue entry whose cost has since been beaten is skipped. Embattled states stay
            // recorded as reachable, so the unit can stop there, but they are never expanded.
            if (cost > dist[node] || node.Stage == Embattled) continue;  // outdated entry or locked in combat
            // Entering a building ends the move; only the starting hex may be left from a building.
            if (node.Pos != unit.Position && BuildingAt(node.Pos) is not null) continue;
            // A land unit on water (boarding a carrier) goes no further.
            if (node.Pos != unit.Position && unit.Type.Domain == Domain.Land && Rules.IsWater(Map[node.Pos].Terrain)) continue;

            // Allied units do not block passage; only stopping on their hex is limited, later by
            // CanStopOn.
            foreach (var next in Map.NeighborsOf(node.Pos))
            {
                // Applies to every step, not only the first, so a unit that started in a building
                // cannot reach a second one in the same phase.
                if (startInBuilding && BuildingAt(next) is not null) continue;  // no entering another building this move
                // int.MaxValue from CostToEnterHex means impassable, and every check below relies
                // on that value.
                var step = CostToEnterHex(unit.Type, next);
                // A land unit may step onto water where an allied carrier can take it aboard.
                if (step == Rules.Impassable && unit.Type.Domain == Domain.Land
                    && Rules.IsWater(Map[next].Terrain) && BuildingAt(next) is null
                    && occupied.TryGetValue(next, out var carriers)
                    && carriers.Any(c => CanLoad(c, unit)))
                    step = 1;
                // The sum cannot overflow here, because impassable steps were skipped just before.
                if (step == Rules.Impassable || cost + step > budget) continue;

                // A suicide drone ends its journey in the unit it hits.
                if (unit.Type.SelfDestructs && occupied.TryGetValue(next, out var there)
                    && there.FirstOrDefault(o => CanStrikeTarget(unit, o)) is { } hitTarget)
                {
                    // A strike hex is not expanded further and does not become a normal stop. If
                    // the drone cannot hit anyone on an occupied hex, the normal blocking rules
                    // below apply instead.
                    if (!strikes.TryGetValue(next, out var best) || cost + step < best.Cost)
                        strikes[next] = (node, cost + step, hitTarget.Id);
                    continue;
                }

                // Neutral buildings count as foreign, so a unit that cannot capture stops short of
                // them as well.
                var foreignBuilding = IsForeignBuilding(next, unit.Owner);
                if (foreignBuilding && !unit.Type.CanCapture) continue;  // a non-capturing unit stops outside
                var stage = node.Stage == Engaging ? Embattled
                    : threat.Contains(next) ? Engaging : Unpressed;

                // Enemy units on the hex block it, except in a foreign building. A capturer may
                // enter that building, but it arrives locked in combat and goes no further.
                if (occupied.TryGetValue(next, out var occupants) && occupants.Any(o => !AreAllied(o.Owner, unit.Owner)))
                {
                    if (!foreignBuilding) continue;  // enemies block a hex in the open
                    stage = Embattled;
                }

                var state = (next, stage);
                var newCost = cost + step;
                // Only a strictly cheaper arrival at the same (hex, stage) replaces the stored
                // one.
                if (dist.TryGetValue(state, out var known) && known <= newCost) continue;
                dist[state] = newCost;
                prev[state] = node;
                queue.Enqueue(state, newCost);
            }
        }

        // Aggregate states into the target hexes: at the same hex the cheapest state wins.
        var paths = new Dictionary<HexCoord, IReadOnlyList<HexCoord>>();
        var cheapest = new Dictionary<HexCoord, int>();
        // Each hex takes the cheapest of the stages it was reached in. The starting hex is left
        // out, and so are hexes where CanStopOn forbids ending, even if the unit passed through
        // them.
        foreach (var group in dist.GroupBy(kv => kv.Key.Pos))
        {
            var pos = group.Key;
            if (pos == unit.Position || !CanStopOn(unit, pos, occupied)) continue;
            var best = group.MinBy(kv => kv.Value);
            var path = new List<HexCoord> { best.Key.Pos };
            var st = best.Key;
            // The path is rebuilt by following prev back to the start state, which is the only
            // state with no predecessor, and is then reversed. For example, from start S through A
            // to B it is collected as B, A, S and returned as S, A, B.
            while (prev.TryGetValue(st, out var p)) { path.Add(p.Pos); st = p; }
            path.Reverse();
            paths[pos] = path;
            cheapest[pos] = best.Value;
        }

        // A strike path is the strike hex followed by the chain back from the state the drone
        // struck from.
        var strikePaths = new Dictionary<HexCoord, StrikeOption>();
        foreach (var (end, option) in strikes)
        {
            var path = new List<HexCoord> { end };
            var node = option.Prev;
            path.Add(node.Pos);
            while (prev.TryGetValue(node, out var p)) { path.Add(p.Pos); node = p; }
            path.Reverse();
            strikePaths[end] = new StrikeOption(option.Target, path, option.Cost);
        }

        // Paths and Strikes are what Move accepts. Their costs let the caller show how far the
        // unit can go.
        return new Reachability(unit.Position, paths, cheapest) { Strikes = strikePaths };
    }

    public int CostToEnterHex(UnitType type, HexCoord hex)
    {
        // Impassable terrain, buildings and destroyed bridges all give int.MaxValue; callers check
        // for that exact value.
        var tile = Map[hex];
        // A destroyed bridge can only be crossed by air.
        if (type.Domain != Domain.Air && _destroyedBridges.Contains(hex)) return Rules.Impassable;
        // Inside buildings the domain rules come first; the terrain cost still applies to anything
        // that may enter.
        if (_buildingAt.TryGetValue(hex, out var building))
        {
            // Ships only enter buildings that accept them, land units none on water, aircraft only where they can land.
            if (type.Domain == Domain.Water) return AcceptsShips(building) ? 1 : Rules.Impassable;
            if (type.Domain == Domain.Land && Rules.IsWater(tile.Terrain)) return Rules.Impassable;
            if (type.Domain == Domain.Air && !AcceptsAircraft(building, type)) return Rules.Impassable;
        }
        return type.CostToEnter(tile.Terrain, tile.Elevation);
    }

    // --- Shipyards, airports, aircraft carriers ---------------------------

    /// <summary>Can this building take the aircraft? Aircraft that need a runway land only at air yards and airports; the others anywhere.</summary>
    public static bool AcceptsAircraft(BuildingState building, UnitType type) =>
        !type.NeedsRunway || building.Kind is BuildingKind.AirYard or BuildingKind.Airport;

    /// <summary>Can ships enter this building? A depot or a naval factory, in both cases only at the water's edge.</summary>
    public bool AcceptsShips(BuildingState building) =>
        (building.Type == BuildingType.Depot
        || building.Type == BuildingType.Factory && building.FactoryDomain == Domain.Water) && BordersWater(building);

    /// <summary>
    /// A building borders water if any neighbouring map hex has water terrain. AcceptsShips and
    /// ship repair use this; KindFor makes its own check from the map.
    /// </summary>
    public bool BordersWater(BuildingState building) =>
        Map.NeighborsOf(building.Position).Any(n => Rules.IsWater(Map[n].Terrain));

    /// <summary>Can a given unit stop at a given hex, given the units already there?</summary>
    private bool CanStopOn(UnitState unit, HexCoord hex, Dictionary<HexCoord, List<UnitState>> occupied)
    {
        // occ stays null when no other unit stands on the hex.
        occupied.TryGetValue(hex, out var occ);
        var building = BuildingAt(hex);
        if (building is null)
            // Outside buildings only one unit per hex, unless it is a carrier
            // that can take this unit aboard.
            return occ is null or { Count: 0 } || occ is [var solo] && CanLoad(solo, unit);
        // In a building the mover's cargo also takes slots. For example, a carrier with 2
        // passengers (3 slots) and an infantry unit (1) already inside leave room for a mover
        // carrying one passenger (2), since 3 + 1 + 2 = 6.
        var units = 1 + unit.Cargo.Count;   // the unit plus its cargo
        if (occ is null) return units <= Slots;
        if (occ.Sum(o => 1 + o.Cargo.Count) + units > Slots) return false;
        // Beside enemies, a building may only be entered by a unit that can capture it.
        return occ.All(o => AreAllied(o.Owner, unit.Owner)) ||
            unit.Type.CanCapture && IsForeignBuilding(hex, unit.Owner);
    }

    /// <summary>Is there a building here that the player's side does not hold? Neutral buildings count as foreign.</summary>
    public bool IsForeignBuilding(HexCoord hex, int player)
    {
        // An owner of null means a neutral building, which counts as foreign to everyone.
        var b = BuildingAt(hex);
        return b is not null && (b.Owner is not { } owner || !AreAllied(owner, player));
    }

    // --- Transports -------------------------------------------------

    /// <summary>Movement allowance: inside a building or aboard a carrier it is halved, rounded up.</summary>
    public int MoveBudget(UnitState unit) =>
        BuildingAt(unit.Position) is null && !unit.IsCargo ? unit.Type.Move : (unit.Type.Move + 1) / 2;

    /// <summary>Movement left in the current movement phase (equals the entire movement allowance if you have not moved).</summary>
    public int MovePointsLeft(UnitState unit) => unit.MovePointsLeft ?? MoveBudget(unit);

    /// <summary>
    /// Two modes. With an actor set, only that player's units move, a unit that has acted cannot
    /// move, and the phase matters only while planning (SetActor). In normal turn play, the unit
    /// must belong to the player whose turn it is, during the movement phase.
    /// </summary>
    public bool CanMove(UnitState unit) =>
        Winner is null && !unit.HasMoved
        && (_actor is { } actor
            ? unit.Owner == actor && !unit.HasActed
                && (!_plansInPhase || Phase == GamePhase.Movement)        // while planning, only in the movement phase
            : Phase == GamePhase.Movement && unit.Owner == CurrentPlayer.Index);

    /// <summary>Contact with the enemy along the traveled route: the state remains that at its end point.</summary>
    private int ContactAfter(UnitState unit, IReadOnlyList<HexCoord> path)
    {
        // Recomputes the stage rule of GetReachable along a path already chosen, starting from the
        // unit's current stage. For example, with only path[1] threatened, the stage goes 0 → 1 at
        // path[1] and 1 → 2 at path[2], whatever that hex is.
        var threatHexes = _units.Where(o => !AreAllied(o.Owner, unit.Owner))
                                .SelectMany(o => o.Position.Neighbors())
                                .ToHashSet();
        var stage = unit.ContactStage;
        foreach (var h in path.Skip(1))
            stage = stage == Engaging ? Embattled : threatHexes.Contains(h) ? Engaging : Unpressed;
        return stage;
    }

    /// <summary>
    /// Moves a unit to a destination computed by <see cref="GetReachable"/>: an ordinary move, including capturing a
    /// foreign building and boarding a carrier, or a suicide drone's strike.
    /// </summary>
    public ActionResult Move(int unitId, HexCoord destination)
    {
        // The path is planned again from the current state instead of trusting the caller, so a
        // stale destination fails with out_of_reach.
        var unit = FindUnit(unitId);
        if (unit is null || !CanMove(unit)) return ActionResult.Fail("error.cannot_move");
        var reach = GetReachable(unit);
        // Ordinary paths are checked first. A strike hex holds an enemy in the open, which
        // GetReachable never allows as a normal stop.
        if (reach.Paths.TryGetValue(destination, out var path))
            return WalkAlong(unit, path);
        if (reach.Strikes.TryGetValue(destination, out var strike))
            return WalkAlong(unit, strike.Path, strike.TargetId);
        return ActionResult.Fail("error.out_of_reach");
    }

    /// <summary>
    /// Moves a unit along a path given as-is, starting at the unit's position, without planning it again.
    /// </summary>
    internal ActionResult MoveAlong(int unitId, IReadOnlyList<HexCoord> path, int? strike = null)
    {
        // Only the start, the length and CanMove are checked here; the steps are walked as given,
        // and mines still cut the path in WalkAlong. CanStrike and FurthestStop are the separate
        // checks for such paths.
        var unit = FindUnit(unitId);
        if (unit is null || !CanMove(unit) || path.Count < 2 || path[0] != unit.Position)
            return ActionResult.Fail("error.cannot_move");
        return WalkAlong(unit, path, strike);
    }

    private ActionResult WalkAlong(UnitState unit, IReadOnlyList<HexCoord> path, int? strike = null)
    {
        // The last hex of the path, or of the part kept if a mine cuts the path below.
        var dest = path[^1];
        var events = new List<GameEvent>();
        // Read before the unit moves, because the allowance depends on where it stands: it is
        // halved in a building or aboard a carrier.
        var budget = MovePointsLeft(unit);
        // Only an actual building counts here. LeftBuilding is set from this below, and
        // GetReachable later combines the two.
        var startInBuilding = BuildingAt(unit.Position) is not null;

        // A mine on the way stops a land or water unit - aircraft fly over it. The move is cut at the
        // mine and the mine explodes under the unit.
        MineState? mine = null;
        // Land units trigger land mines and ships trigger water mines; aircraft trigger neither.
        // Only the first matching mine counts. For example, the path [a, b, c, d] with a mine at c
        // becomes [a, b, c], and the unit ends on c.
        if (unit.Type.Domain is Domain.Land or Domain.Water)
        {
            for (var i = 1; i < path.Count && mine is null; i++)
            {
                var m = MineAt(path[i]);
                if (m is not null && m.Water == (unit.Type.Domain == Domain.Water))
                {
                    mine = m;
                    path = path.Take(i + 1).ToList();
                    dest = path[^1];
                }
            }
        }

        // Taking the unit off its carrier first returns it to _units, so the position change and
        // slot assignment below act on a map unit.
        Unload(unit);
        unit.Position = dest;
        // Cargo keeps its position in step with its carrier.
        foreach (var passenger in unit.Cargo) passenger.Position = dest;
        // A unit that ran onto a mine does not board, even if a carrier waits on that hex.
        var carrier = mine is null ? LoadingCarrier(unit, dest) : null;
        if (carrier is not null)
        {
            // Boarding takes the unit off the map list and gives up its building slot.
            _units.Remove(unit);
            carrier.Cargo.Add(unit);
            unit.Carrier = carrier;
            unit.Slot = null;
        }
        else AssignSlot(unit);
        // The cost uses the unit's type along the path actually walked, cut at a mine if there was
        // one.
        var cost = PathCost(unit.Type, path);
        // Clamped at 0, so an over-budget path from MoveAlong leaves 0 points rather than a
        // negative number.
        unit.MovePointsLeft = Math.Max(0, budget - cost);
        unit.ContactStage = ContactAfter(unit, path);
        if (startInBuilding) unit.LeftBuilding = true;
        // The move is over once the points are spent, the unit is locked in combat, it has
        // boarded, it hit a mine, or it entered a building. Otherwise it may move again later in
        // this phase with the points left.
        unit.HasMoved = unit.MovePointsLeft == 0
            || unit.ContactStage == Embattled
            || carrier is not null
            || mine is not null                              // ran onto a mine: its move is spent
            || BuildingAt(dest) is not null;               // entered a building: the move ends there
        // A drone whose path was cut by a mine does not strike; the mine branch below handles it.
        if (strike is not null && mine is null) unit.HasMoved = true;            // suicide: the move ends in a hit
        // A unit with nowhere left to go is done moving.
        if (!unit.HasMoved && GetReachable(unit) is { Paths.Count: 0, Strikes.Count: 0 })
            unit.HasMoved = true;

        // The moved event comes before any load, mine or hit event, so consumers can replay the
        // log in order.
        events.Add(new UnitMovedEvent(unit.Id, path));
        if (carrier is not null) events.Add(new UnitLoadedEvent(unit.Id, carrier.Id));

        // Captures are not resolved on each move; they are settled later (<see cref="Consolidate"/>).
        if (mine is not null)
        {
            // Detonation may destroy the unit, so eliminations are checked through FinishMove. An
            // ordinary move destroys nothing, and only these two branches check eliminations.
            Detonate(mine, unit, events);
            FinishMove(events);
        }
        else if (strike is { } targetId)
        {
            // The drone was placed on the target's hex above, so the hex before it is given as the
            // origin of the attack.
            Explode(unit, targetId, path[^2], events);   // the drone explodes on its target
            FinishMove(events);
        }
        return new ActionResult(true, null, events);
    }

    /// <summary>
    /// With SetActor in force, eliminations and the turn change wait for Consolidate or the end of
    /// the phase.
    /// </summary>
    private void FinishMove(List<GameEvent> events)
    {
        // While planning, the move is only recorded; otherwise the command is finished.
        if (!_plansInPhase) FinishCommand(events);
    }

    // --- Combat ----------------------------------------------------------

    /// <summary>
    /// Which target domain a unit counts as: an aircraft inside a building is hit as a land target.
    /// </summary>
    public TargetDomains HitDomainOf(UnitState unit) =>
        unit.Type.Domain == Domain.Air && BuildingAt(unit.Position) is not null
            ? TargetDomains.Land
            : unit.Type.Domain switch
            {
                Domain.Land => TargetDomains.Land,
                Domain.Air => TargetDomains.Air,
                _ => TargetDomains.Water,
            };

    /// <summary>Is the unit an aircraft in the air (not standing inside a building)?</summary>
    private bool IsAirborne(UnitState unit) => unit.Type.Domain == Domain.Air && BuildingAt(unit.Position) is null;

    /// <summary>
    /// Effective maximum range against a target: a land unit gains one hex against a target on lower ground,
    /// unless the target is airborne.
    /// </summary>
    public int EffectiveMaxRange(UnitState attacker, UnitState target) =>
        attacker.Type.MaxRange
        + (attacker.Type.Domain == Domain.Land && !IsAirborne(target)
           && Map[attacker.Position].Elevation > Map[target.Position].Elevation ? 1 : 0);

    /// <summary>Can a given unit strike at another, given its position, domain, and range?</summary>
    public bool CanHit(UnitState attacker, UnitState target)
    {
        // Drones never use this; they attack by moving (CanStrikeTarget). Allied targets are
        // refused before any range work.
        if (!attacker.Type.CanAttack || attacker.Type.SelfDestructs
            || AreAllied(attacker.Owner, target.Owner)) return false;
        // A unit inside a building cannot attack, although it can be attacked when it is not
        // hidden.
        if (BuildingAt(attacker.Position) is not null) return false;  // no shooting from inside a building
        // An enemy standing in a building held by its own side cannot be targeted by this attacker
        // at all.
        if (IsHidden(target, attacker.Owner)) return false;           // hidden inside its own side's building
        // The attacker's Targets flags must include the target's hit domain. For example, an
        // aircraft parked in a building counts as a land target.
        if ((attacker.Type.Targets & HitDomainOf(target)) == 0) return false;
        // Range check with the high-ground bonus. For example, a land unit with range 2 to 3 on
        // elevation 2 firing at a ground unit on elevation 1 reaches up to 4 hexes.
        var distance = CombatDistance(attacker, target);
        return distance >= attacker.Type.MinRange && distance <= EffectiveMaxRange(attacker, target);
    }

    /// <summary>Is the unit, to an enemy viewer, hidden inside a building held by its own side?</summary>
    public bool IsHidden(UnitState unit, int viewer) =>
        !AreAllied(unit.Owner, viewer) && BuildingAt(unit.Position)?.Owner is { } owner && AreAllied(owner, unit.Owner);

    /// <summary>
    /// Clamped to 1, so two units on the same hex are treated as adjacent.
    /// </summary>
    private static int CombatDistance(UnitState a, UnitState b) =>
        Math.Max(1, a.Position.DistanceTo(b.Position));

    /// <summary>
    /// The damage the defender takes from an attacker of the given type: its pierce damage against
    /// <see cref="UnitType.PierceArmor"/> and its blast damage against <see cref="UnitType.BlastArmor"/>.
    /// </summary>
    public DamagePreview CalculateDamage(UnitType attacker, UnitState defender) =>
        CalculateDamage(attacker.PierceDamage, attacker.BlastDamage, defender);

    /// <summary>
    /// The damage the defender takes after armour: its own armour, plus terrain protection unless it is an aircraft,
    /// plus the protection of the building it stands in. An aircraft in the air gets neither.
    /// </summary>
    public DamagePreview CalculateDamage(int pierceDamage, int blastDamage, UnitState defender)
    {
        // The defender's own armour is the base; the terrain and building bonuses below are added
        // to it.
        var pierceArmor = defender.Type.PierceArmor;
        var blastArmor = defender.Type.BlastArmor;
        var building = BuildingAt(defender.Position);
        // An aircraft in flight gets no protection; a grounded aircraft gets only the building's
        // protection.
        if (defender.Type.Domain != Domain.Air || building is not null)
        {
            // Aircraft get no terrain protection, even on the ground.
            if (defender.Type.Domain != Domain.Air)
            {
                var protection = Rules.Terrain[Map[defender.Position].Terrain];
                pierceArmor += protection.PierceProtection;
                blastArmor += protection.BlastProtection;
            }
            if (building is not null)
            {
                var value = Rules.BuildingProtectionOf(building.Type);
                pierceArmor += value;
                blastArmor += value;
            }
        }
        // Each damage part is reduced by its own armour and floored at 0, so surplus armour of one
        // kind does not cancel damage of the other. For example, pierce 10 and blast 6 against
        // armour 2 and 1 plus terrain 2 and 2 leave parts 6 and 3.
        return new DamagePreview(Math.Max(0, pierceDamage - pierceArmor), Math.Max(0, blastDamage - blastArmor));
    }

    /// <summary>Does the defender strike back: only at range 1, not against ranged weapons or drones, and only if it can target the attacker.</summary>
    public bool CanCounter(UnitState attacker, UnitState defender) =>
        !attacker.Type.IsRangedWeapon && !attacker.Type.SelfDestructs && !defender.Type.SelfDestructs
        && BuildingAt(defender.Position) is null                     // a defender inside a building does not strike back
        && CombatDistance(attacker, defender) == 1
        && defender.Type.CanAttack && defender.Type.MinRange <= 1
        && (defender.Type.Targets & HitDomainOf(attacker)) != 0;

    /// <summary>
    /// The outcome of an attack, including the counterattack if the target survives and can strike back.
    /// <see cref="Attack"/> plays out exactly this outcome.
    /// </summary>
    public AttackPreview PreviewAttack(UnitState attacker, UnitState target)
    {
        // Damage is computed from the attacker's type and the defender's current position, so
        // moving either unit changes the preview.
        var d1 = CalculateDamage(attacker.Type, target);
        var targetAfter = Math.Max(0, target.Health - d1.Total);
        // A counter happens only if the target survives the first hit. It is computed against the
        // attacker where it stands, so the attacker's own terrain and building protection count.
        if (targetAfter > 0 && CanCounter(attacker, target))
        {
            var d2 = CalculateDamage(target.Type, attacker);
            return new AttackPreview(d1, targetAfter, true, d2, Math.Max(0, attacker.Health - d2.Total));
        }
        // Without a counter the attacker keeps its current health.
        return new AttackPreview(d1, targetAfter, false, null, attacker.Health);
    }

    /// <summary>
    /// Mirrors CanMove for the action phase. Cargo can never act. With an actor set, a unit that
    /// has finished moving cannot act. In normal turn play only the phase and the owner matter,
    /// because the switch to the action phase resets HasActed but not HasMoved.
    /// </summary>
    public bool CanAct(UnitState unit) =>
        Winner is null && !unit.HasActed && !unit.IsCargo
        && (_actor is { } actor
            ? unit.Owner == actor && !unit.HasMoved
                && (!_plansInPhase || Phase == GamePhase.Action)          // while planning, only in the action phase
            : Phase == GamePhase.Action && unit.Owner == CurrentPlayer.Index);

    /// <summary>
    /// Only map units are listed. Cargo is never targeted directly; it takes damage through
    /// SpreadDamage when its carrier is hit.
    /// </summary>
    public IEnumerable<UnitState> AttackTargets(UnitState attacker) =>
        _units.Where(t => CanHit(attacker, t));

    /// <summary>
    /// Plays out exactly the numbers from PreviewAttack, so the preview shown to a player and the
    /// result always agree.
    /// </summary>
    public ActionResult Attack(int attackerId, int targetId)
    {
        var attacker = FindUnit(attackerId);
        var target = FindUnit(targetId);
        // CanAct is checked before CanHit, so a unit that cannot act reports cannot_act even
        // against a valid target.
        if (attacker is null || target is null || !CanAct(attacker)) return ActionResult.Fail("error.cannot_act");
        if (target.IsCargo || !CanHit(attacker, target)) return ActionResult.Fail("error.invalid_target");

        var preview = PreviewAttack(attacker, target);     // the outcome is exactly the preview
        var events = new List<GameEvent>();
        // The action is spent even if the attacker is destroyed by the counter.
        attacker.HasActed = true;

        target.Health = preview.TargetHealthAfter;
        events.Add(new AttackEvent(attacker.Id, target.Id, attacker.Position, target.Position,
            attacker.Type.Class, preview.Damage.Total, target.Health, false));
        // A destroyed carrier takes its cargo with it (RemoveDestroyed). A surviving one passes
        // the same damage to every passenger.
        if (target.Health == 0)
        {
            RemoveDestroyed(target, attacker.Owner, events);
        }
        else
        {
            SpreadDamage(target, preview.Damage.Total, attacker.Owner, events);
            if (preview.HasCounter)
            {
                // The counter damage is already in the preview; here it is only applied, with the
                // same cargo handling for the attacker.
                attacker.Health = preview.AttackerHealthAfter;
                events.Add(new AttackEvent(target.Id, attacker.Id, target.Position, attacker.Position,
                    target.Type.Class, preview.CounterDamage!.Total, attacker.Health, true));
                if (attacker.Health == 0) RemoveDestroyed(attacker, target.Owner, events);
                else SpreadDamage(attacker, preview.CounterDamage.Total, target.Owner, events);
            }
        }

        // May eliminate players, declare a winner, or pass the turn if the current player has been
        // wiped out.
        FinishCommand(events);
        return new ActionResult(true, null, events);
    }

    /// <summary>
    /// The owner gets a loss and the killer a kill for the unit and for each passenger. The unit's
    /// cargo list is cleared afterwards, so the passengers are no longer reachable through AllUnits
    /// or FindUnit.
    /// </summary>
    private void RemoveDestroyed(UnitState unit, int killer, List<GameEvent> events)
    {
        // Only map units are removed here. Carried units die through SpreadDamage, or with their
        // carrier.
        _units.Remove(unit);
        _players[unit.Owner].Losses++;
        _players[killer].Kills++;
        events.Add(new UnitDestroyedEvent(unit.Id, unit.Position));
        // If a carrier is destroyed, everything aboard goes down with it.
        foreach (var cargo in unit.Cargo)
        {
            _players[cargo.Owner].Losses++;
            _players[killer].Kills++;
            events.Add(new UnitDestroyedEvent(cargo.Id, unit.Position));
        }
        unit.Cargo.Clear();
    }

    // --- Health (repair) ------------------------------------------------------

    /// <summary>
    /// Repairing a unit in a building costs 30 % of the unit's price, rounded to the nearest whole unit, paid from the player's budget.
    /// </summary>
    public static int RepairCost(UnitType type) => (type.Cost * Rules.RepairCostPercent + 50) / 100;

    /// <summary>
    /// Uses RepairCost, which rounds 30 % of the price half up. For example, a unit costing 75 pays
    /// (2250 + 50) / 100 = 23, since 22.5 rounds up.
    /// </summary>
    private bool CanAffordRepair(UnitState unit) => _players[unit.Owner].Budget >= RepairCost(unit.Type);

    /// <summary>Can a unit repair itself where it stands: damaged, affordable, and inside an allied building that can service it.</summary>
    public bool CanRepairSelf(UnitState unit) =>
        CanAct(unit) && unit.IsDamaged && CanAffordRepair(unit)
        && BuildingAt(unit.Position) is { } building && RepairsUnit(building, unit);

    /// <summary>Can the building repair this unit? It must be allied; aircraft need a place to land there, ships water next to it.</summary>
    public bool RepairsUnit(BuildingState building, UnitState unit)
    {
        // Neutral and enemy buildings never repair.
        if (building.Owner is not { } owner || !AreAllied(owner, unit.Owner)) return false;
        // Land units need only an allied building, aircraft need one where they can land, and
        // ships need one next to water.
        return unit.Type.Domain == Domain.Air ? AcceptsAircraft(building, unit.Type)
            : unit.Type.Domain == Domain.Water ? BordersWater(building)
            : true;                                            // land units are repaired in any allied building
    }

    /// <summary>
    /// Repairs in place for a fee: full health, one mine added to the stock, and the unit's action
    /// is spent.
    /// </summary>
    public ActionResult RepairSelf(int unitId)
    {
        var unit = FindUnit(unitId);
        if (unit is null) return ActionResult.Fail("error.cannot_repair");
        // The no_budget error is reported only when money is the sole obstacle: the unit is
        // damaged and could act. Every other failure gives the generic cannot_repair.
        if (unit.IsDamaged && !CanAffordRepair(unit) && CanAct(unit)) return ActionResult.Fail("error.no_budget");
        if (!CanRepairSelf(unit)) return ActionResult.Fail("error.cannot_repair");

        // The budget is checked by CanRepairSelf, so it does not go below zero here.
        _players[unit.Owner].Budget -= RepairCost(unit.Type);
        unit.Health = unit.Type.MaxHealth;
        RefillMine(unit);
        unit.HasActed = true;
        // No elimination check follows, because a repair removes no unit.
        return new ActionResult(true, null, new[] { new UnitRepairedEvent(unit.Id, unit.Position) });
    }

    /// <summary>Can the engineer repair the target: outside buildings, adjacent, allied, damaged, and not an aircraft.</summary>
    public bool CanRepairOther(UnitState engineer, UnitState target) =>
        CanAct(engineer) && BuildingAt(engineer.Position) is null && engineer.Type.CanRepairOthers
        && engineer.Id != target.Id && target.IsDamaged && AreAllied(engineer.Owner, target.Owner)
        && target.Type.Domain != Domain.Air && engineer.Position.DistanceTo(target.Position) == 1;

    /// <summary>
    /// Only map units are offered; cargo cannot be repaired by an engineer.
    /// </summary>
    public IEnumerable<UnitState> RepairTargets(UnitState engineer) =>
        _units.Where(t => CanRepairOther(engineer, t));

    /// <summary>
    /// An engineer fully repairs an adjacent damaged allied unit, free of charge; this uses the engineer's action.
    /// </summary>
    public ActionResult RepairOther(int engineerId, int targetId)
    {
        // All conditions, including adjacency and the engineer being outside a building, come from
        // CanRepairOther.
        var engineer = FindUnit(engineerId);
        var target = FindUnit(targetId);
        if (engineer is null || target is null || !CanRepairOther(engineer, target)) return ActionResult.Fail("error.cannot_repair");
        // Free of charge, unlike RepairSelf, and the target also gets one mine back.
        target.Health = target.Type.MaxHealth;
        RefillMine(target);
        engineer.HasActed = true;
        return new ActionResult(true, null, new[] { new UnitRepairedEvent(target.Id, target.Position, engineer.Id) });
    }

    /// <summary>Adds one mine to the unit's stock, up to its capacity.</summary>
    private static void RefillMine(UnitState unit)
    {
        // Adds at most one mine per call, and never beyond the type's capacity.
        if (unit.Mines < unit.Type.MineCapacity) unit.Mines++;
    }

    /// <summary>Is the unit a capturer standing in a building its side does not hold?</summary>
    public bool IsConquering(UnitState unit) => unit.Type.CanCapture && IsForeignBuilding(unit.Position, unit.Owner);

    /// <summary>
    /// Hands buildings over to the capturing units standing in them. Units allied with <paramref name="endingPlayer"/>
    /// do not capture.
    /// </summary>
    private void ResolveConquests(int? endingPlayer, List<GameEvent> events)
    {
        // Runs over every building. endingPlayer excludes every capturer allied with that player,
        // so EndTurn settles the captures of the other sides while the ending side's capturers
        // stay pending.
        foreach (var building in _buildings)
        {
            // Of several capturers in the building, the one with the lowest id takes it.
            var capturer = _units.Where(u => u.Position == building.Position && IsConquering(u)
                                             && (endingPlayer is null || !AreAllied(u.Owner, endingPlayer.Value)))
                                  .OrderBy(u => u.Id).FirstOrDefault();
            if (capturer is null) continue;

            var newOwner = capturer.Owner;
            var previous = building.Owner;
            // The previous owner may be null for a neutral building; the event then carries null.
            building.Owner = newOwner;
            _players[newOwner].Captures++;
            events.Add(new BuildingCapturedEvent(building.Id, previous, newOwner));

            // Other sides' units in the building, and their cargo, pass to the new owner.
            var taken = UnitsAt(building.Position).Where(u => !AreAllied(u.Owner, newOwner)).ToList();
            foreach (var unit in taken)
            {
                unit.Owner = newOwner;
                foreach (var passenger in unit.Cargo) passenger.Owner = newOwner;
            }
            if (taken.Count > 0) events.Add(new UnitsTakenOverEvent(building.Id, taken.Select(u => u.Id).ToList(), newOwner));

            // Losing the headquarters eliminates its previous owner.
            if (building.Type == BuildingType.Headquarters && previous is { } loser)
                Eliminate(loser, events);
        }
    }

    // --- Shipyards and building -------------------------------------------------

    public bool HasFreeSlot(BuildingState building) => OccupiedSlots(building.Position) < Slots;

    /// <summary>
    /// Lists what a factory can produce for its owner.
    /// </summary>
    public IEnumerable<UnitType> BuildableTypes(BuildingState factory)
    {
        // Neutral factories and other building types build nothing.
        if (factory.Type != BuildingType.Factory || factory.Owner is not { } ownerIndex) return [];
        var player = _players[ownerIndex];
        // Types of the owner's nation and the factory's domain, cheapest first.
        return _catalog.Values
            .Where(t => t.Nation == player.Nation && t.Domain == factory.FactoryDomain)
            .OrderBy(t => t.Cost);
    }

    /// <summary>Can the acting player build in this factory now: their own factory, a free slot, and no enemies inside.</summary>
    public bool CanBuildAt(BuildingState factory)
    {
        // The phase rule follows the actor mode. Acting through ActAs allows building in any
        // phase; planning (SetActor) and normal turns allow it only in the action phase.
        var builder = ActingPlayer;
        return Winner is null
            && (_actor is not null ? !_plansInPhase || Phase == GamePhase.Action : Phase == GamePhase.Action)
            && factory.Type == BuildingType.Factory
            && factory.Owner == builder.Index
            && HasFreeSlot(factory)
            && UnitsAt(factory.Position).All(u => AreAllied(u.Owner, builder.Index));
    }

    /// <summary>
    /// Builds a unit into the factory, optionally into a chosen slot, and pays for it.
    /// </summary>
    public ActionResult Build(int buildingId, string typeId, int? slot = null)
    {
        var factory = _buildings.FirstOrDefault(b => b.Id == buildingId);
        if (factory is null || !CanBuildAt(factory)) return ActionResult.Fail("error.cannot_build");
        // The slot is checked against the computed layout, the same one players see, not against
        // stored slot numbers alone.
        if (slot is { } s && (s is < 0 or >= Slots || SlotLayout(factory.Position)[s] is not null))
            return ActionResult.Fail("error.slot_taken");
        // The type must be listed by BuildableTypes, so nation and domain match the factory.
        if (!_catalog.TryGetValue(typeId, out var type) || !BuildableTypes(factory).Contains(type))
            return ActionResult.Fail("error.cannot_build");
        var player = ActingPlayer;
        // The budget check and the payment use the acting player, who CanBuildAt has ensured owns
        // the factory.
        if (player.Budget < type.Cost) return ActionResult.Fail("error.no_budget");
        player.Budget -= type.Cost;
        var unit = AddUnit(type, player.Index, factory.Position, slot);
        // A new unit has already acted, so it does nothing more until the units are reset for a
        // new round or by BeginPart.
        unit.HasActed = true;
        return new ActionResult(true, null, new[] { new UnitBuiltEvent(unit.Id, factory.Id) });
    }

    /// <summary>Ends the current player's turn; after the action phase their captures are resolved first.</summary>
    public ActionResult EndTurn()
    {
        // Ends the current player's turn; only the action phase settles captures first.
        if (Winner is not null) return ActionResult.Fail("error.game_over");
        var events = new List<GameEvent>();
        if (Phase == GamePhase.Action)
        {
            // Settles the captures of the sides not allied with the ending player, then
            // eliminations. If that leaves a winner, the turn does not advance.
            ResolveConquests(CurrentPlayer.Index, events);
            CheckEliminations(events);
            if (Winner is not null) return new ActionResult(true, null, events);
        }
        // Objectives are checked at the end of every turn, in both phases, before the turn passes
        // on.
        CheckObjectives(events);
        AdvanceTurn(events);
        return new ActionResult(true, null, events);
    }

    // --- Objectives ----------------------------------------------------------

    public IReadOnlyList<MapObjective> Objectives => Map.Objectives;

    /// <summary>Number of objective steps completed so far.</summary>
    public int StepsDone(MapObjective objective) => _objectiveProgress.GetValueOrDefault(objective.Id);

    /// <summary>
    /// Done once the completed count reaches the number of steps; later checks never increase it
    /// past that, since CurrentStep returns null.
    /// </summary>
    public bool IsObjectiveDone(MapObjective objective) => StepsDone(objective) >= objective.Steps.Count;

    /// <summary>The next step to fulfill, or null if all of them are done.</summary>
    public ObjectiveStep? CurrentStep(MapObjective objective) =>
        IsObjectiveDone(objective) ? null : objective.Steps[StepsDone(objective)];

    /// <summary>
    /// Objectives belong to a nation, not to a single player.
    /// </summary>
    public IEnumerable<MapObjective> ObjectivesOf(Nation nation) => Objectives.Where(o => o.Nation == nation);

    /// <summary>Steps done over all of the nation's objectives.</summary>
    public int StepsDoneBy(Nation nation) => ObjectivesOf(nation).Sum(StepsDone);

    /// <summary>Total number of steps over all of the nation's objectives.</summary>
    public int StepCountOf(Nation nation) => ObjectivesOf(nation).Sum(o => o.Steps.Count);

    /// <summary>
    /// Same test as AreAllied, but against a nation instead of another player.
    /// </summary>
    private bool OfNation(int player, Nation nation) => _players[player].Nation == nation;

    /// <summary>
    /// A step without a domain accepts units of any domain.
    /// </summary>
    private static bool InDomain(UnitState unit, Domain? domain) =>
        domain is null || unit.Type.Domain == domain;

    /// <summary>Does the current state meet the step for the nation?</summary>
    public bool IsStepMet(Nation nation, ObjectiveStep step)
    {
        // Evaluated for a whole nation, so any player of that nation can fulfil a step.
        var hex = step.Hex;
        switch (step.Goal)
        {
            case ObjectiveGoal.Capture:
                // Any player of the nation must hold the building on the hex.
                return BuildingAt(hex)?.Owner is { } owner && OfNation(owner, nation);
            case ObjectiveGoal.Occupy:
                // Only map units count; a unit carried as cargo on the hex does not occupy it.
                return UnitsAt(hex).Any(u => OfNation(u.Owner, nation) && InDomain(u, step.Domain));
            case ObjectiveGoal.RepairBridge:
                // An intact bridge meets this at once, whether or not it was ever destroyed.
                return IsBridge(hex) && !IsBridgeDestroyed(hex);
            case ObjectiveGoal.DestroyBridge:
                return IsBridgeDestroyed(hex);
            // At least one unit of the nation and no unit of another nation (of the step's domain,
            // if one is given) within the radius. For example, with radius 2, an own tank 2 hexes
            // away and an enemy tank 3 hexes away meet the step.
            case ObjectiveGoal.Secure:
                return _units.Any(u => OfNation(u.Owner, nation) && InDomain(u, step.Domain)
                                       && u.Position.DistanceTo(hex) <= step.Radius)
                    && !_units.Any(u => !OfNation(u.Owner, nation) && InDomain(u, step.Domain)
                                        && u.Position.DistanceTo(hex) <= step.Radius);
            // Any unit of the nation, of any domain, must be within the radius, and no mine of
            // another nation may remain there. The nation's own mines do not count.
            case ObjectiveGoal.ClearMines:
                return _units.Any(u => OfNation(u.Owner, nation) && u.Position.DistanceTo(hex) <= step.Radius)
                    && !_mines.Any(m => !OfNation(m.Owner, nation) && m.Position.DistanceTo(hex) <= step.Radius);
            // Unknown goals are never met.
            default:
                return false;
        }
    }

    /// <summary>
    /// Completes the objective steps that are met, several in a row if possible; each reward is split among the
    /// nation's remaining players.
    /// </summary>
    private void CheckObjectives(List<GameEvent> events)
    {
        // Objectives are checked in map order, and each is advanced as far as its steps allow.
        foreach (var objective in Objectives)
        {
            // Several steps of one objective can complete in one check when each next step is
            // already met.
            while (CurrentStep(objective) is { } step && IsStepMet(objective.Nation, step))
            {
                var done = StepsDone(objective);
                // Progress is stored before the reward is paid, so the event reports the index of
                // the step just finished.
                _objectiveProgress[objective.Id] = done + 1;
                // Only players of the nation who are still in the game share the reward, in index
                // order.
                var team = _players.Where(p => p.Nation == objective.Nation && !p.Eliminated).ToList();
                var awards = new Dictionary<int, int>();
                for (var i = 0; i < team.Count; i++)
                {
                    // Integer split with the remainder going to the first players. For example, a
                    // reward of 10 for 3 players gives 4, 3 and 3. With no remaining player the
                    // loop body never runs, so nothing is paid and there is no division by zero.
                    var award = step.Reward / team.Count + (i < step.Reward % team.Count ? 1 : 0);
                    team[i].Budget += award;
                    awards[team[i].Index] = award;
                }
                events.Add(new ObjectiveStepCompletedEvent(objective.Id, done, objective.Nation,
                    IsObjectiveDone(objective), awards));
            }
        }
    }

    /// <summary>Incremented on <see cref="Touch"/> and whenever units are reset, so observers can notice changes.</summary>
    public int Version { get; private set; }
    /// <summary>
    /// Only raises the counter; no state changes.
    /// </summary>
    public void Touch() => Version++;

    /// <summary>Player acting right now: the one set as actor, or otherwise the one currently in turn.</summary>
    private PlayerState ActingPlayer => _players[_actor ?? CurrentPlayer.Index];

    /// <summary>
    /// When set, CurrentPlayer and ActingPlayer report this player instead of the turn order, and
    /// CanMove, CanAct and CanBuildAt check this player instead of the phase owner.
    /// </summary>
    private int? _actor;
    /// <summary>
    /// Set only by SetActor. ActAs changes only _actor, so commands run through it are not tied to
    /// a phase.
    /// </summary>
    private bool _plansInPhase;

    /// <summary>
    /// Lets the engine act on behalf of a player, as if it were their turn, until the returned scope is disposed.
    /// </summary>
    public IDisposable ActAs(int player)
    {
        // The previous actor is captured, so nested scopes restore each other in order.
        var scope = new ActorScope(this, _actor);
        _actor = player;
        return scope;
    }

    /// <summary>
    /// Sets the acting player; while one is set, commands are planned within the current phase.
    /// </summary>
    public void SetActor(int? player)
    {
        // Unlike ActAs, this also switches planning mode, in which moves and attacks are limited
        // to the current phase and finished moves skip the elimination check.
        _actor = player;
        _plansInPhase = player is not null;
    }

    /// <summary>
    /// The player set by ActAs or SetActor, or null during normal turn play.
    /// </summary>
    public int? Actor => _actor;

    /// <summary>Sets the phase directly.</summary>
    public void SetPhase(GamePhase phase) => Phase = phase;

    /// <summary>
    /// Runs a command on behalf of a player.
    /// </summary>
    public ActionResult ExecuteAs(int player, Func<GameEngine, ActionResult> command)
    {
        // The using block restores the previous actor even if the command throws.
        using var _ = ActAs(player);
        return command(this);
    }

    /// <summary>
    /// A full copy of the game state, so that moves can be planned without touching the real game.
    /// </summary>
    internal GameEngine Clone() =>
        Restore(Map, _players.Select(p => new PlayerConfig(p.Name, p.Nation, p.Color, p.Controller)).ToList(),
            Catalog.Values, CreateSnapshot());

    /// <summary>
    /// Movement cost of a path; a step that is otherwise impassable (boarding a carrier from land) counts as 1.
    /// </summary>
    public int PathCost(UnitType type, IReadOnlyList<HexCoord> path) =>
        path.Skip(1).Sum(hex => { var c = CostToEnterHex(type, hex); return c == Rules.Impassable ? 1 : c; });

    /// <summary>
    /// The index of the furthest hex along a given path where the unit can stop, or 0 for its starting hex.
    /// Enemies, buildings and mines on the way end the walk. <paramref name="ignore"/> lists units that do not count
    /// as occupants; <paramref name="claimants"/> gives the units already intending to end their move on a hex.
    /// </summary>
    internal int FurthestStop(UnitState unit, IReadOnlyList<HexCoord> path, IReadOnlySet<int> ignore,
        Func<HexCoord, IReadOnlyList<UnitState>> claimants)
    {
        // Map units on the hex, apart from the mover and the units listed in ignore.
        List<UnitState> OccupantsOf(HexCoord hex) =>
            _units.Where(u => u.Position == hex && u.Id != unit.Id && !ignore.Contains(u.Id)).ToList();

        // A naval mine goes all or nothing. The path's last hex must be one NavalMineReach offers
        // and one where the mine may stay; otherwise the result is 0.
        if (unit.Type.IsNavalMine)
        {
            var last = path.Count - 1;
            return last > 0 && NavalMineReach(unit).Paths.ContainsKey(path[last])
                && CanStay(unit, path[last], OccupantsOf(path[last]), claimants(path[last])) ? last : 0;
        }
        // Indices of the path hexes the walk reached in turn; the furthest one where the unit may
        // stay is picked afterwards.
        var reached = new List<int>();
        var budget = MovePointsLeft(unit);
        // Uses the same start rule as GetReachable, including a building left earlier in this
        // phase.
        var inBuilding = BuildingAt(unit.Position) is not null || unit.LeftBuilding;
        var stage = unit.ContactStage;
        var cost = 0;
        var threat = _units.Where(u => !AreAllied(u.Owner, unit.Owner))
                           .SelectMany(u => u.Position.Neighbors()).ToHashSet();
        // The walk stops once the unit is Embattled, so the hex where that happens is the last one
        // recorded.
        for (var i = 1; i < path.Count && stage != Embattled; i++)
        {
            var from = path[i - 1];
            // A building, or water for a land unit, ends the walk after the first step.
            if (i > 1 && (BuildingAt(from) is not null || unit.Type.Domain == Domain.Land && Rules.IsWater(Map[from].Terrain)))
                break;
            var next = path[i];
            // Once the walk started in a building, any building ahead ends it.
            if (inBuilding && BuildingAt(next) is not null) break;
            var enter = CostToEnterHex(unit.Type, next);
            // Boarding a carrier on water costs 1, matching GetReachable and PathCost.
            if (enter == Rules.Impassable && unit.Type.Domain == Domain.Land && Rules.IsWater(Map[next].Terrain)
                && BuildingAt(next) is null
                && OccupantsOf(next).Any(c => CanLoad(c, unit)))
                enter = 1;
            if (enter == Rules.Impassable || cost + enter > budget) break;
            // The sum cannot overflow, because impassable steps have already ended the walk.
            cost += enter;
            var foreignBuilding = IsForeignBuilding(next, unit.Owner);
            // A unit that cannot capture stops before a foreign or neutral building.
            if (foreignBuilding && !unit.Type.CanCapture) break;
            // The same stage rule as GetReachable and ContactAfter.
            stage = stage == Engaging ? Embattled : threat.Contains(next) ? Engaging : Unpressed;
            // An enemy on the hex stops the walk, unless the hex is a foreign building to capture.
            if (_units.Any(o => o.Position == next && !AreAllied(o.Owner, unit.Owner)))
            {
                // A capturer may enter a foreign building with enemies inside, but it is locked
                // there.
                if (!foreignBuilding) break;
                stage = Embattled;
            }
            // The hex is recorded before the mine check, so a hex with a known mine can still be
            // the stop.
            reached.Add(i);
            // Only mines present in this engine count, which in a planning copy are the ones its
            // owner knows about.
            if ((unit.Type.Domain is Domain.Land or Domain.Water) && MineAt(next) is { } mine
                && mine.Water == (unit.Type.Domain == Domain.Water))
                break;       // the mine stops the land or sea unit
        }
        // The furthest reached hex where the unit may stay (<see cref="CanStay"/>).
        for (var k = reached.Count - 1; k >= 0; k--)
        {
            var hex = path[reached[k]];
            if (CanStay(unit, hex, OccupantsOf(hex), claimants(hex))) return reached[k];
        }
        // 0 means the unit stays on its starting hex.
        return 0;
    }

    /// <summary>
    /// May <paramref name="unit"/> end its move on this hex, given its occupants and the units already
    /// claiming a place there: a building with room, an empty hex, or a carrier with the room
    /// for the claimants and the unit itself.
    /// </summary>
    private bool CanStay(UnitState unit, HexCoord hex, IReadOnlyList<UnitState> occupants,
        IReadOnlyList<UnitState> claimants)
    {
        // A unit that stands on the hex and also claims it counts only once.
        var all = occupants.Concat(claimants).DistinctBy(u => u.Id).ToList();
        // In a building all units and cargo, plus the mover and its cargo, must fit in six slots.
        // Mixed sides are allowed only for a capturer entering a foreign building.
        if (BuildingAt(hex) is not null)
            return all.Sum(u => 1 + u.Cargo.Count) + 1 + unit.Cargo.Count <= Slots
                   && (all.All(u => AreAllied(u.Owner, unit.Owner))
                       || unit.Type.CanCapture && IsForeignBuilding(hex, unit.Owner));
        // An empty hex is a valid stop, except water for a land unit, which could only get there
        // by boarding.
        if (all.Count == 0) return unit.Type.Domain != Domain.Land || !Rules.IsWater(Map[hex].Terrain);
        // Otherwise a unit already on the hex must be a carrier that can load the mover and also
        // take every other occupant and claimant. For example, a carrier with TransportCount 3
        // holding one passenger, with one other claimant, has room for the mover, since 1 + 1 + 1
        // = 3.
        return occupants.Any(carrier => CanLoad(carrier, unit) && all.Where(o => o.Id != carrier.Id).All(o => carrier.Type.CanCarry(o.Type))
                                        && carrier.Cargo.Count + all.Count(o => o.Id != carrier.Id) + 1
                                            <= Math.Min(Slots, carrier.Type.TransportCount)
                                        && carrier.Cargo.Sum(c => c.Type.Weight) + all.Where(o => o.Id != carrier.Id).Sum(c => c.Type.Weight)
                                            + unit.Type.Weight <= carrier.Type.TransportWeight);
    }

    /// <summary>
    /// Resets all units so that they may move and act again.
    /// </summary>
    public void BeginPart()
    {
        // Raising Version first lets observers see the reset even if no unit changes.
        Version++;
        // The same reset the new round performs, including cargo, but the phase, round and turn
        // order stay as they are.
        foreach (var unit in AllUnits())
        {
            unit.HasMoved = false;
            unit.HasActed = false;
            unit.MovePointsLeft = null;
            // 0 is Unpressed.
            unit.ContactStage = Unpressed;
            unit.LeftBuilding = false;
        }
    }

    /// <summary>
    /// Resolves pending captures of buildings, and the eliminations they cause.
    /// </summary>
    internal IReadOnlyList<GameEvent> Consolidate()
    {
        // After a winner exists, nothing more is settled.
        var events = new List<GameEvent>();
        if (Winner is not null) return events;
        // Unlike EndTurn, every side's capturers take their buildings here.
        ResolveConquests(null, events);
        // Every capture adds an event, so an empty list means nothing changed and eliminations
        // cannot have changed either.
        if (events.Count > 0) CheckEliminations(events);
        return events;
    }

    /// <summary>
    /// Ends the round in one go: resolves captures, objectives and income, then starts the next round
    /// in the movement phase.
    /// </summary>
    public ActionResult EndRound()
    {
        // Settles the whole round in one call, whatever the current phase or turn.
        if (Winner is not null) return ActionResult.Fail("error.game_over");
        // Raised before any change, so observers notice the round end even when the game ends
        // here.
        Version++;
        var events = new List<GameEvent>();
        // Captures are settled for every side before objectives and income, so buildings taken
        // this round already count toward both.
        ResolveConquests(null, events);
        CheckEliminations(events);
        if (Winner is not null) return new ActionResult(true, null, events);

        // Objectives are paid before income, using the state after captures.
        CheckObjectives(events);
        // Eliminated players earn nothing; the others get the value of their buildings, possibly
        // 0, and each credit is logged.
        foreach (var player in _players.Where(p => !p.Eliminated))
        {
            var income = IncomeOf(player.Index);
            player.Budget += income;
            events.Add(new BudgetCreditedEvent(player.Index, income));
        }

        CheckEliminations(events);
        if (Winner is not null) return new ActionResult(true, null, events);

        // The same new-round reset as AdvanceTurn, followed by a fresh turn order without
        // eliminated players.
        Round++;
        Phase = GamePhase.Movement;
        foreach (var unit in AllUnits())
        {
            unit.HasMoved = false;
            unit.HasActed = false;
            unit.MovePointsLeft = null;
            unit.ContactStage = Unpressed;
            unit.LeftBuilding = false;
        }
        _order = TurnOrder();
        _turnIndex = 0;
        events.Add(new TurnChangedEvent(CurrentPlayer.Index, Phase, Round));
        return new ActionResult(true, null, events);
    }

    // --- Mines --------------------------------------------------------

    /// <summary>
    /// A naval mine can only move from its naval factory onto an adjacent ship that can take it aboard;
    /// it is laid from there (<see cref="MineLayingHexes"/>).
    /// </summary>
    private Reachability NavalMineReach(UnitState mine)
    {
        // A naval mine moves only when it stands on the map in a naval factory. Each neighbouring
        // hex without a building that holds a unit able to take it aboard becomes a destination at
        // cost 1, reached in one step.
        var paths = new Dictionary<HexCoord, IReadOnlyList<HexCoord>>();
        var cheapest = new Dictionary<HexCoord, int>();
        if (!mine.IsCargo && BuildingAt(mine.Position) is { Type: BuildingType.Factory, FactoryDomain: Domain.Water })
        {
            foreach (var next in Map.NeighborsOf(mine.Position))
            {
                // Checks every map unit on the neighbour, so any ship with room for the mine
                // qualifies.
                if (BuildingAt(next) is not null
                    || !_units.Any(c => c.Position == next && CanLoad(c, mine))) continue;
                paths[next] = new HexCoord[] { mine.Position, next };
                cheapest[next] = 1;
            }
        }
        return new Reachability(mine.Position, paths, cheapest);
    }

    /// <summary>
    /// Every mine in this engine. In a planning copy these are only the ones copied in from the
    /// real game.
    /// </summary>
    public IReadOnlyList<MineState> Mines => _mines;

    /// <summary>Destroyed bridges: only aircraft cross them.</summary>
    public IReadOnlyCollection<HexCoord> DestroyedBridges => _destroyedBridges;

    /// <summary>
    /// Map units first, then one level of cargo, which is all CanLoad allows.
    /// </summary>
    public IEnumerable<UnitState> AllUnits() => _units.Concat(_units.SelectMany(u => u.Cargo));

    /// <summary>
    /// Air units ignore this, see CostToEnterHex.
    /// </summary>
    public bool IsBridgeDestroyed(HexCoord hex) => _destroyedBridges.Contains(hex);

    /// <summary>
    /// The Contains guard keeps off-map hexes from reaching the map indexer.
    /// </summary>
    private bool IsBridge(HexCoord hex) => Map.Contains(hex) && Map[hex].Terrain == TerrainType.Bridge;

    /// <summary>
    /// Bridge work and mine work need an engineer (CanRepairOthers) that can act and stands outside
    /// a building.
    /// </summary>
    private bool CanWork(UnitState engineer) =>
        CanAct(engineer) && engineer.Type.CanRepairOthers && BuildingAt(engineer.Position) is null;

    /// <summary>The bridges the engineer can work on: on or next to its hex, with no unit on them.</summary>
    public IEnumerable<(HexCoord Hex, bool Destroyed)> BridgeTargets(UnitState engineer)
    {
        // Nothing is offered to a unit that cannot work now.
        if (!CanWork(engineer)) yield break;
        // Scans every map hex for bridges within one hex of the engineer that carry no unit, and
        // reports each with its current state.
        foreach (var hex in Map.AllHexes().Where(h => h.DistanceTo(engineer.Position) <= 1
                                                && IsBridge(h) && !UnitsAt(h).Any()))
            yield return (hex, IsBridgeDestroyed(hex));
    }

    /// <summary>Destroys or rebuilds a bridge with an engineer; this uses the engineer's action.</summary>
    public ActionResult ChangeBridge(int engineerId, HexCoord hex, bool destroy)
    {
        // The hex must be offered with the opposite state, so destroying a destroyed bridge or
        // repairing an intact one fails.
        var engineer = FindUnit(engineerId);
        if (engineer is null || !BridgeTargets(engineer).Any(t => t.Hex == hex && t.Destroyed != destroy))
            return ActionResult.Fail("error.cannot_work");
        // The set holds only destroyed bridges, so a repair simply removes the hex.
        if (destroy) _destroyedBridges.Add(hex); else _destroyedBridges.Remove(hex);
        // The work spends the engineer's action.
        engineer.HasActed = true;
        return new ActionResult(true, null, new[] { new BridgeChangedEvent(hex, destroy, engineer.Id) });
    }

    /// <summary>
    /// Shorthand for ChangeBridge in the destroying direction.
    /// </summary>
    public ActionResult DemolishBridge(int engineerId, HexCoord hex) => ChangeBridge(engineerId, hex, destroy: true);

    /// <summary>
    /// Shorthand for ChangeBridge in the rebuilding direction.
    /// </summary>
    public ActionResult RepairBridge(int engineerId, HexCoord hex) => ChangeBridge(engineerId, hex, destroy: false);

    /// <summary>
    /// CanHoldMine and CanHoldWaterMine refuse hexes that already hold a mine, so there is at most
    /// one mine per hex.
    /// </summary>
    public MineState? MineAt(HexCoord hex) => _mines.FirstOrDefault(m => m.Position == hex);

    /// <summary>
    /// A player always sees their own side's mines, and others only once a scan has revealed them
    /// to the player's nation.
    /// </summary>
    public bool IsMineVisible(MineState mine, int viewer) =>
        AreAllied(mine.Owner, viewer) || mine.RevealedTo.Contains(_players[viewer].Nation);

    /// <summary>
    /// Filters this engine's mines by what the viewer can see.
    /// </summary>
    public IEnumerable<MineState> VisibleMines(int viewer) => _mines.Where(m => IsMineVisible(m, viewer));

    /// <summary>Removes the mines the viewer does not know about.</summary>
    internal void RemoveUnknownMines(int viewer) => _mines.RemoveAll(m => !IsMineVisible(m, viewer));

    /// <summary>
    /// Adds to this copy the first mine on the unit's route that exists in the real game but is unknown to the unit's owner.
    /// Returns the id of that mine, or null if there is none.
    /// </summary>
    internal int? TakeMineOnWay(GameEngine real, UnitState unit, HexCoord destination)
    {
        // Only land and water units trigger mines, and a unit that cannot move has no route.
        if (unit.Type.Domain is not (Domain.Land or Domain.Water) || !CanMove(unit)) return null;
        // The route is planned on this copy, so it ignores mines the owner does not know about.
        var reach = GetReachable(unit);
        var path = reach.Paths.GetValueOrDefault(destination) ?? reach.Strikes.GetValueOrDefault(destination)?.Path;
        if (path is null) return null;
        var water = unit.Type.Domain == Domain.Water;
        foreach (var hex in path.Skip(1))
        {
            // A known mine of the same kind on the route already stops the move there, so nothing
            // is added.
            if (MineAt(hex) is { } visible && visible.Water == water) return null;
            // The first mine on the route that exists in the real game, matches the unit's kind,
            // is hidden from the owner and was not copied before. Add returns false for an id
            // already recorded.
            if (real.MineAt(hex) is { Water: var mineWater } truth && mineWater == water
                && !real.IsMineVisible(truth, unit.Owner) && _minesTaken.Add(truth.Id))
            {
                // A separate copy with its own reveal set, so later changes in the copy do not
                // reach the real game.
                _mines.Add(new MineState { Id = truth.Id, Position = truth.Position, Owner = truth.Owner,
                    Water = truth.Water, RevealedTo = new(truth.RevealedTo) });
                return truth.Id;
            }
        }
        return null;
    }

    /// <summary>Adds the given mines of the real game to this copy, revealed to the viewer.</summary>
    internal void ShowMines(GameEngine real, IReadOnlySet<int> ids, int viewer)
    {
        // Copies each listed real mine that this copy lacks, revealing it to the viewer's nation
        // in the copy only, and records it as taken.
        foreach (var m in real._mines.Where(m => ids.Contains(m.Id) && _mines.All(own => own.Id != m.Id)))
        {
            _mines.Add(new MineState { Id = m.Id, Position = m.Position, Owner = m.Owner, Water = m.Water,
                RevealedTo = new(m.RevealedTo) { _players[viewer].Nation } });
            _minesTaken.Add(m.Id);
        }
    }

    /// <summary>
    /// Copies the enemy mines within three hexes of the engineer from the real game into this copy.
    /// </summary>
    internal void TakeMinesNear(GameEngine real, UnitState engineer)
    {
        // Uses the same three-hex radius as ScanMines and copies only other sides' mines that this
        // copy lacks.
        foreach (var m in real._mines.Where(m => !AreAllied(m.Owner, engineer.Owner) &&
                m.Position.DistanceTo(engineer.Position) <= Rules.MineScanRadius && _mines.All(own => own.Id != m.Id)).ToList())
            _mines.Add(new MineState { Id = m.Id, Position = m.Position, Owner = m.Owner, Water = m.Water,
                RevealedTo = new(m.RevealedTo) });
    }

    /// <summary>
    /// A land mine needs an on-map hex that is not water and not a bridge, with no building, no
    /// mine and no unit.
    /// </summary>
    private bool CanHoldMine(HexCoord hex) =>
        Map.Contains(hex) && !Rules.IsWater(Map[hex].Terrain) && Map[hex].Terrain != TerrainType.Bridge
        && BuildingAt(hex) is null && MineAt(hex) is null && !UnitsAt(hex).Any();

    /// <summary>Places a land mine for the owner if the hex can hold one; returns null otherwise.</summary>
    public MineState? PlaceMine(HexCoord hex, int owner)
    {
        // Returns null when the hex is unsuitable, without an error or event.
        if (!CanHoldMine(hex)) return null;
        // Mine ids keep counting up and are never reused, even after mines are removed.
        var mine = new MineState { Id = _nextMineId++, Position = hex, Owner = owner };
        _mines.Add(mine);
        return mine;
    }

    /// <summary>
    /// The water counterpart of CanHoldMine: on-map water that is not a bridge, with no building,
    /// mine or unit.
    /// </summary>
    private bool CanHoldWaterMine(HexCoord hex) =>
        Map.Contains(hex) && Rules.IsWater(Map[hex].Terrain) && Map[hex].Terrain != TerrainType.Bridge
        && BuildingAt(hex) is null && MineAt(hex) is null && !UnitsAt(hex).Any();

    /// <summary>The naval mines a ship carries as cargo.</summary>
    public IEnumerable<UnitState> NavalMinesOf(UnitState ship) =>
        ship.Cargo.Where(c => c.Type.IsNavalMine);

    /// <summary>The visible land mines the engineer can clear on adjacent hexes.</summary>
    public IEnumerable<MineState> DefusableMines(UnitState engineer)
    {
        // Only an engineer that can work now may clear mines.
        if (!CanWork(engineer)) return [];
        // Land mines on adjacent hexes that the engineer's side can see, including the side's own
        // mines.
        return _mines.Where(m => !m.Water && m.Position.DistanceTo(engineer.Position) == 1
                                 && IsMineVisible(m, engineer.Owner));
    }

    /// <summary>
    /// The hexes where the unit can lay a mine: for an engineer with mines, the adjacent hexes that can hold a land mine;
    /// for a ship carrying naval mines, the adjacent water hexes.
    /// </summary>
    public IEnumerable<HexCoord> MineLayingHexes(UnitState unit)
    {
        // An engineer with mines in stock lays land mines on adjacent hexes that can hold one.
        if (CanWork(unit) && unit.Mines > 0)
            return Map.NeighborsOf(unit.Position).Where(CanHoldMine);
        // A ship that carries land units and has a naval mine aboard lays it on adjacent free
        // water, and only from outside a building. If a unit qualifies both ways, the engineer
        // branch wins.
        if (unit.Type.CarriesLandUnits && CanAct(unit) && BuildingAt(unit.Position) is null
            && NavalMinesOf(unit).Any())
            return Map.NeighborsOf(unit.Position).Where(CanHoldWaterMine);
        return [];
    }

    /// <summary>
    /// Scanning needs an engineer that can work now and whose type can hold mines.
    /// </summary>
    public bool CanScanMines(UnitState engineer) =>
        CanWork(engineer) && engineer.Type.MineCapacity > 0;

    /// <summary>Clears a mine next to the engineer; the engineer adds it to its stock.</summary>
    public ActionResult DefuseMine(int engineerId, HexCoord hex)
    {
        // The mine must be among those DefusableMines offers at that hex, so every condition of
        // that list applies.
        var engineer = FindUnit(engineerId);
        var mine = engineer is null ? null : DefusableMines(engineer).FirstOrDefault(m => m.Position == hex);
        if (mine is null) return ActionResult.Fail("error.cannot_work");
        _mines.Remove(mine);
        // The mine is removed even when the stock is full; the stock just does not grow.
        if (engineer!.Mines < engineer.Type.MineCapacity) engineer.Mines++;
        engineer.HasActed = true;
        return new ActionResult(true, null, new[] { new MineRemovedEvent(hex, engineer.Id) });
    }

    /// <summary>Lays a mine on the hex.</summary>
    public ActionResult LayMine(int unitId, HexCoord hex)
    {
        // The hex must be among those MineLayingHexes offers for this unit.
        var unit = FindUnit(unitId);
        if (unit is null || !MineLayingHexes(unit).Contains(hex)) return ActionResult.Fail("error.cannot_work");
        // A ship gives up one naval mine from its cargo; that unit leaves the game without a loss
        // or kill being counted. An engineer uses one mine from its stock.
        if (unit.Type.CarriesLandUnits)
            unit.Cargo.Remove(NavalMinesOf(unit).First());    // the naval mine goes into the water
        else unit.Mines--;
        // The mine is a water mine exactly when a ship laid it, and it belongs to the layer's
        // owner.
        _mines.Add(new MineState { Id = _nextMineId++, Position = hex, Owner = unit.Owner, Water = unit.Type.CarriesLandUnits });
        unit.HasActed = true;
        return new ActionResult(true, null, new[] { new MineLaidEvent(hex, unit.Id) });
    }

    /// <summary>Reveals the enemy mines within three hexes of the engineer to the engineer's nation.</summary>
    public ActionResult ScanMines(int engineerId)
    {
        // Reveals to the engineer's whole nation the enemy mines within three hexes, and spends
        // its action.
        var engineer = FindUnit(engineerId);
        if (engineer is null || !CanScanMines(engineer)) return ActionResult.Fail("error.cannot_work");
        var nation = _players[engineer.Owner].Nation;
        // Mines already revealed are included again; adding to the reveal set has no effect for
        // them.
        var found = _mines.Where(m => !AreAllied(m.Owner, engineer.Owner)
                                      && m.Position.DistanceTo(engineer.Position) <= Rules.MineScanRadius).ToList();
        foreach (var mine in found) mine.RevealedTo.Add(nation);
        engineer.HasActed = true;
        return new ActionResult(true, null, new[]
        {
            new MinesRevealedEvent(found.Select(m => m.Position).ToList(), engineer.Position, Rules.MineScanRadius),
        });
    }

    /// <summary>The mine explodes under the unit, dealing its pierce and blast damage.</summary>
    private void Detonate(MineState mine, UnitState unit, List<GameEvent> events)
    {
        // The mine is removed before damage is dealt, so it cannot trigger twice.
        _mines.Remove(mine);
        // The mine's damage comes from the shared land or water mine type, so it depends only on
        // its kind, not on who laid it.
        var type = mine.Water ? Rules.WaterMine : Rules.LandMine;
        // Armour, terrain and building protection apply as in any attack.
        var damage = CalculateDamage(type.PierceDamage, type.BlastDamage, unit);
        unit.Health = Math.Max(0, unit.Health - damage.Total);
        events.Add(new MineExplodedEvent(mine.Position, unit.Id, damage.Total, unit.Health));
        // The mine's owner is credited with any kill, and a surviving carrier passes the same
        // damage to its cargo.
        if (unit.Health == 0) RemoveDestroyed(unit, mine.Owner, events);
        else SpreadDamage(unit, damage.Total, mine.Owner, events);
    }

    // --- Transports -------------------------------------------------

    /// <summary>Can the carrier take the unit aboard: type, free places and weight capacity permitting?</summary>
    public bool CanLoad(UnitState carrier, UnitState cargo) =>
        carrier.Id != cargo.Id
        && carrier.Type.TransportCount > 0 && !carrier.IsCargo
        && carrier.Type.CanCarry(cargo.Type)
        && cargo.Cargo.Count == 0                          // no carriers inside carriers
        && AreAllied(carrier.Owner, cargo.Owner)
        && carrier.Cargo.Count < Math.Min(Slots, carrier.Type.TransportCount)
        && carrier.Cargo.Sum(c => c.Type.Weight) + cargo.Type.Weight <= carrier.Type.TransportWeight;

    /// <summary>A carrier on the arrival hex that can take the unit aboard; there is none in buildings.</summary>
    private UnitState? LoadingCarrier(UnitState unit, HexCoord hex) =>
        BuildingAt(hex) is not null ? null :
        _units.FirstOrDefault(c => c.Position == hex && CanLoad(c, unit));

    /// <summary>How many slots the units on the hex take, their cargo included.</summary>
    public int OccupiedSlots(HexCoord hex) => UnitsAt(hex).Sum(u => 1 + u.Cargo.Count);

    /// <summary>The cargo of a hit carrier takes the same damage.</summary>
    private void SpreadDamage(UnitState carrier, int damage, int killer, List<GameEvent> events)
    {
        // Iterates over a copy, because destroyed passengers are removed from the cargo list
        // during the loop.
        foreach (var cargo in carrier.Cargo.ToList())
        {
            // Each passenger takes the full damage the carrier took, after the carrier's armour.
            // For example, a carrier hit for 4 takes 4 off every passenger, without the
            // passengers' own armour.
            cargo.Health = Math.Max(0, cargo.Health - damage);
            if (cargo.Health == 0)
            {
                carrier.Cargo.Remove(cargo);
                _players[cargo.Owner].Losses++;
                _players[killer].Kills++;
                events.Add(new UnitDestroyedEvent(cargo.Id, carrier.Position));
            }
        }
    }

    /// <summary>
    /// Returns a carried unit to the map list. Its position is left unchanged; WalkAlong sets it
    /// next.
    /// </summary>
    private void Unload(UnitState cargo)
    {
        var carrier = cargo.Carrier;
        // A unit on the map has no carrier, so nothing changes for it.
        if (carrier is null) return;
        carrier.Cargo.Remove(cargo);
        cargo.Carrier = null;
        _units.Add(cargo);
    }

    // --- Suicide drones ------------------------------------------------------

    /// <summary>Valid suicide drone targets: an enemy unit that is not aboard a carrier, not in a building, and not an aircraft.</summary>
    public bool CanStrikeTarget(UnitState drone, UnitState target) =>
        drone.Type.SelfDestructs && drone.Type.CanAttack
        && !AreAllied(drone.Owner, target.Owner) && !target.IsCargo
        && BuildingAt(target.Position) is null && target.Type.Domain != Domain.Air
        && (drone.Type.Targets & HitDomainOf(target)) != 0;

    /// <summary>
    /// Checks a suicide drone's path when the order is carried out: every step must be passable within the drone's movement
    /// and free of enemies and foreign buildings, and the last hex must hold the target.
    /// </summary>
    internal bool CanStrike(UnitState drone, IReadOnlyList<HexCoord> path, int targetId)
    {
        // Checks a drone order made earlier. The target must still exist, stand on the last hex
        // and be a valid drone target.
        var target = FindUnit(targetId);
        if (target is null || path.Count < 2 || target.Position != path[^1] || !CanStrikeTarget(drone, target)) return false;
        var budget = MovePointsLeft(drone);
        // Uses the same start rule as GetReachable, including a building left earlier in this
        // phase.
        var startInBuilding = BuildingAt(drone.Position) is not null || drone.LeftBuilding;
        var threatHexes = _units.Where(o => !AreAllied(o.Owner, drone.Owner))
                                .SelectMany(o => o.Position.Neighbors()).ToHashSet();
        var stage = drone.ContactStage;
        var cost = 0;
        // The same step rules as GetReachable: budget, buildings, contact stages. Each failure
        // rejects the whole path, with no fallback to a shorter one.
        for (var i = 1; i < path.Count; i++)
        {
            // Locked in combat, or having entered a building on the previous step, the drone
            // cannot go on.
            if (stage == Embattled || i > 1 && BuildingAt(path[i - 1]) is not null) return false;
            var next = path[i];
            if (startInBuilding && BuildingAt(next) is not null) return false;
            var step = CostToEnterHex(drone.Type, next);
            if (step == Rules.Impassable || cost + step > budget) return false;
            cost += step;
            // The last hex holds the target, so the enemy and building checks below are skipped
            // for it.
            if (i == path.Count - 1) return true;       // the target's hex
            // Intermediate hexes must be free of enemies and of foreign or neutral buildings.
            if (IsForeignBuilding(next, drone.Owner) || _units.Any(o => o.Position == next && !AreAllied(o.Owner, drone.Owner)))
                return false;                            // blocked by an enemy or a foreign building
            // Only a water drone is stopped by a water mine, and only on intermediate hexes.
            if (drone.Type.Domain == Domain.Water && MineAt(next) is { Water: true }) return false;
            // The stage is updated only after the hex passes all the checks above.
            stage = stage == Engaging ? Embattled : threatHexes.Contains(next) ? Engaging : Unpressed;
        }
        return false;
    }

    /// <summary>A suicide drone hits its target with full damage and is destroyed itself.</summary>
    private void Explode(UnitState drone, int targetId, HexCoord from, List<GameEvent> events)
    {
        // The target is looked up again and may be gone. In that case the drone is left as it is
        // and no damage is dealt.
        var target = FindUnit(targetId);
        if (target is null) return;
        // The drone's full type damage, reduced by the target's armour and protection. There is
        // never a counterattack.
        var damage = CalculateDamage(drone.Type, target).Total;
        target.Health = Math.Max(0, target.Health - damage);
        events.Add(new AttackEvent(drone.Id, target.Id, from, target.Position,
            drone.Type.Class, damage, target.Health, false));
        // The drone's owner is credited with a kill of the target, and a surviving carrier passes
        // the damage to its cargo.
        if (target.Health == 0) RemoveDestroyed(target, drone.Owner, events);
        else SpreadDamage(target, damage, drone.Owner, events);
        // The drone is always lost. Its owner gets a loss, but nobody gets a kill for it.
        drone.Health = 0;
        _units.Remove(drone);
        _players[drone.Owner].Losses++;
        events.Add(new UnitDestroyedEvent(drone.Id, target.Position));
    }

    // --- Turns -------------------------------------------------------------

    private void FinishCommand(List<GameEvent> events)
    {
        // After a command, eliminations are checked; if the current player is out, the turn passes on.
        CheckEliminations(events);
        // Only in normal turn play (no actor) does the turn pass when the current player has just
        // been eliminated.
        if (_actor is null && Winner is null && CurrentPlayer.Eliminated) AdvanceTurn(events);
    }

    /// <summary>
    /// Passes the turn to the next player who is not eliminated. After the last player, the movement phase gives way
    /// to the action phase, and the action phase ends the round: income is credited and a new round begins.
    /// </summary>
    private void AdvanceTurn(List<GameEvent> events)
    {
        // Moves past eliminated players in the current order.
        _turnIndex++;
        while (_turnIndex < _order.Count && _players[_order[_turnIndex]].Eliminated) _turnIndex++;
        // Someone is left in this phase, so only the turn changes.
        if (_turnIndex < _order.Count)
        {
            events.Add(new TurnChangedEvent(CurrentPlayer.Index, Phase, Round));
            return;
        }

        // The order is used up. After movement comes the action phase, with HasActed reset but
        // HasMoved kept. For example, with order [0, 2, 3, 1, 4] and index 4, the index becomes 5,
        // which equals the count, and the phase switches.
        if (Phase == GamePhase.Movement)
        {
            Phase = GamePhase.Action;
            foreach (var unit in AllUnits()) unit.HasActed = false;
        }
        else
        {
            // The end of the action phase ends the round: each living player is paid the value of
            // their buildings.
            foreach (var player in _players.Where(p => !p.Eliminated))
            {
                var income = IncomeOf(player.Index);
                player.Budget += income;
                events.Add(new BudgetCreditedEvent(player.Index, income));
            }

            // If the game ends here, the round and phase are left unchanged and no turn-change
            // event is added.
            CheckEliminations(events);
            if (Winner is not null) return;

            // A new round starts in the movement phase with every unit, cargo included, free to
            // move and act again.
            Round++;
            Phase = GamePhase.Movement;
            foreach (var unit in AllUnits())
            {
                unit.HasMoved = false;
                unit.HasActed = false;
                unit.MovePointsLeft = null;
                unit.ContactStage = Unpressed;
                unit.LeftBuilding = false;
            }
        }
        // The order is rebuilt at every phase change, so players eliminated in the meantime drop
        // out.
        _order = TurnOrder();
        _turnIndex = 0;
        events.Add(new TurnChangedEvent(CurrentPlayer.Index, Phase, Round));
    }

    private void Eliminate(int playerIndex, List<GameEvent> events)
    {
        // Eliminating a player twice has no effect.
        var player = _players[playerIndex];
        if (player.Eliminated) return;
        player.Eliminated = true;
        // Removes the player's map units together with whatever they carry. The player's units
        // riding on other players' carriers are not in this list.
        _units.RemoveAll(u => u.Owner == playerIndex);
        // The player's buildings become neutral; they are not handed to whoever caused the
        // elimination.
        foreach (var building in _buildings.Where(b => b.Owner == playerIndex)) building.Owner = null;
        events.Add(new PlayerEliminatedEvent(playerIndex));
    }

    private void CheckEliminations(List<GameEvent> events)
    {
        // Iterates over a copy, because Eliminate changes the players and the unit list.
        foreach (var player in _players.Where(p => !p.Eliminated).ToList())
        {
            // A player with no units left, cargo included, is eliminated.
            bool Alive(UnitState u) => u.Owner == player.Index || u.Cargo.Any(c => c.Owner == player.Index);
            if (!_units.Any(Alive)) Eliminate(player.Index, events);
        }

        // The game ends when exactly one nation has living players. If none is left, no winner is
        // set.
        var remaining = _players.Where(p => !p.Eliminated).Select(p => p.Nation).Distinct().ToList();
        // The winner is set only once, so later checks add no second end event.
        if (remaining.Count == 1 && Winner is null)
        {
            Winner = remaining[0];
            events.Add(new GameEndedEvent(remaining[0]));
        }
    }

    /// <summary>
    /// Remembers the actor from before ActAs, and on Dispose puts it back.
    /// </summary>
    private sealed class ActorScope(GameEngine engine, int? previous) : IDisposable
    {
        /// <summary>
        /// Only the actor is restored; the planning flag from SetActor is not touched.
        /// </summary>
        public void Dispose() => engine._actor = previous;
    }
}
