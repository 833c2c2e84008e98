/*
 * Shows one activity state at a time in a 28×24 slot: Show picks the kind, toggles the two child
 * controls (a GearsIcon for Thinking, a texture for the planning and acting glyphs) and queues a
 * redraw. _Process advances one shared clock that drives the acting pulse and the per-frame
 * redraws. _Draw paints the Moving sweep and the Waiting hourglass itself. The hourglass loops
 * through a 3 s run and a 0.7 s flip, drawn in a rotated and scaled local frame centred on the
 * slot.
 */
using System;
using System.Linq;
using Godot;

namespace Terrain.Game;

/// <summary>A status line's activity column: spinning gears (AI is thinking), a turning hourglass
/// (waiting for an action), the pin's move/attack glyph (an action being planned), the same glyph
/// pulsing (acting), a swept circle (moving), or a gap.</summary>
public partial class ActivityIcon : Control
{
    public enum Kind { None, PlanMoves, PlanActions, Thinking, Moving, Acting, Waiting }

    /// <summary>
    /// Starts as None, so nothing is visible until Show is called with another kind.
    /// </summary>
    public Kind Shown { get; private set; }
    public float GearsAngle => _gears.BigAngle;

    private readonly GearsIcon _gears;
    private readonly TextureRect _symbol;
    /// <summary>
    /// Seconds accumulated only while a non-None kind is on screen. Show never resets it, so the
    /// sweep and the hourglass resume at whatever phase it holds.
    /// </summary>
    private double _time;

    public ActivityIcon()
    {
        _gears = new GearsIcon(Yellow) { Visible = false, Position = new Vector2(-4f, 0f), Scale = new Vector2(0.9f, 0.9f) };
        // The pivot sits at the middle of the 22×22 rect, so the Acting pulse grows and shrinks
        // about its centre rather than its corner.
        _symbol = new TextureRect
        {
            Visible = false, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Size = new Vector2(22f, 22f),
            Position = new Vector2(3f, 1f), PivotOffset = new Vector2(11f, 11f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        CustomMinimumSize = new Vector2(28f, 24f);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_gears);
        AddChild(_symbol);
    }

    public void Show(Kind kind)
    {
        // Repeating the current kind is a no-op, which keeps the texture load and the scale reset
        // off the per-frame path.
        if (kind == Shown) return;
        Shown = kind;
        _gears.Visible = kind == Kind.Thinking;
        _symbol.Visible = kind is Kind.PlanMoves or Kind.PlanActions or Kind.Acting;
        if (_symbol.Visible)
        {
            // attack red, move sky blue - straight from the pin glyphs
            bool attacks = kind != Kind.PlanMoves;
            // Loaded on every switch into a glyph kind. PlanActions and Acting share the attack
            // glyph, and only PlanMoves uses the move glyph.
            _symbol.Texture = GD.Load<Texture2D>("res://assets/icons/" + (attacks ? "status_attack" : "status_move") + ".svg");
            _symbol.Modulate = new Color(attacks ? "#ff8a70" : "#8fd3ff");
            // Clears any scale left mid-pulse by Acting, so a planning glyph always shows at full
            // size.
            _symbol.Scale = Vector2.One;
        }
        // Needed even for kinds drawn by children, so a sweep or hourglass left over from the
        // previous kind is erased.
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // When hidden or None the clock stops as well, so animations don't jump ahead while the
        // control is off screen.
        if (!IsVisibleInTree() || Shown == Kind.None)
            return;
        _time += delta;
        if (Shown == Kind.Acting)
            _symbol.Scale = Vector2.One * (0.9f + 0.18f * Mathf.Abs(Mathf.Sin((float)_time * 5f)));
        if (Shown is Kind.Moving or Kind.Waiting)
            QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 center = new(14f, 12f);
        if (Shown == Kind.Moving)
        {
            // Five spokes 72° apart turn at 6 rad/s, about one revolution per second, inside the
            // 9.5-radius ring.
            DrawArc(center, 9.5f, 0f, Mathf.Tau, 32, Frame, 3f, true);                             // the circle
            for (int k = 0; k < 5; k++)
            {
                float angle = (float)_time * 6f + k * Mathf.Tau / 5f;                              // the sweep around it
                DrawLine(center, center + Vector2.FromAngle(angle) * 8.5f, Frame, 1.6f, true);
            }
            DrawCircle(center, 3f, Yellow);
        }
        else if (Shown == Kind.Waiting)
            DrawHourglass(center);
    }

    // --- the hourglass: lathed glass, sand, thin stream, flip ---

    private const float Bulb = 9f;
    private const float SandDepth = 6.2f;
    private const double RunSeconds = 3d;
    private const double TurnSeconds = 0.7;

    private static readonly Color Yellow = new("#f0d060");
    private static readonly Color Sand = new("#c9b06a");
    private static readonly Color Frame = new("#c3d0da");
    private static readonly Color Brass = new("#d9a441");
    private static readonly Color BrassShade = new("#8f6524");
    private static readonly Color Glass = new(0.6f, 0.8f, 0.95f, 0.16f);
    private static readonly Color Shine = new(1f, 1f, 1f, 0.55f);
    private static readonly Color Grain = new("#f2d78c");

    // a lathed profile, radius by the relative height k = |y| / 9
    private static float GlassHalf(float y)
    {
        // The profile is even in y, so both flasks match. For example, y = ±4.5 gives k = 0.5 and
        // a radius of about 5.6.
        float k = Math.Clamp(Mathf.Abs(y) / 9f, 0f, 1f);
        // Both branches give 6.6 at k = 0.7, so the profile is continuous there. It runs from 0.9
        // at the neck to 5.3 at the ends.
        return k < 0.7f
            ? 0.9f + 5.7f * Mathf.Pow(Mathf.Sin(k / 0.7f * Mathf.Pi / 2f), 1.7f)                   // the tapered neck
            : 6.6f - 1.3f * Mathf.Pow((k - 0.7f) / 0.3f, 2f);                                      // the heel
    }

    // sand as a polygon filled between its level (bent by the displacement) and the floor (the slope)
    private void DrawSand(float surface, float floor, float bend)
    {
        float Inner(float y) => Math.Max(0.35f, GlassHalf(y) - 0.75f);                             // the sand's own width inside the glass
        // Skips layers thinner than 0.7 units. A nearly empty basin draws no sliver.
        if (floor - surface < 0.7f) return;
        // The outline is traced as a loop: nine level points from left to right, then the right
        // wall down to the floor, then the left wall back up. The first nine points are therefore
        // exactly the level.
        var outline = new System.Collections.Generic.List<Vector2>();
        for (int i = 0; i <= 8; i++)
        {
            float t = i / 8f * 2f - 1f;                                                            // its displacement bulges its middle
            // A positive bend lowers the middle of the level, which reads as a funnel. A negative
            // bend raises it, which reads as a heap. The ends stay on the walls.
            outline.Add(new Vector2(t * Inner(surface), surface + bend * (1f - Mathf.Abs(t))));
        }
        for (int i = 1; i <= 8; i++)
        {
            float y = Mathf.Lerp(surface, floor, i / 8f);
            outline.Add(new Vector2(Inner(y), y));
        }
        for (int i = 8; i >= 1; i--)
        {
            float y = Mathf.Lerp(surface, floor, i / 8f);
            outline.Add(new Vector2(-Inner(y), y));
        }
        DrawColoredPolygon(outline.ToArray(), Sand);
        DrawPolyline(outline.Take(9).ToArray(), Grain, 0.8f, true);                                // the level's glint
    }

    private void DrawHourglass(Vector2 center)
    {
        // The 3.7 s loop equals RunSeconds plus TurnSeconds. For example, at t = 3.35, turn = 0.5
        // and eased = 0.5, so the glass is a quarter turn round and shrunk to 0.86.
        double t = _time % 3.7;                                                                    // run, then turn
        float drained = (float)Math.Min(1d, t / 3d);
        float turn = (float)Math.Max(0d, (t - 3d) / TurnSeconds);
        float eased = turn * turn * (3f - 2f * turn);
        // Everything up to the reset at the end is drawn in glass coordinates: origin at the neck,
        // y from -9 to 9.
        DrawSetTransform(center, eased * Mathf.Pi, Vector2.One * (1f - 0.14f * Mathf.Sin(turn * Mathf.Pi)));

        // the glass, one flask traced and mirrored
        var left = new System.Collections.Generic.List<Vector2>();
        for (int j = -12; j <= 12; j++)
        {
            float y = j / 12f * 9f;
            // The list named left traces the outline at negative x, from top to bottom. Mirroring
            // it and appending the mirror reversed closes one polygon around both flasks.
            left.Add(new Vector2(-GlassHalf(y), y));
        }
        var right = left.Select(p => new Vector2(-p.X, p.Y)).ToList();
        var flask = new System.Collections.Generic.List<Vector2>(left);
        flask.AddRange(right.Reverse<Vector2>());
        DrawColoredPolygon(flask.ToArray(), Glass);

        // sand and stream - the surface meets the slope, so no seam where they part
        if (turn <= 0f)
        {
            // upright: both basins at once, the narrowing stream between them
            float topSurface = SandDepth * (1f - drained);
            // The dip is capped at 60% of the remaining depth, so the funnel never cuts below the
            // floor at -0.2. At drained 0.5, the level sits at -3.1 with a dip of about 1.4.
            float slant = 1.5f * Mathf.Sin(drained * Mathf.Pi * 0.85f + 0.15f);
            DrawSand(-topSurface, -0.2f, Math.Min(slant, topSurface * 0.6f));
            float bottomSurface = SandDepth * drained;
            // The heap rises up to 2.2 above its level. At drained 0.5 the level is at 5.9 and the
            // heap is 2.17 high.
            DrawSand(9f - bottomSurface, 8.6f, -Math.Min(2.2f, bottomSurface * 0.7f));
            if (drained > 0.01f && drained < 0.98f)
            {
                // a stream thinning as the top empties
                float from = 9f - bottomSurface - Math.Min(2.2f, bottomSurface * 0.7f);
                // The stream falls from just under the neck to the heap's peak. At drained 0.5
                // that peak is 9 - 3.1 - 2.17 ≈ 3.73.
                DrawLine(new Vector2(0f, -0.8f), new Vector2(0f, from), Sand with { A = 0.75f }, 0.9f, true);
                for (int k = 0; k < 3; k++)
                {
                    // Each grain cycles 2.2 times a second, a third of a cycle apart. Squaring the
                    // phase makes the fall speed up toward the heap.
                    float grainY = (float)((_time * 2.2 + k / 3d) % 1d);
                    DrawCircle(new Vector2(k == 1 ? 0.45f : -0.35f, grainY * grainY * Math.Max(0f, from)), 0.65f, Grain);
                }
            }
        }
        else
        {
            // rolled past the run: the flasks swap - what fell grows on the glass that was above
            float top = Mathf.Lerp(9f - SandDepth, 0.2f, eased);
            // The sand rises from the bottom flask's heap to between 0.2 and 6.4 as the glass
            // turns half a circle. After the π rotation that sits at -6.4 to -0.2 on screen,
            // matching the full top at the start of the next run.
            DrawSand(top, Math.Min(8.6f, top + SandDepth), Mathf.Lerp(-2.2f, 0f, eased));
        }

        // the glass's rim, and each flask's lit flank
        DrawPolyline(new ReadOnlySpan<Vector2>(left.ToArray()), Frame, 1.1f, true);
        DrawPolyline(new ReadOnlySpan<Vector2>(right.ToArray()), Frame, 1.1f, true);
        // The sheens are slices of the traced outline shifted 1.4 inward. They are taken where y
        // lies between -7.6 and -3.4 above, and between 3.4 and SandDepth below, with the lower
        // one fainter.
        DrawPolyline(new ReadOnlySpan<Vector2>([.. left.Where(p => p.Y > -7.6f && p.Y < -3.4f).Select(p => p + new Vector2(1.4f, 0f))]), Shine, 0.9f, true);
        DrawPolyline(new ReadOnlySpan<Vector2>([.. left.Where(p => p.Y > 3.4f && p.Y < SandDepth).Select(p => p + new Vector2(1.4f, 0f))]), Shine with { A = 0.3f }, 0.9f, true);

        // the standing frame: two pillars clasping both flasks, a brass band at each end
        foreach (float side in new float[] { -1f, 1f })
            DrawLine(new Vector2(side * 8f, -9f - 0.8f), new Vector2(side * 8f, 9f + 0.8f), BrassShade, 1.1f, true);
        foreach (float end in new float[] { -9f - 1.3f, 9f + 1.3f })
        {
            DrawLine(new Vector2(-8f, end), new Vector2(8f, end), Brass, 2.4f, true);
            DrawCircle(new Vector2(-8f, end), 1.5f, Brass);
            DrawCircle(new Vector2(8f, end), 1.5f, Brass);
            // The shade line is pushed 0.8 outward from each band, since Math.Sign of end is -1 at
            // the top and +1 at the bottom.
            DrawLine(new Vector2(-7.5f, end + 0.8f * Math.Sign(end)), new Vector2(7.5f, end + 0.8f * Math.Sign(end)), BrassShade, 0.8f, true);
        }
        // Restores the identity transform so the rotation and scale don't carry into other drawing
        // on this control.
        DrawSetTransform(Vector2.Zero, 0f, null);
    }
}
