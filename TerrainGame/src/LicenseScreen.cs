/*
 * Builds and runs the licence screen. Setup stores the host and callbacks, then Build creates
 * every control from scratch. Checking, activating and opening the release page all go through the
 * host's licensing service. Each action calls SetBusy with a progress message to lock the inputs,
 * and later clears it. Finish stores the result that SetBusy and ProblemText read to choose the
 * message, its colour and whether the release button shows. A result that can start goes to the
 * licensed callback, and a change of language rebuilds the screen but keeps the typed key.
 */
using System;
using System.Linq;
using Godot;
using Terrain.Core;
using Terrain.Licensing;

namespace Terrain.Game;

/// <summary>The first screen of the game: enter a key and start, or a clear explanation of the
/// problem.</summary>
public partial class LicenseScreen : Control
{
    public const string WebsiteUrl = "https://game-studio.example/";
    public const string SupportUrl = "https://game-studio.example/support/";

    /// <summary>How links open in the game.</summary>
    public static Action<string> OpenUrl { get; set; } = url => OS.ShellOpen(url);

    /// <summary>
    /// Setup assigns this, and Build and every action use it, so Setup must run before the screen
    /// does anything else.
    /// </summary>
    private Main _main = null!;
    private Action<LicenseResult> _licensed = null!;
    private Action? _back;
    /// <summary>
    /// This stays null until a check or an activation finishes, and while it is null the message
    /// asks for a key.
    /// </summary>
    private LicenseResult? _result;

    public OptionButton LanguageSelect { get; private set; } = null!;
    public Label Message { get; private set; } = null!;
    public LineEdit KeyField { get; private set; } = null!;
    public Button ActivateButton { get; private set; } = null!;
    public Button RetryButton { get; private set; } = null!;
    public Button ReleaseButton { get; private set; } = null!;

    /// <summary>
    /// While a request is running, ActivateAsync and ReleaseAsync return at once, so repeated
    /// clicks or Enter presses never start a second request.
    /// </summary>
    private bool _busy;
    public bool Busy => _busy;

    /// <summary>
    /// Passing back turns the close button from quitting into calling back, and it also keeps Retry
    /// hidden.
    /// </summary>
    public void Setup(Main main, Action<LicenseResult> licensed, Action? back = null)
    {
        _main = main;
        _licensed = licensed;
        _back = back;
        Theme = main.UiTheme;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Build();
    }

    /// <summary>Check the stored key without involving the person.</summary>
    public async System.Threading.Tasks.Task CheckAsync()
    {
        SetBusy(true, "license.checking");
        var result = await _main.Licensing.CheckAsync();
        Finish(result);
    }

    /// <summary>The button and Enter both land here; a busy screen ignores them.</summary>
    public async System.Threading.Tasks.Task ActivateAsync()
    {
        if (_busy) return;
        _main.Audio.Play("click");
        SetBusy(true, "license.activating");
        // The text goes to the licensing service exactly as typed, and nothing here trims or
        // checks it.
        var result = await _main.Licensing.ActivateAsync(KeyField.Text);
        Finish(result);
    }

    public async System.Threading.Tasks.Task ReleaseAsync()
    {
        if (_busy) return;
        _main.Audio.Play("click");
        SetBusy(true, "license.release_opening");
        var language = Localization.Language;
        // Without a link we still open the customer page.
        var url = await _main.Licensing.ReleaseLinkAsync(KeyField.Text, language) ?? _main.Licensing.CustomerPage(language);
        // The node may have been freed or taken out of the tree during the await, so it stops
        // before touching any control.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        // The log notes only whether the address carries a release parameter and never prints the
        // address itself.
        GD.Print("License: release page opened" + (url.Contains("release=", StringComparison.Ordinal) ? " with a link" : " without a link"));
        OpenUrl(url);
        // Busy is cleared only after the page has opened, and the message then changes to the
        // confirmation text.
        SetBusy(false, "license.release_opened");
    }

    private void Finish(LicenseResult result)
    {
        // This is the same guard as after the release await, because Finish also runs after an
        // await.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        GD.Print("License: " + (result.CanStart ? $"ok, {result.Mode}" : $"no, {result.Problem}"));
        // This must be stored before SetBusy runs, since SetBusy reads it for the release button,
        // the message text and the colour.
        _result = result;
        SetBusy(false, null);
        // A refused result leaves the screen showing its reason, and only a startable one leaves
        // this screen.
        if (result.CanStart) _licensed(result);
    }

    private void SetBusy(bool busy, string? messageKey)
    {
        _busy = busy;
        ActivateButton.Disabled = busy;
        RetryButton.Disabled = busy;
        // The button shows only after a device-limit result, and while busy it stays visible but
        // disabled.
        ReleaseButton.Visible = _result?.Problem == LicenseProblem.DeviceLimit;
        ReleaseButton.Disabled = busy;
        KeyField.Editable = !busy;
        LanguageSelect.Disabled = busy;
        // A message key always wins, and without one the text comes from the last result.
        Message.Text = messageKey != null ? Localization.T(messageKey) : ProblemText();
        // The text is red only when the screen is idle, no message key is given, a result exists,
        // the result can't start, and the problem is more than a missing key. For example, a
        // revoked key turns red after activation, yet the same result shows in the normal colour
        // while a check is running.
        Message.AddThemeColorOverride("font_color", busy || messageKey != null || _result == null || _result.CanStart || _result.Problem == LicenseProblem.NoLicense
            ? Look.Text : Look.Danger);
    }

    private string ProblemText()
    {
        // No result yet and a missing key both give the prompt to enter a key, not an error.
        if (_result == null || _result.Problem == LicenseProblem.NoLicense) return Localization.T("license.enter_key");
        if (_result.CanStart) return "";
        // Any problem not listed here falls through to the general failure text.
        return _result.Problem switch
        {
            LicenseProblem.BadFormat => Localization.T("license.bad_format"),
            LicenseProblem.Unknown => Localization.T("license.denied.unknown"),
            LicenseProblem.Revoked => Localization.T("license.denied.revoked"),
            LicenseProblem.Expired => Localization.T("license.denied.expired"),
            LicenseProblem.DeviceLimit => Localization.T("license.denied.device_limit"),
            LicenseProblem.Unreachable => Localization.T("license.unreachable"),
            LicenseProblem.OnlineCheckRequired => Localization.T("license.online_required"),
            LicenseProblem.TooManyRequests => Localization.T("license.too_many"),
            LicenseProblem.NotOwned => Localization.T("license.not_owned"),
            _ => Localization.T("license.failure"),
        };
    }

    private void Build()
    {
        // Start from nothing, so a screen shown again does not grow a second copy of its content.
        foreach (var child in GetChildren())
        {
            // Detaching first keeps the old controls out of the new layout at once, because
            // QueueFree only frees them at the end of the frame.
            RemoveChild(child);
            child.QueueFree();
        }

        var background = new ColorRect { Color = Look.Page };
        background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(background);

        var centre = new CenterContainer();
        centre.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(centre);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(640, 0) };
        centre.AddChild(panel);
        var margin = new MarginContainer();
        foreach (var edge in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            margin.AddThemeConstantOverride(edge, 18);
        panel.AddChild(margin);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 14);
        margin.AddChild(box);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        header.AddChild(new TextureRect { Texture = GD.Load<Texture2D>("res://assets/logo.png"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(44, 44) });
        var title = new Label { Text = "Terrain - Frontline Ukraine", VerticalAlignment = VerticalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 26);
        title.AddThemeColorOverride("font_color", Look.Amber);
        header.AddChild(title);
        box.AddChild(header);

        // A change of language rebuilds the screen in place.
        LanguageSelect = new OptionButton();
        foreach (var code in Localization.Languages) LanguageSelect.AddItem(Localization.LanguageName(code));
        // If the current language is missing from the list, IndexOf gives -1 and nothing is shown
        // as selected.
        LanguageSelect.Selected = Localization.Languages.ToList().IndexOf(Localization.Language);
        LanguageSelect.ItemSelected += index =>
        {
            Localization.Language = Localization.Languages[(int)index];
            // The choice is saved as a setting, so it holds beyond this screen.
            _main.Database.SetSetting("language", Localization.Language);
            // Build creates a fresh KeyField filled with the stored key, so the typed text is kept
            // here and put back afterwards.
            var entered = KeyField.Text;
            Build();
            KeyField.Text = entered;
        };
        box.AddChild(LanguageSelect);

        var caption = new Label { Text = Localization.T("license.title") };
        caption.AddThemeFontSizeOverride("font_size", 22);
        box.AddChild(caption);

        Message = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(600, 78) };
        box.AddChild(Message);

        // The field starts with the stored key, or empty if there is none, and accepts at most 40
        // characters.
        KeyField = new LineEdit { PlaceholderText = "XXXXX-XXXXX-XXXXX-XXXXX", Text = _main.Licensing.StoredKey ?? "", MaxLength = 40, TooltipText = Localization.T("license.key") };
        KeyField.AddThemeFontSizeOverride("font_size", 20);
        // Pressing Enter follows the same path as the button, and the returned task is not
        // awaited.
        KeyField.TextSubmitted += _ => ActivateAsync();
        box.AddChild(KeyField);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        ActivateButton = new Button { Text = Localization.T("license.activate"), CustomMinimumSize = new Vector2(180, 46) };
        ActivateButton.Pressed += () => ActivateAsync();
        row.AddChild(ActivateButton);
        // Retry runs the silent stored-key check again, so it shows only when a key is stored and
        // there is no back action.
        RetryButton = new Button { Text = Localization.T("license.retry"), CustomMinimumSize = new Vector2(0, 46), Visible = _back == null && _main.Licensing.StoredKey != null };
        RetryButton.Pressed += () => { _main.Audio.Play("click"); CheckAsync(); };
        row.AddChild(RetryButton);
        ReleaseButton = new Button { Text = Localization.T("license.release"), CustomMinimumSize = new Vector2(0, 46), Visible = false };
        ReleaseButton.Pressed += () => ReleaseAsync();
        row.AddChild(ReleaseButton);
        row.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        // From the manage view this steps back instead of ending the whole game.
        var close = new Button { Text = Localization.T(_back == null ? "lobby.quit" : "license.back"), CustomMinimumSize = new Vector2(120, 46) };
        // Without a back action, the window state is saved before the game quits.
        close.Pressed += () => { if (_back != null) _back(); else { _main.SaveWindow(); GetTree().Quit(); } };
        row.AddChild(close);
        box.AddChild(row);

        var links = new HBoxContainer();
        links.AddThemeConstantOverride("separation", 18);
        links.AddChild(new LinkButton { Text = Localization.T("license.website"), Uri = WebsiteUrl });
        links.AddChild(new LinkButton { Text = Localization.T("license.support"), Uri = SupportUrl });
        box.AddChild(links);

        // This applies the current busy state to the fresh controls, so a rebuild during a request
        // keeps them locked. With no message key, the text comes from the last result.
        SetBusy(_busy, null);
    }
}
