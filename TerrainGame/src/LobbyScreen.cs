/*
 * Builds the lobby as a tree of Godot controls, and tears it down and builds it again whenever the
 * map, language, results or stored players change. _Ready picks the last-used map, or the saved
 * game's map if there is one. Rebuild then saves the current player rows under _rowsMap, clears
 * the page, reloads the saved game, and builds the title row, two scrollable columns, the bottom
 * button row and the version line. Selecting a player row drives RefreshStrategy, which fills the
 * strategy editor and keeps typed edits per map and slot in _strategyEdits. FitPanes sets the
 * scroll heights by hand from the viewport whenever any row's needed size changes. Start and
 * Continue save the rows, collect a selection from PlayerSlots and hand it to Main, merging in the
 * typed strategies.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Terrain.Core;
using Terrain.Data;
using Terrain.Licensing;

namespace Terrain.Game;

/// <summary>The screen before a game: pick a map, enter the players.</summary>
public partial class LobbyScreen : Control
{
    /// <summary>
    /// Accent colours section headings made by Heading. Muted colours the subtitle, the credit
    /// lines and secondary text.
    /// </summary>
    static readonly Color Accent = new("#f6c177");
    static readonly Color Muted = new("#8fa3b2");
    /// <summary>
    /// Kept as a string because Box takes its colours as strings; everywhere else it is wrapped in
    /// new Color.
    /// </summary>
    static readonly string Highlight = "#7ad83c";

    /// <summary>
    /// Set by Setup. _Ready reads it straight away, so Setup must run before the lobby enters the
    /// tree.
    /// </summary>
    Main _main = null!;
    /// <summary>
    /// Index into _main.Maps of the selected map. Map reads through it on every use, so it always
    /// follows the latest value.
    /// </summary>
    int _mapIndex;
    LobbyStage _stage = null!;
    /// <summary>The map the player rows on screen belong to.</summary>
    string? _rowsMap;
    /// <summary>The page: title row, the two columns, the button row and the version line.</summary>
    VBoxContainer _content = null!;
    /// <summary>
    /// Shows the error from a failed Start or Continue. It is rebuilt hidden on every Rebuild, so
    /// an old error does not outlive a map change or a language change.
    /// </summary>
    Label _message = null!;
    HBoxContainer _columns = null!;
    /// <summary>
    /// Replaced on every Rebuild. FitPanes and ApplyTransparency check them for null because
    /// signals can reach them before the first build.
    /// </summary>
    Pane _left = null!, _right = null!;
    /// <summary>A column: its frame, a header above the scroll area, the scroll area with its
    /// content box, and a footer below it.</summary>
    sealed record Pane(PanelContainer Frame, HBoxContainer Header, ScrollContainer Scroll, VBoxContainer Box, VBoxContainer Footer);
    /// <summary>
    /// The saved game, loaded again on every Rebuild and set to null when its map is not among
    /// _main.Maps. _snapshot is parsed from it and is null whenever it is.
    /// </summary>
    SavedGame? _saved;
    GameSnapshot? _snapshot;
    /// <summary>
    /// Together with _selectedFor, the map id the slot was chosen on, this lets Rebuild restore the
    /// selection only when the same map is rebuilt, for example after a language change. -1 means
    /// no slot has been chosen yet.
    /// </summary>
    int _selectedSlot = -1;
    string? _selectedFor;
    VBoxContainer _strategySection = null!;
    Label _strategyTitle = null!, _strategyHint = null!;
    TextEdit _strategyText = null!;
    /// <summary>
    /// Raised while RefreshStrategy writes the editor's text, so the TextChanged handler does not
    /// record that text as a user edit.
    /// </summary>
    bool _refreshingStrategy;
    /// <summary>
    /// Strategies the user typed, keyed by map id and slot. They live only in memory, survive every
    /// Rebuild, and replace the stored strategy when a game starts or continues.
    /// </summary>
    readonly Dictionary<(string Map, int Slot), string> _strategyEdits = new();

    /// <summary>The width a flag is shown at in the language list.</summary>
    const int FlagShownWidth = 28;
    /// <summary>How far a flag is pushed down inside its image, on the button and in the list.</summary>
    public const int ButtonFlagLift = 5;
    /// <summary>
    /// The lift adds that many transparent rows above the flag, so the image is 37 plus the lift
    /// pixels tall and the flag sits lower by that amount.
    /// </summary>
    public const int ListFlagLift = 6;
    /// <summary>
    /// Finished textures keyed by flag name and lift, shared by every lobby instance. Rebuilding
    /// the language list reuses them instead of scaling the SVGs again.
    /// </summary>
    static readonly Dictionary<(string Language, int Lift), Texture2D> FlagCache = new();

    /// <summary>
    /// FitSubtitle starts at SubtitleSize and steps down one point at a time, never below
    /// SubtitleMinSize.
    /// </summary>
    const int SubtitleSize = 22;
    const int SubtitleMinSize = 11;
    const int SubtitleGap = 24;
    /// <summary>
    /// The page margins also feed PageMinimumHeightForTest and AvailableColumnsHeight, so changing
    /// them changes the height left for the columns.
    /// </summary>
    const int PageMarginX = 30;
    const int PageMarginTop = 14;
    const int PageMarginBottom = 18;
    /// <summary>
    /// PageGap is the vertical separation inside _content. AvailableColumnsHeight counts it once
    /// between each pair of rows.
    /// </summary>
    const int PageGap = 12;
    const int PaneGap = 10;

    public CheckBox SimpleGraphicsCheck { get; private set; } = null!;
    public Label VersionLabel { get; private set; } = null!;
    public Button AboutButton { get; private set; } = null!;
    public AcceptDialog AboutDialog { get; private set; } = null!;
    public LobbyStage Stage => _stage;
    public Button StartButton { get; private set; } = null!;
    /// <summary>
    /// Null unless the last Rebuild found a saved game whose map still exists.
    /// </summary>
    public Button? ContinueButton { get; private set; }
    public Button QuitButton { get; private set; } = null!;
    public Button ManagePlayersButton { get; private set; } = null!;
    public OptionButton LanguageSelect { get; private set; } = null!;
    public HBoxContainer SpeedSlider { get; private set; } = null!;
    public PlayerManagerDialog? PlayerManager { get; private set; }
    /// <summary>
    /// Set only while an interrupted saved game is shown. Rebuild resets it to null before
    /// building.
    /// </summary>
    public PanelContainer? InterruptionPanel { get; private set; }

    /// <summary>
    /// Builds and opens the About window: the game's version, its publisher, some notes and an
    /// attribution for every photograph shipped with the game, taken from <see cref="UnitPhotos.Credits"/>.
    /// </summary>
    private void OpenAbout()
    {
        // The click plays even when an open window is only being replaced.
        _main.Audio.Play("click");
        // A second click must not stack a second window on top of the first.
        if (GodotObject.IsInstanceValid(AboutDialog))
        {
            // QueueFree removes the old window at the end of the frame, while the new one takes
            // its place in AboutDialog at once.
            AboutDialog.QueueFree();
        }

        var dialog = AboutDialog = new AcceptDialog
        {
            Title = Localization.T("about.title"),
            OkButtonText = Localization.T("about.close"),
            Theme = _main.UiTheme,
        };
        // The fixed minimum size gives the credits a known area to scroll in vertically.
        // Horizontal scrolling is off, so long credit lines wrap instead.
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(680, 520),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(box);

        // Makes a word-wrapped label 640 wide, applies the size and the optional colour, appends
        // the label to the box passed in and returns it.
        static Label Text(string text, int size = 15, Color? color = null, VBoxContainer? box = null)
        {
            var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(640, 0) };
            label.AddThemeFontSizeOverride("font_size", size);
            if (color is { } c)
            {
                label.AddThemeColorOverride("font_color", c);
            }

            box!.AddChild(label);
            return label;
        }

        Text("Terrain", 26, Look.Amber, box);
        Text(Localization.T("about.version", GameInfo.BuildVersion), 15, null, box);
        Text(Localization.T("about.publisher", "Example Works"), 15, null, box);
        Text(Localization.T("about.setting"), 15, null, box);
        Text(Localization.T("about.donation"), 15, null, box);
        Text(Localization.T("about.engine"), 15, null, box);
        Text(Localization.T("about.licenses"), 15, null, box);
        Text(Localization.T("about.photos"), 15, new Color(Highlight), box);
        // One line per credit, each giving the unit type, the photo title, the author and the
        // licence.
        foreach (var (type, title, author, license) in UnitPhotos.Credits())
        {
            // One type id has its display name under a separate key; every other type uses
            // unit.<type>.
            var unit = type == "mine_tm62" ? Localization.T("mine.full_name") : Localization.T($"unit.{type}");
            Text($"{unit}: {title} – {author}, {license}", 12, Muted, box);
        }

        dialog.AddChild(scroll);
        // The window becomes a child of the lobby, so it is freed together with the lobby.
        AddChild(AboutDialog);
        // The window is 720 by 620, larger than the scroll area's 680 by 520 minimum, which leaves
        // room for the window's frame and its OK button.
        dialog.PopupCentered(new Vector2I(720, 620));
    }

    public string Message => _message.Text;
    public string SelectedMapId => Map.Id;
    /// <summary>The page's need for height at the window's width.</summary>
    public float PageMinimumHeightForTest => _content.GetCombinedMinimumSize().Y + PageMarginTop + PageMarginBottom;
    /// <summary>Where the two columns sit, so a test can show the game's buttons stop above the window's edge.</summary>
    public Rect2 ColumnsRectForTest => _columns.GetGlobalRect();
    /// <summary>The player rows, for tests that compare their height and open the strategy section.</summary>
    public PlayerSlots? Slots => _slots;
    public int SelectedSlot => _selectedSlot;
    /// <summary>Whether the strategy section is shown.</summary>
    public bool StrategyVisible => _strategySection.Visible;
    public string StrategyTitle => _strategyTitle.Text;
    public string StrategyHint => _strategyHint.Text;
    public string StrategyText => _strategyText.Text;

    /// <summary>
    /// Must be called before the lobby is added to the tree, because _Ready uses _main immediately.
    /// </summary>
    public void Setup(Main main) => _main = main;

    public override void _Ready()
    {
        // The lobby covers the whole viewport. The stage is added first, so everything added after
        // it draws on top.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = _main.UiTheme;
        _stage = new LobbyStage(_main);
        AddChild(_stage);
        // A translucent wash of the page colour over the stage. It ignores the mouse, so clicks
        // still reach the controls above it.
        AddChild(new ColorRect { Color = Look.Page with { A = 0.42f }, MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 });

        // The margin container and the stage survive every rebuild; only the children of _content
        // inside the margin container are replaced.
        var page = new MarginContainer { AnchorRight = 1, AnchorBottom = 1 };
        page.AddThemeConstantOverride("margin_left", PageMarginX);
        page.AddThemeConstantOverride("margin_right", PageMarginX);
        page.AddThemeConstantOverride("margin_top", PageMarginTop);
        page.AddThemeConstantOverride("margin_bottom", PageMarginBottom);
        AddChild(page);
        _content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        _content.AddThemeConstantOverride("separation", PageGap);
        page.AddChild(_content);
        // A window resize refits the scroll areas. _ExitTree removes this handler because the
        // viewport outlives the lobby.
        GetViewport().SizeChanged += FitPanes;

        var last = _main.Database.GetSetting("last_map");
        // FindIndex gives -1 when the stored id is missing or matches no map, and Math.Max turns
        // that into the first map.
        _mapIndex = Math.Max(0, _main.Maps.FindIndex(m => m.Id == last));
        // Runs before Rebuild, so the saved game's map and players win over the last-used map.
        TakeOverSavedGame();
        Rebuild();
    }

    /// <summary>
    /// Makes the saved game the one the player is completing here: its map is selected and its
    /// players are stored as that map's player setup.
    /// </summary>
    void TakeOverSavedGame()
    {
        // With no saved game, or one whose map is gone, nothing changes and the last-used map
        // stays selected.
        var saved = _main.Database.LoadSavedGame();
        var index = saved is null ? -1 : _main.Maps.FindIndex(m => m.Id == saved.MapId);
        if (saved is null || index < 0)
        {
            return;
        }

        _mapIndex = index;
        // Each saved player is written as the stored setup for its slot on that map, replacing
        // what the lobby held there. The rows built next therefore show the saved game's seats.
        for (var slot = 0; slot < saved.Players.Count; slot++)
        {
            _main.Database.SavePlayerConfig(saved.MapId, slot, saved.Players[slot]);
        }
    }

    /// <summary>
    /// The flag for a language, scaled to fit a fixed image with the flag centred inside it, so
    /// its aspect is kept. Null when the language has no flag.
    /// </summary>
    public static Texture2D? FlagTexture(string language, int lift = ButtonFlagLift)
    {
        // LanguageFlag gives a file name. An empty name or a missing SVG both mean the language
        // shows no flag.
        var flag = Localization.LanguageFlag(language);
        var path = $"res://assets/flags/{flag}.svg";
        if (flag.Length == 0 || !ResourceLoader.Exists(path))
        {
            return null;
        }

        // Looked up only after the file is known to exist, so a missing flag is never cached.
        if (FlagCache.TryGetValue((flag, lift), out var cached))
        {
            return cached;
        }

        var source = GD.Load<Texture2D>(path).GetImage();
        // Fits the flag into a 56 by 37 box without distorting it. For a 640 by 480 image the
        // factors are 0.0875 and about 0.077; the smaller one wins, and the image becomes 49 by
        // 37.
        var scale = Mathf.Min(56f / source.GetWidth(), 37f / source.GetHeight());
        source.Resize(Mathf.RoundToInt(source.GetWidth() * scale), Mathf.RoundToInt(source.GetHeight() * scale), Image.Interpolation.Lanczos);
        // Converted so its format matches the RGBA8 canvas it is copied onto.
        source.Convert(Image.Format.Rgba8);

        var canvas = Image.CreateEmpty(56, 37 + lift, false, Image.Format.Rgba8);
        // Centres the flag across the width, and down the height below the lift rows. The 49 by 37
        // example lands at x 3 and at y equal to the lift.
        canvas.BlitRect(source, new Rect2I(Vector2I.Zero, source.GetSize()), new Vector2I((56 - source.GetWidth()) / 2, lift + (37 - source.GetHeight()) / 2));
        // Stores the texture in the cache and returns it in one expression.
        return FlagCache[(flag, lift)] = ImageTexture.CreateFromImage(canvas);
    }

    public override void _ExitTree() => GetViewport().SizeChanged -= FitPanes;

    /// <summary>The caption beside the title.</summary>
    public Label Subtitle { get; private set; } = null!;

    /// <summary>
    /// Sets the subtitle to the biggest font size, down to a floor, at which its text fits the
    /// label's width.
    /// </summary>
    static void FitSubtitle(Label subtitle)
    {
        // The text must fit within the label's width less 24 pixels.
        const int padding = 24;
        var font = subtitle.GetThemeFont("font")!;
        var width = subtitle.Size.X - padding;
        var size = SubtitleSize;
        // Searches downward one point per step: from 22 it measures at most 11 times, at sizes 22
        // to 12. If the text still does not fit at 11, the label clips it.
        while (size > SubtitleMinSize && font.GetStringSize(subtitle.Text, fontSize: size).X > width)
        {
            size--;
        }

        // Writes the override only when the size actually differs, so most resizes leave the theme
        // untouched.
        if (subtitle.GetThemeFontSize("font_size") != size)
        {
            subtitle.AddThemeFontSizeOverride("font_size", size);
        }
    }

    /// <summary>The map selected in the list.</summary>
    GameMap Map => _main.Maps[_mapIndex];

    /// <summary>Tests pick a map by id the way the list does, by index into the maps.</summary>
    public void SelectMap(string id)
    {
        // Rebuild saves the previous map's rows under _rowsMap before this map's rows are built.
        _mapIndex = _main.Maps.FindIndex(m => m.Id == id);
        Rebuild();
    }

    public void SetLanguage(string language)
    {
        // Every label is translated again by the rebuild. The map stays the same, so Rebuild
        // restores the selected slot.
        Localization.Language = language;
        _main.Database.SetSetting("language", language);
        Rebuild();
    }

    public void SetController(int slot, ControllerType controller)
    {
        // Select receives a test on each choice for the slot. RefreshStrategy then updates the
        // editor for the new controller.
        _slots!.Select(slot, c => c.Controller == controller);
        RefreshStrategy();
    }

    public void SetLlmController(int slot, long configId)
    {
        _slots!.Select(slot, c => c.LlmConfigId == configId);
        RefreshStrategy();
    }

    /// <summary>Seats a stored human player in a slot.</summary>
    public void SetHuman(int slot, long humanId)
    {
        _slots!.Select(slot, c => c.HumanId == humanId);
        RefreshStrategy();
    }

    /// <summary>
    /// The text of the option currently selected in that slot's player button.
    /// </summary>
    public string ControllerText(int slot) => _slots!.Rows[slot].Player.GetItemText(_slots.Rows[slot].Player.Selected);
    public IReadOnlyList<string> ControllerChoices(int slot) => _slots!.Choices.Select(c => c.Label).ToList();

    /// <summary>
    /// Sets the colour button directly. The colour is stored only when SaveRows next runs.
    /// </summary>
    public void SetColor(int slot, Color color) => _slots!.Rows[slot].Color.Color = color;
    public int PlayerRowCount => _slots?.Rows.Count ?? 0;

    /// <summary>
    /// Remember what the player has set up so far, for the map it was set up for. Player
    /// information belongs to a map: switching between them keeps each map's players separate.
    /// </summary>
    void SaveRows()
    {
        // Before the first build, and after the player manager clears _slots, there are no rows to
        // save.
        if (_slots is null || _rowsMap is null)
        {
            return;
        }

        foreach (var row in _slots.Rows)
        {
            // ChoiceOf turns the row's selected option into a label, a controller, an LLM config
            // id and a human id.
            var choice = _slots.ChoiceOf(row);
            // The colour is stored as #rrggbb without alpha. The setup is filed under _rowsMap
            // rather than Map.Id, because Map may already point at the newly chosen map when
            // Rebuild calls this.
            _main.Database.SavePlayerConfig(_rowsMap, row.Slot, new StoredPlayerConfig(
                choice.Label, $"#{row.Color.Color.ToHtml(false)}", choice.Controller, choice.LlmConfigId, choice.HumanId));
        }
    }

    /// <summary>Resolve and store the player information without starting a game.</summary>
    public void SaveSettings()
    {
        // Quit calls this, so the next launch reopens this map with these players.
        SaveRows();
        _main.Database.SetSetting("last_map", Map.Id);
    }

    public void Rebuild()
    {
        // The backdrop switches to the selected map straight away.
        _stage.ShowMap(Map);
        // Remember what the previous map's lobby said before the rows are replaced below.
        SaveRows();
        // Each child is detached before QueueFree, so AvailableColumnsHeight and the layout stop
        // counting it during the rest of this frame.
        foreach (var child in _content.GetChildren(false))
        {
            _content.RemoveChild(child);
            child.QueueFree();
        }
        // What is edited below belongs to this map from here on.
        _rowsMap = Map.Id;
        // Cleared because the old notice went with the removed content. It is set again below when
        // the saved game was interrupted.
        InterruptionPanel = null;

        _saved = _main.Database.LoadSavedGame();
        // A saved game whose map no longer exists cannot be continued from here.
        if (_saved is not null && _main.Maps.All(m => m.Id != _saved.MapId))
        {
            _saved = null;
        }
        // Parsed once per rebuild. NotebookOf reads each slot's notes from it.
        _snapshot = _saved is null ? null : GameSnapshot.FromJson(_saved.Snapshot);
        // First cannot fail here, because a saved game whose map is missing was dropped just
        // above.
        var savedMap = _saved is null ? null : _main.Maps.First(m => m.Id == _saved.MapId);

        var titleRow = new HBoxContainer();
        titleRow.AddThemeConstantOverride("separation", 20);
        _content.AddChild(titleRow);

        titleRow.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/logo.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(52, 52),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });
        var heading = new Label { Text = Localization.T("app.title") };
        heading.AddThemeColorOverride("font_color", Look.Amber);
        heading.AddThemeColorOverride("font_outline_color", Look.Amber with { A = 0.25f });
        heading.AddThemeConstantOverride("outline_size", PaneGap);
        heading.AddThemeFontSizeOverride("font_size", 40);
        heading.AddThemeColorOverride("font_color", new Color("#f0d060"));
        titleRow.AddChild(heading);

        // The subtitle fills the leftover width of the title row, right-aligned.
        var subtitle = new Label
        {
            Text = Localization.T("app.subtitle"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
        };
        subtitle.AddThemeColorOverride("font_color", Muted);
        subtitle.AddThemeConstantOverride("line_spacing", 0);
        // The longer translations would be cut off, so the font shrinks to fit the width.
        subtitle.AddThemeFontSizeOverride("font_size", SubtitleSize);
        // Refits the font whenever the label's width changes, which covers window resizes and the
        // first layout.
        subtitle.Resized += () => FitSubtitle(subtitle);
        titleRow.AddChild(subtitle);
        Subtitle = subtitle;

        _columns = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        _columns.AddThemeConstantOverride("separation", 16);
        _content.AddChild(_columns);

        // The left column holds the game and player setup, the right one the results.
        _left = Section(_columns, 1.6f);
        // Stretch ratios of 1.6 and 1 give the left column about 62 percent of the row's width,
        // before the 16 pixel separation.
        _right = Section(_columns, 1f);

        BuildGameSettings(_left.Box);
        BuildPlayers(_left.Box);
        // The strategy section sits under the player setup.
        BuildStrategy(_left.Box);
        // The settings and the action buttons sit in the footer, below the scroll area, so they
        // stay visible however long the player list grows.
        BuildSettings(_left.Footer);
        BuildActions(_left.Footer, savedMap);
        BuildResults(_right);

        // The scroll areas are sized by hand, from the height the page leaves the columns.
        _columns.Resized += FitPanes;
        // Any change in the height a column's content needs causes a refit, so new rows or a shown
        // hint resize the scroll areas.
        _left.Box.MinimumSizeChanged += FitPanes;
        _right.Box.MinimumSizeChanged += FitPanes;

        // The bottom row holds the interruption notice or a spacer, followed by the About and Quit
        // buttons.
        var mainRow = new HBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkEnd };
        mainRow.AddThemeConstantOverride("separation", PageMarginTop);
        _content.AddChild(mainRow);
        // The rows around the columns feed AvailableColumnsHeight, so their size changes cause a
        // refit too.
        titleRow.MinimumSizeChanged += FitPanes;
        mainRow.MinimumSizeChanged += FitPanes;

        // The notice about an interrupted game takes the room left of the buttons.
        var interruption = _saved?.Interruption;
        if (interruption is not null && savedMap is not null)
        {
            InterruptionPanel = InterruptionNotice(_saved!, interruption, savedMap);
            InterruptionPanel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            InterruptionPanel.SizeFlagsVertical = SizeFlags.ShrinkEnd;
            mainRow.AddChild(InterruptionPanel);
        }
        else
        {
            // An empty expanding control pushes the buttons to the right edge when there is no
            // notice.
            mainRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        }

        AboutButton = new Button
        {
            Text = Localization.T("about.button"),
            CustomMinimumSize = new Vector2(0, 52),
            SizeFlagsVertical = SizeFlags.ShrinkEnd,
        };
        AboutButton.Pressed += OpenAbout;
        mainRow.AddChild(AboutButton);

        QuitButton = new Button
        {
            Text = Localization.T("lobby.quit"),
            CustomMinimumSize = new Vector2(140, 52),
            SizeFlagsVertical = SizeFlags.ShrinkEnd,
        };
        // Quit stores the lobby's setup and the window state before the tree quits.
        QuitButton.Pressed += () =>
        {
            SaveSettings();
            _main.SaveWindow();
            GetTree().Quit();
        };
        mainRow.AddChild(QuitButton);

        // Uses GameInfo.Version here, while the About window shows GameInfo.BuildVersion.
        var version = Localization.T("about.version", GameInfo.Version);
        var license = _main.LicenseHint();
        VersionLabel = new Label
        {
            Text = license is null ? version : $"{license} · {version}",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        VersionLabel.AddThemeFontSizeOverride("font_size", PageGap);
        // An overdue online licence check shows in the warning colour.
        VersionLabel.AddThemeColorOverride("font_color", _main.License?.OnlineCheckOverdue == true ? Look.Warning : Muted);
        _content.AddChild(VersionLabel);
        VersionLabel.MinimumSizeChanged += FitPanes;

        // The earlier selection is kept only if it was made on this same map and still indexes an
        // existing row; otherwise FirstInteresting chooses the slot.
        var restored = _selectedFor == Map.Id && _selectedSlot >= 0 && _selectedSlot < _slots!.Rows.Count;
        SelectSlot(restored ? _selectedSlot : FirstInteresting());
        ApplyTransparency();
        // Deferred so the refit runs after the new controls have had their first layout and report
        // real minimum sizes.
        CallDeferred(nameof(FitPanes));
    }

    /// <summary>The transparency setting: the two column panels and the interruption notice go
    /// dim so the map behind them shows through. Existing panels are updated in place, so the
    /// option applies without rebuilding the lobby.</summary>
    public void ApplyTransparency()
    {
        // OfType drops the nulls that exist before the first build, and IsInstanceValid skips
        // frames already freed by a rebuild.
        foreach (var panel in new[] { _left?.Frame, _right?.Frame }.OfType<PanelContainer>())
        {
            if (!GodotObject.IsInstanceValid(panel))
            {
                continue;
            }
            if (!GameScreen.TransparentPanels)
            {
                // Without the setting, the panel falls back to the theme's own stylebox.
                panel.RemoveThemeStyleboxOverride("panel");
                continue;
            }
            var box = Look.PanelBox(false, 14);
            // The fill drops to 70 percent opacity, which WindowsTransparentForTest sees as an
            // alpha below 0.9.
            box.BgColor = box.BgColor with { A = Look.TransparentPanelAlpha };
            panel.AddThemeStyleboxOverride("panel", box);
        }
        if (InterruptionPanel is not null && GodotObject.IsInstanceValid(InterruptionPanel))
        {
            var box = NoticeStyle();
            if (GameScreen.TransparentPanels)
            {
                // Scaled relative to the notice's own alpha, so an opaque fill ends at 0.7 and a
                // translucent one becomes more translucent.
                box.BgColor = box.BgColor with { A = box.BgColor.A * Look.TransparentPanelAlpha };
            }
            // Reapplied in both cases, replacing the style set when the notice was built.
            InterruptionPanel.AddThemeStyleboxOverride("panel", box);
        }
    }

    /// <summary>Whether the left column's panel carries the transparent override.</summary>
    public bool WindowsTransparentForTest => _left.Frame.GetThemeStylebox("panel") is StyleBoxFlat { BgColor.A: < 0.9f };

    /// <summary>
    /// Builds one column inside the parent, taking the given share of the row's width. It starts
    /// shrunk to the top; Fit switches the left frame to fill while the strategy editor is shown.
    /// The header starts hidden, and only BuildResults shows it.
    /// </summary>
    private static Pane Section(Control parent, float ratio)
    {
        var frame = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = ratio,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        parent.AddChild(frame);
        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", PaneGap);
        frame.AddChild(outer);
        var header = new HBoxContainer { Visible = false };
        header.AddThemeConstantOverride("separation", PaneGap);
        outer.AddChild(header);
        // The scroll area's height comes from Fit, which sets its minimum size, rather than from
        // the container.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        outer.AddChild(scroll);
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", PaneGap);
        scroll.AddChild(box);
        var footer = new VBoxContainer();
        footer.AddThemeConstantOverride("separation", 8);
        outer.AddChild(footer);
        return new Pane(frame, header, scroll, box, footer);
    }

    /// <summary>
    /// Gives each column's scroll area a height: as much as its content needs, but no more than
    /// the page leaves the columns once the column's frame, header and footer are taken off.
    /// The left column fills the height while the strategy section is shown.
    /// </summary>
    void FitPanes()
    {
        // Size signals can fire in the middle of a rebuild or after the lobby left the tree, when
        // these controls are freed or not built yet.
        if (!IsInsideTree() || _columns is null || !GodotObject.IsInstanceValid(_columns) || _left is null || _right is null ||
            _strategySection is null || !GodotObject.IsInstanceValid(_strategySection))
        {
            return;
        }
        // The left column fills while the strategy editor is shown, so the editor takes the spare
        // height. The right column never fills.
        Fit(_left, _strategySection.Visible);
        Fit(_right, false);
    }

    /// <summary>The height left in the page's column row once the other rows have their own.</summary>
    float AvailableColumnsHeight()
    {
        // Adds up the minimum heights of the other rows of _content: the title row, the bottom row
        // and the version line.
        var otherContent = _content.GetChildren(false).OfType<Control>().Where(c => c != _columns).Sum(c => c.GetCombinedMinimumSize().Y);
        // One PageGap between each pair of rows, so four rows give three gaps.
        var separations = PageGap * Math.Max(0, _content.GetChildren(false).OfType<Control>().Count() - 1);
        // For example, a window 900 high, less margins of 14 and 18, less other rows of 70, 60 and
        // 16, less 36 of gaps, leaves 686 for the columns.
        return GetViewportRect().Size.Y - PageMarginTop - PageMarginBottom - otherContent - separations;
    }

    void Fit(Pane pane, bool fill)
    {
        pane.Frame.SizeFlagsVertical = fill ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin;
        // Reserves the footer plus one gap, and the header plus another gap when the header is
        // shown.
        var reserved = pane.Footer.GetCombinedMinimumSize().Y + PaneGap + (pane.Header.Visible ? pane.Header.GetCombinedMinimumSize().Y + PaneGap : 0f);
        // The panel stylebox's own margins count against the height too.
        var panel = pane.Frame.GetThemeStylebox("panel").GetMinimumSize().Y;
        // When filling, the scroll minimum is zero and the expanding frame decides the height.
        // Otherwise the content's height is capped by what remains: with 686 available, 20 of
        // panel margins and 200 reserved, a box needing 600 is capped at 466, while one needing
        // 300 keeps 300.
        var content = fill ? 0f : Mathf.Ceil(Mathf.Min(pane.Box.GetCombinedMinimumSize().Y, Mathf.Max(0, AvailableColumnsHeight() - panel - reserved)));
        // Assigns only on a real change, so an unchanged height causes no new layout pass.
        if (!Mathf.IsEqualApprox(pane.Scroll.CustomMinimumSize.Y, content))
        {
            pane.Scroll.CustomMinimumSize = new Vector2(0, content);
        }
    }

    static Label Heading(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", 21);
        label.AddThemeColorOverride("font_color", Accent);
        return label;
    }

    /// <summary>
    /// Borders 2 wide or more use Look.GlowBox. A thinner border gets a flat box with fixed content
    /// margins and rounded corners. RefreshStrategy uses width 2 for the selected card and width 1
    /// for the others.
    /// </summary>
    static StyleBoxFlat Box(string background, string border, int width)
    {
        var color = new Color(border);
        if (width >= 2)
        {
            return Look.GlowBox(color, new Color(background), width);
        }

        var box = new StyleBoxFlat { BgColor = new Color(background), BorderColor = color };
        box.ContentMarginLeft = 18;
        box.ContentMarginRight = 12;
        box.ContentMarginTop = 10;
        box.ContentMarginBottom = 10;
        box.SetBorderWidthAll(width);
        box.SetCornerRadiusAll(4);
        return box;
    }

    void BuildGameSettings(VBoxContainer box)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", PageMarginTop);
        box.AddChild(row);
        row.AddChild(new Label { Text = Localization.T("lobby.map") });
        // Items are added in the order of _main.Maps, so an item's index equals the map's index in
        // _mapIndex.
        var maps = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true };
        foreach (var map in _main.Maps)
        {
            maps.AddItem($"{Localization.MapName(map)} – {Localization.T("lobby.size", map.Width, map.Height, map.Players.Count)}");
        }
        maps.Selected = _mapIndex;
        // Choosing a map rebuilds the whole lobby. Rebuild first saves the old map's rows under
        // _rowsMap.
        maps.ItemSelected += index => { _mapIndex = (int)index; Rebuild(); };
        row.AddChild(maps);
    }

    // The quick settings sit in a four-column grid: volume, language, speed and simple graphics.
    void BuildSettings(VBoxContainer box)
    {
        var grid = new GridContainer { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", PageMarginTop);
        grid.AddThemeConstantOverride("v_separation", 8);
        box.AddChild(grid);
        grid.AddChild(new Label { Text = Localization.T("lobby.volume") });
        // The volume snaps to five percent steps; releasing the slider plays a click, so the new
        // level is heard at once.
        var slider = new HSlider { MinValue = 0, MaxValue = 1, Step = 0.05, Value = AudioBank.LinearVolume, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(110, 0) };
        slider.ValueChanged += value =>
        {
            AudioBank.LinearVolume = (float)value;
            // Stored with the invariant culture, so a decimal comma from the player's locale never
            // ends up in the setting.
            _main.Database.SetSetting("volume", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        };
        slider.DragEnded += _ => _main.Audio.Play("click");
        var volumeRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        volumeRow.AddThemeConstantOverride("separation", 8);
        volumeRow.AddChild(slider);
        volumeRow.AddChild(new Control { CustomMinimumSize = new Vector2(44, 0) });
        grid.AddChild(volumeRow);
        grid.AddChild(new Label { Text = Localization.T("lobby.language") });
        LanguageSelect = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(190, 0) };
        // Every entry that has a flag carries it; the button shows the current language's flag.
        foreach (var code in Localization.Languages)
        {
            // List entries use ListFlagLift, while the button's own icon uses the default
            // ButtonFlagLift.
            var flag = FlagTexture(code, ListFlagLift);
            if (flag is not null)
            {
                LanguageSelect.AddIconItem(flag, Localization.LanguageName(code));
            }
            else
            {
                LanguageSelect.AddItem(Localization.LanguageName(code));
            }
        }
        // The flag images are 56 wide but are shown 28 wide, both on the button and in its popup.
        LanguageSelect.AddThemeConstantOverride("icon_max_width", FlagShownWidth);
        LanguageSelect.GetPopup().AddThemeConstantOverride("icon_max_width", FlagShownWidth);
        // The items follow the order of Localization.Languages, so the current language's index in
        // that list is its item.
        LanguageSelect.Selected = Localization.Languages.ToList().IndexOf(Localization.Language);
        var currentFlag = FlagTexture(Localization.Language);
        if (currentFlag is not null)
        {
            LanguageSelect.Icon = currentFlag;
        }
        // Choosing a language goes through SetLanguage, which stores the choice and rebuilds the
        // lobby.
        LanguageSelect.ItemSelected += index => SetLanguage(Localization.Languages[(int)index]);
        grid.AddChild(LanguageSelect);
        grid.AddChild(new Label { Text = Localization.T("speed.label") });
        SpeedSlider = SpeedControl.Create(_main, false, false);
        grid.AddChild(SpeedSlider);
        SimpleGraphicsCheck = new CheckBox { Text = Localization.T("lobby.simple_graphics") };
        SimpleGraphicsCheck.ButtonPressed = GameScreen.SimpleGraphics;
        SimpleGraphicsCheck.TooltipText = Localization.T("lobby.simple_graphics.tooltip");
        // Stores the setting as 1 or 0, redraws the backdrop and reapplies the panel styles, all
        // without a rebuild.
        SimpleGraphicsCheck.Toggled += on =>
        {
            GameScreen.SimpleGraphics = on;
            _main.Database.SetSetting("simple_graphics", on ? "1" : "0");
            _main.Audio.Play("click");
            ApplyGraphics();
            ApplyTransparency();
        };
        grid.AddChild(SimpleGraphicsCheck);
        // An empty cell fills the eighth and last place of the four-column grid.
        grid.AddChild(new Control());
    }

    /// <summary>
    /// Replaced by every BuildPlayers. The player manager's callback sets it to null before
    /// rebuilding, so SaveRows does not write those old rows over what the manager stored.
    /// </summary>
    PlayerSlots? _slots;

    void BuildPlayers(VBoxContainer box)
    {
        var header = new HBoxContainer();
        header.AddChild(Heading(Localization.T("lobby.players")));
        header.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        ManagePlayersButton = new Button { Text = Localization.T("lobby.manage_players"), TooltipText = Localization.T("lobby.manage_players.tooltip") };
        ManagePlayersButton.Pressed += () => OpenPlayerManager();
        header.AddChild(ManagePlayersButton);
        box.AddChild(header);
        _slots = new PlayerSlots(_main);
        // Each row loads the stored setup for the current map and its slot.
        box.AddChild(_slots.BuildCards(Map, slot => _main.Database.LoadPlayerConfig(Map.Id, slot)));
        // A click on a row selects it; its machine and colour controls select it too.
        foreach (var (row, index) in _slots.Rows.Select((r, i) => (r, i)))
        {
            // The row's position is what SelectSlot stores, and what RefreshStrategy uses to index
            // the rows.
            row.Card.GuiInput += input =>
            {
                if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
                {
                    SelectSlot(index);
                }
            };
            row.Color.Pressed += () => SelectSlot(index);
            row.Player.Pressed += () => SelectSlot(index);
            row.Player.ItemSelected += _ => SelectSlot(index);
        }
    }

    /// <summary>The section where the selected computer player's strategy is edited.</summary>
    void BuildStrategy(VBoxContainer box)
    {
        // Hidden until RefreshStrategy finds a row with a computer player's config.
        _strategySection = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill, Visible = false };
        _strategySection.AddThemeConstantOverride("separation", 8);
        box.AddChild(_strategySection);
        _strategyTitle = Heading("");
        _strategyTitle.AddThemeColorOverride("font_color", new Color(Highlight));
        _strategySection.AddChild(_strategyTitle);
        var panel = new PanelContainer { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 90) };
        panel.AddThemeStyleboxOverride("panel", Box("#070a0e", Highlight, 2));
        _strategySection.AddChild(panel);
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 8);
        panel.AddChild(stack);
        _strategyHint = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _strategyHint.AddThemeColorOverride("font_color", Muted);
        stack.AddChild(_strategyHint);
        _strategyText = new TextEdit
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            WrapMode = TextEdit.LineWrappingMode.Boundary,
            PlaceholderText = Localization.T("lobby.strategy_placeholder"),
        };
        // Typed text is recorded per map and slot. Text written by RefreshStrategy is skipped
        // because _refreshingStrategy is set at that time.
        _strategyText.TextChanged += () =>
        {
            if (!_refreshingStrategy)
            {
                _strategyEdits[(Map.Id, _selectedSlot)] = _strategyText.Text;
            }
        };
        stack.AddChild(_strategyText);
    }

    void BuildActions(VBoxContainer box, GameMap? savedMap)
    {
        // Hidden until ShowMessage is given text.
        _message = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
        _message.AddThemeColorOverride("font_color", new Color("#ff8a70"));
        box.AddChild(_message);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", PageGap);
        StartButton = new Button { Text = Localization.T("lobby.new_game"), CustomMinimumSize = new Vector2(260, 52) };
        StartButton.AddThemeFontSizeOverride("font_size", 22);
        StartButton.Pressed += OnStart;
        row.AddChild(StartButton);
        ContinueButton = null;
        // Continue appears only when a saved game exists and its map is still available.
        if (_saved is not null && savedMap is not null)
        {
            ContinueButton = new Button
            {
                Text = Localization.T("lobby.continue"),
                CustomMinimumSize = new Vector2(240, 52),
                TooltipText = Localization.T("lobby.saved_detail", Localization.MapName(savedMap), _saved.Round, _saved.SavedAtUtc.ToLocalTime().ToString("g", Localization.Culture)),
            };
            ContinueButton.AddThemeFontSizeOverride("font_size", 22);
            ContinueButton.Pressed += OnContinue;
            row.AddChild(ContinueButton);
            var saved = new Label { Text = Localization.T("lobby.saved_info", Localization.MapName(savedMap), _saved.Round), VerticalAlignment = VerticalAlignment.Center };
            saved.AddThemeColorOverride("font_color", Muted);
            row.AddChild(saved);
        }
        box.AddChild(row);
    }

    public string InterruptionText { get; private set; } = "";

    /// <summary>The notes mean something only for the map that was saved.</summary>
    string? NotebookOf(PlayerSlots.Row row) =>
        _saved?.MapId != Map.Id ? null : _snapshot?.NotebookOf(row.Slot);

    /// <summary>
    /// The slot the strategy section opens on: the first with saved notes, otherwise the first
    /// computer player, otherwise the first slot.
    /// </summary>
    int FirstInteresting()
    {
        var rows = _slots!.Rows;
        // Falls back step by step: first a row with saved notes, then a row whose ConfigOf is not
        // null, and finally slot 0.
        return rows.FirstOrDefault(r => NotebookOf(r) is not null)?.Slot
             ?? rows.FirstOrDefault(r => _slots.ConfigOf(r) is not null)?.Slot
             ?? 0;
    }

    public void SelectSlot(int slot)
    {
        // Storing the map with the slot lets Rebuild restore the selection only on that same map.
        _selectedSlot = slot;
        _selectedFor = Map.Id;
        RefreshStrategy();
    }

    void RefreshStrategy()
    {
        // The screen may already have been freed; then there is nothing to refresh.
        if (_slots is null || _strategySection is null || !GodotObject.IsInstanceValid(_strategySection))
        {
            return;
        }
        var rows = _slots.Rows;
        // Clamped, so -1 selects the first row and a slot past the end selects the last row.
        var row = rows[Math.Clamp(_selectedSlot, 0, rows.Count - 1)];
        foreach (var other in rows)
        {
            if (other == row)
            {
                // The selected card gets a 2 wide highlighted frame with a 10 wide left border and
                // a highlighted nation label; every other card gets a thin frame and its default
                // label colour.
                var frame = Box("#1e2a16", Highlight, 2);
                frame.BorderWidthLeft = 10;
                other.Card.AddThemeStyleboxOverride("panel", frame);
                other.NationLabel.AddThemeColorOverride("font_color", new Color(Highlight));
            }
            else
            {
                other.Card.AddThemeStyleboxOverride("panel", Box("#0f161d", "#223040", 1));
                other.NationLabel.RemoveThemeColorOverride("font_color");
            }
        }
        // Shown when any row has a computer config, not just the selected row, so selecting a
        // human keeps the section visible but read-only.
        _strategySection.Visible = rows.Any(r => _slots.ConfigOf(r) is not null);
        _strategyTitle.Text = Localization.T("lobby.strategy_title", $"{_slots.NameOf(row)} ({Localization.T($"nation.{row.Nation}")})");
        var notes = NotebookOf(row);
        var config = _slots.ConfigOf(row);
        var stored = config?.Strategy ?? "";
        // Saved notes come first. Notes without a config mean that player no longer has a config.
        // Neither notes nor a config means there is nothing to show. Otherwise the stored strategy
        // is used, or empty text with a hint.
        _refreshingStrategy = true;
        (_strategyText.Text, _strategyHint.Text) = (notes, config) switch
        {
            (not null, not null) => (notes, ""),
            (not null, null) => (notes, Localization.T("lobby.strategy_dropped")),
            (null, null) => ("", Localization.T("lobby.strategy_none")),
            _ when stored.Length > 0 => (stored, Localization.T("lobby.strategy_start")),
            _ => ("", Localization.T("lobby.strategy_empty")),
        };
        // Only rows with a config can be edited.
        _strategyText.Editable = config is not null;
        // An edit typed earlier for this map and slot replaces whatever was chosen above, saved
        // notes included.
        if (config is not null && _strategyEdits.TryGetValue((Map.Id, row.Slot), out var edited))
        {
            _strategyText.Text = edited;
        }
        _refreshingStrategy = false;
        // The hint shows only when it has something to say; the columns are refitted after.
        _strategyHint.Visible = _strategyHint.Text.Length > 0;
        FitPanes();
    }

    // Test-facing strategy entry and read-back.
    public bool StrategyEditable => _strategyText.Editable;
    public void EditStrategy(string text)
    {
        // Emits TextChanged explicitly, so the edit is recorded in _strategyEdits just as typed
        // text is.
        _strategyText.Text = text;
        _strategyText.EmitSignal(TextEdit.SignalName.TextChanged);
    }

    /// <summary>
    /// Returns only the current map's edits, keyed by slot.
    /// </summary>
    public IReadOnlyDictionary<int, string> StrategyOverrides() =>
        _strategyEdits.Where(e => e.Key.Map == Map.Id).ToDictionary(e => e.Key.Slot, e => e.Value);

    /// <summary>The style of the red notice about an interrupted game.</summary>
    public static StyleBoxFlat NoticeStyle()
    {
        var box = new StyleBoxFlat
        {
            BgColor = new Color("#3a1d1a"),
            BorderColor = new Color("#ff8a70"),
            ContentMarginLeft = 14,
            ContentMarginRight = 14,
            ContentMarginTop = 8,
            ContentMarginBottom = 8,
        };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(6);
        return box;
    }

    /// <summary>
    /// Stacks a header, the interruption text and the saved status. InterruptionText keeps the text
    /// and the status joined by a newline.
    /// </summary>
    PanelContainer InterruptionNotice(SavedGame saved, string interruption, GameMap map)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", NoticeStyle());
        var box = new VBoxContainer();
        panel.AddChild(box);
        var header = new Label { Text = Localization.T("lobby.interrupted") };
        header.AddThemeFontSizeOverride("font_size", 20);
        header.AddThemeColorOverride("font_color", new Color("#ff8a70"));
        box.AddChild(header);
        box.AddChild(new Label { Text = interruption, AutowrapMode = TextServer.AutowrapMode.WordSmart });
        var status = SavedStatus(saved, map);
        var line = new Label { Text = status, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        line.AddThemeColorOverride("font_color", new Color("#cfd8de"));
        box.AddChild(line);
        InterruptionText = interruption + "\n" + status;
        return panel;
    }

    public static string SavedStatus(SavedGame saved, GameMap map)
    {
        var snapshot = GameSnapshot.FromJson(saved.Snapshot);
        // Finds the nation whose turn it is: Order at TurnIndex, or nation 0 when the index lies
        // past the end of the order.
        var nation = snapshot.Order.Count > snapshot.TurnIndex ? snapshot.Order[snapshot.TurnIndex] : 0;
        // Uses the saved player's name for that nation, otherwise the map's default name for it.
        var player = nation < saved.Players.Count ? saved.Players[nation].Name : map.Players[nation].DefaultName;
        return Localization.T("lobby.saved_status", Localization.MapName(map), snapshot.Round, Localization.T($"hud.phase.{snapshot.Phase}"), player);
    }

    /// <summary>Opens the player manager, at most one at a time; its callback rebuilds the lobby.</summary>
    public PlayerManagerDialog OpenPlayerManager()
    {
        // An open manager is returned as it is, so repeated clicks never open a second one.
        if (GodotObject.IsInstanceValid(PlayerManager))
        {
            return PlayerManager!;
        }
        _main.Audio.Play("click");
        // Rows are saved first, so the manager starts from the lobby's current setup.
        SaveRows();
        PlayerManager = new PlayerManagerDialog();
        // When the manager finishes, clearing _slots makes Rebuild skip SaveRows and load the rows
        // again from the database.
        PlayerManager.Setup(_main, () =>
        {
            _slots = null;
            Rebuild();
        });
        AddChild(PlayerManager);
        return PlayerManager;
    }

    public Button? ClearResultsButton { get; private set; }
    public ConfirmationDialog? ClearResultsDialog { get; private set; }
    public bool ResultsVisible => _right is not null && _right.Frame.Visible;

    /// <summary>
    /// The right column: only shown once there are saved results; while there are none its
    /// place is kept by an empty spacer, so the left column stays where it is.
    /// </summary>
    void BuildResults(Pane pane)
    {
        // Loaded with a limit of 10, the same call ResultLines makes.
        var results = _main.Database.LoadResults(10);
        if (results.Count == 0)
        {
            // An invisible spacer with the same stretch ratio keeps the column's share.
            pane.Frame.Visible = false;
            _columns.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = pane.Frame.SizeFlagsStretchRatio, MouseFilter = MouseFilterEnum.Ignore });
            ClearResultsButton = null;
            return;
        }
        // The header is shown only here, which makes Fit reserve its height.
        pane.Header.Visible = true;
        var heading = Heading(Localization.T("lobby.results"));
        heading.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        pane.Header.AddChild(heading);
        ClearResultsButton = new Button
        {
            Text = Localization.T("llm.delete"),
            TooltipText = Localization.T("lobby.results_clear_tooltip"),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        ClearResultsButton.Pressed += ConfirmClearResults;
        pane.Header.AddChild(ClearResultsButton);
        var box = pane.Box;
        foreach (var result in results)
        {
            var map = _main.Maps.FirstOrDefault(m => m.Id == result.MapId);
            // A result whose map no longer exists shows its raw map id instead of a name.
            var line = Localization.T("lobby.result_line", result.PlayedAtUtc.ToLocalTime().ToString("g", Localization.Culture), map is null ? result.MapId : Localization.MapName(map), Localization.T($"nation.team.{result.Winner}"), result.Rounds);
            box.AddChild(new Label { Text = line, AutowrapMode = TextServer.AutowrapMode.WordSmart });
            var playersLabel = new Label { Text = result.Players, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            playersLabel.AddThemeColorOverride("font_color", new Color("#8fa3b2"));
            playersLabel.AddThemeFontSizeOverride("font_size", 14);
            box.AddChild(playersLabel);
        }
    }

    /// <summary>Asks before deleting all saved results.</summary>
    void ConfirmClearResults()
    {
        _main.Audio.Play("click");
        // An earlier confirmation window is replaced rather than stacked on top.
        if (GodotObject.IsInstanceValid(ClearResultsDialog))
        {
            ClearResultsDialog!.QueueFree();
        }
        var dialog = ClearResultsDialog = new ConfirmationDialog
        {
            Title = Localization.T("llm.delete"),
            DialogText = Localization.T("lobby.results_clear_confirm"),
            OkButtonText = Localization.T("llm.delete"),
            CancelButtonText = Localization.T("llm.cancel"),
            Theme = _main.UiTheme,
        };
        dialog.Confirmed += () =>
        {
            // After the delete, Rebuild finds no results and hides the right column behind its
            // spacer.
            dialog.Hide();
            _main.Database.DeleteResults();
            Rebuild();
        };
        AddChild(dialog);
        dialog.PopupCentered();
    }

    /// <summary>Re-skins the map backdrop when the simple-graphics setting is toggled.</summary>
    void ApplyGraphics() => _stage.ApplyGraphics();

    /// <summary>The map ids of the saved results, for tests.</summary>
    public IReadOnlyList<string> ResultLines() => _main.Database.LoadResults(10).Select(r => r.MapId).ToList();

    /// <summary>Shows an error above the start buttons, or hides it when the text is empty.</summary>
    void ShowMessage(string text)
    {
        // A null text counts as empty and hides the label.
        _message.Text = text ?? "";
        _message.Visible = _message.Text.Length > 0;
        // Showing or hiding the message changes the footer's height, so the columns are refitted.
        FitPanes();
    }

    void OnStart()
    {
        _main.Audio.Play("click");
        // Rows are saved before collecting, so the setup is stored even when Collect reports an
        // error.
        SaveRows();
        // Collect gives either a selection or an error text.
        var (selection, error) = _slots!.Collect();
        if (selection is null)
        {
            ShowMessage(error!);
            return;
        }
        _main.Database.SetSetting("last_map", Map.Id);
        // Strategies typed here for this map replace the stored ones for this game.
        var typed = StrategyOverrides();
        // Each LLM player's config takes the strategy typed for its slot when there is one. For
        // example, a strategy typed for slot 2 replaces slot 2's stored strategy, and slots
        // without edits keep theirs.
        var llmWithEdits = selection.Llm.ToDictionary(p => p.Key, p => typed.TryGetValue(p.Key, out var edited) ? p.Value with { Strategy = edited } : p.Value);
        _main.StartGame(Map, selection.Players, llmWithEdits, selection.Stored);
    }

    void OnContinue()
    {
        if (_saved is null)
        {
            return;
        }
        _main.Audio.Play("click");
        // Continuing always plays the saved map. If another map is selected, the lobby switches to
        // the saved map and rebuilds, which saves the current rows first.
        if (_saved.MapId != Map.Id)
        {
            _mapIndex = _main.Maps.FindIndex(m => m.Id == _saved.MapId);
            // Returns without doing anything when the saved map is not in the list.
            if (_mapIndex < 0)
            {
                return;
            }
            Rebuild();
        }
        SaveRows();
        var (selection, error) = _slots!.Collect();
        if (selection is null)
        {
            ShowMessage(error!);
            return;
        }
        _main.Database.SetSetting("last_map", Map.Id);
        // Passes on only the typed strategies for slots that are LLM players in the selection.
        _main.ContinueGame(_saved, Map, selection, StrategyOverrides().Where(e => selection.Llm.ContainsKey(e.Key)).ToDictionary(e => e.Key, e => e.Value));
    }
}
