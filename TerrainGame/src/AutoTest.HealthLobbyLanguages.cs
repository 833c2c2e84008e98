/*
 * Drives a running game and its lobby through clicks, hovers, key events and window resizes, then
 * compares what is drawn with what the engine computes. Each step waits some frames or seconds so
 * the scene has updated before it is read, and a screenshot records most states. The health check
 * puts units on chosen tiles by hand and refreshes the view to build one fixed board. The layout
 * and language checks read pixels of the rendered viewport to find where flags and letters sit.
 * Two helpers feed key events to a LineEdit to type or erase its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Data;

namespace Terrain.Game;

public partial class AutoTest : Node
{
    /// <summary>
    /// Starts a river_crossing game with every seat human, then checks the movement zone, the route
    /// preview, the terrain window, the artillery ring and the repair and skull previews. Later
    /// steps reuse the units and the quiet tile found earlier.
    /// </summary>
    async Task HealthPreviewAsync()
    {
        await Frames(3);
        var map = _main.Maps.First(m => m.Id == "river_crossing");
        _main.StartGame(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList());
        await WaitForHumanInput();
        var engine = Game.Engine;

        // The destination of a single click under a movement zone shows the exact route, and a
        // unit stays selected after a single click.
        var walker = engine.Units.First(u => engine.CanMove(u));
        // The walker is the first unit that can move now, one of the player whose turn it is.
        await Click(walker.Position);
        await Frames();
        // The movement zone is a ring on the building tiles and a filled overlay on the others.
        var reachTargets = engine.GetReachable(walker).Paths.Keys.ToList();
        // Each reachable tile with a building should get a ring, and the filled overlay is counted
        // over all reachable tiles.
        int buildingsReachable = reachTargets.Count(h => engine.BuildingAt(h) != null);
        Check(Game.BuildingRingCountForTest(HighlightKind.Reach) == buildingsReachable
              && Game.HighlightCountForTest(HighlightKind.Reach) == reachTargets.Count,
            $"The movement zone is a ring on {buildingsReachable} building tiles and filled on the others");
        await Shot("zone_ring_movement");
        // A click on one of the farthest tiles of the zone draws the whole route.
        var goal = engine.GetReachable(walker).Paths
            .Where(p => p.Value.Count >= 4).OrderByDescending(p => p.Value.Count).First();
        await Click(goal.Key);
        await Frames();
        // The route count leaves out the walker's own tile and appends the goal, and Distinct
        // keeps the goal from counting twice. For a path [start, a, b, goal] this gives a, b,
        // goal: 3 tiles.
        int routeSize = goal.Value.Where(h => h != walker.Position).Append(goal.Key).Distinct().Count();
        Check(Game.HighlightCountForTest(HighlightKind.Route) == routeSize && Game.CurrentReach != null,
            $"A click in the movement zone shows the route of {routeSize} tiles and keeps the unit selected ({Game.HighlightCountForTest(HighlightKind.Route)})");
        await Shot("route_preview");
        // Waiting half a second shows the selection still holds after the click has settled, not
        // just in the next frame.
        await Seconds(0.5f);
        Check(Game.CurrentReach != null, "The unit stays selected after a single click in its zone");

        // The damage preview: find a position where a tank of the player shows an enemy whose
        // health would drop to 0. Everything else around it is placed quiet.
        while (engine.Phase != GamePhase.Action || engine.CurrentPlayer.Index != 0)
        {
            // Ends turns until player 0 is in the action phase, where the previews below show, so
            // the units picked next belong to the side whose input is awaited.
            Game.EndTurnButton.EmitSignal(BaseButton.SignalName.Pressed);
            await Frames();
            await WaitForHumanInput();
        }
        var engineer = engine.Units.First(u => u.Owner == 0 && u.Type.Class == UnitClass.Engineer);
        var tank = engine.Units.First(u => u.Owner == 0 && u.Type.Class == UnitClass.Tank);
        var enemy = engine.Units.First(u => u.Owner == 1 && u.Type.Class == UnitClass.Infantry);
        // The position of the tank that has a free neighbour tile to step to.
        var center = engine.Map.AllHexes().First(h =>
            engine.Map.NeighborsOf(h).Any(n => engine.Map.Contains(n) && !engine.UnitsAt(n).Any()
                && engine.BuildingAt(n) == null && !Rules.IsWater(engine.Map[n].Terrain)
                && engine.Map[n].Elevation < Elevation.Mountain));
        // Takes the free neighbours of the centre that a unit can stand on: no unit, no building,
        // no water or mountain. The engineer and the enemy each need one of them, so the list must
        // hold two tiles, or the First call below throws.
        var spare = engine.Map.NeighborsOf(center).Where(n =>
            engine.Map.Contains(n) && !engine.UnitsAt(n).Any() && engine.BuildingAt(n) == null
            && !Rules.IsWater(engine.Map[n].Terrain) && engine.Map[n].Elevation < Elevation.Mountain).ToList();
        engineer.Position = spare[0];   // the engineer waits next to the tank being repaired
        tank.Position = center;
        enemy.Position = spare.First(n => n != spare[0]); // inside the tank's range
        // Enemy health 1 lets the tank's preview reach 0, and the repair check expects the tank's
        // preview to read its MaxHealth starting from 10.
        tank.Health = 10;
        enemy.Health = 1;
        // Positions and health were set by hand, not through moves, so the view is refreshed to
        // show them.
        Game.RefreshForTest();

        // Protection rows of the terrain window: a quiet tile outside any city, forest or other
        // bonus — the window only shows the pierce and blast rows.
        var quiet = engine.Map.AllHexes().First(h => engine.Map[h].Terrain == TerrainType.Meadow
            && engine.Map.NeighborsOf(h).All(n => engine.Map[n].Terrain == TerrainType.Meadow && engine.BuildingAt(n) == null));
        // The quiet tile is a field with only field neighbours and no buildings around it. Later
        // steps click and hover it as a neutral spot.
        await Click(quiet);
        await Seconds(0.4f);
        Check(Game.PierceBlastRowsForTest == 1, "The terrain window shows the protection with pierce and blast icons");

        // Artillery shows its attack zone as a ring on the tiles with a city too.
        var artillery = engine.Units.First(u => u.Owner == 0 && u.Type.Class == UnitClass.Artillery);
        var headquarters = engine.Buildings.First(b => b.Owner == 0 && b.Type == BuildingType.Headquarters).Position;
        // Moves the artillery to a free, passable tile at least four away from player 0's
        // headquarters that holds none of its current possible targets.
        artillery.Position = engine.Map.AllHexes().First(h =>
            !engine.AttackTargets(artillery).Any(t => t.Position == h)
            && h.DistanceTo(headquarters) >= 4
            && !engine.UnitsAt(h).Any() && engine.BuildingAt(h) == null
            && !Rules.IsWater(engine.Map[h].Terrain) && engine.Map[h].Elevation < Elevation.Mountain);
        Game.RefreshForTest();
        await Click(artillery.Position);
        await Frames();
        Check(Game.BuildingRingCountForTest(HighlightKind.AttackRange) >= 1,
            $"The attack zone is a ring on building tiles: {Game.BuildingRingCountForTest(HighlightKind.AttackRange)}");
        await Shot("zone_ring_attack");
        await Click(quiet);
        await Seconds(0.4f);

        // The repair preview: with the engineer selected, hovering the tank shows its health
        // after the repair.
        await Click(engineer.Position);
        // The health text is saved before the hover so the check after moving away can compare
        // against it.
        string before = Game.HealthTextForTest(tank.Id);
        await Move(tank.Position);
        await Frames();
        // Hover is called after the mouse move and a frame, so the preview is read under the
        // hovered tile.
        Hover(tank.Position);
        Check(Game.HealthTextForTest(tank.Id) == tank.Type.MaxHealth.ToString(),
            "The engineer's repair target shows its health after the repair: " + Game.HealthTextForTest(tank.Id));
        await Shot("health_preview_repair");
        await Move(quiet);
        await Frames();
        Hover(quiet);
        Check(Game.HealthTextForTest(tank.Id) == before, "Moving the mouse away restores the repair target's health");

        // The quiet click and the wait come before the tank is selected, so the engineer selection
        // does not carry over into the attack preview.
        await Click(quiet);
        await Seconds(0.4f);
        await Click(tank.Position);
        await Move(enemy.Position);
        await Frames();
        Hover(enemy.Position);
        // The skull must show, and the engine's own attack preview must agree that the target
        // drops to 0.
        Check(Game.SkullShownForTest(enemy.Id) && engine.PreviewAttack(tank, enemy).TargetHealthAfter == 0,
            "A target that would be destroyed shows a skull");
        await Shot("health_preview_skull");
        await Move(quiet);
        await Frames();
        Hover(quiet);
        Check(!Game.SkullShownForTest(enemy.Id), "Moving the mouse away removes the skull");
    }

    /// <summary>The lobby fits the window: the version in the bottom right corner stays
    /// visible at 1280 x 720 and 1600 x 900 alike, and the set-up and configuration windows fit
    /// the window too.</summary>
    async Task LobbyLayoutAsync()
    {
        await Frames(6);
        // The layout is checked with a full list of recent results.
        for (int i = _main.Database.LoadResults(10).Count; i < 10; i++)
        {
            _main.Database.SaveResult("river_crossing", i % 2 == 0 ? Nation.Ukraine : Nation.Russia,
                10 + i, "Ukraine (Anthropic Claude: Anthropic Claude – claude-haiku-5-5) vs Russia (OpenRouter: OpenRouter – deepseek/deepseek-v4.1-flash-1017)");
        }
        // The unfinished game is taken from a real game, stopped by an AI error.
        if (_main.Database.LoadSavedGame() == null)
        {
            var map = _main.Maps.First(m => m.Id == "river_crossing");
            _main.StartGame(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation,
                p.DefaultColor, ControllerType.Human)).ToList());
            await WaitForHumanInput();
            // A game is started only to be saved unfinished with an error message, so the lobby
            // has a saved game to show beside the results.
            Game.SaveIfUnfinished("Mistral (Mistral: Mistral – mistral-small-latest): The server answered with an error and could not be reached "
                + "after several tries, so the game stopped and was saved.");
            _main.ShowLobby();
            await Frames(6);
        }
        var window = GetWindow();
        // Each size is applied and given eight frames before the rectangles are measured. The 0.5
        // pixel slack absorbs rounding of fractional rectangle edges.
        foreach (var size in new[] { new Vector2I(1600, 900), new Vector2I(1280, 720),
            new Vector2I(1024, 768), new Vector2I(1920, 1200), new Vector2I(1366, 700), new Vector2I(1000, 1000) })
        {
            window.Size = size;
            await Frames(8);
            var lobby = _main.Lobby;
            var visible = GetViewport().GetVisibleRect().Size;
            var quitRect = lobby.QuitButton.GetGlobalRect();
            var startRect = lobby.StartButton.GetGlobalRect();
            GD.Print($"window {size}: visible {visible}, page needs {lobby.PageMinimumHeightForTest:F0}, columns {lobby.ColumnsRectForTest}, start {startRect}, quit {quitRect}");
            var versionRect = lobby.VersionLabel.GetGlobalRect();
            // Size.X above 10 requires the version label to have real width, not merely to lie
            // inside the window.
            Check(lobby.VersionLabel.IsVisibleInTree()
                  && versionRect.End.Y <= visible.Y + 0.5f && versionRect.End.X <= visible.X + 0.5f
                  && versionRect.Size.X > 10 && lobby.AboutButton.GetGlobalRect().End.Y <= visible.Y + 0.5f,
                $"{size.X} x {size.Y}: the version stands visible in the bottom right corner ({versionRect}), next to \"About Terrain\"");
            Check(quitRect.End.Y <= visible.Y + 0.5f && startRect.End.Y <= visible.Y + 0.5f && lobby.PageMinimumHeightForTest <= visible.Y + 0.5f,
                $"{size.X} x {size.Y}: the lobby fits the window (page needs {lobby.PageMinimumHeightForTest:F0} of {visible.Y:F0})");
            await Shot($"lobby_layout_{size.X}x{size.Y}");
        }
        // Restores 1600 x 900 so the later checks and screenshots share one size.
        window.Size = new Vector2I(1600, 900);
        await Frames(8);

        // The simple graphics setting: the two windows of the lobby are transparent with it off
        // and solid with it on.
        var lobby2 = _main.Lobby;
        Check(lobby2.ResultsVisible && lobby2.ClearResultsButton != null,
            "The recent results show with a delete button in their title row");
        lobby2.SimpleGraphicsCheck.ButtonPressed = false;
        await Frames(3);
        Check(lobby2.WindowsTransparentForTest, "Without simple graphics, the lobby windows are see-through");
        await Shot("lobby_transparent");
        lobby2.SimpleGraphicsCheck.ButtonPressed = true;
        await Frames(3);
        Check(!lobby2.WindowsTransparentForTest, "With simple graphics on, the lobby windows are solid");
        // Leaves simple graphics off again, the state the transparent check started from.
        lobby2.SimpleGraphicsCheck.ButtonPressed = false;

        // With results taken away, the configuration keeps its width.
        float widthBefore = lobby2.StartButton.GetParent<Control>().GetGlobalRect().Size.X;
        // Deleting the results asks first, otherwise nothing happens.
        PressAndRelease(lobby2.ClearResultsButton.GetGlobalRect().GetCenter());
        await Frames(4);
        Check(lobby2.ClearResultsDialog != null && lobby2.ClearResultsDialog.Visible,
            "Deleting the results asks first");
        await Shot("lobby_clear_results_question");
        // Confirms through the dialog's signal instead of a click. The lobby is read again from
        // _main afterwards because the check uses it afresh.
        lobby2.ClearResultsDialog.EmitSignal(AcceptDialog.SignalName.Confirmed);
        await Frames(8);
        var cleared = _main.Lobby;
        Check(_main.Database.LoadResults(10).Count == 0 && !cleared.ResultsVisible,
            "Confirmed, all results are deleted and the results window is hidden");
        float widthAfter = cleared.StartButton.GetParent<Control>().GetGlobalRect().Size.X;
        // Two pixels of difference are allowed between the widths before and after.
        Check(Mathf.Abs(widthAfter - widthBefore) < 2f, "Without results the configuration keeps its width");
        await Shot("lobby_without_results");
    }

    /// <summary>Where the flag of the closed language drop-down and its text rest, in pixels.</summary>
    (float Flag, float Text) FlagAndTextMiddle(OptionButton button)
    {
        // Works on a captured image of the viewport, so the drop-down must already be drawn. scale
        // converts viewport units to image pixels: an image 3200 wide over a visible width of 1600
        // gives 2.
        var image = GetViewport().GetTexture().GetImage();
        float scale = (float)image.GetWidth() / GetViewport().GetVisibleRect().Size.X;
        var rect = button.GetGlobalRect();
        int left = (int)((rect.Position.X + 12) * scale);
        int top = (int)(rect.Position.Y * scale), bottom = (int)(rect.End.Y * scale);
        // The background is sampled 4 pixels left of the flag strip, at the vertical middle of the
        // button. Pixels further than 0.06 from it count as drawn.
        var background = image.GetPixel(left - 4, (top + bottom) / 2);
        (float Top, float Bottom)? Rows(int from, int to, System.Func<Color, bool> inside)
        {
            int first = -1, last = -1;
            for (int row = top; row < bottom; row++)
            {
                bool inRow = false;
                for (int x = from; x < to && !inRow; x++)
                    inRow = inside(image.GetPixel(x, row));
                if (inRow)
                {
                    if (first < 0) first = row;
                    last = row;
                }
            }
            return first < 0 ? null : (first, last);
        }
        // The flag strip is 28 units wide from 12 units inside the button; the text strip starts 6
        // units after it and is 9 units wide.
        int iconWidth = (int)(28 * scale);
        var iconRows = Rows(left, left + iconWidth, p => p.DistanceTo(background) > 0.06f);
        int textLeft = left + iconWidth + (int)(6 * scale);
        // The brightest pixel of a letter, not its counted height: the rest of what is drawn
        // against the flag is grey or yellowish.
        var textRows = Rows(textLeft, textLeft + (int)(9 * scale),
            c => c.R + c.G + c.B > 2.2f);
        // A middle is the average of the first and last row: rows 10 to 30 give 20. When nothing
        // is found it is NaN, and any comparison with NaN is false, so the caller's check fails.
        float flagMiddle = iconRows == null ? float.NaN : (iconRows.Value.Top + iconRows.Value.Bottom) / 2f;
        float textMiddle = textRows == null ? float.NaN : (textRows.Value.Top + textRows.Value.Bottom) / 2f;
        GD.Print($"flag rows {iconRows}, text rows {textRows}");
        return (flagMiddle, textMiddle);
    }

    /// <summary>Where the flags and the texts of the open list of the language drop-down rest, in
    /// pixels: the two middles of every entry below the first.</summary>
    List<(float Flag, float Text)> OpenListFlagAndTextMiddles(PopupMenu popup)
    {
        var image = GetViewport().GetTexture().GetImage();
        float scale = (float)image.GetWidth() / GetViewport().GetVisibleRect().Size.X;
        var popupRect = new Rect2(popup.Position, popup.Size);
        // Starts below the first entry by taking the popup height divided by the number of
        // languages. A height of 200 with 5 languages skips 40 units, plus 2 pixels.
        int top = (int)((popupRect.Position.Y + popupRect.Size.Y / Localization.Languages.Count) * scale) + 2;
        int bottom = (int)(popupRect.End.Y * scale) - 2;
        int popupRight = (int)(popupRect.End.X * scale) - 2;
        // The letters the entries start with are found first, they stand alike on every line.
        int lettersLeft = (int)((popupRect.Position.X + 6) * scale);
        // The background is sampled just inside the popup's right edge, near the top of the
        // scanned area.
        var background = image.GetPixel(popupRight - 4, top + 3);
        // Every run of rows between the top and the bottom with a pixel inside the columns.
        List<(int Top, int Bottom)> ColumnRows(int from, int to, System.Func<Color, bool> inside)
        {
            var rows = new List<(int Top, int Bottom)>();
            int startRow = -1;
            for (int row = top; row <= bottom; row++)
            {
                bool filled = false;
                for (int x = from; x < to && row < bottom && !filled; x++)
                    filled = inside(image.GetPixel(x, row));
                if (filled && startRow < 0) startRow = row;
                if (!filled && startRow >= 0)
                {
                    rows.Add((startRow, row - 1));
                    startRow = -1;
                }
            }
            return rows;
        }
        int? lettersRight = null;
        // Scans columns left to right and stops at the first one that crosses at least one
        // separate run of drawn pixels per entry below the first. That column marks the right of
        // the entries' first letters, from which the flag and text columns are placed.
        for (int column = lettersLeft; column < popupRight && lettersRight == null; column++)
        {
            int lines = 0;
            bool inLine = false;
            for (int row = top; row < bottom; row++)
            {
                bool inside = image.GetPixel(column, row).DistanceTo(background) > 0.06f;
                if (inside && !inLine) lines++;
                inLine = inside;
            }
            if (lines >= Localization.Languages.Count - 1) lettersRight = column;
        }
        // Without such a column an empty list comes back, and the caller's count check fails.
        if (lettersRight == null) return new List<(float Flag, float Text)>();
        int flagLeft = lettersRight.Value + (int)(26 * scale), flagRight = lettersRight.Value + (int)(34 * scale);
        int textRight = flagRight + (int)(8 * scale);
        // The white of the flags stands against the background, the grey of the texts too. A run
        // that begins on the first scanned row is the cut-off end of the entry above, so it is
        // left out.
        var flagRows = ColumnRows(lettersRight.Value + 2, flagLeft - 2, p => p.DistanceTo(background) > 0.06f)
            .Where(r => r.Top > top).ToList();
        var textRows = ColumnRows(flagRight, textRight, p => p.R + p.G + p.B > 2f)
            .Where(r => r.Top > top).ToList();
        GD.Print("open list: flags " + string.Join(" ", flagRows) + ", letters " + string.Join(" ", textRows));
        // Zip pairs flag runs with text runs in order and stops at the shorter list.
        return flagRows.Zip(textRows).Select(r => ((r.First.Top + r.First.Bottom) / 2f,
            (r.Second.Top + r.Second.Bottom) / 2f)).ToList();
    }

    /// <summary>Every text of the lobby at every language: the letter exists in the font, the
    /// drop-down shows the chosen language and the texts follow it, from the lobby to the
    /// game.</summary>
    async Task LanguagesAsync()
    {
        await Frames(3);
        // Falls back to the engine's default font when the theme sets none.
        var font = _main.UiTheme.DefaultFont ?? ThemeDB.FallbackFont;
        var cyrillic = "АБВГҐДЕЄЁЖЗИІЇЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгґдеєёжзиіїйклмнопрстуфхцчшщъыьэюя’";
        // Every character of the string must be in the font.
        Check(cyrillic.All(c => font.HasChar(c)),
            "The font has the Ukrainian and Russian letters");
        var map = _main.Maps.First(m => m.Id == "river_crossing");
        var select = _main.Lobby.LanguageSelect;
        // Index i of the drop-down is taken to hold the language at index i of
        // Localization.Languages.
        Check(Localization.Languages.Select((language, index) => select.GetItemIcon(index) != null).All(shown => shown), "Every language shows its flag in the language list");
        await Shot("language_list_flags");
        await Frames();
        // The flag sits between the left edge and the text in the closed field, at the middle of
        // the text.
        var closed = FlagAndTextMiddle(select);
        var (flagMiddle, textMiddle) = closed;
        // The first closed check allows 1 pixel; the per-language checks below allow 1.5.
        Check(Math.Abs(flagMiddle - textMiddle) <= 1, $"The flag in the closed language list sits at the middle of the text (flag {flagMiddle:F1}, text {textMiddle:F1})");
        // Changing the language changes the closed drop-down too, and the flag follows the text.
        foreach (var language in Localization.Languages)
        {
            _main.Lobby.SetLanguage(language);
            await Frames(3);
            (flagMiddle, textMiddle) = FlagAndTextMiddle(_main.Lobby.LanguageSelect);
            Check(Math.Abs(flagMiddle - textMiddle) <= 1.5f, $"{language}: the flag in the closed language list sits at the middle of the text (flag {flagMiddle:F1}, text {textMiddle:F1})");
        }
        _main.Lobby.SetLanguage(Localization.Languages[0]);
        await Frames(3);
        // The open list keeps every flag at the middle of the text of its own entry too.
        select = _main.Lobby.LanguageSelect;
        select.ShowPopup();
        await Frames(4);
        await Shot("language_list_open");
        var rows = OpenListFlagAndTextMiddles(select.GetPopup());
        // Entry i of rows belongs to language i + 1, because the first entry is skipped; zh is
        // allowed 4 pixels instead of 1.5.
        Check(rows.Count == Localization.Languages.Count - 1
              && rows.Select((r, i) => Math.Abs(r.Flag - r.Text) <= (Localization.Languages[i + 1] == "zh" ? 4 : 1.5f)).All(ok => ok),
            "Every flag in the open language list sits at the middle of its text ("
            + string.Join(", ", rows.Select(r => $"{r.Flag:F1}/{r.Text:F1}")) + ")");
        select.GetPopup().Hide();
        foreach (var language in Localization.Languages)
        {
            // Collects every character of every text in the language, with a missing text read as
            // empty. It drops the space and the control characters below it, then keeps those the
            // font lacks, once each.
            var missing = Localization.Keys.Select(key => Localization.TextIn(language, key) ?? "")
                .SelectMany(text => text).Where(c => c > ' ' && !font.HasChar(c)).Distinct().ToList();
            Check(missing.Count == 0, $"{language}: the font has every letter of the texts " + string.Concat(missing));
            _main.Lobby.SetLanguage(language);
            await Frames(3);
            // The start button must read the language's lobby.new_game text, and the drop-down
            // must show the language's name.
            Check(_main.Lobby.StartButton.Text == Localization.TextIn(language, "lobby.new_game")
                  && _main.Lobby.LanguageSelect.GetItemText(_main.Lobby.LanguageSelect.Selected) == Localization.LanguageName(language),
                language + ": the lobby uses the language: " + _main.Lobby.StartButton.Text);
            await Shot($"language_{language}_lobby");
            _main.StartGame(map, map.Players.Select(p => new PlayerConfig(p.DefaultName, p.Nation, p.DefaultColor, ControllerType.Human)).ToList());
            await WaitForHumanInput();
            // Clicks a unit of player 0 that stands off any building, so each language gets a
            // screenshot of the game with a selection.
            var unit = Game.Engine.Units.First(u => u.Owner == 0 && Game.Engine.BuildingAt(u.Position) == null);
            await Click(unit.Position);
            await Frames(3);
            await Shot($"language_{language}_game");
            _main.ShowLobby();
            await Frames(3);
        }
        // Leaves the lobby in English for the steps that follow.
        _main.Lobby.SetLanguage("en");

        // With a language model player in every seat, the lobby keeps its buttons in view.
        var lobby = _main.Lobby;
        var four = _main.Maps.First(m => m.Players.Count >= 4);
        lobby.SelectMap(four.Id);
        // Takes the first stored language model setting; indexing throws when none is stored.
        var config = _main.Database.LoadLlmConfigs()[0];
        for (int i = 0; i < four.Players.Count; i++) lobby.SetLlmController(i, config.Id);
        await Frames(4);
        var startRect = lobby.StartButton.GetGlobalRect();
        // The start button must end above the quit button and inside the visible height.
        Check(lobby.StrategyVisible && startRect.End.Y <= lobby.QuitButton.GetGlobalRect().Position.Y
              && startRect.End.Y <= GetViewport().GetVisibleRect().Size.Y,
            $"A lobby with {four.Players.Count} language model players keeps its buttons in view ({startRect})");
        await Shot("lobby_four_players");
    }

    /// <summary>Types the text the way keystrokes do.</summary>
    async Task TypeAsync(LineEdit field, string text)
    {
        // Focus, edit mode and a caret at the end make the pushed keys append to the existing
        // text.
        field.GrabFocus();
        field.Edit();
        field.CaretColumn = field.Text.Length;
        await Frames(1);
        foreach (char c in text)
            Push(new InputEventKey { Pressed = true, Unicode = c });
        await Frames(2);
    }

    /// <summary>Deletes the text of the field with one Backspace key press per character.</summary>
    async Task EraseAsync(LineEdit field)
    {
        field.GrabFocus();
        field.Edit();
        field.CaretColumn = field.Text.Length;
        await Frames(1);
        // The press count is the text length when erasing starts: "abc" gives three Backspace
        // presses from the end.
        for (int i = field.Text.Length; i > 0; i--)
            Push(new InputEventKey { Pressed = true, Keycode = Key.Backspace });
        await Frames(2);
    }
}

/// <summary>Colour arithmetic the pixel checks of the layout runs need.</summary>
internal static class ColorDistance
{
    /// <summary>The straight-line distance of two colours in red, green and blue, from 0 to
    /// about 1.73; alpha does not count.</summary>
    public static float DistanceTo(this Color a, Color b) =>
        Mathf.Sqrt((a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B));
}
