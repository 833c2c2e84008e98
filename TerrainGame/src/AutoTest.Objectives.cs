/*
 * Plays one scripted objectives scenario from start to finish. It checks a six-player lobby map,
 * then starts the ferry map with Ukraine human and every other nation AI. It then checks the intro
 * window, simple graphics, the objective marks, the panel tabs and the side grip, and finally
 * moves an engineer, repairs the bridge and checks the payout. Each step acts through the game
 * screen's own controls or test hooks and waits a few frames before handing a condition and
 * message to Check, sometimes saving a screenshot. The order matters: later checks rely on the
 * intro window being closed, its flag being reset, nothing being chosen, and the engineer's
 * earlier move.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Terrain.Core;

namespace Terrain.Game;

/// <summary>
/// Drives the game without user input and saves screenshots, so the
/// graphics can be checked with no one watching the screen.
/// </summary>
public partial class AutoTest : Node
{
	/// <summary>
	/// Checks the objectives window, the objective marks, simple graphics,
	/// the panel tabs, repairing the ferry bridge with the engineer and
	/// paying the step's reward</summary>
	async Task ObjectivesAsync()
	{
		// A static on GameScreen, so it stays set for every game screen this run creates
		// afterwards.
		GameScreen.AnimationSpeed = 8.0f;
		await this.Frames(3);
		LobbyScreen lobby = this._main.Lobby;
		lobby.SelectMap("frontier");
		await this.Frames(4);
		Rect2 lobbyView = this.GetViewport().GetVisibleRect();
		// Encloses needs the button's whole global rectangle inside the visible viewport, so a
		// button cut off at any edge fails.
		this.Check(
			lobby.PlayerRowCount == 6
			&& lobbyView.Encloses(lobby.StartButton.GetGlobalRect()),
			$"Objectives: the lobby shows six players for \"Frontier\" ({lobby.PlayerRowCount}) and the start button fits");
		await this.Shot("objectives_lobby_six");

		// First throws if no map has this id, which ends the test there.
		GameMap map =
			this._main.Maps.First(m => m.Id == "ferry_crossing");
		// Set before StartGame so the new game opens the intro window; it is cleared again once
		// the window has been checked so later games start without it.
		GameScreen.ShowObjectivesIntro = true;
		this._main.StartGame(map,
			map.Players.Select(p => new PlayerConfig(p.DefaultName,
				p.Nation, p.DefaultColor,
				p.Nation == Nation.Ukraine
					? ControllerType.Human : ControllerType.SimpleAi)).ToList());
		await this.WaitForHumanInput(240.0f);
		GameEngine engine = this.Game.Engine;
		PanelContainer intro = this.Game.ObjectivesWindow;
		this.Check(
			intro != null
			&& Labels(intro).Any(l => l.Text == Core.Localization.T(
				"objective.start.title"))
			&& Labels(intro).Any(l => l.Text.Contains(
				Core.Localization.T("objective.ferry.title"),
				StringComparison.Ordinal)),
			"Objectives: a new game with objectives opens with a window listing them");
		await this.Shot("objectives_intro");
		// The window closes again on its button
		intro?.FindChildren("*", "Button", true, false).OfType<Button>()
			.Last().EmitSignal(BaseButton.SignalName.Pressed);
		await this.Frames(3);
		this.Check(this.Game.ObjectivesWindow == null,
			"Objectives: the window closes with its button");
		GameScreen.ShowObjectivesIntro = false;
		this.Check(this.Game.CurrentTab == PanelTab.Objectives,
			$"Objectives: a game starts on the objectives tab while nothing is chosen ({this.Game.CurrentTab})");
		// Simple graphics from the settings panel: on, and back off again
		this.Game.SimpleGraphicsCheck.ButtonPressed = true;
		await this.Frames(3);
		// All is true when there are no WorldEnvironment children at all, so this part passes
		// trivially on a screen without one.
		this.Check(!GameScreen.TransparentPanels
			&& GameScreen.SimpleGraphics
			&& this._main.Database.GetSetting("simple_graphics") == "1"
			&& !this.Game.WindowsTransparentForTest
			&& this.Game.GetChildren(false).OfType<WorldEnvironment>()
				.All(w => !w.Environment.SsaoEnabled
					&& !w.Environment.GlowEnabled),
			"Objectives: simple graphics can be switched in the game, is saved and makes the windows solid");
		this.Check(this.Game.Board.VisibleDetailInstances == 0,
			"Objectives: simple graphics draws no trees, bushes, reeds or rocks");
		this.Game.SimpleGraphicsCheck.ButtonPressed = false;
		await this.Frames(3);
		// Only SSAO is checked on the way back; glow is not.
		this.Check(!GameScreen.SimpleGraphics
			&& this.Game.GetChildren(false).OfType<WorldEnvironment>()
				.All(w => w.Environment.SsaoEnabled),
			"Objectives: switching simple graphics off brings the shading back");
		this.Check(this.Game.Board.VisibleDetailInstances > 0,
			"Objectives: switching simple graphics off brings the decoration back");

		// Every objective's current step stands over its goal hex
		List<MapObjective> objectives =
			[.. engine.ObjectivesOf(Nation.Ukraine)];
		// One mark per objective: three objectives must give exactly three marks.
		this.Check(objectives.Count == 3 && this.Game.ObjectiveMarkCount == 3,
			$"Objectives: the current step of each of the 3 Ukrainian objectives is marked ({this.Game.ObjectiveMarkCount})");
		// The floating title ends in the step counter, "1/3" before any step is done.
		this.Check(this.Game.ObjectiveTitlesForTest.Contains(
			Core.Localization.T("objective.ferry.title") + " 1/3"),
			"Objectives: the ferry objective's title floats over its goal");
		// Nothing chosen before looking at the tabs
		this.Game.ShowNothingForTest();
		await this.Frames(2);

		// The map tab leads with the map
		this.Game.SelectTabForTest(PanelTab.Map);
		this.Check(this.Game.Tabs.TabCount == 4,
			$"Objectives: a map with objectives has four tabs ({this.Game.Tabs.TabCount})");
		this.Check(this.Game.PanelTitleForTest
				== Core.Localization.MapName(map)
			&& this.Game.PanelText.Contains(
				$"{map.Width} × {map.Height}")
			&& this.Game.PanelText.Contains(
				Core.Localization.T("map.info.objectives")),
			$"Objectives: the properties window starts with the map ({this.Game.PanelTitleForTest})");
		// A dash stands for the count while no objective has been solved.
		this.Check(this.Game.StatsText.Contains(
			$"{Core.Localization.T("stats.objectives_done")}: –",
			StringComparison.Ordinal),
			"Objectives: the player statistics list the solved objectives");
		this.Game.SelectTabForTest(PanelTab.Objectives);
		await this.Frames(2);
		this.Check(this.Game.ObjectivesTabVisibleForTest
				&& !this.Game.PlayersTabVisibleForTest,
			"Objectives: the objectives tab shows the objectives instead of the players");
		this.Game.SelectTabForTest(PanelTab.Map);
		await this.Frames(2);
		this.Check(!this.Game.ObjectivesTabVisibleForTest
				&& this.Game.PlayersTabVisibleForTest,
			"Objectives: the map tab shows the players");
		// The window's grip on its left edge hides it to the right
		this.Game.SideHandle.EmitSignal(
			BaseButton.SignalName.Pressed);
		await this.Frames(2);
		this.Check(this.Game.SideCollapsed
			&& !this.Game.SideHandle.Visible,
			"Objectives: the grip on the window's left edge hides the window to the right");
		// Clearing the selection also reopens a collapsed side window.
		this.Game.ShowNothingForTest();
		await this.Frames(2);
		this.Check(!this.Game.SideCollapsed
			&& this.Game.SideHandle.Visible,
			"Objectives: the window comes back with its grip");
		this.Check(this.Game.ObjectivesText.Contains(
				Core.Localization.T("objective.ferry.title"),
				StringComparison.Ordinal)
			&& this.Game.ObjectivesText.Contains(
				Core.Localization.T("objective.goal.RepairBridge"),
				StringComparison.Ordinal)
			&& this.Game.ObjectivesText.Contains(
				Core.Localization.T("objective.reward", 150),
				StringComparison.Ordinal),
			"Objectives: the statistics list the objectives with their steps and rewards");
		// Counts steps, not objectives: 0 of 8 steps across the three objectives.
		this.Check(this.Game.StatsText.Contains(
			$"{Core.Localization.T("stats.objectives")}: 0/8",
			StringComparison.Ordinal),
			"Objectives: the statistics count the steps of the nation");
		this.Game.SelectTabForTest(PanelTab.Objectives);
		await this.Shot("objectives_start");

		// The engineer walks up next to the ferry bridge
		UnitState engineer = engine.Units.First(u =>
			u.Type.Id == "ua_engineers"
				&& u.Position == HexCoord.FromOffset(9, 7));
		HexCoord bridge = HexCoord.FromOffset(9, 9);
		// The unit's hex is clicked with false and the target hex with true, the same pattern used
		// for the repair below.
		await this.Click(engineer.Position, false);
		await this.Click(HexCoord.FromOffset(9, 8), true);
		await this.AwaitIdle();
		this.Check(engineer.Position
			== HexCoord.FromOffset(9, 8),
			"Objectives: the engineer stands next to the ferry bridge");

		// Ending the turns until our turn again
		while (engine.Phase != GamePhase.Action
			|| engine.CurrentPlayer.Index != 0)
		{
			Press(this.Game.EndTurnButton);
			await this.Frames(2);
			await this.WaitForHumanInput(240.0f);
		}
		// Taken after the turn loop, so the expected budget below adds only this step's reward and
		// one turn's income.
		int budget = engine.Players[0].Budget;

		// The engineer repairs the bridge
		await this.Click(engineer.Position, false);
		await this.Click(bridge, true);
		await this.AwaitIdle();
		this.Check(!engine.IsBridgeDestroyed(bridge),
			"Objectives: the engineer repaired the ferry bridge");
		// The step is judged when the turn ends, so the repair alone is not expected to pay.
		Press(this.Game.EndTurnButton);
		await this.Frames(2);
		await this.WaitForHumanInput(240.0f);

		// The first step is repairing the bridge: it is paid and the
		// mark has moved on to the second
		MapObjective ferry = objectives.First(o => o.Key == "ferry");
		// For example, a budget of 1000 with IncomeOf(0) at 200 must become 1000 + 150 + 200 =
		// 1350.
		this.Check(engine.StepsDone(ferry) == 1
			&& engine.Players[0].Budget
				== budget + 150 + engine.IncomeOf(0),
			$"Objectives: ending the turn completes the first step and pays 150 (steps {engine.StepsDone(ferry)}, budget {budget} -> {engine.Players[0].Budget})");
		// After one completed step the counter reads "2/3", showing that the mark moved on.
		this.Check(this.Game.ObjectiveTitlesForTest.Contains(
			Core.Localization.T("objective.ferry.title") + " 2/3"),
			"Objectives: the mark moves on to the second step");
		await this.Shot("objectives_step");
	}
}
