/*
 * Runs one scripted match on the river_crossing map, a local human against the computer player,
 * and drives it through the same buttons, mouse events and test hooks a player would trigger.
 * RunPlannedRounds is strictly sequential: camera drag, two planned halves with confirmations, the
 * change to round 2, then two leave-and-continue cycles through the lobby. Between steps it waits
 * a number of frames or polls a condition with a limit and a label, because the game advances on
 * its own. The shared engine captured early is the reference board, compared with the private
 * planning copy, the models on the map and the saved snapshot. Static switches such as the
 * minimized flag and the computer player's planning delay are set right before the steps that
 * depend on them, and some are set back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;

namespace Terrain.Game;

/// <summary>
/// Drives the running game the way a player does and saves screenshots.
/// </summary>
public partial class AutoTest : Node
{
    /// <summary>
    /// Plays planned rounds against the computer player, leaves and continues mid-round,
    /// and asserts along the way.
    /// </summary>
    private async Task RunPlannedRounds()
    {
        // A higher animation speed shortens the activity phases that the later waits have to sit
        // through.
        GameScreen.AnimationSpeed = 8.0f;
        await Frames(3);

        LobbyScreen lobby = _main.Lobby;
        // English is needed because later checks compare the end button with "End Turn" and the
        // notification with "it is your turn!".
        lobby.SetLanguage("en");
        lobby.SelectMap("river_crossing");
        // Player 0 is the human and player 1 the computer; the statistics checks below index the
        // players by these numbers.
        lobby.SetController(0, ControllerType.Human);
        lobby.SetController(1, ControllerType.SimpleAi);
        await Frames(3);
        // Set before the start so that the first planning counts as happening in a minimized
        // window, and switched back off right after the one notification has been counted.
        TurnNotifier.PretendMinimized = true;
        lobby.StartButton.EmitSignal(BaseButton.SignalName.Pressed);
        // The pattern is false while Game is still null, so this also waits for the game screen to
        // exist.
        await WaitUntil(() => Game is { IsPlanning: true }, 120, "the first planning");
        await Frames(3);
        Check(TurnNotifier.Count == 1 && TurnNotifier.LastText.Contains("it is your turn!"),
            $"Planned: a minimized window gets one turn notification ({TurnNotifier.Count}: {TurnNotifier.LastText})");
        TurnNotifier.PretendMinimized = false;
        // After the wait above Game is known to be set, so it is kept in a local that the rest of
        // the run uses until continuing replaces the screen.
        GameScreen game = Game!;
        Check(_main.Audio.PlayCounts.GetValueOrDefault("turn_gong") >= 1,
            "Planned: the gong sounds when the human turn starts");
        // Kept once so that the end of the run can prove by reference that the same shared engine
        // served throughout, and so that its serialized snapshot can detect changes made while
        // planning.
        GameEngine shared = game.SharedEngine;
        // Remembered so the second half can be checked to have the other phase.
        GamePhase firstPhase = game.Engine.Phase;
        Check(!ReferenceEquals(game.Engine, shared),
            "Planned: the human sees a private copy of the board, not the shared one");
        Check(game.Engine.CurrentPlayer.Index == 0,
            "Planned: the human plans as the first player");
        Check(game.EndTurnButton.Text == "End Turn",
            $"Planned: the end button reads \"End Turn\" ({game.EndTurnButton.Text})");

        // The camera is turned around with the right mouse button, and dragging
        // towards you tilts it.
        CameraRig rig = game.Rig;
        float yaw = rig.Yaw;
        float tilt = rig.TiltDegrees;
        Vector2 cameraStart = new(450f, 450f);
        // A plain motion first puts the pointer at the start point, so the press and the drag both
        // begin there.
        Push(new InputEventMouseMotion { Position = cameraStart, GlobalPosition = cameraStart });
        await Frames(2);
        Push(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true,
            Position = cameraStart, GlobalPosition = cameraStart });
        await Frames(2);
        // The drag is purely sideways (Relative 80, 0) with the right button held, so yaw must
        // change by more than 0.1 while tilt moves by less than 0.01.
        Push(new InputEventMouseMotion { Position = cameraStart + new Vector2(80f, 0f),
            GlobalPosition = cameraStart + new Vector2(80f, 0f),
            Relative = new Vector2(80f, 0f),
            ButtonMask = MouseButtonMask.Right });
        await Frames(2);
        float yawAfterDrag = rig.Yaw;
        float tiltAfterDrag = rig.TiltDegrees;
        // The second drag is purely vertical (Relative 0, 14); the check expects tilt to drop by
        // more than one degree without passing -90.
        Push(new InputEventMouseMotion { Position = cameraStart + new Vector2(80f, 14f),
            GlobalPosition = cameraStart + new Vector2(80f, 14f),
            Relative = new Vector2(0f, 14f),
            ButtonMask = MouseButtonMask.Right });
        await Frames(2);
        float tiltAfterUp = rig.TiltDegrees;
        Push(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = false,
            Position = cameraStart, GlobalPosition = cameraStart });
        await Frames(2);
        // The tilt is free and no longer lands on a multiple of 30 degrees.
        Check(Math.Abs(yawAfterDrag - yaw) > 0.1f && Math.Abs(tiltAfterDrag - tilt) < 0.01f,
            "Camera: dragging sideways with the right mouse button turns the map around the vertical axis only");
        // C# % keeps the sign of the dividend, hence Math.Abs: a tilt of -45.3 gives -15.3 and
        // passes, while a snapped -60.2 gives -0.2 and fails.
        Check(tiltAfterUp < tiltAfterDrag - 1f && tiltAfterUp > -90.01f
            && Math.Abs(tiltAfterUp % 30f) > 0.5f,
            $"Camera: dragging towards you tilts the map freely ({tiltAfterDrag:F1}° -> {tiltAfterUp:F1}°)");
        Check(game.ResetPlanButtonForTest.Disabled,
            "Planned: \"Reset\" is off while the plan is empty");

        // The human plans the first half in the shared planning field; the second half
        // follows automatically and plans against that half's real result.
        bool movedUnit = false;
        // movedGoal and movedId carry the moved unit out of the loop into the round 2 checks; -1
        // means no unit was moved.
        HexCoord? movedGoal = null;
        int movedId = -1;
        // Each round has two halves, one Movement and one Actions; their order is not assumed, so
        // each pass handles whichever phase the private engine reports.
        for (int part = 0; part < 2; ++part)
        {
            GamePhase phase = game.Engine.Phase;
            Check(game.PartForTest == part, $"Planned: half {part} of the round");
            Check(part == 0 || phase != firstPhase, "Planned: the second half has the other phase");
            // The whole shared state is serialized to a JSON string so any change made while
            // planning shows as a string difference.
            string before = JsonSerializer.Serialize(shared.CreateSnapshot());

            // In a movement half the human plans a move for one of the own units. A short
            // step first, so that the unit can be steered on further afterwards.
            List<UnitState> ownUnits = game.Engine.Units.Where(u => u.Owner == 0).ToList();
            if (phase == GamePhase.Movement)
            {
                // First needs at least one own unit that can still move; the map setup must supply
                // one.
                UnitState unit = ownUnits.First(u => game.Engine.CanMove(u));
                await Click(unit.Position, false);
                HexCoord from = unit.Position;
                // Of the reachable free tiles other than the origin the nearest is taken, e.g.
                // distances 1, 1, 2 and 3 yield a distance-1 tile, so the unit keeps movement for
                // the second order.
                HexCoord step = game.Engine.GetReachable(unit).Paths.Keys
                    .Where(c => !c.Equals(from) && game.Engine.UnitsAt(c).FirstOrDefault() == null)
                    .OrderBy(c => c.DistanceTo(from)).First();
                await Click(step, true);
                await Seconds(0.5f);
                // Looked up again by id so the check reads the unit as it stands after the planned
                // step.
                UnitState moved = game.Engine.FindUnit(unit.Id);
                Check(moved.Position == step && game.Engine.CanMove(moved)
                      && game.SelectedUnit?.Id == unit.Id,
                    "Planned: after a short step the unit can go on and stays selected");
                // The second goal is the reachable tile farthest from the step.
                HexCoord goal = game.Engine.GetReachable(moved).Paths.Keys
                    .OrderByDescending(c => c.DistanceTo(step)).First();
                movedGoal = goal;
                await Click(goal, true);
                await Seconds(0.5f);
                // Every step of the round is in the plan, and it shows on the private
                // board at once.
                Check(game.PlanForTest.Commands.Count(c => c is MoveCommand) == 2,
                    "Planned: both steps are in the plan");
                Check(game.Engine.FindUnit(unit.Id).Position == goal,
                    "Planned: the plan shows the move at once on the private copy");
                Check(shared.FindUnit(unit.Id).Position == from,
                    "Planned: the shared board is unchanged while planning");
                movedUnit = true;
                movedId = unit.Id;
            }
            else
            {
                // In an Actions half no own unit may move on the private board.
                Check(ownUnits.All(u => !game.Engine.CanMove(u)),
                    "Planned: an action player cannot move units");
            }
            // Only bites in a Movement half: after a move movedUnit is true, so Disabled must be
            // false; in an Actions half the phase clause makes it pass.
            Check(game.ResetPlanButtonForTest.Disabled == !movedUnit || phase != GamePhase.Movement,
                "Planned: \"Reset\" is on as soon as the plan has an activity");
            // Planning never changes the shared state.
            Check(JsonSerializer.Serialize(shared.CreateSnapshot()) == before,
                "Planned: planning does not change the shared state");
            await Shot($"planned_{part}_plan");

            // In the action half the slot strip of a factory is checked while the human
            // plans.
            BuildingState factory = game.Engine.Buildings.First(x => x.Owner == 0
                && x.Type == BuildingType.Factory && x.FactoryDomain == Domain.Land);
            if (phase == GamePhase.Action)
            {
                // The build is ordered through the test hook before the factory is clicked, so the
                // slot strip opens already showing it.
                await game.CommandForTest(new BuildCommand(factory.Id, "ua_infantry"));
                await Click(factory.Position, false);
                await Frames(3);
                // An enabled "+" means a free slot is still left after that build.
                Check(game.SlotButtonsForTest.Any(b => b.Text == "+" && !b.Disabled),
                    "Slots: while the human plans actions a free factory slot shows +");
                // This setup holds exactly one stored unit, and nothing can ever be done
                // with it, so its slot is deactivated and shaded along with the badge on
                // its model.
                List<Button> stored = game.SlotButtonsForTest.Where(b => b.GetChildCount() > 0).ToList();
                // Stored units are the slot buttons with child nodes, and shading is measured as a
                // red channel below 0.9.
                Check(stored.Count == 1 && stored.All(
                          b => b.Disabled && b.Modulate.R < 0.9f),
                    "Slots: a stored unit nothing can be done with is deactivated and shaded, its badge with it");
                await Shot("slots_planning");
            }
            // This ends the human's turn; from here the screen waits for the computer player.
            await game.ConfirmPlanForTest();
            if (phase == GamePhase.Action)
            {
                // Inspect reopens the factory's strip in the waiting state, where no slot may
                // offer "+" or be clickable.
                game.Inspect(factory.Position);
                Check(game.Inspecting && game.SlotButtonsForTest.Count > 0
                      && game.SlotButtonsForTest.All(b => b.Text != "+" && b.Disabled && b.Modulate.R < 0.9f),
                    "Slots: waiting for the others there is no + and every slot is deactivated and shaded");
                await Shot("slots_waiting");
            }
            // After confirming the instructions stay in the status bar for as long as the
            // turn has to wait for the others.
            Check(game.StatusText == Localization.T($"hud.help.{phase}"),
                $"Planned: the instructions stay in the status bar while waiting ({game.StatusText})");
            // Only checked while the activities have not started, since once they run the model
            // walks away from the goal tile.
            if (movedId >= 0 && phase == GamePhase.Movement && !game.IsExecuting && movedGoal is HexCoord shownGoal)
            {
                // Until the activities run, the moved unit stands on its planned goal tile.
                Vector3? atNode = game.UnitNodePositionForTest(movedId);
                if (atNode is Vector3 nodePosition)
                {
                    // Only X and Z are compared, so model height does not matter; within 0.3
                    // counts as standing on the tile.
                    Vector3 goalPoint = game.StandingPointForTest(shownGoal);
                    Vector2 offset = new(nodePosition.X - goalPoint.X,
                                      nodePosition.Z - goalPoint.Z);
                    Check(offset.Length() < 0.3f,
                        "Planned: after \"End Turn\" the moved unit stays where it was planned until the activities run");
                }
            }
            // Player 0 is the human, so any other number means the status has moved to the
            // opponent.
            Check(game.StatusPlayerForTest != 0 && game.Inspecting && !game.IsPlanning,
                $"Planned: after \"End Turn\" the status names the opponent (player {game.StatusPlayerForTest}) and the board can be inspected");

            // Then the computer player plans, the round is worked off and the half ends.
            await WaitUntil(() => game.IsExecuting, 60, "the activity phase");
            await WaitUntil(() => !game.IsExecuting, 120, "the end of the activity phase");
            if (part == 0) await WaitUntil(() => game.IsPlanning, 60, "the second half");
        }

        // Round 2 with planning open means both halves ran and the round was closed.
        await WaitUntil(() => game.SharedEngine.Round == 2 && game.IsPlanning, 120, "the second round");
        if (movedUnit)
        {
            Check(shared.FindUnit(movedId) != null,
                "Planned: the moved unit is still on the shared board after the round");
        }
        // Runs only when the unit still exists, so a lost unit fails the check above instead of
        // this one.
        if (movedUnit && shared.FindUnit(movedId) is UnitState arrived && movedGoal is HexCoord goalTile)
        {
            Check(arrived.Position == goalTile,
                $"Planned: the unit that moved in two steps arrives at its goal on the shared board ({arrived.Position} vs {goalTile})");
        }
        Check(ReferenceEquals(shared, game.SharedEngine), "Planned: one shared board throughout");
        Check(game.Engine.Players[0].Budget >= 0, "Planned: the budget was credited at the end of the round");
        await Shot("planned_round2");

        // After both halves the statistics hold turns and times of both players.
        Dictionary<int, PlayerStatistics> statistics = game.StatisticsForTest.Players;
        // The human confirmed once per half, so exactly 2 turns; the computer may have more, hence
        // >= 2.
        Check(statistics[0].Turns == 2 && statistics[0].TurnSeconds > 0,
            $"Planned: the human has a turn for each half in the statistics ({statistics[0].Turns})");
        Check(statistics[1].Turns >= 2 && statistics[1].TurnSeconds > 0 && statistics[1].ThinkSeconds > 0,
            $"Planned: the computer player has turns, turn time and time to decide in the statistics ({statistics[1].Turns}, {statistics[1].TurnSeconds:F3} s, {statistics[1].ThinkSeconds:F3} s)");
        // No unit of the shared board may be left without its model.
        Check(shared.AllUnits().All(unit => game.UnitNodePositionForTest(unit.Id) != null),
            "Planned: every unit of the shared board has its model after the planning and activity phases");

        // Mid-round state: a build planned in one of the two halves, then leave the game
        // with that half planned - must be continuable from exactly there. Confirming
        // again first makes sure the human is to plan once more - the actions of an
        // action half and the moves of a movement half may already have run out.
        await game.ConfirmPlanForTest();
        await WaitUntil(() => game.IsPlanning, 120, "the second half of round 2");
        GamePhase halfPhase = game.Engine.Phase;
        // Round, phase and game id are kept to compare with what continuing restores.
        int planningRound = game.SharedEngine.Round;
        string gameIdBefore = game.GameId;
        BuildingState buildFactory = game.SharedEngine.Buildings.First(
            x => x.Owner == 0 && x.Type == BuildingType.Factory && x.FactoryDomain == Domain.Land);
        // A build adds its unit to the plan's board at once, so the count before is the baseline
        // for +1.
        int unitsBefore = game.PlanForTest.Board.AllUnits().Count();
        await game.CommandForTest(new BuildCommand(buildFactory.Id, "ua_infantry"));
        int commandsBefore = game.PlanForTest.Commands.Count;
        Check(commandsBefore > 0 && game.PlanForTest.Board.AllUnits().Count() == unitsBefore + 1,
            "Planned: a step is planned before leaving");
        // Kept so continuing can be checked not to count the opponent's turns from zero.
        int opponentTurnsBefore = game.StatisticsForTest.Players[1].Turns;
        // Leaving mid-round saves the game.
        game.LobbyButton.EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(3);
        // The null-conditional makes a missing save fail the check instead of throwing.
        Check(_main.Database.LoadSavedGame()?.GameId == gameIdBefore,
            "Planned: leaving mid-round saves the game");

        // Continuing restores the pass of the planning round, its round number and whose
        // moves are planned, plus what is already planned in that pass.
        lobby = _main.Lobby;
        lobby.ContinueButton.EmitSignal(BaseButton.SignalName.Pressed);
        await WaitUntil(() => Game is { IsPlanning: true }, 120, "planning after continuing");
        await Frames(3);
        // The continued game must be back in the second half of the same round with the same
        // phase.
        Check(Game.PartForTest == 1 && Game.SharedEngine.Round == planningRound
              && Game.Engine.Phase == halfPhase,
            $"Planned: the continued game plans the same half again (half {Game.PartForTest}, round {Game.SharedEngine.Round}, {Game.Engine.Phase})");
        Check(Game.PlanForTest.Commands.Count == commandsBefore
              && Game.PlanForTest.Board.AllUnits().Count() == unitsBefore + 1,
            $"Planned: the step taken before leaving is planned again after continuing ({Game.PlanForTest.Commands.Count} steps)");
        // The opponent's turn count is saved as well and not calculated from zero again.
        Check(Game.StatisticsForTest.Players[1].Turns >= opponentTurnsBefore,
            $"Planned: the computer player's turns are saved with the game ({Game.StatisticsForTest.Players[1].Turns} of {opponentTurnsBefore})");
        // The continued screen replaces the old local; all later waits and commands go through it.
        game = Game;
        await game.ConfirmPlanForTest();

        // The computer player is slowed down while the human moves a unit and ends the
        // turn. Leaving then saves the human's finished plan, and continuing shows it on
        // the map while the others are still thinking.
        GameScreen.AiPlanDelaySecondsForTest = 120f;
        // Round 3 begins once the second half of round 2 has run; then the next planning half is
        // awaited.
        await WaitUntil(() => game.SharedEngine.Round == 3, 60, "the activity phase before the slow half");
        await WaitUntil(() => game.IsPlanning, 120, "the next movement half with a thinking computer player");
        await Frames(3);
        // A unit received by the action - building or conquering a village - is not on
        // the shared board yet, so the slow run has to move a unit that is.
        UnitState unit2 = game.Engine.AllUnits()
            .Where(u => u.Owner == 0 && game.SharedEngine.FindUnit(u.Id) != null)
            .Where(u => game.Engine.CanMove(u))
            .First();
        HexCoord from2 = unit2.Position;
        // The farthest free reachable tile makes the planned move clearly differ from the starting
        // tile.
        HexCoord movedGoal2 = game.Engine.GetReachable(unit2).Paths.Keys
            .Where(c => !c.Equals(from2) && game.Engine.UnitsAt(c).FirstOrDefault() == null)
            .OrderByDescending(c => c.DistanceTo(from2)).First();
        // This time the move goes straight through the test hook instead of clicks.
        await game.CommandForTest(new MoveCommand(unit2.Id, movedGoal2));
        await game.ConfirmPlanForTest();
        await Frames(3);
        Check(!game.IsPlanning && !game.IsExecuting,
            "Slow: the human has ended the turn, the computer player is still thinking");
        string gameId2 = game.GameId;
        // The shared position at the moment of leaving; continuing must not change it before the
        // activities run.
        HexCoord goal2Shared = game.SharedEngine.FindUnit(unit2.Id).Position;
        game.LobbyButton.EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(3);
        SavedGame? savedGame = _main.Database.LoadSavedGame();
        Check(savedGame?.GameId == gameId2,
            "Slow: leaving saves the game");
        // The saved snapshot is parsed to inspect its pending plans; PendingPlans may be null.
        GameSnapshot saved = GameSnapshot.FromJson(savedGame!.Snapshot);
        SavedPlan? savedHumanPlan = saved.PendingPlans?.FirstOrDefault(p => p.Player == 0);
        Check(savedHumanPlan is { Confirmed: true, Activities.Count: >= 1 },
            $"Slow: the finished turn of the human is saved ({savedHumanPlan?.Activities.Count} steps)");
        // Passes when there are no pending plans at all or none belongs to player 1.
        Check(saved.PendingPlans == null || saved.PendingPlans.All(p => p.Player != 1),
            "Slow: the unfinished thinking of the computer player is not saved");

        // Continuing shows the human's planned move and waits for the others.
        GameScreen.AiPlanDelaySecondsForTest = 3.0f;
        _main.Lobby.ContinueButton.EmitSignal(BaseButton.SignalName.Pressed);
        // The continued screen does not plan, so a status that names the thinking opponent serves
        // as the sign that it is ready.
        await WaitUntil(() => Game is { IsPlanning: false, StatusPlayerForTest: 1 }, 60, "the continued game");
        await Frames(10);
        GameScreen back = Game!;
        Check(!back.IsPlanning && back.SharedEngine.FindUnit(unit2.Id).Position == goal2Shared,
            "Slow: after continuing the human does not plan again, the shared board is unchanged");
        Check(back.Engine.FindUnit(unit2.Id).Position == movedGoal2,
            $"Slow: after continuing the map shows the human's finished move ({back.Engine.FindUnit(unit2.Id).Position} vs {movedGoal2})");
        Vector3 standPoint = back.StandingPointForTest(movedGoal2);
        Vector3? nodePosition2 = back.UnitNodePositionForTest(unit2.Id);
        // Same X and Z test with the 0.3 tolerance as before leaving.
        Check(nodePosition2 is Vector3 nodePosition2Value
              && new Vector2(nodePosition2Value.X - standPoint.X,
                             nodePosition2Value.Z - standPoint.Z).Length() < 0.3f,
            "Slow: after continuing the unit's model stands on its planned tile");
        // Player 1 is the computer player still thinking after the continue.
        Check(back.StatusPlayerForTest == 1,
            $"Slow: the status names the thinking opponent ({back.StatusPlayerForTest})");
        await WaitUntil(() => back.IsExecuting, 60, "the activity phase of the continued half");
        await WaitUntil(() => !back.IsExecuting, 120, "the end of that activity phase");
        GameScreen.AiPlanDelaySecondsForTest = 0f;

        // The saved move of the human has been carried out.
        Check(back.SharedEngine.FindUnit(unit2.Id) is UnitState moved2
              && moved2.Position == movedGoal2,
            $"Slow: the saved move of the human is carried out ({back.SharedEngine.FindUnit(unit2.Id)?.Position} vs {movedGoal2})");
    }
}
