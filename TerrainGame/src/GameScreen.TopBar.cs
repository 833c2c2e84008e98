/*
 * Fills each player's cell in the top bar with phase, state, budget, team and controller, and
 * shortens those texts by measured font width when a cell is narrow. Reasoning lines arrive on a
 * queue; DrainReasoning appends them to one text builder per player and flags the window when the
 * shown player's text changes. Each cell's toggle button chooses the single player whose text the
 * window shows. FitFooter clears footer button labels in a fixed order while the measured footer
 * is too wide. The ...ForTest members read labels, rects and flags back from these cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Terrain.Core;

namespace Terrain.Game
{
    public partial class GameScreen : Node
    {
        private void UpdateTopBar()
        {
            // Cells are indexed by player.Index below, so nothing is updated before they exist.
            if (_cells.Count == 0) return;
            bool planned = PlannedRounds && _shared != null;

            _roundLabel.Text = Localization.T("hud.round", Engine.Round);
            // With planned rounds the phase shows only once a plan exists; before that it reads
            // Activity while executing and is otherwise empty.
            _phaseLabel.Text = !planned || _plan != null ? Localization.T($"hud.phase.{Engine.Phase}")
                : _executing ? Localization.T("hud.phase.Activity") : "";
            _phaseLabel.TooltipText = _phaseLabel.Text;

            float width = CellWidth;
            foreach (var player in Engine.Players)
            {
                var cell = _cells[player.Index];
                cell.Doing = DoingOf(player.Index);
                var (icon, text) = StateOf(cell.Doing);
                // These awaited states get ActiveBorder, which PlayerHighlightedForTest compares
                // against.
                bool awaited = cell.Doing is Doing.PlansMoves or Doing.PlansActions or Doing.Thinks
                    or Doing.Moves or Doing.Acts;
                cell.Box.BorderColor = awaited ? ActiveBorder : Look.Line;
                // Eliminated players drop to 0.45 brightness and waiting ones to 0.65;
                // PlayerDimmedForTest treats a red channel below 0.9 as dimmed.
                float dim = cell.Doing is Doing.Eliminated ? 0.45f
                          : cell.Doing is Doing.Waits ? 0.65f
                          : 1f;
                foreach (var node in cell.Content)
                    node.Modulate = new Color(dim, dim, dim, 1);
                cell.Swatch.Color = new Color(player.Color);
                cell.Name.Text = player.Name;
                // Income is shown only from a cell width of 300, for example "120 (+15)" instead
                // of "120".
                cell.Budget.Text = width >= 300
                    ? $"{player.Budget} (+{Engine.IncomeOf(player.Index)})" : $"{player.Budget}";
                cell.Icon.Show(icon);
                cell.Icon.Visible = icon != ActivityIcon.Kind.None;

                // The name, the state, and a right column of spinner plus budget must fit together
                // in room.
                float room = width - CellFrame;
                float spinner = cell.Icon.Visible ? cell.Icon.CustomMinimumSize.X + 5 : 0;
                float nameWidth = TextWidth(cell.Name, player.Name) + 1;
                float rightCol = spinner + TextWidth(cell.Budget, cell.Budget.Text) + 5;
                // For example, with room 200, a name width of 80, a state width of 70 and a right
                // column of 60: 80 + 70 + 5 + 60 = 215, so the state is hidden.
                bool statesFit = nameWidth + TextWidth(cell.State, text) + 5 + rightCol <= room;
                // Long names are capped at what the right column leaves, but never below 40. Short
                // names keep their own width.
                cell.Name.CustomMinimumSize = new Vector2(
                    Mathf.Min(nameWidth, Mathf.Max(room - rightCol, 40)), 0);
                cell.State.Text = text;
                cell.State.Visible = statesFit;
                // A hidden state moves into the team line. Room 0 forces the short team form,
                // because no non-empty text measures zero wide.
                cell.Team.Text = statesFit ? TeamLine(player, room) : text + " · " + TeamLine(player, 0);
                // The tooltip always carries the full details, whatever was shortened or hidden in
                // the cell.
                cell.Panel.TooltipText = Localization.T("hud.player", player.Name,
                        Localization.T($"nation.{player.Nation}")) +
                    (ControllerLabel(player.Index) is string control ? " · " + control : "") +
                    "\n" + Localization.T("hud.budget", player.Budget, Engine.IncomeOf(player.Index)) +
                    "\n" + text;
                UpdateReasoningButton(player.Index, width);
            }
        }

        // The player's team and controller, in full where the room allows it, else short.
        private string TeamLine(PlayerState player, float room)
        {
            string team = Localization.T($"nation.team.{player.Nation}");
            // A player without a controller label counts as human.
            string controller = ControllerLabel(player.Index) ?? Localization.T("controller.Human");
            // A "Name: detail" label loses its prefix when the prefix is the player's name, or the
            // name is that prefix plus " #"; for example, "Bot #2" with "Bot: hard" shows "hard".
            int at = controller.IndexOf(": ", StringComparison.Ordinal);
            if (at > 0 && (player.Name == controller[..at] || player.Name.StartsWith(controller[..at] + " #", StringComparison.Ordinal)))
                controller = controller[(at + 2)..];
            string full = $"{Localization.T("stats.team")}: {team} · {Localization.T("stats.controller")}: {controller}";
            // Measured with the team label's own font, so the full form is kept only when it fits
            // in room.
            return TextWidth(_cells[player.Index].Team, full) <= room ? full : team + " · " + controller;
        }

        /// <summary>
        /// A width of -1 measures the whole string unwrapped, at the label's themed font size.
        /// </summary>
        private static float TextWidth(Label label, string text) =>
            label.GetThemeFont("font").GetStringSize(text, HorizontalAlignment.Left, -1, label.GetThemeFontSize("font_size")).X;
        public string PlayerTeamLineForTest(int player) => _cells[player].Team.Text;

        public (bool Row, Rect2 Icon, Rect2 Name, Rect2 State, Rect2 Budget, Rect2 Team, Rect2 Reasoning) PlayerLayoutForTest(int player)
        {
            var cell = _cells[player];
            return (cell.State.Visible,
                cell.Icon.GetGlobalRect(), cell.Name.GetGlobalRect(), cell.State.GetGlobalRect(),
                cell.Budget.GetGlobalRect(), cell.Team.GetGlobalRect(), cell.Reasoning.GetGlobalRect());
        }
        public bool GearsVisible => _cells.Any(c => c.Icon.Shown == ActivityIcon.Kind.Thinking && c.Icon.IsVisibleInTree());
        /// <summary>
        /// Reads the first thinking cell's angle even if it is hidden, and 0 when none is thinking.
        /// </summary>
        public float GearsAngle => _cells.FirstOrDefault(c => c.Icon.Shown == ActivityIcon.Kind.Thinking)?.Icon.GearsAngle ?? 0;
        public bool HeldForReasoningForTest => _reasoningRead != null;
        public string PlayerStateForTest(int player) => _cells[player].State.Text;
        public string PlayerBudgetForTest(int player) => _cells[player].Budget.Text;
        public bool PlayerHighlightedForTest(int player) => _cells[player].Box.BorderColor == ActiveBorder;
        public bool PlayerDimmedForTest(int player) => _cells[player].Content[0].Modulate.R < 0.9f;
        public Rect2 PlayerCellRectForTest(int player) => _cells[player].Panel.GetGlobalRect();
        public Rect2 TopBarRectForTest => _topBar.GetGlobalRect();
        public Rect2 SideRectForTest => _side.GetGlobalRect();

        // --- Reasoning ------------------------------------------
        // A closed window remembers what was thought, and an open one follows along: what the
        // computers are thinking out loud on their way to an answer.
        private StringBuilder ReasoningOf(int player) => _reasoningTexts.TryGetValue(player, out var text) ? text : _reasoningTexts[player] = new();

        // Each player's control is their button, and a width without room for its words still
        // keeps the control.
        private void UpdateReasoningButton(int player, float width)
        {
            var button = _cells[player].Reasoning;
            // The button appears once the player has produced non-blank reasoning, and stays while
            // that player is the one shown.
            button.Visible = _reasoned.Contains(player) || _reasoningShown == player;
            // Below a width of 360 the button keeps working but loses its words.
            button.Text = width >= 360 ? Localization.T("hud.reasoning") : "";
            button.TooltipText = Localization.T("hud.reasoning.tooltip");
        }

        private void ResetReasoning(IReadOnlyCollection<int> streaming)
        {
            // Lines still queued from before the reset are dropped, so they cannot leak into the
            // fresh texts.
            while (_reasoningQueue.TryDequeue(out _)) {}
            _reasoningTexts.Clear();
            _reasoned.Clear();
            foreach (int player in streaming)
                _headlines[player] = NextHeadline();
            int? shown = _reasoningShown;
            if (shown is int shownPlayer)
            {
                bool streams = streaming.Contains(shownPlayer);
                // A shown player who streams again has the window reset to empty; otherwise their
                // button is released.
                if (streams) ShowReasoningOf(shownPlayer);
                else _cells[shownPlayer].Reasoning.ButtonPressed = false;
            }
            // Clearing _reasoned hides the buttons again on this refresh.
            UpdateTopBar();
        }

        private void ToggleReasoning(int player, bool on)
        {
            if (on)
            {
                // Only one button stays pressed; the old one is released without emitting its
                // signal.
                if (_reasoningShown is int old && old != player)
                    _cells[old].Reasoning.SetPressedNoSignal(false);
                _reasoningShown = player;
                ShowReasoningOf(player);
                SetReasoningVisible(true);
            }
            else if (_reasoningShown == player)
            {
                // Only the shown player's release closes the window; releasing any other button
                // changes nothing.
                _reasoningShown = null;
                SetReasoningVisible(false);
            }
        }

        // Sets the window to a player: their name, and their own words and no other's.
        private void ShowReasoningOf(int player)
        {
            // Players without a headline use title variant 1.
            _reasoningTitle.Text = Localization.T($"hud.reasoning.title.{_headlines.GetValueOrDefault(player, 1)}",
                Engine.Players[player].Name);
            // The window starts empty for the new player and is marked dirty, the same flag
            // DrainReasoning sets when that player's lines arrive.
            _reasoningText.Text = "";
            _reasoningDirty = true;
        }

        private void CloseReasoningWindow()
        {
            // Releasing the pressed button is how the window is closed.
            if (_reasoningShown is int player) _cells[player].Reasoning.ButtonPressed = false;
        }

        private void DrainReasoning()
        {
            bool changed = false;
            while (_reasoningQueue.TryDequeue(out var line))
            {
                var text = ReasoningOf(line.Player);
                // A heading becomes "## " plus the localized task name, set off by blank lines; in
                // an empty text it is just "## Task\n\n".
                if (line.Heading)
                    text.Append(text.Length > 0 ? "\n\n" : "").Append("## ")
                        .Append(Localization.T("reasoning.task." + line.Text)).Append("\n\n");
                else
                {
                    text.Append(line.Text);
                    // The top bar refreshes only when a player first produces non-blank text,
                    // which makes their button appear.
                    changed |= !string.IsNullOrWhiteSpace(line.Text) && _reasoned.Add(line.Player);
                }
                if (line.Player == _reasoningShown) _reasoningDirty = true;
            }
            if (changed) UpdateTopBar();
        }
        /// <summary>
        /// Falls back to the first visible button, or to cell 0 when none is visible, because
        /// FindIndex returns -1.
        /// </summary>
        public Button ReasoningButton => _cells[_reasoningShown ?? Math.Max(0, _cells.FindIndex(c => c.Reasoning.Visible))].Reasoning;
        public Button ReasoningButtonOf(int player) => _cells[player].Reasoning;
        /// <summary>
        /// Test lines go to the given player, otherwise to the shown one, otherwise to player 0.
        /// </summary>
        public void ReasoningAppendForTest(string text, int? player = null) =>
            _reasoningQueue.Enqueue((player ?? _reasoningShown ?? 0, false, text));

        // A model begins a request: its task becomes a heading in that player's text. Called from
        // the model's thread, so it only queues.
        private void OnReasoningStarted(int player, string schema) =>
            _reasoningQueue.Enqueue((player, true, schema));

        // A piece of reasoning streamed in; DrainReasoning picks it up on the next frame.
        private void OnReasoningText(int player, string text) =>
            _reasoningQueue.Enqueue((player, false, text));

        // The footer's buttons drop their words, one after the other, while the footer does not fit.
        private void FitFooter()
        {
            float available = GetViewport().GetVisibleRect().Size.X - 380f - 30f;
            // Labels are restored first, so a wider viewport gets them back.
            _resetPlanButton.Text = Localization.T("hud.plan_reset");
            LobbyButton.Text = Localization.T("hud.lobby");
            // The reset-plan label goes first; the lobby label is dropped only if the footer is
            // still too wide.
            if (FooterWidth() > available) _resetPlanButton.Text = "";
            if (FooterWidth() > available) LobbyButton.Text = "";
        }

        /// <summary>
        /// Sums the visible footer children's minimum widths plus the separation for each gap.
        /// </summary>
        private float FooterWidth()
        {
            // The help is sized for the longest of its phases' texts, after the icon.
            var widest = new[] { "Movement", "Action" }.Max(phase =>
                HelpTextWidth(Localization.T("hud.help." + phase)) + HelpIconRoom);
            var children = _footer.GetChildren().OfType<Control>().Where(c => c.Visible).ToList();
            // The first visible child's width is replaced by the larger of the camera help's
            // minimum and the widest help text plus its icon.
            return Mathf.Max(_cameraHelp.GetCombinedMinimumSize().X, widest)
                 + children.Skip(1).Sum(c => c.GetCombinedMinimumSize().X)
                 + _footer.GetThemeConstant("separation") * (children.Count - 1);
        }

        public (float NeedWidth, float Width) FooterWidthForTest => (FooterWidth(), _footer.Size.X);
        public Rect2 FooterRectForTest(Control control) => control.GetGlobalRect();
        public Control FooterSettingsForTest => _footerSettings;

        /// <summary>
        /// The extra pixel absorbs rounding between the measured text and the label size.
        /// </summary>
        public bool HelpFitsForTest(string text) =>
            HelpTextWidth(text) <= _helpLabel.Size.X + 1;

        private float HelpTextWidth(string text) =>
            _helpLabel.GetThemeFont("font").GetStringSize(
                text, HorizontalAlignment.Left, -1, _helpLabel.GetThemeFontSize("font_size")).X;
        /// <summary>
        /// Sets left and right content margins of 8 on the style box for each button state.
        /// </summary>
        private static void Narrow(Button button)
        {
            // Narrower side margins, in every state.
            foreach (var (styleName, buttonState) in new[]
            {
                ("normal", Look.ButtonState.Normal), ("hover", Look.ButtonState.Hover),
                ("pressed", Look.ButtonState.Pressed), ("disabled", Look.ButtonState.Disabled),
            })
            {
                var box = Look.ButtonBox(buttonState);
                box.ContentMarginLeft = box.ContentMarginRight = 8;
                button.AddThemeStyleboxOverride(styleName, box);
            }
        }
    }
}
