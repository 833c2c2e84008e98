/*
 * Runs a human player's planning turn and the animated replay of a finished round on the game
 * screen. BeginHumanPlanning makes a PlanSession the live board, applies any stored resume steps,
 * shows queued refusal notices and clears Busy. ConfirmPlanAsync and ResetPlanAsync both wait out
 * running animations before acting, and confirming completes the TaskCompletionSource the round is
 * awaiting. NoteFailures collects refusals per player for ShowFailures at that player's next turn.
 * For the replay, ReplayUnits and StrikeStories pick the human units and drone strikes worth
 * replaying from the execution records, and ReplayStrikeAsync and ReplayAsync rewind units along
 * their planned ways and then play the shots and moves again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

/// <summary>
/// The game screen: board view, HUD, planning flow and the animated replay of a round.
/// </summary>
public partial class GameScreen : Node
{
    void BeginHumanPlanning(PlanSession session, TaskCompletionSource done)
    {
        // If the screen is gone, done is completed at once so whoever awaits it still continues.
        if (!Alive) { done.TrySetResult(); return; }
        _plan = session;
        _planDone = done;
        _executing = false;
        _waiting = new List<int>();
        _statusPlayer = session.Player;
        // The stored steps are removed as they are run, so a later planning phase for the same
        // player does not apply them again; this happens before Engine and the view are synced to
        // the session board.
        if (_resumeSteps.Remove(session.Player, out var steps))
            foreach (var step in steps) session.Run(step);
        // Engine now points at the session's board, so everything drawn afterwards shows the plan
        // in progress.
        Engine = session.Board;
        _lastHuman = session.Player;
        _turnPlayer = session.Player;
        _turnStartedUsec = Time.GetTicksUsec();
        _turnAsideUsec = 0;
        ClearSelection();
        SyncWithEngine(null, null);
        // Shows the refusals NoteFailures stored for this player and drops them from the queue.
        ShowFailures(session.Player);
        var human = Engine.Players[session.Player];
        Toast(human.Name + " – " + Localization.T($"hud.phase.{session.Phase}"));
        _main.Audio.Play("turn_gong");
        TurnNotifier.TurnStarted(GetTree(), human.Name, Localization.T($"hud.phase.{session.Phase}"));
        FocusOnPlayer(human);
        ShowNothing();
        // Busy is cleared only after the view matches the session, so input starts on a synced
        // board.
        Busy = false;
        UpdateHud();
    }

    /// <summary>The plan is final: hand it over to the round.</summary>
    async Task ConfirmPlanAsync()
    {
        // _confirming blocks a second Confirm, and a Reset, while the first confirm is still
        // awaiting animations.
        if (_plan == null || _planDone == null || _confirming) return;
        _confirming = true;
        Busy = true; UpdateHud();
        await _animations; //wait out the last preview
        _confirming = false;
        // The await may outlast the screen or the plan, so the guards are checked again.
        if (!Alive || _plan == null || _planDone == null) return;
        _main.Audio.Play("click");
        // done and player are copied before _plan and _planDone are cleared; done is completed
        // last, so the round resumes only after the turn is closed here.
        var done = _planDone;
        var player = _plan.Player;
        // Each mine set off in this plan is remembered as a (unit, hex) pair.
        foreach (var blast in _plan.MinesSetOff) _blastsSeen.Add((blast.UnitId, blast.Hex));
        HideFailures();
        CloseTurn();
        // _plan is cleared before RefreshWaiting so that its status-line branch runs for this
        // screen.
        _plan = null;
        _planned.Add(player);
        RefreshWaiting(player);
        _planDone = null;
        ClearSelection();
        _buildDialog.Visible = false;
        Busy = true; //until the finish arrives (possibly immediately)
        ShowNothing(); UpdateHud();
        done.TrySetResult();
    }

    /// <summary>Who still has to hand in a plan, and whose name the status line shows meanwhile.</summary>
    void RefreshWaiting(int? excluded = null)
    {
        if (_round == null || !Alive) return;
        // Players whose plans are still Planning, minus the excluded player and the one planning
        // on this screen.
        _waiting = _round.Plans
            .Where(p => p.Status == PlanStatus.Planning && p.PlayerIndex != excluded && p.PlayerIndex != _plan?.Player)
            .Select(p => p.PlayerIndex)
            .ToList();
        // While a plan is open or the round is executing, the status line keeps its current
        // player.
        if (_plan != null || _executing) return;
        var others = _round.Plans.Select(p => p.PlayerIndex).Where(i => i != excluded).ToList();
        // Picks the first waiting player, else the first non-human among the others, else the
        // first other player. The Cast to int? makes an empty match yield null rather than 0, so
        // ?? can fall through. Example: plans for 0 (human), 1 (AI), 2 (human), excluded 0, none
        // waiting → 1. If there are no others at all, _statusPlayer stays.
        _statusPlayer = _waiting.Count > 0
            ? _waiting[0]
            : others.Where(i => Engine.Players[i].Controller != ControllerType.Human).Cast<int?>().FirstOrDefault()
              ?? others.FirstOrDefault(_statusPlayer);
        UpdateHud();
    }

    /// <summary>The names of the players still planning (tests).</summary>
    public string WaitingNamesForTest => string.Join(", ", _waiting.Select(i => Engine.Players[i].Name));

    async Task ResetPlanAsync()
    {
        // Refused while a confirm is in progress, since that confirm may already be handing this
        // plan over.
        if (_plan == null || _confirming) return;
        Busy = true; UpdateHud();
        await _animations;
        if (!Alive || _plan == null) return;
        Busy = false;
        // Engine is reassigned from the session's board after Reset, so the view follows whatever
        // board the session now holds.
        _plan.Reset();
        Engine = _plan.Board;
        ClearSelection();
        SyncWithEngine(null, null);
        ShowNothing(); UpdateHud();
    }

    /// <summary>Confirm the current plan, as a test does instead of pressing Confirm.</summary>
    public Task ConfirmPlanForTest() => ConfirmPlanAsync();

    /// <summary>Throw the current plan away, as a test does instead of pressing Reset.</summary>
    public Task ResetPlanForTest() => ResetPlanAsync();

    /// <summary>Remember the refusals of human players' orders for the next time their
    /// planning phase starts.</summary>
    void NoteFailures(IEnumerable<ExecutionRecord> records, IReadOnlyDictionary<int, string> names)
    {
        foreach (var record in records)
        {
            var activity = record.Activity;
            // Failed records give their reason, all others their note; records with neither
            // produce no entry.
            var reason = record.Status == ExecutionStatus.Failed ? record.Reason : record.Note;
            if (reason == null) continue;
            if (_shared.Players[activity.PlayerIndex].Controller != ControllerType.Human) continue;
            // A build is named by its unit type from the catalog; anything else by the unit's name
            // from names, or "?" when the id is unknown. A move also gets its target hex appended.
            var subject = activity.Kind == ActivityKind.Build && activity.TypeId != null
                          && _shared.Catalog.TryGetValue(activity.TypeId, out var def)
                ? Localization.UnitName(def)
                : names.GetValueOrDefault(activity.UnitId, "?");
            if (activity.Hex is { } hex && activity.Kind == ActivityKind.Move) subject += $" → {hex}";
            // Lists accumulate per player across calls until ShowFailures takes them out.
            if (!_failures.TryGetValue(activity.PlayerIndex, out var list))
                _failures[activity.PlayerIndex] = list = new List<string>();
            list.Add(subject + ": " + Localization.T(reason));
        }
    }

    /// <summary>The failure list shows up when the owner's turn starts. The overlay stays up
    /// until "Close" is pressed or the timer runs out.</summary>
    void ShowFailures(int player)
    {
        // Any earlier overlay goes first, so only one is up at a time.
        HideFailures();
        // Remove takes the list out, so each notice is shown only once.
        if (!_failures.Remove(player, out var list)) return;
        var panel = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, OffsetLeft = -420, OffsetRight = 60, OffsetTop = 130
        };
        // _failurePanel marks the current overlay; the timer and HideFailures compare against it.
        _failurePanel = panel;
        _hudRoot.AddChild(panel);
        _windows.Add(panel);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        panel.AddChild(box);
        var title = new Label { Text = Localization.T("hud.failed.title") };
        title.AddThemeFontSizeOverride("font_size", 19);
        title.AddThemeColorOverride("font_color", new Color("#ffb347"));
        box.AddChild(title);
        // At most eight entries are shown; for 11 entries that is 8 labels plus "… +3".
        foreach (var entry in list.Take(8))
            box.AddChild(new Label { Text = entry, AutowrapMode = TextServer.AutowrapMode.WordSmart });
        if (list.Count > 8) box.AddChild(new Label { Text = $"… +{list.Count - 8}" });
        var close = new Button { Text = Localization.T("hud.reasoning.close"), SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd };
        close.Pressed += () => { _main.Audio.Play("click"); HideFailures(); };
        box.AddChild(close);
        ApplyTransparency();
        // The timer is created with processAlways set, so it also counts down while the tree is
        // paused. It closes the overlay only if the screen still exists and this same panel is
        // still current, so a stale timer leaves a newer overlay alone.
        GetTree().CreateTimer(PlanNoticeSeconds, true).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(this) && _failurePanel == panel) HideFailures();
        };
    }

    void HideFailures()
    {
        // QueueFree only frees the panel at the end of the frame, so the field is cleared here for
        // every later check.
        if (_failurePanel != null && GodotObject.IsInstanceValid(_failurePanel)) _failurePanel.QueueFree();
        _failurePanel = null;
    }

    /// <summary>The text of the failure overlay, empty when none is showing (tests).</summary>
    public string FailureNoticeForTest
    {
        get
        {
            var panel = _failurePanel;
            // A panel that is only queued for deletion already counts as gone, since HideFailures
            // just queues it.
            if (panel == null || !GodotObject.IsInstanceValid(panel) || panel.IsQueuedForDeletion()) return "";
            return string.Join("\n", panel.FindChildren("*", "Label", true, false).OfType<Label>().Select(l => l.Text));
        }
    }

    // --------------------------------------------------------------------- replay

    /// <summary>How many action replays ran this session (tests).</summary>
    public int ReplaysForTest { get; private set; }

    /// <summary>Whose replay is playing right now, null when none is (tests).</summary>
    public int? ReplayingForTest { get; private set; }

    /// <summary>Human players' units with a planned way that an enemy shot at.</summary>
    HashSet<int> ReplayUnits(
        PlanningRound round,
        IReadOnlyList<ExecutionRecord> records,
        IReadOnlyDictionary<int, (UnitState State, int Player, int Health)> before) =>
        round.PlannedWays.Keys
            .Where(id => before.TryGetValue(id, out var unit)
                         && _shared.Players[unit.Player].Controller == ControllerType.Human
                         && records.Any(r =>
                         {
                             // Keeps a unit with a planned way if it is in before, has a human
                             // owner, and some successful attack from a non-allied player hit it
                             // first.
                             var target = ShotAt(r);
                             return target == id && !_shared.AreAllied(r.Activity.PlayerIndex, unit.Player);
                         }))
            .ToHashSet();

    /// <summary>The planned strikes of human players' drones, each with the records that
    /// belong to it.</summary>
    List<StrikeStory> StrikeStories(
        PlanningRound round,
        IReadOnlyList<ExecutionRecord> records,
        IReadOnlyDictionary<int, (UnitState State, int Player, int Health)> before)
    {
        // recorded is shared across all stories; Where(recorded.Add) drops any record an earlier
        // story already claimed, so each record joins at most one story.
        var stories = new List<StrikeStory>();
        var recorded = new HashSet<ExecutionRecord>();
        foreach (var (drone, target) in round.PlannedStrikes)
        {
            // Only drones that existed before execution and belong to a human get a story.
            if (!before.TryGetValue(drone, out var unit) || _shared.Players[unit.Player].Controller != ControllerType.Human)
                continue;
            var droneStrike = records.Where(r =>
                r.Activity.Kind == ActivityKind.Move && r.Activity.UnitId == drone && r.Events.Count > 0).ToList();
            var fireBall = records.Where(r =>
                FireBallFor(r) == target && IsPresented(r)).ToList();
            var strikes = records.Where(r => r.Activity.Kind == ActivityKind.Attack
                && ShotAt(r) == target).ToList();
            // A target that was attacked while neither the drone's move nor a fireball shows up
            // gives no story. With no attacks at all, a story is still added, possibly with empty
            // records.
            if (droneStrike.Count == 0 && fireBall.Count == 0 && strikes.Count > 0) continue;
            // Followers are the target's own moves and the moves of other drones planned to strike
            // the same target.
            var followers = records
                .Where(r => r.Activity.Kind == ActivityKind.Move && (r.Activity.UnitId == target ||
                    (r.Activity.UnitId != drone && round.PlannedStrikes.GetValueOrDefault(r.Activity.UnitId, -1) == target)))
                .Select(r => r.Activity.UnitId).ToHashSet();
            // The story's records are the drone's moves, then the fireballs, then successful
            // attacks whose first hit is the target from a player not allied with its owner (the
            // owner is read from before).
            var storyRecords = droneStrike.Concat(fireBall).Concat(records.Where(r => r.Activity.Kind == ActivityKind.Attack &&
                ShotAt(r) is int victim && victim == target && !_shared.AreAllied(r.Activity.PlayerIndex, before[victim].Player)))
                .Where(recorded.Add).ToList();
            stories.Add(new StrikeStory { Drone = drone, Target = target, Records = storyRecords, Followers = followers });
        }
        return stories;
    }

    /// <summary>
    /// Puts the board into the planned outcome: the drone is hidden, the target shows its health
    /// after the drone's damage, and the followers stand at the end of their planned ways.
    /// </summary>
    void ShowAsPlanned(PlanningRound round, StrikeStory story, IReadOnlyDictionary<int, (UnitState State, int Player, int Health)> before)
    {
        if (_unitNodes.TryGetValue(story.Drone, out var droneNode)) droneNode.Visible = false;
        if (before.TryGetValue(story.Target, out var targetStart) && before.TryGetValue(story.Drone, out var droneStart)
            && _unitNodes.TryGetValue(story.Target, out var targetNode))
        {
            // Example: health 10 and damage 4 → shown with 6; damage 12 → hidden, with health 0.
            var planned = targetStart.Health - _shared.CalculateDamage(droneStart.State.Type, targetStart.State).Total;
            targetNode.Visible = planned > 0;
            targetNode.SetHealth(Math.Max(0, planned));
        }
        foreach (var id in story.Followers)
        {
            if (!before.TryGetValue(id, out var start)) continue;
            // Followers without a node get one built from their state before execution.
            var node = _unitNodes.TryGetValue(id, out var existing) ? existing : AddUnitNode(start.State);
            node.Visible = true;
            var plannedWay = round.PlannedWays[id];
            node.Position = StandingPoint(plannedWay[^1]) + new Vector3(0, node.Altitude, 0);
        }
    }

    /// <summary>Replays one strike story: the followers run back first and the target shows up
    /// again with its health from before, then the drone's shots and the moves play.</summary>
    async Task ReplayStrikeAsync(PlanningRound round, StrikeStory story, IReadOnlyDictionary<int, (UnitState State, int Player, int Health)> before)
    {
        // True when the target is gone from the shared board, none of the story's records hit it,
        // and another unit with a planned way was also aimed at it; the target is then not brought
        // back during the rewind.
        var destroyedElsewhere = _shared.FindUnit(story.Target) == null
            && !story.Records.Any(r => r.Events.OfType<AttackEvent>().Any(a => a.TargetId == story.Target))
            && round.PlannedWays.Keys.Any(id => id != story.Drone
                                                && round.PlannedStrikes.GetValueOrDefault(id, -1) == story.Target);
        // Followers without a unit node are left out of the rewind.
        var followers = story.Followers
            .Where(_unitNodes.ContainsKey)
            .Select(id => (Node: _unitNodes[id], Way: round.PlannedWays[id]))
            .ToList();
        // The drone's own moves come first, then the others'; records without events are dropped.
        var moves = story.Records.Where(r => r.Activity.Kind == ActivityKind.Move && r.Activity.UnitId == story.Drone)
            .Concat(story.Records.Where(r => r.Activity.Kind == ActivityKind.Move && r.Activity.UnitId != story.Drone))
            .Where(r => r.Events.Count > 0)
            .ToList();
        await ReplayAsync(
            round.PlannedWays[story.Drone],
            before[story.Drone],
            story.Records.Where(r => r.Activity.Kind != ActivityKind.Move).ToList(),
            moves,
            async () =>
            {
                // Followers are rewound one after another before the target reappears.
                foreach (var (node, way) in followers) await RewindAsync(node, way);
                if (!Alive || destroyedElsewhere || !before.TryGetValue(story.Target, out var target)) return;
                var targetNode = _unitNodes.TryGetValue(story.Target, out var existing) ? existing : AddUnitNode(target.State);
                targetNode.Visible = true;
                targetNode.SetHealth(target.Health);
                SpawnFlash(targetNode.Position + Vector3.Up * 0.3f, new Color("#ffb347"), 0.9f);
                await Delay(0.3f);
            });
    }

    /// <summary>The unit a completed attack hit first (counter fire aside), null for anything else.</summary>
    static int? ShotAt(ExecutionRecord record) =>
        record.Activity.Kind == ActivityKind.Attack && record.Status == ExecutionStatus.Success
            ? record.Events.OfType<AttackEvent>().FirstOrDefault(a => !a.IsCounter)?.TargetId
            : null;

    /// <summary>The unit a drone's fireball hit at the end of its striking move, null for anything
    /// else.</summary>
    static int? FireBallFor(ExecutionRecord record) =>
        record.Activity.Kind == ActivityKind.Move
            ? record.Events.OfType<AttackEvent>().FirstOrDefault(a => a.AttackerId == record.Activity.UnitId)?.TargetId
            : null;

    /// <summary>Replays one unit's round: the unit is set down at the end of its way and rewound
    /// to its start, then the shots and the moves play again.</summary>
    async Task ReplayAsync(
        IReadOnlyList<HexCoord> way,
        (UnitState State, int Player, int Health) start,
        IReadOnlyList<ExecutionRecord> shots,
        IReadOnlyList<ExecutionRecord> moves,
        Func<Task> first = null)
    {
        // If the unit has no node yet, one is built from its starting state.
        var unitId = start.State.Id;
        if (!_unitNodes.TryGetValue(unitId, out var node)) node = AddUnitNode(start.State);
        // The status line shows the first shooter's player, or the owner when there are no shots.
        _statusPlayer = shots.Count > 0 ? shots[0].Activity.PlayerIndex : start.Player;
        _aiActing = true;
        UpdateHud();
        // FollowAction is given only the first and last hex of the way.
        if (!WithoutHumans) FollowAction(new List<HexCoord> { way[0], way[^1] }, false);
        node.Visible = true;
        node.Scale = Vector3.One;
        // The unit starts at the end of its way and is walked back to the start by RewindAsync.
        node.Position = StandingPoint(way[^1]) + new Vector3(0, node.Altitude, 0);
        node.SetHealth(start.Health);
        //"REPLAY" over the unit: a replay interrupts everything the player was doing
        var tag = new Label3D
        {
            Text = Localization.T("hud.replay"), Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, FontSize = 72, OutlineSize = 22, PixelSize = 0.01f,
            Modulate = new Color("#ffb347"), Position = new Vector3(0, 1.75f, 0),
            RenderPriority = 4, OutlineRenderPriority = 3
        };
        node.AddChild(tag);
        // An endless tween created on the tag alternates its alpha between 0.55 and 1 every 0.11
        // s.
        var blink = tag.CreateTween().SetLoops();
        blink.TweenProperty(tag, "modulate:a", 0.55f, 0.11);
        blink.TweenProperty(tag, "modulate:a", 1.0f, 0.11);
        // The counters are updated before the try, so tests see the replay as started even if it
        // ends early.
        ReplaysForTest++;
        ReplayingForTest = unitId;
        _main.Audio.StartProjector();
        // The finally stops the projector sound and removes the tag even when an Alive check
        // returns early.
        try
        {
            await Delay(0.8f);
            if (first != null) await first();
            if (!Alive) return;
            // The rewind runs after the first callback, so followers go back and the target
            // reappears before this unit moves back.
            await RewindAsync(node, way);
            if (!Alive) return;
            await Delay(0.35f);
            foreach (var record in shots)
            {
                if (!Alive) return;
                _statusPlayer = record.Activity.PlayerIndex;
                UpdateHud();
                HoldBlastingMines(record.Events);
                await AnimateAsync(record.Events);
            }
            if (Alive && moves.Count > 0)
            {
                await Delay(0.35f);
                _statusPlayer = start.Player; //passing back to the owner
                UpdateHud();
                foreach (var record in moves)
                {
                    if (!Alive) return;
                    HoldBlastingMines(record.Events);
                    await AnimateAsync(record.Events);
                }
                await Delay(0.3f);
            }
        }
        finally
        {
            _main.Audio.StopProjector();
            ReplayingForTest = null;
            if (GodotObject.IsInstanceValid(tag)) tag.QueueFree();
        }
    }

    /// <summary>
    /// Walks the node backwards along way, one hex per 0.2 / AnimationSpeed seconds. Example: a way
    /// of 4 hexes takes 3 steps and ends on way[0]; a way of one hex does not move it.
    /// </summary>
    async Task RewindAsync(UnitNode node, IReadOnlyList<HexCoord> way)
    {
        for (var i = way.Count - 1; i > 0; i--)
        {
            var to = StandingPoint(way[i - 1]) + new Vector3(0, node.Altitude, 0);
            // Face gets the vector pointing from the next hex back to the current position, the
            // opposite of the travel direction.
            node.Face(node.Position - to);
            var tween = CreateTween();
            tween.TweenProperty(node, "position", to, 0.2f / AnimationSpeed);
            await ToSignal(tween, Tween.SignalName.Finished);
            // Alive is checked after each step, so a freed screen stops the walk.
            if (!Alive) return;
        }
    }

    // ------------------------------------------------------------- tabbed panel

    /// <summary>The tab that is currently shown (tests read this back out).</summary>
    public PanelTab CurrentTab => _tab;

    /// <summary>The tab strip itself (tests verify that hidden tabs are really not on it).</summary>
    public TabBar Tabs => _tabs;

    /// <summary>Whether a tab has something to show on the current hex.</summary>
    public bool TabAvailable(PanelTab tab) => tab switch
    {
        PanelTab.Item => _hasItem,
        PanelTab.Terrain => _hasTerrain,
        PanelTab.Objectives => Engine.Objectives.Count > 0,
        _ => true,
    };

    /// <summary>A page's heading.</summary>
    Label PageTitle()
    {
        // Returns a wrapping 22-point cyan label; the caller sets its text.
        var title = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        title.AddThemeFontSizeOverride("font_size", 22);
        title.AddThemeColorOverride("font_color", Look.Cyan);
        return title;
    }

    /// <summary>
    /// A vertical box that fills the available width, with the given spacing between children.
    /// </summary>
    static VBoxContainer Page(int separation = 8)
    {
        var page = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        page.AddThemeConstantOverride("separation", separation);
        return page;
    }

    /// <summary>
    /// Zero minimum width lets layout decide the width; IgnoreSize lets the texture shrink below
    /// its own size while KeepAspectCentered keeps its proportions.
    /// </summary>
    static TextureRect Portrait() => new()
    {
        CustomMinimumSize = new Vector2(0, PortraitHeight),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
    };
}
