/*
 * Handles the board side of the match screen. It turns cursor positions into hex tiles or unit
 * models and routes clicks either to read-only inspection or to commands. While a unit is
 * selected, hovering previews attack damage and repairs on its health plates. It also rebuilds the
 * side panel for buildings, with their unit slots and the build dialog, each time from new
 * controls. Every frame, _Process re-renders the AI reasoning text, but only when it is marked
 * dirty and the panel is visible. A click is split across press and release: the press records a
 * pending tile or background hit, and the release acts on it only if the camera was not dragged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Terrain.Core;
using Terrain.Core.Ai;

namespace Terrain.Game;

public partial class GameScreen : Node
{
    /// <summary>Picks the next headline; never the same one twice in a row.</summary>
    private int NextHeadline()
    {
        // Draws from 1 to 4 and moves any draw at or above the previous headline up by one, so
        // each value from 1 to 5 other than the previous one is equally likely; e.g. with the
        // previous headline 3, draws 1 and 2 stay, 3 becomes 4 and 4 becomes 5.
        int headline = Random.Shared.Next(1, HeadlineCount);
        _headline = headline >= _headline ? headline + 1 : headline;
        return _headline;
    }

    /// <summary>The unit of the given kind whose model shows nearest the cursor within the pick radius; units in buildings or still moving are skipped.</summary>
    private UnitState? UnitModelAt(Vector2 screen, bool aircraft)
    {
        Camera3D camera = _camera.Camera;
        UnitState? best = null;
        // Starting at the pick radius means only a model closer than the radius can win; with none
        // in range the result is null.
        float bestDistance = ModelPickRadius;
        foreach (UnitState unit in Engine.Units)
        {
            // The first test reads as (domain is Air) != aircraft, so only units whose
            // aircraft-ness matches the flag are kept; units on a building tile, without a visible
            // node, or still animating are not picked by their model.
            if (unit.Type.Domain == Domain.Air != aircraft || Engine.BuildingAt(unit.Position) != null
                || !_unitNodes.TryGetValue(unit.Id, out UnitNode? node) || !node.Visible || _animatingUnits.ContainsKey(unit.Id))
            {
                continue;
            }
            // Measures from a point a quarter unit above the node's origin rather than from the
            // origin itself.
            Vector3 anchor = node.GlobalPosition + Vector3.Up * 0.25f;
            // UnprojectPosition still returns a screen point for positions behind the camera,
            // which would give a false near hit, so those units are skipped.
            if (camera.IsPositionBehind(anchor))
            {
                continue;
            }
            float distance = camera.UnprojectPosition(anchor).DistanceTo(screen);
            if (distance < bestDistance) { best = unit; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>The unit the tile shows on top; aircraft before ground units before the rest.</summary>
    private UnitState? TopUnitAt(HexCoord hex) =>
        Engine.UnitsAt(hex).OrderBy(u => u.Type.Domain switch { Domain.Air => 0, Domain.Land => 1, _ => 2 }).ThenBy(u => u.Id).FirstOrDefault();

    public override void _Process(double delta)
    {
        UpdateTokens();
        SpinWrenches(delta);
        DrainReasoning();
        // While the panel is hidden the dirty flag stays set, so the next time it is shown it
        // renders the latest text.
        if (_reasoningDirty && _reasoningPanel.Visible)
        {
            _reasoningDirty = false;
            // With no unit being shown, the panel renders empty text.
            ShowReasoningText(_reasoningShown is { } unit ? ReasoningOf(unit).ToString() : "");
        }
    }

    // ---- The AI reasoning panel ------------------------------------------------------

    private void ShowReasoningText(string markdown)
    {
        VScrollBar bar = _reasoningText.GetVScrollBar();
        // Counts as at the bottom when the content fits in the page or the view is within 6 pixels
        // of the end; e.g. MaxValue 1000, Page 200, Value 796 gives 796 >= 794, so it follows.
        bool atBottom = bar.MaxValue <= bar.Page + 1 || bar.Value >= bar.MaxValue - bar.Page - 6;
        double kept = bar.Value;
        // Following is turned off while the text is replaced, so swapping the content cannot snap
        // the view; it is turned back on only if the reader was already at the bottom.
        _reasoningText.ScrollFollowing = false;
        _reasoningText.Text = MarkdownBbcode.Convert(markdown);
        _reasoningText.ScrollFollowing = atBottom;
        _reasoningText.GetContentHeight(); // settle layout so the scroll below lands on final content
        // A reader who scrolled up keeps their offset; one at the bottom is taken to the new end.
        bar.Value = atBottom ? bar.MaxValue : kept;
    }

    /// <summary>Visibility of the reasoning panel; closing it releases anyone still waiting for it to be read.</summary>
    private void SetReasoningVisible(bool visible)
    {
        _reasoningPanel.Visible = visible;
        _reasoningDirty = true;
        if (!visible)
        {
            _reasoningWaiting.Visible = false;
            // TrySetResult does nothing if the wait already completed, and clearing the field
            // stops a later close from completing the same wait again.
            _reasoningRead?.TrySetResult();
            _reasoningRead = null;
        }
    }

    /// <summary>Test seams.</summary>
    public string ReasoningTitleForTest => _reasoningTitle.Text;
    public Button ReasoningCopyButton => _reasoningCopy;
    public VScrollBar ReasoningScrollBar => _reasoningText.GetVScrollBar();

    public override void _UnhandledInput(InputEvent input)
    {
        // Input is ignored until the match has started.
        if (!_started)
        {
            return;
        }

        if (input is InputEventMouseMotion motion)
        {
            OnHover(motion.Position);
        }
        else if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left } click)
        {
            if (click.Pressed)
            {
                _pendingClick = null;
                // A press that hits no tile is remembered as a background click, whatever the
                // mode, so the release can clear the selection.
                _pendingBackground = PickAt(click.Position) == null;
                if (Inspecting)
                {
                    // While inspecting, the press only records the tile, which may be null, and
                    // inspection happens on release.
                    _pendingClick = PickAt(click.Position);
                    return;
                }
                // Commands are taken only on a human player's turn, with no animation running and
                // no winner.
                if (Busy || Engine.Winner != null || Engine.CurrentPlayer.Controller != ControllerType.Human)
                {
                    return;
                }
                HexCoord? hex = PickAt(click.Position);
                if (hex == null)
                {
                    return;
                }
                // A double click acts at once on press and is never deferred to release.
                if (click.DoubleClick)
                {
                    _buildDialog.Visible = false;
                    OnDoubleClick(hex.Value);
                }
                else
                {
                    // A single click waits for the release, so a camera drag that starts on a tile
                    // does not issue a command.
                    _pendingClick = hex.Value;
                }
            }
            else
            {
                // A background release closes the build dialog and clears the selection only if
                // the camera was not dragged.
                if (_pendingBackground && !_camera.LeftDragged)
                {
                    _pendingBackground = false;
                    _buildDialog.Visible = false;
                    ClearSelection();
                    ShowNothing();
                }
                else
                {
                    _pendingBackground = false;
                    if (_pendingClick is { } hex)
                    {
                        // Inspecting is checked again on release, because the turn may have
                        // changed hands between press and release.
                        if (!_camera.LeftDragged && Inspecting)
                        {
                            Inspect(hex);
                        }
                        else if (!_camera.LeftDragged && !Busy)
                        {
                            _buildDialog.Visible = false;
                            OnClick(hex);
                        }
                    }
                    _pendingClick = null;
                }
            }
        }
    }

    // ---- Inspection ------------------------------------------------------------------

    /// <summary>Whether clicks only inspect rather than command: while someone other than the local human is playing.</summary>
    public bool Inspecting => _started && Engine.Winner == null && FailurePanel == null
                              && (!PlannedRounds || _shared == null ? Engine.CurrentPlayer.Controller != ControllerType.Human : _plan == null);

    /// <summary>Shows what stands on a tile without acting on it: a building, else its first visible unit, else the ground.</summary>
    public void Inspect(HexCoord hex)
    {
        _main.Audio.Play("click");
        // A building takes precedence over units on its tile.
        BuildingState? building = Engine.BuildingAt(hex);
        if (building != null)
        {
            ClearSelection();
            ShowBuilding(building);
            _inspectedHex = hex;
            _board.SetHighlight(HighlightKind.Selection, [hex]);
            return;
        }
        // Takes the first unit, in the order UnitsAt gives, that fog does not hide from the
        // viewer; hidden units fall through to the ground view.
        UnitState? unit = Engine.UnitsAt(hex).FirstOrDefault(u => !IsHiddenFromViewer(u));
        if (unit != null)
        {
            InspectUnit(unit);
            return;
        }
        ClearSelection();
        ShowTerrain(hex);
        _inspectedHex = hex;
        _board.SetHighlight(HighlightKind.Selection, [hex]);
    }

    /// <summary>A unit under the lens is kept by id, so the fog lifting or settling over it re-reads the same unit.</summary>
    private void InspectUnit(UnitState unit, bool fromSlot = false)
    {
        ClearSelection();
        // The unit is shown in slot form when it was opened from a building slot or is carried as
        // cargo.
        ShowUnit(unit, fromSlot || unit.IsCargo);
        _inspectedUnit = unit.Id;
        _inspectedFromSlot = fromSlot;
        _board.SetHighlight(HighlightKind.Selection, [unit.Position]);
    }

    /// <summary>Whether fog hides the unit from the viewing player; with no viewer nothing is hidden.</summary>
    private bool IsHiddenFromViewer(UnitState unit)
    {
        return Viewer is { } viewer ? Engine.IsHidden(unit, viewer) : false;
    }

    /// <summary>Moves refreshed the game behind the readings and fog may have shifted under them: re-read each by its subject.</summary>
    private void RefreshInspection()
    {
        // The current tab is kept only when a unit or a building tile is being inspected; bare
        // ground gives null. The || binds the unit test on its own, and the hex and building tests
        // together.
        PanelTab? behindTab = _inspectedUnit != null || _inspectedHex is { } tile && Engine.BuildingAt(tile) != null ? _tab : null;
        RefreshInspected();
        // The kept tab is restored only if it is still offered and the re-read left a subject;
        // otherwise only the stats are refreshed.
        if (behindTab is { } tab && TabAvailable(tab) && (_inspectedUnit != null || _inspectedHex != null))
        {
            ShowTab(tab);
        }
        else
        {
            UpdateStats();
        }
    }

    private void RefreshInspected()
    {
        if (_inspectedUnit is { } unit)
        {
            // Looks the unit up again by id; if it is gone or fog now hides it, the panel empties.
            UnitState? current = Engine.FindUnit(unit);
            if (current != null && !IsHiddenFromViewer(current))
            {
                InspectUnit(current, _inspectedFromSlot);
            }
            else
            {
                ShowNothing();
            }
        }
        else if (_inspectedHex is { } hex && Engine.BuildingAt(hex) is { } building)
        {
            // A bare ground tile is not re-read here; only a tile with a building is shown again.
            ShowBuilding(building);
            _inspectedHex = hex;
        }
    }

    /// <summary>The unit the lens rests on; null when resting on ground. Tests assert the lens subject.</summary>
    public int? InspectedUnitForTest => _inspectedUnit;

    // ---- Input → game actions ---------------------------------------------------------

    private HexCoord? PickAt(Vector2 screen)
    {
        Camera3D camera = _camera.Camera;
        // Casts a ray from the camera through the cursor and takes the first board tile it meets.
        Vector3 origin = camera.ProjectRayOrigin(screen);
        Vector3 direction = camera.ProjectRayNormal(screen);
        HexCoord? tile = _board.Pick(origin, direction);
        // A tile the selected unit can move to or act on wins.
        if (tile is { } hit && _selected != null && ((_reach?.Paths.ContainsKey(hit) ?? false) || _targetHexes.Contains(hit) || _repairHexes.Contains(hit) || _workHexes.Contains(hit) || _layHexes.Contains(hit)))
        {
            return hit;
        }
        // Then a tile with units on it.
        if (tile is { } here && Engine.UnitsAt(here).Any())
        {
            // A tile with any unit on it wins over a model pick, even when that unit is hidden by
            // fog.
            return here;
        }
        // Else the unit whose model shows nearest the cursor, aircraft first.
        if ((UnitModelAt(screen, true) ?? UnitModelAt(screen, false)) is { } overModel)
        {
            // Returns the unit's own tile, so a model drawn over a neighbouring tile still picks
            // the tile the unit stands on.
            return overModel.Position;
        }
        // May be null when the ray misses the board and no model is near.
        return tile;
    }

    private void OnHover(Vector2 screen)
    {
        HexCoord? hex = PickAt(screen);
        // Motion within the same picked tile returns early, so highlights and previews are not
        // redone on every mouse move.
        if (hex == _hover)
        {
            return;
        }
        _hover = hex;
        _board.SetHighlight(HighlightKind.Hover, hex is { } h ? new[] { h } : Array.Empty<HexCoord>());
        RefreshHoverRange();

        // Previews need a selected unit and no animation running, and apply in the Action phase or
        // when the reach has strikes; the Count test is also true when _reach is null.
        if (Busy || _selected == null || (Engine.Phase != GamePhase.Action && _reach?.Strikes.Count is not > 0))
        {
            return;
        }

        UnitState? target = hex is { } here && _targetHexes.Contains(here) ? TargetAt(here) : null;
        // Among repairable units on the tile, the one with the lowest health is previewed.
        UnitState? hurt = hex is { } spot && _repairHexes.Contains(spot) ? Engine.RepairTargets(_selected).Where(u => u.Position == spot).MinBy(u => u.Health) : null;
        // A repair preview takes precedence over an attack health preview on the same tile.
        if (hurt != null)
        {
            ShowRepairHealth(hurt);
        }
        else
        {
            ShowTargetHealth(target);
        }
        if (target != null)
        {
            ShowPreview(_selected, target);
        }
        else if (_focusedTarget == null)
        {
            _previewLabel.Visible = false;
            _previewLabel.Text = "";
        }
    }

    /// <summary>Shows the attack range of the longest-reaching visible unit under the cursor; none over a building.</summary>
    private void RefreshHoverRange()
    {
        // Over a building nothing is shown; otherwise, of the visible attackers on the tile, the
        // one with the largest MaxRange sets the highlight.
        UnitState? watch = _hover is { } hovered && Engine.BuildingAt(hovered) == null
            ? Engine.UnitsAt(hovered).Where(u => u.Type.CanAttack && !IsHiddenFromViewer(u)).MaxBy(u => u.Type.MaxRange)
            : null;
        _board.SetHighlight(HighlightKind.HoverRange, watch == null ? [] : AttackRangeHexes(watch));
    }

    /// <summary>Paints a defender's health plate already post-hit, so a blow lands as a decrease rather than a level change.</summary>
    private void ShowTargetHealth(UnitState? target)
    {
        if (target != null && _selected != null)
        {
            // The plate shows TargetHealthAfter from the engine's attack preview, not the
            // defender's current health.
            ShowHealthPreview(target, Engine.PreviewAttack(_selected, target).TargetHealthAfter, new Color("#ff8a80"));
        }
        else
        {
            ClearHealthPreview();
        }
    }

    /// <summary>Paints a patient's plate at full health, what the repair restores.</summary>
    private void ShowRepairHealth(UnitState patient) => ShowHealthPreview(patient, patient.Type.MaxHealth, new Color("#7dffb0"));

    /// <summary>Only one plate shows a preview at a time; the previous one is cleared first.</summary>
    private void ShowHealthPreview(UnitState unit, int health, Color color)
    {
        ClearHealthPreview();
        // A unit without a node gets no preview, but the previous plate has still been cleared.
        if (!_unitNodes.TryGetValue(unit.Id, out UnitNode? node))
        {
            return;
        }
        node.PreviewHealth(health, color);
        // The node is remembered so ClearHealthPreview can undo exactly this plate.
        _previewedNode = node;
    }

    /// <summary>Clears the previewed plate, if any.</summary>
    private void ClearHealthPreview()
    {
        _previewedNode?.ClearHealthPreview();
        _previewedNode = null;
    }

    private UnitState? TargetAt(HexCoord hex)
    {
        if (_selected == null)
        {
            return null;
        }
        // A target focused from a slot wins while it still exists and stands on this tile.
        if (_focusedTarget != null && _focusedTarget.Position == hex && Engine.FindUnit(_focusedTarget.Id) != null)
        {
            return _focusedTarget;
        }
        // In the Movement phase only the precomputed strikes count, keyed by tile, each naming its
        // target by id.
        if (Engine.Phase == GamePhase.Movement)
        {
            if (_reach?.Strikes.TryGetValue(hex, out StrikeOption opt) != true)
            {
                return null;
            }
            return Engine.FindUnit(opt.TargetId);
        }
        // In other phases, picks the weakest unit the selected one can hit; OrderBy is stable, so
        // ties keep UnitsAt order.
        return Engine.UnitsAt(hex).Where(u => Engine.CanHit(_selected, u)).OrderBy(u => u.Health).FirstOrDefault();
    }

    // ---- Side panel ------------------------------------------------------------------

    private void ShowBuilding(BuildingState building)
    {
        ClearPanel();
        FillTerrain(building.Position);
        _hasItem = true;
        _itemIsBuilding = true;
        _panelTitle.Text = Localization.T($"building.{building.Kind}");
        _portrait.Texture = _main.Portraits.Building(building.Type, BuildingModels.DomainOf(building.Kind), BuildingColor(building));
        _portrait.Visible = true;
        if (building.Owner is { } owner)
        {
            AddPortraitFlag(Engine.Players[owner].Nation);
        }
        Line(Localization.T("panel.budget_value"), building.BudgetValue.ToString(), null);
        if (building.Type == BuildingType.Factory)
        {
            Line(Localization.T("panel.factory_kind"), Localization.T($"domain.{building.FactoryDomain}"), null);
        }
        bool locked = IsLocked(building);
        List<UnitState> occupants = SlotUnits(building);
        // A locked building lists its occupants as they are; otherwise SlotLayout gives positions
        // where null entries are empty slots.
        UnitState?[] layout = locked ? occupants.Cast<UnitState?>().ToArray() : Engine.SlotLayout(building.Position);
        bool canBuild = !locked && CanCommandNow && Engine.CanBuildAt(building);
        if (locked)
        {
            var lockedLabel = new Label { Text = Localization.T("panel.locked"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            lockedLabel.AddThemeColorOverride("font_color", new Color("#ff9d80"));
            _details.AddChild(lockedLabel);
        }
        else
        {
            // Shows the number of occupants against a fixed capacity of 6.
            Line(Localization.T("panel.slots", occupants.Count, Rules.BuildingSlots), "", null);
        }
        for (int index = 0; index < layout.Length; index++)
        {
            var slot = new Button { CustomMinimumSize = new Vector2(150f, SlotHeight), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipText = true, ClipContents = true };
            UnitState? unit = layout[index];
            if (unit != null)
            {
                // Self-repair is offered only for the current player's own unit, in the Action
                // phase, in an unlocked building, when commands are allowed and the engine permits
                // it.
                Action? repair = !locked && CanCommandNow && unit.Owner == Engine.CurrentPlayer.Index && Engine.Phase == GamePhase.Action && Engine.CanRepairSelf(unit)
                    ? () => RepairSelf(unit)
                    : null;
                FillSlot(slot, unit, false, repair);
                AddCornerBadge(slot, unit.Type, Engine.Players[unit.Owner].Color, 20f);
                if (!SlotUsable(unit))
                {
                    slot.Disabled = true;
                    slot.Modulate = ShadedSlot;
                    if (Engine.IsConquering(unit))
                    {
                        slot.TooltipText += "\n" + Localization.T("panel.conquering");
                    }
                }
                // Godot does not emit Pressed from a disabled button, so shaded slots never reach
                // this handler.
                slot.Pressed += () => OnSlotPressed(unit);
            }
            else if (canBuild)
            {
                slot.Text = "+";
                slot.TooltipText = Localization.T("action.build");
                slot.Alignment = HorizontalAlignment.Center;
                slot.AddThemeFontSizeOverride("font_size", 40);
                slot.AddThemeColorOverride("font_color", new Color("#9fe28a"));
                // The for loop has one index variable shared by every iteration, so each closure
                // must capture its own copy, or every button would open the last slot.
                int at = index;
                slot.Pressed += () => OpenBuildDialog(building, at);
            }
            else
            {
                slot.Text = Localization.T("panel.slot_empty");
                slot.Disabled = true;
                if (!CanCommandNow)
                {
                    // Empty slots are shaded only when commands are not allowed.
                    slot.Modulate = ShadedSlot;
                }
            }
            _slots.AddChild(slot);
        }
        ShowTab(PanelTab.Item);
    }

    private void AddAction(string text, Action action)
    {
        var button = new Button { Text = text };
        button.Pressed += () =>
        {
            // Busy is checked at press time, not when the button was made, so a stale panel cannot
            // start an action mid-animation.
            if (!Busy)
            {
                action();
            }
        };
        _actions.AddChild(button);
    }

    private void ShowPreview(UnitState attacker, UnitState target)
    {
        AttackPreview preview = Engine.PreviewAttack(attacker, target);
        string text = Localization.T("panel.preview") + " – " + Localization.UnitName(target.Type) + "\n"
                      + Localization.T("panel.preview_damage", preview.Damage.Total, preview.Damage.PierceDamage, preview.Damage.BlastDamage) + "\n"
                      + Localization.T("panel.preview_after", preview.TargetHealthAfter) + "\n"
                      + (preview.HasCounter
                          ? Localization.T("panel.preview_counter", preview.CounterDamage.Total, preview.AttackerHealthAfter)
                          : Localization.T("panel.preview_no_counter"))
                      + (attacker.Type.SelfDestructs ? "\n" + Localization.T("panel.self_destructs") : "");
        _previewLabel.Text = text;
        _previewLabel.Visible = true;
        // Switches to the item tab only when a building or unit is shown there.
        if (_hasItem)
        {
            ShowTab(PanelTab.Item);
        }
    }

    private void OpenBuildDialog(BuildingState factory, int slot)
    {
        foreach (Node child in _buildList.GetChildren())
        {
            // QueueFree defers deletion to the end of the frame, so each child is detached first
            // to empty the list at once.
            _buildList.RemoveChild(child);
            child.QueueFree();
        }
        // The budget is read once; only types costing at most that much are offered, e.g. with 300
        // a type costing 300 shows and one costing 301 does not.
        int budget = Engine.CurrentPlayer.Budget;
        var title = new Label { Text = Localization.T("action.build_title", budget) };
        title.AddThemeFontSizeOverride("font_size", 21);
        _buildList.AddChild(title);
        List<UnitType> affordable = Engine.BuildableTypes(factory).Where(t => t.Cost <= budget).ToList();
        if (affordable.Count == 0)
        {
            _buildList.AddChild(new Label { Text = Localization.T("action.nothing_affordable") });
        }
        foreach (UnitType type in affordable)
        {
            var entry = new Button { CustomMinimumSize = new Vector2(0f, 68f) };
            // The row and its children ignore the mouse, so clicks pass through them to the entry
            // button.
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            row.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            row.OffsetLeft = 6f;
            row.OffsetRight = -8f;
            row.OffsetTop = 4f;
            row.OffsetBottom = -4f;
            row.AddThemeConstantOverride("separation", 10);
            row.AddChild(new TextureRect
            {
                Texture = _main.Portraits.Unit(type, Engine.CurrentPlayer.Color),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(76f, 60f),
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });
            row.AddChild(new Label
            {
                Text = Localization.T("action.build_entry", Localization.UnitName(type), type.Cost),
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });
            HBoxContainer icons = BuildIconStrip(type, Engine.CurrentPlayer.Color, 20f);
            icons.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(icons);
            entry.AddChild(row);
            // A foreach variable is fresh on each pass, so each entry builds its own type into the
            // slot chosen earlier.
            entry.Pressed += () => BuildUnit(factory, slot, type);
            _buildList.AddChild(entry);
        }
        var cancel = new Button { Text = Localization.T("action.cancel") };
        cancel.Pressed += () => _buildDialog.Visible = false;
        _buildList.AddChild(cancel);
        _buildDialog.Visible = true;
    }

    /// <summary>Orders the chosen type into the chosen slot; afterwards the factory is shown again
    /// with its new occupant.</summary>
    private void BuildUnit(BuildingState factory, int slot, UnitType type)
    {
        _buildDialog.Visible = false;
        Fire(RunCommandAsync(() => Cmd(new BuildCommand(factory.Id, type.Id, slot)), () =>
        {
            ShowBuilding(factory);
            _board.SetHighlight(HighlightKind.Selection, [factory.Position]);
        }));
    }

    /// <summary>A unit in a building repairs itself, as the slot's wrench asks.</summary>
    private void RepairSelf(UnitState unit) => Fire(RunCommandAsync(() => Cmd(new RepairSelfCommand(unit.Id)), null));

    private void OnSlotPressed(UnitState unit)
    {
        // While inspecting, a slot only opens its occupant in slot form and commands nothing.
        if (Inspecting)
        {
            _main.Audio.Play("click");
            InspectUnit(unit, true);
            return;
        }
        if (Busy)
        {
            return;
        }
        _main.Audio.Play("click");
        // An occupant the selected unit can hit on a target tile becomes the focused target, and
        // its preview is shown instead of selecting it.
        if (_selected != null && _targetHexes.Contains(unit.Position) && Engine.CanHit(_selected, unit))
        {
            _focusedTarget = unit;
            ShowPreview(_selected, unit);
            ShowTargetHealth(unit);
            return;
        }
        ClickUnit(unit, true);
    }
}
