/*
 * Builds and drives the board screen's side panel and its top bar of player cells.
 * BuildPropertiesPages creates a tab bar over one scrolling column that holds every page. ShowTab
 * is the single switch that decides which page is visible and which tabs are enabled, so fillers
 * such as ShowTerrain set _hasItem and _hasTerrain first and call ShowTab last. ClearPanel and
 * Empty tear down the item page before it is refilled, and the test-facing properties read
 * whichever title and box the current tab points at. The top bar holds one PlayerCell per player,
 * and DoingOf with StateOf turns game and planning state into the icon and label each cell shows.
 */
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using Terrain.Core;
using Terrain.Licensing;
using static Terrain.Core.Rules;

namespace Terrain.Game;

public partial class GameScreen : Node
{
    private void BuildPropertiesPages(PanelContainer side)
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 8);
        side.AddChild(column);

        _tabs = new TabBar
        {
            ClipTabs = false,
            TabAlignment = TabBar.AlignmentMode.Left,
            FocusMode = Control.FocusModeEnum.None,
        };
        _tabs.AddThemeFontSizeOverride("font_size", 14);
        _tabs.AddThemeConstantOverride("h_separation", 0);
        // Each entry becomes a flat style with only a 2 px bottom border; the disabled look reuses
        // the unselected colours at 0.4 alpha.
        var styles = new (string Name, Color Background, Color Border)[]
        {
            ("tab_selected", Look.PanelRaised, Look.Amber),
            ("tab_unselected", Look.Inset, Look.Line),
            ("tab_hovered", Look.PanelRaised, Look.LineBright),
            ("tab_disabled", Look.Inset with { A = 0.4f }, Look.Line with { A = 0.4f }),
        };
        foreach (var (name, background, border) in styles)
        {
            var style = new StyleBoxFlat
            {
                BgColor = background,
                BorderColor = border,
                BorderWidthBottom = 2,
                ContentMarginLeft = 7,
                ContentMarginRight = 7,
                ContentMarginTop = 5,
                ContentMarginBottom = 5,
            };
            _tabs.AddThemeStyleboxOverride(name, style);
        }
        _tabs.AddThemeStyleboxOverride("tab_focus", new StyleBoxEmpty());
        _tabs.AddThemeColorOverride("font_selected_color", Look.AmberSoft);
        _tabs.AddThemeColorOverride("font_unselected_color", Look.Text);
        _tabs.AddThemeColorOverride("font_disabled_color", Look.TextDim);
        // The clicked tab index is cast straight to PanelTab, so tabs must be added in the same
        // order as the enum values.
        _tabs.AddTab(Localization.T("panel.tab_map"));
        _tabs.AddTab(Localization.T("panel.tab_unit"));
        _tabs.AddTab(Localization.T("panel.tab_terrain"));
        // The objectives tab exists only when there are objectives, the same condition that
        // creates _objectiveBox below, so tab indices and pages stay paired.
        if (Engine.Objectives.Count > 0)
            _tabs.AddTab(Localization.T("panel.tab_objectives"));
        _tabs.TabClicked += tab =>
        {
            var picked = (PanelTab)tab;
            // Clicking the current tab or an unavailable one does nothing: no click sound and no
            // scroll reset.
            if (picked == _tab || !TabAvailable(picked))
                return;
            _main.Audio.Play("click");
            ShowTab(picked);
        };
        column.AddChild(_tabs);

        _sideScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        column.AddChild(_sideScroll);
        // All pages are siblings in this one column; ShowTab hides all but one, so their add order
        // only matters for layout.
        var pages = Page(8);
        _sideScroll.AddChild(pages);

        BuildMapPage(pages);
        BuildItemPage(pages);

        _terrainPage = Page(8);
        pages.AddChild(_terrainPage);
        _terrainTitle = PageTitle();
        _terrainPage.AddChild(_terrainTitle);
        _terrainPortrait = Portrait();
        _terrainPage.AddChild(_terrainPortrait);
        _terrainBox = Page(2);
        _terrainPage.AddChild(_terrainBox);

        // Reset so that ShowTab skips the objectives page when there are no objectives.
        _objectiveBox = null;
        if (Engine.Objectives.Count > 0)
        {
            _objectiveBox = Page(2);
            pages.AddChild(_objectiveBox);
            FillObjectives();
        }
        // Runs after every page exists, because ShowTab touches all of them.
        ShowTab(PanelTab.Map);
    }

    /// <summary>
    /// Top-to-bottom order of the item page: title, hidden preview text, portrait, scan rows,
    /// details, a two-column slot grid, slot detail, actions and photos.
    /// </summary>
    private void BuildItemPage(VBoxContainer column)
    {
        _itemPage = Page(8);
        column.AddChild(_itemPage);
        _panelTitle = PageTitle();
        _itemPage.AddChild(_panelTitle);
        _previewLabel = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
        _previewLabel.AddThemeColorOverride("font_color", new Color("#ff9d80"));
        _itemPage.AddChild(_previewLabel);
        _portrait = Portrait();
        _itemPage.AddChild(_portrait);
        _scanBox = new VBoxContainer();
        _itemPage.AddChild(_scanBox);
        _details = Page(2);
        _itemPage.AddChild(_details);
        _slots = new GridContainer { Columns = 2 };
        _slots.AddThemeConstantOverride("h_separation", 6);
        _slots.AddThemeConstantOverride("v_separation", 6);
        _itemPage.AddChild(_slots);
        _slotDetail = Page(2);
        _itemPage.AddChild(_slotDetail);
        _actions = new VBoxContainer();
        _itemPage.AddChild(_actions);
        _photoBox = new VBoxContainer();
        _itemPage.AddChild(_photoBox);
    }

    private void ShowTab(PanelTab tab)
    {
        // A tab that is not available falls back to Map, so ShowTab never leaves the panel on an
        // empty page.
        if (!TabAvailable(tab))
            tab = PanelTab.Map;
        bool changed = tab != _tab;
        _tab = tab;
        // The item tab is relabelled before selection, reading "building" only when an item is
        // present and is a building.
        _tabs.SetTabTitle((int)PanelTab.Item,
            Localization.T(_hasItem && _itemIsBuilding ? "panel.tab_building" : "panel.tab_unit"));
        // The target tab is enabled before it becomes current; Item and Terrain are then enabled
        // or disabled from the flags the fill methods set.
        _tabs.SetTabDisabled((int)tab, false);
        _tabs.CurrentTab = (int)tab;
        _tabs.SetTabDisabled((int)PanelTab.Item, !_hasItem);
        _tabs.SetTabDisabled((int)PanelTab.Terrain, !_hasTerrain);
        _mapPage.Visible = tab == PanelTab.Map;
        _itemPage.Visible = tab == PanelTab.Item;
        _terrainPage.Visible = tab == PanelTab.Terrain;
        if (_objectiveBox != null)
            _objectiveBox.Visible = tab == PanelTab.Objectives;
        // The scroll is reset only when the tab really changes, so refreshing the same tab keeps
        // the reader's place.
        if (changed)
            _sideScroll.ScrollVertical = 0;
        // Stats are refreshed only once the game has started; before that, ShowTab just arranges
        // the pages.
        if (_started)
            UpdateStats();
    }

    /// <summary>
    /// Each child is detached at once and freed at the end of the frame, so text readers such as
    /// PanelText stop seeing it immediately.
    /// </summary>
    private static void Empty(params Node[] boxes)
    {
        foreach (var box in boxes)
        {
            foreach (var child in box.GetChildren())
            {
                box.RemoveChild(child);
                child.QueueFree();
            }
        }
    }

    /// <summary>
    /// Resets only the item page and the photo ids; the terrain page and the _hasItem and
    /// _hasTerrain flags are left to the caller.
    /// </summary>
    private void ClearPanel()
    {
        _photoIds.Clear();
        _panelTitle.Text = Localization.T("panel.title");
        _portrait.Texture = null;
        _portrait.Visible = false;
        _previewLabel.Visible = false;
        _previewLabel.Text = "";
        _itemIsBuilding = false;
        ExpandSide();
        Empty(_details, _slots, _slotDetail, _actions, _photoBox, _scanBox, _portrait);
    }

    /// <summary>
    /// A null coordinate clears the terrain page and marks the terrain tab unavailable; otherwise
    /// the page is rebuilt from the tile.
    /// </summary>
    private void FillTerrain(HexCoord? where)
    {
        Empty(_terrainBox);
        _hasTerrain = where.HasValue;
        if (where is not HexCoord hex)
        {
            _terrainTitle.Text = "";
            _terrainPortrait.Texture = null;
            return;
        }
        Tile tile = _map[hex];
        _terrainTitle.Text = Localization.T($"terrain.{tile.Terrain}");
        // A destroyed bridge shows its own portrait; every other tile uses the portrait for its
        // terrain and elevation.
        ImageTexture? broken = tile.Terrain == TerrainType.Bridge && Engine.IsBridgeDestroyed(hex)
            ? _main.Portraits.BrokenBridge
            : null;
        _terrainPortrait.Texture = broken ?? _main.Portraits.Terrain(tile.Terrain, tile.Elevation);
        AddTileLines(_terrainBox, hex);
    }

    /// <summary>
    /// Order matters: ClearPanel empties the item page, FillTerrain sets _hasTerrain, and only then
    /// is _hasItem set and a tab shown.
    /// </summary>
    private void ShowTerrain(HexCoord hex)
    {
        ClearPanel();
        FillTerrain(hex);
        MineState? mine = Engine.MineAt(hex);
        // With a viewing player, a mine that player cannot see is treated as absent; with no
        // viewer every mine is shown.
        if (mine != null && Viewer is int viewer && !Engine.IsMineVisible(mine, viewer))
            mine = null;
        _hasItem = mine != null;
        // With no visible mine the item tab is disabled and the terrain tab opens instead.
        if (mine == null)
        {
            ShowTab(PanelTab.Terrain);
            return;
        }
        _panelTitle.Text = MineName(mine);
        // A mine counts as own when there is no viewer or its owner is allied with the viewer,
        // which picks the status text.
        bool own = Viewer is not int me || Engine.AreAllied(mine.Owner, me);
        ShowMineProperties(_details, mine, true,
            Localization.T(own ? "mine.status.own" : "mine.status.revealed"));
        ShowTab(PanelTab.Item);
    }

    /// <summary>
    /// Adds rows to host: bridge state for bridge tiles only, then elevation, coordinates and a
    /// protection row holding the terrain's pierce and blast values.
    /// </summary>
    private void AddTileLines(Control host, HexCoord hex)
    {
        Tile tile = _map[hex];
        TerrainInfo info = Rules.Terrain[tile.Terrain];
        if (tile.Terrain == TerrainType.Bridge)
            Line(Localization.T("panel.bridge"),
                Localization.T(Engine.IsBridgeDestroyed(hex) ? "bridge.destroyed" : "bridge.intact"), host);
        Line(Localization.T("panel.elevation"), Localization.T($"elevation.{tile.Elevation}"), host);
        Line(Localization.T("panel.coordinates"), hex.ToString(), host);
        host.AddChild(PierceBlastRow(Localization.T("panel.protection"), info.PierceProtection, info.BlastProtection,
            Localization.T("panel.pierce_protection"), Localization.T("panel.blast_protection")));
    }

    /// <summary>
    /// Item and Objectives both fall through to the item page's title.
    /// </summary>
    private Label CurrentTitle => _tab switch
    {
        PanelTab.Map => _mapTitle,
        PanelTab.Terrain => _terrainTitle,
        _ => _panelTitle,
    };

    /// <summary>
    /// The box whose children PanelText and PierceBlastRowsForTest read; Item and Objectives map to
    /// _details.
    /// </summary>
    private Control CurrentBox => _tab switch
    {
        PanelTab.Map => _mapInfo,
        PanelTab.Terrain => _terrainBox,
        _ => _details,
    };

    public string PanelTitleForTest => CurrentTitle.Text;

    public string PanelText
    {
        get
        {
            // Joins the current title with the text of every Label directly inside the current
            // box; labels nested deeper are not included.
            var lines = new[] { CurrentTitle.Text }
                .Concat(CurrentBox.GetChildren().OfType<Label>().Select(l => l.Text));
            // On the item tab, slot-detail labels and the preview text are appended, even when the
            // preview is hidden and empty after ClearPanel.
            var extra = _tab == PanelTab.Item
                ? _slotDetail.GetChildren().OfType<Label>().Select(l => l.Text).Append(_previewLabel.Text)
                : Array.Empty<string>();
            return string.Join("\n", lines.Concat(extra));
        }
    }

    /// <summary>
    /// The terrain tab has its own portrait; every other tab reports the item portrait.
    /// </summary>
    public TextureRect PortraitRect => _tab == PanelTab.Terrain ? _terrainPortrait : _portrait;

    /// <summary>
    /// Counts rows in the current box that hold exactly two TextureRect children.
    /// </summary>
    public int PierceBlastRowsForTest =>
        CurrentBox.GetChildren().OfType<HBoxContainer>()
            .Count(row => row.GetChildren().OfType<TextureRect>().Count() == 2);

    public void SelectTabForTest(PanelTab tab) => ShowTab(tab);

    /// <summary>
    /// With more than four players the top bar spans the full width instead of stopping short on
    /// the right.
    /// </summary>
    private bool WideTopBar => Engine.Players.Count > PlayersBesideSidePanel;

    /// <summary>
    /// Example with a 1920 px viewport and 4 players: (1920 - 380 - 16 - RoundCellWidth - 24) / 4 =
    /// (1500 - RoundCellWidth) / 4; with 6 players the wide bar gives (1852 - RoundCellWidth) / 6.
    /// The 380 and 16 match the left and right offsets in BuildTopBar.
    /// </summary>
    private float CellWidth =>
        (GetViewport().GetVisibleRect().Size.X - (WideTopBar ? 16 : 380) - 16f - RoundCellWidth
         - 6 * Engine.Players.Count) / Engine.Players.Count;

    private void BuildTopBar(Control root)
    {
        // The bar is 76 px tall, and its right edge sits 372 px in from the screen edge unless the
        // bar is wide.
        _topBar = new PanelContainer
        {
            AnchorRight = 1,
            OffsetLeft = 8,
            OffsetTop = 8,
            OffsetRight = WideTopBar ? -8 : -SidePanelWidth,
            OffsetBottom = TopBarBottom,
        };
        root.AddChild(_topBar);
        _windows.Add(_topBar);

        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 6);
        _topBar.AddChild(bar);

        var roundBox = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(RoundCellWidth, 0),
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        roundBox.AddThemeConstantOverride("separation", 0);
        bar.AddChild(roundBox);
        _roundLabel = new Label { ClipText = true };
        roundBox.AddChild(_roundLabel);
        _phaseLabel = new Label { ClipText = true, MouseFilter = Control.MouseFilterEnum.Pass };
        _phaseLabel.AddThemeFontSizeOverride("font_size", 14);
        _phaseLabel.AddThemeColorOverride("font_color", Look.CyanSoft);
        roundBox.AddChild(_phaseLabel);

        // Cells are rebuilt in player order, so _cells[i] belongs to the player at
        // Engine.Players[i].
        _cells.Clear();
        foreach (PlayerState player in Engine.Players)
            _cells.Add(BuildPlayerCell(bar, player.Index));

        // Resizing relayouts the bar and footer only after the game has started, since they need
        // live state.
        root.Resized += () =>
        {
            if (_started)
            {
                UpdateTopBar();
                FitFooter();
            }
        };
    }

    /// <summary>
    /// Builds one player cell: a coloured swatch beside a header row with icon, name, state and
    /// budget, above a team row. The returned record keeps the parts that later updates restyle.
    /// </summary>
    private PlayerCell BuildPlayerCell(HBoxContainer bar, int index)
    {
        var box = new StyleBoxFlat
        {
            BgColor = Look.PanelRaised with { A = 0.75f },
            BorderColor = Look.Line,
            ContentMarginLeft = 4,
            ContentMarginRight = 4,
            ContentMarginTop = 3,
            ContentMarginBottom = 3,
        };
        // The style box is kept in the record so later updates can recolour the border and
        // background in place.
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(4);

        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        panel.AddThemeStyleboxOverride("panel", box);
        bar.AddChild(panel);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 5);
        panel.AddChild(row);

        var swatch = new ColorRect
        {
            CustomMinimumSize = new Vector2(6, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddChild(swatch);

        var text = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        text.AddThemeConstantOverride("separation", 0);
        row.AddChild(text);

        var header = new HBoxContainer { CustomMinimumSize = new Vector2(0, 24) };
        header.AddThemeConstantOverride("separation", 5);
        text.AddChild(header);

        var icon = new ActivityIcon();
        header.AddChild(icon);

        var name = new Label { ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        name.AddThemeFontSizeOverride("font_size", 15);
        header.AddChild(name);

        var state = new Label { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        state.AddThemeFontSizeOverride("font_size", 14);
        state.AddThemeColorOverride("font_color", Look.CyanSoft);
        header.AddChild(state);

        var budget = new Label
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        budget.AddThemeFontSizeOverride("font_size", 14);
        budget.AddThemeColorOverride("font_color", Look.Amber);
        header.AddChild(budget);

        // A bare Control is used so the team label can fill it while the reasoning button overlays
        // its right edge.
        var teamRow = new Control
        {
            CustomMinimumSize = new Vector2(0, 22),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        text.AddChild(teamRow);

        var team = new Label
        {
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        team.AddThemeFontSizeOverride("font_size", 13);
        team.AddThemeColorOverride("font_color", Look.TextMuted);
        team.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        teamRow.AddChild(team);

        // Anchored to the right edge and growing leftward; it starts hidden and toggles reasoning
        // for this cell's player.
        var reasoning = new Button
        {
            Icon = IconTexture("button_reasoning"),
            ToggleMode = true,
            Visible = false,
            AnchorLeft = 1,
            AnchorRight = 1,
            AnchorBottom = 1,
            GrowHorizontal = Control.GrowDirection.Begin,
        };
        reasoning.AddThemeConstantOverride("icon_max_width", 16);
        reasoning.AddThemeFontSizeOverride("font_size", 13);
        var buttonStyles = new (string Name, Look.ButtonState State)[]
        {
            ("normal", Look.ButtonState.Normal),
            ("hover", Look.ButtonState.Hover),
            ("pressed", Look.ButtonState.Pressed),
            ("disabled", Look.ButtonState.Disabled),
        };
        foreach (var (styleName, buttonState) in buttonStyles)
        {
            StyleBoxFlat style = Look.ButtonBox(buttonState, false);
            style.ContentMarginLeft = style.ContentMarginRight = 7;
            style.ContentMarginTop = style.ContentMarginBottom = 0;
            reasoning.AddThemeStyleboxOverride(styleName, style);
        }
        // The lambda captures the player index, not the cell, so each button always targets the
        // same player.
        reasoning.Toggled += on => ToggleReasoning(index, on);
        teamRow.AddChild(reasoning);

        // Content lists the swatch, header and team label but not the reasoning button.
        return new PlayerCell
        {
            Panel = panel,
            Box = box,
            Content = new Control[] { swatch, header, team },
            Swatch = swatch,
            Name = name,
            Budget = budget,
            Team = team,
            Icon = icon,
            State = state,
            Reasoning = reasoning,
        };
    }

    /// <summary>
    /// Picks one activity per player. Elimination wins over everything; then either the
    /// planned-round rules or the classic one-player-at-a-time rules apply.
    /// </summary>
    private Doing DoingOf(int index)
    {
        static Doing Plans(GamePhase phase) =>
            phase == GamePhase.Movement ? Doing.PlansMoves : Doing.PlansActions;

        PlayerState player = Engine.Players[index];
        if (player.Eliminated)
            return Doing.Eliminated;
        bool human = player.Controller == ControllerType.Human;

        // In planned rounds, checks run in order: no round means waiting; during execution only
        // the player shown in the status line while the AI acts is moving or acting; once there is
        // a winner everyone waits.
        if (PlannedRounds && _shared != null)
        {
            if (_round == null)
                return Doing.Waits;
            if (_executing)
            {
                if (!_aiActing || _statusPlayer != index)
                    return Doing.Waits;
                return _round.PhaseOf(index) == GamePhase.Movement ? Doing.Moves : Doing.Acts;
            }
            if (Engine.Winner.HasValue)
                return Doing.Waits;
            // The player whose plan is open shows that plan's phase, even while others are queued.
            if (_plan != null && _plan.Player == index)
                return Plans(_plan.Phase);
            // Players who already planned, or who have no plan slot in this round, wait; a player
            // whose planning has not started is queued. Humans then plan for their phase and AI
            // players think.
            if (_planned.Contains(index) || _round.Plans.All(p => p.PlayerIndex != index))
                return Doing.Waits;
            if (!_planningStarted.Contains(index))
                return Doing.Queued;
            return human ? Plans(_round.PhaseOf(index)) : Doing.Thinks;
        }

        // Classic turns: only the current player is active, and only while the game runs without a
        // winner.
        if (!_started || Engine.Winner.HasValue || index != Engine.CurrentPlayer.Index)
            return Doing.Waits;
        if (human)
            return Plans(Engine.Phase);
        // An AI player thinks until _aiActing is set, then moves or acts according to the engine
        // phase.
        if (_aiActing)
            return Engine.Phase == GamePhase.Movement ? Doing.Moves : Doing.Acts;
        return Doing.Thinks;
    }

    /// <summary>
    /// Maps an activity to its icon and localised label. Queued has no case of its own, so it falls
    /// through and shows the waiting icon and text, as Waits does.
    /// </summary>
    private static (ActivityIcon.Kind Kind, string Text) StateOf(Doing doing) => doing switch
    {
        Doing.PlansMoves => (ActivityIcon.Kind.PlanMoves, Localization.T("hud.state.plans_moves")),
        Doing.PlansActions => (ActivityIcon.Kind.PlanActions, Localization.T("hud.state.plans_actions")),
        Doing.Thinks => (ActivityIcon.Kind.Thinking, Localization.T("hud.state.thinks")),
        Doing.Moves => (ActivityIcon.Kind.Moving, Localization.T("hud.state.moves")),
        Doing.Acts => (ActivityIcon.Kind.Acting, Localization.T("hud.state.acts")),
        Doing.Eliminated => (ActivityIcon.Kind.None, Localization.T("stats.eliminated")),
        _ => (ActivityIcon.Kind.Waiting, Localization.T("hud.state.waits")),
    };
}
