/*
 * Drives a running game through scripted test scenarios and records each outcome with Check.
 * PlayUntilEndAsync plays whole rounds, buying units for human players and waiting out computer
 * players. CaptureHeadquartersAsync moves units by hand to stage a headquarters conquest, and
 * SelectUnit helps it pick a unit that stands inside a building. CameraAsync sends synthetic
 * mouse, key and gesture events to the camera rig. BoardsAsync starts every map and photographs
 * it, and PerformanceAsync builds a 40 x 40 test map and calls MeasureAsync to time frames in both
 * graphics modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

public partial class AutoTest
{
    // Out of the build: written for another game's economy (money, food, buy buttons), which
    // ScenarioAsync (AutoTest.Scenario.cs) replaces; nothing calls it.
#if PLAY_UNTIL_END
    /// <summary>
    /// Each pass of the loop handles one turn of the current player; guard caps the loop at 40
    /// passes, so a game that never ends stops the loop and fails the final Check instead of
    /// hanging.
    /// </summary>
    private async Task PlayUntilEndAsync(GameEngine engine)
    {
        for (int guard = 0; engine.Phase != GamePhase.Ended && guard < 40; guard++)
        {
            PlayerState player = engine.CurrentPlayer;
            FillSlots(player);
            if (player.Controller == ControllerType.Human)
            {
                // A human turn opens with the handover scene, then the loop polls every 2 frames
                // and waits out animations until the engine reaches the action phase or the game
                // has ended.
                await Scenes.NextTurn.ShowAsync(this, player);
                do
                {
                    await Frames(2);
                    if (Game.Busy)
                        await AwaitIdle();
                } while (engine.Phase != GamePhase.Action && engine.Phase != GamePhase.Ended);

                // Buys go on while any of money, food or ammunition is at least 30 and more than
                // one player is alive, but at most 16 times per turn, so a purchase that spends
                // nothing cannot loop forever.
                int spares = 16;
                while ((player.Money >= 30 || player.Foodstuffs >= 30 || player.Ammunition >= 30)
                       && engine.Players.Count(p => p.IsAlive) > 1 && spares-- > 0)
                {
                    // A purchase can pass the turn to another player, and that player's handover
                    // scene must be shown before the next buy.
                    if (engine.CurrentPlayer != player)
                    {
                        await Scenes.NextTurn.ShowAsync(this, engine.CurrentPlayer);
                        do
                        {
                            await Frames(2);
                            if (Game.Busy)
                                await AwaitIdle();
                        } while (engine.Phase != GamePhase.Action && engine.Phase != GamePhase.Ended);
                    }
                    await BuyUnitAsync();
                    do
                    {
                        await Frames(4);
                        if (Game.Busy)
                            await AwaitIdle();
                    } while (engine.Phase != GamePhase.Action && engine.Phase != GamePhase.Ended);
                }
                // One last purchase is made only when production slots are blocked and the buy
                // controls are still open for the same human player.
                if (engine.Phase != GamePhase.Ended && engine.CurrentPlayer == player
                    && player.Controller == ControllerType.Human && BlockedProductionSlots().Count > 0
                    && Game.PredictorBox.Visible && !Game.BuyButton.Disabled)
                    await BuyUnitAsync();
            }
            else
            {
                // A computer player moves by itself, so the test only polls every 5 frames until
                // the turn passes or the game ends; continue skips the end-turn press, which
                // belongs to human turns.
                do
                {
                    await Frames(5);
                    if (Game.Busy)
                        await AwaitIdle();
                } while (engine.Phase != GamePhase.Ended && engine.CurrentPlayer == player);
                continue;
            }
            // Every unit of the player that has not moved is marked as moved before the end-turn
            // button is pressed.
            foreach (var u in engine.Units)
                if (u.Owner == player.Index && !u.HasMoved)
                    u.HasMoved = true;
            ((Button)Game.EndTurnButton).EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(1);
        }
        Check(engine.Phase == GamePhase.Ended, "The rounds end after 20 or fewer turns");
    }
#endif

    /// <summary>The statistics are checked, then Ukrainian infantry conquers the enemy headquarters.</summary>
    private async Task CaptureHeadquartersAsync(GameEngine engine)
    {
        // First throws if player 1 has no headquarters, and the infantry lookup throws with a
        // message if player 0 has no unmoved infantry, so the conquest cannot run without its actors.
        BuildingState hq = engine.Buildings.First(b => b.Type == BuildingType.Headquarters && b.Owner == 1);
        UnitState infantry = engine.Units.FirstOrDefault(u => u.Owner == 0 && u.Type.Class == UnitClass.Infantry
                                                              && !u.HasMoved)
                             ?? throw new InvalidOperationException("No Ukrainian infantry is left for step 8.");

        string stats = Game.StatsText;
        // With nothing selected the window shows the statistics of all players.
        Check(engine.Players.All(p => stats.Contains(p.Name))
              && stats.Contains($"{Localization.T("stats.kills")}: {engine.Players[0].Kills}"),
          "Rule 3: with nothing selected the window shows the statistics of all players");
        await Shot("10_player_stats");

        // Rules 7-8: the enemy headquarters cannot be looked into, and a tank cannot enter it.
        await Click(hq.Position);
        Check(Game.PanelText.Contains(Localization.T("panel.locked")) && Game.SlotGrid.GetChildCount() == 0,
            "Rule 8: the enemy headquarters cannot be looked into");
        // The tank check is optional: it runs only if player 0 still has an unmoved tank, which is
        // selected and then checked for a path that ends on the headquarters hex.
        UnitState tank = engine.Units.FirstOrDefault(u => u.Owner == 0 && u.Type.Class == UnitClass.Tank
                                                     && !u.HasMoved);
        if (tank != null)
        {
            await Click(tank.Position);
            Check(!Game.CurrentReach.Paths.ContainsKey(hq.Position),
                "Rule 7: a tank cannot enter the enemy headquarters");
            await Click(hq.Position);
        }

        // free is gathered once, before any unit moves, so each placement checks UnitsAt again;
        // without that check two units could be put on the same hex.
        List<HexCoord> free = engine.Map.AllHexes().Where(h => !engine.UnitsAt(h).Any() && engine.BuildingAt(h) == null).ToList();
        // Every enemy unit goes to the first free hex more than 14 hexes from the headquarters
        // whose terrain it can enter (cost not int.MaxValue); First throws if no such hex is left.
        foreach (UnitState enemy in engine.Units.Where(u => u.Owner == 1).ToList())
            enemy.Position = free.First(h => h.DistanceTo(hq.Position) > 14 && !engine.UnitsAt(h).Any()
                                               && enemy.Type.CostToEnter(engine.Map[h].Terrain, engine.Map[h].Elevation) != Rules.Impassable);
        // The infantry goes to a hex next to the headquarters (distance 1) that it can enter, so
        // the headquarters is in reach on its next move.
        infantry.Position = free.First(h => h.DistanceTo(hq.Position) == 1 && !engine.UnitsAt(h).Any()
                                             && infantry.Type.CostToEnter(engine.Map[h].Terrain, engine.Map[h].Elevation) != Rules.Impassable);
        // The positions were changed directly on the engine, so the screen is refreshed before the
        // next click reads it.
        Game.RefreshForTest();

        // Infantry walks into the headquarters, but there is no capture step any more.
        await Click(infantry.Position);
        Check(Game.CurrentReach.Paths.ContainsKey(hq.Position), "Step 8: infantry can enter the enemy headquarters");
        await Click(hq.Position, true);
        await AwaitIdle();
        Check(infantry.Position == hq.Position && engine.IsConquering(infantry),
            "Step 8: infantry stands in the enemy headquarters and conquers it");
        // The enemy's action round comes before the conquest is counted, so the headquarters still
        // belongs to Russia.
        Game.EndTurnButton.EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(2);
        // Ending the turn lets player 1 act; the wait lasts until player 0 is back in the action
        // phase with no animation running, and fails after 120 seconds.
        await WaitUntil(() => engine.Phase == GamePhase.Action && !Game.Busy && engine.CurrentPlayer.Index == 0,
            120f, "the action round");
        Check(engine.BuildingAt(hq.Position).Owner == 1,
            "Step 8: the headquarters still stands before the enemy's action turn");
        // The infantry now stands inside the headquarters, so it must be picked through its slot
        // and not by a plain hex click.
        await SelectUnit(engine, infantry);
        Check(Game.PanelText.Contains(Localization.T("panel.conquering")),
            "Step 8: the infantry shows that it is conquering");
        // The action list passes if it is empty or if none of its buttons carries the text of the
        // old action.
        Check(Game.ActionsBox.GetChildCount() == 0 || Game.ActionsBox.GetChildren().OfType<Button>()
              .All(b => b.Text != "Einnehmen"), "Rule 6: there is no capture action any more");
        await Shot("10_conquering");

        Game.EndTurnButton.EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(2);
    }

    /// <summary>Selects a unit by clicking its hex; standing inside a building it takes the unit's own slot.</summary>
    private async Task SelectUnit(GameEngine engine, UnitState unit)
    {
        // A unit on open ground is selected by the hex click alone.
        BuildingState building = engine.BuildingAt(unit.Position);
        if (building == null)
        {
            await Click(unit.Position);
            return;
        }
        await Click(unit.Position);
        // For a locked building the slot index comes from matching the unit's Id in SlotUnits;
        // otherwise it is the unit's place in the engine's slot layout array. If the unit is not
        // found the index is -1, and ElementAt then throws.
        int slot = Game.IsLocked(building) ? Game.SlotUnits(building).FindIndex(u => u.Id == unit.Id)
            : Array.IndexOf(engine.SlotLayout(building.Position), unit);
        Game.SlotGrid.GetChildren().OfType<Button>().ElementAt(slot).EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(2);
    }

    /// <summary>The camera can be moved with the mouse and with the keyboard.</summary>
    private async Task CameraAsync()
    {
        // The synthetic events all use the fixed screen point 600, 450 as their position.
        CameraRig rig = Game.Rig;
        Vector2 center = new Vector2(600, 450);

        await Seconds(0.3f);
        Vector3 before = rig.Position;
        UnitState selected = Game.SelectedUnit;
        string panel = Game.PanelText;
        MouseButton held = MouseButton.None;
        // Press remembers the button so that Move can set the matching button mask while dragging.
        void Press(MouseButton button, bool pressed)
        {
            held = button;
            Push(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = center });
        }
        void Move(Vector2 delta)
        {
            // The shift turns the button number into Godot's mask bit: Left 1 gives 1, Right 2
            // gives 2, Middle 3 gives 4.
            Push(new InputEventMouseMotion { ButtonMask = (MouseButtonMask)(1 << ((int)held - 1)),
                Relative = delta, Position = center + delta });
        }
        Press(MouseButton.Left, true);
        Move(new Vector2(4, 0));
        Move(new Vector2(-120, 60));
        Press(MouseButton.Left, false);
        await Frames(2);
        // A left drag must move the rig but leave the selection and the panel text as they were
        // before.
        Check(rig.Position != before && Game.SelectedUnit == selected && Game.PanelText == panel,
            "F1: left mouse drag moves the camera without selecting anything");

        float yaw = rig.Yaw;
        Press(MouseButton.Right, true);
        Move(new Vector2(150, 0));
        Press(MouseButton.Right, false);
        await Frames(2);
        Check(!Mathf.IsEqualApprox(rig.Yaw, yaw), "F1: right mouse drag rotates the camera");
        yaw = rig.Yaw;
        Press(MouseButton.Middle, true);
        Move(new Vector2(150, 0));
        Press(MouseButton.Middle, false);
        await Frames(2);
        Check(!Mathf.IsEqualApprox(rig.Yaw, yaw), "F1: middle mouse drag rotates the camera");

        // The zoom is measured only once the rig is at rest, so motion left over from the drags
        // cannot change Distance during the check.
        await WaitUntil(rig.IsSteady, 10, "the camera to come to rest");
        float distance = rig.Distance;
        Press(MouseButton.WheelUp, true);
        Press(MouseButton.WheelUp, false);
        // The wheel zoom is given 0.6 seconds and must cut the distance by more than 1 unit.
        await Seconds(0.6f);
        Check(rig.Distance < distance - 1f, $"F1: the mouse wheel zooms the camera ({distance:F1} -> {rig.Distance:F1})");

        // Zooming is also possible with the keyboard.
        float beforeKey = rig.Distance;
        Push(new InputEventKey { Pressed = true, Keycode = Key.Plus });
        Push(new InputEventKey { Pressed = false, Keycode = Key.Plus });
        await Frames(2);
        float afterPlus = rig.Distance;
        Push(new InputEventKey { Pressed = true, Keycode = Key.KpSubtract });
        Push(new InputEventKey { Pressed = false, Keycode = Key.KpSubtract });
        await Frames(2);
        // The Plus key must zoom in, and the keypad minus key must zoom back out from that point.
        Check(afterPlus < beforeKey && rig.Distance > afterPlus, "F1: + zooms in and - zooms out");

        // A scroll gesture zooms as well.
        float beforePan = rig.Distance;
        // A pan gesture with a positive vertical delta must increase the distance, that is, zoom
        // out.
        Push(new InputEventPanGesture { Position = center, Delta = new Vector2(0, 2) });
        await Frames(2);
        Check(rig.Distance > beforePan, "F1: a scroll gesture zooms the camera too");

        // Arrow holds all given keys for 6 frames and releases them in reverse order, so a
        // modifier pressed first, such as Ctrl, is released last.
        async Task Arrow(params Key[] keys)
        {
            foreach (Key key in keys)
                Push(new InputEventKey { Pressed = true, Keycode = key });
            await Frames(6);
            foreach (Key key in keys.Reverse())
                Push(new InputEventKey { Pressed = false, Keycode = key });
        }
        await Arrow(Key.Left);
        Vector3 panned = rig.Position;
        await Arrow(Key.Right);
        // The check compares the position after Left with the position after Right, so it needs
        // only the Right press to move the rig by more than 1 unit.
        Check(panned.DistanceTo(rig.Position) > 1f, $"F1: arrow keys move the camera ({panned} -> {rig.Position})");
        float turnedFrom = rig.Yaw;
        Vector3 standing = rig.Position;
        await Arrow(Key.Ctrl, Key.Right);
        // Ctrl with an arrow must turn the yaw by more than 0.1 while the rig moves less than
        // 0.01.
        Check(Mathf.Abs(rig.Yaw - turnedFrom) > 0.1f && standing.DistanceTo(rig.Position) < 0.01f,
            $"F1: Ctrl + arrow keys rotate without moving ({turnedFrom:F2} -> {rig.Yaw:F2})");
    }

    /// <summary>Every map plays a game turn and each hex can be inspected.</summary>
    private async Task BoardsAsync()
    {
        // The animation speed is raised before the maps are played.
        GameScreen.AnimationSpeed = 4f;
        await Frames(3);
        foreach (GameMap map in _main.Maps)
        {
            // Every slot is made human, so ending the first turn must hand over to another human;
            // this is the hot seat check.
            var players = map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList();
            _main.StartGame(map, players);
            await WaitForHumanInput();
            int first = Game.Engine.CurrentPlayer.Index;
            Game.EndTurnButton.EmitSignal(BaseButton.SignalName.Pressed);
            await Frames(2);
            await WaitForHumanInput();
            Check(Game.Engine.CurrentPlayer.Index != first
                  && Game.Engine.CurrentPlayer.Controller == ControllerType.Human,
                "F2: hot seat turn passes to the next human on " + map.Id);
            // The stamp check runs only on maps that have a unit of type ua_magura.
            UnitState magura = Game.Engine.Units.FirstOrDefault(u => u.Type.Id == "ua_magura");
            if (magura != null)
            {
                await Click(magura.Position);
                Check(Game.UnitPhotoForTest != null && Game.UnitPhotoCreditForTest.Contains("stamp"),
                    "MAGURA V5 shows the stamp, labeled as a stamp (" + Game.UnitPhotoCreditForTest + ")");
                await Shot("magura_panel");
            }
            HexCoord middle = HexCoord.FromOffset(map.Width / 2, map.Height / 2);
            // The overview shot looks at the middle hex from distance 34 on maps up to 20 hexes
            // wide, and from 95 on wider maps.
            Game.Rig.FocusOn(HexLayout.Center(middle), 0, map.Width <= 20 ? 34 : 95, 0f);
            await Seconds(0.3f);
            await Shot("map_" + map.Id);
            // The close-up aims at the hex one third across and halfway down, at distance 18.
            Game.FocusForTest(HexCoord.FromOffset(map.Width / 3, map.Height / 2), 26);
            Game.Rig.FocusOn(HexLayout.Center(HexCoord.FromOffset(map.Width / 3, map.Height / 2)), 0.5f, 18, 0f);
            await Seconds(0.3f);
            await Shot("close_" + map.Id);
        }
        // This check always passes and records how many maps were rendered.
        Check(true, $"{_main.Maps.Count} maps were rendered");
    }

    /// <summary>The 60x60 start view and a 40x40 stress map with 100 units, each in full and simple graphics.</summary>
    private async Task PerformanceAsync()
    {
        // Measuring must not be limited to the refresh rate of the monitor.
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled, 0);
        await Frames(3);

        // The 40 x 40 map copies a window of steppe_river starting at offset 10,10, so tile q,r
        // comes from source q+10,r+10.
        Tile[] tiles = new Tile[40 * 40];
        GameMap source = _main.Maps.First(m => m.Id == "steppe_river");
        for (int r = 0; r < 40; r++)
            for (int q = 0; q < 40; q++)
                tiles[r * 40 + q] = source.At(q + 10, r + 10);
        var buildings = new List<MapBuilding>
        {
            new MapBuilding(BuildingType.Headquarters, 1, 1, 0),
            new MapBuilding(BuildingType.Headquarters, 38, 38, 1)
        };
        // Index 41 is row 1, column 1 (1*40+1), and index 38+40*38 is row 38, column 38. These are
        // the two headquarters hexes, and both get a flat city tile, as buildings stand on.
        tiles[41] = new Tile(TerrainType.City, Elevation.Flat);
        tiles[38 + 40 * 38] = new Tile(TerrainType.City, Elevation.Flat);
        // Alternate the owner's nation so that the land units of both nations stand on the map.
        var landTypes = _main.UnitTypes.Where(t => t.Domain == Domain.Land).ToList();
        var units = new List<MapUnit>();
        for (int k = 0; k < 100; k++)
        {
            // Owner follows the parity of k, so Ukraine only ever picks types 0, 2, 4 and 6 of its
            // list and Russia types 1, 3, 5 and 7.
            int owner = k % 2;
            UnitType pick = landTypes.Where(t => t.Nation == (owner == 0 ? Nation.Ukraine : Nation.Russia)).ElementAt(k % 8);
            // The units stand on a grid with a spacing of 3 hexes, from 4 to 31 on each axis; for
            // example, k=23 is a Russia unit at 13,10.
            units.Add(new MapUnit(pick.Id, 4 + (k % 10) * 3, 4 + (k / 10) * 3, owner));
        }
        var players = new List<MapPlayerSlot>
        {
            new MapPlayerSlot(0, Nation.Ukraine, 0, "#2f6fd6", "A"),
            new MapPlayerSlot(1, Nation.Russia, 0, "#d13c3c", "B")
        };
        var forty = new GameMap("perf40", "Perf", 40, 40, tiles, players, buildings, units);

        // Only full graphics must reach 60 frames per second; simple graphics are measured as well.
        foreach (bool simple in new[] { false, true })
        {
            GameScreen.SimpleGraphics = simple;
            string mode = simple ? "simple graphics" : "full graphics";
            // Both maps are measured in each mode, but only full graphics must reach 60 FPS.
            await MeasureAsync(forty, 100, "40 x 40 tiles, 100 units, " + mode, !simple);
            await MeasureAsync(source, source.Units.Count, "60 x 60 tiles, start army, " + mode, !simple);
        }

        // SimpleGraphics is still true from the last pass of the loop, so the lobby is checked in
        // simple mode before the setting is reset.
        _main.ShowLobby();
        await Frames(6);
        Check(_main.Lobby.Stage.IsStill, "With simple graphics the lobby diorama stands still");
        GameScreen.SimpleGraphics = false;
    }

    private async Task MeasureAsync(GameMap map, int unitCount, string label, bool mustReach60 = true)
    {
        var players = map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList();
        _main.StartGame(map, players);
        await WaitForHumanInput();
        HexCoord middle = HexCoord.FromOffset(map.Width / 2, map.Height / 2);
        // The camera centers on the middle hex at a distance of 1.15 times the map width, so the
        // whole board is in view while frames are timed.
        Game.Rig.FocusOn(HexLayout.Center(middle), 0.4f, map.Width * 1.15f, 0f);
        await Seconds(1f);
        await Shot("perf_" + map.Width + (GameScreen.SimpleGraphics ? "_simple" : ""));
        int frames = 0;
        // Frames are counted for 6,000,000 microseconds (6 seconds), and the gap between two
        // frames is converted to milliseconds to keep the slowest.
        ulong start = Time.GetTicksUsec();
        double slowest = 0;
        ulong last = start;
        while (Time.GetTicksUsec() - start < 6_000_000UL)
        {
            await Frames(1);
            ulong now = Time.GetTicksUsec();
            slowest = Math.Max(slowest, (now - last) / 1000.0);
            last = now;
            frames++;
        }
        // The rate divides the frame count by the real time that passed, for example 420 frames
        // over 6.0 seconds gives 70 FPS.
        double fps = frames / ((Time.GetTicksUsec() - start) / 1e6);
        // The measurement is always printed, along with the draw calls of the current frame, even
        // when no 60 FPS check is made.
        GD.Print($"PERF {label}: {fps:F0} FPS, slowest frame {slowest:F1} ms, {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)} draw calls, {unitCount} units");
        if (mustReach60)
            Check(fps >= 60, label + " reaches at least 60 FPS on this PC");
    }
}
