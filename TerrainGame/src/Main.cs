/*
 * Boots the application in _Ready. It picks the database file from the --db argument or the user
 * folder, loads units, maps and stored settings, and copies them into static GameScreen and
 * AudioBank options. The --autotest argument decides which smoke-test behaviours are switched on.
 * Exactly one screen node is current at a time, held in _screen; Switch replaces it, and Lobby,
 * LicensePanel and Game are typed views of that node, so at most one of them is non-null. Startup
 * runs the license screen, then the lobby, then either the one-time content notice or the
 * automated run. Window geometry round-trips through the window_rect and window_mode settings,
 * written on close and read back once at start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;
using Terrain.Licensing;

namespace Terrain.Game;

/// <summary>Root node. Owns the database, shows the lobby and switches between setup and game. The
/// license check runs before the lobby appears.</summary>
public partial class Main : Node
{
    public GameDatabase Database { get; private set; } = null!;

    /// <summary>Protected API keys; file-backed beside a custom database.</summary>
    public SecretStore Secrets { get; private set; } = null!;
    public List<UnitType> UnitTypes { get; private set; } = new();
    public List<GameMap> Maps { get; private set; } = new();
    public AudioBank Audio { get; private set; } = null!;
    public Portraits Portraits { get; private set; } = null!;
    public Theme UiTheme { get; private set; } = null!;
    /// <summary>
    /// The single current screen. Switch is its only writer, so it always matches the last screen
    /// shown.
    /// </summary>
    private Node? _screen;
    private bool _keepsWindow;
    public LobbyScreen? Lobby => _screen as LobbyScreen;
    public LicenseScreen? LicensePanel => _screen as LicenseScreen;
    public LicenseService? Licensing { get; internal set; }
    public LicenseResult? License { get; private set; }
    public GameScreen? Game => _screen as GameScreen;
    public string DatabasePath { get; private set; } = "";

    /// <summary>Release, or Debug for builds from the editor and development export templates.</summary>
    public static string BuildKind =>
        typeof(Main).Assembly.GetCustomAttributes(typeof(DebuggableAttribute), false) is [DebuggableAttribute d] && d.IsJITOptimizerDisabled
            ? "Debug" : "Release";

    public override void _Ready()
    {
        UpdateService.RunStartupHooks();
        GetWindow().Title = "Terrain - Frontline Ukraine";
        GD.Print($"Terrain {GameInfo.BuildVersion} ({BuildKind} build)");

        var args = OS.GetCmdlineUserArgs();
        var defaultPath = ProjectSettings.GlobalizePath("user://terrain.db");
        // An argument such as --db=/tmp/x.db overrides the user folder. DatabasePath and the
        // SecretStore both follow the chosen path.
        var dbPath = ArgumentValue(args, "--db") ?? defaultPath;
        DatabasePath = dbPath;
        Database = new GameDatabase(dbPath);
        Secrets = SecretStore.ForDatabase(dbPath);
        if (Database.MigrateLegacyLlmSettings(LlmProviders.Get("lmstudio").DefaultUrl) is { } profileId
            && dbPath == defaultPath) // a custom database file has no legacy key to adopt
            Secrets.Adopt(profileId, ProjectSettings.GlobalizePath("user://llm_key.dat"));
        UnitTypes = Database.LoadUnitTypes();
        Maps = Database.LoadMaps();
        // The language is set before EnsureHumans, so the default player name is created in the
        // stored language, or English when none is stored.
        Localization.Language = Database.GetSetting("language") ?? "en";
        Database.EnsureHumans(Localization.T("players.default_name", 1));

        // A missing or unparsable setting falls back to 1. A stored value is clamped between the
        // first and last entries of SpeedControl.Speeds, so an out-of-range number saved earlier
        // still yields an offered speed.
        GameScreen.AnimationSpeed = float.TryParse(Database.GetSetting("animation_speed"),
            CultureInfo.InvariantCulture, out var speed)
            ? Math.Clamp(speed, SpeedControl.Speeds[0], SpeedControl.Speeds[^1]) : 1f;
        GameScreen.SimpleGraphics = Database.GetSetting("simple_graphics") == "1";
        UiTheme = BuildTheme();
        Audio = new AudioBank();
        AddChild(Audio);
        Portraits = new Portraits();
        AddChild(Portraits);
        // The volume is assigned only when the setting parses. Otherwise AudioBank.LinearVolume
        // keeps whatever value it already has.
        if (float.TryParse(Database.GetSetting("volume"),
            CultureInfo.InvariantCulture, out var volume)) AudioBank.LinearVolume = volume;
        var autotest = ArgumentValue(args, "--autotest");
        // The objective pauses defeat the automated smoke runs;
        // every interactive game (player, llm, aigame) shows them.
        GameScreen.ShowObjectivesIntro = autotest is null;
        // Plan-driven rounds for the plan smoke tests, turn-based for the rest.
        GameScreen.PlannedRounds = autotest is null or "planned" or "aigames" or "strikes" or "plannedsoak"
            or "navalmines" or "bridgeselect" or "planfailures" or "cargoship" or "hudlayout" or "replay";
        _keepsWindow = autotest is null or "window"; // smoke tests neither save nor move the window
        if (_keepsWindow) RestoreWindow(); // same size and state as on the last close

        // Path.GetFullPath resolves a relative --db against the working directory. The license
        // data therefore lives in the same folder as whichever database is in use.
        var folder = Path.GetDirectoryName(Path.GetFullPath(dbPath))!;
        Licensing = new LicenseService(new LicenseOptions
        {
            DataFolder = folder, AppVersion = GameInfo.Version,
            Log = n => GD.Print("License: " + n),
        }, LicenseService.CreateHttpClient(GameInfo.Version));

        // Only interactive starts look for updates; automated runs stay untouched.
        if (autotest is null) _ = UpdateService.CheckForUpdatesAsync(this);

        void StartAutotest()
        {
            var runner = new AutoTest();
            AddChild(runner);
            runner.Run(this, autotest, ArgumentValue(args, "--shots") ?? ProjectSettings.GlobalizePath("user://shots"), args);
        }

        // This is the callback that ends the license step. License is assigned before ShowLobby,
        // so LicenseHint already reflects the result while the lobby is built.
        void ShowLobbyWithNotice(LicenseResult? license)
        {
            License = license;
            ShowLobby();
            // First start and its smoke test get the notice automatically.
            if (autotest is null or "firststart") ShowContentNotice();

            // Automated runs start once the lobby stands; the license run ends at the lobby.
            if (autotest is not null and not "license") StartAutotest();
        }
        if (!LicenseCheckRequired(args, autotest)) { ShowLobbyWithNotice(null); return; }

        // The license screen replaces any current screen and hands its result to
        // ShowLobbyWithNotice, which swaps in the lobby.
        ShowLicenseScreen(ShowLobbyWithNotice).CheckAsync();
    }

    /// <summary>Whether the license screen runs before the lobby; currently always.</summary>
    private static bool LicenseCheckRequired(string[] args, string? autotest) => true;

    /// <summary>
    /// The optional back action is handed through to the panel. Startup passes none.
    /// </summary>
    private LicenseScreen ShowLicenseScreen(Action<LicenseResult> licensed, Action? back = null)
    {
        var panel = new LicenseScreen();
        panel.Setup(this, licensed, back);
        Switch(panel);
        return panel;
    }

    /// <summary>Status hint on the lobby while the offline free license is in use.</summary>
    public string? LicenseHint() => License is { Mode: LicenseMode.Offline } free
        ? Localization.T(free.OnlineCheckOverdue ? "license.online_needed" : "license.offline_hint") : null;

    /// <summary>The "important information" dialog: logo, title, banner picture, headline and three
    /// short paragraphs in a scroll area, sized to the window. Shown once automatically.
    /// Public so the smoke harness can close it again.</summary>
    public AcceptDialog? ContentNotice { get; private set; }

    private void ShowContentNotice()
    {
        // Once the notice has been dismissed, the method returns here and ContentNotice stays
        // null.
        if (Database.GetSetting("content_notice_seen") == "1") return;
        var viewport = GetViewport().GetVisibleRect().Size;
        // The dialog takes 92% of the window, capped at 900 by 780. A 1280x720 window gives 900 by
        // 662.
        var w = (int)Math.Min(900f, viewport.X * 0.92f);
        var h = (int)Math.Min(780f, viewport.Y * 0.92f);
        var panel = new AcceptDialog { Title = Localization.T("notice.title"), OkButtonText = Localization.T("notice.ok"), Exclusive = true, Theme = UiTheme };
        ContentNotice = panel;

        var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 12);
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        header.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/logo.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(44, 44),
        });
        var title = new Label { Text = "Terrain - Frontline Ukraine", VerticalAlignment = VerticalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 30);
        title.AddThemeColorOverride("font_color", Look.Amber);
        header.AddChild(title);
        col.AddChild(header);
        // The height keeps the banner's 1600:520 aspect at the inner width, bounded between 120
        // and 30% of the window height. With w = 900 and a 720-high window, 860 * 0.325 = 279.5 is
        // clamped to 216.
        var bannerHeight = Math.Clamp((w - 40) * 520f / 1600f, 120f, viewport.Y * 0.30f);
        col.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/hinweis_banner_1600x520.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            CustomMinimumSize = new Vector2(0, bannerHeight),
            ClipContents = true,
        });

        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 120),
        };
        var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        text.AddThemeConstantOverride("separation", 10);
        scroll.AddChild(text);
        void Paragraph(string key, int size, bool strong = false)
        {
            var label = new Label
            {
                Text = Localization.T(key),
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            label.AddThemeFontSizeOverride("font_size", size);
            if (strong) label.AddThemeColorOverride("font_color", Look.Amber);
            text.AddChild(label);
        }
        Paragraph("notice.heading", 22, strong: true);
        Paragraph("notice.p1", 16);
        Paragraph("notice.p2", 16);
        Paragraph("notice.p3", 16);
        col.AddChild(scroll);
        ContentNoticeScroll = scroll;
        panel.AddChild(col);
        // The column fills the dialog with a 12-pixel margin, and the bottom offset is then
        // replaced.
        col.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, Control.LayoutPresetMode.KeepSize, 12);
        col.OffsetBottom = -64; // room for the OK button below the scroll area

        // Dismiss persists the seen flag before freeing the dialog, so the notice never returns
        // once it has been closed in any way.
        void Dismiss()
        {
            Database.SetSetting("content_notice_seen", "1");
            ContentNotice?.QueueFree();
            ContentNotice = null;
        }
        panel.Confirmed += Dismiss;
        panel.Canceled += Dismiss; // Esc and the close cross take the same (one-time) path
        AddChild(panel);
        // The popup is deferred until after the current call finishes, once the dialog is inside
        // the tree.
        panel.CallDeferred(Window.MethodName.PopupCentered, new Vector2I(w, h));
    }

    /// <summary>The notice's scroll area, for the smoke harness to page through the whole text.</summary>
    public ScrollContainer? ContentNoticeScroll { get; private set; }

    /// <summary>
    /// SaveWindow does nothing for smoke runs other than "window". It stores the mode by its enum
    /// name, which RestoreWindow parses back.
    /// </summary>
    public void SaveWindow()
    {
        if (!_keepsWindow) return;
        var mode = DisplayServer.WindowGetMode();
        Database.SetSetting("window_mode", mode.ToString());

        // Size and position only while windowed: maximised/fullscreen size stays the real one.
        if (mode == DisplayServer.WindowMode.Windowed)
        {
            var position = DisplayServer.WindowGetPosition();
            var size = DisplayServer.WindowGetSize();
            // A window at 100,50 of size 1280x800 is stored as "100,50,1280,800".
            Database.SetSetting("window_rect", $"{position.X},{position.Y},{size.X},{size.Y}");
        }
    }

    /// <summary>Under Wayland the window keeps the compositor's own placement.</summary>
    private static bool CanPlaceWindow => DisplayServer.GetName() != "Wayland";

    public void RestoreWindowForTest() => RestoreWindow();

    /// <summary>
    /// A missing, malformed or smaller-than-640x400 rect is ignored, leaving the engine's default
    /// size. The mode is still restored afterwards either way.
    /// </summary>
    private void RestoreWindow()
    {
        var saved = Database.GetSetting("window_rect");
        var rectParts = saved?.Split(',');
        if (rectParts is [var xText, var yText, var widthText, var heightText]
            && int.TryParse(xText, out var x) && int.TryParse(yText, out var y)
            && int.TryParse(widthText, out var width) && int.TryParse(heightText, out var height)
            && width >= 640 && height >= 400)
        {
            var rect = new Rect2I(x, y, width, height);
            // Onto a connected monitor only; an old position elsewhere gets centred.
            var onScreen = Enumerable.Range(0, DisplayServer.GetScreenCount())
                .Any(screen => DisplayServer.ScreenGetUsableRect(screen).Intersects(
                    new Rect2I(rect.Position + new Vector2I(40, 10), new Vector2I(120, 40))));
            DisplayServer.WindowSetSize(rect.Size);
            if (CanPlaceWindow)
            {
                if (onScreen) DisplayServer.WindowSetPosition(rect.Position);
                else
                {
                    // Centred on the usable area of the current screen.
                    var usable = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen());
                    // On a 1920x1040 usable area, a 1280x800 window lands at 320,120, using
                    // integer halves.
                    DisplayServer.WindowSetPosition(usable.Position + ((usable.Size - rect.Size) / 2));
                }
            }
        }
        // Only maximised and fullscreen modes are re-applied. A windowed or unparsable value keeps
        // the default mode.
        if (Enum.TryParse(Database.GetSetting("window_mode"), out DisplayServer.WindowMode mode)
            && mode is DisplayServer.WindowMode.Maximized
            or DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen)
            DisplayServer.WindowSetMode(mode);
    }

    /// <summary>
    /// The first argument that starts with the name plus "=" wins, compared ordinally. "--db=a.db"
    /// yields "a.db", "--db=" yields an empty string, and a bare "--db" yields null.
    /// </summary>
    public static string? ArgumentValue(string[] args, string name)
    {
        var prefix = name + "=";
        var arg = args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal));
        return arg?[prefix.Length..];
    }

    /// <summary>
    /// Disposing the database here releases it when the root leaves the tree. Settings must be
    /// written earlier, as _Notification does on close.
    /// </summary>
    public override void _ExitTree() => Database.Dispose();

    private void Switch(Node screen)
    {
        if (_screen is not null)
        {
            // The old screen is removed right away rather than only queued for freeing. This keeps
            // it from sitting in the tree beside the new one until the frame ends.
            RemoveChild(_screen);
            _screen.QueueFree();
        }
        _screen = screen;
        AddChild(screen);
    }

    public void ShowLobby()
    {
        var lobby = new LobbyScreen();
        lobby.Setup(this);
        Switch(lobby);
    }

    public void StartGame(GameMap map, IReadOnlyList<PlayerConfig> players,
        IReadOnlyDictionary<int, LlmPlayer>? llm = null, IReadOnlyList<StoredPlayerConfig>? slots = null)
    {
        var game = new GameScreen();
        // A new game has no saved game id, so null is passed, and a missing LLM map becomes an
        // empty one.
        game.Setup(this, map, players, llm ?? new Dictionary<int, LlmPlayer>(), slots, null);
        Switch(game);
    }

    public void ContinueGame(SavedGame saved, GameMap map, SlotSelection selection, IReadOnlyDictionary<int, string>? notebooks = null)
    {
        var game = new GameScreen();
        var snapshot = GameSnapshot.FromJson(saved.Snapshot);
        if (notebooks is { Count: > 0 })
        {
            // Given notebooks override the snapshot's entry per player number. For example, a
            // snapshot with {1:"a", 2:"b"} plus {2:"c"} gives {1:"a", 2:"c"}. The saved record is
            // left unchanged, because `with` builds a new snapshot.
            var merged = new Dictionary<int, string>(snapshot.Notebooks ?? new());
            foreach (var (playerNumber, text) in notebooks) merged[playerNumber] = text;
            snapshot = snapshot with { Notebooks = merged };
        }
        game.Setup(this, map, selection.Players, selection.Llm, selection.Stored, saved.GameId, snapshot);
        Switch(game);
    }

    public override void _Notification(int what)
    {
        // Only the window-manager close request triggers saving; every other notification is
        // ignored.
        if (what != NotificationWMCloseRequest) return;
        SaveWindow();
        Game?.SaveIfUnfinished(); // a running game survives an app close
        // The lobby must still be a live node inside the tree before its settings are saved.
        if (Lobby is { } l && GodotObject.IsInstanceValid(l) && l.IsInsideTree())
            l.SaveSettings();
    }

    /// <summary>The UI theme; it is built in Look, whose tokens the screens use as well.</summary>
    private static Theme BuildTheme() => Look.BuildTheme();
}
