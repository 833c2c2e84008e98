/*
 * Holds an editable hex map and the editing operations on it: size checks, brushes that yield tile
 * sets, placement and removal of buildings, units, mines and blown-up bridges, and resetting the
 * players of both nations. All edits mutate the shared tile array and the public lists directly,
 * so an edit can leave the draft inconsistent until Validate is run. Validate runs in two phases:
 * structural rules first, then, only if those pass, a trial GameEngine built from ToMap to catch
 * buildings no unit can leave and units that cannot move.
 */
namespace Terrain.Core;

/// <summary>
/// An editable map. The editor works on this: tiles may stand in any state,
/// nations may appear as often as the map designer likes, and a half-finished
/// construction measures nothing. <see cref="Validate"/> checks the map against
/// the engine and the rules, <see cref="ToMap"/> freezes it.
/// </summary>
public sealed class MapDraft
{
    public const int MinSize = 8;
    public const int MaxSize = 100;

    /// <summary>At most this many players in all, across both nations.</summary>
    public const int MaxCustomPlayers = 8;

    /// <summary>
    /// One default color per player slot, picked by player index; its eight entries match
    /// MaxCustomPlayers, so SetPlayers never indexes past the end.
    /// </summary>
    private static readonly string[] DefaultColors =
        { "#2f6fd6", "#d13c3c", "#3aa655", "#8e44ad", "#e0b020", "#2ab7c9", "#e07b2a", "#c0c0c0" };

    private MapDraft(string id, string name, int width, int height, Tile[] tiles)
    {
        (Id, Name, Width, Height, Tiles) = (id, name, width, height, tiles);
    }

    /// <summary>The id takes the form of a file name: lowercase letters, digits, underscores.</summary>
    public static bool IsValidId(string id)
        => id.Length is > 0 and <= 40 && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    /// <summary>A meadow with a headquarters for each of the two nations.</summary>
    public static MapDraft Create(string id, string name, int width, int height, TerrainType terrain = TerrainType.Meadow)
    {
        // The id is checked before the size, so a draft with both a bad id and a bad size reports
        // only the id.
        if (!IsValidId(id)) throw new ArgumentException("The id may only contain lowercase letters, digits and underscores (at most 40).");
        CheckSize(width, height);

        var tiles = new Tile[width * height];
        // Every tile starts as the chosen terrain at flat elevation; the headquarters placed below
        // then turn their own tiles into flat City.
        Array.Fill(tiles, new Tile(terrain, Elevation.Flat));
        // The object initializer fills Players before PlaceBuilding runs, which matters because
        // PlaceBuilding rejects an owner index that has no slot.
        var draft = new MapDraft(id, name, width, height, tiles)
        {
            Players =
            {
                new MapPlayerSlot(0, Nation.Ukraine, StartBudget: 800, DefaultColors[0], "Ukraine"),
                new MapPlayerSlot(1, Nation.Russia, StartBudget: 800, DefaultColors[1], "Russia"),
            },
        };
        // The headquarters sit at the middle column, two rows in from the top and bottom edge; for
        // a 20 × 16 map they land on 10,2 for player 0 and 10,13 for player 1.
        draft.PlaceBuilding(new MapBuilding(BuildingType.Headquarters, width / 2, 2, 0));
        draft.PlaceBuilding(new MapBuilding(BuildingType.Headquarters, width / 2, height - 3, 1));
        return draft;
    }

    /// <summary>An existing map as a draft to go on editing; the objectives are lifted out of their records.</summary>
    public static MapDraft FromMap(GameMap map, string? newId = null, string? newName = null)
    {
        // ToArray gives the draft its own tile array, so painting the draft does not change the
        // source map's tiles.
        var draft = new MapDraft(newId ?? map.Id, newName ?? map.Name, map.Width, map.Height, map.Tiles.ToArray());
        draft.Players.AddRange(map.Players);
        draft.Buildings.AddRange(map.Buildings);
        draft.Units.AddRange(map.Units);
        draft.Mines.AddRange(map.Mines);
        // Each objective is copied with a fresh Steps list, so adding or removing steps in the
        // draft leaves the source map's lists untouched; ToMap makes the same copy in the other
        // direction.
        draft.Objectives.AddRange(map.Objectives.Select(o => o with { Steps = o.Steps.ToList() }));
        draft.DestroyedBridges.AddRange(map.DestroyedBridges);
        return draft;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public int Width { get; }
    public int Height { get; }
    public Tile[] Tiles { get; }
    public List<MapPlayerSlot> Players { get; } = new();
    public List<MapBuilding> Buildings { get; } = new();
    public List<MapUnit> Units { get; } = new();
    public List<MapMine> Mines { get; } = new();
    public List<MapObjective> Objectives { get; } = new();
    public List<MapMine> DestroyedBridges { get; } = new();

    /// <summary>The map as built: list copies, so the draft may go on being edited.</summary>
    public GameMap ToMap()
        => new(Id, Name, Width, Height, (Tile[])Tiles.Clone(),
               Players.ToList(), Buildings.ToList(), Units.ToList(), Mines.ToList(),
               Objectives.Select(o => o with { Steps = o.Steps.ToList() }).ToList(), DestroyedBridges.ToList());

    /// <summary>
    /// Both dimensions must lie in 8..100 inclusive; for example 8 × 100 passes, 7 × 50 throws.
    /// </summary>
    private static void CheckSize(int width, int height)
    {
        if (width is < MinSize or > MaxSize || height is < MinSize or > MaxSize)
            throw new ArgumentException($"The size must be between {MinSize} and {MaxSize} tiles in both directions.");
    }

    public bool InBounds(int col, int row) => col >= 0 && col < Width && row >= 0 && row < Height;

    /// <summary>
    /// Throws instead of clamping, so placement methods never store an object off the map.
    /// </summary>
    private void CheckBounds(int col, int row)
    {
        if (!InBounds(col, row)) throw new ArgumentException($"The tile {col},{row} is outside the map ({Width} × {Height}).");
    }

    /// <summary>The tile at a coordinate — never <c>null</c>: a draft is built from the full plane.</summary>
    public Tile At(int col, int row) => Tiles[row * Width + col];

    // ---- Brushes -----------------------------------------------------------

    /// <summary>
    /// Paints terrain and/or elevation on tiles. Water and bridges stand at level
    /// ground.
    /// </summary>
    public int Paint(IEnumerable<(int Col, int Row)> tiles, TerrainType? terrain, Elevation? elevation)
    {
        // Counts every in-bounds tile written, even one whose terrain and elevation did not
        // change; out-of-bounds tiles are skipped silently, which lets Rect and Line hand over
        // tiles past the edge.
        var changed = 0;
        foreach (var (col, row) in tiles)
        {
            if (!InBounds(col, row)) continue;
            var current = At(col, row);
            // A null terrain or elevation keeps the tile's current value, so one brush can paint
            // only height or only terrain.
            var newTerrain = terrain ?? current.Terrain;
            var newElevation = elevation ?? current.Elevation;
            // The flattening is applied after the choice of elevation, so asking for a hill on
            // water still yields flat water.
            if (Rules.IsWater(newTerrain) || newTerrain == TerrainType.Bridge) newElevation = Elevation.Flat;
            Tiles[row * Width + col] = new Tile(newTerrain, newElevation);
            changed++;
        }
        return changed;
    }

    /// <summary>The tiles of a rectangle, corners included, normalized.</summary>
    public IEnumerable<(int Col, int Row)> Rect(int col0, int row0, int col1, int row1)
    {
        // Min and max let the corners be given in any order, and both ends are inclusive; 2,5 to
        // 0,3 yields the nine tiles of columns 0..2 and rows 3..5. Tiles are not clipped to the
        // map.
        for (var row = Math.Min(row0, row1); row <= Math.Max(row0, row1); row++)
            for (var col = Math.Min(col0, col1); col <= Math.Max(col0, col1); col++)
                yield return (col, row);
    }

    /// <summary>The tiles of a hex disc, as a brush reaches.</summary>
    public IEnumerable<(int Col, int Row)> Disc(int col, int row, int radius)
    {
        // The scan covers the rows within radius, clamped to the map, and a column range widened
        // by one on each side so the stagger of offset rows is covered; HexCoord distance then
        // picks the exact disc. Radius 0 yields only the center tile.
        var center = HexCoord.FromOffset(col, row);
        for (var r = Math.Max(0, row - radius); r <= Math.Min(Height - 1, row + radius); r++)
            for (var c = Math.Max(0, col - radius - 1); c <= Math.Min(Width - 1, col + radius + 1); c++)
                if (HexCoord.FromOffset(c, r).DistanceTo(center) <= radius) yield return (c, r);
    }

    /// <summary>The tiles between two points — where a drag leaves a river (<paramref name="radius"/> makes it a broad road).</summary>
    public IEnumerable<(int Col, int Row)> Line(int col0, int row0, int col1, int row1, int radius = 0)
        => MapBuilder.LineTiles(col0, row0, col1, row1)
           .SelectMany(p => radius > 0 ? Disc(p.Col, p.Row, radius) : new[] { p })
           .Distinct();

    // ---- Buildings, units, mines ------------------------------------------

    public void PlaceBuilding(MapBuilding building)
    {
        // Bounds, headquarters ownership and the owner's existence are all checked before anything
        // is removed, so a rejected building leaves the draft unchanged.
        CheckBounds(building.Col, building.Row);
        if (building.Type == BuildingType.Headquarters && building.Owner is null)
            throw new ArgumentException("A headquarters belongs to a player.");
        if (building.Owner is { } owner && Players.All(p => p.Index != owner))
            throw new ArgumentException($"There is no player {owner}.");

        // Placing replaces whatever building already stands on the tile, keeping at most one
        // building per tile.
        Buildings.RemoveAll(b => b.Col == building.Col && b.Row == building.Row);
        // A new headquarters also removes the owner's earlier one, wherever it stood, so each
        // player keeps exactly one.
        if (building.Type == BuildingType.Headquarters)
            Buildings.RemoveAll(b => b.Type == BuildingType.Headquarters && b.Owner == building.Owner);
        // The tile becomes flat City whatever it was before, and it stays City after
        // RemoveBuilding.
        Tiles[building.Row * Width + building.Col] = new Tile(TerrainType.City, Elevation.Flat);
        Buildings.Add(building);
    }

    public bool RemoveBuilding(int col, int row)
        => Buildings.RemoveAll(b => b.Col == col && b.Row == row) > 0;

    public void PlaceUnit(MapUnit unit, IReadOnlyDictionary<string, UnitType> catalog)
    {
        CheckBounds(unit.Col, unit.Row);
        // The catalog is keyed by unit type id; the unit keeps its TypeId and the looked-up type
        // is used only for the terrain checks below.
        if (!catalog.TryGetValue(unit.TypeId, out var type)) throw new ArgumentException("Unknown unit type " + unit.TypeId + ".");
        if (Players.All(p => p.Index != unit.Owner)) throw new ArgumentException($"There is no player {unit.Owner}.");

        var building = Buildings.FirstOrDefault(b => b.Col == unit.Col && b.Row == unit.Row);
        var tile = At(unit.Col, unit.Row);
        // Terrain, domain and single-occupancy checks apply only on open ground; inside a building
        // any unit type may stand, up to six.
        if (building is null)
        {
            // An entry cost of int.MaxValue marks terrain the unit cannot enter; air units are
            // exempt from this check.
            if (type.Domain != Domain.Air && type.CostToEnter(tile.Terrain, tile.Elevation) == Rules.Impassable)
                throw new ArgumentException($"A {type.Id} cannot stand on {tile.Terrain} ({tile.Elevation}).");
            // The two equality operators compare left to right: a water unit must stand on water
            // and a non-water unit off it, with air units exempt, so a water unit on meadow or a
            // land unit on water throws.
            if (type.Domain == Domain.Water != Rules.IsWater(tile.Terrain) && type.Domain != Domain.Air)
                throw new ArgumentException($"A {type.Id} ({type.Domain}) does not belong on {tile.Terrain}.");
            if (Units.Any(u => u.Col == unit.Col && u.Row == unit.Row))
                throw new ArgumentException($"The tile {unit.Col},{unit.Row} already holds a unit.");
        }
        else if (Units.Count(u => u.Col == unit.Col && u.Row == unit.Row) >= Rules.BuildingSlots)
            throw new ArgumentException("The building is full.");
        Units.Add(unit);
    }

    public int RemoveUnits(int col, int row) => Units.RemoveAll(u => u.Col == col && u.Row == row);

    public void PlaceMine(MapMine mine)
    {
        // The tile is read after the bounds check, because At does not check the range itself.
        CheckBounds(mine.Col, mine.Row);
        var tile = At(mine.Col, mine.Row);
        if (Rules.IsWater(tile.Terrain) || tile.Terrain == TerrainType.Bridge
            || Buildings.Any(b => b.Col == mine.Col && b.Row == mine.Row))
            throw new ArgumentException("A mine lies on free land, not on water, a bridge or a building.");
        // A second mine on the same tile is ignored without an error.
        if (Mines.Any(m => m.Col == mine.Col && m.Row == mine.Row)) return;
        Mines.Add(mine);
    }

    public bool RemoveMine(int col, int row) => Mines.RemoveAll(m => m.Col == col && m.Row == row) > 0;

    public void SetBridgeDestroyed(int col, int row, bool destroyed)
    {
        CheckBounds(col, row);
        if (At(col, row).Terrain != TerrainType.Bridge)
            throw new ArgumentException("There is no bridge on that tile.");
        // Clearing any earlier entry first keeps a bridge from being listed twice and lets false
        // restore it.
        DestroyedBridges.RemoveAll(b => b.Col == col && b.Row == row);
        if (destroyed) DestroyedBridges.Add(new MapMine(col, row, 0));
    }

    // ---- Nations -----------------------------------------------------------

    /// <summary>
    /// Sets the nations and their headquarters: at least one on each side, at
    /// most <see cref="MaxCustomPlayers"/> in all. Units and mines are cleared.
    /// </summary>
    public void SetPlayers(int ukrainian, int russian, int budget = 800)
    {
        // The upper limit keeps every player index within DefaultColors.
        if (ukrainian < 1 || russian < 1 || ukrainian + russian > MaxCustomPlayers)
            throw new ArgumentException($"Each nation needs at least one player, at most {MaxCustomPlayers} players in all.");

        Players.Clear();
        // Only headquarters go; other owned buildings stay even if their owner index no longer
        // exists, and units and mines are cleared entirely.
        Buildings.RemoveAll(b => b.Type == BuildingType.Headquarters);
        Units.Clear();
        Mines.Clear();

        // In each Add the first argument reads index before DefaultColors[index++] raises it, so
        // slot and color share one index; Ukrainians get 0..ukrainian-1 and Russians follow.
        var index = 0;
        for (var i = 0; i < ukrainian; i++)
            Players.Add(new MapPlayerSlot(index, Nation.Ukraine, budget, DefaultColors[index++], i == 0 ? "Ukraine" : $"Ukraine {i + 1}"));
        for (var i = 0; i < russian; i++)
            Players.Add(new MapPlayerSlot(index, Nation.Russia, budget, DefaultColors[index++], i == 0 ? "Russia" : $"Russia {i + 1}"));

        // All slots are added before any headquarters is placed, since PlaceBuilding checks the
        // owner. The headquarters spread evenly across the width: with two Ukrainians on a 20-wide
        // map they stand at columns 6 and 13 on row 2, and three Russians at 5, 10 and 15 on row
        // Height-3.
        for (var i = 0; i < ukrainian; i++)
            PlaceBuilding(new MapBuilding(BuildingType.Headquarters, Width * (i + 1) / (ukrainian + 1), 2, i));
        for (var i = 0; i < russian; i++)
            PlaceBuilding(new MapBuilding(BuildingType.Headquarters, Width * (i + 1) / (russian + 1), Height - 3, ukrainian + i));
    }

    // ---- Validation --------------------------------------------------------

    /// <summary>
    /// Everything a player must fix before the map is accepted: structural
    /// invariants, then the engine's own construction checks — no building where
    /// no one can step to it, nothing left standing somewhere it cannot move from.
    /// </summary>
    public List<string> Validate(IReadOnlyList<UnitType> catalog)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(Name)) problems.Add("The map has no name.");
        if (!IsValidId(Id)) problems.Add("The id '" + Id + "' is not valid (lowercase letters, digits and underscores).");

        if (Players.Count < 2 || !Players.Any(p => p.Nation == Nation.Ukraine) || !Players.Any(p => p.Nation == Nation.Russia))
            problems.Add("The map needs at least one Ukrainian and one Russian player.");
        // The sorted indices must equal 0..Count-1; indices 0 and 2 fail, as do duplicates such as
        // 0, 0.
        if (!Players.Select(p => p.Index).Order().SequenceEqual(Enumerable.Range(0, Players.Count)))
            problems.Add("The player indices must be 0, 1, 2, ... without gaps.");
        foreach (var player in Players)
            if (Buildings.Count(b => b.Type == BuildingType.Headquarters && b.Owner == player.Index) != 1)
                problems.Add($"Player {player.Index} ({player.DefaultName}) needs exactly one headquarters.");

        // Grouping by tile finds overlaps that PlaceBuilding prevents but direct list edits or a
        // loaded map can still contain.
        foreach (var overlap in Buildings.GroupBy(b => (b.Col, b.Row)).Where(g => g.Count() > 1))
            problems.Add($"Two buildings share the tile {overlap.Key.Col},{overlap.Key.Row}.");
        foreach (var building in Buildings)
        {
            if (!InBounds(building.Col, building.Row))
                problems.Add($"A {building.Type} lies outside the map at {building.Col},{building.Row}.");
            else if (Rules.IsWater(At(building.Col, building.Row).Terrain))
                problems.Add($"A {building.Type} at {building.Col},{building.Row} stands on water.");
            // Checked for every building, so an owned building outside the map may report two
            // problems.
            if (building.Owner is { } owner && Players.All(p => p.Index != owner))
                problems.Add($"The {building.Type} at {building.Col},{building.Row} belongs to the missing player {owner}.");
        }

        foreach (var unit in Units)
        {
            if (!InBounds(unit.Col, unit.Row)) problems.Add($"The unit {unit.TypeId} lies outside the map at {unit.Col},{unit.Row}.");
            if (catalog.All(t => t.Id != unit.TypeId)) problems.Add($"Unknown unit type {unit.TypeId} at {unit.Col},{unit.Row}.");
            if (Players.All(p => p.Index != unit.Owner)) problems.Add($"The unit {unit.TypeId} at {unit.Col},{unit.Row} belongs to the missing player {unit.Owner}.");
        }
        // The same occupancy rules as PlaceUnit: one unit on an open tile, at most six in a
        // building.
        foreach (var group in Units.GroupBy(u => (u.Col, u.Row)))
        {
            var building = Buildings.FirstOrDefault(b => b.Col == group.Key.Col && b.Row == group.Key.Row);
            if (building is null && group.Count() > 1)
                problems.Add($"{group.Count()} units share the open tile {group.Key.Col},{group.Key.Row}.");
            if (building is not null && group.Count() > Rules.BuildingSlots)
                problems.Add($"The building at {group.Key.Col},{group.Key.Row} holds {group.Count()} units (at most 6).");
        }

        // Mines outside the map are skipped here, because At cannot read their tiles.
        foreach (var m in Mines.Where(m => InBounds(m.Col, m.Row)))
        {
            var tile = At(m.Col, m.Row);
            if (Rules.IsWater(tile.Terrain) || tile.Terrain == TerrainType.Bridge || Buildings.Any(b => b.Col == m.Col && b.Row == m.Row))
                problems.Add($"The mine at {m.Col},{m.Row} lies on water, a bridge or a building.");
        }
        foreach (var bridge in DestroyedBridges)
            if (!InBounds(bridge.Col, bridge.Row) || At(bridge.Col, bridge.Row).Terrain != TerrainType.Bridge)
                problems.Add($"The blown-up bridge at {bridge.Col},{bridge.Row} is no bridge.");

        // Objectives — ids, step counts, and the steps' goals against the tiles.
        foreach (var duplicate in Objectives.GroupBy(o => o.Id).Where(g => g.Count() > 1))
            problems.Add($"The objective id {duplicate.Key} is used twice.");
        foreach (var objective in Objectives)
        {
            // Each objective must have between one and four steps; every step must lie on the map,
            // capture steps must name a building, bridge steps a bridge tile, and every reward
            // must be positive.
            if (objective.Steps.Count is < 1 or > 4)
                problems.Add($"The objective {objective.Id} needs 1 to 4 steps.");
            foreach (var step in objective.Steps)
            {
                // The continue skips the remaining checks for that step, because they read the
                // tile with At.
                if (!InBounds(step.Col, step.Row)) { problems.Add($"A step of {objective.Id} lies outside the map at {step.Col},{step.Row}."); continue; }
                if (step.Goal == ObjectiveGoal.Capture && Buildings.All(b => b.Col != step.Col || b.Row != step.Row))
                    problems.Add($"A capture step of {objective.Id} names {step.Col},{step.Row}, where no building stands.");
                if ((step.Goal is ObjectiveGoal.RepairBridge or ObjectiveGoal.DestroyBridge) && At(step.Col, step.Row).Terrain != TerrainType.Bridge)
                    problems.Add($"A bridge step of {objective.Id} names {step.Col},{step.Row}, which is no bridge.");
                if (step.Reward <= 0) problems.Add($"A step of {objective.Id} has no reward.");
            }
        }
        // The engine is only built on a map that passed every structural check above.
        if (problems.Count > 0) return problems;

        // The engine's checks come last.
        try
        {
            var map = ToMap();
            // Every player is configured as a human controller; the trial engine is used only to
            // query movement costs and reach.
            var engine = new GameEngine(map, Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList(), catalog);
            // Only the listed types that exist in the catalog are tested, so a catalog without
            // them skips the access check rather than failing.
            var kinds = new[] { "ua_infantry", "ua_kraz", "ua_leopard2a6" }.Select(id => catalog.FirstOrDefault(t => t.Id == id)).OfType<UnitType>().ToList();
            var ship = catalog.FirstOrDefault(t => t.Id == "ua_gyurza");
            foreach (var building in engine.Buildings)
            {
                // A building fails for a land type when every neighbor is water or closed to that
                // type; one enterable land neighbor is enough.
                var neighbors = map.NeighborsOf(building.Position).ToList();
                foreach (var type in kinds)
                    if (neighbors.All(n => Rules.IsWater(map[n].Terrain) || engine.CostToEnterHex(type, n) == Rules.Impassable))
                        problems.Add($"A {type.Id} cannot get into or out of the {building.Kind} at {building.Position.Col},{building.Position.Row}: every neighbor is closed to it (raise or flatten the terrain around the building).");
                // Only buildings the engine lets ships use are checked, and they need at least one
                // water neighbor the ship type can enter.
                if (ship is not null && engine.AcceptsShips(building) && neighbors.All(n => !Rules.IsWater(map[n].Terrain) || engine.CostToEnterHex(ship, n) == Rules.Impassable))
                    problems.Add($"The {building.Kind} at {building.Position.Col},{building.Position.Row} has no water next to it for ships.");
            }
            // Units inside buildings are exempt; a unit on open ground with no reachable path
            // counts as stuck.
            foreach (var unit in engine.Units.Where(u => engine.BuildingAt(u.Position) is null && engine.GetReachable(u).Paths.Count == 0))
                problems.Add($"The {unit.Type.Id} at {unit.Position.Col},{unit.Position.Row} cannot move at the start.");
        }
        catch (Exception ex)
        {
            // Any exception from building or querying the engine becomes a problem entry instead
            // of escaping Validate.
            problems.Add("The engine rejects the map: " + ex.Message);
        }
        return problems;
    }
}
