/*
 * Drives the running game through scripted checks, awaiting frames and seconds between steps so
 * the UI and animations can catch up before each condition is tested with Check. The first-start
 * pass reads the database and lobby, resizes the window to test that the content notice fits, then
 * confirms it and inspects the about dialog. The replay pass builds a small map in code, resumes
 * it as a saved game and watches the execution frame by frame to see the order of the replay, the
 * depot capture and a mine scan. The store pass switches to a fixed English 1920 x 1080 setup,
 * runs the other scenarios in turn and records which expected pictures were saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;

namespace Terrain.Game;

public partial class AutoTest : Node
{
    /// <summary>
    /// Prints window events only while _probing is set; the accepted range is exactly the four
    /// events the message names.
    /// </summary>
    public override void _Notification(int what)
    {
        // Only while probing: logging on every hover would drown the rest of the output.
        if (_probing && what is >= (int)NotificationWMMouseEnter and <= (int)NotificationWMWindowFocusOut)
            GD.Print($"PROBE window {(what == NotificationWMWindowFocusIn ? "focus in"
                : what == NotificationWMWindowFocusOut ? "focus out"
                : what == NotificationWMMouseEnter ? "mouse enter" : "mouse exit")}");
    }

    private async Task FirstStartAsync()
    {
        // The game has started: the first start dialogs and the empty lobby must be there.
        await Frames(4);
        var db = _main.Database;

        // API keys are expected in a folder beside the database file, so an absent folder and an
        // empty one both count as none stored.
        var keysFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_main.DatabasePath))!, "llm_keys");
        var llms = db.LoadLlmConfigs();
        Check(llms.Count == 1 && llms[0].Name == "LM Studio" && string.IsNullOrEmpty(llms[0].Model),
            $"First start: one language model setup \"LM Studio\" without a model ({string.Join(", ", llms.Select(c => c.Name + "/" + c.Model))})");
        var humans = db.LoadHumans();
        Check(humans.Count == 1 && humans[0].Name == Localization.T("players.default_name", 1),
            $"First start: one human \"{Localization.T("players.default_name", 1)}\"");
        Check(db.LoadResults(20).Count == 0 && db.LoadSavedGame() == null, "First start: no results and no saved game");
        Check(!Directory.Exists(keysFolder) || Directory.GetFiles(keysFolder).Length == 0,
            "First start: no stored API keys");
        Check(!_main.Lobby.ResultsVisible,
            "First start: the lobby hides the empty results");

        var notice = _main.ContentNotice;
        Check(notice is not null && notice.Visible, "First start: the content notice shows");
        var noticeTexts = Labels(_main.ContentNotice).Select(l => l.Text).ToList();
        Check(new[] { "notice.heading", "notice.p1", "notice.p2", "notice.p3" }.All(k => noticeTexts.Contains(Localization.T(k))),
            "First start: the notice has the agreed text");
        await Shot("firststart_notice");

        foreach (var size in new[] { new Vector2I(1280, 800), new Vector2I(1600, 900), new Vector2I(1024, 640) })
        {
            DisplayServer.WindowSetSize(size);
            await Frames(8);
            notice = _main.ContentNotice!;
            // The dialog takes 92 % of the window, capped at 900 x 780: for 1024 x 640 that is 900
            // x 588, for 1280 x 800 900 x 736, and for 1600 x 900 900 x 780.
            notice.PopupCentered(new Vector2I((int)Math.Min(900, size.X * 0.92f), (int)Math.Min(780, size.Y * 0.92f)));
            await Frames(6);
            var screen = new Rect2I(Vector2I.Zero, (Vector2I)GetViewport().GetVisibleRect().Size);
            var button = notice.GetOkButton().GetGlobalRect();
            // The dialog rectangle must lie inside the visible screen, and the OK button's global
            // bottom edge may overrun the dialog height by at most half a pixel.
            Check(screen.Encloses(new Rect2I(notice.Position, notice.Size)) && notice.GetOkButton().IsVisibleInTree()
                    && button.End.Y <= notice.Size.Y + 0.5f,
                $"First start: the notice fits a {size.X} x {size.Y} window (visible {screen.Size}, dialog {notice.Size}, button ends at {button.End.Y:F0})");
            if (size.X == 1280)
                await Shot("firststart_notice_1280x800");
        }
        // The window goes back to 1600 x 900 so the later steps do not inherit the smallest tested
        // size.
        DisplayServer.WindowSetSize(new Vector2I(1600, 900));
        await Frames(6);

        // Emitting Pressed stands in for a click; afterwards the notice must be gone and its seen
        // flag stored as "1".
        _main.ContentNotice!.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(3);
        Check(_main.ContentNotice is null && db.GetSetting("content_notice_seen") == "1",
            "First start: confirming the notice remembers it");

        var lobby = _main.Lobby;
        lobby.AboutButton.EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(4);
        var about = lobby.AboutDialog;
        var aboutTexts = Labels(about).Select(l => l.Text).ToList();
        // The dialog shows BuildVersion, while the lobby label checked at the end uses Version.
        Check(about.Visible && aboutTexts.Contains(Localization.T("about.version", GameInfo.BuildVersion))
                && aboutTexts.Contains(Localization.T("about.publisher", "Studio SOLVENO")) && aboutTexts.Contains(Localization.T("about.donation"))
                && aboutTexts.Contains(Localization.T("about.setting")) && aboutTexts.Contains(Localization.T("about.engine"))
                && aboutTexts.Contains(Localization.T("about.licenses")),
            "First start: \"About Terrain\" shows version, publisher, setting, donation, engine and license notes");
        var creditCount = UnitPhotos.Credits().Count;
        // Every credit must appear as its own label holding a spaced en dash and ".jp" in any
        // case, so the count of such labels must equal the number of credits, which must be at
        // least 31.
        Check(creditCount >= 31 && aboutTexts.Count(t => t.Contains(" – ") && t.Contains(".jp", StringComparison.OrdinalIgnoreCase)) == creditCount,
            $"First start: \"About Terrain\" lists the {creditCount} photo credits");
        await Shot("firststart_about");
        about.Hide();
        Check(lobby.VersionLabel.Text == Localization.T("about.version", GameInfo.Version), "First start: the lobby shows the version");
    }

    private async Task ReplayAsync()
    {
        // Normal animation speed keeps the one-second waits and the 90-second deadline below
        // meaningful.
        GameScreen.AnimationSpeed = 1f;
        await Frames(3);
        const int replayWidth = 14, replayHeight = 12;
        // 14 x 12 = 168 cells of flat sand, so terrain cannot affect movement or fire.
        var terrain = Enumerable.Repeat(new Tile(TerrainType.SandDesert, Elevation.Flat), replayWidth * replayHeight).ToArray();
        var slots = new[] { Nation.Ukraine, Nation.Russia }.Select((n, i) => new MapPlayerSlot(i, n, 0, "#2f6fd0", $"P{i}")).ToList();
        slots[1] = slots[1] with { DefaultColor = "#d04040" };   // enemies need their own colour
        var units = new[]
        {
            new MapUnit("ua_t64bv", 5, 3, 0),   new MapUnit("ru_t72b3", 6, 3, 1),
            new MapUnit("ua_infantry", 5, 8, 0), new MapUnit("ru_infantry", 6, 8, 1),
            new MapUnit("ua_engineers", 2, 5, 0),
            new MapUnit("ua_infantry", 9, 9, 0), new MapUnit("ua_infantry", 0, 11, 0),
            new MapUnit("ru_infantry", 13, 0, 1),
        };
        var buildings = new[] { new MapBuilding(BuildingType.Factory, 0, 0, 0), new MapBuilding(BuildingType.Factory, 13, 11, 1), new MapBuilding(BuildingType.Depot, 9, 7, null) };
        var map = new GameMap("replay", "Replay", replayWidth, replayHeight, terrain, slots, buildings, units);

        var configs = slots.Select((s, i) => new PlayerConfig(s.DefaultName, s.Nation, s.DefaultColor, i == 0 ? ControllerType.Human : ControllerType.LlmAi)).ToList();
        var engine = new GameEngine(map, configs, UnitCatalog.All);
        // The engine built here only seeds the snapshot; the resumed game gets its own engine, so
        // units are found again below by type or position.
        engine.Units.First(u => u.Position == HexCoord.FromOffset(5, 8)).Health = 1;   // the soldier dies within the round
        var mineCell = HexCoord.FromOffset(1, 7);                                       // an enemy mine for the engineers to scan
        Check(engine.PlaceMine(mineCell, 1) is not null, "Replay: an enemy mine lies near the engineers");
        var snapshot = engine.CreateSnapshot();
        var players = configs.Select(p => new StoredPlayerConfig(p.Name, p.Color, p.Controller)).ToList();
        var saved = new SavedGame("replay-test", map.Id, snapshot.Round, DateTime.UtcNow, snapshot.ToJson(), players);

        // An empty dictionary of language model players is passed, so the side marked Llm has no
        // configured model here.
        _main.ContinueGame(saved, map, new SlotSelection(configs, players, new Dictionary<int, LlmPlayer>()));
        await WaitUntil(() => PlanningStarted(), 120, "the planning");
        await Frames(3);
        var game = Game;
        var shared = game.SharedEngine;
        var tank = shared.Units.First(u => u.Type.Id == "ua_t64bv");
        // Found by the cell where it was placed, the same cell whose health was set to 1.
        var soldier = shared.Units.First(u => u.Position == HexCoord.FromOffset(5, 8));
        var origin = tank.Position;
        var destination = HexCoord.FromOffset(3, 3);
        var tankHealth = tank.Health;

        Check(game.PartForTest == 0 && game.PlanForTest.Phase == GamePhase.Movement, "Replay: the human plans the movement half");
        await game.CommandForTest(new MoveCommand(tank.Id, destination));
        await game.CommandForTest(new MoveCommand(soldier.Id, HexCoord.FromOffset(4, 9)));
        var infantry = shared.Units.First(u => u.Position == HexCoord.FromOffset(9, 9));
        var depot = shared.Buildings.Single(b => b.Position == HexCoord.FromOffset(9, 7));
        await game.CommandForTest(new MoveCommand(infantry.Id, depot.Position));
        // The second and a fraction lets any premature capture show before the depot's owner is
        // checked.
        await Seconds(1.2f);
        Check(depot.Owner is null, "Conquest: the depot is still neutral while the human plans");
        // Baseline of capture sounds; the loop and the end check compare against it to tell that
        // the depot was taken during execution.
        var captures = _main.Audio.PlayCounts.GetValueOrDefault("capture");
        Check(OriginDistance(tank.Id, destination) < 0.3f, "Replay: the plan shows the tank where the human put it");
        await game.ConfirmPlanForTest();
        var projector = _main.Audio.PlayCounts.GetValueOrDefault("projector");
        var backAtStart = false;
        var shot = false;
        var pictured = false;
        // Stays null until the first new capture sound, then records once whether at that moment
        // both replays were done, none was running, the tank stood at its destination and the dead
        // soldier's node was gone.
        bool? consolidatedFirst = null;
        // Deadline of 90 seconds of engine ticks for the whole execution.
        var end = Time.GetTicksMsec() + 90_000;
        var started = false;                   // the execution must start before it counts as finished
        while (Time.GetTicksMsec() < end)
        {
            await Frames(1);
            // Set once execution is seen, so the break below cannot fire before execution begins.
            started |= game.IsExecuting;
            // Checked every frame: the takeover flashes by within a fraction of a second.
            if (consolidatedFirst is null && _main.Audio.PlayCounts.GetValueOrDefault("capture") > captures)
                consolidatedFirst = game.ReplaysForTest == 2 && !game.ReplayingForTest.HasValue && OriginDistance(tank.Id, destination) < 0.3f
                    && game.UnitNodePositionForTest(soldier.Id) is null;
            if (started && !game.IsExecuting)
                break;
            // While the tank's replay runs, one banner screenshot is taken after 0.3 s, and
            // reaching within 0.05 of its start cell marks the back-up step.
            if (game.ReplayingForTest == tank.Id)
            {
                if (!pictured) { pictured = true; await Seconds(0.3f); await Shot("replay_1_banner"); }
                if (OriginDistance(tank.Id, origin) < 0.05f)
                {
                    if (!backAtStart)
                        await Shot("replay_2_back_at_start");
                    backAtStart = true;
                    // The shot sound has to be heard at some frame while the tank stands back at
                    // its origin.
                    shot |= _main.Audio.PlayCounts.GetValueOrDefault("shot") > 0;
                }
            }
        }
        await Frames(5);
        await Shot("replay_3_after");

        Check(game.ReplaysForTest == 2, $"Replay: both units that were shot at are replayed ({game.ReplaysForTest})");
        Check(_main.Audio.PlayCounts.GetValueOrDefault("projector") >= projector + 2,
            "Replay: the film projector runs for each");
        Check(backAtStart, "Replay: the tank backs up to where it started");
        Check(shot, "Replay: the shot is fired while it stands there");
        var after = shared.FindUnit(tank.Id);
        // The tank must have lost health yet still end at the human's destination, both in the
        // engine and on screen.
        Check(after is not null && after.Position == destination && after.Health < tankHealth && OriginDistance(tank.Id, destination) < 0.3f,
            "Replay: the tank survives, makes its move again and ends where the human put it");
        Check(shared.FindUnit(soldier.Id) is null && game.UnitNodePositionForTest(soldier.Id) is null,
            "Replay: the unit that is destroyed makes no move and is gone");
        Check(game.OrphanUnitModelsForTest.Count == 0, "Replay: no orphan models");
        Check(depot.Owner == 0 && _main.Audio.PlayCounts.GetValueOrDefault("capture") > captures,
            "Conquest: the depot falls right after the moves of the same half");
        await Shot("conquest_at_once");
        // Passes only if the capture sound came after the consolidated state described where the
        // flag is declared.
        Check(consolidatedFirst is true, $"Conquest: it is animated only after the consolidation ({consolidatedFirst})");

        await WaitUntil(() => ActionHalfStarted(), 120, "the action half");
        await Frames(3);
        var engineers = game.Engine.Units.First(u => u.Type.Id == "ua_engineers");
        // Before the scan the mine, placed for side 1, must be invisible to this engine and absent
        // from the board.
        Check(game.Engine.MineAt(mineCell) is null && game.Board.MineCount == 0, "Scan: the mine is unknown before the scan");
        await game.CommandForTest(new ScanMinesCommand(engineers.Id));
        await Seconds(4);
        await Shot("scan_at_once");
        var mine = game.Engine.MineAt(mineCell);
        Check(mine is not null && game.Engine.IsMineVisible(mine, 0) && game.Board.MineCount == 1,
            "Scan: the find shows at once, while the human is still planning");
        // After a scan the reset button is disabled; the reset is still forced through the test
        // hook to show the find survives it.
        Check(game.ResetPlanButtonForTest.Disabled, "Scan: a scan cannot be taken back");
        await game.ResetPlanForTest();
        await Frames(3);
        // The planning board must also refuse a second scan by the same engineers.
        Check(game.Board.MineCount == 1 && !game.PlanForTest.Board.CanScanMines(game.PlanForTest.Board.FindUnit(engineers.Id)),
            "Scan: resetting keeps the scan and its find");

        _main.Audio.PlayCounts.GetValueOrDefault("click");
        await game.ConfirmPlanForTest();
        await WaitUntil(() => NextRoundStarted(), 120, "the next round");
        await Frames(3);
        // Read from the shared engine, so the find must have carried into the next round's state,
        // visible to side 0.
        var remembered = shared.MineAt(mineCell);
        Check(remembered is not null && shared.IsMineVisible(remembered, 0), "Scan: the find stays known after the round");
    }

    /// <summary>The first planning of a movement half is open on the game screen.</summary>
    private bool PlanningStarted() => _main.Game is { IsPlanning: true, PartForTest: 0 };

    /// <summary>The human plans the action half.</summary>
    private bool ActionHalfStarted() => _main.Game is { IsPlanning: true, PartForTest: 1 };

    /// <summary>After the action half the movement half of the next round opens its planning.</summary>
    private bool NextRoundStarted() => PlanningStarted();

    /// <summary>
    /// How far the unit's model stands from the centre of the hex, along the ground; the model's
    /// height does not count. A unit without a model is infinitely far.
    /// </summary>
    private float OriginDistance(int unitId, HexCoord hex)
    {
        if (Game.UnitNodePositionForTest(unitId) is not { } at) return float.PositiveInfinity;
        var centre = HexLayout.Center(hex);
        return new Vector2(at.X - centre.X, at.Z - centre.Z).Length();
    }

    /// <summary>
    /// The store pictures of the special abilities, on river_crossing with every seat human and a
    /// Ukrainian truck, a second engineer team and a Russian mine added: the truck carrying
    /// infantry, the engineer's symbols over a damaged tank and the bridge, the bridge it blew up,
    /// and the mine the second team's scan finds.
    /// </summary>
    private async Task SpecialAsync()
    {
        GameScreen.AnimationSpeed = 1f;
        await Frames(3);
        var source = _main.Maps.First(m => m.Id == "river_crossing");
        // Open land next to the bridge on the Ukrainian side, with nothing standing on it.
        bool Free(HexCoord h) => source.Contains(h) && !Rules.IsWater(source[h].Terrain) && source[h].Terrain != TerrainType.Bridge
            && source[h].Elevation < Elevation.Mountain
            && !source.Units.Any(u => HexCoord.FromOffset(u.Col, u.Row) == h) && !source.Buildings.Any(b => HexCoord.FromOffset(b.Col, b.Row) == h);
        var rider = source.Units.First(u => u.Owner == 0 && u.TypeId == "ua_infantry");
        var truckAt = source.NeighborsOf(HexCoord.FromOffset(rider.Col, rider.Row)).First(Free);
        var bridge = source.AllHexes().First(h => source[h].Terrain == TerrainType.Bridge
            && source.NeighborsOf(h).Any(n => Free(n) && n != truckAt && n.Col < h.Col));
        var scanAt = source.AllHexes().First(h => Free(h) && h != truckAt && h.DistanceTo(bridge) >= 3
            && source.NeighborsOf(h).Count(n => Free(n) && n != truckAt) >= 2 && h.Col < bridge.Col);
        var mineAt = source.NeighborsOf(scanAt).First(n => Free(n) && n != truckAt);
        var units = source.Units.Append(new MapUnit("ua_kraz", truckAt.Col, truckAt.Row, 0))
            .Append(new MapUnit("ua_engineers", scanAt.Col, scanAt.Row, 0)).ToList();
        var map = new GameMap(source.Id, source.Name, source.Width, source.Height, source.Tiles.ToArray(),
            source.Players, source.Buildings, units, new[] { new MapMine(mineAt.Col, mineAt.Row, 1) });
        _main.StartGame(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList());
        await WaitForHumanInput(240f);
        var engine = Game.Engine;

        // The truck: the infantry next to it climbs aboard in the movement phase.
        var truck = engine.Units.First(u => u.Type.Id == "ua_kraz");
        var infantry = engine.Units.First(u => u.Position == HexCoord.FromOffset(rider.Col, rider.Row));
        await Game.CommandForTest(new MoveCommand(infantry.Id, truck.Position));
        await AwaitIdle();
        Check(truck.Cargo.Any(c => c.Id == infantry.Id), "Special: the infantry rides in the truck");
        Game.FocusForTest(truck.Position, 14f, -50f);
        await Click(truck.Position);
        await Seconds(0.5f);
        await Shot("special_truck_cargo");

        // The engineers and their symbols: the turn goes round to the Ukrainian action phase, the
        // team stands at the bridge and a damaged tank beside it.
        while (engine.Phase != GamePhase.Action || engine.CurrentPlayer.Index != 0)
        {
            Game.EndTurnButton.EmitSignal(BaseButton.SignalName.Pressed);
            await Frames();
            await WaitForHumanInput(240f);
        }
        var engineer = engine.Units.First(u => u.Owner == 0 && u.Type.Class == UnitClass.Engineer && u.Position != scanAt);
        var tank = engine.Units.First(u => u.Owner == 0 && u.Type.Class == UnitClass.Tank);
        engineer.Position = engine.Map.NeighborsOf(bridge).First(n => Free(n) && n != truckAt && n.Col < bridge.Col && !engine.UnitsAt(n).Any());
        tank.Position = engine.Map.NeighborsOf(engineer.Position).First(n => Free(n) && n != truckAt && n != mineAt && !engine.UnitsAt(n).Any());
        tank.Health = tank.Type.MaxHealth / 2;
        Game.RefreshForTest();
        Game.FocusForTest(engineer.Position, 14f, -50f);
        await Frames(2);
        await Click(engineer.Position);
        await Seconds(0.5f);
        Check(Game.EngineerWrenchCount > 0 && Game.WorkHexes.Contains(bridge),
            $"Special: the engineer shows the wrench over the tank and the bridge it can blow up ({Game.EngineerWrenchCount} wrenches)");
        await Shot("special_engineer_wrench");

        // The bridge: a double click on it blows it up.
        await Click(bridge, doubleClick: true);
        await AwaitIdle();
        await Seconds(1f);
        Check(engine.IsBridgeDestroyed(bridge), "Special: the engineer blows up the bridge");
        Game.FocusForTest(bridge, 14f, -50f);
        await Frames(4);
        await Shot("special_bridge_destroyed");

        // The scan: the second team finds the Russian mine.
        var scanner = engine.Units.First(u => u.Position == scanAt && u.Type.Class == UnitClass.Engineer);
        Game.FocusForTest(scanAt, 16f, -55f);
        await Frames(2);
        await Game.CommandForTest(new ScanMinesCommand(scanner.Id));
        await Seconds(1.5f);
        var mine = engine.MineAt(mineAt);
        Check(mine is not null && engine.IsMineVisible(mine, 0) && Game.Board.MineCount == 1, "Special: the scan shows the enemy mine");
        await Shot("special_mine_scan");
    }

    /// <summary>
    /// Depth-first walk of all descendants: each child contributes itself when it is a Label,
    /// followed by the labels beneath it.
    /// </summary>
    private static IEnumerable<Label> Labels(Node node) =>
        node.GetChildren().SelectMany(child =>
            (child is Label label ? new[] { label } : Enumerable.Empty<Label>()).Concat(Labels(child)));

    private static bool UnitPhotosHas(string id) => UnitPhotos.For(id) is not null;

    /// <summary>
    /// Two levels above the project's resource folder, then web/shots.
    /// </summary>
    private static string StoreFolder =>
        Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "..", "web", "shots"));

    private async Task StoreShotsAsync()
    {
        _storeMode = true;
        Directory.CreateDirectory(StoreFolder);
        // Keys are the shot names used by the later scenarios, values are the motifs; the final
        // check expects every value to be in _storeSaved.
        foreach (var (shotName, gallery) in new[]
        {
            ("route_preview", "01_movement_range"),
            ("07_attack_preview", "02_attack_preview"),
            ("06_artillery_forest", "03_artillery"),
            ("effects_explosion_early", "04_explosion"),
            ("09_build_dialog", "05_factory_build"),
            ("special_bridge_destroyed", "09_bridge"),
            ("special_engineer_wrench", "10_engineer_symbols"),
            ("special_mine_scan", "11_mine_scan"),
            ("special_truck_cargo", "12_truck_cargo"),
            ("objectives_start", "14_objectives"),
        })
            _storeNames[shotName] = gallery;

        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        DisplayServer.WindowSetSize(new Vector2I(1920, 1080));
        Localization.Language = "en";
        _main.Database.SetSetting("language", "en");
        GameScreen.SimpleGraphics = false;
        _main.ShowLobby();
        await Frames(6);
        var windowSize = DisplayServer.WindowGetSize();
        // The requested size is checked because the window may not get the size it asked for.
        Check(windowSize == new Vector2I(1920, 1080), $"Store pictures: the window is 1920 x 1080 ({windowSize})");
        _main.Lobby.SelectMap("steppe_river");
        await Seconds(3f);
        await StoreShot("06_lobby");

        foreach (var id in new[] { "steppe_river", "black_sea_coast", "eastern_ridges", "frontier" })
        {
            var map = _main.Maps.First(m => m.Id == id);
            // Every slot is human, so the game waits for input instead of playing any turn itself.
            _main.StartGame(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList(), null, null);
            await WaitForHumanInput(240f);
            Game.ShowNothingForTest();
            // The camera centres on the map's middle cell, with the zoom distance scaled by the
            // map width.
            Game.Rig.FocusOn(HexLayout.Center(HexCoord.FromOffset(map.Width / 2, map.Height / 2)), 0.5f, map.Width * 0.95f, 0f, -58f);
            await Seconds(1.5f);
            await StoreShot("07_map_" + id);
            // The wide picture is taken once, from the first map's view.
            if (id == "steppe_river")
                await WideShot("hero_3840x1240", new Vector2I(3840, 1240));
        }

        _main.ShowLobby();
        await Frames(3);
        await ScenarioAsync();
        _main.ShowLobby();
        await Frames(3);
        await HealthPreviewAsync();
        _main.ShowLobby();
        await Frames(3);
        await SpecialAsync();
        _main.ShowLobby();
        await Frames(3);
        await EffectsAsync();
        _main.ShowLobby();
        await Frames(3);
        await ObjectivesAsync();
        // These two run without returning to the lobby first.
        await StoreReasoningAsync();
        await StoreLlmVictoryAsync();

        var missing = _storeNames.Values.Where(g => !_storeSaved.Contains(g)).ToList();
        Check(missing.Count == 0, $"Store pictures: every motif was taken ({_storeSaved.Count} saved; missing: {string.Join(", ", missing)})");
    }

    private async Task StoreShot(string gallery)
    {
        // Registering the gallery name under itself puts it among the expected motifs, so the
        // final check covers it too.
        _storeNames[gallery] = gallery;
        await Shot(gallery);
    }

    private async Task WideShot(string name, Vector2I size)
    {
        // A separate viewport sharing the scene's World3D renders the same world at the wide size,
        // independent of the window.
        var viewport = new SubViewport
        {
            Size = size,
            World3D = GetViewport().World3D,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            Msaa3D = Viewport.Msaa.Msaa4X,
        };
        // The field of view is narrowed to 0.62 of the main camera's; Current makes it this
        // viewport's camera.
        var camera = new Camera3D { Fov = Game.Rig.Camera.Fov * 0.62f, Far = Game.Rig.Camera.Far, Current = true };
        viewport.AddChild(camera);
        AddChild(viewport);
        // Set only after the viewport has joined the tree, since a global transform needs the node
        // to be inside it; it copies the main camera's position and direction.
        camera.GlobalTransform = Game.Rig.Camera.GlobalTransform;
        await Frames(4);
        // After a few frames, waiting for FramePostDraw ensures the texture holds a fully drawn
        // frame before it is read.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var image = viewport.GetTexture().GetImage();
        image.SavePng(Path.Combine(StoreFolder, name + ".png"));
        // The size is checked on the read image, so a render at any other size fails.
        Check(image.GetWidth() == size.X && image.GetHeight() == size.Y, $"Store pictures: the wide picture is {size.X} x {size.Y}");
        viewport.QueueFree();
    }
}
