/*
 * Turns board clicks into selections, previews and engine commands, runs those commands, and keeps
 * play statistics. ClickUnit fills the selection state (_selected, _reach and the target, repair,
 * work and lay hex sets), OnClick and OnDoubleClick read it, and ClearSelection resets all of it.
 * A double click on a hex the selected unit can use becomes a command for RunCommandAsync. During
 * a human turn that keeps going, the command's events go into an animation chain in _animations.
 * Otherwise the screen turns Busy, waits for the chain, plays the events and begins the next turn.
 * _clearToken links each delayed selection to the click that scheduled it, so any later click
 * cancels it. Turn and thinking time are kept per player in _times, and time spent watching
 * animations during a human turn is left out of thinking time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

/// <summary>
/// Clicks, double clicks, running orders, beginning turns and the statistics kept along the way.
/// </summary>
public partial class GameScreen
{
    private void OnClick(HexCoord hex)
    {
        _main.Audio.Play("click");
        // Raising the token makes every delayed selection scheduled by an earlier click give up
        // when its timer fires.
        int token = ++_clearToken;

        // The hex is one the selected unit can walk to; only its presence in Paths matters here.
        if (_selected != null && _reach != null && _reach.Paths.TryGetValue(hex, out _))
        {
            // A unit counts only if the viewer can see it; with no Viewer every unit counts.
            bool occupied = Engine.BuildingAt(hex) != null
                || Engine.UnitsAt(hex).Any(u => Viewer is not { } viewer || !Engine.IsHidden(u, viewer));
            if (occupied)
            {
                // Selecting what stands there waits a moment, so a double click that follows can
                // raise the token and move instead.
                Fire(SelectLaterAsync(token, hex));
                return;
            }

            // Show the way the selected unit would walk there.
            var route = _reach.Paths[hex].Where(h => h != _selected.Position).Append(hex).Distinct().ToList();
            _board.SetHighlight(HighlightKind.Route, route);
            return;
        }

        if (_selected != null && _targetHexes.Contains(hex))
        {
            // Show the combat preview and keep the attacker selected, so
            // double click actually attacks instead of starting over.
            ShowTile(hex);
            UnitState targetUnit = TargetAt(hex);
            if (targetUnit != null) ShowPreview(_selected, targetUnit);
            return;
        }

        if (_selected != null && (_repairHexes.Contains(hex) || _workHexes.Contains(hex) || _layHexes.Contains(hex)))
        {
            // Keep the engineer or transport selected so the double click that
            // follows the first one does the thing, instead of starting over.
            ShowTile(hex);
            return;
        }

        // Any other click drops the selection. A building is shown before any unit on the same
        // hex, and bare terrain is shown last.
        ClearSelection();

        BuildingState building = Engine.BuildingAt(hex);
        if (building != null)
        {
            ShowBuilding(building);
            _board.SetHighlight(HighlightKind.Selection, [hex]);
            return;
        }

        var unit = TopUnitAt(hex);
        if (unit != null) { ClickUnit(unit); return; }

        ShowTerrain(hex);
        _board.SetHighlight(HighlightKind.Selection, [hex]);
    }

    /// <summary>
    /// Describes what lies on a tile without disturbing the current selection
    /// and its highlights - used when a click lands on a hex the selected unit
    /// could act on.
    /// </summary>
    private void ShowTile(HexCoord hex)
    {
        BuildingState building = Engine.BuildingAt(hex);
        if (building != null) { ShowBuilding(building); return; }

        UnitState unit = TopUnitAt(hex);
        if (unit != null)
        {
            // ShowUnit is given the tile's unit, and _selected is put back afterwards so the
            // acting unit stays selected whatever ShowUnit sets.
            var selection = _selected;
            ShowUnit(unit);
            _selected = selection;
            return;
        }

        ShowTerrain(hex);
    }

    private async Task SelectLaterAsync(int token, HexCoord hex)
    {
        // The wait shrinks with AnimationSpeed, so at speed 2 it lasts 0.16 s; processAlways lets
        // the timer run even while the tree is paused.
        await ToSignal(GetTree().CreateTimer(0.32f / AnimationSpeed, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        // The selection is dropped if another click came meanwhile, the screen is gone, or a
        // command is running.
        if (token != _clearToken || !Alive || Busy) return;
        ClearSelection();
        BuildingState building = Engine.BuildingAt(hex);
        if (building != null) { ShowBuilding(building); _board.SetHighlight(HighlightKind.Selection, [hex]); return; }
        UnitState unit = TopUnitAt(hex);
        // Unlike OnClick, an empty hex gets no terrain view here.
        if (unit != null) ClickUnit(unit);
    }

    private async Task ClearSelectionLaterAsync(int token)
    {
        // Same timer and guard as SelectLaterAsync, but only clearing.
        await ToSignal(GetTree().CreateTimer(0.32f / AnimationSpeed, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        if (token != _clearToken || !Alive || Busy) return;
        ClearSelection();
    }

    private void OnDoubleClick(HexCoord hex)
    {
        // Cancels the delayed selection the first click of the pair may have scheduled.
        _clearToken++;
        UnitState unit = _selected;
        if (unit != null)
        {
            // In the move phase the goal may be a hex to walk to or a hex to strike from Strikes.
            if (Engine.Phase == GamePhase.Movement && ((_reach?.Paths.ContainsKey(hex) ?? false) || (_reach?.Strikes.ContainsKey(hex) ?? false)))
            {
                // Building and carrier are read before the move, because the command is about to
                // change where the unit is.
                BuildingState origin = Engine.BuildingAt(unit.Position);
                UnitState truck = unit.Carrier;
                // What is left to do after the move: a unit still waiting
                // inside a building can be sent off the same way, a transport
                // gets the selection, and a unit that can still move keeps it.
                Action selectRemainder = origin != null ? () =>
                    {
                        ShowBuilding(origin);
                        _board.SetHighlight(HighlightKind.Selection, [origin.Position]);
                    }
                    : truck != null ? () => ClickUnit(truck)
                    : () => { if (Engine.CanMove(unit)) ClickUnit(unit); else ShowNothing(); };
                // Cmd runs inside RunCommandAsync after the selection is cleared; selectRemainder
                // runs only if no winner appears and the turn does not change.
                Fire(RunCommandAsync(() => Cmd(new MoveCommand(unit.Id, hex)), selectRemainder));
                return;
            }

            if (Engine.Phase == GamePhase.Action)
            {
                // Action choices are tried in order: attack a target, repair, lay a mine, then
                // defuse or work a bridge.
                UnitState target = TargetAt(hex);
                if (target != null)
                {
                    Fire(RunCommandAsync(() => Cmd(new AttackCommand(unit.Id, target.Id))));
                    return;
                }

                if (_repairHexes.Contains(hex))
                {
                    // Picks the first unit on the hex that this unit can repair, since the hex set
                    // only holds positions.
                    UnitState patient = Engine.UnitsAt(hex).First(u => Engine.CanRepairOther(unit, u));
                    Fire(RunCommandAsync(() => Cmd(new RepairOtherCommand(unit.Id, patient.Id))));
                    return;
                }

                if (_layHexes.Contains(hex))
                {
                    Fire(RunCommandAsync(() => Cmd(new LayMineCommand(unit.Id, hex))));
                    return;
                }

                if (_workHexes.Contains(hex))
                {
                    // A hex with a mine is defused; otherwise the bridge command gets whether the
                    // bridge currently stands.
                    if (Engine.MineAt(hex) != null)
                        Fire(RunCommandAsync(() => Cmd(new DefuseMineCommand(unit.Id, hex))));
                    else
                        Fire(RunCommandAsync(() => Cmd(new BridgeCommand(unit.Id, hex, !Engine.IsBridgeDestroyed(hex)))));
                    return;
                }
            }
        }

        // Anything the selected unit cannot act on is handled as a plain click.
        OnClick(hex);
    }

    private void ClickUnit(UnitState unit, bool fromSlot = false)
    {
        ClearSelection();
        // Cargo is always shown as if picked from a slot.
        ShowUnit(unit, fromSlot || unit.IsCargo);
        _board.SetHighlight(HighlightKind.Selection, [unit.Position]);

        // Only the current player's units can be selected, and none once there is a winner; other
        // units are just shown.
        bool mine = unit.Owner == Engine.CurrentPlayer.Index && !Engine.Winner.HasValue;
        if (!mine) return;

        if (Engine.Phase == GamePhase.Movement)
        {
            if (!Engine.CanMove(unit)) return;
            _selected = unit;
            _reach = Engine.GetReachable(unit);
            // The reach highlight covers both walkable hexes and strike hexes.
            _board.SetHighlight(HighlightKind.Reach, _reach.Paths.Keys.Concat(_reach.Strikes.Keys).ToList());
            _targetHexes = _reach.Strikes.Keys.ToHashSet();
            _board.SetHighlight(HighlightKind.Target, _targetHexes.ToList());
        }
        else
        {
            // In the action phase a unit that has already acted is shown but not selected.
            if (!Engine.CanAct(unit)) return;
            _selected = unit;
            _targetHexes = Engine.AttackTargets(unit).Select(t => t.Position).ToHashSet();
            _repairHexes = Engine.RepairTargets(unit).Select(t => t.Position).ToHashSet();
            _board.SetHighlight(HighlightKind.AttackRange, AttackRangeHexes(unit));
            _board.SetHighlight(HighlightKind.Target, _targetHexes.ToList());
            _board.SetHighlight(HighlightKind.Repair, _repairHexes.ToList());
            // Work and lay hexes are only worked out for units that repair others or carry land
            // units.
            if (unit.Type.CanRepairOthers || unit.Type.CarriesLandUnits) RefreshWorkHexes(unit);
            RefreshWrenches();
        }
    }

    /// <summary>
    /// The hexes a unit could fire at; from higher ground it reaches one hex further.
    /// </summary>
    private List<HexCoord> AttackRangeHexes(UnitState unit)
    {
        var hexes = new List<HexCoord>();
        // No range is drawn for units that cannot attack, blow themselves up, ride as cargo or
        // stand in a building.
        if (!unit.Type.CanAttack || unit.Type.SelfDestructs || unit.IsCargo || Engine.BuildingAt(unit.Position) != null) return hexes;

        Elevation from = _map[unit.Position].Elevation;
        foreach (HexCoord hex in _map.AllHexes())
        {
            int distance = hex.DistanceTo(unit.Position);
            // Elevation is compared per target hex. A ground unit with MaxRange 2 on higher ground
            // reaches 3 onto a lower hex but stays at 2 onto equal ground; air units never get the
            // extra hex. Every map hex is scanned.
            int maxRange = unit.Type.MaxRange + (unit.Type.Domain != Domain.Air && from > _map[hex].Elevation ? 1 : 0);
            if (distance >= unit.Type.MinRange && distance <= maxRange) hexes.Add(hex);
        }
        return hexes;
    }

    private void ClearSelection()
    {
        _selected = null;
        _inspectedUnit = null;
        _inspectedHex = null;
        _reach = null;
        _focusedTarget = null;
        _targetHexes = new HashSet<HexCoord>();
        _repairHexes = new HashSet<HexCoord>();
        _workHexes = new HashSet<HexCoord>();
        _layHexes = new HashSet<HexCoord>();
        _previewLabel.Visible = false;
        _previewLabel.Text = "";
        ShowTargetHealth(null);
        _board.ClearHighlights();
        // ClearHighlights also wipes the hover mark, so it is drawn again.
        if (_hover is { } hover) _board.SetHighlight(HighlightKind.Hover, [hover]);
        RefreshHoverRange();
        RefreshWrenches();
    }

    /// <summary>
    /// Runs a command. While a human keeps the turn its events animate in the
    /// background; otherwise the board waits for them, and a changed turn begins.
    /// </summary>
    private async Task RunCommandAsync(Func<ActionResult> command, Action afterwards = null)
    {
        // Orders given while Busy are dropped, not queued.
        if (Busy) return;
        ClearSelection();
        ActionResult result = command();
        bool turnChanged = result.Events.OfType<TurnChangedEvent>().Any();
        // Fast path: a human keeps the turn, so the board updates at once and the animation plays
        // behind further input.
        if (result.Ok && !turnChanged && !Engine.Winner.HasValue && Engine.CurrentPlayer.Controller == ControllerType.Human)
        {
            QueueAnimation(result.Events);
            LayoutUnits();
            UpdateHud();
            if (afterwards != null) afterwards();
            else ShowNothing();
            return;
        }

        // Busy blocks new commands and makes pending delayed selections give up.
        Busy = true;
        UpdateHud();
        // Earlier queued animations finish first, so events play in the order they happened.
        await _animations;
        if (!Alive) return;
        // Time spent animating goes into _turnAsideUsec, which is taken off a human's thinking
        // time.
        ulong animating = Time.GetTicksUsec();
        HoldBlastingMines(result.Events);
        if (result.Ok) await AnimateAsync(result.Events);
        else Toast(Localization.T(result.Error));
        _turnAsideUsec += Time.GetTicksUsec() - animating;
        if (!Alive) return;
        Busy = false;
        LayoutUnits();
        UpdateHud();
        // The follow-up selection is skipped when the game was won or the turn changed.
        if (afterwards != null && !Engine.Winner.HasValue && !turnChanged) afterwards();
        else ShowNothing();
        if (Engine.Winner.HasValue) FinishGame();
        else if (turnChanged) await BeginTurnAsync();
    }

    /// <summary>
    /// Whether animations queued by the player's orders are still running.
    /// </summary>
    public bool AnimationsPlaying => !_animations.IsCompleted;

    private void QueueAnimation(IReadOnlyList<GameEvent> events)
    {
        HoldBlastingMines(events);
        // Each unit gets one count per queued animation that involves it. A unit that moves and
        // then attacks reaches 2 and leaves the dictionary only when both are done.
        var units = events.SelectMany(UnitsIn).Distinct().ToList();
        foreach (int unit in units) _animatingUnits[unit] = _animatingUnits.GetValueOrDefault(unit) + 1;
        // Each new animation waits for the one before it, so the chain in _animations plays
        // strictly in order.
        Task before = _animations;
        _animations = Animate();

        async Task Animate()
        {
            // The finally block releases the unit counts even if an animation throws.
            try { await before; await AnimateAsync(events); }
            finally
            {
                foreach (int unit in units)
                    if ((_animatingUnits[unit] -= 1) == 0) _animatingUnits.Remove(unit);
                // While Busy, layout is left to RunCommandAsync, which lays the board out itself
                // when it finishes.
                if (Alive && !Busy) { LayoutUnits(); UpdateHud(); }
            }
        }
    }

    /// <summary>
    /// Lists the unit ids an event involves, for counting which units are being animated.
    /// </summary>
    private static IEnumerable<int> UnitsIn(GameEvent gameEvent) => gameEvent switch
    {
        UnitMovedEvent e => [e.UnitId],
        AttackEvent e => [e.AttackerId, e.TargetId],
        UnitDestroyedEvent e => [e.UnitId],
        UnitRepairedEvent e => e.RepairerId is { } workman ? [e.UnitId, workman] : [e.UnitId],
        MineExplodedEvent e => [e.UnitId],
        UnitLoadedEvent e => [e.UnitId, e.CarrierId],
        // An engineer at work counts too, when the event names one.
        MineLaidEvent { EngineerId: { } layer } => [layer],
        MineRemovedEvent { EngineerId: { } workman } => [workman],
        BridgeChangedEvent { EngineerId: { } worker } => [worker],
        _ => Array.Empty<int>()
    };

    public static bool TransparentPanels => !SimpleGraphics;

    public static bool SimpleGraphics { get; set; }

    private void ApplyTransparency()
    {
        // Windows already freed are dropped before styling.
        _windows.RemoveAll(w => !IsInstanceValid(w));
        foreach (PanelContainer window in _windows)
        {
            if (!TransparentPanels)
            {
                window.RemoveThemeStyleboxOverride("panel");
            }
            else
            {
                StyleBoxFlat box = Look.PanelBox(false, 14);
                Color color = box.BgColor;
                // Only the panel background gets 0.7 alpha; the rest of the panel style stays as
                // PanelBox makes it.
                color.A = Look.TransparentPanelAlpha;
                box.BgColor = color;
                window.AddThemeStyleboxOverride("panel", box);
            }
        }

        if (_reasoningGlass != null)
        {
            Color glass = _reasoningGlass.BgColor;
            // The reasoning backdrop stays partly see-through even with simple graphics, only less
            // so.
            glass.A = TransparentPanels ? Look.TransparentReasoningAlpha : 0.78f;
            _reasoningGlass.BgColor = glass;
        }
    }

    /// <summary>Whether every window is drawn see-through.</summary>
    public bool WindowsTransparentForTest => _windows.Count > 0 && _windows.All(
        w => w.GetThemeStylebox("panel") is StyleBoxFlat box && box.BgColor.A < 0.9f);

    /// <summary>The game's playing time in seconds, earlier sessions included.</summary>
    private double GameSeconds =>
        _earlierGameSeconds + (_gameStartedUsec == 0 ? 0 : (Time.GetTicksUsec() - _gameStartedUsec) / 1e6);

    /// <summary>
    /// Adds the live counts of an LlmAi player to those from earlier sessions. With 1000 input
    /// tokens earlier and 500 now, it reports 1500. It returns null for players with neither or
    /// with both totals zero.
    /// </summary>
    private (long Input, long Output, double Answering)? TokensOf(int player)
    {
        (long input, long output, double answering) = _earlierTokens.GetValueOrDefault(player);
        LlmAi llm = _ais.TryGetValue(player, out IAiPlayer ai) ? ai as LlmAi : null;
        if (llm == null && !_earlierTokens.ContainsKey(player)) return null;
        long totalInput = input + (llm?.InputTokens ?? 0), totalOutput = output + (llm?.OutputTokens ?? 0);
        if (totalInput == 0 && totalOutput == 0) return null;
        return (totalInput, totalOutput, answering + (llm?.AnswerSeconds ?? 0));
    }

    public GameStatistics StatisticsForTest => CurrentStatistics();

    /// <summary>What the game has taken stock of so far, counting the turns in progress.</summary>
    private GameStatistics CurrentStatistics()
    {
        var players = new Dictionary<int, PlayerStatistics>();
        foreach (PlayerState player in Engine.Players)
        {
            PlayerTimes times = TimesOf(player.Index);
            double turns = times.TurnSeconds, thinking = times.ThinkSeconds;
            // Planning start times are read under the _times lock, the same lock TimesOf takes.
            lock (_times)
                if (_computerPlanning.TryGetValue(player.Index, out ulong began))
                {
                    // A computer still planning has the planning so far counted as both turn time
                    // and thinking time.
                    double planned = (Time.GetTicksUsec() - began) / 1e6;
                    turns += planned;
                    thinking += planned;
                }

            if (_turnPlayer == player.Index)
            {
                double seconds = (Time.GetTicksUsec() - _turnStartedUsec) / 1e6;
                turns += seconds;
                // For a human, the running turn counts as thinking less the animation time, never
                // below zero.
                if (player.Controller == ControllerType.Human) thinking += Math.Max(0, seconds - _turnAsideUsec / 1e6);
            }
            (long Input, long Output, double Answering)? tokens = TokensOf(player.Index);
            players[player.Index] = new PlayerStatistics(
                times.Turns, turns, thinking, tokens?.Input ?? 0, tokens?.Output ?? 0, tokens?.Answering ?? 0);
        }
        return new GameStatistics(GameSeconds, players);
    }

    /// <summary>Restores what an earlier session recorded, to go on counting.</summary>
    private void RestoreStatistics(GameStatistics statistics)
    {
        _earlierGameSeconds = statistics.GameSeconds;
        foreach ((int player, PlayerStatistics stats) in statistics.Players)
        {
            PlayerTimes times = TimesOf(player);
            times.Turns = stats.Turns;
            times.TurnSeconds = stats.TurnSeconds;
            times.ThinkSeconds = stats.ThinkSeconds;
            // Zero token counts are not kept, matching TokensOf, which reports no tokens then.
            if (stats.InputTokens > 0 || stats.OutputTokens > 0)
                _earlierTokens[player] = (stats.InputTokens, stats.OutputTokens, stats.AnswerSeconds);
        }
    }

    /// <summary>The times kept for a player, created on first use.</summary>
    private PlayerTimes TimesOf(int player)
    {
        // Creation happens under the lock, so two callers always get the same PlayerTimes.
        lock (_times) return _times.TryGetValue(player, out PlayerTimes times) ? times : _times[player] = new PlayerTimes();
    }

    /// <summary>
    /// Counts the turn that is ending; for a human, the turn less the time
    /// spent on animations counts as thinking too.
    /// </summary>
    private void CloseTurn()
    {
        // Does nothing when no turn is open, so a second call does not count the same turn twice.
        if (_turnPlayer is not { } player) return;
        PlayerTimes times = TimesOf(player);
        double seconds = (Time.GetTicksUsec() - _turnStartedUsec) / 1e6;
        times.Turns++;
        times.TurnSeconds += seconds;
        if (Engine.Players[player].Controller == ControllerType.Human)
            times.ThinkSeconds += Math.Max(0, seconds - _turnAsideUsec / 1e6);
        _turnPlayer = null;
    }

    private async Task BeginTurnAsync()
    {
        LayoutUnits();
        UpdateHud();
        // The ending turn is counted before the winner check, so the last turn of a game is
        // counted too.
        CloseTurn();
        if (Engine.Winner.HasValue) return;
        // The game clock starts with the first turn begun and is never reset afterwards.
        if (_gameStartedUsec == 0) _gameStartedUsec = Time.GetTicksUsec();
        _turnPlayer = Engine.CurrentPlayer.Index;
        _turnStartedUsec = Time.GetTicksUsec();
        _turnAsideUsec = 0;
        PlayerState player = Engine.CurrentPlayer;
        bool human = player.Controller == ControllerType.Human;
        Toast($"{player.Name} – {Localization.T($"hud.phase.{Engine.Phase}")}");
        if (human)
        {
            // The panel belonged to the opponent: clear its reasoning out, so
            // none of it lingers into the next computer player's turn.
            ResetReasoning(Array.Empty<int>());
            _lastHuman = player.Index;
            _main.Audio.Play("turn_gong");
            TurnNotifier.TurnStarted(GetTree(), player.Name, Localization.T($"hud.phase.{Engine.Phase}"));
            FocusOnPlayer(player);
            ShowNothing();
            // Input opens only for a human; computer turns go through RunAiTurnAsync.
            Busy = false;
            UpdateHud();
            return;
        }

        await RunAiTurnAsync();
    }

    /// <summary>
    /// Turns the camera to a player's main base, looking toward the nearest
    /// hostile main base. Falls back on one of their units if they have no
    /// main base.
    /// </summary>
    private void ShowOpeningView(PlayerState player)
    {
        BuildingState mainBase = Engine.Buildings.FirstOrDefault(
            b => b.Type == BuildingType.Headquarters && b.Owner == player.Index);
        // Falls back to the position of the first unit the player owns; with neither a main base
        // nor a unit the camera stays put.
        HexCoord? focus = mainBase?.Position
            ?? Engine.Units.FirstOrDefault(u => u.Owner == player.Index)?.Position;
        if (focus == null) return;

        Vector3 from = HexLayout.Center(focus.Value);
        // Among main bases with an owner that is not allied with the player, the one nearest the
        // focus is picked; with none, the view looks toward the board centre.
        Vector3 toward = Engine.Buildings.Where(
            b => b.Type == BuildingType.Headquarters && b.Owner is { } owner && !Engine.AreAllied(owner, player.Index))
            .Select(b => HexLayout.Center(b.Position)).OrderBy(c => c.DistanceSquaredTo(from)).Cast<Vector3?>().FirstOrDefault() ?? BoardCenter();
        Vector3 direction = toward - from;
        // When the target is less than one unit away, the current yaw is kept, because the
        // direction would be too short to point anywhere.
        float yaw = direction.LengthSquared() < 1 ? _camera.Yaw : Mathf.Atan2(-direction.X, -direction.Z);
        _camera.FocusOn(from, yaw, 22, 0, -30);
    }
}
