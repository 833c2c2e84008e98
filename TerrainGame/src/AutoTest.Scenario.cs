/*
 * Drives a full match with a scripted planner through the user interface: SimpleAi proposes each
 * next command, and the test replays it as clicks, hovers and button presses, calling the rules
 * directly only for engineer work. The flags attackShown, repaired and built record which showcase
 * steps have been checked once. When all three are set on an odd round in the Movement phase, the
 * loop hands over to CaptureHeadquartersAsync. Sound checks compare _main.Audio.PlayCounts before
 * and after an action. After the loop the test waits for the end screen and checks the winner, the
 * captured headquarters, the stored result, the victory sound and the lobby list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;

namespace Terrain.Game;

public partial class AutoTest : Node
{
    // Plays the match through the user interface until somebody wins, checking each
    // step and taking screenshots along the way.
    private async Task ScenarioAsync()
    {
        // River Crossing, the human Ukraine against the simple AI: the checks below expect its
        // depot, the enemy headquarters at (17, 8) and a Ukrainian win.
        var map = _main.Maps.First(m => m.Id == "river_crossing");
        _main.StartGame(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor,
            p.Nation == Nation.Ukraine ? ControllerType.Human : ControllerType.SimpleAi)).ToList());
        await WaitForHumanInput(240);
        var engine = Game.Engine;
        var ai = new SimpleAi();
        var attackShown = false;
        var repaired = false;
        var built = false;

        // safety caps the loop at 1500 passes, so a game that never ends fails with a
        // TimeoutException instead of hanging; stuck counts how often in a row the planner
        // returned a command equal to the previous one.
        var safety = 0;
        AiCommand last = null;
        var stuck = 0;
        while (engine.Winner == null)
        {
            if (++safety > 1500) throw new TimeoutException("The game does not finish.");

            // The winner is checked again right after waiting, since the game may have ended
            // meanwhile.
            await WaitForHumanInput(240);
            if (engine.Winner != null) break;

            // When fighting alone the AI never reaches the enemy headquarters in time.
            if (attackShown && repaired && built && engine.Phase == GamePhase.Movement && engine.Round % 2 == 1)
            {
                // The loop ends here; the end-screen checks below then expect the capture to have
                // decided the game.
                await CaptureHeadquartersAsync(engine);
                break;
            }

            // Once each: show a damaged unit being repaired.
            if (!repaired && engine.Phase == GamePhase.Action)
            {
                // The first building of the Depot type acts as the depot; First throws if
                // the map has none.
                var depot = engine.Buildings.First(b => b.Type == BuildingType.Depot);
                var wounded = engine.Units.FirstOrDefault(u => u.Owner == 0 && u.Position == depot.Position);
                if (wounded != null)
                {
                    // Health is lowered to 7 so the repair has something to restore; the check
                    // below expects it back at MaxHealth.
                    wounded.Health = 7;
                    await Click(depot.Position);
                    // firstSlot is taken before any slot is pressed; First throws if every slot
                    // button is disabled.
                    var firstSlot = Game.SlotGrid.GetChildren().OfType<Button>().First(b => !b.Disabled);
                    // The depot window lists its slots; choosing one shows no unit properties.
                    var slotsTitle = Localization.T("panel.slots").Split('{')[0].Trim();
                    Check(_storeMode || Game.PanelText.Contains(slotsTitle), "Step 6: depot shows its slots");
                    // Occupied slots are the enabled flat buttons, and each must carry a
                    // TextureRect child as its badge.
                    Check(Game.SlotGrid.GetChildren().OfType<Button>().Count() == Rules.BuildingSlots, "Step 6: six slots are shown");
                    Check(Game.SlotGrid.GetChildren().OfType<Button>()
                        .Where(b => !b.Disabled && b.Flat)
                        .All(b => b.GetChildren().OfType<TextureRect>().Any()), "Slots: occupied slots show the domain badge");
                    await Shot("08_depot_slots");

                    // Pressing a slot must leave the depot window in place: still six slots, with
                    // neither health nor damage lines.
                    firstSlot.EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(2);

                    Check((_storeMode || Game.PanelText.Contains(slotsTitle))
                          && Game.SlotGrid.GetChildren().OfType<Button>().Count() == Rules.BuildingSlots
                          && !Game.PanelText.Contains(Localization.T("panel.health"))
                          && !Game.PanelText.Contains(Localization.T("panel.damage")),
                        "Slots: choosing a unit keeps the building and shows no properties of the unit");
                    await Shot("08b_depot_slot_detail");

                    // The repair count is read before the press, with a missing key read as 0, so
                    // exactly one new play is expected afterwards.
                    var sounds0 = _main.Audio.PlayCounts.GetValueOrDefault("repair");
                    await PressAction(Localization.T("action.repair_cost", GameEngine.RepairCost(wounded.Type)));
                    Check(wounded.Health == wounded.Type.MaxHealth, "Step 6: repair restores full health");
                    Check(_main.Audio.PlayCounts["repair"] == sounds0 + 1, "Step 6: repair sound plays");
                    repaired = true;

                    // The camera is aimed away from the map objects so the press at screen point
                    // (600, 400) lands on empty background, which must not fold the panel.
                    Game.Rig.FocusOn(new Vector3(500, 0, 500), 0, 40, 0);
                    await Frames(4);
                    PressAndRelease(new Vector2(600, 400));
                    await Frames(3);
                    Check(!Game.SideCollapsed, "Panel: a click on the empty background does not fold the properties window away");
                    // Emitting Pressed on the grip folds the panel; clicking the depot again must
                    // unfold it.
                    Game.SideHandle.EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(3);
                    Check(Game.SideCollapsed, "Panel: the grip folds the properties window away");
                    await Shot("08c_side_collapsed");
                    await Click(depot.Position);
                    Check(!Game.SideCollapsed, "Panel: choosing something shows the properties window again");
                }
            }

            var command = ai.NextCommand(engine);
            // While the repair is pending, a planner move in the Movement phase is replaced by a
            // move of the first own mobile unit with a path to the depot. That unit then stands on
            // the depot for the Action-phase check above.
            if (!repaired && engine.Phase == GamePhase.Movement && command is MoveCommand)
            {
                // Until the repair was shown, a unit is sent into the depot.
                var depot = engine.Buildings.First(b => b.Type == BuildingType.Depot);
                var unit = engine.Units.FirstOrDefault(u => u.Owner == 0 && u.Type.Move > 0
                    && engine.GetReachable(u).Paths.ContainsKey(depot.Position));
                if (unit != null)
                    command = new MoveCommand(unit.Id, depot.Position);
            }
            // Three equal commands in a row mean the UI input had no effect. The exception reports
            // the phase and the window size and, for moves, the screen positions of target and
            // unit, to show where the click went.
            stuck = command != null && command == last ? stuck + 1 : 0;
            last = command;
            if (stuck >= 3)
                throw new InvalidOperationException(
                    $"The test repeats {command} without effect (phase {engine.Phase}, window {GetViewport().GetVisibleRect().Size}, " +
                    $"{(command is MoveCommand probe ? $"target at {Game.ScreenPosition(probe.Destination)}, unit at {Game.ScreenPosition(engine.FindUnit(probe.UnitId).Position)}, moved={engine.FindUnit(probe.UnitId).HasMoved}" : "")})");
            if (command == null)
            {
                // With no command left, the turn is ended through the button, and the test waits
                // for idle before asking the planner again.
                Game.EndTurnButton.EmitSignal(BaseButton.SignalName.Pressed);
                await Frames(2);
                await AwaitIdle();
                continue;
            }

            // The acting unit is selected first, as a player would.
            var actor = command switch
            {
                MoveCommand mc => engine.FindUnit(mc.UnitId),
                AttackCommand ac => engine.FindUnit(ac.AttackerId),
                RepairSelfCommand rs => engine.FindUnit(rs.UnitId),
                RepairOtherCommand rc => engine.FindUnit(rc.EngineerId),
                _ => null
            };
            // Only moves, attacks and both repair kinds map to an acting unit; builds and engineer
            // work go ahead without a selection.
            if (actor != null)
            {
                await SelectUnit(engine, actor);
            }

            switch (command)
            {
                case MoveCommand m:
                    // Moves, attacks and repairs of another unit are all issued with a double click
                    // on the target hex.
                    await Click(m.Destination, doubleClick: true);
                    await AwaitIdle();
                    break;
                case AttackCommand a:
                    var enemy = engine.FindUnit(a.TargetId);
                    var attacker = engine.FindUnit(a.AttackerId);
                    // The pointer moves and hovers over the enemy first, so the target marking and
                    // the preview panel are up before the click.
                    await Move(enemy.Position);
                    Hover(enemy.Position);
                    // The preview is taken from the rules before the attack so the real outcome
                    // can be compared with it.
                    var preview = engine.PreviewAttack(attacker, enemy);
                    var terrain = engine.Map[enemy.Position].Terrain;
                    if (!attackShown)
                    {
                        Check(Game.TargetHexes.Contains(enemy.Position), "Step 5: target in range is marked");
                        Check(_storeMode || Game.PanelText.Contains(Localization.T("panel.preview")), "Step 5: hovering shows the attack preview");
                        await Shot("07_attack_preview");
                    }

                    var healthBefore = enemy.Health;
                    // Shot and rocket plays are summed because either sound counts as the attack
                    // sound.
                    var shots0 = _main.Audio.PlayCounts.GetValueOrDefault("shot")
                               + _main.Audio.PlayCounts.GetValueOrDefault("rocket");
                    var impact0 = _main.Audio.PlayCounts.GetValueOrDefault("impact");
                    await Click(enemy.Position, doubleClick: true);
                    await AwaitIdle();
                    if (!attackShown)
                    {
                        // Either the drop in health equals the preview's total damage, or the
                        // preview predicts destruction. Example: health 5, damage 8, health after
                        // 0; 5 - 0 is not 8, but TargetHealthAfter == 0 passes.
                        Check(healthBefore - preview.TargetHealthAfter == preview.Damage.Total || preview.TargetHealthAfter == 0, "Step 5: preview is consistent");
                        Check(enemy.Health == preview.TargetHealthAfter, $"Step 5: damage matches the preview ({terrain})");
                        Check(_main.Audio.PlayCounts.GetValueOrDefault("shot") + _main.Audio.PlayCounts.GetValueOrDefault("rocket") > shots0, "Step 5: shot sound plays");
                        Check(_main.Audio.PlayCounts["impact"] > impact0, "Step 5: impact sound plays");
                        attackShown = true;
                    }
                    break;
                case RepairSelfCommand r:
                    await PressAction(Localization.T("action.repair_cost", GameEngine.RepairCost(engine.FindUnit(r.UnitId).Type)));
                    break;
                case DefuseMineCommand:
                case LayMineCommand:
                case ScanMinesCommand:
                case BridgeCommand:
                    // Engineer work goes through the rules directly.
                    Check(AiCommandExecutor.Execute(engine, command).Ok, "Engineer work of the planner is accepted by the rules");
                    // The rules changed outside the UI, so the view is refreshed before the next
                    // command.
                    Game.RefreshForTest();
                    await Frames(2);
                    break;
                case RepairOtherCommand ro:
                    await Click(engine.FindUnit(ro.TargetId).Position, doubleClick: true);
                    await AwaitIdle();
                    break;
                case BuildCommand b:
                    var building = engine.Buildings.First(x => x.Id == b.BuildingId);
                    await Click(building.Position);
                    // Building starts only from a free slot, so no action button may carry the
                    // build label.
                    Check(Game.ActionsBox.GetChildren().OfType<Button>()
                            .All(button => button.Text != Localization.T("action.build")),
                        "Factory: there is no separate build button any more");
                    var slots = Game.SlotGrid.GetChildren().OfType<Button>().ToList();
                    // clicked is the index of the last enabled slot showing "+"; the new unit must
                    // later stand at this index.
                    var clicked = slots.FindLastIndex(button => !button.Disabled && button.Text == "+");
                    Check(clicked >= 0 && slots.Where(button => !button.Disabled && !button.Flat)
                            .All(button => button.Text == "+"),
                        "Factory: free slots show a + to build");
                    slots[clicked].EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(2);
                    if (!built)
                    {
                        Check(Game.BuildDialogVisible, "Step 6: build dialog opens");
                        var entries = Game.BuildList.GetChildren().OfType<Button>()
                            .Select(button => button.GetChildren().OfType<DomainIcon>().ToList())
                            .Where(icons => icons.Count > 0)
                            .ToList();
                        // Entries without DomainIcon children are skipped; each remaining entry
                        // needs exactly four icons, the badge plus three target icons.
                        Check(entries.Count >= 1 && entries.All(icons => icons.Count == 4),
                            "Build dialog: every entry shows its domain badge and three target icons");
                        await Shot("09_build_dialog");
                    }

                    // The entry is found by exact localized text built from unit name and cost;
                    // First throws if no button text matches.
                    var typeName = Localization.T("action.build_entry", Localization.UnitName(engine.Catalog[b.TypeId]), engine.Catalog[b.TypeId].Cost);
                    var entry = Game.BuildList.GetChildren().OfType<Button>().First(button => button.Text == typeName);
                    var budget0 = engine.CurrentPlayer.Budget;
                    var before = engine.Units.Count;
                    entry.EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(2);
                    await AwaitIdle();
                    // The last unit in engine.Units is taken as the new one and must occupy the
                    // clicked index in SlotLayout.
                    var builtUnit = engine.Units[^1];
                    Check(engine.SlotLayout(building.Position)[clicked] == builtUnit,
                        $"Factory: the new unit stands in the clicked slot {clicked + 1}");
                    Check(Game.PanelText.Contains(Localization.T("building.Factory"))
                          && Game.SlotGrid.GetChildren().OfType<Button>().Count() == Rules.BuildingSlots,
                        "Factory: the window still shows the factory after building");

                    // A second build of ua_infantry into the first free slot runs only if budget
                    // allows. spent keeps its cost so the count and budget checks below include
                    // it. Example: 10 units before, one extra build, 12 expected.
                    var infantryName = Localization.UnitName(engine.Catalog["ua_infantry"]);
                    var pick = Game.SlotGrid.GetChildren().OfType<Button>().ToList()
                        .FindIndex(button => !button.Disabled && button.Text == "+");
                    var spent = 0;
                    if (pick >= 0 && engine.CurrentPlayer.Budget >= engine.Catalog["ua_infantry"].Cost)
                    {
                        spent = engine.Catalog["ua_infantry"].Cost;
                        Game.SlotGrid.GetChildren().OfType<Button>().ElementAt(pick).EmitSignal(BaseButton.SignalName.Pressed);
                        await Frames(2);
                        Game.BuildList.GetChildren().OfType<Button>()
                            .First(button => button.Text.Contains(infantryName))
                            .EmitSignal(BaseButton.SignalName.Pressed);
                        await Frames(2);
                        await AwaitIdle();
                    }
                    await Frames(2);

                    // All slot heights must lie within 1 pixel of each other and stay below 80.
                    var heights = Game.SlotGrid.GetChildren().OfType<Button>().Select(button => button.Size.Y).ToList();
                    Check(heights.Max() - heights.Min() < 1 && heights.Max() < 80,
                        "Factory: all slots keep the same height (" + string.Join(", ", heights.Select(height => height.ToString("0"))) + ")");
                    // The count, budget and greying checks run only for the first build of the
                    // match.
                    if (!built)
                    {
                        await Shot("09b_after_build");
                        var extra = spent > 0 ? 1 : 0;
                        Check(engine.Units.Count == before + 1 + extra, "Step 6: factory built a new unit");
                        Check(engine.CurrentPlayer.Budget == budget0 - engine.Catalog[b.TypeId].Cost - spent, "Step 6: cost is deducted from the budget");
                        // Units[^1] is the most recent unit, so after the extra build this checks
                        // the infantry.
                        Check(engine.Units[^1].HasActed, "Step 6: new unit is greyed this turn");
                        built = true;
                    }
                    break;
            }
        }

        // Wait for the end screen, keep a screenshot and the result round trip.
        await WaitUntil(() => Game.EndPanel.Visible, 30, "the end screen");
        await Shot("10_end");

        Check(engine.Winner == Nation.Ukraine, $"Step 8: the game ends with the Ukrainian victory (round {engine.Round})");
        // Offset (17, 8) is the hex this test treats as the enemy headquarters; owner 0 there
        // means it was captured.
        var hq = HexCoord.FromOffset(17, 8);
        var hqOwner = engine.BuildingAt(hq).Owner;
        Check(hqOwner == 0, "Step 8: the enemy headquarters was captured");

        // The first entry of LoadResults(1) must exist and match this map and winner.
        var stored = _main.Database.LoadResults(1).FirstOrDefault();
        Check(stored != null && stored.MapId == engine.Map.Id && stored.Winner == engine.Winner,
            "Step 8: the result is in the database");
        Check(attackShown, "Step 5 was exercised");
        Check(repaired, "Step 6 repair was exercised");
        Check(built, "Step 6 build was exercised");
        Check(_main.Audio.PlayCounts.GetValueOrDefault("victory") > 0, "Step 8: victory sound plays");

        // The lobby is opened to check that the result list shows at least one line.
        _main.ShowLobby();
        await Frames(3);
        await Shot("11_lobby_results");
        Check(_main.Lobby != null && _main.Lobby.ResultLines().Count > 0, "Step 8: the result appears in the result list");
        // After a finished game no saved game remains and the lobby offers no continue button.
        Check(_main.Database.LoadSavedGame() == null && _main.Lobby.ContinueButton == null,
            "Save: a finished game can no longer be continued");
    }
}
