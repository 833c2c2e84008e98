/*
 * Builds the lobby's player rows and turns the user's selections back into a session setup. Every
 * selector lists the same Choices in a fixed order: humans first, then the single Simple AI, then
 * each LLM configuration. Selector positions therefore map directly to Choices indices. BuildCards
 * must run before Select or Collect, because it fills Rows. Collect validates the LLM choices,
 * numbers duplicate names and returns the players, their stored form and the LLM players keyed by
 * row position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;

namespace Terrain.Game;

/// <summary>
/// One row per map slot: colour picker, player slot selector and in-game nation label.
/// The selector lists every human, Simple AI and configured LLM; HumanId / LlmConfigId
/// in StoredPlayerConfig indicate a fixed human or LLM player.
/// </summary>
public sealed class PlayerSlots
{
    private readonly Main _main;
    private readonly List<StoredHuman> _humans;
    /// <summary>
    /// Both lists are loaded once in the constructor; IndexOf, BaseName and SimpleAiIndex depend on
    /// their order matching Choices, so they must not be changed afterwards.
    /// </summary>
    private readonly List<StoredLlmConfig> _llms;
    public sealed record Row(
        int Slot,
        Nation Nation,
        ColorPickerButton Color,
        OptionButton Player,
        Label NationLabel,
        PanelContainer? Card = null);
    /// <summary>
    /// Rows in slot order; the card form adds the card and labels to each row.
    /// </summary>
    public List<Row> Rows { get; } = new List<Row>();

    public PlayerSlots(Main main)
    {
        _main = main;
        _humans = main.Database.LoadHumans();
        _llms = main.Database.LoadLlmConfigs();

        // The order here defines the index layout. For example, with 2 humans and 3 LLM
        // configurations, humans are 0–1, Simple AI is 2 and the LLMs are 3–5.
        List<PlayerChoice> choices = new List<PlayerChoice>();
        choices.AddRange(_humans.Select(h => new PlayerChoice(ControllerType.Human, h.Id, null, h.Name)));
        choices.Add(new PlayerChoice(ControllerType.SimpleAi, null, null, Localization.T("controller.SimpleAi")));
        choices.AddRange(_llms.Select(c => new PlayerChoice(ControllerType.LlmAi, null, c.Id, LlmConfigDialog.Describe(c))));
        Choices = new ReadOnlyCollection<PlayerChoice>(choices);
    }

    public IReadOnlyList<PlayerChoice> Choices { get; }

    /// <summary>
    /// Index of the Simple AI item; humans come first in the list.
    /// </summary>
    private int SimpleAiIndex => _humans.Count;

    /// <summary>
    /// Horizontal card per slot with the nation label, colour picker and player selector.
    /// </summary>
    public VBoxContainer BuildCards(GameMap map, Func<int, StoredPlayerConfig?> stored)
    {
        VBoxContainer cards = new VBoxContainer();
        cards.AddThemeConstantOverride("separation", 8);
        // Rows are appended in map.Players order; Select later treats its slot argument as a
        // position in Rows.
        foreach (MapPlayerSlot slot in map.Players)
        {
            (Label nation, ColorPickerButton color, OptionButton player) = CreateControls(slot, stored(slot.Index));
            // Stop makes the card itself receive mouse events rather than letting them pass
            // through.
            PanelContainer card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
            HBoxContainer row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            card.AddChild(row);
            nation.CustomMinimumSize = new Vector2(130, 0);
            nation.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(nation);
            color.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(color);
            player.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(player);
            cards.AddChild(card);
            Rows.Add(new Row(slot.Index, slot.Nation, color, player, nation, card));
        }
        return cards;
    }

    private (Label Nation, ColorPickerButton Color, OptionButton Player) CreateControls(MapPlayerSlot slot, StoredPlayerConfig? saved)
    {
        Label nation = new Label { Text = Localization.T($"nation.{slot.Nation}") };
        // A saved colour overrides the slot's default colour.
        ColorPickerButton color = new ColorPickerButton
        {
            Color = new Color(saved?.Color ?? slot.DefaultColor),
            EditAlpha = false,
            CustomMinimumSize = new Vector2(72, 32),
        };
        OptionButton player = new OptionButton { ClipText = true, CustomMinimumSize = new Vector2(220, 0), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        foreach (PlayerChoice choice in Choices)
        {
            player.AddItem(choice.Label);
        }
        // Items must already be added before Selected is set, so the index returned by IndexOf
        // exists.
        player.Selected = IndexOf(saved, slot.Index);

        return (nation, color, player);
    }

    /// <summary>
    /// Index of a saved slot's choice, defaulting to the Simple AI when it is no
    /// longer available (for instance the configuration was deleted).
    /// </summary>
    /// <returns>Index in the choice list, or the Simple AI index when not found</returns>
    private int IndexOf(StoredPlayerConfig? stored, int slot)
    {
        // With a null stored config, the default arm applies. A saved LLM whose configuration is
        // at position 1, with 2 humans, maps to 2 + 1 + 1 = 4. A human or LLM that is no longer
        // listed gives -1, which falls back to the Simple AI below.
        int index = stored?.Controller switch
        {
            ControllerType.Human => _humans.FindIndex(h => h.Id == stored.HumanId),
            ControllerType.LlmAi => _llms.FindIndex(c => c.Id == stored.LlmConfigId) is var found && found >= 0 ? SimpleAiIndex + 1 + found : -1,
            ControllerType.SimpleAi => SimpleAiIndex,
            // The first slot without a saved configuration is offered to the first human.
            _ => slot == 0 && _humans.Count > 0 ? 0 : SimpleAiIndex,
        };
        return index < 0 ? SimpleAiIndex : index;
    }

    /// <summary>
    /// Choice name without the duplicate-number suffix added per game.
    /// </summary>
    private string BaseName(PlayerChoice choice) => choice.Controller switch
    {
        ControllerType.Human => _humans.First(h => h.Id == choice.HumanId).Name,
        ControllerType.LlmAi => _llms.First(l => l.Id == choice.LlmConfigId).Name,
        _ => choice.Label,
    };

    /// <summary>
    /// Base name the slot's player gets in this game, without the duplicate-number suffix.
    /// </summary>
    public string NameOf(Row row) => BaseName(ChoiceOf(row));

    /// <summary>
    /// Clamp maps a Selected of -1 (nothing chosen) to index 0. Choices always holds the Simple AI,
    /// so Count - 1 is never negative.
    /// </summary>
    public PlayerChoice ChoiceOf(Row row) => Choices[Math.Clamp(row.Player.Selected, 0, Choices.Count - 1)];

    /// <summary>
    /// Returns null for human and Simple AI choices, whose LlmConfigId matches no configuration.
    /// </summary>
    public StoredLlmConfig? ConfigOf(Row row) => _llms.FirstOrDefault(c => c.Id == ChoiceOf(row).LlmConfigId);

    /// <summary>
    /// Select the first choice matching the condition.
    /// </summary>
    public void Select(int slot, Func<PlayerChoice, bool> match)
    {
        // The first matching choice wins; with no match, the row keeps its current selection.
        int index = Choices.ToList().FindIndex(c => match(c));
        if (index >= 0)
        {
            Rows[slot].Player.Selected = index;
        }
    }

    /// <summary>
    /// Collect the lobby configuration and the LLM players of a started session. Several
    /// players may be built from the same LLM configuration: its base name gets the
    /// session-local duplicate-number suffix used for the conversation names, and the view
    /// repeats the suffix next to the configuration description.
    /// </summary>
    /// <returns>Slot configuration and LLM players, or the validation error kept as is</returns>
    public (SlotSelection? Selection, string? Error) Collect()
    {
        // Every LLM choice is checked before anything is built, so the first configuration with an
        // empty model aborts with its error and no partial result.
        List<PlayerChoice> choices = Rows.Select(ChoiceOf).ToList();
        foreach (PlayerChoice choice in choices.Where(c => c.LlmConfigId is not null))
        {
            StoredLlmConfig config = _llms.First(l => l.Id == choice.LlmConfigId);
            if (config.Model.Length == 0)
            {
                return (null, Localization.T("llm.need_model", config.Name));
            }
        }

        // Any base name used by more than one slot gets a suffix on every occurrence. For example,
        // three "Bot" slots become "Bot #1", "Bot #2" and "Bot #3", while a unique name keeps no
        // suffix. Different configurations with the same name are numbered here too.
        List<string> bases = choices.Select(BaseName).ToList();
        HashSet<string> shared = bases
            .GroupBy(n => n)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        Dictionary<string, int> counters = new Dictionary<string, int>();
        List<PlayerConfig> players = new List<PlayerConfig>();
        List<StoredPlayerConfig> stored = new List<StoredPlayerConfig>();
        Dictionary<int, LlmPlayer> llms = new Dictionary<int, LlmPlayer>();
        Dictionary<long, int> templateCounters = new Dictionary<long, int>();
        // Separately from the names, each LLM configuration used by several slots numbers its
        // description per configuration id. These numbers are counted independently of the name
        // counters.
        HashSet<long> sharedTemplates = choices
            .Where(c => c.LlmConfigId.HasValue)
            .GroupBy(c => c.LlmConfigId!.Value)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        foreach ((Row row, PlayerChoice choice, int index) in Rows.Select((row, i) => (row, choices[i], i)))
        {
            // The assignment inside the interpolation increments the counter and yields its new
            // value, so numbering starts at 1 for each shared base name.
            string name = shared.Contains(bases[index]) ? $"{bases[index]} #{counters[bases[index]] = counters.GetValueOrDefault(bases[index]) + 1}" : bases[index];
            // ToHtml(false) leaves out alpha, giving six hex digits behind the "#".
            string color = $"#{row.Color.Color.ToHtml(false)}";
            players.Add(new PlayerConfig(name, row.Nation, color, choice.Controller));
            stored.Add(new StoredPlayerConfig(name, color, choice.Controller, choice.LlmConfigId, choice.HumanId));
            // Only LLM choices carry a configuration id; human and Simple AI rows add no
            // LlmPlayer.
            if (choice.LlmConfigId is { } id)
            {
                StoredLlmConfig config = _llms.First(c => c.Id == id);
                string description = LlmConfigDialog.Describe(config);
                if (sharedTemplates.Contains(id))
                {
                    description += $" #{templateCounters[id] = templateCounters.GetValueOrDefault(id) + 1}";
                }
                // The LlmPlayer is keyed by row position, and the stored value for the
                // configuration id is loaded through _main.Secrets for each player built from it.
                llms[index] = new LlmPlayer(new LlmSettings(config.Provider, config.Url, _main.Secrets.Load(id), config.Model, config.Reasoning, config.MoveReasoning, config.Parallel), description, config.Strategy);
            }
        }

        // On success the error is always null; on failure Collect returned earlier with a null
        // selection.
        return (new SlotSelection(players, stored, llms), null);
    }
}
