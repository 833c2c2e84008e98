/*
 * Drives the running game through the lobby and live matches, checks the HUD's geometry and
 * localized texts with Check calls, and renders landscape views into their own viewports.
 * HudLayoutAsync walks three maps (2, 4 and 6 seats) times eight languages. Each pass starts a
 * match with seat 0 human and the rest AI, waits until the human plans and every AI cell is
 * dimmed, then runs CheckHud and, in German only, CheckTabs. After the loop, the last match
 * (frontier, six seats, zh) is still running, and CheckReasoningPerPlayer works on it. Only then
 * does CheckQueuedHumans start a fresh two-human match, so this order matters. LandscapeAsync
 * stands apart: it builds a viewport per view, renders it, saves a PNG and frees the viewport.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

public partial class AutoTest : Node
{
    private async Task HudLayoutAsync()
    {
        // A faster animation speed keeps the whole run short.
        GameScreen.AnimationSpeed = 8f;
        // Turned off before any match starts, so it holds for every match of this run, including
        // the one in CheckQueuedHumans.
        GameScreen.ShowObjectivesIntro = false;
        await Frames(3);
        // The map loop wraps the language loop without braces, so 3 × 8 = 24 matches start;
        // players sets how many seats get a controller and how many cells CheckHud expects.
        foreach (var (mapId, players) in new[]
            {("river_crossing", 2), ("delta", 4), ("frontier", 6)})
        foreach (var language in new[] { "en", "de", "uk", "ru", "pt", "pl", "fr", "zh" })
        {
            _main.ShowLobby();
            await Frames(3);
            var lobby = _main.Lobby;
            lobby.SetLanguage(language);
            lobby.SelectMap(mapId);
            // Seat 0 is always the human and every other seat an AI; CheckHud relies on this when
            // it expects cell 0 highlighted and cell 1 dimmed.
            for (var i = 0; i < players; i++)
                lobby.SetController(i, i == 0 ? ControllerType.Human : ControllerType.SimpleAi);
            await Frames(3);
            // Emitting Pressed runs the start button's handlers as a click would, with no input
            // events.
            lobby.StartButton.EmitSignal(BaseButton.SignalName.Pressed);

            // The computer players plan first; the planning of the first
            // human opens only once all of them are done.
            await WaitUntil(() => Game is { IsPlanning: true }, 240f, "the planning");
            // Range(1, players - 1) covers the AI seats 1 to players-1, e.g. seats 1 to 5 with six
            // players; a dimmed cell is taken as an AI that has finished.
            await WaitUntil(() => Enumerable.Range(1, players - 1).All(i => Game.PlayerDimmedForTest(i)),
                120f, "the computer players' plans");
            await Frames(4);

            // The label is built as "<players> players, <language>", so CheckHud can read the
            // language from its end.
            await CheckHud($"{players} players, {language}", players);
            // One screenshot per language.
            await Shot($"hud_{players}_{language}");
            // Tabs are checked once per map, in German only; CheckTabs clicks and changes the
            // selection, so it runs after the screenshot.
            if (language == "de")
                await CheckTabs(players);
        }
        // Both run after the loop: the reasoning check uses the last match started above (six
        // seats), which it needs because it reads cells 1 to 3.
        await CheckReasoningPerPlayer();
        await CheckQueuedHumans();
    }

    private async Task CheckHud(string what, int players)
    {
        await Frames(1);
        var viewport = GetViewport().GetVisibleRect();
        var bar = Game.TopBarRectForTest;
        var side = Game.SideRectForTest;
        // Cells are kept in seat order, so cells[player] below matches the player index.
        var cells = Enumerable.Range(0, players).Select(Game.PlayerCellRectForTest).ToList();
        // Cells count as equal when widest minus narrowest is at most 1.5 px, e.g. widths
        // 266/267/266 pass; Grow(.5f) gives each enclosure a half-pixel slack for rounding.
        Check(cells.All(c => bar.Grow(.5f).Encloses(c)) && cells.Max(c => c.Size.X) - cells.Min(c => c.Size.X) <= 1.5f
              && viewport.Grow(.5f).Encloses(bar),
            $"{what}: the menu bar is divided equally among the players ({string.Join("/", cells.Select(c => (int)c.Size.X))})");
        // Above four players the bar runs to the screen edge and the
        // properties window starts below it; otherwise the bar ends at the
        // edge of the properties window.
        if (players > 4)
            Check(bar.End.X > viewport.Size.X - 12f && side.Position.Y >= bar.End.Y,
                $"{what}: the bar runs to the right edge and the properties window starts below it ({bar.End.X}, {side.Position.Y} / {bar.End.Y})");
        else
            Check(bar.End.X <= side.Position.X && side.Position.Y < 20f,
                $"{what}: the bar ends before the properties window ({bar.End.X} / {side.Position.X})");
        // Seat 0 is the planning human and seat 1 an AI that has finished, as set up in
        // HudLayoutAsync.
        Check(Game.PlayerHighlightedForTest(0) && !Game.PlayerDimmedForTest(0)
              && !Game.PlayerHighlightedForTest(1) && Game.PlayerDimmedForTest(1),
            $"{what}: the planning human has the yellow frame, who is done and waits is dimmed");
        // The budget is shown in every language, so its digits are taken
        // from the engine.
        var budget = Game.PlayerBudgetForTest(0);
        // The shown budget must begin with the engine value's ToString(), so text may follow the
        // digits but must not come before them.
        Check(budget.StartsWith(Game.Engine.Players[0].Budget.ToString(), StringComparison.Ordinal) &&
              Game.PlayerStateForTest(1) == Localization.T("hud.state.waits"),
            $"{what}: budget and activity: {Game.PlayerBudgetForTest(0)}, {Game.PlayerStateForTest(0)} / {Game.PlayerStateForTest(1)}");
        for (var player = 0; player < players; player++)
        {
            var line = Game.PlayerTeamLineForTest(player);
            var team = Localization.T($"nation.team.{Game.Engine.Players[player].Nation}");
            // A null ControllerLabel is treated as a human seat.
            var kind = Game.ControllerLabel(player) ?? Localization.T("controller.Human");
            Check(line.Contains(team) && line.Contains(kind) &&
                  // up to two players the line names the controller as well
                  (players > 2 || line.Contains(Localization.T("stats.controller"))),
                $"{what}: the section of player {player} names team and controller: {line}");
        }
        // Symbol, name and activity in one row from the left, the budget at
        // the right; from three players the activity may move to the start
        // of the second line instead.
        for (var player = 0; player < players; player++)
        {
            // The last element, the reasoning opener, is discarded here and tested in
            // CheckReasoningPerPlayer.
            var (hasActivity, flag, name, activity, budgetRect, line2, _) = Game.PlayerLayoutForTest(player);
            var cell = cells[player];
            // The flag must lie left of the name and the name left of the budget. A first-row
            // activity must sit above line two, start at most 8 px after the name (e.g. name ends
            // at 140 and activity starts at 146 passes, 150 fails), and end before the budget. The
            // budget's right edge must lie within 10 px inside the cell. Without a first-row
            // activity, the team line must begin with the state text; with two players the
            // first-row activity is required.
            var fine = flag.End.X <= name.Position.X + .5f
                   && name.End.X <= budgetRect.Position.X + .5f
                   && (!hasActivity || (activity.Position.Y < line2.Position.Y
                       && activity.Position.X - name.End.X is >= -.5f and <= 8f
                       && activity.End.X <= budgetRect.Position.X + .5f))
                   && budgetRect.End.X >= cell.End.X - 10f && budgetRect.End.X <= cell.End.X + .5f
                   && (hasActivity || Game.PlayerTeamLineForTest(player).StartsWith(
                       Game.PlayerStateForTest(player), StringComparison.Ordinal))
                   && (players > 2 || hasActivity);
            Check(fine,
                $"{what}: player {player}: symbol, name and activity as one sentence from the left, budget at the right ({(hasActivity ? "with text" : "text in the second line")})");
        }
        // An 80 px ceiling is what this check takes as two lines of height.
        Check(bar.Size.Y <= 80f, $"{what}: the menu bar has two lines ({bar.Size.Y:0} high)");
        // The slider keeps a caption of its own: the first label in the box
        // is the spelled-out caption.
        Check(Game.SpeedSlider.GetChildren().OfType<Label>().First().Text == Localization.T("speed.label"),
            $"{what}: the animation speed is spelled out");
        // The whole status bar must still fit on the screen and every button
        // must keep its words.
        var (footerWidth, footerTarget) = Game.FooterWidthForTest;
        var end = Game.EndTurnButton.GetGlobalRect();
        var reset = Game.ResetPlanButtonForTest.GetGlobalRect();
        var back = Game.LobbyButton.GetGlobalRect();
        // From left to right the order must be settings, lobby, reset, end turn, and end turn must
        // end before the properties window; the footer may exceed its target width by 1 px.
        Check(footerWidth <= footerTarget + 1 && end.End.X <= side.Position.X
              && back.End.X < reset.Position.X && reset.End.X < end.Position.X
              && Game.FooterSettingsForTest.GetGlobalRect().End.X <= back.Position.X,
            $"{what}: the status bar fits ({footerWidth:0} of {footerTarget:0}): settings, lobby, reset \"{Game.ResetPlanButtonForTest.Text}\", end turn");
        // More than one phase carries a help text: each must keep its words.
        foreach (var part in new[] { "Movement", "Action" })
            Check(Game.HelpFitsForTest(Localization.T("hud.help." + part)),
                $"{what}: the help text of the {part} phase is not cut off");
        // && binds tighter than ||, so either the label has text or the language is none of en, de
        // and zh; the language is read from the end of what.
        Check(Game.LobbyButton.Text.Length > 0 || !what.EndsWith("en") && !what.EndsWith("de")
            && !what.EndsWith("zh"), $"{what}: \"Back to Lobby\" keeps its words");
        var tabs = Game.Tabs.GetGlobalRect();
        // The end of the last tab, relative to the tab bar.
        var lastTab = Game.Tabs.GetTabRect(Game.Tabs.TabCount - 1);
        // GetTabRect is relative to the tab bar, so adding tabs.Position.X gives the last tab's
        // global end; the window must also stay inside the viewport and be at most 353 px wide.
        Check(tabs.End.X <= side.End.X + .5f && tabs.Position.X + lastTab.End.X <= side.End.X + .5f
              && side.End.X <= viewport.Size.X + .5f && side.Size.X <= 353f,
            $"{what}: the tabs fit into the properties window ({tabs.Position.X + lastTab.End.X:0} of {side.End.X:0}, width {side.Size.X:0})");
    }

    /// <summary>
    /// Expects a freshly started match with nothing selected; it then drives the selection by
    /// clicks and signals and ends with the map tab chosen.
    /// </summary>
    private async Task CheckTabs(int players)
    {
        var board = Game.Engine;
        var withObjectives = board.Objectives.Count > 0;
        // Tab 1 is the unit or building tab, 2 is terrain, and 3 is objectives when the map has
        // any; a new game opens on objectives if present, otherwise on the map tab.
        Check(Game.Tabs.TabCount == (withObjectives ? 4 : 3) &&
              Game.CurrentTab == (withObjectives ? PanelTab.Objectives : PanelTab.Map)
              && Game.Tabs.IsTabDisabled(1) && Game.Tabs.IsTabDisabled(2),
            $"Tabs ({players}): a new game shows {Game.CurrentTab}, unit and terrain are off, {Game.Tabs.TabCount} tabs");

        // A unit is selected: the second tab shows it and can be switched on.
        var unit = board.Units.First(u => u.Owner == 0 && board.BuildingAt(u.Position) == null);
        // The unit belongs to seat 0 and stands off any building, so the click selects the unit
        // rather than a building; First throws if there is no such unit.
        await Click(unit.Position);
        Check(Game.CurrentTab == PanelTab.Item && !Game.Tabs.IsTabDisabled(2)
              && Game.Tabs.GetTabTitle(1) == Localization.T("panel.tab_unit"),
            $"Tabs ({players}): a unit shows the unit tab, the terrain tab is on");
        await Shot($"tabs_{players}_unit");
        // The terrain tab shows the tile of the selected unit as well.
        Game.Tabs.EmitSignal(TabBar.SignalName.TabClicked, 2);
        await Frames(2);
        Check(Game.CurrentTab == PanelTab.Terrain
              && Game.PanelText.Contains(Localization.T("panel.elevation")),
            $"Tabs ({players}): a click on the terrain tab shows the unit's tile");
        await Shot($"tabs_{players}_terrain");

        // A building selects the building tab, which carries its name.
        var factory = board.Buildings.First(b => b.Owner == 0 && b.Type == BuildingType.Factory);
        // Clearing first keeps the unit selected earlier from carrying into this click.
        Game.ClearSelectionForTest();
        await Click(factory.Position);
        Check(Game.CurrentTab == PanelTab.Item
              && Game.Tabs.GetTabTitle(1) == Localization.T("panel.tab_building"),
            $"Tabs ({players}): a building shows the tab named \"building\"");
        await Shot($"tabs_{players}_building");

        // An empty tile with no unit of its own: the unit tab lies back.
        var free = board.Map.AllHexes()
            .Where(h => board.BuildingAt(h) == null && !board.UnitsAt(h).Any() && board.MineAt(h) == null)
            .OrderBy(h => h.DistanceTo(factory.Position))
            .First(h => h.DistanceTo(factory.Position) >= 2);
        // free is the hex nearest to the factory at distance two or more with no building, unit or
        // mine; OrderBy then First picks distance 2 before 3.
        Game.ClearSelectionForTest();
        await Click(free);
        Check(Game.CurrentTab == PanelTab.Terrain && Game.Tabs.IsTabDisabled(1),
            $"Tabs ({players}): a free tile shows the terrain, the unit tab is off");

        // A click on a tab that is off does not switch.
        Game.Tabs.EmitSignal(TabBar.SignalName.TabClicked, 1);
        // The check runs right after the signal, with no frames awaited.
        Check(Game.CurrentTab == PanelTab.Terrain,
            $"Tabs ({players}): a tab that is off cannot be chosen");

        // Index 3 exists only when the map has objectives, as checked at the start.
        if (withObjectives)
        {
            Game.Tabs.EmitSignal(TabBar.SignalName.TabClicked, 3);
            await Frames(2);
            Check(Game.CurrentTab == PanelTab.Objectives
                  && Game.ObjectivesText.Contains(Localization.T("objective.title")),
                $"Tabs ({players}): the objectives tab lists the objectives");
            await Shot($"tabs_{players}_objectives");
        }

        // The map tab keeps the player statistics as well.
        Game.ShowNothingForTest();
        // The selection is emptied before the map tab is chosen, and that tab must then list the
        // budget line of the statistics.
        Game.SelectTabForTest(PanelTab.Map);
        Check(Game.StatsText.Contains(Localization.T("stats.budget")),
            $"Tabs ({players}): the map tab has the player statistics");
    }

    /// <summary>
    /// The player strip shows one opener per player that reasoned this
    /// round, right-aligned below the budget; all openers share one window.
    /// </summary>
    private async Task CheckReasoningPerPlayer()
    {
        // Runs on the six-seat match left by HudLayoutAsync, where seats 1 and 2 are AI.
        Check(!Game.ReasoningButtonOf(1).Visible && !Game.ReasoningButtonOf(2).Visible,
            "Reasoning: no button before a model has reasoned");
        // Text is appended directly for seats 1 and 2, with no model involved; "Alpha" and "Bravo"
        // later tell which player's text the window shows.
        Game.ReasoningAppendForTest("Alpha thoughts.", 1);
        Game.ReasoningAppendForTest("Bravo thoughts.", 2);
        await Frames(4);
        // Cells 1 and 2 carry their opener; cell 0 (the movement human) and
        // cell 3 (no reasoning at all) none.
        Check(Game.ReasoningButtonOf(1).Visible && Game.ReasoningButtonOf(2).Visible
              && !Game.ReasoningButtonOf(3).Visible,
            "Reasoning: a button for the players that reasoned");
        // The opener may start up to 3 px above the budget's bottom and must end within 12 px of
        // the cell's right edge, inside the cell.
        var (_, _, _, _, budget, _, opener) = Game.PlayerLayoutForTest(1);
        var cell = Game.PlayerCellRectForTest(1);
        Check(opener.Position.Y >= budget.End.Y - 3f && opener.End.X >= cell.End.X - 12f
              && cell.Grow(.5f).Encloses(opener),
            $"Reasoning: the button stands right-aligned below the budget ({opener} / {budget})");

        // The window opens with the stored text of its player; a second
        // player's button switches the one window.
        Game.ReasoningButtonOf(1).ButtonPressed = true;
        await Frames(4);
        Check(Game.ReasoningPanel.Visible && Game.ReasoningContent.Contains("Alpha")
              && !Game.ReasoningContent.Contains("Bravo"),
            $"Reasoning: the window shows the chosen player's text");
        await Shot("hud_reasoning");
        // After seat 2's button is pressed, seat 1's button must be released, and the title must
        // carry seat 2's name.
        Game.ReasoningButtonOf(2).ButtonPressed = true;
        await Frames(4);
        Check(Game.ReasoningPanel.Visible && !Game.ReasoningButtonOf(1).ButtonPressed
              && Game.ReasoningContent.Contains("Bravo") && !Game.ReasoningContent.Contains("Alpha")
              && Game.ReasoningTitleForTest.Contains(Game.Engine.Players[2].Name),
            "Reasoning: another player's button switches the one window");
        // Releasing the active opener must hide the single shared window.
        Game.ReasoningButtonOf(2).ButtonPressed = false;
        await Frames(2);
        Check(!Game.ReasoningPanel.Visible, "Reasoning: the button closes the window");
    }

    /// <summary>
    /// Two humans plan one after the other: the second one shows "waits"
    /// while the first plans, and the first one is dimmed once it is done.
    /// </summary>
    private async Task CheckQueuedHumans()
    {
        // A second lobby run: two seats as a human, no model at all.
        _main.ShowLobby();
        await Frames(3);
        var lobby = _main.Lobby;
        lobby.SetLanguage("de");
        lobby.SelectMap("river_crossing");
        // Only seats 0 and 1 get a controller here; river_crossing is the two-seat map from the
        // loop above.
        lobby.SetController(0, ControllerType.Human);
        lobby.SetController(1, ControllerType.Human);
        await Frames(3);
        lobby.StartButton.EmitSignal(BaseButton.SignalName.Pressed);
        await WaitUntil(() => Game is { IsPlanning: true }, 120f,
            "the planning of the first human");
        await Frames(4);
        // Unlike an AI that has finished, the waiting human in seat 1 is neither highlighted nor
        // dimmed.
        Check(Game.PlayerHighlightedForTest(0) && !Game.PlayerHighlightedForTest(1)
              && !Game.PlayerDimmedForTest(1)
              && Game.PlayerStateForTest(1) == Localization.T("hud.state.waits"),
            $"Humans: the second one waits ({Game.PlayerStateForTest(0)} / {Game.PlayerStateForTest(1)})");
        // Passing the movement phase opens the planning of the second human.
        await Game.ConfirmPlanForTest();
        // The wait ends only when planning is open and seat 1 holds the highlight, with a 60 s
        // limit.
        await WaitUntil(() => Game.IsPlanning && Game.PlayerHighlightedForTest(1), 60f,
            "the planning of the second human");
        Check(Game.PlayerDimmedForTest(0),
            "Humans: the first one is done and dimmed while the second plans");
        // One shot of the second human planning.
        await Shot("hud_second_human");
    }

    /// <summary>
    /// Renders views of several maps into their own viewports and saves each
    /// one as a picture beside the other shots.
    /// </summary>
    private async Task LandscapeAsync()
    {
        await Frames(3);
        // Each view gives a map id, the offset column and row of the target tile, camera distance,
        // pitch in degrees (negative looks down) and yaw in radians.
        var views = new[]
        {
            ("steppe_river", 29, 20, 26f, -62f, .2f),
            ("steppe_river", 31, 38, 24f, -58f, -.3f),
            ("eastern_ridges", 30, 30, 26f, -60f, .4f),
            ("eastern_ridges", 14, 36, 24f, -58f, -.5f),
            ("delta", 24, 18, 26f, -60f, .2f),
            ("delta", 25, 24, 28f, -62f, .6f),
            ("frontier", 27, 14, 26f, -60f, .1f),
            ("frontier", 8, 26, 26f, -60f, .5f),
            ("black_sea_coast", 20, 36, 26f, -60f, .2f),
            ("archipelago", 15, 14, 24f, -62f, .4f),
            ("reservoir", 19, 19, 26f, -62f, .3f),
            ("twin_valleys", 15, 14, 24f, -60f, .2f),
        };
        // number runs across all views and is written with two digits, e.g.
        // landscape_00_steppe_river.png.
        var number = 0;
        foreach (var (mapId, column, row, distance, pitch, yaw) in views)
        {
            // First throws if a map id is missing from _main.Maps.
            var map = _main.Maps.First(m => m.Id == mapId);
            // OwnWorld3D gives each view its own 3D world, so the board built here is kept apart
            // from the game's scene; UpdateMode.Always keeps it rendering.
            var viewport = new SubViewport
            {
                Size = new Vector2I(1600, 520),
                OwnWorld3D = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
                Msaa3D = Viewport.Msaa.Msaa4X,
            };
            Scenery.Add(viewport);
            var board = new BoardView();
            viewport.AddChild(board);
            board.Build(map);
            var camera = new Camera3D { Fov = 38f, Far = 600f, Current = true };
            viewport.AddChild(camera);
            // The viewport joins the tree only after its board and camera are inside it.
            AddChild(viewport);

            // The camera looks down on the tile from the given distance,
            // pitch and yaw.
            var target = HexLayout.Top(map, HexCoord.FromOffset(column, row));
            // For pitch -60 the elevation is 60°. The offset is distance times a unit vector: its
            // height part is sin(elevation) and its horizontal part, cos(elevation), is split by
            // yaw. For distance 26 and yaw 0, the camera sits about 22.5 above and 13 along +Z
            // from the tile top.
            var elevation = Mathf.DegToRad(-pitch);
            var offset = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(elevation), Mathf.Sin(elevation),
                Mathf.Cos(yaw) * Mathf.Cos(elevation)) * distance;
            camera.Position = target + offset;
            // Pitches from -58 to -62 never make the view direction parallel to Vector3.Up.
            camera.LookAt(target, Vector3.Up);
            // Eight frames and then FramePostDraw are awaited so that a drawn frame is in the
            // texture before GetImage reads it.
            await Frames(8);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

            var image = viewport.GetTexture().GetImage();
            image.SavePng(Path.Combine(_shots, $"landscape_{number++:00}_{mapId}.png"));
            // QueueFree removes the viewport with its board and camera; the two frames after it
            // let that happen before the next view is built.
            viewport.QueueFree();
            await Frames(2);
        }
    }
}
