/*
 * Edits one stored language-model configuration in a modal form and writes it to the database, and
 * its key to the secret store, only when Save is pressed. Setup must run before the node enters
 * the tree, because _Ready reads the main object and the configuration to build the controls. The
 * model list and the reasoning levels are fetched lazily when their popups open, or when a model
 * is picked. Every fetch and the connection test capture the `_generation` counter before awaiting
 * and drop their reply if an edit or Close has bumped it since. The `_models` and `_reasoning`
 * lists mirror the items of their option boxes index for index, so the Selected… properties read
 * the lists rather than the box text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;

namespace Terrain.Game;

/// <summary>Dialog for one reusable model configuration; changes `StoredLlmConfig` but saves only after acceptance.</summary>
public partial class LlmConfigDialog : Control
{
    /// <summary>Database, secret store, sounds and theme.</summary>
    private Main _main;
    /// <summary>
    /// The record being edited; it is only read here, and Save builds a new record from the
    /// controls instead of changing this one.
    /// </summary>
    private StoredLlmConfig _config;
    /// <summary>
    /// Called after Save has closed the dialog, never on Cancel.
    /// </summary>
    private Action _saved;
    /// <summary>Models exactly as returned by the server, or just the stored one before anyone asked.</summary>
    private readonly List<string> _models = [];
    /// <summary>
    /// True only after a server reply has gone through Fill; while false, opening the model popup
    /// or running the test asks the server again.
    /// </summary>
    private bool _modelsLoaded;
    /// <summary>Prevents two searches on top of one another.</summary>
    private bool _loading;
    /// <summary>Makes replies stale after the dialog has been edited or closed.</summary>
    private int _generation;
    /// <summary>
    /// The provider currently chosen in the form. ChangeProvider still needs the previous value to
    /// recognise an untouched default address or name, so it reassigns this field only after those
    /// checks.
    /// </summary>
    private LlmProvider _provider;
    /// <summary>
    /// Null means no explicit choice, so the box keeps following the provider and address; any
    /// toggle by the user fixes it to true or false.
    /// </summary>
    private bool? _parallel;
    /// <summary>Selectable reasoning levels, `""` meaning unset; `_reasoningModel` says which model they belong to.</summary>
    private readonly List<string> _reasoning = [""];
    /// <summary>
    /// Null after ClearModels, so ReasoningLoaded is false until a successful answer names the
    /// selected model.
    /// </summary>
    private string _reasoningModel;
    /// <summary>
    /// Guards LoadReasoningAsync the way `_loading` guards the model search, since both reasoning
    /// boxes can trigger it.
    /// </summary>
    private bool _reasoningLoading;
    public LineEdit NameField { get; private set; }
    public OptionButton ProviderSelect { get; private set; }
    public LineEdit UrlField { get; private set; }
    public LineEdit KeyField { get; private set; }
    public OptionButton ModelSelect { get; private set; }
    public OptionButton ReasoningSelect { get; private set; }
    public OptionButton MoveReasoningSelect { get; private set; }
    public Label ReasoningInfo { get; private set; }
    public CheckBox ParallelCheck { get; private set; }
    public TextEdit StrategyField { get; private set; }
    public Label Status { get; private set; }
    public Button TestButton { get; private set; }
    public Button SaveButton { get; private set; }
    public Button CancelButton { get; private set; }
    /// <summary>Models captured in the dialog; `Fill` updates the numbered list and this private copy together.</summary>
    public IReadOnlyList<string> Models => _models;
    /// <summary>
    /// Exposes whether the current list came from the server or is only the stored model.
    /// </summary>
    public bool ModelsLoaded => _modelsLoaded;
    /// <summary>True while something still owns the dialog: a search, or a test in flight.</summary>
    public bool Busy => _loading || TestButton.Disabled;
    /// <summary>
    /// Reads `_models` rather than the box text, because during a search the box holds a disabled
    /// "loading" entry that is not a model, and `_models` is empty then, which makes this empty.
    /// </summary>
    public string SelectedModel => ModelSelect.Selected >= 0 && ModelSelect.Selected < _models.Count ? _models[ModelSelect.Selected] : "";
    /// <summary>The levels the selected model accepts, `""` being the default; empty before it has been asked.</summary>
    public IReadOnlyList<string> ReasoningOptions => _reasoning;
    /// <summary>True once the list in the dialog is the selected model's own, not last session's memory.</summary>
    public bool ReasoningLoaded => _reasoningModel == SelectedModel && SelectedModel.Length > 0;

    /// <summary>Breaks text at spaces, never mid-word, for displays that cannot wrap inside a word themselves.</summary>
    private static string Wrap(string text, int width = 60)
    {
        // Greedy packing: a word goes on the current line unless adding a space and the word would
        // pass the width. With width 10, "alpha beta gamma" becomes "alpha beta" (10 characters)
        // and "gamma". A single word longer than the width is never split and takes a line of its
        // own.
        var lines = new List<string>();
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The `line.Length > 0` test keeps an empty line from being pushed when the very first
            // word is already too long.
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                lines.Add(line.ToString());
                line.Clear();
            }
            if (line.Length > 0)
            {
                line.Append(' ');
            }
            line.Append(word);
        }
        // Pushes the last partial line; text with no words at all yields an empty string.
        if (line.Length > 0)
        {
            lines.Add(line.ToString());
        }
        return string.Join('\n', lines);
    }
    /// <summary>The selected level; the first entry, the unset one, means none, so `""` is both.</summary>
    public string SelectedReasoning => ReasoningSelect.Selected > 0 && ReasoningSelect.Selected < _reasoning.Count ? _reasoning[ReasoningSelect.Selected] : "";
    /// <summary>The level for moves; the first entry of the box is "same as the rest", so that is `null`, unlike level zero.</summary>
    public string SelectedMoveReasoning => MoveReasoningSelect.Selected > 0 && MoveReasoningSelect.Selected - 1 < _reasoning.Count ? _reasoning[MoveReasoningSelect.Selected - 1] : null;

    /// <summary>Edits `config`; saving writes it and reports once, then closes.</summary>
    public void Setup(Main main, StoredLlmConfig config, Action saved)
    {
        // Stores references only; the controls do not exist yet and are built in _Ready.
        _main = main;
        _config = config;
        _saved = saved;
        _provider = LlmProviders.Get(config.Provider);
        // Copied so that an unchanged box saves null again rather than the value the address
        // implied.
        _parallel = config.Parallel;
    }

    /// <summary>The provider's own name, or the translated "Custom" for the OpenAI-compatible preset.</summary>
    public static string ProviderName(LlmProvider provider) => provider.Id == "custom" ? Localization.T("llm.provider.custom") : provider.Name;

    /// <summary>One line of a configuration as the list shows it: its name, then provider and model.</summary>
    public static string Describe(StoredLlmConfig config) => $"{config.Name}: {ProviderName(LlmProviders.Get(config.Provider))} – {(config.Model.Length > 0 ? config.Model : Localization.T("llm.no_model"))}";

    /// <summary>Builds the modal panel. Tests should construct the dialog through Main so it gets the game theme.</summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, LayoutPresetMode.Minsize);
        // Needs `_main`, so Setup must have run before the node is added to the tree.
        Theme = _main.UiTheme;
        // A half-transparent full-screen backdrop behind the centred panel, drawn before the panel
        // because it is added first.
        AddChild(new ColorRect { Color = new Color(0, 0, 0, 0.55f), AnchorRight = 1, AnchorBottom = 1 });
        var panel = new PanelContainer { AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f, OffsetLeft = -360, OffsetRight = 360, OffsetTop = -330, OffsetBottom = 330 };
        AddChild(panel);
        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 12);
        panel.AddChild(layout);
        // An id of 0 marks a configuration that has not been saved yet; the same test decides
        // below whether a key is loaded from the secret store.
        var title = new Label { Text = Localization.T(_config.Id == 0 ? "llm.add_title" : "llm.edit_title") };
        title.AddThemeFontSizeOverride("font_size", 22);
        title.AddThemeColorOverride("font_color", new Color("#9fd0ef"));
        layout.AddChild(title);
        var form = new GridContainer { Columns = 2 };
        form.AddThemeConstantOverride("h_separation", 12);
        form.AddThemeConstantOverride("v_separation", 8);
        layout.AddChild(form);
        form.AddChild(new Label { Text = Localization.T("llm.name") });
        NameField = new LineEdit { Text = _config.Name, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        form.AddChild(NameField);
        form.AddChild(new Label { Text = Localization.T("llm.provider") });
        ProviderSelect = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var provider in LlmProviders.All)
        {
            ProviderSelect.AddItem(ProviderName(provider));
        }
        // The items were added in the order of `LlmProviders.All`, so the position in that list is
        // also the item index, and the handler below maps an index back the same way.
        ProviderSelect.Selected = LlmProviders.All.ToList().IndexOf(_provider);
        ProviderSelect.ItemSelected += index => ChangeProvider(LlmProviders.All[(int)index]);
        form.AddChild(ProviderSelect);
        form.AddChild(new Label { Text = Localization.T("llm.url") });
        UrlField = new LineEdit { Text = _config.Url, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // A different address is a different server: its models are not its neighbour's, and the old list would pick.
        UrlField.TextChanged += _ => { ClearModels(); UpdateParallel(); };
        form.AddChild(UrlField);
        form.AddChild(new Label { Text = Localization.T("llm.key") });
        // A new configuration has no id to look a key up under, so its key field starts empty.
        KeyField = new LineEdit { Text = _config.Id == 0 ? "" : _main.Secrets.Load(_config.Id), Secret = true, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        KeyField.TextChanged += _ => ClearModels();
        form.AddChild(KeyField);
        form.AddChild(new Label { Text = Localization.T("llm.model") });
        ModelSelect = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true };
        if (_config.Model.Length > 0)
        {
            // Makes the stored model selectable before any server has been asked; `loaded` stays
            // false, so opening the popup still fetches the real list.
            Fill(new[] { _config.Model }, _config.Model);
        }
        // The fetch is fired and not awaited; the popup opens right away showing the loading
        // entry, and `reopen` lets the reply resize it if it is still open.
        ModelSelect.GetPopup().AboutToPopup += () => { if (!_modelsLoaded) { _ = LoadModelsAsync(true); } };
        // Picking a model enables the reasoning boxes and asks for that model's levels without
        // waiting for either box to be opened.
        ModelSelect.ItemSelected += index => { UpdateReasoningEnabled(); _ = LoadReasoningAsync(false); };
        form.AddChild(ModelSelect);
        // One selector for thinking about the replies and one for thinking about choosing a move, side by side.
        form.AddChild(new Control());
        var reasoningRows = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        reasoningRows.AddThemeConstantOverride("separation", 14);
        ReasoningSelect = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = Wrap(Localization.T("llm.reasoning.tooltip")) };
        MoveReasoningSelect = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = Wrap(Localization.T("llm.move_reasoning.tooltip")) };
        foreach (var (label, tip, select) in new[] { (Localization.T("llm.reasoning"), Wrap(Localization.T("llm.reasoning.tooltip")), ReasoningSelect), (Localization.T("llm.move_reasoning"), Wrap(Localization.T("llm.move_reasoning.tooltip")), MoveReasoningSelect) })
        {
            // The header's tooltip shows only when the cursor is on the header itself; an OptionButton beside it has its own and eats the event, so without this only the reply's, the wider box, said anything.
            var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            column.AddThemeConstantOverride("separation", 2);
            column.AddChild(new Label { Text = label, TooltipText = tip, MouseFilter = MouseFilterEnum.Stop });
            column.AddChild(select);
            reasoningRows.AddChild(column);
        }
        // Seeds both boxes from the stored values, so a saved level still shows and stays selected
        // before the model has been asked. A stored move level of null becomes "" in the options
        // but is passed on as null, which selects "same".
        FillReasoning(new[] { _config.Reasoning, _config.MoveReasoning ?? "" }, null, _config.Reasoning, _config.MoveReasoning);
        foreach (var select in new[] { ReasoningSelect, MoveReasoningSelect })
        {
            // Asks again only while the list is not already the selected model's own.
            select.GetPopup().AboutToPopup += () => { if (!ReasoningLoaded) { _ = LoadReasoningAsync(true); } };
        }
        form.AddChild(reasoningRows);
        form.AddChild(new Control());
        // The minimum width keeps the word-wrapping label from collapsing to a narrow column
        // inside the grid.
        ReasoningInfo = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(420, 0) };
        ReasoningInfo.AddThemeColorOverride("font_color", new Color("#8fa3b2"));
        form.AddChild(ReasoningInfo);
        var parallelTip = Wrap(Localization.T("llm.parallel.tooltip"));
        form.AddChild(new Label { Text = Localization.T("llm.parallel"), TooltipText = parallelTip, MouseFilter = MouseFilterEnum.Stop });
        ParallelCheck = new CheckBox { Text = Localization.T("llm.parallel.check"), TooltipText = parallelTip, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        // Sets `_parallel` only; UpdateParallel writes to the box without a signal, so this
        // handler fires for clicks alone.
        ParallelCheck.Toggled += on => _parallel = on;
        form.AddChild(ParallelCheck);
        // Called here, after ParallelCheck exists, because UpdateParallel writes to it.
        UpdateParallel();
        form.AddChild(new Label { Text = Localization.T("llm.strategy"), SizeFlagsVertical = SizeFlags.ShrinkBegin });
        StrategyField = new TextEdit { Text = _config.Strategy, PlaceholderText = Localization.T("llm.strategy_hint"), WrapMode = TextEdit.LineWrappingMode.Boundary, CustomMinimumSize = new Vector2(0, 96), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        form.AddChild(StrategyField);
        Status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(0, 64), SizeFlagsVertical = SizeFlags.ExpandFill };
        layout.AddChild(Status);
        // Needs KeyField to exist, so it runs only after the key row is built.
        UpdateKeyHint();
        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 10);
        layout.AddChild(buttons);
        TestButton = new Button { Text = Localization.T("llm.test") };
        // Fire-and-forget: TestAsync re-enables the button itself in its finally block.
        TestButton.Pressed += () => _ = TestAsync();
        buttons.AddChild(TestButton);
        buttons.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        CancelButton = new Button { Text = Localization.T("llm.cancel") };
        // Cancel only closes; nothing is written and the saved callback is not called.
        CancelButton.Pressed += Close;
        buttons.AddChild(CancelButton);
        SaveButton = new Button { Text = Localization.T("llm.save") };
        SaveButton.Pressed += Save;
        buttons.AddChild(SaveButton);
        NameField.GrabFocus();
    }

    /// <summary>Keeps a default server's own address, but never clobbers one someone typed.</summary>
    private void ChangeProvider(LlmProvider provider)
    {
        // Compares against the outgoing provider's default before `_provider` is replaced at the
        // end. Switching away while the field still holds the old default, or is blank, swaps in
        // the new default; any other typed address is left alone.
        if (UrlField.Text.Trim().Length == 0 || UrlField.Text.Trim() == _provider.DefaultUrl) { UrlField.Text = provider.DefaultUrl; }
        // A fresh configuration is named after its provider; one someone named is never overwritten.
        if (NameField.Text.Trim().Length == 0 || NameField.Text.Trim() == ProviderName(_provider)) { NameField.Text = ProviderName(provider); }
        // Assigned only after both checks above have used the old value.
        _provider = provider;
        ClearModels();
        UpdateKeyHint();
        UpdateParallel();
    }

    /// <summary>Ticks the box from the stored choice, a fresh one from the address: a remote one waits its turn, this machine does not.</summary>
    private void UpdateParallel() => ParallelCheck.SetPressedNoSignal(_parallel ?? LlmProviders.ParallelByDefault(_provider.Id, UrlField.Text));

    /// <summary>Sets whether the provider still insists on a key; a local one's blank key means the same as absent.</summary>
    private void UpdateKeyHint()
    {
        // "Optional" only matters where it is; naming which keys matter would need a list of every provider's opinions, and they keep changing theirs.
        KeyField.PlaceholderText = Localization.T(_provider.NeedsKey ? "llm.key_required" : "llm.key_optional");
    }

    /// <summary>Forgets searched models, their reasoning and the status line together: an edit to URL, token or provider strands them all, and a wrong model must not stay selectable behind a waiting note.</summary>
    private void ClearModels()
    {
        // Bumping the counter turns any search, reasoning query or test reply still in flight into
        // a stale reply, which is then discarded.
        _generation++;
        _models.Clear();
        _modelsLoaded = false;
        ModelSelect.Clear();
        SetStatus("", false);
        // Whatever reasoning question was underway was asked of the old server, and its answer must not turn up once this one is the account.
        _reasoningModel = null;
        // Empty options leave only the unset entry in each box; UpdateReasoningEnabled then
        // disables both, because the model list is empty.
        FillReasoning([], null, "", null);
        ReasoningInfo.Text = "";
    }

    /// <summary>One reasoning level as the dialog shows it, translated once; whatever a server names that the dialog has not heard of shows as named.</summary>
    private static string ReasoningLabel(string value) => value switch
    {
        "" => Localization.T("llm.reasoning.default"),
        "off" => Localization.T("llm.reasoning.off"),
        "on" => Localization.T("llm.reasoning.on"),
        _ => value
    };

    /// <summary>Refills both boxes with a model's levels; the state says which box is which, and the move one's first entry is "same as above".</summary>
    private void FillReasoning(IEnumerable<string> options, string modelDefault, string selected, string moveSelected)
    {
        _reasoning.Clear();
        _reasoning.Add("");
        // The leading "" is added by hand, so blank options are dropped and repeats removed: ["",
        // "low", "low", "high"] becomes ["", "low", "high"].
        _reasoning.AddRange(options.Where(o => o.Length > 0).Distinct());
        ReasoningSelect.Clear();
        foreach (var option in _reasoning)
        {
            // When the server names a default, the unset entry shows it, for example the default
            // label followed by "(high)", so the user sees what "unset" will mean.
            ReasoningSelect.AddItem(option.Length == 0 && modelDefault is { Length: > 0 } ? ReasoningLabel("") + " (" + ReasoningLabel(modelDefault) + ")" : ReasoningLabel(option));
        }
        // A level that is not in the new list gives IndexOf -1, and Math.Max turns that into 0,
        // the unset entry.
        ReasoningSelect.Select(Math.Max(0, _reasoning.IndexOf(selected)));
        MoveReasoningSelect.Clear();
        MoveReasoningSelect.AddItem(Localization.T("llm.reasoning_same"));
        foreach (var option in _reasoning)
        {
            MoveReasoningSelect.AddItem(option.Length == 0 && modelDefault is { Length: > 0 } ? ReasoningLabel("") + " (" + ReasoningLabel(modelDefault) + ")" : ReasoningLabel(option));
        }
        // Null selects "same"; a known level selects its index plus one, and an unknown one falls
        // back to index 1, the model default, not to "same".
        MoveReasoningSelect.Select(moveSelected is null ? 0 : Math.Max(0, _reasoning.IndexOf(moveSelected)) + 1);
        UpdateReasoningEnabled();
    }

    /// <summary>Neither box means anything without a model behind them; an empty one should not even open.</summary>
    private void UpdateReasoningEnabled()
    {
        // Fill runs once in _Ready (the stored model) before the reasoning boxes are created, so
        // they can still be null here.
        if (ReasoningSelect is null || MoveReasoningSelect is null)
        {
            return;
        }
        var hasModel = SelectedModel.Length > 0;
        ReasoningSelect.Disabled = !hasModel;
        MoveReasoningSelect.Disabled = !hasModel;
    }

    /// <summary>Asks the selected model which reasoning levels it accepts; a model's list, not the service's, decides it.</summary>
    /// <remarks>
    /// Needs the connection, so it is no more bothered about than the test saying if the address is wrong: one line of the
    /// dialog, nothing saved, and the box keeps what it had. Only a successful answer makes the list the model's own.
    /// </remarks>
    public async Task LoadReasoningAsync(bool reopen)
    {
        // Captured once, so the reply can be checked against whatever model is selected by the
        // time it arrives.
        var model = SelectedModel;
        if (_reasoningLoading || model.Length == 0)
        {
            return;
        }
        _reasoningLoading = true;
        // Set before awaiting: both boxes can ask, and the second has to see one already in flight rather than opening another question.
        var generation = _generation;
        // What the user had, before any answer: the box still shows last session's remembered levels until this one lands.
        var previous = SelectedReasoning.Length > 0 ? SelectedReasoning : _config.Model == model ? _config.Reasoning : "";
        // Read before ShowReasoningLoading clears the boxes, after which both selections would
        // read as unset.
        var previousMoveLevel = SelectedMoveReasoning;
        // For the length of the wait the box names what it is waiting for: opening it is meaningless while its only entry is that.
        var shownLevels = _reasoning.Skip(1).ToList();
        ReasoningInfo.Text = Localization.T("llm.reasoning.loading");
        ShowReasoningLoading();
        var filled = false;
        try
        {
            var options = await CreateClient(TimeSpan.FromSeconds(20)).ReasoningOptionsAsync(model);
            // Three reasons to drop the answer: an edit or close bumped the generation, another
            // model was picked meanwhile, or the node has left the tree.
            if (generation != _generation || model != SelectedModel || !IsInsideTree())
            {
                return;
            }
            _reasoningModel = model;
            // Keeps the previous choices only where the model still accepts them. A previous level
            // of "medium" against ["low", "high"] becomes unset. For the move box, null (same) and
            // "" (model default) survive, and a level the model lacks falls back to null.
            FillReasoning(options.Options, options.Default, options.Options.Contains(previous) ? previous : "", previousMoveLevel is not null && (previousMoveLevel.Length == 0 || options.Options.Contains(previousMoveLevel)) ? previousMoveLevel : null);
            filled = true;
            // Three messages: no levels at all, a list the server reported itself, or the usual
            // list used when it reported none.
            ReasoningInfo.Text = options.Options.Count == 0
                ? Localization.T("llm.reasoning.none", model)
                : options.Reported ? Localization.T("llm.reasoning.reported", model) : Localization.T("llm.reasoning.usual");
            if (reopen && ReasoningSelect.GetPopup().Visible)
            {
                // The popup was opened on the single loading entry; resizing lets it fit the
                // refilled list.
                ReasoningSelect.GetPopup().ResetSize();
            }
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            if (generation == _generation && IsInsideTree())
            {
                // Shown only in the info line; the boxes are refilled with the earlier levels by
                // the finally block.
                ReasoningInfo.Text = ErrorText(ex, _provider.Id);
            }
        }
        finally
        {
            // Whatever happened, the boxes are no longer saying "Loading" at a question that is not still open.
            if (!filled && IsInsideTree())
            {
                // Brings back the levels shown before the wait with the previous choices. The
                // model-default suffix on the unset entry is not restored, since no default is
                // passed.
                FillReasoning(shownLevels, null, previous, previousMoveLevel);
            }
            RestoreReasoningTooltips();
            _reasoningLoading = false;
        }
    }

    /// <summary>Both boxes say they are waiting, one entry each, unclickable, and their tooltips say so too.</summary>
    private void ShowReasoningLoading()
    {
        foreach (var select in new[] { ReasoningSelect, MoveReasoningSelect })
        {
            select.Clear();
            select.AddItem(Localization.T("llm.reasoning.loading"));
            // Disabling the single entry means it cannot be picked as if it were a level.
            select.SetItemDisabled(0, true);
            select.TooltipText = Localization.T("llm.reasoning.loading");
        }
    }

    /// <summary>Gives the tooltips back once no answer is awaited, whichever way the wait ended.</summary>
    private void RestoreReasoningTooltips()
    {
        ReasoningSelect.TooltipText = Wrap(Localization.T("llm.reasoning.tooltip"));
        MoveReasoningSelect.TooltipText = Wrap(Localization.T("llm.move_reasoning.tooltip"));
    }

    /// <summary>Keeps the reply as the new list, and never picks a name the model behind it no longer has.</summary>
    private void Fill(IReadOnlyList<string> models, string selected, bool loaded = false)
    {
        _models.Clear();
        // The list is copied, so the caller's list is not kept.
        _models.AddRange(models);
        _modelsLoaded = loaded;
        ModelSelect.Clear();
        foreach (var model in models)
        {
            ModelSelect.AddItem(model);
        }
        // If the earlier choice is not in the new list, IndexOf gives -1, and SelectedModel's
        // range check reads that as no model, which is then never picked on the user's behalf.
        ModelSelect.Select(_models.IndexOf(selected));
        UpdateReasoningEnabled();
    }

    /// <summary>
    /// Built fresh on each call from whatever the fields hold right now; the key is trimmed, the
    /// address is passed as typed.
    /// </summary>
    private ILlmClient CreateClient(TimeSpan timeout) => LlmProviders.CreateClient(new LlmSettings(_provider.Id, UrlField.Text, KeyField.Text.Trim(), SelectedModel, SelectedReasoning), null, timeout);

    /// <summary>Fetches model identifiers from the selected connection, keeping the earlier choice if the server still lists it.</summary>
    /// <remarks>
    /// On failure the dialog stays open because the address, token or provider still needs fixing, and nothing stored
    /// changes.
    /// </remarks>
    public async Task LoadModelsAsync(bool reopen)
    {
        if (_loading)
        {
            return;
        }
        // The flag is reset in finally, so a failed or stale search still allows the next one.
        _loading = true;
        var generation = _generation;
        // Read before `_models` is cleared below, after which SelectedModel would be empty.
        var previous = SelectedModel;
        _models.Clear();
        ModelSelect.Clear();
        // A disabled placeholder, so the popup has something to show and nothing to pick while
        // waiting.
        ModelSelect.AddItem(Localization.T("llm.loading_models"));
        ModelSelect.SetItemDisabled(0, true);
        SetStatus(Localization.T("llm.loading_models"), false);
        try
        {
            var models = await CreateClient(TimeSpan.FromSeconds(20)).ListModelsAsync();
            if (generation != _generation || !IsInsideTree())
            {
                // A stale reply leaves the controls as the edit or close left them.
                return;
            }
            // Passes `loaded` true, so the popup stops asking again until an edit clears the list.
            Fill(models, previous, true);
            SetStatus(models.Count == 0 ? Localization.T("llm.no_models") : Localization.T("llm.found", models.Count), false);
            if (reopen && ModelSelect.GetPopup().Visible)
            {
                ModelSelect.GetPopup().ResetSize();
            }
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            if (generation != _generation || !IsInsideTree())
            {
                return;
            }
            // Replaces the loading placeholder with the earlier choice and hides the popup, so an
            // unusable list is not left open. `_modelsLoaded` is not set, so the next opening asks again.
            Fill(previous.Length > 0 ? new[] { previous } : Array.Empty<string>(), previous);
            ModelSelect.GetPopup().Hide();
            SetStatus(ErrorText(ex, _provider.Id), true);
        }
        finally { _loading = false; }
    }

    /// <summary>Lists the models, then asks the selected one for a small structured JSON answer, once more under the move level if that differs.</summary>
    public async Task TestAsync()
    {
        TestButton.Disabled = true;
        SetStatus(Localization.T("llm.testing"), false);
        // Captured after the button is disabled; it is checked again only after the model list
        // comes back.
        var generation = _generation;
        try
        {
            // The test allows 60 seconds per call, while the model and reasoning fetches allow 20.
            var client = CreateClient(TimeSpan.FromSeconds(60));
            var models = await client.ListModelsAsync();
            if (generation != _generation || !IsInsideTree())
            {
                return;
            }
            // Fills the box only when no server list is loaded yet, keeping the current selection
            // if the server still has it; an already-loaded list is left as it is.
            if (!_modelsLoaded) { Fill(models, SelectedModel, true); }
            var selectedModel = SelectedModel;
            if (selectedModel.Length == 0)
            {
                // Reports how many models were found when none is selected, so a working
                // connection with no choice is still told apart from a failure.
                SetStatus(Localization.T("llm.test_no_model", models.Count), false);
                return;
            }
            // Started after the listing, so the time shown covers only the structured question or
            // questions.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var check = await client.ChatJsonAsync(selectedModel, "You check whether a game can reach you.", "Reply with ok set to true.", "connection_test", TestSchema());
            if (!IsInsideTree()) { return; }
            // Only a JSON true counts; a string "true", false, or a missing `ok` makes the test
            // fail with the bad-answer message.
            var ok = check["ok"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
            // A second question under the move-choosing setting, because that one is asked far more often and may well own its own reasoning level.
            if (ok && SelectedMoveReasoning is { } moveLevel && moveLevel != SelectedReasoning)
            {
                // Same question, but the request carries the move level. It is asked only when
                // that level is set and differs: main "low" with move null asks once, main "low"
                // with move "" (model default) asks twice.
                ok = (await client.ChatJsonAsync(new LlmRequest(selectedModel, "You check whether a game can reach you.", "", "Reply with ok set to true.", "connection_test", TestSchema(), null, moveLevel, null)))["ok"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
            }
            // The third argument colours the line as a success only when `ok` holds; otherwise it
            // is an error.
            SetStatus(ok
                ? Localization.T("llm.test_ok", models.Count, selectedModel, clock.Elapsed.TotalSeconds.ToString("0.0", Localization.Culture))
                : Localization.T("llm.test_bad_answer"), !ok, ok);
        }
        catch (Exception ex) when (IsConnectionError(ex))
        {
            if (IsInsideTree()) { SetStatus(ErrorText(ex, _provider.Id), true); }
        }
        finally
        {
            // Not re-enabled once freed, since the controls are gone then.
            if (IsInsideTree()) { TestButton.Disabled = false; }
        }
    }

    /// <summary>A minimal schema: one required boolean `ok`.</summary>
    private static JsonObject TestSchema() => new()
    {
        ["type"] = "object",
        ["additionalProperties"] = false,
        ["required"] = new JsonArray("ok"),
        ["properties"] = new JsonObject
        {
            ["ok"] = new JsonObject { ["type"] = "boolean" }
        }
    };

    /// <summary>Failures the dialog reports as a status line; anything else propagates.</summary>
    private static bool IsConnectionError(Exception ex) => ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or UriFormatException or InvalidOperationException or ArgumentException;
    /// <summary>Turns a server status into the advice the user needs, rather than quoting the HTTP library's English sentence.</summary>
    public static string ErrorText(Exception ex, string provider) => ex switch
    {
        // A token with no quota against it: which endpoint ran out only makes the advice harsher.
        HttpRequestException { StatusCode: var status } when LlmErrors.IsBudget(ex) => Localization.T("llm.error.budget", (int)status),
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.TooManyRequests } => Localization.T("llm.error.rate"),
        HttpRequestException { StatusCode: { } serverStatus } when (int)serverStatus >= 500 => Localization.T("llm.error.server", (int)serverStatus),
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized } or HttpRequestException { StatusCode: System.Net.HttpStatusCode.Forbidden } => Localization.T("llm.error.auth"),
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound } => Localization.T("llm.error.not_found"),
        HttpRequestException { StatusCode: { } status } => Localization.T("llm.error.status", (int)status, Short(ex.Message)),
        // Only if on this machine: a machine on the network needs a machine address, which nobody who can read this needs to be told.
        HttpRequestException => Localization.T("llm.error.unreachable") + (provider == "lmstudio" ? " " + Localization.T("llm.error.lmstudio_network") : ""),
        TaskCanceledException => Localization.T("llm.error.timeout", (int)LlmErrors.RequestTimeout.TotalSeconds),
        UriFormatException or ArgumentException => Localization.T("llm.error.url"),
        _ => Localization.T("llm.failed", Short(ex.Message))
    };
    /// <summary>Prevents an entire model loading document from becoming the dialog's status message.</summary>
    private static string Short(string text) => text.Length <= 160 ? text : text[..160] + " …";

    /// <summary>Colours the status line for error versus success.</summary>
    private void SetStatus(string text, bool error, bool success = false)
    {
        Status.Text = text;
        // Error wins over success when both are set; with neither, the neutral colour is used.
        Status.AddThemeColorOverride("font_color", error ? new Color("#ff8a70") : success ? new Color("#8fe39a") : new Color("#cfd8de"));
    }

    /// <summary>Persists the draft and closes only when Main accepts the change.</summary>
    private void Save()
    {
        var name = NameField.Text.Trim();
        var url = UrlField.Text.Trim();
        // Model and key may be blank, but a configuration without a name or address is refused,
        // and the dialog stays open.
        if (name.Length == 0 || url.Length == 0)
        {
            SetStatus(Localization.T("llm.need_name_url"), true);
            return;
        }
        // Builds a new record from the controls, keeping `_config.Id`; `_parallel` is saved as is,
        // so null goes on following the address when the configuration is used.
        var id = _main.Database.SaveLlmConfig(new StoredLlmConfig(_config.Id, name, _provider.Id, url, SelectedModel, SelectedReasoning, StrategyField.Text.Trim(), SelectedMoveReasoning, _parallel));
        // Filed under the id the database returned rather than `_config.Id`, which is 0 for a new
        // configuration. A blank key is saved too.
        _main.Secrets.Save(id, KeyField.Text.Trim());
        _main.Audio.Play("click");
        // The dialog is closed before the callback runs, so the callback sees the dialog already
        // marked stale and queued for removal.
        Close();
        _saved();
    }

    /// <summary>Invalidates asynchronous results from the instance before removal.</summary>
    private void Close()
    {
        // Bumped first, so replies that arrive after this are treated as stale by their generation
        // checks.
        _generation++;
        // Deletion waits until the end of the frame; the replies still pending also check
        // IsInsideTree before touching controls.
        QueueFree();
    }
}
