/*
 * Builds a full-screen modal overlay listing saved human players and LLM server configurations,
 * read from `_main.Database`. `Setup` must run before the node enters the tree, because `_Ready`
 * reads `_main` to apply the theme and then calls `Refresh`. `Refresh` is the only place rows are
 * built. Every add, rename-free change, delete or LLM-dialog save writes to the database first and
 * then calls `Refresh`, which throws away and rebuilds the whole list. `Close` hands control back
 * through the callback given to `Setup` and then frees the overlay.
 */
using Godot;
using System;
using System.Collections.Generic;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;

namespace Terrain.Game;

/// <summary>
/// Modal dialog for the saved human players and the LLM server configurations,
/// shown as two sections of one list. Edits happen directly on the listed rows:
/// the name auto-saves as the player types, and the LLM "Edit" button opens the
/// server dialog, which refreshes this list.
/// </summary>
public partial class PlayerManagerDialog : Control
{
    /// <summary>A human player's saved row (kept in <see cref="HumanRows"/>). Surfaces the
    /// editable name field and Delete button so tests can edit and delete a saved player.</summary>
    public sealed record HumanRow(StoredHuman Human, LineEdit Name, Button Delete);

    /// <summary>An LLM configuration's saved row (kept in <see cref="LlmRows"/>). Surfaces the
    /// summary label plus Edit and Delete buttons.</summary>
    public sealed record LlmRow(StoredLlmConfig Config, Label Label, Button Edit, Button Delete);

    /// <summary>
    /// Both lists are cleared and refilled by every `Refresh`, so any row taken from `HumanRows` or
    /// `LlmRows` points at freed controls after the next add, delete or dialog save.
    /// </summary>
    private readonly List<HumanRow> _humanRows = new();
    private readonly List<LlmRow> _llmRows = new();

    /// <summary>The human rows (with their name fields and Delete buttons) — exposed for tests.</summary>
    public IReadOnlyList<HumanRow> HumanRows => _humanRows;

    /// <summary>The LLM configuration rows (with label, Edit and Delete buttons) — exposed for tests.</summary>
    public IReadOnlyList<LlmRow> LlmRows => _llmRows;

    /// <summary>The "Add human" button — exposed for tests.</summary>
    public Button AddHumanButton { get; private set; } = null!;

    /// <summary>The "Add AI" button — exposed for tests.</summary>
    public Button AddLlmButton { get; private set; } = null!;

    /// <summary>The "Close" button — exposed for tests.</summary>
    public Button CloseButton { get; private set; } = null!;

    /// <summary>The add/edit dialog for LLM servers, when one is open — exposed for tests.</summary>
    public LlmConfigDialog? LlmDialog { get; private set; }

    /// <summary>The Delete-confirmation dialog, when one is open — exposed for tests.</summary>
    public ConfirmationDialog? DeleteDialog { get; private set; }

    /// <summary>
    /// Assigned only by `Setup`; these stay null until it runs, and `_Ready` would fail without
    /// them.
    /// </summary>
    private Main _main = null!;
    private Action _closed = null!;
    private VBoxContainer _list = null!;

    public void Setup(Main main, System.Action closed)
    {
        _main = main;
        _closed = closed;
    }

    public override void _Ready()
    {
        // The 55% black `ColorRect` fills the overlay and sits under the panel, dimming the screen
        // behind the dialog.
        SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        Theme = _main.UiTheme;
        AddChild(new ColorRect
        {
            Color = new Color(0, 0, 0, 0.55f),
            AnchorRight = 1, AnchorBottom = 1,
        });

        // Every anchor is at the centre, so the offsets of ±380 and ±330 make a fixed 760×660
        // panel centred on screen.
        var panel = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f,
            AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -380, OffsetRight = 380,
            OffsetTop = -330, OffsetBottom = 330,
        };
        AddChild(panel);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 12);
        panel.AddChild(root);

        var title = new Label { Text = Localization.T("players.title") };
        title.AddThemeFontSizeOverride("font_size", 24);
        title.AddThemeColorOverride("font_color", new Color("#9fd0ef"));
        root.AddChild(title);

        // The player manager — humans above, LLM servers below it in the same list.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        root.AddChild(scroll);
        _list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_list);

        var bar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        root.AddChild(bar);
        CloseButton = new Button { Text = Localization.T("players.close"), CustomMinimumSize = new Vector2(140, 0) };
        CloseButton.Pressed += Close;
        bar.AddChild(CloseButton);

        // This call comes last because `Refresh` fills `_list`, which is created above.
        Refresh();
    }

    private void Close()
    {
        _main.Audio.Play("click");
        // The callback runs while this node is still valid; `QueueFree` only removes it at the end
        // of the frame.
        _closed();
        QueueFree();
    }

    private static Label Heading(string text)
    {
        var heading = new Label { Text = text };
        heading.AddThemeFontSizeOverride("font_size", 20);
        heading.AddThemeColorOverride("font_color", new Color("#9fd0ef"));
        return heading;
    }

    private static Label Hint(string text)
    {
        var hint = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        hint.AddThemeFontSizeOverride("font_size", 14);
        hint.AddThemeColorOverride("font_color", Look.TextMuted);
        return hint;
    }

    private void Refresh()
    {
        // `RemoveChild` takes the old rows out of the container immediately. With `QueueFree`
        // alone they would stay laid out, above the new rows, until the end of the frame.
        foreach (var child in _list.GetChildren())
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }
        // Cleared here so the exposed row lists always match exactly the rows built below.
        _humanRows.Clear();
        _llmRows.Clear();

        _list.AddChild(Heading(Localization.T("players.humans")));
        _list.AddChild(Hint(Localization.T("players.humans_hint")));

        var humans = _main.Database.LoadHumans();
        if (humans.Count == 0)
            _list.AddChild(new Label { Text = Localization.T("players.no_humans"), AutowrapMode = TextServer.AutowrapMode.WordSmart });
        foreach (var human in humans)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            _list.AddChild(row);

            var name = new LineEdit
            {
                Text = human.Name,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                PlaceholderText = Localization.T("players.name_placeholder"),
            };
            // Saves on every keystroke, trimmed, by copying the record captured at build time, so
            // the Id is kept. Empty or whitespace-only text is not saved, so a blanked field
            // leaves the last saved name in the database.
            name.TextChanged += text => { if (!string.IsNullOrWhiteSpace(text)) _main.Database.SaveHuman(human with { Name = text.Trim() }); };
            row.AddChild(name);

            var del = new Button { Text = Localization.T("llm.delete") };
            // The prompt uses the name captured when the row was built, not any edits typed since
            // the last `Refresh`.
            del.Pressed += () => ConfirmDelete(Localization.T("players.delete_confirm", human.Name), () => _main.Database.DeleteHuman(human.Id));
            row.AddChild(del);

            _humanRows.Add(new HumanRow(human, name, del));
        }

        AddHumanButton = new Button { Text = Localization.T("players.add_human"), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        AddHumanButton.Pressed += () =>
        {
            _main.Audio.Play("click");
            // A new human gets Id 0, and its default name is formatted with one more than a fresh
            // count from the database. For example, with two humans saved, the argument is 3.
            _main.Database.SaveHuman(new StoredHuman(0, Localization.T("players.default_name", _main.Database.LoadHumans().Count + 1)));
            Refresh();
            // The new row sits at the bottom of the humans subsection — focus its name field, ready to type over the default name.
            if (_humanRows.Count > 0)
            {
                // After the rebuild, the final human row's field gets focus and its text is
                // selected, so typing replaces the default name. The count check above guards
                // against an empty reload.
                _humanRows[^1].Name.GrabFocus();
                _humanRows[^1].Name.SelectAll();
            }
        };
        _list.AddChild(AddHumanButton);

        _list.AddChild(new HSeparator());
        _list.AddChild(Heading(Localization.T("llm.title")));
        _list.AddChild(Hint(Localization.T("players.llm_hint")));

        var configs = _main.Database.LoadLlmConfigs();
        if (configs.Count == 0)
            _list.AddChild(new Label { Text = Localization.T("llm.none"), AutowrapMode = TextServer.AutowrapMode.WordSmart });
        foreach (var config in configs)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            _list.AddChild(row);

            // The description is computed once and used both as the label and as the first tooltip
            // line, with the URL on the line after it. `ClipText` cuts off long descriptions, and
            // `Pass` lets the label react to hover for its tooltip.
            var description = LlmConfigDialog.Describe(config);
            var label = new Label
            {
                Text = description,
                ClipText = true,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                TooltipText = description + "\n" + config.Url,
                MouseFilter = Control.MouseFilterEnum.Pass,
            };
            row.AddChild(label);

            var edit = new Button { Text = Localization.T("llm.edit") };
            edit.Pressed += () => OpenLlmDialog(config);
            row.AddChild(edit);

            var del = new Button { Text = Localization.T("llm.delete") };
            del.Pressed += () => ConfirmDelete(
                Localization.T("llm.delete_confirm", config.Name),
                () =>
                {
                    // The stored secret and the configuration are both keyed by `config.Id`. The
                    // secret is removed first, then the database row.
                    _main.Secrets.Delete(config.Id);
                    _main.Database.DeleteLlmConfig(config.Id);
                });
            row.AddChild(del);

            _llmRows.Add(new LlmRow(config, label, edit, del));
        }
        AddLlmButton = new Button { Text = Localization.T("llm.add"), SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        AddLlmButton.Pressed += () =>
        {
            // A new server starts from the `"lmstudio"` provider's name, id and default URL, with
            // Id 0 and the three remaining fields empty. Nothing is saved until the dialog saves
            // it.
            var lmStudio = LlmProviders.Get("lmstudio");
            OpenLlmDialog(new StoredLlmConfig(0, lmStudio.Name, lmStudio.Id, lmStudio.DefaultUrl, "", "", ""));
        };
        _list.AddChild(AddLlmButton);
    }

    private void OpenLlmDialog(StoredLlmConfig config)
    {
        _main.Audio.Play("click");
        // Only one LLM dialog exists at a time: a still-valid earlier one is queued for freeing
        // before it is replaced. `IsInstanceValid` also returns false for null and already-freed
        // objects.
        if (GodotObject.IsInstanceValid(LlmDialog)) LlmDialog.QueueFree();
        LlmDialog = new LlmConfigDialog();
        // `Refresh` is passed as the dialog's callback, so the list can be rebuilt from the
        // database after the dialog changes it.
        LlmDialog.Setup(_main, config, Refresh);
        AddChild(LlmDialog);
    }

    private void ConfirmDelete(string question, System.Action delete)
    {
        _main.Audio.Play("click");
        // As with the LLM dialog, an earlier confirmation still alive is freed, so at most one is
        // open.
        if (GodotObject.IsInstanceValid(DeleteDialog)) DeleteDialog.QueueFree();
        DeleteDialog = new ConfirmationDialog
        {
            Title = Localization.T("llm.delete"),
            DialogText = question,
            OkButtonText = Localization.T("llm.delete"),
            CancelButtonText = Localization.T("llm.cancel"),
            Theme = _main.UiTheme,
        };
        // Only confirming runs the deletion and then rebuilds the list. Cancelling leaves the
        // database untouched and the dialog stays a hidden child until it is replaced or this
        // overlay is freed.
        DeleteDialog.Confirmed += () =>
        {
            delete();
            Refresh();
        };
        AddChild(DeleteDialog);
        // The dialog is a separate window that is not shown until `PopupCentered` opens it in the
        // middle of the screen.
        DeleteDialog.PopupCentered();
    }
}
