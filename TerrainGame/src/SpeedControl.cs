/*
 * Builds a slider row that chooses one of the fixed Speeds multipliers by index. A chosen speed is
 * written into the shared GameScreen.AnimationSpeed, saved as the "animation_speed" setting
 * through main.Database, and shown as text through Format. The slider's value is a position in
 * Speeds, not the multiplier itself.
 */
using System;
using System.Globalization;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

/// <summary>
/// The match-speed multiplier, shared by every replay and sandbox surface.
/// </summary>
public static class SpeedControl
{
    /// <summary>The speeds offered; 1x is the untouched default.</summary>
    public static readonly float[] Speeds = { 0.25f, 0.5f, 1.0f, 2.0f, 4.0f, 8.0f };

    /// <summary>
    /// Builds a compact speed slider row that drives the game-wide speed.
    /// </summary>
    public static HBoxContainer Create(Main main, bool withLabel, bool compact = false)
    {
        var box = new HBoxContainer
        {
            SizeFlagsHorizontal = compact ? Control.SizeFlags.ShrinkBegin : Control.SizeFlags.ExpandFill,
        };
        box.AddThemeConstantOverride("separation", 8);
        if (withLabel)
        {
            box.AddChild(new Label { Text = Localization.T("speed.label") });
        }

        // This finds the first offered speed at or above the current one, with 0.001 slack for
        // float error. A stored 1.0 gives index 2 and a stored 3.0 gives index 4 (4x). Anything
        // above 8 finds nothing and returns -1, which the slider maps to the last index.
        int index = Array.FindIndex(Speeds, s => s >= GameScreen.AnimationSpeed - 0.001f);
        var slider = new HSlider
        {
            Name = "SpeedSlider",
            MinValue = 0,
            MaxValue = Speeds.Length - 1,
            Step = 1,
            Value = index < 0 ? Speeds.Length - 1 : index,
            CustomMinimumSize = new Vector2(compact ? 170 : 110, 0),
            SizeFlagsHorizontal = compact ? Control.SizeFlags.ShrinkBegin : Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = Localization.T("speed.tooltip"),
        };
        var value = new Label { CustomMinimumSize = new Vector2(44, 0) };
        // Format drops trailing zeros, so 0.25 shows "0.25×" and 4 shows "4×", using the display
        // culture.
        void Refresh() => value.Text = Format(GameScreen.AnimationSpeed);
        // The initial Value is set before this handler is attached, so building the row never
        // writes the setting. An off-list stored speed stays unsnapped until the user moves the
        // slider.
        slider.ValueChanged += v =>
        {
            // Because Step is 1 and the range is 0 to Length - 1, v is always a whole, in-range
            // index.
            GameScreen.AnimationSpeed = Speeds[(int)v];
            // Invariant culture keeps the stored text parseable the same way whatever the display
            // locale.
            main.Database.SetSetting("animation_speed",
                GameScreen.AnimationSpeed.ToString(CultureInfo.InvariantCulture));
            Refresh();
        };
        // The handler only fires on change, so the label is filled once here.
        Refresh();
        box.AddChild(slider);
        box.AddChild(value);
        return box;
    }

    /// <summary>The display text for a multiplier, such as "4×".</summary>
    public static string Format(float speed) =>
        speed.ToString("0.##", Localization.Culture) + "×";
}
