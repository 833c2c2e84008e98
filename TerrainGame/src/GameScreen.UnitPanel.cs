/*
 * Builds the board screen's side panel for a unit. ShowUnit either clears the panel and fills the
 * full sheet, or appends a compact card under the slot panel when opened from a slot. The full
 * sheet holds a portrait with flag and domain badge, stats, a source link, a photo and cargo or
 * mine slots. FillSlot draws a unit into a slot button and can overlay a wrench that runs a repair
 * callback. CanCommandNow gates every action, slot shading and usability. Shown photo ids are kept
 * in display order in _photoIds, and the ForTest properties read back the nodes that were built.
 */
using Godot;
using System.Linq;
using Terrain.Core;
using Terrain.Core.Ai;
using Terrain.Data;
using Terrain.Licensing;

namespace Terrain.Game;

/// <summary>Quick-game board screen: pick, move, attack, produce, end turn.</summary>
public partial class GameScreen : Node
{
    /// <summary>
    /// Builds the slot's face as a child VBox filling the button, inset by a small margin: the
    /// name, then a row with the portrait and health, plus carried weight when asked. Every child
    /// ignores the mouse so clicks reach the button. When repair is given, the content is dimmed
    /// and a centred wrench of 2×CellFrame square is laid on top. Pressing the wrench plays a click
    /// and calls repair, unless Busy.
    /// </summary>
    private void FillSlot(Button slot, UnitState unit, bool showWeight = false, System.Action? repair = null)
    {
        // The tooltip repeats name and health because the name label below is clipped with an
        // ellipsis.
        slot.TooltipText = $"{Localization.UnitName(unit.Type)} – {unit.Health}/{unit.Type.MaxHealth}";
        var box = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // FullRect with these offsets insets the content 6 px left and right and 3 px top and
        // bottom.
        box.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        box.OffsetLeft = 6; box.OffsetRight = -6;
        box.OffsetTop = 3; box.OffsetBottom = -3;
        box.AddThemeConstantOverride("separation", 0);
        var name = new Label
        {
            Text = Localization.UnitName(unit.Type),
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        name.AddThemeFontSizeOverride("font_size", 13);
        box.AddChild(name);
        var row = new HBoxContainer
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        row.AddThemeConstantOverride("separation", 8);
        row.AddChild(new TextureRect
        {
            Texture = _main.Portraits.Unit(unit.Type, Engine.Players[unit.Owner].Color),
            CustomMinimumSize = new Vector2(46, 46),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        });
        var hp = new Label
        {
            Text = $"{unit.Health}/{unit.Type.MaxHealth}",
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsVertical = Control.SizeFlags.Fill,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        hp.AddThemeFontSizeOverride("font_size", 13);
        // With weight, health and weight are stacked in a centred column, and health switches to
        // ShrinkCenter so the pair stays vertically centred.
        if (showWeight)
        {
            // A cargo slot tells you what the vehicle can still take on.
            var col = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
            col.AddThemeConstantOverride("separation", 0);
            hp.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            col.AddChild(hp);
            var weight = new Label
            {
                Text = $"{Localization.T("panel.weight")}: {unit.Type.Weight}",
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            weight.AddThemeFontSizeOverride("font_size", 12);
            weight.AddThemeColorOverride("font_color", new Color("#9fb3c4"));
            col.AddChild(weight);
            row.AddChild(col);
        }
        else row.AddChild(hp);
        box.AddChild(row);
        slot.AddChild(box);
        // Without a repair callback the slot gets no wrench and its content keeps full opacity.
        if (repair == null)
            return;
        var wrench = new TextureButton
        {
            Name = $"wrench_{unit.Id}",
            TextureNormal = IconTexture("wrench"),
            IgnoreTextureSize = true,
            StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
            Modulate = new Color("#4aa8ff"),
            TooltipText = Localization.T("action.repair_cost", Terrain.Core.GameEngine.RepairCost(unit.Type)),
            MouseDefaultCursorShape = Control.CursorShape.PointingHand
        };
        wrench.SetAnchorsPreset(Control.LayoutPreset.Center, false);
        wrench.OffsetLeft = -CellFrame;
        wrench.OffsetRight = CellFrame;
        wrench.OffsetTop = -CellFrame;
        wrench.OffsetBottom = CellFrame;
        // Only the content box is dimmed to 45% alpha. The wrench is a separate sibling added
        // later, so it stays fully opaque over the faded unit.
        box.Modulate *= new Color(1, 1, 1, 0.45f);
        // Hover brightens the tint, and exit restores exactly the base blue set above.
        wrench.MouseEntered += () => wrench.Modulate = new Color("#8fd0ff");
        wrench.MouseExited += () => wrench.Modulate = new Color("#4aa8ff");
        wrench.Pressed += () =>
        {
            // Presses are dropped while a command is still running.
            if (Busy)
                return;
            _main.Audio.Play("click");
            repair();
        };
        slot.AddChild(wrench);
    }

    /// <summary>
    /// True only when no inspection is on, nobody has won, no failure panel is open and the current
    /// player is human. On AI turns every slot action is off.
    /// </summary>
    private bool CanCommandNow =>
        !Inspecting && Engine.Winner == null && FailurePanel == null
        && Engine.CurrentPlayer.Controller == ControllerType.Human;

    /// <summary>The slot's cell is live: a selected attacker hits, else your own unit can move, repair or scan.</summary>
    private bool SlotUsable(UnitState unit)
    {
        if (!CanCommandNow)
            return false;
        // A selected unit makes this slot live when the unit's hex is among the target hexes and
        // Engine.CanHit allows the hit.
        var acting = _selected;
        if (acting != null && _targetHexes.Contains(unit.Position) && Engine.CanHit(acting, unit))
            return true;
        // Otherwise only the current player's own unit counts. Outside the Movement phase it must
        // be able to repair itself or scan for mines; in Movement it must be able to move.
        return unit.Owner == Engine.CurrentPlayer.Index
            && (Engine.Phase != GamePhase.Movement
                ? Engine.CanRepairSelf(unit) || Engine.CanScanMines(unit)
                : Engine.CanMove(unit));
    }

    private void AddPortraitBadge(UnitType type, string color)
        => AddPortraitBadge(type.Domain, color);

    /// <summary>Same icon that ends up on the unit's figurine, at portrait scale.</summary>
    private void AddPortraitBadge(Domain domain, string color)
    {
        // The 36 px badge is anchored at the portrait's horizontal centre and offset 71 to 107 px
        // to the right, mirroring the flag at −107 to −71.
        var badge = DomainIcon.ForBadge(domain, new Color(color), 36f,
            Localization.T("panel.domain_tooltip", Localization.T($"domain.{domain}")));
        badge.AnchorLeft = 0.5f; badge.AnchorRight = 0.5f;
        badge.OffsetLeft = 71; badge.OffsetRight = 107;
        badge.OffsetTop = 8; badge.OffsetBottom = 44;
        _portrait.AddChild(badge);
    }

    private void AddPortraitFlag(Nation nation)
    {
        var flag = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/flags/" + (nation == Nation.Ukraine ? "ua" : "ru") + ".svg"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            TooltipText = Localization.T($"nation.army.{nation}"),
            AnchorLeft = 0.5f, AnchorRight = 0.5f,
            OffsetLeft = -107, OffsetRight = -71, OffsetTop = 8, OffsetBottom = HelpIconRoom
        };
        // A transparent panel with a 1 px dark border outlines the flag. It ignores the mouse, so
        // the flag's own tooltip still shows.
        var border = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore };
        var frame = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0), BorderColor = new Color(0f, 0f, 0f, 0.8f) };
        frame.SetBorderWidthAll(1);
        border.AddThemeStyleboxOverride("panel", frame);
        border.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        flag.AddChild(border);
        _portrait.AddChild(flag);
    }

    /// <summary>Small anchored icon inside an existing slot button.</summary>
    private static void AddCornerBadge(Button button, UnitType type, string color, float size)
        => AddCornerBadge(button, type.Domain, color, size);

    private static void AddCornerBadge(Button button, Domain domain, string color, float size)
    {
        // The badge is a size×size square anchored bottom-right, inset 5 px from both edges. It
        // ignores the mouse so presses reach the button.
        var badge = DomainIcon.ForBadge(domain, new Color(color), size,
            Localization.T("panel.domain_tooltip", Localization.T($"domain.{domain}")));
        badge.MouseFilter = Control.MouseFilterEnum.Ignore;
        badge.SetAnchorsPreset(Control.LayoutPreset.BottomRight, false);
        badge.OffsetLeft = -size - 5; badge.OffsetRight = -5;
        badge.OffsetTop = -size - 5; badge.OffsetBottom = -5;
        button.AddChild(badge);
    }

    /// <summary>The unit's domain + which domains this unit can hit.</summary>
    private static HBoxContainer BuildIconStrip(UnitType type, string color, float size = 20f)
    {
        // The strip holds the unit's own domain icon, a separator, then one icon each for Ground,
        // Air and Sea.
        var strip = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        strip.AddThemeConstantOverride("separation", 4);
        strip.AddChild(DomainIcon.ForBadge(type.Domain, new Color(color), size,
            Localization.T("panel.domain_tooltip", Localization.T($"domain.{type.Domain}"))));
        var sep = new VSeparator { MouseFilter = Control.MouseFilterEnum.Ignore };
        strip.AddChild(sep);
        foreach (var domain in new[] { Domain.Land, Domain.Air, Domain.Water })
        {
            // Both CanAttack and a Targets bit are needed. For example, Targets holding only the
            // Air flag gives no, yes, no; with CanAttack false all three read no whatever Targets
            // holds.
            bool can = type.CanAttack && (type.Targets & DomainFlag(domain)) != 0;
            strip.AddChild(DomainIcon.ForTarget(domain, can, size,
                Localization.T("panel.can_attack", Localization.T($"domain.{domain}"),
                    Localization.T(can ? "panel.yes" : "panel.no"))));
        }
        // Runs after all icons are added, so every direct child, the separator included, ends up
        // ignoring the mouse whatever its factory set.
        foreach (var child in strip.GetChildren().OfType<Control>())
            child.MouseFilter = Control.MouseFilterEnum.Ignore;
        return strip;
    }

    /// <summary>Small strip pinned to the middle of a button's right edge (hover for tooltip).</summary>
    private static void AddIconStrip(Button button, UnitType type, string color)
    {
        var strip = BuildIconStrip(type, color, ModelPickRadius);
        // The strip is 106 px wide and 20 px tall, sits 8 px in from the right edge and is centred
        // vertically.
        float width = 106f;
        strip.SetAnchorsPreset(Control.LayoutPreset.CenterRight, false);
        strip.OffsetLeft = -width - 8; strip.OffsetRight = -8;
        strip.OffsetTop = -10f; strip.OffsetBottom = 10f;
        button.AddChild(strip);
    }

    private static RichTextLabel SourceLink(string url)
        => Link(Localization.T("panel.source") + ": ", url, url);

    private static RichTextLabel Link(string prefix, string text, string url,
        TextServer.AutowrapMode wrap = TextServer.AutowrapMode.Arbitrary)
    {
        // Prefix and text are escaped, but the URL goes into the tag as is. FitContent sizes the
        // label to its text, and scrolling is off.
        var label = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = true, ScrollActive = false,
            AutowrapMode = wrap, MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            TooltipText = url,
            Text = $"{EscapeBbcode(prefix)}[url={url}]{EscapeBbcode(text)}[/url]"
        };
        label.AddThemeFontSizeOverride("normal_font_size", 12);
        label.AddThemeColorOverride("default_color", new Color("#8fa3b2"));
        label.MetaClicked += (meta) =>
        {
            string raw = meta.AsString();
            if (raw.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
                OS.ShellOpen(raw);
        };
        return label;
    }

    // Godot BBCode: a literal '[' in the label text would otherwise open a tag.
    private static string EscapeBbcode(string text) => text.Replace("[", "[lb]");

    /// <summary>Photo of the real equipment with a visible author credit.</summary>
    private void AddUnitPhoto(UnitType type) => AddPhoto(type.Id);

    /// <summary>Exhibit ids already on display, in order.</summary>
    public IReadOnlyList<string> PanelPhotoIdsForTest => _photoIds;

    /// <summary>Photo + byline for an exhibit.</summary>
    private void AddPhoto(string id)
    {
        UnitPhoto? p = UnitPhotos.For(id);
        // With no photo for the id, nothing is added and the id is not recorded, so _photoIds
        // lists only exhibits actually shown.
        if (p == null)
            return;
        _photoIds.Add(id);
        _photoBox.AddChild(new TextureRect
        {
            Texture = p.Texture,
            CustomMinimumSize = new(0, Mathf.Min(210f, 315f * p.Texture.GetHeight() / p.Texture.GetWidth())),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TooltipText = p.Page
        });
        // Stamps use their own credit key; the artist and licence fill its placeholders.
        string credit = Localization.T(
            p.IsStamp ? "panel.stamp_credit" : "panel.photo_credit", p.Artist, p.License);
        // The credit and a dash come first, then a fixed link text that targets the photo's page.
        // It wraps by word instead of Link's Arbitrary default.
        _photoBox.AddChild(Link(credit + " – ", "Wikimedia Commons", p.Page,
            TextServer.AutowrapMode.WordSmart));
    }

    public Texture2D? UnitPhotoForTest
        => _photoBox.GetChildren().OfType<TextureRect>().FirstOrDefault()?.Texture;

    public string UnitPhotoCreditForTest
        => _photoBox.GetChildren().OfType<RichTextLabel>().FirstOrDefault()?.GetParsedText() ?? "";

    public DomainIcon? PortraitBadgeForTest
        => _portrait.GetChildren().OfType<DomainIcon>().FirstOrDefault();

    /// <summary>Weapon/target icons in the unit sheet (portrait corners excluded).</summary>
    public IReadOnlyList<DomainIcon> TargetIconsForTest
        => _details.GetChildren().OfType<HBoxContainer>()
            .SelectMany(row => row.GetChildren().OfType<DomainIcon>()).ToList();

    public RichTextLabel? SourceLinkForTest
        => _details.GetChildren().OfType<RichTextLabel>().FirstOrDefault();

    /// <summary>Full sheet, or a compact one that keeps the slot panel too ('fromSlot').</summary>
    private void ShowUnit(UnitState unit, bool fromSlot = false)
    {
        Control target;
        // From a slot, the slot card, actions and scan box are emptied and the card is written
        // into _slotDetail. Otherwise the whole panel is cleared and terrain is shown for the
        // unit's hex; cargo has none, so it gets null.
        if (fromSlot)
        {
            // A unit's own card would otherwise keep accumulating below its own slot.
            foreach (var extra in new Node[] { _slotDetail, _actions, _scanBox })
                foreach (var child in extra.GetChildren())
                {
                    // Detaching before QueueFree removes the old nodes from the container at once
                    // instead of at frame end, so they are never laid out next to the new card.
                    extra.RemoveChild(child);
                    child.QueueFree();
                }
            target = _slotDetail;
        }
        else
        {
            ClearPanel();
            target = _details;
            FillTerrain(unit.IsCargo ? null : unit.Position);
        }
        _hasItem = true;
        var type = unit.Type;
        var owner = Engine.Players[unit.Owner];
        // A board unit picked from a slot gets only the conquering note and its actions, with no
        // stats, and the method stops here.
        if (fromSlot && !unit.IsCargo)
        {
            if (Engine.IsConquering(unit))
            {
                var note = new Label { Text = Localization.T("panel.conquering"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
                note.AddThemeColorOverride("font_color", new Color("#f0d060"));
                target.AddChild(new HSeparator());
                target.AddChild(note);
            }
            AddSlotUnitActions(unit);
            ShowTab(PanelTab.Item);
            return;
        }
        // A cargo unit picked from a slot gets a title heading its compact card, as it has no
        // portrait.
        if (fromSlot)
        {
            target.AddChild(new HSeparator());
            var title = new Label { Text = Localization.UnitName(type), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            title.AddThemeFontSizeOverride("font_size", 18);
            title.AddThemeColorOverride("font_color", new Color("#9fd0ef"));
            target.AddChild(title);
        }
        else
        {
            // The full sheet sets the panel title and builds the portrait with its badge and flag.
            _panelTitle.Text = Localization.UnitName(type);
            AddPortraitBadge(type, owner.Color);
            AddPortraitFlag(owner.Nation);
            _portrait.Texture = _main.Portraits.Unit(type, owner.Color);
            _portrait.Visible = true;
        }
        Line(Localization.T("panel.class"), Localization.T($"class.{type.Class}"), target);
        Line(Localization.T("panel.health"), $"{unit.Health} / {type.MaxHealth}", target);
        target.AddChild(PierceBlastRow(Localization.T("panel.damage"),
            type.PierceDamage, type.BlastDamage, Localization.T("panel.pierce_damage"), Localization.T("panel.blast_damage")));
        // Shows "2–4" when minimum and maximum differ, and a single "3" when they match.
        string range = type.MinRange != type.MaxRange ? $"{type.MinRange}–{type.MaxRange}" : $"{type.MaxRange}";
        Line(Localization.T("panel.range"), range, target);
        target.AddChild(TargetRow(type));
        target.AddChild(PierceBlastRow(Localization.T("panel.armor"),
            type.PierceArmor, type.BlastArmor, Localization.T("panel.pierce_armor"), Localization.T("panel.blast_armor")));
        // Remaining/total is shown only in the Movement phase for a unit that has not moved and has
        // MovePointsLeft set. The remaining figure comes from Engine.MovePointsLeft; in every
        // other case only type.Move is shown.
        string move = Engine.Phase == GamePhase.Movement && unit.MovePointsLeft is int left && !unit.HasMoved
            ? $"{Engine.MovePointsLeft(unit)} / {type.Move}" : $"{type.Move}";
        Line(Localization.T("panel.move"), move, target);
        Line(Localization.T("panel.weight"), $"{type.Weight}", target);
        Line(Localization.T("panel.cost"), $"{type.Cost}", target);
        if (type.SelfDestructs)
        {
            var kamikaze = new Label { Text = Localization.T("panel.self_destructs"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            kamikaze.AddThemeColorOverride("font_color", new Color("#ff9d80"));
            target.AddChild(kamikaze);
        }
        if (type.TransportCount > 0)
        {
            // Capacity is capped at 6, the same cap AddCargoSlots uses for slots. TransportCount 8
            // with two aboard reads "2/6".
            int capacity = System.Math.Min(Rules.BuildingSlots, type.TransportCount);
            // Load figures are hidden only when a viewer is set and not allied with the owner;
            // with no viewer the full load shows. Hidden loads show only the capacity and the
            // weight limit.
            bool detail = Viewer is int viewer ? Engine.AreAllied(unit.Owner, viewer) : true;
            Line(Localization.T("panel.capacity"), detail ? $"{unit.Cargo.Count}/{capacity}" : $"{capacity}", target);
            string carried = detail
                ? $"{unit.Cargo.Sum(c => c.Type.Weight)}/{type.TransportWeight}"
                : $"{type.TransportWeight}";
            Line(Localization.T("panel.transport_weight"), carried, target);
            if (!fromSlot)
                AddCargoSlots(unit);
        }
        // Mine slots are built only on the full sheet.
        if (type.MineCapacity > 0 && !fromSlot)
            AddMineSlots(unit);
        target.AddChild(SourceLink(type.Source));
        if (!fromSlot)
            AddUnitPhoto(type);
        // Reached by the full sheet and by cargo picked from a slot, so the note comes after the
        // stats in both.
        if (Engine.IsConquering(unit))
        {
            var note = new Label { Text = Localization.T("panel.conquering"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            note.AddThemeColorOverride("font_color", new Color("#f0d060"));
            target.AddChild(note);
        }
        // Actions come after the stats, and then the panel switches to the item tab.
        AddSlotUnitActions(unit);
        ShowTab(PanelTab.Item);
    }

    private void AddSlotUnitActions(UnitState unit)
    {
        if (!CanCommandNow)
            return;
        // The action label shows the repair cost; the command runs with no follow-up callback.
        if (Engine.CanRepairSelf(unit))
            AddAction(Localization.T("action.repair_cost", Terrain.Core.GameEngine.RepairCost(unit.Type)),
                () => Fire(RunCommandAsync(() => Cmd(new RepairSelfCommand(unit.Id)), null)));
        if (Engine.CanScanMines(unit))
        {
            var scan = new Button { Text = Localization.T("action.scan_mines") };
            scan.Pressed += () =>
            {
                if (Busy)
                    return;
                // After the scan, a toast appears if rounds are planned and a plan exists. The
                // full sheet is then redrawn and the unit's hex is highlighted as the selection.
                Fire(RunCommandAsync(() => Cmd(new ScanMinesCommand(unit.Id)), () =>
                {
                    if (PlannedRounds && _plan != null)
                        Toast(Localization.T("hud.scan_planned"));
                    ShowUnit(unit);
                    _board.SetHighlight(HighlightKind.Selection, [unit.Position]);
                }));
            };
            _scanBox.AddChild(scan);
        }
    }

    private void AddMineSlots(UnitState engineer)
    {
        // One slot is made per unit of capacity: the first Mines slots are filled and the rest are
        // disabled as empty. Capacity 3 with one mine gives one filled slot and two empty ones.
        for (int i = 0; i < engineer.Type.MineCapacity; i++)
        {
            var slot = new Button
            {
                CustomMinimumSize = new Vector2(150, SlotHeight),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                ClipText = true,
                ClipContents = true
            };
            if (i < engineer.Mines)
            {
                slot.Name = $"mine_slot_{i}";
                slot.Icon = _main.Portraits.Mine;
                slot.ExpandIcon = true;
                slot.Text = "TM-62";
                slot.TooltipText = Localization.T("mine.full_name");
                slot.AddThemeConstantOverride("icon_max_width", 46);
                AddCornerBadge(slot, Domain.Land, Engine.Players[engineer.Owner].Color, ModelPickRadius);
                // A filled mine slot only plays a click and issues no command.
                slot.Pressed += () => _main.Audio.Play("click");
            }
            else
            {
                slot.Text = Localization.T("panel.slot_empty");
                slot.Disabled = true;
            }
            _slots.AddChild(slot);
        }
    }

    private void AddCargoSlots(UnitState truck)
    {
        // A non-allied viewer sees no cargo slots at all.
        if (Viewer is int viewer && !Engine.AreAllied(truck.Owner, viewer))
            return;
        int capacity = System.Math.Min(Rules.BuildingSlots, truck.Type.TransportCount);
        for (int i = 0; i < capacity; i++)
        {
            var slot = new Button
            {
                CustomMinimumSize = new Vector2(150, SlotHeight),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                ClipText = true,
                ClipContents = true
            };
            if (i < truck.Cargo.Count)
            {
                var cargo = truck.Cargo[i];
                // Cargo slots show weight and pass no repair callback, so they never get a wrench.
                FillSlot(slot, cargo, true);
                AddCornerBadge(slot, cargo.Type, Engine.Players[cargo.Owner].Color, ModelPickRadius);
                // Slots that are not usable are shaded but still react to presses.
                if (!SlotUsable(cargo))
                    slot.Modulate = ShadedSlot;
                slot.Pressed += () => OnSlotPressed(cargo);
            }
            else
            {
                slot.Text = Localization.T("panel.slot_empty");
                slot.Disabled = true;
                // Empty slots are shaded only when commands are unavailable.
                if (!CanCommandNow)
                    slot.Modulate = ShadedSlot;
            }
            _slots.AddChild(slot);
        }
    }
}
