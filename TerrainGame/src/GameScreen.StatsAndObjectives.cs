/*
 * Builds the side panel's Players page, objective lists, on-board objective markers, the
 * objectives window and mine descriptions from the live Engine state. StatGroups defines
 * per-player statistic rows as lambdas. BuildMapPage creates one title label and a fixed set of
 * hidden row labels per player, storing them in _statLabels for later filling. Objective text is
 * produced by BuildObjectiveList, which is shared by the panel tab (FillObjectives) and the modal
 * window. RefreshObjectives keeps the tab, board highlights and floating Label3D titles in step with
 * each objective's current step. AnnounceObjective calls RefreshObjectives after a step completes,
 * so the markers move on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terrain.Core;
using Godot;

namespace Terrain.Game;

public partial class GameScreen : Node
{
    /// <summary>
    /// Returns statistic rows, each an array of items whose lambdas are evaluated per player at
    /// display time. Which rows exist depends on state at the moment of the call: objective rows
    /// appear only when the map has objectives, and token rows only when some player used tokens.
    /// </summary>
    private List<StatItem[]> StatGroups()
    {
        var groups = new List<StatItem[]>
        {
            new[] { new StatItem("stats.team", p => p.Nation == Nation.Ukraine ? Localization.T("nation.team.Ukraine") : Localization.T("nation.team.Russia")),
                    new StatItem("stats.controller", ControllerText) },
            new[] { new StatItem("stats.budget", BudgetText) },
            new[] { new StatItem("stats.units", UnitCountText),
                    new StatItem("stats.buildings", BuildingCountText) },
            new[] { new StatItem("stats.kills", p => p.Kills.ToString()), new StatItem("stats.losses", p => p.Losses.ToString()),
                    new StatItem("stats.captures", p => p.Captures.ToString()) },
        };
        // Adds either nothing or two rows: the objective count and the comma-joined titles of
        // solved objectives.
        groups.AddRange(Engine.Objectives.Count == 0
            ? Array.Empty<StatItem[]>()
            : new[] { new StatItem[] { new("stats.objectives", StepsText) },
                      new StatItem[] { new("stats.objectives_done", SolvedObjectivesText) } });
        // The average turn shows a dash for a player with no turns played yet, rather than
        // dividing by zero.
        groups.Add(new[] { new StatItem("stats.turns", TurnCountText),
            new StatItem("stats.average_turn", TurnAverageText) });
        groups.Add(new[] { new StatItem("stats.think", ThinkTimeText) });
        // Token statistics appear for everyone as soon as any single player has a non-zero input
        // or output token count.
        var withTokens = Engine.Players.Any(p => TokensOf(p.Index) != null);
        if (withTokens)
        {
            groups.Add(new[] { new StatItem("stats.tokens_in", TokensInText), new StatItem("stats.tokens_out", TokensOutText),
                new StatItem("stats.tokens_rate", TokenRateText) });
        }
        return groups;
    }

    /// <summary>
    /// Eliminated players keep their name with a localized suffix after an en dash, e.g. "Name –
    /// eliminated".
    /// </summary>
    private static string StatName(PlayerState player)
        => player.Eliminated ? $"{player.Name} – {Localization.T("stats.eliminated")}" : player.Name;

    /// <summary>
    /// Builds the map header, map facts and one stats box per player, in Engine.Players order, so
    /// _statLabels indices match player order.
    /// </summary>
    private void BuildMapPage(VBoxContainer column)
    {
        _mapPage = Page(8);
        column.AddChild(_mapPage);
        _mapTitle = PageTitle();
        _mapTitle.Text = Localization.MapName(_map);
        _mapPage.AddChild(_mapTitle);
        _mapInfo = Page(2);
        _mapPage.AddChild(_mapInfo);
        Line(Localization.T("map.info.size"), $"{_map.Width} \u00d7 {_map.Height}", _mapInfo);
        // Counts players per nation for the summary, e.g. two Ukraine players and one Russia
        // player give "3 (2 … · 1 …)".
        var teams = Engine.Players.GroupBy(p => p.Nation)
            .Select(g => $"{g.Count()} {Localization.T($"nation.team.{g.Key}")}");
        Line(Localization.T("map.info.players"), $"{Engine.Players.Count} ({string.Join(" \u00b7 ", teams)})", _mapInfo);
        // The objective count label is only created when objectives exist and is left empty here;
        // other code fills it.
        if (Engine.Objectives.Count > 0)
        {
            _objectiveCount = new Label();
            _mapInfo.AddChild(_objectiveCount);
        }
        _statsPage = Page(0);
        _mapPage.AddChild(_statsPage);
        // Cleared before rebuilding so repeated builds do not accumulate stale label tuples.
        _statLabels.Clear();
        foreach (var player in Engine.Players)
        {
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 0);
            var header = new HBoxContainer();
            header.AddThemeConstantOverride("separation", 8);
            header.AddChild(new ColorRect { Color = new Color(player.Color), CustomMinimumSize = new Vector2(18, 18), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
            var title = new Label { ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            title.AddThemeFontSizeOverride("font_size", 19);
            header.AddChild(title);
            box.AddChild(header);
            // Each player gets as many row labels as StatGroups returns at build time plus two
            // more. All start hidden, and the count does not change afterwards.
            var rows = new Label[StatGroups().Count + 2];
            for (var i = 0; i < rows.Length; i++)
            {
                rows[i] = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
                rows[i].AddThemeFontSizeOverride("font_size", 15);
                box.AddChild(rows[i]);
            }
            _statLabels.Add((title, rows));
            _statsPage.AddChild(box);
            _statsPage.AddChild(new Control { CustomMinimumSize = new Vector2(0, 10) });
        }
        // A trailing hint label sits directly under the stats page rather than inside a player
        // box.
        var free = new Label { Text = Localization.T("panel.nothing"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        free.AddThemeColorOverride("font_color", new Color("#8fa3b2"));
        free.AddThemeFontSizeOverride("font_size", 14);
        _statsPage.AddChild(free);
    }

    /// <summary>
    /// Fills each player's box on the Players page: the name as the title, then one "Key: value"
    /// row per statistic group, and a last row naming a language model's failure. Rows left over
    /// stay hidden, so groups that appear later, such as the tokens, still find a label.
    /// </summary>
    private void UpdateStats()
    {
        var groups = StatGroups();
        foreach (var player in Engine.Players)
        {
            var (title, rows) = _statLabels[player.Index];
            title.Text = StatName(player);
            // Items of one group share a row, separated by a middle dot.
            var lines = groups.Select(group => string.Join(" \u00b7 ",
                group.Select(item => $"{Localization.T(item.Key)}: {item.Value(player)}"))).ToList();
            if (_llmFailures.TryGetValue(player.Index, out var failure))
                lines.Add(Localization.T("stats.llm_failed", failure));
            for (var i = 0; i < rows.Length; i++)
            {
                rows[i].Text = i < lines.Count ? lines[i] : "";
                rows[i].Visible = i < lines.Count;
            }
        }
    }


    /// <summary>
    /// Resets the panel to its empty state after an inspection ends.
    /// </summary>
    private void ShowNothing()
    {
        // Computed before ClearPanel and the flag resets, which would otherwise erase the
        // information. The Objectives tab is kept only when it was already open and nothing was
        // being inspected; every other case falls back to the Map tab with the player statistics.
        var keepObjective = _tab == PanelTab.Objectives && !_hasItem && !_hasTerrain;
        ClearPanel();
        _inspectedUnit = null;
        _inspectedHex = null;
        _hasItem = false;
        FillTerrain(null);
        ShowTab(keepObjective ? PanelTab.Objectives : PanelTab.Map);
        UpdateStats();
    }

    /// <summary>Whether Objectives is the selected HUD panel (fixture).</summary>
    public bool ObjectivesTabVisibleForTest => _objectiveBox?.Visible == true;

    /// <summary>Whether Players (map and stats) is the selected HUD panel (fixture).</summary>
    public bool PlayersTabVisibleForTest => _mapPage.Visible;

    /// <summary>
    /// Lists finished objective titles for a nation, or an en dash when none are done.
    /// </summary>
    private string SolvedObjectives(Nation nation)
    {
        var solved = Engine.ObjectivesOf(nation).Where(Engine.IsObjectiveDone).Select(o => Localization.ObjectiveTitle(o.Key)).ToList();
        return solved.Count == 0 ? "\u2013" : string.Join(", ", solved);
    }

    /// <summary>The statistics panel's visible text (test fixture).</summary>
    public string StatsText
    {
        get
        {
            // Returns empty text when the page was never built or its node has been freed.
            if (_statsPage is not { } items || !GodotObject.IsInstanceValid(items)) return "";
            // Walks each player box and flattens the header row so the title label is included.
            // The ColorRect is dropped by the Label filter. The hint label is a direct Label
            // child, not a VBoxContainer, so it is excluded.
            return string.Join("\n", items.GetChildren(false).OfType<VBoxContainer>()
                .SelectMany(box => box.GetChildren(false).SelectMany(c => c is HBoxContainer row
                    ? row.GetChildren(false) : new Godot.Collections.Array<Node> { c }))
                .OfType<Label>().Select(l => l.Text));
        }
    }

    /// <summary>
    /// Objectives are shown for the Viewer's player when one is set, otherwise for the player whose
    /// turn it is.
    /// </summary>
    private Nation ObjectiveNation => Engine.Players[Viewer ?? Engine.CurrentPlayer.Index].Nation;

    /// <summary>
    /// A null domain means the step accepts any domain.
    /// </summary>
    private static string DomainText(Domain? domain)
        => domain is null ? Localization.T("objective.any") : Localization.T($"domain.{domain}");

    /// <summary>The goal line of an objective step in the player's language.</summary>
    public string StepText(ObjectiveStep step) => step.Goal switch
    {
        ObjectiveGoal.Capture => Localization.T("objective.goal.Capture", Engine.BuildingAt(step.Hex) is { } target ? Localization.T($"building.{target.Kind}") : "?"),
        ObjectiveGoal.Occupy => Localization.T("objective.goal.Occupy", DomainText(step.Domain)),
        ObjectiveGoal.Secure => Localization.T("objective.goal.Secure", step.Radius, DomainText(step.Domain)),
        ObjectiveGoal.ClearMines => Localization.T("objective.goal.ClearMines", step.Radius),
        _ => Localization.T($"objective.goal.{step.Goal}"),
    };

    /// <summary>
    /// Rebuilds the Objectives tab contents from scratch.
    /// </summary>
    private void FillObjectives()
    {
        if (_objectiveBox is not { } box || !GodotObject.IsInstanceValid(box)) return;
        foreach (var node in box.GetChildren(false))
        {
            // Children are detached before QueueFree so the new list is not mixed with nodes still
            // awaiting deletion at frame end.
            box.RemoveChild(node);
            node.QueueFree();
        }
        BuildObjectiveList(box, ObjectiveNation, withOpponent: true);
    }

    /// <summary>Fills a list with our objectives; optionally also the enemy's.</summary>
    private void BuildObjectiveList(VBoxContainer box, Nation ours, bool withOpponent)
    {
        // Local helper that appends one wrapped, sized and coloured label to the target box.
        void Text(string t, int size, string color)
        {
            var l = new Label { Text = t, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            l.AddThemeFontSizeOverride("font_size", size);
            l.AddThemeColorOverride("font_color", new Color(color));
            box.AddChild(l);
        }
        Text(Localization.T("objective.title") + " \u2013 " + Localization.T($"nation.team.{ours}"), 19, "#f0f4f6");
        foreach (var objective in Engine.ObjectivesOf(ours))
        {
            // at is the number of completed steps and therefore the index of the current step. An
            // unfinished objective is labelled "step at+1 of Count".
            var at = Engine.StepsDone(objective);
            var state = Engine.IsObjectiveDone(objective) ? Localization.T("objective.done") : Localization.T("objective.step", at + 1, objective.Steps.Count);
            Text(Localization.ObjectiveTitle(objective.Key) + " (" + state + ")", 16, Engine.IsObjectiveDone(objective) ? "#6fcf7f" : "#ffd24a");
            var story = Localization.ObjectiveText(objective.Key);
            if (story is not null) Text(story, 13, "#8fa3b2");
            for (var i = 0; i < objective.Steps.Count; i++)
            {
                var step = objective.Steps[i];
                // Step colours: done steps green, the current step amber, later steps grey. With 3
                // steps and at = 1, step 1 is green, step 2 amber and step 3 grey.
                var color = i < at ? "#6fcf7f" : i == at ? "#ffd24a" : "#8c979e";
                // The reward is shown only for steps not yet done, so step 1 in that example has
                // no reward suffix.
                var reward = i < at ? "" : " – " + Localization.T("objective.reward", step.Reward);
                Text($"{i + 1}. {StepText(step)}{reward}", 14, color);
            }
            box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });
        }
        if (!withOpponent) return;

        // The opponent is Russia when we are Ukraine and Ukraine for any other nation. Only the
        // opponent's titles are listed, not their steps.
        var other = ours == Nation.Ukraine ? Nation.Russia : Nation.Ukraine;
        Text(Localization.T("objective.theirs") + " (" + Localization.T($"nation.team.{other}") + "): "
            + string.Join(", ", Engine.ObjectivesOf(other).Select(o => Localization.ObjectiveTitle(o.Key))), 13, "#c9a0a0");
    }

    /// <summary>Objective spots and areas are highlighted on our map.</summary>
    private void RefreshObjectives()
    {
        FillObjectives();
        // spots holds current step hexes, areas holds ring hexes, and alive holds the ids of
        // objectives that still have a current step.
        var spots = new List<HexCoord>();
        var areas = new List<HexCoord>();
        var alive = new HashSet<string>();
        // Once a winner exists, nothing is collected, so every title below is freed and both
        // highlights are cleared.
        if (Engine.Winner is null)
            foreach (var objective in Engine.ObjectivesOf(ObjectiveNation))
            {
                // Objectives without a current step (finished ones) get no marker and lose their
                // title.
                if (Engine.CurrentStep(objective) is not { } step) continue;
                spots.Add(step.Hex);
                // Only hexes at exactly Radius distance are added, giving a ring outline rather
                // than a filled area. With Radius 2, hexes at distance 1 are not marked.
                if (step.Radius > 0) areas.AddRange(_map.AllHexes().Where(h => h.DistanceTo(step.Hex) == step.Radius));
                alive.Add(objective.Id);
                // Titles are cached per objective id and reused, so refreshing moves and relabels
                // them instead of recreating them.
                if (!_objectiveTitles.TryGetValue(objective.Id, out var title))
                {
                    _objectiveTitles[objective.Id] = title = new Label3D
                    {
                        Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, RenderPriority = 4,
                        FontSize = 40, OutlineSize = 10, PixelSize = 0.006f, Modulate = new Color("#ffd24a"),
                        OutlineModulate = new Color(0, 0, 0, 0.85f)
                    };
                    AddChild(title);
                }
                // Shows progress as the next step's number, e.g. 1 of 3 steps done gives "Title
                // 2/3".
                title.Text = $"{Localization.ObjectiveTitle(objective.Key)} {Engine.StepsDone(objective) + 1}/{objective.Steps.Count}";
                title.Position = StandingPoint(step.Hex) + Vector3.Up * 1.5f;
            }
        // Iterates a copy because entries are removed from the dictionary inside the loop.
        foreach (var (id, title) in _objectiveTitles.ToList())
            if (!alive.Contains(id)) { title.QueueFree(); _objectiveTitles.Remove(id); }
        // Distinct removes hexes shared by several objectives or overlapping rings.
        _board.SetHighlight(HighlightKind.Objective, spots.Distinct().ToList());
        _board.SetHighlight(HighlightKind.ObjectiveArea, areas.Distinct().ToList());
    }

    /// <summary>Objective spots on the board (for tests).</summary>
    public int ObjectiveMarkCount => _board.HighlightCount(HighlightKind.Objective);

    /// <summary>Objective point labels above the map (fixture).</summary>
    public IReadOnlyCollection<string> ObjectiveTitlesForTest => _objectiveTitles.Values.Select(t => t.Text).ToList();

    /// <summary>The own objective lines (for tests).</summary>
    public string ObjectivesText
    {
        get
        {
            // Only direct Label children are read, so spacer controls are skipped.
            if (_objectiveBox is not { } box || !GodotObject.IsInstanceValid(box)) return "";
            return string.Join("\n", box.GetChildren(false).OfType<Label>().Select(l => l.Text));
        }
    }

    /// <summary>
    /// Reacts to a completed objective step with sound, floating text and a toast, then refreshes
    /// the markers to the next step.
    /// </summary>
    private void AnnounceObjective(ObjectiveStepCompletedEvent e)
    {
        // First throws if the event names an objective id that Engine.Objectives does not contain.
        var objective = Engine.Objectives.First(o => o.Id == e.ObjectiveId);
        var step = objective.Steps[e.Step];
        var title = Localization.ObjectiveTitle(objective.Key);
        // Our own completions show the summed reward across all reward entries in amber. An enemy
        // completion shows the objective title in a reddish colour and no reward.
        var mine = e.Nation == ObjectiveNation;
        var message = mine
            ? Localization.T("objective.completed", title, e.Step + 1, e.Rewards.Values.Sum())
            : Localization.T("objective.enemy_completed", title, e.Step + 1);
        _main.Audio.Play("capture");
        FloatText(StandingPoint(step.Hex) + Vector3.Up * 1.8f, mine ? $"+{e.Rewards.Values.Sum()}" : title,
            new Color(mine ? "#ffd24a" : "#ff8a70"), 56);
        Toast(message);
        // Runs after the announcement so the floating text is placed at the completed step's hex
        // before the markers move on.
        RefreshObjectives();
    }

    /// <summary>The objectives window while it is shown.</summary>
    public PanelContainer? ObjectivesWindow { get; private set; }

    /// <summary>
    /// Opens a modal listing our own objectives without the opponent line. The window is anchored
    /// at screen centre.
    /// </summary>
    private void ShowObjectivesWindow()
    {
        // The offsets make the window 480 px wide, shifted 90 px left of centre, and 580 px tall,
        // centred vertically.
        var window = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -330, OffsetRight = 150, OffsetTop = -290, OffsetBottom = 290
        };
        _hudRoot.AddChild(window);
        ObjectivesWindow = window;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        window.AddChild(box);
        var title = new Label { Text = Localization.T("objective.start.title"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        title.AddThemeFontSizeOverride("font_size", 24);
        title.AddThemeColorOverride("font_color", Look.Amber);
        box.AddChild(title);
        box.AddChild(new Label { Text = Localization.T("objective.start.text"), AutowrapMode = TextServer.AutowrapMode.WordSmart });
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 2);
        scroll.AddChild(content);
        box.AddChild(scroll);
        BuildObjectiveList(content, ObjectiveNation, withOpponent: false);
        var button = new Button { Text = Localization.T("objective.start.ok"), CustomMinimumSize = new Vector2(0, 44) };
        // The OK button frees the window and clears ObjectivesWindow, so that property is non-null
        // only while the window is shown.
        button.Pressed += () => { _main.Audio.Play("click"); window.QueueFree(); ObjectivesWindow = null; };
        box.AddChild(button);
        // The window is registered in _windows before ApplyTransparency runs, so the new window is
        // included.
        _windows.Add(window);
        ApplyTransparency();
    }

    /// <summary>
    /// Only water mines resolve to a catalog unit type, chosen by the owner's nation prefix plus
    /// "_navalmine". Land mines, or a missing catalog entry, give null.
    /// </summary>
    private UnitType? WaterMineType(MineState mine)
        => mine.Water && Engine.Catalog.TryGetValue((Engine.Players[mine.Owner].Nation == Nation.Ukraine
            ? "ua" : "ru") + "_navalmine", out var type) ? type : null;

    /// <summary>
    /// Uses the naval mine unit name when a type resolves, otherwise the generic mine name.
    /// </summary>
    private string MineName(MineState mine) => WaterMineType(mine) is { } type ? Localization.UnitName(type) : Localization.T("mine.full_name");

    /// <summary>Shows a mine's special (model or ally marker on the cell).</summary>
    private void ShowMineProperties(Control host, MineState mine, bool pictures, string? status)
    {
        // Stats come from the shared Rules entries for water or land mines, not from a per-mine
        // record.
        var water = mine.Water;
        var special = water ? Rules.WaterMine : Rules.LandMine;
        var owner = Engine.Players[mine.Owner];
        var type = WaterMineType(mine);
        if (pictures)
        {
            // Land mines use the mine portrait, keeping the current texture if none is loaded.
            // Naval mines use the unit portrait tinted with the owner's colour.
            _portrait.Texture = type is null ? _main.Portraits.Mine ?? _portrait.Texture : _main.Portraits.Unit(type, owner.Color);
            _portrait.Visible = true;
            AddPortraitFlag(owner.Nation);
            AddPortraitBadge(water ? Domain.Water : Domain.Land, owner.Color);
        }
        Line(Localization.T("panel.class"), Localization.T(water ? "class.NavalMine" : "mine.name"), host);
        if (status is not null) host.AddChild(new Label { Text = status });
        host.AddChild(PierceBlastRow(Localization.T("panel.damage"), special.PierceDamage, special.BlastDamage,
            Localization.T("panel.pierce_damage"), Localization.T("panel.blast_damage")));
        Line(Localization.T("panel.range"), special.DamageRadius.ToString(), host);
        host.AddChild(TargetRow(water ? TargetDomains.Water : TargetDomains.Land, canAttack: true));
        Line(Localization.T("panel.move"), special.TravelRange.ToString(), host);
        Line(Localization.T("panel.weight"), special.Weight.ToString(), host);
        host.AddChild(SourceLink(special.Source));
        // When no naval mine type resolves, the photo falls back to the "mine_tm62" id.
        if (pictures) AddPhoto(type?.Id ?? "mine_tm62");
    }

    /// <summary>
    /// Builds a row that shows the label, then a pierce icon with its value, an 8 px gap, and a
    /// blast icon with its value.
    /// </summary>
    private static HBoxContainer PierceBlastRow(string label, int pierce, int blast, string pierceTooltip, string blastTooltip)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new Label { Text = label + ":" });
        row.AddChild(Icon("pierce", ModelPickRadius, pierceTooltip, new Color("#9fd0ef")));
        row.AddChild(new Label { Text = pierce.ToString() });
        row.AddChild(new Control { CustomMinimumSize = new Vector2(8, 0) });
        row.AddChild(Icon("blast", ModelPickRadius, blastTooltip, new Color("#ffb066")));
        row.AddChild(new Label { Text = blast.ToString() });
        return row;
    }

    /// <summary>
    /// Convenience overload that takes the targets and attack ability from a unit type.
    /// </summary>
    private static HBoxContainer TargetRow(UnitType type) => TargetRow(type.Targets, type.CanAttack);

    /// <summary>
    /// Shows one icon each for land, air and sea, marked allowed or not.
    /// </summary>
    private static HBoxContainer TargetRow(TargetDomains targets, bool canAttack)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new Label { Text = Localization.T("panel.attacks") });
        foreach (var domain in new[] { Domain.Land, Domain.Air, Domain.Water })
        {
            // A domain is allowed only when the unit can attack at all and its flag is set in
            // targets, so canAttack false marks all three as not allowed.
            var allowed = canAttack && (targets & DomainFlag(domain)) != 0;
            var tooltip = Localization.T("panel.can_attack", Localization.T($"domain.{domain}"), Localization.T(allowed ? "panel.yes" : "panel.no"));
            row.AddChild(DomainIcon.ForTarget(domain, allowed, 24f, tooltip));
        }
        // Units that cannot attack also get a grey explanatory label after the icons.
        if (!canAttack)
        {
            var none = new Label { Text = Localization.T("panel.no_attack") };
            none.AddThemeColorOverride("font_color", new Color("#8fa3b2"));
            row.AddChild(none);
        }
        return row;
    }

    /// <summary>
    /// Maps a domain to its target flag. Any domain other than Land or Air maps to Water.
    /// </summary>
    private static TargetDomains DomainFlag(Domain domain) => domain switch
    {
        Domain.Land => TargetDomains.Land,
        Domain.Air => TargetDomains.Air,
        _ => TargetDomains.Water,
    };
}
