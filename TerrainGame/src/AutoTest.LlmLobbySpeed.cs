/*
 * Drives the lobby, the settings dialogs and the game screen through simulated presses, typing and
 * clicks. It then checks the visible state, the database and the requests recorded by a
 * StandInServer. AddLlmConfigAsync takes one language model configuration through the add dialog,
 * saving and editing, and returns its stored id. LlmLobbyAsync calls it three times with one
 * shared server, uses the ids to assign players and waits for a full match between two
 * configurations. SpeedAsync compares the speed sliders with GameScreen.AnimationSpeed and the
 * "animation_speed" setting. Each press is followed by a few frames so the interface can react,
 * and the lobby and dialog are read again from _main or the manager after such actions rather than
 * kept from before.
 */
using System.Globalization;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;
using Environment = System.Environment;
using Path = System.IO.Path;

namespace Terrain.Game;

/// <summary>
/// Drives the real application like a player: starts a game, presses buttons by
/// clicking the buttons as a mouse would, and saves screenshots.
/// </summary>
public partial class AutoTest : Node
{
    // ----------------------------------------------------- language model strategy

    /// <summary>
    /// Adds a language model configuration through the dialog, checks the model list,
    /// the reasoning levels and the parallel setting, and returns the stored id.
    /// </summary>
    async Task<long> AddLlmConfigAsync(string name, string provider, string key,
        string expectedModel, StandInServer server, string reasoning = "",
        string[]? expectedReasoning = null, string strategy = "")
    {
        var manager = _main.Lobby.OpenPlayerManager();
        await Frames(2);
        Press(manager.AddLlmButton);
        await Frames(3);

        var dialog = manager.LlmDialog;
        var providers = LlmProviders.All.ToList();
        // Selects the provider by its position in LlmProviders.All, so the dropdown order is
        // expected to match that list; an id missing from the list gives index -1.
        Choose(dialog.ProviderSelect, providers.FindIndex(p => p.Id == provider));
        await Frames(1);
        Check(dialog.UrlField.Text == LlmProviders.Get(provider).DefaultUrl,
            $"{provider}: choosing the provider fills in its URL");
        // Later checks expect the model list and the settings test to succeed at this address, so
        // the StandInServer has to answer there.
        await ReplaceTextAsync(dialog.UrlField, StandInServer.Url);

        await TypeAsync(dialog.KeyField, key);
        await ReplaceTextAsync(dialog.NameField, name);

        // opening the list asks the server for the installed models
        server.ModelListDelayMs = 400;
        // The 400 ms delay set just before keeps the model request pending, so two frames after
        // opening, the list must still hold only the loading entry; the delay goes back to 0 once
        // the list has loaded.
        dialog.ModelSelect.ShowPopup();
        await Frames(2);
        Check(dialog.ModelSelect.ItemCount == 1
            && dialog.ModelSelect.GetItemText(0) == Localization.T("llm.loading_models"),
            $"{provider}: opening the model list shows \"{Localization.T("llm.loading_models")}\"");
        await WaitUntil(() => dialog.ModelsLoaded, timeoutSeconds: 20, what: "the model list");
        await Frames(2);
        server.ModelListDelayMs = 0;
        // Exactly one model, expectedModel, must come back; any extra or missing entry fails
        // SequenceEqual.
        Check(dialog.Models.SequenceEqual(new[] { expectedModel }),
            $"{provider}: the model list was loaded from the server: {string.Join(", ", dialog.Models)}");
        var popup = dialog.ModelSelect.GetPopup();
        Check(popup.Visible && popup.ItemCount == 1 && popup.GetItemText(0) == expectedModel,
            $"{provider}: the open list shows the loaded models");
        // Closes the popup so it does not stay open over the dialog for the following steps.
        dialog.ModelSelect.GetPopup().Hide();

        // both reasoning levels start at their defaults
        Check(dialog.ReasoningSelect.Selected == 0 && dialog.MoveReasoningSelect.Selected == 0,
            $"{provider}: new configurations start with the model default and \"same as strategy reasoning\"");
        // Index 0 in both dropdowns is the default entry, and both stay disabled until a model is
        // chosen.
        Check(dialog.ReasoningSelect.Disabled && dialog.MoveReasoningSelect.Disabled,
            $"{provider}: without a model both reasoning dropdowns are switched off");

        // choosing the model fills the reasoning options in by asking the service again
        if (provider == "lmstudio") server.ModelListDelayMs = 400;
        // Only the "lmstudio" provider gets a delay here, because only its branch below checks the
        // loading text while levels are queried; other providers go straight to waiting for
        // ReasoningLoaded.
        Choose(dialog.ModelSelect, 0);
        Check(!dialog.ReasoningSelect.Disabled && !dialog.MoveReasoningSelect.Disabled,
            $"{provider}: with a model both reasoning dropdowns are switched on");
        if (provider == "lmstudio")
        {
            await Frames(3);
            Check(dialog.ReasoningSelect.GetItemText(0) == Localization.T("llm.reasoning.loading")
                && dialog.MoveReasoningSelect.GetItemText(0) == Localization.T("llm.reasoning.loading")
                && dialog.ReasoningSelect.TooltipText == Localization.T("llm.reasoning.loading"),
                $"{provider}: while the levels are queried both dropdowns and the tooltip say so");
        }
        await WaitUntil(() => dialog.ReasoningLoaded, timeoutSeconds: 20, what: "the reasoning levels");
        server.ModelListDelayMs = 0;
        await Frames(2);
        if (expectedReasoning != null)
        {
            // ReasoningOptions holds the model default as an empty string at index 0, followed by
            // the levels; expectedReasoning [low, medium, high, max] requires ReasoningOptions to
            // be ["", low, medium, high, max].
            Check(dialog.ReasoningOptions.Skip(1).SequenceEqual(expectedReasoning)
                && dialog.ReasoningOptions[0] == "",
                $"{provider}: the reasoning choice offers the model default and {string.Join("/", expectedReasoning)}: " +
                $"{string.Join("/", dialog.ReasoningOptions)} ({dialog.ReasoningInfo.Text})");
        }
        Choose(dialog.ReasoningSelect, dialog.ReasoningOptions.ToList().IndexOf(reasoning));
        var moveLevel = reasoning;
        // The movement dropdown has one more entry in front, "same as strategy reasoning", so the
        // same level sits one index further on. With options ["", low, medium, high, max] and
        // reasoning "high", the strategy dropdown gets 3 and the movement dropdown 4, and
        // MoveReasoning must then save as "high".
        Choose(dialog.MoveReasoningSelect, dialog.ReasoningOptions.ToList().IndexOf(reasoning) + 1);
        dialog.StrategyField.Text = strategy;

        // parallel use is off by default for the services that run one model at a time
        var parallelByDefault = provider is not "lmstudio" and not "ollama" and not "custom";
        Check(dialog.ParallelCheck.ButtonPressed == parallelByDefault,
            $"{provider}: parallel use is {(parallelByDefault ? "on" : "off")} by default");

        // Busy stays true until the settings test finishes, and success is recognised by the model
        // name appearing in Status.
        Press(dialog.TestButton);
        await WaitUntil(() => !dialog.Busy, timeoutSeconds: 30, what: "the settings test");
        Check(dialog.Status.Text.Contains(expectedModel, StringComparison.Ordinal),
            $"{provider}: \"{Localization.T("llm.test")}\" succeeds: {dialog.Status.Text}");
        await Shot("llm_dialog_" + provider);

        Press(dialog.SaveButton);
        await Frames(3);
        // Rows are matched by name, taking the last if several share it; a missing row leaves row
        // null, and the checks below then fail through the null-conditional accesses instead of
        // throwing.
        var row = manager.LlmRows.LastOrDefault(r => r.Config.Name == name);
        Check(row != null && row.Config.Model == expectedModel && row.Config.Provider == provider,
            $"{provider}: the configuration is saved with its model");
        Check(row?.Config.Reasoning == reasoning && row?.Config.Strategy == strategy,
            $"{provider}: reasoning \"{row?.Config.Reasoning}\" and starting strategy are saved");
        Check(row?.Config.MoveReasoning == moveLevel,
            $"{provider}: the movement reasoning \"{row?.Config.MoveReasoning}\" is saved (chosen \"{moveLevel}\")");

        // the default leaves the parallel setting with the service, whichever it is
        Check(row != null && row.Config.Parallel == null,
            $"{provider}: an untouched parallel setting keeps following the default");

        // the setting is stored per configuration and shown in the edit dialog
        if (row != null)
        {
            // Switches the checkbox away from its default and then back, saving and reopening each
            // time; afterwards Parallel holds an explicit value equal to the default rather than
            // null.
            foreach (var wanted in new[] { !parallelByDefault, parallelByDefault })
            {
                Press(row.Edit);
                await Frames(3);
                var editDialog = manager.LlmDialog;
                editDialog.ParallelCheck.ButtonPressed = wanted;
                Press(editDialog.SaveButton);
                await Frames(3);
                // Looked up again after saving so the next Edit press and the check use the row
                // listed now.
                row = manager.LlmRows.Last(r => r.Config.Name == name);
                Check(row.Config.Parallel == wanted,
                    $"{provider}: parallel use {(wanted ? "on" : "off")} is saved");

                Press(row.Edit);
                await Frames(3);
                Check(manager.LlmDialog.ParallelCheck.ButtonPressed == wanted,
                    $"{provider}: the edit dialog shows it");
                // Cancel closes the dialog without saving, so the value checked in the next round
                // comes only from the save above.
                Press(manager.LlmDialog.CancelButton);
                await Frames(2);
            }
        }

        // the dialog opens with what is stored and still offers the levels
        if (row != null)
        {
            Press(row.Edit);
            await Frames(3);
            var again = manager.LlmDialog;
            Check(again.SelectedMoveReasoning == moveLevel,
                $"{provider}: the edit dialog shows the saved movement reasoning \"{again.SelectedMoveReasoning}\"");
            // Not awaited; the test waits on ReasoningLoaded instead, then checks that reloading
            // the levels resets neither saved selection.
            again.LoadReasoningAsync(false);
            await WaitUntil(() => again.ReasoningLoaded, timeoutSeconds: 20, what: "the reasoning levels again");
            await Frames(2);
            Check(again.SelectedMoveReasoning == moveLevel && again.SelectedReasoning == reasoning,
                $"{provider}: after asking the service again both levels stay " +
                $"(\"{again.SelectedReasoning}\", \"{again.SelectedMoveReasoning}\")");
            Press(again.CancelButton);
            await Frames(2);
        }
        // Returns 0 when no saved row was found; callers use the id to set the configuration as a
        // player's controller.
        return row?.Config.Id ?? 0;
    }

    /// <summary>
    /// Stores configurations, puts two of them on a map as language model players and
    /// watches one complete game of the duel over HTTP.
    /// </summary>
    async Task LlmLobbyAsync()
    {
        await Frames(3);
        // One server answers every request of this method, dialog tests and the duel alike, and is
        // disposed when the method returns; its recorded schemas, reasoning values and prompts
        // therefore cover all of them.
        using var server = new StandInServer("lobby-test-key");
        var lobby = _main.Lobby;
        lobby.SelectMap("river_crossing");
        await Frames(2);

        // --- players manager: humans, and one language model configuration per service
        var manager = lobby.OpenPlayerManager();
        await Frames(2);
        // A fresh database must hold exactly one "lmstudio" configuration and one human; that
        // configuration's id is kept as defaultId for the refusal and delete steps.
        Check(manager.LlmRows.Count == 1 && manager.LlmRows[0].Config.Provider == "lmstudio",
            "A new database starts with one LM Studio configuration");
        Check(manager.HumanRows.Count == 1, "A new database starts with one human");
        Press(manager.AddHumanButton);
        await Frames(3);
        await ReplaceTextAsync(manager.HumanRows[^1].Name, "Kai");
        Check(_main.Database.LoadHumans().Any(h => h.Name == "Kai"), "A new human is saved with the typed name");
        await Shot("players_manager");

        var defaultId = manager.LlmRows[0].Config.Id;
        // Adds a "custom", an "anthropic" and an "lmstudio" configuration; the last id is not
        // kept, while "Local" and "Cloud" later play the duel.
        var openAiId = await AddLlmConfigAsync("Local", "custom", "lobby-test-key", StandInServer.OpenAiModel, server,
            reasoning: "low", expectedReasoning: LlmProviders.Get("custom").Reasoning.ToArray());
        var claudeId = await AddLlmConfigAsync("Cloud", "anthropic", "lobby-test-key", StandInServer.ClaudeModel, server,
            reasoning: "high", expectedReasoning: ["low", "medium", "high", "max"],
            strategy: "OPENING: hold the city, then cross the bridge.");
        await AddLlmConfigAsync("Studio", "lmstudio", "lobby-test-key", StandInServer.OpenAiModel, server, reasoning: "off",
            expectedReasoning: ["off", "on"]);

        lobby = _main.Lobby;
        var keyPath = _main.Secrets.PathFor(claudeId);
        // The key must load back unchanged and exist as a file, and it must not appear as plain
        // UTF-8 text in that file's bytes.
        Check(_main.Secrets.Load(claudeId) == "lobby-test-key"
            && File.Exists(keyPath)
            && !System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(keyPath)).Contains("lobby-test-key"),
            "The API key is stored encrypted for the configuration");
        Check(!keyPath.StartsWith(Godot.ProjectSettings.GlobalizePath("user://"), StringComparison.OrdinalIgnoreCase),
            "Keys of the test database stay out of the real profile");

        // editing keeps the key without showing it
        Press(manager.LlmRows.First(r => r.Config.Id == openAiId).Edit);
        await Frames(3);
        var dialog = manager.LlmDialog;
        // When editing, the stored model is selected but the list is not loaded until asked for.
        Check(dialog.SelectedModel == StandInServer.OpenAiModel && !dialog.ModelsLoaded,
            "The edit form shows the stored model without loading the list");
        // Appending "/" changes the URL, which must clear both the loaded models and the dropdown
        // items.
        await TypeAsync(dialog.UrlField, "/");
        Check(dialog.Models.Count == 0 && dialog.ModelSelect.ItemCount == 0,
            "Changing the URL empties the model list");
        await ReplaceTextAsync(dialog.KeyField, "wrong");
        Press(dialog.TestButton);
        await WaitUntil(() => !dialog.Busy, timeoutSeconds: 30, what: "the test with a wrong key");
        Check(dialog.Status.Text == Localization.T("llm.error.auth"), $"A wrong key is explained: {dialog.Status.Text}");
        Press(dialog.CancelButton);
        await Frames(3);
        // After Cancel, the key and URL read from storage are still those saved by
        // AddLlmConfigAsync, so the appended "/" and the wrong key were discarded.
        Check(_main.Secrets.Load(openAiId) == "lobby-test-key"
            && _main.Database.LoadLlmConfigs().First(c => c.Id == openAiId).Url == StandInServer.Url,
            "Cancel keeps the stored settings");

        // an unreachable service and a wrong key read cleanly in the test too
        Press(manager.LlmRows.First(r => r.Config.Id == defaultId).Edit);
        await Frames(3);
        dialog = manager.LlmDialog;
        // The checks expect nothing to answer at this port; the status must start with the
        // unreachable message and carry the hint text looked for below.
        await ReplaceTextAsync(dialog.UrlField, "http://localhost:17299");
        Press(dialog.TestButton);
        await WaitUntil(() => !dialog.Busy, timeoutSeconds: 60, what: "the test against a missing server");
        Check(dialog.Status.Text.StartsWith(Localization.T("llm.error.unreachable"), StringComparison.Ordinal)
            && dialog.Status.Text.Contains("Serve on Local Network", StringComparison.Ordinal),
            $"An unreachable LM Studio is explained: {dialog.Status.Text}");
        Press(dialog.CancelButton);
        await Frames(3);

        // --- the lobby offers the configurations and starts a game with them
        Press(manager.CloseButton);
        await Frames(3);
        lobby = _main.Lobby;
        var choices = lobby.ControllerChoices(0);
        Check(choices.Contains("Kai")
            && choices.Contains(Localization.T("controller.SimpleAi")),
            $"The player choice offers humans and the simple AI: {string.Join(" | ", choices)}");
        Check(choices.Contains("Local: " + Localization.T("llm.provider.custom") + " – stand-in-model")
            && choices.Contains("Cloud: Anthropic Claude – stand-in-claude"),
            $"Players can choose each configuration: {string.Join(" | ", choices)}");

        // without a model the game does not start
        lobby.SetLlmController(0, defaultId);
        Press(lobby.StartButton);
        await Frames(2);
        Check(_main.Game == null && lobby.Message.Contains("LM Studio", StringComparison.Ordinal),
            $"Starting without a model is refused: {lobby.Message}");

        // deleting removes the configuration and resets the player using it
        manager = lobby.OpenPlayerManager();
        await Frames(2);
        Press(manager.LlmRows.First(r => r.Config.Id == defaultId).Delete);
        await Frames(2);
        // The confirmation's OK button is triggered by emitting its Pressed signal directly.
        manager.DeleteDialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        await Frames(3);
        var remaining = manager.LlmRows.Count;
        Press(manager.CloseButton);
        await Frames(3);
        lobby = _main.Lobby;
        // Four configurations existed, the default plus three added, so one deletion leaves 3;
        // slot 0, which used the deleted one, must fall back to the simple AI.
        Check(remaining == 3
            && lobby.ControllerText(0) == Localization.T("controller.SimpleAi"),
            "Deleting a configuration removes it and resets its players");

        // the choice survives opening the manager and switching the language
        lobby.SetLlmController(0, openAiId);
        lobby.SetLlmController(1, openAiId);
        // The language is switched and switched back, so it ends as it was after the lobby has
        // been rebuilt twice.
        lobby.SetLanguage(Localization.Language == "de" ? "en" : "de");
        await Frames(3);
        lobby.SetLanguage(Localization.Language == "de" ? "en" : "de");
        await Frames(3);
        Check(lobby.ControllerText(0).StartsWith("Local", StringComparison.Ordinal)
            && lobby.ControllerText(1).StartsWith("Local", StringComparison.Ordinal),
            "The controller choice survives a rebuild of the lobby");
        await Shot("llm_lobby");

        // --- one full game of the duel between the two language models, over HTTP
        GameScreen.AnimationSpeed = 40;
        Press(lobby.StartButton);
        await WaitUntil(() => _main.Game is { Ais.Count: 2 }, timeoutSeconds: 30, what: "the game start");
        Check(Game.ControllerLabel(0).EndsWith(" #1", StringComparison.Ordinal)
            && Game.ControllerLabel(1).EndsWith(" #2", StringComparison.Ordinal),
            "Shared configurations are numbered: " + Game.ControllerLabel(0) + " / " + Game.ControllerLabel(1));
        _main.ShowLobby();
        await Frames(3);

        // The lobby is read again after ShowLobby, and the duel puts "Local" against "Cloud".
        lobby = _main.Lobby;
        lobby.SetLlmController(0, openAiId);
        lobby.SetLlmController(1, claudeId);
        // Speed 2 holds for the inspection steps below and is raised to 40 again before waiting
        // for the end of the game.
        GameScreen.AnimationSpeed = 2;
        Press(lobby.StartButton);
        await WaitUntil(() => _main.Game is { Ais.Count: 2 }, timeoutSeconds: 30, what: "the game start");
        await Frames(5);
        Check(Game.WithoutHumans && Game.WholeBoardVisibleForTest(), "A game without humans starts with the whole board in view");
        await Shot("llm_duel");

        // a unit is inspected while a language model thinks and through its tween
        await WaitUntil(() => Game.Inspecting, timeoutSeconds: 30, what: "a computer turn");
        // Takes a unit that stands on no building, so a click on its square has only the unit to
        // show.
        var watched = Game.Engine.Units.First(u =>
            !Game.Engine.Buildings.Any(b => b.Position == u.Position));
        PressAndRelease(Game.ScreenPosition(watched.Position));
        await Frames(2);
        Check(Game.InspectedUnitForTest == watched.Id
            && Game.PanelTitleForTest == Localization.UnitName(watched.Type),
            $"A click during the computer's turn shows the unit: {Game.PanelTitleForTest}");
        await Shot("inspect_ai_turn");
        var building = Game.Engine.Buildings.First(b => b.Type == BuildingType.Headquarters);
        PressAndRelease(Game.ScreenPosition(building.Position));
        await Frames(2);
        Check(Game.PanelTitleForTest == Localization.T("building.Headquarters"),
            $"A click during the computer's turn shows the building: {Game.PanelTitleForTest}");
        // Clicking the unit again leaves it inspected while the next round is awaited.
        PressAndRelease(Game.ScreenPosition(watched.Position));
        await Frames(2);

        // the shown unit follows the computer's moves into the next round
        var round = Game.Engine.Round;
        // The game may end before another round begins, so a visible end panel also ends the wait.
        await WaitUntil(() => Game.Engine.Round > round || Game.EndPanel.Visible,
            timeoutSeconds: 120, what: "the next round");
        var still = Game.Engine.FindUnit(watched.Id);
        // If the unit is gone, nothing may be inspected; if it still exists, the panel may show it
        // or nothing, but never another unit.
        Check(still == null
                ? Game.InspectedUnitForTest == null
                : Game.InspectedUnitForTest == null || Game.InspectedUnitForTest == watched.Id,
            "The shown unit is refreshed or dropped as the computer plays");
        Check(Game.WholeBoardVisibleForTest(), "The camera does not follow single moves in a game without humans");

        GameScreen.AnimationSpeed = 40;
        await WaitUntil(() => Game.EndPanel.Visible, timeoutSeconds: 240, what: "the game between two language models");
        var duel = Game.Ais.Values.OfType<LlmAi>().ToList();
        GD.Print($"Duel: requests={server.Requests} " +
            string.Join(", ", duel.Select(a => $"decisions={a.ModelDecisions} fallbacks={a.FallbackDecisions} lastError={a.LastError}")));
        // Every move must come from the models: each LlmAi needs at least one model decision and
        // zero fallback decisions.
        Check(duel.Count == 2 && duel.All(a => a.ModelDecisions > 0 && a.FallbackDecisions == 0),
            "Both language models decided every move over HTTP");
        // IsSupersetOf allows further schema names, as long as the strategy and assignment
        // requests of both APIs appear.
        Check(server.Schemas.IsSupersetOf(["openai:strategy", "openai:assignments", "claude:strategy", "claude:assignments"]),
            "Both APIs were used: " + string.Join(", ", server.Schemas.Order()));
        // SetEquals requires exactly these three values and no others, across every request the
        // shared server received.
        Check(server.Reasoning.SetEquals(["openai:low", "claude:adaptive:high", "openai:off"]),
            "Each model gets its reasoning setting: " + string.Join(", ", server.Reasoning));
        // Exactly two distinct system prompts means each model kept a single one throughout the
        // game.
        Check(server.Systems.Count == 2,
            $"Each model gets the same system prompt in every request ({server.Systems.Count} different)");
        Check(server.CacheMarks > 0, "Claude requests mark the map context for the prompt cache");
        // The first condition finds the starting strategy of "Cloud"; the second needs a later
        // prompt whose strategy section begins with one of the two notebook texts.
        Check(server.Prompts.Any(p => p.Contains("## Strategy\nOPENING: hold the city", StringComparison.Ordinal)) &&
            server.Prompts.Any(p => p.Contains("## Strategy\nAdvance. Notebook", StringComparison.Ordinal) ||
                                    p.Contains("## Strategy\nBuilt. Notebook", StringComparison.Ordinal)),
            "The starting strategy reaches the model and later requests carry the rewritten notebook");
        // LoadResults(1) must yield exactly one result, and its player text must name both
        // configurations.
        var result = _main.Database.LoadResults(1).Single().Players;
        Check(result.Contains("Local:", StringComparison.Ordinal)
            && result.Contains("Cloud:", StringComparison.Ordinal),
            "The result names both language models: " + result);
        await Shot("llm_duel_end");
    }

    /// <summary>
    /// The animation speed is one setting for lobby and game, stored with the database.
    /// In a fresh database it starts at 1×; with --expect-speed the speed stored by the
    /// last session is checked instead.
    /// </summary>
    async Task SpeedAsync()
    {
        await Frames(3);
        // The slider value is an index into SpeedControl.Speeds, not the speed itself, so every
        // expectation below converts with Array.IndexOf.
        var slider = _main.Lobby.SpeedSlider.GetNode<HSlider>("SpeedSlider");
        // Without --expect-speed the expectation is 1; the invariant culture parses "1.5" the same
        // way on any locale.
        var expectedSpeed = float.Parse(Main.ArgumentValue(_args, "--expect-speed") ?? "1",
            CultureInfo.InvariantCulture);
        Check(GameScreen.AnimationSpeed == expectedSpeed
                && slider.Value == Array.IndexOf(SpeedControl.Speeds, expectedSpeed),
            Main.ArgumentValue(_args, "--expect-speed") == null
                ? "A new database starts at 1×: " + SpeedControl.Format(GameScreen.AnimationSpeed)
                : "The speed of the last session is restored: " + SpeedControl.Format(GameScreen.AnimationSpeed));

        // A run with --expect-speed only checks the restored value and skips the rest.
        if (Main.ArgumentValue(_args, "--expect-speed") != null) return;

        // the lobby control sets the speed and remembers it
        slider.Value = Array.IndexOf(SpeedControl.Speeds, 4f);
        await Frames(1);
        // Moving the slider is enough: one frame later both the static speed and the stored
        // setting must read 4, stored as the text "4".
        Check(GameScreen.AnimationSpeed == 4 && _main.Database.GetSetting("animation_speed") == "4",
            "The lobby slider sets and saves the animation speed");

        var lobbyValue = slider.Value;
        var map = _main.Maps.First(m => m.Id == "river_crossing");
        // All players of the map are human, so the game waits for input instead of playing by
        // itself.
        _main.StartGame(map, map.Players
            .Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList());
        await WaitForHumanInput(timeoutSeconds: 240);
        var inGame = Game.SpeedSlider.GetNode<HSlider>("SpeedSlider");
        Check(inGame.Value == lobbyValue, "The game shows the same speed");
        Check(Game.SpeedSlider.GetChildren(false).OfType<Label>().Any(l => l.Text == Localization.T("speed.label")),
            "The speed control in the game has a label");
        // End Turn stays at the right of the status bar
        var viewport = GetViewport().GetVisibleRect().Size;
        var endTurn = Game.EndTurnButton.GetGlobalRect();
        // The button's top must be below 80% of the viewport height and its right edge past 60% of
        // the width; in a 1920×1080 view that means Y above 864 and a right edge beyond 1152.
        Check(endTurn.Position.Y > viewport.Y * 0.8f && endTurn.End.X > viewport.X * 0.6f,
            $"End Turn sits at the right of the status bar: {endTurn}");

        // the game sets and remembers it; the same move takes proportionally longer
        var slow = await MeasureSlideAsync(1);
        var fast = await MeasureSlideAsync(4);
        GD.Print($"Move at 1x: {slow:0.00} s, at 4x: {fast:0.00} s");
        Check(_main.Database.GetSetting("animation_speed") == "4" && fast < slow * 0.6,
            $"Moves follow the speed set in the game: {slow:0.00} s at 1×, {fast:0.00} s at 4×");
        await Shot("speed_hud");

        // Setting the game slider to 2× must show in the lobby slider after returning there.
        inGame.Value = Array.IndexOf(SpeedControl.Speeds, 2f);
        _main.ShowLobby();
        await Frames(3);
        Check(_main.Lobby.SpeedSlider.GetNode<HSlider>("SpeedSlider").Value == Array.IndexOf(SpeedControl.Speeds, 2f),
            "The lobby shows the speed set in the game");

        // the next game restores it
        _main.StartGame(map, map.Players
            .Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList());
        await WaitForHumanInput(timeoutSeconds: 240);
        // A new game with the same human players must open with the 2× index.
        Check(Game.SpeedSlider.GetNode<HSlider>("SpeedSlider").Value == Array.IndexOf(SpeedControl.Speeds, 2f), "The next game keeps the speed");
        // Leaves the game slider at the 4× index as the last speed this method sets.
        Game.SpeedSlider.GetNode<HSlider>("SpeedSlider").Value = Array.IndexOf(SpeedControl.Speeds, 4f);
    }

    /// <summary>
    /// Sets the game's speed control to the speed, lets a unit of the player walk three hexes and
    /// returns the seconds the walk took on screen. Each call moves another unit the same
    /// distance, so the times compare.
    /// </summary>
    async Task<double> MeasureSlideAsync(float speed)
    {
        Game.SpeedSlider.GetNode<HSlider>("SpeedSlider").Value = Array.IndexOf(SpeedControl.Speeds, speed);
        await Frames(1);
        var engine = Game.Engine;
        // The first unit outside any building with a free hex exactly three steps away; a path
        // lists the start too, so three steps are four hexes.
        var (walker, goal) = engine.Units.Where(u => engine.CanMove(u) && engine.BuildingAt(u.Position) == null)
            .SelectMany(u => engine.GetReachable(u).Paths
                .Where(p => p.Value.Count == 4 && !engine.UnitsAt(p.Key).Any() && engine.BuildingAt(p.Key) == null)
                .Select(p => (Unit: u, Goal: p.Key)))
            .First();
        await Click(walker.Position);
        ulong start = Time.GetTicksUsec();
        await Click(goal, doubleClick: true);
        await WaitUntil(() => !Game.Busy && !Game.AnimationsPlaying, 60f, "the move");
        return (Time.GetTicksUsec() - start) / 1e6;
    }
}
