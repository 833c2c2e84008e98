/*
 * Drives the running game through four scenarios: selecting and placing units on bridge tiles,
 * unloading a landing ship, exporting catalog pictures and JSON, and saving and restoring the
 * window. Each scenario talks to the live screen through the test hooks of GameScreen and _main.
 * It awaits Frames or WaitUntil between steps so that the engine and renderer can catch up before
 * anything is read back. Results go through Check, and Shot takes screenshots along the way.
 * GameScreen.AnimationSpeed is static, so whatever value a scenario sets carries over to the next
 * scenario run in the same process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;
using Godot;

namespace Terrain.Game;

public partial class AutoTest : Node
{
    /// <summary>
    /// Every bridge tile of the river map is tried with an engineer standing on it: a click on
    /// the tile and a click on the model must select it, and the model must stand on the deck.
    /// </summary>
    private async Task SelectOnBridgeAsync()
    {
        GameScreen.AnimationSpeed = 40f;
        await Frames(3);
        var lobby = _main.Lobby;
        lobby.SetLanguage("en");
        lobby.SelectMap("river_crossing");
        lobby.SetController(0, ControllerType.Human);
        lobby.SetController(1, ControllerType.SimpleAi);
        await Frames(3);
        lobby.StartButton.EmitSignal(BaseButton.SignalName.Pressed);
        // The plan board used below exists only once planning has begun, so nothing may be read
        // before this wait ends.
        await WaitUntil(() => Game is { IsPlanning: true }, 120f, "the first planning");
        var screen = Game;
        var board = screen.PlanForTest.Board;
        var bridges = board.Map.AllHexes().Where(h => board.Map[h].Terrain == TerrainType.Bridge).ToList();
        Check(bridges.Count > 0, "Bridge selection: the map has a bridge");
        // First throws if seat 0 has no engineer on this map.
        var engineer = board.Units.First(u => u.Owner == 0 && u.Type.Class == UnitClass.Engineer);
        // The start hex is kept so the engineer can be moved off the bridges afterwards, leaving
        // an empty bridge for the final click.
        var home = engineer.Position;
        int picked = 0, modelMisses = 0, wrongHeight = 0;
        foreach (var bridge in bridges)
        {
            // The position is set directly on the board, bypassing movement rules, and
            // RefreshForTest is called so the screen shows the unit at the new hex before it is
            // clicked.
            engineer.Position = bridge;
            screen.RefreshForTest();
            screen.FocusForTest(bridge, 14f);
            await Frames(4);
            await Click(bridge, false);
            if (screen.SelectedUnit?.Id == engineer.Id) picked++;
            else GD.Print($"BRIDGE click on {bridge.Col},{bridge.Row} selected {screen.SelectedUnit?.Type.Id ?? "nothing"}");
            var deck = screen.BridgeDeckLevelForTest(bridge);
            // A tile counts as wrong when there is no deck level, no model height, or the two
            // differ by more than 0.001; for example, deck 0.35 and height 0.3505 pass, but 0.352
            // fails.
            if (deck == null || screen.UnitModelHeightForTest(engineer.Id) is not { } height
                || Mathf.Abs(height - deck.Value) > 0.001f)
                wrongHeight++;
            // Clearing first makes the model click earn the selection itself; otherwise the tile
            // click's selection would still count.
            screen.ClearSelectionForTest();
            // If the model has no screen position, no click is made and no miss is counted.
            if (screen.UnitScreenPositionForTest(engineer.Id) is { } onModel)
            {
                PressAndRelease(onModel);
                await Frames(3);
                if (screen.SelectedUnit?.Id != engineer.Id) modelMisses++;
            }
        }
        // The three counters are checked only after every bridge has been tried, so all misses are
        // printed before any failure.
        Check(modelMisses == 0, $"Bridge selection: a click on the model of an engineer on a bridge selects it ({modelMisses} misses)");
        Check(wrongHeight == 0, $"Bridge height: a unit on a bridge stands on the deck ({wrongHeight} of {bridges.Count} tiles wrong)");
        Check(picked == bridges.Count, $"Bridge selection: a click on a bridge tile selects the engineer standing on it ({picked} of {bridges.Count})");
        engineer.Position = home;
        screen.RefreshForTest();
        await Frames(4);
        await Click(bridges[0], false);
        Check(screen.SelectedUnit == null, "Bridge selection: an empty bridge selects no unit");
    }

    /// <summary>
    /// A hand-made map with a landing ship beside the shore: the engine loads the ship, the
    /// game is continued from that state, the passengers are unloaded through the plan board,
    /// and after the activity phase the visible models must match the units in the rules.
    /// </summary>
    private async Task CargoShipAsync()
    {
        GameScreen.AnimationSpeed = 8f;
        await Frames(3);
        // A 12 by 10 map stored row by row, so index r * 12 + c is column c of row r.
        var tiles = Enumerable.Repeat(new Tile(TerrainType.Meadow, Elevation.Flat), 12 * 10).ToArray();
        // Column 5 becomes water on every row; for r = 4 that is index 53, the hex (5,4) where the
        // ship is placed.
        for (var r = 0; r < 10; r++) tiles[r * 12 + 5] = new Tile(TerrainType.Sea, Elevation.Flat);
        var players = new[] { Nation.Ukraine, Nation.Russia }
            .Select((n, i) => new MapPlayerSlot(i, n, 1000, "#fff", $"P{i}")).ToList();
        var units = new[]
        {
            new MapUnit("ua_polnocny", 5, 4, 0),   // the ship
            new MapUnit("ua_infantry", 4, 4, 0),   // boards the ship
            new MapUnit("ua_infantry", 4, 5, 0),   // boards the ship
            new MapUnit("ua_t64bv", 4, 3, 0),      // boards the ship
            new MapUnit("ru_t72b3", 6, 4, 1),
            new MapUnit("ua_infantry", 0, 9, 0),
            new MapUnit("ru_infantry", 11, 0, 1),
        };
        var buildings = new[]
        {
            new MapBuilding(BuildingType.Headquarters, 0, 0, 0), new MapBuilding(BuildingType.Headquarters, 11, 9, 1),
        };
        var map = new GameMap(
            "cargoship", "Cargo ship", 12, 10, tiles, players, buildings, units, null, null, null);
        var configs = players.Select((s, i) => new PlayerConfig(s.DefaultName, s.Nation, s.DefaultColor,
            i == 0 ? ControllerType.Human : ControllerType.SimpleAi)).ToList();
        // This engine exists only to build the starting state; the screen later runs its own copy
        // from the snapshot.
        var engine = new GameEngine(map, configs, UnitCatalog.All);
        var setupShip = engine.Units.First(u => u.Type.Id == "ua_polnocny");
        // Turns are ended until the human plays.
        while (engine.Phase != GamePhase.Movement || engine.CurrentPlayer.Index != 0) engine.EndTurn();
        // Picks owner 0's units in column 4, which are the three passengers, because the ship is
        // in column 5 and the other infantry is in column 0.
        foreach (var cargo in engine.Units.Where(u => u.Owner == 0 && u.Position.Col == 4).ToList())
            Check(engine.Move(cargo.Id, setupShip.Position).Ok, $"Cargo ship: {cargo.Type.Id} boards the ship");
        // The do form always ends at least one turn, so the boarding turn closes and play comes
        // back round to the human.
        do { engine.EndTurn(); } while (engine.Phase != GamePhase.Movement || engine.CurrentPlayer.Index != 0);
        // An argument picks the ship's health; without one the ship is left at 3.
        setupShip.Health = int.TryParse(Main.ArgumentValue(OS.GetCmdlineUserArgs(), "--shiphp"), out var shiphp) ? shiphp : 3;
        // The snapshot is serialized to JSON inside a SavedGame, so the screen resumes it exactly
        // as it would resume a stored game.
        var snapshot = engine.CreateSnapshot();
        var storedPlayers = configs.Select(p => new StoredPlayerConfig(p.Name, p.Color, p.Controller)).ToList();
        var saved = new SavedGame("cargoship-test", map.Id, snapshot.Round, DateTime.UtcNow,
            snapshot.ToJson(), storedPlayers, null);
        _main.ContinueGame(saved, map, new SlotSelection(configs, storedPlayers, new Dictionary<int, LlmPlayer>()), null);
        await WaitUntil(() => Game is { IsPlanning: true }, 120f, "the planning");
        await Frames(3);
        var g = Game;
        // All later rule checks read this engine, not the one built above, because the screen
        // plays on its own engine.
        var shared = g.SharedEngine;
        var ship = shared.Units.First(u => u.Type.Id == "ua_polnocny");
        // The ids are taken now, while all three passengers are still in the ship's cargo.
        var cargoIds = ship.Cargo.Select(c => c.Id).ToList();
        Check(cargoIds.Count == 3, "Cargo ship: the ship is fully loaded");
        Check(g.PartForTest == 0 && g.PlanForTest.Phase == GamePhase.Movement, "Cargo ship: the human plans the movement half");
        // Each passenger is unloaded onto a shore hex of its own.
        var shore = new[] { HexCoord.FromOffset(4, 6), HexCoord.FromOffset(4, 7), HexCoord.FromOffset(3, 5) };
        // shore[index] holds exactly three hexes, one for each expected passenger.
        for (var index = 0; index < cargoIds.Count; index++)
            await g.CommandForTest(new MoveCommand(cargoIds[index], shore[index]));
        // With this flag, the ship also sails to the reachable hex farthest from its position,
        // after the unloads are planned, so unloading and sailing are tested in one plan.
        if (OS.GetCmdlineUserArgs().Contains("--shipmove"))
        {
            var reach = g.PlanForTest.Board.GetReachable(g.PlanForTest.Board.FindUnit(ship.Id));
            var sail = reach.Paths.Keys.OrderByDescending(h => h.DistanceTo(ship.Position)).First();
            await g.CommandForTest(new MoveCommand(ship.Id, sail));
            GD.Print($"CARGOSHIP the ship is planned to sail to {sail.Col},{sail.Row}");
        }
        await Shot("cargoship_1_unloaded_plan");
        await g.ConfirmPlanForTest();
        // Waiting for the start first matters because waiting only for !IsExecuting would pass
        // before execution had begun.
        await WaitUntil(() => g.IsExecuting, 60f, "the activity phase");
        await WaitUntil(() => !g.IsExecuting, 120f, "the end of the activity phase");
        await Frames(10);
        var shipAlive = shared.FindUnit(ship.Id) is not null;
        // Diagnostic output: engine units, with "(c)" marking cargo, visible and hidden model ids,
        // and orphan models.
        GD.Print($"CARGOSHIP engine: ship {(shipAlive ? $"alive hp {shared.FindUnit(ship.Id).Health}" : "gone")}, units "
                 + string.Join(",", shared.AllUnits().Select(u =>
                     $"{u.Id}:{u.Type.Id}{(u.IsCargo ? "(c)" : "")}@{u.Position.Col},{u.Position.Row}")));
        GD.Print("CARGOSHIP models: " + string.Join(",", g.UnitNodeIdsForTest.Select(id =>
            $"{id}{(g.UnitModelVisibleForTest(id) ? "" : "(hidden)")}")));
        foreach (var (name, at) in g.OrphanUnitModelsForTest)
            GD.Print($"CARGOSHIP orphan model {name} at {at}");
        await Shot("cargoship_2_after");
        // Completeness in both directions: every unit the rules still have owns a model, and
        // every model belongs to a unit there is.
        var models = g.UnitNodeIdsForTest.Where(g.UnitModelVisibleForTest).ToHashSet();
        var unitIds = shared.Units.Select(u => u.Id).ToHashSet();
        // This is true when every unit has a visible model and every visible model has a unit. For
        // example, models {1,2,3} against units {1,2,3,4} fail because unit 4 has no model.
        bool complete = models.SetEquals(unitIds.Where(models.Contains)) && unitIds.All(models.Contains)
                        && models.All(unitIds.Contains);
        Check(complete, $"Cargo ship: the visible models are exactly the units on the map "
                        + $"({string.Join(",", models.OrderBy(x => x))} vs {string.Join(",", unitIds.OrderBy(x => x))})");
        Check(g.OrphanUnitModelsForTest.Count == 0, "Cargo ship: no orphan models");
        // This compares against all model nodes, hidden ones included.
        Check(shipAlive == g.UnitNodeIdsForTest.Contains(ship.Id),
            "Cargo ship: the ship has a model exactly when it exists in the rules");
    }

    /// <summary>
    /// Writes the data of the catalog page: a portrait of every unit in its nation's colour,
    /// a portrait of every building kind, and the rules values and translations behind every
    /// label, as JSON beside the pictures.
    /// </summary>
    private async Task CatalogAsync()
    {
        await Frames(3);
        // The output folder is web/catalog, two levels above the project root; GetFullPath
        // resolves the "..". CreateDirectory does nothing if the folder already exists.
        var folder = Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "..", "web", "catalog"));
        Directory.CreateDirectory(folder);
        var map = _main.Maps.First(m => m.Id == "river_crossing");
        // Only these two nations get a colour, so a unit type of any other nation would make
        // colors[type.Nation] throw.
        var colors = new Dictionary<Nation, string>
        {
            [Nation.Ukraine] = map.Players.First(p => p.Nation == Nation.Ukraine).DefaultColor,
            [Nation.Russia] = map.Players.First(p => p.Nation == Nation.Russia).DefaultColor,
        };
        // Portraits are prepared for every type and colour before any single one is requested.
        await _main.Portraits.PrepareAsync(_main.UnitTypes, colors.Values);
        var langs = new[] { "en", "de" };
        var unitsOut = new List<object>();
        foreach (var type in _main.UnitTypes)
        {
            var picture = _main.Portraits.Unit(type, colors[type.Nation]);
            Check(picture is not null, $"Catalog: a picture of {type.Id}");
            // A missing picture fails the check and no PNG is written, but the unit's entry still
            // goes into the JSON.
            picture?.GetImage().SavePng(Path.Combine(folder, $"unit_{type.Id}.png"));
            unitsOut.Add(new
            {
                id = type.Id,
                nation = type.Nation.ToString(),
                unitClass = type.Class.ToString(),
                domain = type.Domain.ToString(),
                name = Translations("unit." + type.Id, langs),
                className = Translations($"class.{type.Class}", langs),
                health = type.MaxHealth,
                pierce = type.PierceDamage,
                blast = type.BlastDamage,
                pierceArmor = type.PierceArmor,
                blastArmor = type.BlastArmor,
                minRange = type.MinRange,
                maxRange = type.MaxRange,
                move = type.Move,
                cost = type.Cost,
                weight = type.Weight,
                targets = Enum.GetValues<Domain>()
                    .Where(d => type.CanAttack && (type.Targets & d switch
                    {
                        Domain.Land => TargetDomains.Land,
                        Domain.Water => TargetDomains.Water,
                        _ => TargetDomains.Air,
                    }) != 0)
                    .Select(d => d.ToString()).ToArray(),
                source = type.Source,
                capture = type.CanCapture,
                selfDestructs = type.SelfDestructs,
                runway = type.NeedsRunway,
                transportCount = type.TransportCount,
                transportWeight = type.TransportWeight,
            });
        }
        var buildingsOut = new List<object>();
        // Seven building kinds share three BuildingType values, so the budget and protection
        // values repeat across kinds. The pictures still differ through
        // BuildingModels.DomainOf(kind), and all of them use the Ukraine colour.
        foreach (var (kind, type) in new[]
        {
            (BuildingKind.Headquarters, BuildingType.Headquarters), (BuildingKind.Factory, BuildingType.Factory),
            (BuildingKind.AirYard, BuildingType.Factory), (BuildingKind.Shipyard, BuildingType.Factory),
            (BuildingKind.Harbor, BuildingType.Depot), (BuildingKind.Depot, BuildingType.Depot),
            (BuildingKind.Airport, BuildingType.Depot),
        })
        {
            var picture = _main.Portraits.Building(type, BuildingModels.DomainOf(kind), colors[Nation.Ukraine]);
            Check(picture is not null, $"Catalog: a picture of {kind}");
            picture?.GetImage().SavePng(Path.Combine(folder, $"building_{kind}.png"));
            buildingsOut.Add(new
            {
                kind = kind.ToString(),
                name = Translations($"building.{kind}", langs),
                budget = Rules.DefaultBudgetValue(type),
                protection = Rules.BuildingProtectionOf(type),
                slots = Rules.BuildingSlots,
            });
        }
        Localization.Language = "en";
        var document = new
        {
            repairCostPercent = Rules.RepairCostPercent,
            mineScanRadius = Rules.MineScanRadius,
            mineCapacity = Rules.EngineerMineCapacity,
            landMine = new { pierce = Rules.LandMine.PierceDamage, blast = Rules.LandMine.BlastDamage },
            waterMine = new { pierce = Rules.WaterMine.PierceDamage, blast = Rules.WaterMine.BlastDamage },
            units = unitsOut,
            buildings = buildingsOut,
        };
        // WriteAllText replaces any earlier catalog.json, and the trailing newline makes the file
        // end with a line break.
        File.WriteAllText(Path.Combine(folder, "catalog.json"),
            JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }) + "\n");
        // The expected counts are fixed at 36 units and 7 buildings; the message shows the actual
        // counts and the folder.
        Check(unitsOut.Count == 36 && buildingsOut.Count == 7,
            $"Catalog: {unitsOut.Count} units and {buildingsOut.Count} buildings written to {folder}");
    }

    /// <summary>
    /// The text of the key in each of the languages, keyed by language; a text missing in a
    /// language falls back to English, then to the key, as Localization.T does.
    /// </summary>
    private static Dictionary<string, string> Translations(string key, IEnumerable<string> languages) =>
        languages.ToDictionary(language => language, language => Localization.TextIn(language, key) ?? Localization.TextIn("en", key) ?? key);

    /// <summary>
    /// Counts CpuParticles3D nodes in the subtree, the node itself included; a particles node with
    /// two particle children gives 3.
    /// </summary>
    private static int CountParticles(Node node)
        => (node is CpuParticles3D ? 1 : 0) + node.GetChildren().Sum(CountParticles);

    /// <summary>
    /// Checks three things: closing saves the windowed place and size, a restore brings them back,
    /// and a maximized window is saved and reopened as maximized.
    /// </summary>
    private async Task WindowAsync()
    {
        await Frames(3);
        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        DisplayServer.WindowSetSize(new Vector2I(1100, 700));
        // Away from the corner, so the operating system cannot answer a move with a
        // maximize — which is what would be bounced back otherwise.
        var usable = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen());
        DisplayServer.WindowSetPosition(usable.Position + new Vector2I(140, 110));
        await Frames(6);
        // The size and position are read back after the frames, since the operating system may
        // adjust them, and the checks compare against these values, not the requested ones.
        var size = DisplayServer.WindowGetSize();
        var position = DisplayServer.WindowGetPosition();
        // The close button passes through the same way the operating system's does.
        _main.Notification((int)Node.NotificationWMCloseRequest);
        var saved = _main.Database.GetSetting("window_rect");
        // The saved text is "x,y,width,height"; a window at (200,150) sized 1100 by 700 gives
        // "200,150,1100,700".
        Check(saved == $"{position.X},{position.Y},{size.X},{size.Y}"
              && _main.Database.GetSetting("window_mode") == "Windowed",
            $"Closing saves place and size of the window: {saved}");
        // The window is disturbed, then its old place is brought back.
        DisplayServer.WindowSetSize(new Vector2I(800, 600));
        DisplayServer.WindowSetPosition(usable.Position + new Vector2I(300, 200));
        await Frames(6);
        _main.RestoreWindowForTest();
        await Frames(6);
        var drift = DisplayServer.WindowGetPosition() - position;
        // The position may drift by up to 60 pixels per axis outside Windows and not at all on
        // Windows. Under Wayland only the size is compared. For example, a drift of (12,-30)
        // passes on X11 but fails on Windows.
        int allowed = OperatingSystem.IsWindows() ? 0 : 60;
        Check(DisplayServer.WindowGetSize() == size
              && (DisplayServer.GetName() == "Wayland"
                  || Math.Abs(drift.X) <= allowed && Math.Abs(drift.Y) <= allowed),
            $"The saved window comes back ({DisplayServer.WindowGetPosition()} {DisplayServer.WindowGetSize()})");
        // Maximized is kept apart from windowed and opens in it again.
        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Maximized);
        await Frames(10);
        // The saved rect must still be the earlier windowed one, even though the window is now
        // maximized.
        _main.SaveWindow();
        Check(_main.Database.GetSetting("window_mode") == "Maximized"
              && _main.Database.GetSetting("window_rect") == $"{position.X},{position.Y},{size.X},{size.Y}",
            "A maximized window is saved as maximized and keeps its former size for later");
        // The window is made windowed first, so only the saved mode can make the restore maximize
        // it.
        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        await Frames(6);
        _main.RestoreWindowForTest();
        await Frames(10);
        Check(DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Maximized,
            "A window saved maximized opens maximized");
        await Shot("window_restored");
    }
}
