/*
 * Builds the match screen's whole heads-up display once, as a themed Control tree under its own
 * CanvasLayer. It keeps references to the pieces it later updates: footer buttons, help line,
 * reasoning window, token label, side panel, build list, end table, toast and loading cover. Later
 * event handlers and other partial members drive these by toggling visibility and swapping text.
 * The reasoning window's token line is only recomputed while that window is open. Side-panel
 * expand and collapse keep the panel, its grip and its edge tab in step.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

public partial class GameScreen : Node
{
    public CheckBox SimpleGraphicsCheck { get; private set; } = null!;

    /// <summary>
    /// Must run before anything touches the HUD fields, since it creates them all. Controls are
    /// added in drawing order: later siblings of the root draw over earlier ones, so the toast and
    /// the loading cover come last.
    /// </summary>
    private void BuildHud()
    {
        _hud = new CanvasLayer();
        AddChild(_hud);
        // A plain Control, not a CanvasLayer: CanvasLayers do not take the theme, so the HUD font
        // (and its bitmap fallbacks for Kanji and Hangul) never reached any label in it.
        Control root = new()
        {
            Theme = _main.UiTheme,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorRight = 1,
            AnchorBottom = 1,
        };
        // _hudRoot keeps the themed root so the rest of the screen can reach it later.
        _hud.AddChild(root);
        _hudRoot = root;

        // The top bar is built first and drawn beneath everything added after it.
        BuildTopBar(root);

        // Bottom panel
        PanelContainer bottom = new()
        {
            AnchorTop = 1, AnchorBottom = 1, AnchorRight = 1,
            OffsetLeft = 8, OffsetRight = -SidePanelWidth, OffsetTop = -BottomBarHeight, OffsetBottom = -8,
        };
        root.AddChild(bottom);
        // The footer and the side panel are collected in _windows; ApplyTransparency at the end
        // runs only after both have been added.
        _windows.Add(bottom);
        _footer = new HBoxContainer();
        _footer.AddThemeConstantOverride("separation", 6);
        bottom.AddChild(_footer);

        VBoxContainer footerLeft = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        _footer.AddChild(footerLeft);

        // Speed and graphics settings stacked at the footer's right edge.
        VBoxContainer settings = new() { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        // A zero separation keeps the slider and checkbox stacked tightly, so the column fits
        // within the footer's height.
        settings.AddThemeConstantOverride("separation", 0);
        _footer.AddChild(settings);
        _footerSettings = settings;
        SpeedSlider = SpeedControl.Create(_main, true);
        SpeedSlider.TooltipText = Localization.T("speed.tooltip");
        // Tighten the pieces so the whole range reads without widening the bar.
        foreach (Label label in SpeedSlider.GetChildren().OfType<Label>())
            label.AddThemeFontSizeOverride("font_size", 14);
        // Assumes SpeedControl.Create names its slider child "SpeedSlider"; GetNode fails if that
        // child is missing.
        SpeedSlider.GetNode<HSlider>("SpeedSlider").CustomMinimumSize = new Vector2(60, 0);
        SpeedSlider.AddThemeConstantOverride("separation", 5);
        // Last() throws if the speed control has no Label children, so this relies on SpeedControl
        // always adding labels.
        SpeedSlider.GetChildren().OfType<Label>().Last().CustomMinimumSize = new Vector2(34, 0);
        settings.AddChild(SpeedSlider);

        CheckBox graphics = new() { Text = Localization.T("lobby.simple_graphics") };
        // The checkbox starts from the current SimpleGraphics value, so it reflects the stored
        // setting on entry.
        graphics.ButtonPressed = SimpleGraphics;
        graphics.TooltipText = Localization.T("lobby.simple_graphics.tooltip");
        SimpleGraphicsCheck = graphics;
        SimpleGraphicsCheck.AddThemeFontSizeOverride("font_size", 14);
        // Toggling updates the live flag, stores it as "1" or "0" under "simple_graphics", replays
        // scenery and board detail, then reapplies transparency.
        SimpleGraphicsCheck.Toggled += on =>
        {
            SimpleGraphics = on;
            _main.Database.SetSetting("simple_graphics", on ? "1" : "0");
            _main.Audio.Play("click");
            Scenery.ApplyGraphics(this);
            // The vegetation and edge details are drawn again or hidden at once too.
            _board.SetDetailVisible(!on);
            ApplyTransparency();
        };
        settings.AddChild(SimpleGraphicsCheck);

        Button lobby = StatusButton(Localization.T("hud.lobby"), "button_lobby");
        LobbyButton = lobby;
        lobby.TooltipText = Localization.T("hud.lobby");
        // The match is saved before switching screens, so an unfinished game can be resumed from
        // the lobby.
        lobby.Pressed += () => { SaveIfUnfinished(); _main.ShowLobby(); };
        _footer.AddChild(lobby);
        _footer.AddChild(new Control { CustomMinimumSize = new Vector2(2, 0) });

        _resetPlanButton = StatusButton(Localization.T("hud.plan_reset"), "button_reset");
        _resetPlanButton.TooltipText = Localization.T("hud.plan_reset");
        // Fire hands the returned task off, so the button handler itself does not wait for the
        // reset to finish.
        _resetPlanButton.Pressed += () => Fire(ResetPlanAsync());
        // The reset button starts hidden; its visibility is set elsewhere.
        _resetPlanButton.Visible = false;
        _footer.AddChild(_resetPlanButton);

        _endTurnButton = StatusButton(Localization.T("hud.end_turn"), "button_end_turn");
        _endTurnButton.Pressed += () => Fire(EndTurnPressedAsync());
        _footer.AddChild(_endTurnButton);

        // All three footer buttons get the same Narrow treatment, so they share one compact style.
        foreach (Button button in new[] { lobby, _resetPlanButton, _endTurnButton })
            Narrow(button);

        HBoxContainer mid = new();
        mid.AddThemeConstantOverride("separation", 8);
        footerLeft.AddChild(mid);
        _helpIcon = Icon("status_move", 22, "");
        mid.AddChild(_helpIcon);
        // ClipText with ExpandFill lets long help text be cut at the panel edge instead of
        // widening the footer.
        _helpLabel = new Label { ClipText = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
        _helpLabel.AddThemeFontSizeOverride("font_size", 14);
        mid.AddChild(_helpLabel);

        // Camera guide.
        HBoxContainer cameraHelp = new();
        cameraHelp.AddThemeConstantOverride("separation", 4);
        footerLeft.AddChild(cameraHelp);
        _cameraHelp = cameraHelp;
        Color dim = new Color("#8fa3b2");
        // Each pair yields an icon, a dimmed 12 px label and a 2 px spacer, so the guide reads as
        // three icon–text groups on one row.
        foreach ((string icon, string text) in new[]
        {
            ("mouse_left",  Localization.T("hud.camera.move")),
            ("mouse_right", Localization.T("hud.camera.rotate")),
            ("mouse_wheel", "+/-  " + Localization.T("hud.camera.zoom")),
        })
        {
            cameraHelp.AddChild(Icon(icon, 16, "", dim));
            Label label = new() { Text = text };
            label.AddThemeColorOverride("font_color", dim);
            label.AddThemeFontSizeOverride("font_size", 12);
            cameraHelp.AddChild(label);
            cameraHelp.AddChild(new Control { CustomMinimumSize = new Vector2(2, 0) });
        }

        // Computer player reasoning window.
        _reasoningPanel = new PanelContainer
        {
            Visible = false,
            AnchorRight = 0.5f, AnchorBottom = 1,
            OffsetLeft = 12, OffsetTop = 92, OffsetRight = -186, OffsetBottom = -92,
        };
        // A glass window: tinted translucent fill with a coloured border, so the map shows
        // through comfortably.
        StyleBoxFlat reasoningStyle = new()
        {
            BgColor = new Color(0.04f, 0.07f, 0.11f, 0.78f),
            BorderColor = new Color(0.56f, 0.75f, 0.90f, 0.70f),
        };
        reasoningStyle.SetBorderWidthAll(1);
        reasoningStyle.SetCornerRadiusAll(8);
        reasoningStyle.ContentMarginLeft = reasoningStyle.ContentMarginRight = 14;
        reasoningStyle.ContentMarginTop = 10;
        reasoningStyle.ContentMarginBottom = 12;
        _reasoningPanel.AddThemeStyleboxOverride("panel", reasoningStyle);
        _reasoningGlass = reasoningStyle;
        root.AddChild(_reasoningPanel);
        VBoxContainer reasoningBox = new();
        reasoningBox.AddThemeConstantOverride("separation", 8);
        _reasoningPanel.AddChild(reasoningBox);
        _reasoningTitle = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _reasoningTitle.AddThemeColorOverride("font_color", new Color("#9fd0ff"));
        reasoningBox.AddChild(_reasoningTitle);

        HBoxContainer reasoningButtons = new();
        reasoningBox.AddChild(reasoningButtons);
        // A yellow notice, hidden until the computer player is waiting for the user to continue.
        _reasoningWaiting = new PanelContainer
        {
            Visible = false,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        StyleBoxFlat waitingStyle = new()
        {
            BgColor = new Color("#f0c040"), BorderColor = new Color("#8a6a10"),
            ShadowColor = new Color(0, 0, 0, 0.55f), ShadowSize = 6, ShadowOffset = new Vector2(0, 2),
        };
        waitingStyle.SetBorderWidthAll(2);
        waitingStyle.SetCornerRadiusAll(6);
        waitingStyle.ContentMarginLeft = waitingStyle.ContentMarginRight = 10;
        waitingStyle.ContentMarginTop = waitingStyle.ContentMarginBottom = 4;
        _reasoningWaiting.AddThemeStyleboxOverride("panel", waitingStyle);
        Label continueLabel = new()
        {
            Text = Localization.T("hud.reasoning.continue"),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(160, 0),
        };
        continueLabel.AddThemeColorOverride("font_color", new Color("#2a1f00"));
        continueLabel.AddThemeFontSizeOverride("font_size", 14);
        _reasoningWaiting.AddChild(continueLabel);
        reasoningButtons.AddChild(_reasoningWaiting);
        _reasoningCopy = new Button { Icon = IconTexture("copy"), TooltipText = Localization.T("hud.reasoning.copy"),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        _reasoningCopy.AddThemeConstantOverride("icon_max_width", 20);
        // Copies the full reasoning of the player the window currently shows, or an empty string
        // when none is shown.
        _reasoningCopy.Pressed += () =>
        {
            DisplayServer.ClipboardSet(_reasoningShown is { } u ? ReasoningOf(u).ToString() : "");
            _main.Audio.Play("click");
        };
        Button reasoningClose = new() { Text = Localization.T("hud.reasoning.close") };
        reasoningClose.Pressed += CloseReasoningWindow;

        _reasoningText = new RichTextLabel
        {
            BbcodeEnabled = true,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            ScrollFollowing = true,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SelectionEnabled = true,
        };
        _reasoningText.AddThemeColorOverride("default_color", new Color("#dce8f2"));
        reasoningBox.AddChild(_reasoningText);

        // Token summary: bottom-right, with the copy button beside it at the far end.
        HBoxContainer reasoningFooter = new();
        reasoningFooter.AddThemeConstantOverride("separation", 8);
        reasoningBox.AddChild(reasoningFooter);
        _tokenLabel = new Label
        {
            TooltipText = Localization.T("hud.tokens.tooltip"),
            MouseFilter = Control.MouseFilterEnum.Stop,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            ClipText = true,
        };
        _tokenLabel.AddThemeColorOverride("font_color", new Color("#8fa3b2"));
        _tokenLabel.AddThemeFontSizeOverride("font_size", 14);
        reasoningFooter.AddChild(_tokenLabel);
        // The order puts the expanding token label first, then the copy and close buttons at the
        // far end.
        reasoningFooter.AddChild(_reasoningCopy);
        reasoningFooter.AddChild(reasoningClose);

        // Side panel: detail / action menu, full height on the right, below the top bar
        _side = new PanelContainer
        {
            AnchorLeft = 1, AnchorRight = 1, AnchorBottom = 1,
            OffsetLeft = -360, OffsetTop = WideTopBar ? 90 : 8, OffsetRight = -8, OffsetBottom = -8,
        };
        root.AddChild(_side);
        _windows.Add(_side);

        // Tab at the right edge that brings the collapsed side panel back.
        _sideTab = new Button
        {
            Text = "◀", Visible = false,
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -36, OffsetRight = -6, OffsetTop = -44, OffsetBottom = 44,
            TooltipText = Localization.T("hud.properties.show"),
        };
        // The grip sits just left of the panel's 352 px width (offsets -388 to -362), on the
        // panel's left edge at mid-height.
        _sideHandle = new Button
        {
            Text = "▶",
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -388, OffsetRight = -362, OffsetTop = -36, OffsetBottom = 36,
            TooltipText = Localization.T("hud.collapse"),
        };
        _sideHandle.Pressed += () =>
        {
            _main.Audio.Play("click");
            CollapseSide();
        };
        root.AddChild(_sideHandle);
        _sideTab.Pressed += () =>
        {
            _main.Audio.Play("click");
            // With nothing selected or inspected, the tab shows the empty state instead of opening
            // a blank panel.
            if (_selected is null && !_inspectedUnit.HasValue && !_inspectedHex.HasValue)
            {
                ShowNothing();
                return;
            }
            ExpandSide();
        };
        root.AddChild(_sideTab);
        BuildPropertiesPages(_side);
        // Offsets from the centre give a 490 × 560 dialog shifted left of centre, away from the
        // side panel.
        _buildDialog = new PanelContainer
        {
            Visible = false,
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -340, OffsetRight = 150, OffsetTop = -280, OffsetBottom = 280,
        };
        root.AddChild(_buildDialog);
        ScrollContainer buildScroll = new() { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _buildDialog.AddChild(buildScroll);
        _buildList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        buildScroll.AddChild(_buildList);

        // End-of-game window, centred. It grows with its combat-report rows; the table scrolls
        // once it would pass the screen height.
        CenterContainer endWrap = new() { AnchorRight = 1, AnchorBottom = 1, MouseFilter = Control.MouseFilterEnum.Ignore };
        root.AddChild(endWrap);
        _endPanel = new PanelContainer { CustomMinimumSize = new Vector2(EndPanelWidth, 480), Visible = false };
        endWrap.AddChild(_endPanel);
        // When the screen is resized while the summary is showing, the statistics are rebuilt to
        // fit the new size.
        endWrap.Resized += () => { if (_endPanel.Visible) FillEndStatistics(); };
        VBoxContainer panelBox = new() { Alignment = BoxContainer.AlignmentMode.Center };
        panelBox.AddThemeConstantOverride("separation", 14);
        _endPanel.AddChild(panelBox);
        _endTitle = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _endTitle.AddThemeFontSizeOverride("font_size", 38);
        _endTitle.AddThemeColorOverride("font_color", new Color("#f0d060"));
        panelBox.AddChild(_endTitle);
        _endDetail = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        panelBox.AddChild(_endDetail);
        _endStats = new GridContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _endStats.AddThemeConstantOverride("h_separation", 22);
        _endStats.AddThemeConstantOverride("v_separation", 4);
        _endScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _endScroll.AddChild(_endStats);
        // The growing list must resize the table, not push the window past the screen.
        _endStats.MinimumSizeChanged += FitEndTable;
        panelBox.AddChild(_endScroll);
        Button endBack = new() { Text = Localization.T("end.back") };
        // Unlike the footer's lobby button, this one does not save first.
        endBack.Pressed += () => _main.ShowLobby();
        panelBox.AddChild(endBack);

        // Spans 530 px, centred left of the screen middle like the build dialog, and ignores the
        // mouse so clicks reach the map.
        _toast = new Label
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f,
            OffsetLeft = -360, OffsetRight = 170, OffsetTop = 90,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _toast.AddThemeFontSizeOverride("font_size", 22);
        _toast.AddThemeColorOverride("font_outline_color", Colors.Black);
        _toast.AddThemeConstantOverride("outline_size", 6);
        root.AddChild(_toast);

        // An opaque full-screen cover. It is added last, so it sits over every other HUD control.
        _loadingCover = new ColorRect { Color = new Color("#10181f"), AnchorRight = 1, AnchorBottom = 1 };
        Label loading = new() { Text = Localization.T("hud.loading"), AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f, OffsetLeft = -200, OffsetTop = -20 };
        loading.AddThemeFontSizeOverride("font_size", 26);
        _loadingCover.AddChild(loading);
        root.AddChild(_loadingCover);

        // Applied once all registered windows exist, so the starting transparency covers them all.
        ApplyTransparency();
    }

    /// <summary>
    /// Brings the HUD in step with the game: the help line and its icon for the phase being played
    /// or planned, the end-turn and reset buttons, the objective count and the top bar.
    /// </summary>
    private void UpdateHud()
    {
        bool planned = PlannedRounds && _shared != null;
        // A human planning sees the phase of the plan; everyone else the phase of the board shown.
        GamePhase phase = _plan?.Phase ?? Engine.Phase;
        // A language-model failure keeps its notice in the status line until the lobby returns.
        if (FailurePanel == null)
        {
            _helpLabel.Text = Localization.T($"hud.help.{phase}");
            SetStatusIcon(phase == GamePhase.Movement ? "status_move" : "status_attack",
                phase == GamePhase.Movement ? "#8fd3ff" : "#ff8a70");
        }
        _endTurnButton.Text = Localization.T("hud.end_turn");
        // In planned rounds the button confirms the open plan; otherwise it ends a human's own turn.
        _endTurnButton.Disabled = planned
            ? _plan == null || Busy
            : Busy || Engine.Winner != null || Engine.CurrentPlayer.Controller != ControllerType.Human;
        // Reset belongs to planned rounds; it has something to undo once the plan holds more than
        // mine scans.
        _resetPlanButton.Visible = PlannedRounds;
        _resetPlanButton.Disabled = _plan == null || Busy || !_plan.CanReset;
        // The count label exists only on maps with objectives: solved objectives of the side shown.
        if (Engine.Objectives.Count > 0)
        {
            var objectives = Engine.ObjectivesOf(ObjectiveNation).ToList();
            _objectiveCount.Text = Localization.T("map.info.objectives") + ": "
                + $"{objectives.Count(Engine.IsObjectiveDone)}/{objectives.Count}";
        }
        UpdateTopBar();
    }

    /// <summary>
    /// Refreshes the token line from the computer player the reasoning window currently shows.
    /// </summary>
    private void UpdateTokens()
    {
        // Nobody computes these unless the window is open — the UI must not slow the AI down.
        if (_tokenLabel is null || !_reasoningPanel.Visible)
            return;
        // The window may still be showing a computer player that has finished its move.
        LlmAi? llm = _started && !Engine.Winner.HasValue && _reasoningShown is { } p && _ais.TryGetValue(p, out var ai)
            ? ai as LlmAi
            : null;
        (long input, long output, bool estimated, double seconds) =
            llm is not null ? llm.TurnTokens : default;
        _tokenLabel.Text = TokenLine(input, output, seconds, estimated);
    }

    /// <summary>The token summary: input, output and output rate, separated by commas.</summary>
    public static string TokenLine(long input, long output, double seconds, bool estimated)
    {
        // When the counts are estimated, the output figures get a "≈" prefix; input is never
        // marked.
        string approximate = estimated ? "≈" : "";
        List<string> parts = new();
        if (input > 0) parts.Add(Localization.T("hud.tokens.in", Short(input)));
        if (output > 0) parts.Add(Localization.T("hud.tokens.out", approximate + Short(output)));
        // The rate needs some output and more than 0.2 s of time. For example, 2500 output tokens
        // over 10 s gives "250.0", and an estimated count shows "≈250.0".
        if (output > 0 && seconds > 0.2)
            parts.Add(Localization.T("hud.tokens.rate", approximate + (output / seconds).ToString("0.0")));
        // Missing parts are skipped rather than left blank, so zero input and output give an empty
        // string.
        return string.Join(", ", parts);
    }

    /// <summary>What the line shows; empty while the label is hidden (test seam).</summary>
    public string TokenTextForTest => _tokenLabel.IsVisibleInTree() ? _tokenLabel.Text : "";

    /// <summary>
    /// Compacts a count: 999 → "999", 1500 → "1.5k", 9999 → "10.0k", 12345 → "12k", 2500000 →
    /// "2.5M". Arms are checked top down, so the largest bound must come first.
    /// </summary>
    private static string Short(long tokens) => tokens switch
    {
        >= 1000000 => $"{tokens / 1e6:0.0}M",
        >= 10000 => $"{tokens / 1000.0:0}k",
        >= 1000 => $"{tokens / 1000.0:0.0}k",
        _ => tokens.ToString(),
    };

    private static Button StatusButton(string text, string icon)
    {
        // ShrinkCenter keeps the button at its natural height, centred in the taller footer.
        Button button = new() { Text = text, Icon = IconTexture(icon), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        button.AddThemeConstantOverride("icon_max_width", 18);
        return button;
    }

    private void SetStatusIcon(string name, string color)
    {
        _helpIcon.Texture = IconTexture(name);
        // The colour string goes to Godot's Color constructor, so it takes the same hex forms used
        // elsewhere in this file.
        _helpIcon.Modulate = new Color(color);
    }

    /// <summary>
    /// Icons are loaded by name from the SVG folder, so each name passed in must match an existing
    /// file.
    /// </summary>
    private static Texture2D IconTexture(string name) =>
        GD.Load<Texture2D>("res://assets/icons/" + name + ".svg");

    /// <summary>
    /// IgnoreSize with KeepAspectCentered scales the texture into a size × size square. With no
    /// colour given, white modulation leaves the icon untinted.
    /// </summary>
    private static TextureRect Icon(string name, float size, string tooltip, Color? color = null) =>
        new()
        {
            Texture = IconTexture(name), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(size, size), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = tooltip, Modulate = color ?? Colors.White,
        };

    /// <summary>
    /// Each call makes the toast fully opaque, holds it for 1.8 s and fades it over 0.5 s, both
    /// divided by AnimationSpeed. At speed 2 that is 0.9 s and 0.25 s.
    /// </summary>
    private void Toast(string text)
    {
        _toast.Text = text;
        _toast.Modulate = Colors.White;
        Tween tween = CreateTween();
        tween.TweenInterval(1.8f / AnimationSpeed);
        tween.TweenProperty(_toast, "modulate:a", 0f, 0.5f / AnimationSpeed);
    }

    /// <summary>
    /// Writes "label: value" into the given container, or into _details when none is passed.
    /// </summary>
    private void Line(string label, string value, Control? host = null) =>
        (host ?? _details).AddChild(new Label { Text = label + ": " + value, AutowrapMode = TextServer.AutowrapMode.WordSmart });

    // ---- Side panel visibility ----

    /// <summary>The side-panel collapse grip.</summary>
    public Button SideHandle => _sideHandle;

    /// <summary>
    /// The panel and its grip are shown together and the edge tab is hidden, so exactly one way
    /// back is ever visible.
    /// </summary>
    private void ExpandSide()
    {
        _side.Visible = true;
        _sideTab.Visible = false;
        _sideHandle.Visible = true;
    }

    /// <summary>
    /// The inverse of ExpandSide. SideCollapsed reads the result straight from the panel's
    /// visibility.
    /// </summary>
    private void CollapseSide()
    {
        _side.Visible = false;
        _sideTab.Visible = true;
        _sideHandle.Visible = false;
    }

    public bool SideCollapsed => !_side.Visible;

    /// <summary>The slot inspector inside the side panel.</summary>
    public VBoxContainer SlotDetail => _slotDetail;
}
