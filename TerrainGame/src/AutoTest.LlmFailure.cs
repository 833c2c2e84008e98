/*
 * Runs one end-to-end scenario against a local StandInServer set to answer with status 402. It
 * starts a river_crossing game with player 0 as a language-model player and waits for the failure
 * panel. It then checks that only one request was made, and that the failure appears in the
 * failure record, the statistics and the saved game. Back in the lobby it checks the continue
 * offer and its layout, then takes the strategy box through slot selection, controller swaps,
 * edits and a map change. Finally it continues the saved game and expects player 0 to run as the
 * simple AI. The static GameScreen settings are changed for the whole run, and
 * FailureNoticeSeconds is set to 10 at the end.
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

// Test script for automatic testing of the user interface
public partial class AutoTest : Node
{
    // A used-up budget: the stand-in answers
    // 402 at once, no retry, and the reason is noted
    private async Task TestLlmFailure()
    {
        GameScreen.AnimationSpeed = 40f;
        GameScreen.FailureNoticeSeconds = 2f;
        await Frames(3);
        // The using declaration keeps the server alive until the method returns, so it is still
        // there when the game is continued; the LlmSettings below carry the same key.
        using var server = new StandInServer("failure-test-key");
        server.FailStatus = 402;

        // A running game with a stand-in model that answers with an error
        GameMap map = _main.Maps.First(m => m.Id == "river_crossing");
        var players = new List<PlayerConfig>
        {
            new PlayerConfig("Model", map.Players[0].Nation, map.Players[0].DefaultColor, ControllerType.LlmAi),
            new PlayerConfig("Rules", map.Players[1].Nation, map.Players[1].DefaultColor, ControllerType.SimpleAi),
        };
        // Keyed by player index; only player 0 gets an LlmPlayer, and its strategy text is the
        // exact string the later lobby checks compare against.
        var llmPlayers = new Dictionary<int, LlmPlayer>
        {
            [0] = new LlmPlayer(new LlmSettings("lmstudio", StandInServer.Url, "failure-test-key", StandInServer.OpenAiModel), "Stand-in", "KEEP: guard the city.")
        };
        // Indexing [0] assumes at least one stored config exists; its Id ties stored player 0 to
        // it, and its Name is expected in the lobby.
        StoredLlmConfig config = _main.Database.LoadLlmConfigs()[0];
        var stored = new List<StoredPlayerConfig>
        {
            new StoredPlayerConfig("Model", map.Players[0].DefaultColor, ControllerType.LlmAi, config.Id),
            new StoredPlayerConfig("Rules", map.Players[1].DefaultColor, ControllerType.SimpleAi),
        };
        _main.StartGame(map, players, llmPlayers, stored);
        // Waits for FailurePanel to appear rather than a fixed time, giving up after 60 seconds.
        await WaitUntil(() => _main.Game?.FailurePanel != null, 60f, "the failure message");
        await Frames(3);

        // The failure is noted for the player and shown in the statistics
        Check(server.Requests == 1, $"A used-up budget is not retried ({server.Requests} request)");
        Check(Game.LlmFailures.TryGetValue(0, out string failure) && failure.Contains("402", StringComparison.Ordinal), "The failure is noted for the player: " + failure);
        // The expected text is built from the localized template and the same failure string, so
        // the check does not depend on the language.
        Check(Game.StatsText.Contains(Localization.T("stats.llm_failed", failure), StringComparison.Ordinal), "The statistics show the failure at the player");

        // The locally started game is interrupted at once and saved
        // with the reason, and the lobby continues it
        SavedGame saved = _main.Database.LoadSavedGame();
        // The null-conditional accesses and ?? false make a missing save or missing reason fail
        // the check instead of throwing.
        Check(saved?.GameId == Game.GameId && (saved.Interruption?.Contains("402", StringComparison.Ordinal) ?? false), "The game is saved with the reason: " + saved?.Interruption);
        await Shot("llm_failure_game");
        await WaitUntil(() => _main.Lobby != null, 30f, "the return to the lobby");
        await Frames(3);

        // The lobby row shows the saved players
        LobbyScreen lobby = _main.Lobby;
        Button continueButton = lobby.ContinueButton;
        Check(continueButton != null && !continueButton.Disabled, "The lobby offers to continue the interrupted game");
        Check(lobby.InterruptionText.Contains("402", StringComparison.Ordinal) && lobby.InterruptionText.Contains(Localization.MapName(map), StringComparison.Ordinal) && lobby.InterruptionText.Contains("Model", StringComparison.Ordinal), "The lobby shows the error and the saved state: " + lobby.InterruptionText.Replace('\n', ' '));
        // The extra 1 allows one pixel of rounding between the right edge of the panel and the
        // left edge of Quit.
        Check(lobby.InterruptionPanel != null && lobby.InterruptionPanel.GetGlobalRect().End.X <= lobby.QuitButton.GetGlobalRect().Position.X + 1f, "The error box sits in the footer, left of \"Quit\"");
        Check(lobby.SelectedMapId == map.Id && lobby.ControllerText(0).StartsWith(config.Name, StringComparison.Ordinal), "The lobby takes over the saved players: " + lobby.ControllerText(0));
        string nation = Localization.T("nation.Ukraine");
        // The expected title combines the config name with the localized "nation.Ukraine" name.
        Check(lobby.SelectedSlot == 0 && lobby.StrategyVisible && lobby.StrategyText == "KEEP: guard the city." && lobby.StrategyTitle == Localization.T("lobby.strategy_title", config.Name + " (" + nation + ")"), "The player with a strategy is highlighted at first: " + lobby.StrategyTitle + ": " + lobby.StrategyText);
        await Shot("llm_failure_lobby");

        Press(lobby.Slots.Rows[1].NationLabel.GetGlobalRect().GetCenter(), false);
        await Frames(3);
        Check(lobby.SelectedSlot == 1 && lobby.StrategyText == "" && lobby.StrategyHint == Localization.T("lobby.strategy_none"), "A click on another player highlights it and shows that the simple AI has no strategy: " + lobby.StrategyHint);

        // Swapping the controllers leaves player 0 without a language model, so its saved text
        // should stay visible but carry the strategy_dropped hint.
        lobby.SetController(0, ControllerType.SimpleAi);
        lobby.SetLlmController(1, config.Id);
        Press(lobby.Slots.Rows[0].NationLabel.GetGlobalRect().GetCenter(), false);
        await Frames(3);
        Check(lobby.StrategyVisible && lobby.SelectedSlot == 0 && lobby.StrategyText == "KEEP: guard the city." && lobby.StrategyHint == Localization.T("lobby.strategy_dropped"), "A saved strategy without a language model for its player is marked");

        // Restoring the original controllers should clear that hint while keeping the saved text.
        lobby.SetLlmController(0, config.Id);
        lobby.SetController(1, ControllerType.SimpleAi);
        await Frames(2);
        Check(lobby.StrategyText == "KEEP: guard the city." && lobby.StrategyHint == "", "With a language model chosen again the saved strategy continues");
        await Shot("llm_failure_continue");

        Check(lobby.StrategyEditable, "The strategy of a language model player is editable");
        // Typing, switching to slot 1 and back shows that the edit is held in StrategyOverrides
        // under slot 0.
        lobby.EditStrategy("EDITED: hold the bridge.");
        lobby.SelectSlot(1);
        await Frames(2);
        Check(!lobby.StrategyEditable, "The strategy box of the simple AI is read-only");
        lobby.SelectSlot(0);
        await Frames(2);
        Check(lobby.StrategyText == "EDITED: hold the bridge." && lobby.StrategyOverrides().GetValueOrDefault(0) == "EDITED: hold the bridge.", "A typed strategy stays when another player is highlighted and back");
        // The saved text is put back, so the map-change check can tell it apart from what the
        // other map shows.
        lobby.EditStrategy("KEEP: guard the city.");
        await Frames(1);

        lobby.SelectMap("proving_ground");
        await Frames(3);
        // The button is fetched again after the map change instead of reusing the earlier
        // reference.
        continueButton = lobby.ContinueButton;
        Check(continueButton != null && !continueButton.Disabled && lobby.StrategyText != "KEEP: guard the city.", "On another map continuing stays on and the saved strategy is not shown");
        lobby.SelectMap(map.Id);
        await Frames(3);

        // A selection without a language model shows no strategy at all
        lobby.SetController(0, ControllerType.SimpleAi);
        lobby.SetController(1, ControllerType.SimpleAi);
        lobby.SelectSlot(0);
        await Frames(2);
        Check(!lobby.StrategyVisible, "Without a language model player the strategy box is hidden");

        // A failing player continues as a simple AI
        lobby.ContinueButton.EmitSignal(BaseButton.SignalName.Pressed);
        // Waiting for player 0 to have the Ai controller tells the continued game apart from the
        // interrupted one.
        await WaitUntil(() =>
        {
            GameScreen game = _main.Game;
            return game != null && game.Engine.Players[0].Controller == ControllerType.SimpleAi;
        }, 30f, "the continued game");
        // The same GameId and an empty failure record show that the save was resumed, not a new
        // game.
        Check(Game.GameId == saved.GameId && Game.LlmFailures.Count == 0, "The game continues with the simple AI for that player");
        GameScreen.FailureNoticeSeconds = 10f;
    }
}
