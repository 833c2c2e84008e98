/*
 * Drives the running game through its real interface as a chain of async checks, awaiting frames
 * or seconds so Godot can render and animate between steps. EffectsAsync starts an all-human game,
 * triggers particle effects and a headquarters fall, screenshots them, and checks that a move does
 * not block further input while its animation plays. EndWindowAsync starts an all-CPU game from
 * the lobby and resizes the OS window to check that the end panel stays centered and inside it.
 * ReasoningAsync runs two provider configurations against StandInServer and checks the reasoning
 * window's toggle, copy button, scroll-following and turn hold, plus the reasoning levels the
 * server received. All three share _main, Game and the static GameScreen.AnimationSpeed, which
 * each sets first so a speed left by another test does not carry over.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

public partial class AutoTest : Node
{
    /// <summary>
    /// Runs at real animation speed because the fixed Seconds waits below are timed against effect
    /// lifetimes; changing the speed would shift every screenshot.
    /// </summary>
    private async Task EffectsAsync()
    {
        GameScreen.AnimationSpeed = 1f;
        await Frames(3);
        // First throws if the map list has no entry with this id, which aborts the whole test.
        var river = _main.Maps.First(m => m.Id == "river_crossing");
        // Every player is human-controlled, so no AI acts between the scripted clicks.
        _main.StartGame(river, river.Players.Select(p =>
            new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList());
        await WaitForHumanInput();

        var engine = Game.Engine!;

        // --- Bridges: water foams under the deck ---
        var bridgeHex = engine.Map.AllHexes().First(h => engine.Map[h].Terrain == TerrainType.Bridge);
        // The later particle count only works if the bridge is in view, so the camera is moved
        // there and given two seconds for the foam emitters to appear.
        Game.FocusForTest(bridgeHex, 10f, -55f);
        await Seconds(2f);
        Check(CountParticles(Game) > 0, $"Effects: the water foams at the bridges ({CountParticles(Game)} emitters)");
        await Shot("effects_bridge_foam");

        // --- Timing rule: after the move the player can go on while the animation still plays ---
        var tank = engine.Units.First(u => u.Owner == 0 && u.Type.Class == UnitClass.Tank);
        await Click(tank.Position);
        // Picks the reachable hex with the longest path that has no building and no unit. The
        // longest path gives the longest drive animation, which leaves time for the checks below.
        // For example, a 6-step path wins over a 3-step one.
        var far = Game.CurrentReach!.Paths
            .Where(p => engine.BuildingAt(p.Key) == null && !engine.UnitsAt(p.Key).Any())
            .OrderByDescending(p => p.Value.Count).First();
        Game.FocusForTest(tank.Position, 10f, -55f);
        await Frames(2);
        // Baseline taken before the move, so the dust check below compares against the emitters
        // already present, such as the bridge foam.
        int smokeBefore = CountParticles(Game);
        await Click(far.Key, doubleClick: true);
        await Frames(2);
        // All three must hold together: input is free, the drive is still animating, and the
        // engine has already placed the tank at the target. The model state is ahead of the
        // visuals.
        Check(!Game.Busy && Game.AnimationsPlaying && tank.Position == far.Key,
            "Flow: after a move the human can go on while the animation still plays");
        // Needs a second unit that can still act, so the selection check shows input working while
        // the first tank's animation is queued.
        var other = engine.Units.First(u => u.Owner == 0 && u != tank && !u.HasMoved && engine.BuildingAt(u.Position) == null);
        await Click(other.Position);
        Check(Game.SelectedUnit == other && Game.CurrentReach != null && Game.AnimationsPlaying,
            "Flow: another unit is selected while the first one still drives");
        await Seconds(0.3f);
        Check(CountParticles(Game) > smokeBefore, "Effects: a moving tank raises dust");
        await Shot("effects_dust");
        // Waits for the queued animations to drain before the flag is checked, so the check does
        // not race the drive.
        await AwaitIdle();
        Check(!Game.AnimationsPlaying, "Flow: the queued animations end");

        // --- Smoke from a wreck, muzzle burst and explosion ---
        await Frames(3);
        await Shot("effects_before_smoke");
        // Every effect below is placed relative to the top surface of the tank's hex, lifted by
        // small offsets so it sits above the ground.
        var place = HexLayout.Top(engine.Map, tank.Position);
        global::Terrain.Game.Effects.WreckSmoke(Game, place + Vector3.Up * 0.15f, 4f);
        Game.FocusForTest(tank.Position, 8f, -35f);
        await Seconds(1.6f);
        // The camera basis X is its right-hand axis in world space. The burst starts 1.2 units to
        // the camera's left of the wreck and fires toward the right, so it is seen side-on.
        var toCamera = GetViewport().GetCamera3D().GlobalBasis.X;
        global::Terrain.Game.Effects.MuzzleBurst(Game, place - toCamera * 1.2f + Vector3.Up * 0.45f, toCamera, GameScreen.AnimationSpeed);
        await Seconds(0.14f);
        // Diagnostic output only: lists each particle node directly under Game with its state, so
        // a bad screenshot can be matched to emitter settings.
        foreach (var p in Game.GetChildren(false).OfType<CpuParticles3D>())
        {
            GD.Print($"FX {p.OneShot} emitting={p.Emitting} amount={p.Amount} life={p.Lifetime} pos={p.GlobalPosition} visible={p.IsVisibleInTree()}");
        }
        await Shot("effects_muzzle_and_smoke");
        // Two shots 0.12 s and 0.47 s after the call catch the explosion early and late in its
        // life.
        global::Terrain.Game.Effects.Explosion(Game, place + Vector3.Up * 0.35f, 1.1f, GameScreen.AnimationSpeed);
        await Seconds(0.12f);
        await Shot("effects_explosion_early");
        await Seconds(0.35f);
        await Shot("effects_explosion_late");

        // --- Headquarters falling ---
        var enemyHq = engine.Buildings.First(b => b.Kind == BuildingKind.Headquarters && b.Owner == 1);
        // The fall task is started but not awaited yet, so the screenshots below are taken in the
        // middle of its sequence. Awaiting it later waits for the end state.
        var fall = Game.HeadquartersFallForTest(enemyHq, newOwner: 0);
        await Seconds(1.3f);       // nothing on it yet
        await Shot("hqfall_1_no_flag");
        await Seconds(1.1f);       // the flag goes up
        await Shot("hqfall_2_flag_going_up");
        await fall;
        await Shot("hqfall_3_new_color");
        // Passes only if the camera came within 14 units of the headquarters top during the fall.
        Check(GetViewport().GetCamera3D().GlobalPosition.DistanceTo(HexLayout.Top(engine.Map, enemyHq.Position)) < 14f,
            "Fall: the camera closed in on the headquarters");
    }

    private async Task EndWindowAsync()
    {
        // Speeds up animation eightfold so the CPU players' turns do not slow the run.
        GameScreen.AnimationSpeed = 8f;
        await Frames(3);
        var lobby = _main.Lobby;
        lobby.SetLanguage("de");
        lobby.SelectMap("frontier");
        // Sets lobby slots 0 to 5 to CPU, so no human input is needed before the end panel is
        // shown.
        for (int i = 0; i < 6; i++)
        {
            lobby.SetController(i, ControllerType.SimpleAi);
        }
        await Frames(3);
        // Emits the signal directly instead of simulating a mouse click, so the button's handler
        // runs regardless of layout.
        lobby.StartButton.EmitSignal(BaseButton.SignalName.Pressed);
        // Allows up to 240 s for the game to report it has started.
        await WaitUntil(() => _main.Game?.StartedForTest == true, 240f, "the game");
        await Seconds(1f);

        // Tokens: not drawn at all before the model has produced a figure
        Check(GameScreen.TokenLine(0, 0, 5, false) == "", "Tokens: without figures from the model nothing is shown");
        // A zero second argument must not produce a rate; a "0.0" in the text would mean one was
        // computed anyway.
        Check(!GameScreen.TokenLine(1200, 0, 5, false).Contains("0.0"), "Tokens: without output there is no rate (" + GameScreen.TokenLine(1200, 0, 5, false) + ")");
        // With 100 and 5 the line must contain 20, which is the second argument divided by the
        // third.
        Check(GameScreen.TokenLine(1200, 100, 5, false).Contains("20"), "Tokens: with figures the rate shows (" + GameScreen.TokenLine(1200, 100, 5, false) + ")");
        // Three 16:10 or 16:9 sizes of falling width plus a taller 1024 x 900, so both narrow and
        // tall windows are covered.
        foreach (var size in new[] { new Vector2I(1600, 900), new Vector2I(1280, 800), new Vector2I(1024, 640), new Vector2I(1024, 900) })
        {
            DisplayServer.WindowSetSize(size);
            // Eight frames let the resize reach the viewport and layout before the panel is shown
            // and measured.
            await Frames(8);
            Game.ShowEndPanelForTest();
            await Frames(8);
            var window = GetViewport().GetVisibleRect();
            var panel = Game.EndPanel.GetGlobalRect();
            var offset = panel.GetCenter() - window.GetCenter();
            // The panel center may be off by at most 2 pixels on each axis.
            Check(Math.Abs(offset.X) <= 2f && Math.Abs(offset.Y) <= 2f, $"End window {size.X} x {size.Y}: centered in the main window (off by {offset})");
            // Grow(0.5) allows half a pixel of rounding at the edges before the panel counts as
            // spilling outside.
            Check(window.Grow(0.5f).Encloses(panel), $"End window {size.X} x {size.Y}: inside the window ({panel.Position} {panel.Size} in {window.Size})");
            await Shot($"endwindow_{size.X}x{size.Y}");
        }
        // Restores the default size so later tests and screenshots start from the same window.
        DisplayServer.WindowSetSize(new Vector2I(1600, 900));
    }

    private async Task ReasoningAsync()
    {
        // A very high speed makes the rule-based opponent's moves nearly instant, so the waits are
        // spent on the model player.
        GameScreen.AnimationSpeed = 40f;
        await Frames(3);
        // The using declaration disposes the server when the method returns. The 120 ms delay
        // between streamed parts leaves frames where the reasoning is still arriving.
        using var server = new StandInServer("test-key") { StreamDelayMs = 120 };
        var map = _main.Maps.First(m => m.Id == "river_crossing");

        // --- One graphics setting for all windows, through the lobby ---
        _main.Lobby.SimpleGraphicsCheck.ButtonPressed = true;
        // Checking and then unchecking makes the box change state twice, so the off value is
        // applied and stored as "0".
        _main.Lobby.SimpleGraphicsCheck.ButtonPressed = false;
        await Frames(2);
        Check(GameScreen.TransparentPanels && _main.Database.GetSetting("simple_graphics") == "0",
            "Simple graphics off in the lobby: transparent windows, saved");

        // Each pair runs a full game in turn against the same server, so server.Streamed and
        // server.Reasoning accumulate across both.
        foreach (var (provider, model) in new[] { ("lmstudio", StandInServer.OpenAiModel), ("anthropic", StandInServer.ClaudeModel) })
        {
            var players = new List<PlayerConfig>
            {
                new("Model", map.Players[0].Nation, map.Players[0].DefaultColor, ControllerType.LlmAi),
                new("Rules", map.Players[1].Nation, map.Players[1].DefaultColor, ControllerType.SimpleAi),
            };
            string defaultEffort = provider == "anthropic" ? "high" : "medium";
            // Player index 0 is the model player. The fifth LlmSettings argument is the strategy
            // effort and the sixth the movement level; both are checked at the end against what
            // the server received.
            _main.StartGame(map, players, llm: new Dictionary<int, LlmPlayer>
            {
                [0] = new(new LlmSettings(provider, StandInServer.Url, "test-key", model, defaultEffort,
                    provider == "anthropic" ? "low" : "off"), "Stand-in", "")
            });
            await Frames(3);

            // --- The reasoning window: one toggle, headlines from the intercepts and Markdown ---
            await WaitUntil(() => Game.ReasoningButton.Visible, 30f, provider + ": the reasoning toggle");
            Check(!Game.ReasoningPanel.Visible, provider + ": the reasoning window starts closed");
            Game.ReasoningButton.ButtonPressed = true;
            await Frames(2);
            Check(Game.ReasoningPanel.Visible, provider + ": the toggle opens the reasoning window");
            Check(Game.ReasoningButtonOf(0).Visible && !Game.ReasoningButtonOf(1).Visible,
                provider + ": only the model's player section has a reasoning button");
            await WaitUntil(() => Game.ReasoningContent.Contains("Considering"), 30f, provider + ": reasoning text to copy");
            // Under Xvfb the X11 clipboard handshake needs a few frames
            string copied = "";
            // Tries the copy up to four times and stops as soon as the clipboard holds text.
            for (int attempt = 0; attempt < 4 && copied.Length == 0; attempt++)
            {
                Game.ReasoningCopyButton.EmitSignal(BaseButton.SignalName.Pressed);
                await Frames(3);
                copied = DisplayServer.ClipboardGet();
            }
            Check(copied.Contains("**Considering**") && Game.ReasoningCopyButton.Text.Length == 0
                && Game.ReasoningCopyButton.Icon != null,
                $"{provider}: the icon-only copy button copies the Markdown text (copied {copied.Length} chars)");
            // The place is kept across updates: reading in the middle stays, scrolled up the
            // window does not move, and scrolling to the bottom follows again right up to the end
            await WaitUntil(() => Game.GearsVisible, 30f, provider + ": the turning cogs");
            float cogsAngle = Game.GearsAngle;
            await Frames(12);
            // The cog angle must change within 12 frames while the model is thinking.
            Check(Game.GearsAngle != cogsAngle, provider + ": the cogs turn while the model thinks");
            // Eighty double-spaced lines make the content overflow, so the scroll bar has a range
            // to follow.
            for (int i = 0; i < 80; i++)
            {
                Game.ReasoningAppendForTest($"Line {i} of the reasoning.\n\n");
            }
            await Frames(8);
            var bar = Game.ReasoningScrollBar;
            // "At the end" means within 8 units of the last scroll position, MaxValue minus Page.
            Check(bar.MaxValue > bar.Page && bar.Value >= bar.MaxValue - bar.Page - 8,
                provider + ": at the end the reasoning follows new text");
            bar.Value = 0;
            await Frames(2);
            for (int i = 0; i < 40; i++)
            {
                Game.ReasoningAppendForTest($"More line {i}.\n\n");
            }
            await Frames(8);
            // Scrolled to the top, the value must stay below 4 after 40 more lines arrive.
            Check(bar.Value < 4, $"{provider}: scrolled up, new text does not pull the view to the end ({bar.Value})");
            bar.Value = bar.MaxValue;
            await Frames(2);
            Game.ReasoningAppendForTest("Final line.\n\n");
            await Frames(14);
            Check(bar.Value >= bar.MaxValue - bar.Page - 8,
                provider + ": scrolled back to the end it follows again");

            await WaitUntil(() => Game.ReasoningContent.Contains("Considering"), 30f, provider + ": reasoning text");
            Check(!Game.ReasoningContent.Contains("**") && !Game.ReasoningContent.Contains('`'),
                provider + ": Markdown in the reasoning is formatted, not shown as markup");
            int live = Game.ReasoningContent.Length;
            await Shot("reasoning_" + provider);
            await WaitUntil(() => Game.ReasoningContent.Length > live, 30f, provider + ": more reasoning text");
            Check(server.Streamed > 0, $"{provider}: the answer was streamed ({server.Streamed} requests)");
            Check(Game.TokenTextForTest.Length > 0 && Game.TokenTextForTest.Any(char.IsDigit),
                provider + ": the tokens of the turn show next to the status: " + Game.TokenTextForTest);

            // Takes the middle of the scroll range: with MaxValue 1000 and Page 200 the value is
            // 400. Five appends must then move it by less than 4.
            double middle = Math.Floor((bar.MaxValue - bar.Page) / 2);
            bar.Value = middle;
            await Frames(3);
            for (int attempt = 0; attempt < 5; attempt++)
            {
                Game.ReasoningAppendForTest($"Read in the middle {attempt}.\n\n");
                await Frames(3);
            }
            Check(Math.Abs(bar.Value - middle) < 4,
                $"{provider}: reading in the middle, new text does not move the place ({bar.Value:0}, was {middle:0})");
            // Five rounds of the same scroll-up then scroll-down sequence, with a one-frame gap in
            // between, test that a scroll to the end right after new text arrived is not
            // overridden.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                bar.Value = 0;
                await Frames(3);
                Game.ReasoningAppendForTest($"Arriving while scrolled up {attempt}.\n\n");
                await Frames(1);
                bar.Value = bar.MaxValue;
                await Frames(2);
                Game.ReasoningAppendForTest($"After scrolling back {attempt}.\n\n");
                await Frames(14);
                Check(bar.Value >= bar.MaxValue - bar.Page - 8,
                    $"{provider}: a scroll to the end right after new text is kept ({attempt}: {bar.Value:0} of {bar.MaxValue - bar.Page:0})");
            }

            // Waits up to 120 s for the game to hold the model's turn while the reasoning window
            // is open.
            await WaitUntil(() => Game.HeldForReasoningForTest, 120f, provider + ": the held turn");
            Check(Game.ReasoningSignVisible, provider + ": a sign says the game goes on when the window is closed");
            Check(Game.WindowsTransparentForTest, provider + ": with transparency on the windows over the board are see-through");
            // The title must match one of the five localized headlines, each formatted with
            // "Model".
            Check(Enumerable.Range(1, 5).Any(i => Game.ReasoningTitleForTest == Localization.T($"hud.reasoning.title.{i}", "Model")),
                provider + ": the window has one of the intercept headlines: " + Game.ReasoningTitleForTest);
            await Frames(2);
            // A missing "≈" and a present input label mean the counts come from the service, not
            // an estimate.
            Check(Game.TokenTextForTest.Length > 0 && !Game.TokenTextForTest.Contains('≈')
                && Game.TokenTextForTest.Contains(Localization.T("hud.tokens.in", "").Trim()),
                provider + ": after planning the tokens are the exact numbers of the service: " + Game.TokenTextForTest);
            // Records round, phase and current player; if none of them changes during 90 frames,
            // the turn counts as held.
            var held = (Round: Game.Engine!.Round, Phase: Game.Engine.Phase, Player: Game.Engine.CurrentPlayer.Index);
            await Frames(90);
            Check(Game.Engine.Round == held.Round && Game.Engine.Phase == held.Phase && Game.Engine.CurrentPlayer.Index == held.Player,
                provider + ": the turn does not end while the reasoning is open");
            await Shot("reasoning_" + provider + "_held");

            // Closing the window removes the hold
            Game.ReasoningButton.ButtonPressed = false;
            // Any change of round, phase or player after the window closes shows that the hold was
            // released.
            await WaitUntil(() => Game.Engine.Round != held.Round || Game.Engine.Phase != held.Phase
                || Game.Engine.CurrentPlayer.Index != held.Player, 30f,
                provider + ": the turn after closing");
            Check(!Game.ReasoningPanel.Visible, provider + ": closing the window lets the game go on");
            long done = Game.Engine.Round;
            // Passes once two more rounds have been played or the game has ended, whichever comes
            // first.
            await WaitUntil(() => Game.Engine.Round > done + 1 || Game.EndPanel.Visible, 120f,
                provider + ": turns go on without the window");

            // Single throws unless exactly one model player exists, which the setup above
            // guarantees.
            Check(Game.LlmPlayers.Single().FallbackDecisions == 0, provider + ": no decision fell back to the rule-based AI");
            // These expected strings pair the provider with the effort levels passed in
            // LlmSettings: high and low for the second provider, medium and off for the first.
            string strategyParams = provider == "anthropic" ? "claude:adaptive:high" : "openai:medium";
            string movementParams = provider == "anthropic" ? "claude:adaptive:low" : "openai:off";
            Check(server.Reasoning.Contains(strategyParams) && server.Reasoning.Contains(movementParams),
                $"{provider}: strategy requests use the strategy level and unit choices the movement level ({string.Join(", ", server.Reasoning)})");
        }
    }

    /// <summary>
    /// Same direct signal emission as the lobby start button uses.
    /// </summary>
    static void Press(BaseButton button) => button.EmitSignal(BaseButton.SignalName.Pressed);

    static void Choose(OptionButton select, int index)
    {
        // Godot's Select does not emit item_selected by itself, so the signal is emitted by hand
        // for the handlers to run.
        select.Select(index);
        select.EmitSignal(OptionButton.SignalName.ItemSelected, index);
    }

    async Task ReplaceTextAsync(LineEdit field, string text)
    {
        // Erases the field first so the typed text replaces the old content instead of being
        // appended to it.
        await EraseAsync(field);
        await TypeAsync(field, text);
    }
}
