/*
 * Builds every built-in map once, when MapLibrary is first used, and exposes them through All.
 * Each Build method creates a MapBuilder, paints terrain in layers (base fill, patches, hills,
 * water, rivers, then bridges, towns and roads), places buildings, starting units and minefields,
 * optionally adds campaign objectives, and finishes with Build and a list of player slots. Call
 * order inside each method matters, because later terrain calls on a tile come after the earlier
 * ones that covered it. One further map is read from an assembly resource as JSON. The combined
 * list is sorted once and stored read-only.
 */
using System.Text.Json;

namespace Terrain.Core;

/// <summary>Built-in campaigns/maps.</summary>
public static class MapLibrary
{
    /// <summary>
    /// Colour strings handed to Slot for each seat. Blue and Red are the first seats of the two
    /// nations, Yellow and White the second seats on four-player maps, and Green and Purple are
    /// used only by Frontier for its third seats.
    /// </summary>
    private const string Blue = "#2f6fd6", Red = "#d13c3c", Yellow = "#e0b020", White = "#ececec", Green = "#3aa655", Purple = "#8e44ad";

    /// <summary>A hand-authored battlefield embedded in the assembly as a resource.</summary>
    private static GameMap LoadEmbedded(string id)
    {
        // Resource lookup is by the exact name "map." plus the id, so
        // LoadEmbedded("zmiinyi_strait") asks for "map.zmiinyi_strait".
        var assembly = typeof(MapLibrary).Assembly;
        // A missing resource throws instead of returning null. The only caller is the initializer
        // of All, so the failure surfaces as a TypeInitializationException on the first use of
        // MapLibrary.
        using var stream = assembly.GetManifestResourceStream("map." + id)
            ?? throw new InvalidOperationException($"Missing embedded map '{id}'.");
        // Both the reader and the stream are disposed when the method returns, after the whole
        // text has been read.
        using var reader = new StreamReader(stream);
        // The full resource is read into one string and parsed by MapSerializer.FromJson. Parse
        // errors are not caught here and propagate like the missing-resource case.
        return MapSerializer.FromJson(reader.ReadToEnd());
    }

    /// <summary>
    /// Display name is "Ukraine" for Nation.Ukraine and "Russia" for any other nation, with the
    /// ordinal appended only above 1. For example, Slot(3, Nation.Russia, White, 1000, 2) is named
    /// "Russia 2". The budget defaults to 800 when omitted.
    /// </summary>
    private static MapPlayerSlot Slot(int index, Nation n, string c, int budget = 800, int ordinal = 1)
        => new(index, n, budget, c, (n == Nation.Ukraine ? "Ukraine" : "Russia") + (ordinal > 1 ? $" {ordinal}" : ""));

    /// <summary>
    /// Small two-player map without objectives: slot 0 holds the north-west, slot 1 the south-east.
    /// </summary>
    private static GameMap BuildProvingGround()
    {
        var b = new MapBuilder("proving_ground", "Proving Ground", 20, 20, 11);
        // Meadow is laid first as the base, so every tile has terrain before the patches, hills
        // and water paint over parts of it.
        b.Fill(TerrainType.Meadow);
        b.Patch(TerrainType.Forest, 4, 3, 2);
        b.Patch(TerrainType.Scrub, 15, 3, 2);
        b.Patch(TerrainType.SandDesert, 15, 14, 3);
        b.Patch(TerrainType.Moor, 4, 15, 2);
        b.Hills(9, 3, 3, Elevation.Hill);
        // Same centre as the Hill call above, but issued after it, so the Mountain layer is the
        // one left on the tiles both calls touch.
        b.Hills(9, 3, 1, Elevation.Mountain);
        b.Hills(13, 8, 1, Elevation.Mountain);
        // Second stacked pair: Mountain around (13, 8), then HighMountain at its centre, in that
        // order for the same reason.
        b.Hills(13, 8, 0, Elevation.HighMountain);
        b.Hills(6, 9, 1, Elevation.Hollow);
        b.Patch(TerrainType.Sea, 19, 19, 2);
        // Painted after the Sea patch so the corner tile ends as DeepSea rather than Sea.
        b.Set(19, 19, TerrainType.DeepSea);
        // River along row 12 from column 0 to 12. Column 9 of it is replaced by the bridge on the
        // next line, so the Set order must stay river first, bridge second.
        for (int c = 0; c < 13; c++) b.Set(c, 12, TerrainType.River);
        b.Set(9, 12, TerrainType.Bridge);
        b.Town(2, 2, 1); b.Town(15, 17, 1);
        // All three roads start or end on the bridge at (9, 12), which makes that tile the single
        // crossing linking both towns.
        b.Road(2, 2, 9, 12, TerrainType.Road, false);
        b.Road(9, 12, 15, 17, TerrainType.Road, false);
        b.Road(9, 12, 2, 17, TerrainType.DirtRoad, false);
        // Buildings without a domain argument are placed for owner 0 around its town at (2, 2),
        // starting with the HQ on the town tile. The next line mirrors this for owner 1 around
        // (15, 17).
        b.Building(BuildingType.Headquarters, 2, 2, 0); b.Building(BuildingType.Factory, 3, 4, 0); b.Building(BuildingType.Depot, 1, 5, 0);
        b.Building(BuildingType.Headquarters, 15, 17, 1); b.Building(BuildingType.Factory, 13, 15, 1); b.Building(BuildingType.Depot, 17, 14, 1);
        // Extra factories and depots restricted to Land or Air, four per side, placed after the
        // general ones.
        b.Building(BuildingType.Factory, 3, 8, 0, Domain.Land); b.Building(BuildingType.Factory, 1, 9, 0, Domain.Air);
        b.Building(BuildingType.Depot, 4, 7, 0, Domain.Land); b.Building(BuildingType.Depot, 3, 10, 0, Domain.Air);
        b.Building(BuildingType.Factory, 11, 18, 1, Domain.Land); b.Building(BuildingType.Factory, 13, 19, 1, Domain.Air);
        b.Building(BuildingType.Depot, 11, 15, 1, Domain.Land); b.Building(BuildingType.Depot, 9, 17, 1, Domain.Air);
        // Owner 0 gets only "ua_" unit types and owner 1 only "ru_" types, matching the nations of
        // slots 0 and 1.
        b.Unit("ua_infantry", 4, 2, 0);
        b.Unit("ua_t64bv", 5, 5, 0);
        b.Unit("ua_m777", 2, 6, 0);
        b.Unit("ua_tb2", 7, 2, 0);
        b.Unit("ru_infantry", 13, 17, 1);
        b.Unit("ru_t72b3", 14, 13, 1);
        b.Unit("ru_2s19", 17, 12, 1);
        b.Unit("ru_orion", 12, 16, 1);
        // Both slots use the default budget of 800.
        return b.Build([Slot(0, Nation.Ukraine, Blue), Slot(1, Nation.Russia, Red)]);
    }

    /// <summary>
    /// Two-player map split by a north-south river with a single road bridge in the middle.
    /// </summary>
    private static GameMap BuildRiverCrossing()
    {
        var b = new MapBuilder("river_crossing", "River Crossing", 20, 16, 23);
        b.Fill(TerrainType.Meadow);
        // River column alternates every three rows: rows 0 to 2 use column 10, rows 3 to 5 column
        // 11, rows 6 to 8 column 10 again, and so on. Row 15 gives 15 % 6 = 3, so column 11.
        for (int row = 0; row < 16; row++) b.Set(10 + (row % 6 < 3 ? 0 : 1), row, TerrainType.River);
        // Row 8 gives 8 % 6 = 2, which is below 3, so the river is at column 10 there and this
        // bridge replaces a river tile. Moving the bridge to a row where the river runs at column
        // 11 would leave it off the river.
        b.Set(10, 8, TerrainType.Bridge);
        b.Patch(TerrainType.Forest, 13, 4, 2); b.Patch(TerrainType.Forest, 5, 12, 2);
        b.Patch(TerrainType.Moor, 7, 5, 1); b.Patch(TerrainType.Moor, 14, 12, 1);
        b.Patch(TerrainType.Scrub, 16, 8, 1);
        b.Hills(5, 3, 1, Elevation.Hill); b.Hills(15, 13, 1, Elevation.Hill);
        b.Town(2, 8, 1); b.Town(17, 8, 1);
        // The two roads meet at the bridge (10, 8), joining the HQ towns at (2, 8) and (17, 8)
        // along row 8.
        b.Road(2, 8, 10, 8, TerrainType.Road, false);
        b.Road(10, 8, 17, 8, TerrainType.Road, false);
        b.Building(BuildingType.Headquarters, 2, 8, 0); b.Building(BuildingType.Factory, 3, 5, 0); b.Building(BuildingType.Depot, 3, 11, 0);
        b.Building(BuildingType.Headquarters, 17, 8, 1); b.Building(BuildingType.Factory, 16, 5, 1); b.Building(BuildingType.Depot, 16, 11, 1);
        b.Unit("ua_infantry", 6, 7, 0); b.Unit("ua_infantry", 7, 10, 0);
        b.Unit("ua_t64bv", 6, 8, 0); b.Unit("ua_m777", 4, 8, 0); b.Unit("ua_tb2", 5, 9, 0); b.Unit("ua_engineers", 5, 7, 0);
        b.Unit("ru_infantry", 13, 7, 1); b.Unit("ru_infantry", 13, 10, 1);
        b.Unit("ru_t72b3", 14, 8, 1); b.Unit("ru_2s19", 15, 8, 1); b.Unit("ru_orion", 15, 9, 1); b.Unit("ru_engineers", 15, 7, 1);
        return b.Build([Slot(0, Nation.Ukraine, Blue), Slot(1, Nation.Russia, Red)]);
    }

    /// <summary>
    /// Large two-player map with generated landscape, a north-south river with three crossings, and
    /// neutral buildings on both banks.
    /// </summary>
    private static GameMap BuildSteppeRiver()
    {
        var b = new MapBuilder("steppe_river", "Steppe River", 60, 60, 101);
        b.Landscape(0.62, 0.56, 0.72, 0.70, 0.86);
        // Result is indexed as fords[0], fords[1] and fords[2] below, so it must hold at least
        // three entries.
        var fords = b.RiverNorthSouth(startCol: 30, width: 2, bridgeRows: new[] { 12, 30, 48 });
        var ukTowns = new[] { (8, 30), (12, 12), (14, 48), (20, 22), (22, 40) };
        var ruTowns = new[] { (51, 30), (47, 12), (45, 48), (39, 22), (37, 40) };
        // Both towns lists go through one loop, with the same third argument for every town.
        foreach (var (c, r) in ukTowns.Concat(ruTowns)) b.Town(c, r, 1);
        b.Road(8, 30, 20, 22, TerrainType.Road, false);
        b.Road(8, 30, 22, 40, TerrainType.Road, false);
        b.Road(20, 22, 12, 12, TerrainType.DirtRoad, false);
        b.Road(22, 40, 14, 48, TerrainType.DirtRoad, false);
        b.Road(51, 30, 39, 22, TerrainType.Road, false);
        b.Road(51, 30, 37, 40, TerrainType.Road, false);
        b.Road(39, 22, 47, 12, TerrainType.DirtRoad, false);
        b.Road(37, 40, 45, 48, TerrainType.DirtRoad, false);
        // Each ConnectBridge call passes one ford plus one town from each side. Row 12 pairs (12,
        // 12) with (47, 12), and row 48 pairs (14, 48) with (45, 48).
        b.ConnectBridge(fords[0], (12, 12), (47, 12), TerrainType.DirtRoad);
        b.ConnectBridge(fords[1], (20, 22), (39, 22), TerrainType.Road);
        b.ConnectBridge(fords[2], (14, 48), (45, 48), TerrainType.DirtRoad);
        // Ukraine: the west. HQ, forward factory, air factory and air depot.
        b.Building(BuildingType.Headquarters, 8, 30, 0);
        b.Building(BuildingType.Factory, 20, 22, 0);
        b.Building(BuildingType.Factory, 9, 34, 0, Domain.Air);
        b.Building(BuildingType.Depot, 11, 27, 0, Domain.Air);
        // Only road in this method passed true as its last argument. It runs three tiles from the
        // air depot at (11, 27) down to (11, 30).
        b.Road(11, 27, 11, 30, TerrainType.DirtRoad, true);
        b.Building(BuildingType.Factory, 12, 12, null);
        b.Building(BuildingType.Depot, 22, 40, null);
        b.Building(BuildingType.Depot, 14, 48, null);
        // Russia: mirrored east.
        b.Building(BuildingType.Headquarters, 51, 30, 1);
        b.Building(BuildingType.Factory, 39, 22, 1);
        b.Building(BuildingType.Factory, 50, 34, 1, Domain.Air);
        b.Building(BuildingType.Depot, 48, 27, 1, Domain.Air);
        b.Building(BuildingType.Factory, 47, 12, null);
        b.Building(BuildingType.Depot, 37, 40, null);
        b.Building(BuildingType.Depot, 45, 48, null);
        // Designer-authored starting forces and pre-planted minefields.
        b.Army(0, 12, 30, Nation.Ukraine);
        b.Army(1, 47, 30, Nation.Russia);
        // Column pairs 24–28 and 32–36 sit at equal distances either side of column 30, where the
        // river is laid. The other four arguments are identical for both owners.
        b.MineField(0, 24, 28, 24, 36, 22);
        b.MineField(1, 32, 36, 24, 36, 22);
        // Both slots get a budget of 1200 instead of the default.
        return b.Build([Slot(0, Nation.Ukraine, Blue, 1200), Slot(1, Nation.Russia, Red, 1200)]);
    }

    /// <summary>
    /// Two-player coastal map: sea below row 38, a row of towns across the north, and harbours
    /// along the shore.
    /// </summary>
    private static GameMap BuildBlackSeaCoast()
    {
        var b = new MapBuilder("black_sea_coast", "Black Sea Coast", 60, 60, 202);
        b.Landscape(0.70, 0.60, 0.78, 0.74, 0.90);
        b.Sea(coastRow: 38);
        b.Patch(TerrainType.SandDesert, 30, 34, 4);
        // Seven towns, all given the same third argument, laid out west to east across the land
        // half.
        var towns = new[] { (8, 12), (9, 30), (22, 20), (30, 12), (37, 20), (50, 30), (51, 12) };
        foreach (var (c, r) in towns) b.Town(c, r, 1);
        b.Road(8, 12, 22, 20, TerrainType.Road, false);
        b.Road(22, 20, 30, 12, TerrainType.Road, false);
        b.Road(30, 12, 37, 20, TerrainType.Road, false);
        b.Road(37, 20, 51, 12, TerrainType.Road, false);
        b.Road(8, 12, 9, 30, TerrainType.DirtRoad, false);
        b.Road(51, 12, 50, 30, TerrainType.DirtRoad, false);
        b.Road(22, 20, 9, 30, TerrainType.DirtRoad, false);
        b.Road(37, 20, 50, 30, TerrainType.DirtRoad, false);
        // Harbor returns a tuple whose Col and Row are used for the buildings placed there. Those
        // values, not the requested coordinates, decide where the shipyards and harbour depots end
        // up.
        var westHarbor = b.Harbor(9, 30);
        var eastHarbor = b.Harbor(50, 30);
        // Road to the neutral pier ends at the coordinates Harbor returned, so it always reaches
        // the pier's tile.
        var sparePier = b.Harbor(30, 30); b.Road(22, 20, sparePier.Col, sparePier.Row, TerrainType.DirtRoad, false);
        var westShipyard = b.Harbor(16, 32);
        var westDepotHarbor = b.Harbor(4, 32);
        var eastShipyard = b.Harbor(43, 32);
        var eastDepotHarbor = b.Harbor(55, 32);
        // Ukraine: HQ, forward factory, air factory, two shipyards, an air depot and a harbour depot.
        b.Building(BuildingType.Headquarters, 8, 12, 0); b.Building(BuildingType.Factory, 22, 20, 0);
        b.Building(BuildingType.Factory, 10, 15, 0, Domain.Air);
        // The Water factory goes on the returned harbour tile, while the Air depot uses the
        // requested town tile (9, 30).
        b.Building(BuildingType.Factory, westHarbor.Col, westHarbor.Row, 0, Domain.Water); b.Building(BuildingType.Depot, 9, 30, 0, Domain.Air);
        b.Building(BuildingType.Factory, westShipyard.Col, westShipyard.Row, 0, Domain.Water); b.Building(BuildingType.Depot, westDepotHarbor.Col, westDepotHarbor.Row, 0, Domain.Land);
        // Russia: the same shape mirrored.
        b.Building(BuildingType.Headquarters, 51, 12, 1); b.Building(BuildingType.Factory, 37, 20, 1);
        b.Building(BuildingType.Factory, 49, 15, 1, Domain.Air);
        b.Building(BuildingType.Factory, eastHarbor.Col, eastHarbor.Row, 1, Domain.Water); b.Building(BuildingType.Depot, 50, 30, 1, Domain.Air);
        b.Building(BuildingType.Factory, eastShipyard.Col, eastShipyard.Row, 1, Domain.Water); b.Building(BuildingType.Depot, eastDepotHarbor.Col, eastDepotHarbor.Row, 1, Domain.Land);
        // Neutral: a central factory and the spare pier.
        b.Building(BuildingType.Factory, 30, 12);
        b.Building(BuildingType.Depot, sparePier.Col, sparePier.Row);      // the spare pier
        // Starting armies, fleets and minefields.
        b.Army(0, 12, 16, Nation.Ukraine); b.Army(1, 47, 16, Nation.Russia);
        // Fleet is called with a row of 44, which lies south of the row 38 given to Sea above.
        b.Fleet(0, 10, 44, Nation.Ukraine); b.Fleet(1, 49, 44, Nation.Russia);
        b.MineField(0, 24, 28, 14, 24, 22);
        b.MineField(1, 32, 36, 14, 24, 22);
        // Both slots get a budget of 1200.
        return b.Build([Slot(0, Nation.Ukraine, Blue, 1200), Slot(1, Nation.Russia, Red, 1200)]);
    }

    /// <summary>
    /// Four-player map with one HQ in each corner and a neutral air factory at the centre.
    /// </summary>
    private static GameMap BuildEasternRidges()
    {
        var b = new MapBuilder("eastern_ridges", "Eastern Ridges", 60, 60, 303);
        b.Landscape(0.55, 0.52, 0.80, 0.56, 0.72);
        b.Patch(TerrainType.SandDesert, 48, 52, 5);
        b.Patch(TerrainType.SandDesert, 12, 8, 4);
        // Four corner towns, an inner ring at (20, 20), (40, 20), (20, 40) and (40, 40), and the
        // centre (30, 30).
        var towns = new[] { (8, 10), (8, 49), (51, 10), (51, 49), (30, 30), (20, 20), (40, 40), (20, 40), (40, 20) };
        foreach (var (c, r) in towns) b.Town(c, r, 1);
        b.Road(8, 10, 20, 20, TerrainType.Road, false);
        b.Road(8, 49, 20, 40, TerrainType.Road, false);
        b.Road(51, 10, 40, 20, TerrainType.Road, false);
        b.Road(51, 49, 40, 40, TerrainType.Road, false);
        // Four inner roads join the ring towns to the centre, so every corner is linked to (30,
        // 30) through its ring town.
        b.Road(20, 20, 30, 30, TerrainType.Road, false);
        b.Road(20, 40, 30, 30, TerrainType.Road, false);
        b.Road(40, 20, 30, 30, TerrainType.Road, false);
        b.Road(40, 40, 30, 30, TerrainType.Road, false);
        b.Road(8, 10, 8, 49, TerrainType.DirtRoad, false);
        b.Road(51, 10, 51, 49, TerrainType.DirtRoad, false);
        // One line per owner: 0 is north-west, 1 south-west, 2 north-east and 3 south-east. Each
        // gets an HQ, a ring-town factory and an Air depot.
        b.Building(BuildingType.Headquarters, 8, 10, 0); b.Building(BuildingType.Factory, 20, 20, 0); b.Building(BuildingType.Depot, 11, 13, 0, Domain.Air);
        b.Building(BuildingType.Headquarters, 8, 49, 1); b.Building(BuildingType.Factory, 20, 40, 1); b.Building(BuildingType.Depot, 11, 46, 1, Domain.Air);
        b.Building(BuildingType.Headquarters, 51, 10, 2); b.Building(BuildingType.Factory, 40, 20, 2); b.Building(BuildingType.Depot, 48, 13, 2, Domain.Air);
        b.Building(BuildingType.Headquarters, 51, 49, 3); b.Building(BuildingType.Factory, 40, 40, 3); b.Building(BuildingType.Depot, 48, 46, 3, Domain.Air);
        b.Building(BuildingType.Factory, 30, 30, null, Domain.Air, 200);        // a contested centre no one starts with
        // Slots 0 and 1 are both Ukraine and slots 2 and 3 both Russia, so each nation holds one
        // side of the board.
        b.Army(0, 13, 12, Nation.Ukraine); b.Army(1, 13, 47, Nation.Ukraine);
        b.Army(2, 46, 12, Nation.Russia); b.Army(3, 46, 47, Nation.Russia);
        b.MineField(0, 14, 18, 24, 36, 20);
        b.MineField(1, 15, 19, 40, 52, 20);
        b.MineField(2, 41, 45, 24, 36, 20);
        b.MineField(3, 40, 44, 8, 20, 20);
        // Four slots with a budget of 1000. The ordinal 2 gives the second seat of each nation a
        // distinct name, such as "Ukraine 2".
        return b.Build([Slot(0, Nation.Ukraine, Blue, 1000), Slot(1, Nation.Ukraine, Yellow, 1000, 2), Slot(2, Nation.Russia, Red, 1000), Slot(3, Nation.Russia, White, 1000, 2)]);
    }

    // ---- Handcrafted mini-campaigns: bespoke terrain + multi-objective stories ----------
    private static ObjectiveStep Capture(int col, int row, int reward) => new(ObjectiveGoal.Capture, col, row, reward);
    /// <summary>
    /// Objective helpers differ only in the goal and optional fields. Occupy passes radius 0
    /// explicitly so that the domain lands in the last position, while Capture and the two bridge
    /// helpers pass neither.
    /// </summary>
    private static ObjectiveStep Occupy(int col, int row, int reward, Domain? d = null) => new(ObjectiveGoal.Occupy, col, row, reward, 0, d);
    private static ObjectiveStep RepairBridge(int col, int row, int reward) => new(ObjectiveGoal.RepairBridge, col, row, reward);
    private static ObjectiveStep DestroyBridge(int col, int row, int reward) => new(ObjectiveGoal.DestroyBridge, col, row, reward);
    /// <summary>
    /// Secure is the only helper that takes both a radius and a domain.
    /// </summary>
    private static ObjectiveStep Secure(int col, int row, int radius, int reward, Domain? d = null) => new(ObjectiveGoal.Secure, col, row, reward, radius, d);
    /// <summary>
    /// ClearMines takes a radius but no domain.
    /// </summary>
    private static ObjectiveStep ClearMines(int col, int row, int radius, int reward) => new(ObjectiveGoal.ClearMines, col, row, reward, radius);

    /// <summary>
    /// Two-player objective map split by a two-row river, with one broken ferry and one intact
    /// crossing.
    /// </summary>
    private static GameMap BuildFerryCrossing()
    {
        var b = new MapBuilder("ferry_crossing", "Ferry Crossing", 20, 20, 401);
        b.PointSymmetric(1);
        b.Landscape(0.70, 0.60, 0.82, 0.72, 0.93);
        // One two-row river with four crossing tiles.
        for (int c = 0; c < 20; c++) { b.Set(c, 9, TerrainType.River); b.Set(c, 10, TerrainType.River); }
        // The ferry's two tiles sit diagonally, at (9, 9) and (10, 10). The western crossing at
        // column 3 covers both rows straight across.
        b.Set(9, 9, TerrainType.Bridge);          // the ferry, broken at the start
        b.Set(10, 10, TerrainType.Bridge);
        b.Set(3, 9, TerrainType.Bridge); b.Set(3, 10, TerrainType.Bridge);
        // BrokenBridge targets a tile already set to Bridge on the line above. RepairBridge(9, 9,
        // …) in the "ferry" objective refers to this same tile.
        b.BrokenBridge(9, 9);
        b.Hills(14, 5, 1, Elevation.Hill);
        b.Hills(16, 3, 1, Elevation.Mountain);
        b.Patch(TerrainType.Forest, 11, 4, 1);
        b.Town(4, 3, 1);
        b.Road(4, 3, 3, 9, TerrainType.Road, false);          // to the intact bridge
        b.Road(4, 3, 9, 9, TerrainType.DirtRoad, false);      // to the ferry
        b.Road(4, 3, 14, 6, TerrainType.DirtRoad, false);
        // Short link from the ferry tile to the neutral Land depot at (8, 8).
        b.Road(9, 9, 8, 8, TerrainType.DirtRoad, false);
        b.Building(BuildingType.Headquarters, 4, 3, 0); b.Building(BuildingType.Factory, 7, 4, 0); b.Building(BuildingType.Depot, 1, 5, 0);
        // Neutral: a shipyard on the bank, an air depot and a land depot.
        b.Building(BuildingType.Factory, 6, 8, null, Domain.Water);
        b.Building(BuildingType.Depot, 14, 6, null, Domain.Air);
        b.Building(BuildingType.Depot, 8, 8, null, Domain.Land);
        b.Unit("ua_infantry", 5, 5, 0); b.Unit("ua_infantry", 8, 6, 0);
        b.Unit("ua_engineers", 9, 7, 0); b.Unit("ua_engineers", 3, 7, 0);   // two sappers
        b.Unit("ua_t64bv", 6, 6, 0); b.Unit("ua_m777", 3, 4, 0); b.Unit("ua_tb2", 6, 2, 0);
        b.Unit("ua_gyurza", 5, 9, 0); b.Unit("ua_hmmwv", 11, 6, 0);
        b.MineField(0, 14, 18, 6, 8, 30);
        // Each Objective gets an id, a nation and then its steps in the order written. For
        // example, "ferry" lists the bridge repair, then a capture at (11, 11), then a land secure
        // of radius 2 at (11, 13).
        b.Objective("ferry", Nation.Ukraine, RepairBridge(9, 9, 150), Capture(11, 11, 250), Secure(11, 13, 2, 300, Domain.Land));
        b.Objective("river_patrol", Nation.Ukraine, Capture(6, 8, 150), Secure(13, 10, 3, 250, Domain.Water), Occupy(16, 9, 250, Domain.Water));
        // The mine-clearing step at (3, 12) lies just south of the intact western crossing at
        // column 3.
        b.Objective("west_bridge", Nation.Ukraine, ClearMines(3, 12, 2, 250), Capture(5, 13, 300));
        // Both slots get a budget of 900.
        return b.Build([Slot(0, Nation.Ukraine, Blue, 900), Slot(1, Nation.Russia, Red, 900)]);
    }

    /// <summary>
    /// Two-player island map: a water band across rows 7 to 14 with islands reached over bridge
    /// lines.
    /// </summary>
    private static GameMap BuildArchipelago()
    {
        var b = new MapBuilder("archipelago", "Archipelago", 30, 30, 402);
        b.PointSymmetric(1);
        b.Landscape(0.62, 0.55, 0.85, 0.70, 0.90);
        // A band of sea, deep in its middle, with islands reached by two bridge lines.
        for (int r = 7; r < 15; r++) for (int c = 0; c < 30; c++) b.Set(c, r, r >= 11 && c > 8 && c < 22 ? TerrainType.DeepSea : TerrainType.Sea);
        // Island patches come after the water loop so they replace DeepSea or Sea. Moving them
        // before it would let the loop overwrite them.
        b.Patch(TerrainType.Meadow, 6, 11, 2); b.Hills(6, 11, 1, Elevation.Hill);
        b.Patch(TerrainType.Scrub, 22, 10, 2); b.Hills(22, 10, 0, Elevation.Mountain);
        b.Patch(TerrainType.Meadow, 15, 14, 2); b.Patch(TerrainType.Forest, 16, 13, 0);
        b.Line(TerrainType.Bridge, 0, (6, 7), (6, 8));        // the west arm
        b.Line(TerrainType.Bridge, 0, (9, 12), (12, 13));     // the deep arm
        b.Town(8, 2, 1);
        b.Road(8, 2, 6, 7, TerrainType.Road, false);
        b.Road(8, 2, 20, 3, TerrainType.DirtRoad, false);
        b.Road(6, 10, 9, 12, TerrainType.DirtRoad, false);
        b.Road(13, 13, 15, 14, TerrainType.DirtRoad, false);
        // Shipyard coordinates come from the Harbor result, as on the other coastal maps.
        var harbor = b.Harbor(18, 4);
        b.Building(BuildingType.Headquarters, 8, 2, 0); b.Building(BuildingType.Factory, 12, 3, 0);
        b.Building(BuildingType.Factory, 3, 3, 0, Domain.Air);
        b.Building(BuildingType.Factory, harbor.Col, harbor.Row, 0, Domain.Water);
        b.Building(BuildingType.Depot, 25, 3, 0, Domain.Air);
        b.Building(BuildingType.Depot, 6, 11);
        // Neutral Land factory on the island. It is also the last Capture step of "island_chain"
        // at (15, 14).
        b.Building(BuildingType.Factory, 15, 14, null, Domain.Land, 150);      // the island factory
        b.BrokenBridge(11, 13);
        b.Unit("ua_infantry", 7, 4, 0); b.Unit("ua_infantry", 9, 4, 0);
        b.Unit("ua_engineers", 6, 5, 0);
        b.Unit("ua_t64bv", 10, 5, 0); b.Unit("ua_hmmwv", 5, 4, 0);
        b.Unit("ua_m777", 11, 2, 0); b.Unit("ua_gepard", 13, 5, 0);
        b.Unit("ua_tb2", 4, 1, 0); b.Unit("ua_mi24", 23, 2, 0);
        b.Unit("ua_gyurza", 17, 7, 0); b.Unit("ua_magura", 20, 8, 0); b.Unit("ua_magura", 14, 8, 0);
        b.MineField(0, 4, 8, 5, 6, 25);
        b.Objective("island_chain", Nation.Ukraine, Capture(6, 11, 200), RepairBridge(11, 13, 200), Capture(15, 14, 400));
        // The Air occupy step targets (22, 10), the same centre as the first Water secure step.
        b.Objective("east_island", Nation.Ukraine, Secure(22, 10, 3, 200, Domain.Water), Occupy(22, 10, 250, Domain.Air), Secure(11, 21, 3, 350, Domain.Water));
        return b.Build([Slot(0, Nation.Ukraine, Blue, 1100), Slot(1, Nation.Russia, Red, 1100)]);
    }

    /// <summary>
    /// Four-player map: two valleys on either side of a central ridge, each with its own river and
    /// broken ford.
    /// </summary>
    private static GameMap BuildTwinValleys()
    {
        var b = new MapBuilder("twin_valleys", "Twin Valleys", 30, 30, 403);
        b.PointSymmetric(2, 3);   // 4-way: each of the two pairs stays facing
        b.Landscape(0.6, 0.54, 0.86, 0.80, 0.95);
        // Mountain ridge along column 15 from row 0 to 10, then HighMountain from row 1 to 8 on
        // top of it, in that order.
        b.Ridge(Elevation.Mountain, 1, (15, 0), (15, 10));             // the central range
        b.Ridge(Elevation.HighMountain, 0, (15, 1), (15, 8));
        b.Ridge(Elevation.Hill, 1, (15, 11), (15, 14));                // the foothill stairway onto the passes
        b.Line(TerrainType.River, 0, (6, 0), (6, 14));                 // the west river (6,0..14); mirrored east below
        // For each row 0 to 14, the west river tile is mirrored with MirrorX and the mirror is set
        // to River, giving the second valley its river.
        for (int r = 0; r < 15; r++) { var m = b.MirrorX(6, r); b.Set(m.Col, m.Row, TerrainType.River); }
        b.Set(6, 9, TerrainType.Bridge); b.Set(22, 9, TerrainType.Bridge);              // mid-valley fords, one to each pair
        b.Patch(TerrainType.Forest, 10, 7, 1); b.Patch(TerrainType.Forest, 19, 7, 1);

        // Lays out one side's valley: a town with HQ at (cc, cr), a factory at (mc, mr) linked to
        // the passes at (15, 14), a depot at (ac, ar) and an Air factory at (fc, fr). The forward
        // lane goes to the ford in column 6 when owner is 0, otherwise column 22.
        void valley(int cc, int cr, int mc, int mr, int ac, int ar, int fc, int fr, int owner)
        {
            b.Town(cc, cr, 1); b.Road(cc, cr, mc, mr, TerrainType.Road, false);
            b.Road(mc, mr, 15, 14, TerrainType.DirtRoad, false);       // up to the passes: they serve both sides
            b.Road(cc, cr, owner == 0 ? 6 : 22, 9, TerrainType.DirtRoad, false);   // a forward lane to the home ford
            b.Building(BuildingType.Headquarters, cc, cr, owner);
            b.Building(BuildingType.Factory, mc, mr, owner);
            b.Building(BuildingType.Depot, ac, ar, owner);
            b.Building(BuildingType.Factory, fc, fr, owner, Domain.Air);
        }
        // Called only for owners 0 and 1. Slots 2 and 3 get no buildings from this method.
        valley(3, 3, 8, 4, 2, 7, 10, 2, 0);
        valley(26, 3, 21, 4, 27, 7, 19, 2, 1);
        b.Building(BuildingType.Depot, 9, 12); b.Building(BuildingType.Depot, 20, 12);
        b.Building(BuildingType.Depot, 15, 14, null, Domain.Air);      // the pass airstrip
        b.BrokenBridge(6, 9); b.BrokenBridge(22, 9);

        // Same formation for both owners. For owner 1 every position goes through MirrorX first.
        foreach (var (owner, mirror) in new[] { (0, false), (1, true) })
        {
            void place(string type, int c, int r)
            {
                var (cc, cr) = mirror ? b.MirrorX(c, r) : (c, r);
                b.Unit(type, cc, cr, owner);
            }
            place("ua_infantry", 4, 5); place("ua_infantry", 7, 6);
            place("ua_engineers", 5, 8);
            place("ua_t64bv", 9, 6);
            place("ua_m777", 4, 1); place("ua_gepard", 10, 4);
            // Owner 0 gets "ua_tb2" and owner 1 "ua_mi24" at the same (mirrored) spot.
            place(owner == 0 ? "ua_tb2" : "ua_mi24", 11, 3);
            place("ua_hmmwv", 8, 8);
        }
        b.MineField(0, 13, 17, 10, 12, 30);
        b.Objective("west_valley", Nation.Ukraine, RepairBridge(6, 9, 150), Capture(9, 17, 250), Secure(7, 20, 2, 300, Domain.Land));
        b.Objective("east_valley", Nation.Ukraine, RepairBridge(22, 9, 150), Capture(20, 17, 250), Secure(22, 20, 2, 300, Domain.Land));
        b.Objective("mountain_pass", Nation.Ukraine, Capture(15, 14, 200), ClearMines(14, 18, 2, 250), Secure(14, 21, 2, 350, Domain.Land));
        // Four slots with a budget of 900 and ordinals separating the two seats of each nation.
        return b.Build([Slot(0, Nation.Ukraine, Blue, 900), Slot(1, Nation.Ukraine, Yellow, 900, 2),
                               Slot(2, Nation.Russia, Red, 900), Slot(3, Nation.Russia, White, 900, 2)]);
    }

    /// <summary>
    /// Two-player map around a central lake, with a dam, two northern fords and three objectives.
    /// </summary>
    private static GameMap BuildReservoir()
    {
        var b = new MapBuilder("reservoir", "Reservoir", 40, 40, 404);
        b.PointSymmetric(1);
        b.Landscape(0.6, 0.54, 0.8, 0.70, 0.86);
        // Sea patch first, DeepSea patch second on the same centre, so the inner tiles end up
        // DeepSea.
        b.Patch(TerrainType.Sea, 19, 19, 6);       // the lake, with a deep core
        b.Patch(TerrainType.DeepSea, 19, 19, 3);
        // A Line through three points, so the river bends at (22, 8) before ending at (20, 13).
        b.Line(TerrainType.River, 0, (21, 0), (22, 8), (20, 13));
        // Bridge tiles placed after the river so they replace it where the road crosses, at (22,
        // 4) and (21, 9).
        b.Set(22, 4, TerrainType.Bridge); b.Set(21, 9, TerrainType.Bridge);          // narrow north fords, both crossed by the road
        b.Line(TerrainType.Bridge, 0, (12, 19), (19, 19));             // the dam
        b.Ridge(Elevation.Hill, 1, (30, 10), (34, 14));
        b.Hills(32, 12, 0, Elevation.Mountain);
        b.Town(9, 5, 1); b.Town(30, 6, 1);
        b.Road(9, 5, 22, 4, TerrainType.Road, false);                  // shore road to the north ford
        b.Road(22, 4, 30, 6, TerrainType.Road, false);
        b.Road(9, 5, 12, 19, TerrainType.Road, false);                 // the dam road
        b.Road(30, 6, 21, 9, TerrainType.DirtRoad, false);
        b.Road(21, 9, 15, 13, TerrainType.DirtRoad, false);            // down to the lake shore
        // The lake harbour's returned coordinates are reused for the neutral shipyard and for the
        // first step of "lake_fleet".
        var harbor = b.Harbor(15, 13);                                  // the lake's only coast
        b.Road(26, 3, 29, 5, TerrainType.DirtRoad, true);
        b.Building(BuildingType.Headquarters, 9, 5, 0); b.Building(BuildingType.Factory, 12, 8, 0); b.Building(BuildingType.Factory, 30, 6, 0); b.Building(BuildingType.Factory, 5, 10, 0, Domain.Air);
        b.Building(BuildingType.Depot, 26, 3, 0, Domain.Air); b.Building(BuildingType.Depot, 6, 15, 0);
        b.Building(BuildingType.Factory, harbor.Col, harbor.Row, null, Domain.Water);
        // Neutral Land depot at (11, 19). It is the first Capture step of the "dam" objective.
        b.Building(BuildingType.Depot, 11, 19, null, Domain.Land, 120);  // the dam depot: the objective
        b.Building(BuildingType.Depot, 33, 15, null, Domain.Air);
        b.Unit("ua_infantry", 10, 7, 0); b.Unit("ua_infantry", 12, 11, 0); b.Unit("ua_infantry", 28, 8, 0);
        b.Unit("ua_engineers", 11, 13, 0); b.Unit("ua_engineers", 24, 7, 0);
        b.Unit("ua_t64bv", 13, 10, 0); b.Unit("ua_leopard2a6", 8, 9, 0);
        b.Unit("ua_m777", 7, 7, 0); b.Unit("ua_himars", 16, 6, 0);
        b.Unit("ua_gepard", 11, 4, 0);
        b.Unit("ua_kraz", 29, 7, 0);
        b.Unit("ua_tb2", 6, 3, 0);
        b.Unit("ua_fpv", 25, 4, 0);
        b.Unit("ua_gyurza", 16, 15, 0); b.Unit("ua_magura", 18, 14, 0);     // the lake's first hulls
        // Both minefields belong to owner 0.
        b.MineField(0, 8, 13, 15, 18, 25);
        b.MineField(0, 27, 31, 12, 15, 25);
        b.Objective("dam", Nation.Ukraine, Capture(11, 19, 250), Secure(19, 19, 2, 300, Domain.Land), Capture(28, 20, 450));
        // The capture target follows the Harbor result, so the step always points at the
        // shipyard's tile.
        b.Objective("lake_fleet", Nation.Ukraine, Capture(harbor.Col, harbor.Row, 200), Secure(20, 22, 3, 300, Domain.Water), Occupy(27, 20, 300, Domain.Water));
        b.Objective("sabotage", Nation.Ukraine, Capture(33, 15, 200), ClearMines(10, 25, 2, 250), DestroyBridge(18, 30, 400));
        return b.Build([Slot(0, Nation.Ukraine, Blue, 1200), Slot(1, Nation.Russia, Red, 1200)]);
    }

    /// <summary>
    /// Four-player map with two river branches flowing into a water band across rows 19 to 24,
    /// crossed by causeways.
    /// </summary>
    private static GameMap BuildDelta()
    {
        var b = new MapBuilder("delta", "Delta", 50, 50, 405);
        b.PointSymmetric(2, 3);   // 4-way: two facing pairs
        b.Landscape(0.62, 0.55, 0.70, 0.72, 0.88);
            // Rows 19 to 24 across all 50 columns: DeepSea where the row is at least 22 and the
            // column is 15 to 34, Sea otherwise. For example, (20, 23) becomes DeepSea and (10,
            // 23) becomes Sea.
            for (int r = 19; r < 25; r++) for (int c = 0; c < 50; c++) b.Set(c, r, r >= 22 && c > 14 && c < 35 ? TerrainType.DeepSea : TerrainType.Sea);
        b.Line(TerrainType.River, 0, (14, 0), (16, 9), (13, 19));
        b.Line(TerrainType.River, 0, (37, 3), (34, 12), (36, 19));     // each branch with its own ford
        b.Set(16, 6, TerrainType.Bridge); b.Set(35, 9, TerrainType.Bridge);
        b.Patch(TerrainType.Meadow, 7, 22, 1); b.Patch(TerrainType.Meadow, 25, 24, 2);
        b.Patch(TerrainType.SandDesert, 21, 22, 1);
        b.Patch(TerrainType.Scrub, 42, 22, 1); b.Hills(42, 22, 0, Elevation.Hill);
        // Causeways are drawn after the water band, so their Bridge tiles replace Sea. The single
        // Bridge tiles at row 24 extend each one.
        b.Line(TerrainType.Bridge, 0, (7, 19), (7, 21));               // west causeway
        b.Line(TerrainType.Bridge, 0, (42, 19), (42, 21));             // east one mirrors it
        b.Set(7, 24, TerrainType.Bridge); b.Set(42, 24, TerrainType.Bridge);
        b.Line(TerrainType.Bridge, 0, (22, 19), (21, 21));             // the long north ford
        // Second bridge line from (22, 22) to (24, 24). It passes next to the inner islet, which
        // is set to Meadow on the following line.
        b.Line(TerrainType.Bridge, 0, (22, 22), (24, 24));
        b.Set(25, 23, TerrainType.Meadow);                             // the inner islet

        b.Town(7, 5, 1); b.Road(7, 5, 11, 9, TerrainType.Road, false);
        b.Building(BuildingType.Headquarters, 7, 5, 0); b.Building(BuildingType.Factory, 11, 9, 0);
        b.Town(42, 5, 1); b.Road(42, 5, 38, 9, TerrainType.Road, false);
        b.Building(BuildingType.Headquarters, 42, 5, 1); b.Building(BuildingType.Factory, 38, 9, 1);

        // Havan (25,8), the central town between the two fords.
        b.Town(25, 8, 2);
        b.Road(7, 5, 16, 6, TerrainType.Road, false); b.Road(16, 6, 25, 8, TerrainType.Road, false);
        b.Road(25, 8, 35, 9, TerrainType.Road, false); b.Road(35, 9, 42, 5, TerrainType.Road, false);
        b.Road(11, 9, 7, 19, TerrainType.DirtRoad, false);             // home factory down to the west causeway
        b.Road(25, 8, 22, 19, TerrainType.DirtRoad, false);            // Havan down to the north ford
        b.Road(38, 9, 40, 18, TerrainType.DirtRoad, false);            // Russia's to the other causeway
        var uGate = b.Harbor(9, 17);
        var rGate = b.Harbor(40, 17);
        b.Building(BuildingType.Factory, 3, 10, 0, Domain.Air); b.Building(BuildingType.Factory, uGate.Col, uGate.Row, 0, Domain.Water);
        b.Building(BuildingType.Depot, 4, 15, 0);
        b.Building(BuildingType.Factory, 46, 10, 1, Domain.Air); b.Building(BuildingType.Factory, rGate.Col, rGate.Row, 1, Domain.Water);
        b.Building(BuildingType.Depot, 45, 15, 1);
        b.Building(BuildingType.Factory, 25, 8, null, Domain.Land, 150);     // Havan's own industry
        b.Building(BuildingType.Depot, 25, 6, null, Domain.Air);
        b.Building(BuildingType.Depot, 7, 22); b.Building(BuildingType.Depot, 25, 24, null, Domain.Air, 150);
        b.Building(BuildingType.Depot, 42, 22, null, Domain.Land, 100);      // pincer depot, contested
        // Breaks the end tile of the line drawn from (22, 19) to (21, 21). RepairBridge(21, 21, …)
        // in "delta_isles" refers to this tile.
        b.BrokenBridge(21, 21);                                          // the long north ford, opening broken: its objective

        // Each side starts with the same strike party; the second one is mirrored.
        foreach (var (owner, mirror) in new[] { (0, false), (1, true) })
        {
            // Places one unit for the current owner, mirroring the coordinates with MirrorX when
            // the second party is placed.
            void place(string type, int col, int row)
            {
                var (c, r) = mirror ? b.MirrorX(col, row) : (col, row);
                b.Unit(type, c, r, owner);
            }
            place("ua_infantry", 9, 7); place("ua_infantry", 10, 12);
            place("ua_engineers", 12, 11);
            place("ua_hmmwv", 6, 9);
            place("ua_t64bv", 12, 8); place("ua_leopard2a6", 9, 10); place("ua_m777", 5, 7);
            // Air unit differs by owner: "ua_tb2" for owner 0, "ua_mi24" for owner 1.
            place("ua_gepard", 8, 3); place("ua_kraz", 11, 5); place(owner == 0 ? "ua_tb2" : "ua_mi24", 4, 4);
            // Both naval units start on row 19, the first row of the water band.
            place("ua_gyurza", 10, 19); place("ua_magura", 12, 19);
        }
        b.MineField(0, 4, 10, 15, 18, 22);
        b.MineField(0, 38, 46, 14, 17, 22);
        b.Objective("causeways", Nation.Ukraine, Capture(7, 22, 200), Capture(42, 22, 250), ClearMines(7, 33, 3, 400));
        b.Objective("delta_isles", Nation.Ukraine, Capture(25, 8, 200), RepairBridge(21, 21, 250), Capture(25, 24, 450));
        b.Objective("sea_lanes", Nation.Ukraine, Secure(25, 21, 4, 300, Domain.Water), Secure(16, 28, 3, 300, Domain.Water), Secure(7, 27, 1, 400, Domain.Air));
        // Four slots with a budget of 1200.
        return b.Build([Slot(0, Nation.Ukraine, Blue, 1200), Slot(1, Nation.Ukraine, Yellow, 1200, 2),
                               Slot(2, Nation.Russia, Red, 1200), Slot(3, Nation.Russia, White, 1200, 2)]);
    }

    /// <summary>
    /// Six-player map: three home cities along the north, a river with three fords, an eastern
    /// ridge, and a neutral centre town.
    /// </summary>
    private static GameMap BuildFrontier()
    {
        var b = new MapBuilder("frontier", "Frontier", 60, 60, 406);
        b.PointSymmetric(3, 4, 5);   // three pairs, each a mirror
        b.Landscape(0.6, 0.54, 0.78, 0.70, 0.86);

        // West coast: deep sea along the board edge, sea nearer the shore.
        for (int r = 0; r < 30; r++) for (int c = 0; c < 6 + (r % 7 < 3 ? 1 : 0); c++) b.Set(c, r, c < 3 ? TerrainType.DeepSea : TerrainType.Sea);
        b.Patch(TerrainType.Sea, 6, 22, 3);
        // The river with its three fords.
        b.Line(TerrainType.River, 0, (24, 0), (27, 10), (29, 20), (29, 29));
        b.Set(26, 6, TerrainType.Bridge); b.Set(28, 16, TerrainType.Bridge); b.Set(29, 25, TerrainType.Bridge);
        b.Ridge(Elevation.Mountain, 1, (44, 8), (50, 18));             // the eastern ridge system
        b.Ridge(Elevation.HighMountain, 0, (46, 11), (49, 16));
        b.Ridge(Elevation.Hill, 1, (38, 22), (44, 26));
        b.Patch(TerrainType.Moor, 15, 18, 2);
        b.Town(30, 26, 3);                                              // the neutral prize
        // Each home city has its own hub factory.
        var home = new[] { (12, 4), (30, 4), (49, 4) };
        var hub = new[] { (14, 9), (33, 9), (46, 6) };
        // Parallel arrays: index q gives owner q its home town, HQ and hub factory. For example, q
        // = 1 builds at (30, 4) with a factory at (33, 9).
        for (int q = 0; q < 3; q++) { var (hc, hr) = home[q]; var (cc, cr) = hub[q];
            b.Town(hc, hr, 1); b.Road(hc, hr, cc, cr, TerrainType.Road, false);
            b.Building(BuildingType.Headquarters, hc, hr, q); b.Building(BuildingType.Factory, cc, cr, q); }
        b.Road(12, 4, 26, 6, TerrainType.Road, false);
        b.Road(26, 6, 30, 4, TerrainType.Road, false);
        b.Road(30, 4, 49, 4, TerrainType.Road, false);
        b.Road(14, 9, 28, 16, TerrainType.DirtRoad, false);
        b.Road(33, 9, 30, 26, TerrainType.Road, false);                // centre town spur
        b.Road(28, 16, 30, 26, TerrainType.DirtRoad, false);
        b.Road(46, 6, 41, 24, TerrainType.DirtRoad, false);
        b.Road(14, 9, 10, 22, TerrainType.DirtRoad, false);
        var gulf = b.Harbor(9, 14);
        var wGate = b.Harbor(9, 22);
        b.Building(BuildingType.Factory, gulf.Col, gulf.Row, 0, Domain.Water);
        b.Building(BuildingType.Factory, 18, 4, 0, Domain.Air); b.Building(BuildingType.Depot, 36, 5, 1, Domain.Air);
        b.Building(BuildingType.Depot, 22, 12, 1);
        b.Building(BuildingType.Factory, 53, 9, 2, Domain.Air); b.Building(BuildingType.Depot, 41, 12, 2);
        // Neutral depot on the western harbour, whose returned coordinates also drive the "coast"
        // objective.
        b.Building(BuildingType.Depot, wGate.Col, wGate.Row);
        b.Building(BuildingType.Factory, 30, 26, null, Domain.Land, 200);
        b.Building(BuildingType.Depot, 26, 22, null, Domain.Air);
        b.Building(BuildingType.Depot, 41, 24, null, Domain.Land, 100);
        b.Building(BuildingType.Depot, 47, 20, null, Domain.Air);
        b.BrokenBridge(29, 25);                                         // the prize's own bridge

        // Each tuple gives an owner, an anchor tile and eight unit types, and is passed to
        // PlaceQuadrant.
        foreach (var (owner, col, row, types) in new[] {
            (0, 14, 6, new[] { "ua_infantry", "ua_infantry", "ua_engineers", "ua_t64bv", "ua_m777", "ua_hmmwv", "ua_tb2", "ua_gepard" }),
            (1, 31, 7, new[] { "ua_infantry", "ua_infantry", "ua_engineers", "ua_leopard2a6", "ua_himars", "ua_kraz", "ua_mi24", "ua_gepard" }),
            (2, 47, 8, new[] { "ua_infantry", "ua_sniper", "ua_engineers", "ua_t64bv", "ua_m777", "ua_hmmwv", "ua_mig29", "ua_fpv" }) })
            PlaceQuadrant(b, owner, col, row, types);
        b.Unit("ua_gyurza", 6, 13, 0);                                  // missile corvette
        b.Unit("ua_magura", 5, 17, 0);                                  // sea drone
        // All three naval units belong to owner 0.
        b.Unit("ua_magura", 4, 9, 0);                                   // and the other half of the pair
        b.MineField(0, 10, 16, 14, 18, 20);
        b.MineField(1, 31, 35, 18, 22, 20);
        b.MineField(2, 40, 46, 16, 20, 20);
        // For a 60-wide board, 59 - c and 59 - r point-reflect a tile. If Harbor returned (9, 22),
        // the last step would target (50, 37).
        b.Objective("coast", Nation.Ukraine, Capture(wGate.Col, wGate.Row, 250), Secure(6, 22, 3, 300, Domain.Water), Capture(59 - wGate.Col, 59 - wGate.Row, 450));
        b.Objective("river_city", Nation.Ukraine, RepairBridge(29, 25, 250), Capture(30, 26, 400), Secure(29, 33, 3, 450, Domain.Land));
        b.Objective("ridges", Nation.Ukraine, Capture(47, 20, 250), Occupy(48, 14, 250, Domain.Air), ClearMines(16, 41, 3, 350), Secure(15, 44, 2, 450, Domain.Land));
        // The Air secure step and the final capture both centre on (33, 37).
        b.Objective("airfields", Nation.Ukraine, Capture(26, 22, 250), Secure(33, 37, 3, 350, Domain.Air), Capture(33, 37, 500));
        // Six slots with a budget of 1100. The ordinals 2 and 3 name the second and third seats of
        // each nation.
        return b.Build([Slot(0, Nation.Ukraine, Blue, 1100), Slot(1, Nation.Ukraine, Yellow, 1100, 2), Slot(2, Nation.Ukraine, Green, 1100, 3),
                               Slot(3, Nation.Russia, Red, 1100), Slot(4, Nation.Russia, White, 1100, 2), Slot(5, Nation.Russia, Purple, 1100, 3)]);
    }

    /// <summary>
    /// Built and sorted once, at type initialization. Maps without objectives come first, then
    /// fewer players, then smaller area (Width × Height). OrderBy is stable, so ties keep array
    /// order. For example, River Crossing (320 tiles) comes before Proving Ground (400), and Steppe
    /// River stays ahead of Black Sea Coast since both cover 3600.
    /// </summary>
    public static IReadOnlyList<GameMap> All { get; } = new GameMap[]
    {
        BuildProvingGround(), BuildRiverCrossing(), BuildSteppeRiver(), BuildBlackSeaCoast(), BuildEasternRidges(),
        BuildFerryCrossing(), BuildArchipelago(), BuildTwinValleys(), BuildReservoir(), BuildDelta(), BuildFrontier(),
        LoadEmbedded("zmiinyi_strait")
    }.OrderBy(m => m.Objectives.Count > 0)
     .ThenBy(m => m.Players.Count).ThenBy(m => m.Width * m.Height).ToList();

    // Places a quadrant's starting units in a fixed formation around (col, row).
    private static void PlaceQuadrant(MapBuilder b, int owner, int col, int row, string[] types)
    {
        (int c, int r)[] f = { (0, 0), (2, 0), (-2, 1), (1, 2), (-1, 3), (3, 2), (-3, 3), (2, 4), (0, 5), (-2, 5), (4, 4), (4, 1) };
        // Unit i goes to the anchor plus offset i. With anchor (14, 6), the first three land on
        // (14, 6), (16, 6) and (12, 7). There are twelve offsets, so a types array longer than
        // twelve throws IndexOutOfRangeException. Each call here passes eight.
        for (int i = 0; i < types.Length; i++) b.Unit(types[i], col + f[i].c, row + f[i].r, owner);
    }
}
