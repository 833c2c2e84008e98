/*
 * Draws a small thinking indicator from two tinted copies of one gear texture placed side by side.
 * The constructor builds both through Cog, and _Process turns them in opposite directions each
 * frame, only while the control is visible. BigAngle and SmallAngle expose how far each has
 * turned.
 */
namespace Terrain.Game;

using Godot;

/// <summary>
/// Two cogwheels turning against each other, saying that someone is thinking.
/// The big one turns at 70 degrees a second and the small one at that times
/// 22 over 16, so the teeth can mesh.
/// </summary>
public partial class GearsIcon : Control
{
    private readonly TextureRect _big;
    private readonly TextureRect _small;

    public GearsIcon(Color color)
    {
        // The big cog spans x 0 to 22 and y 2 to 24, the small one x 19 to 35, so 38 by 24 holds
        // both with the slight overlap that makes them mesh.
        CustomMinimumSize = new Vector2(38, 24);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _big = Cog(22, new Vector2(0, 2), color);
        _small = Cog(16, new Vector2(19, 0), color);
        AddChild(_big);
        AddChild(_small);
    }

    /// <summary>
    /// IgnoreSize lets the given size, not the texture's own, decide how large each cog is drawn.
    /// </summary>
    private static TextureRect Cog(float size, Vector2 position, Color color) => new()
    {
        Texture = GD.Load<Texture2D>("res://assets/icons/gear.svg"),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        CustomMinimumSize = new Vector2(size, size),
        Size = new Vector2(size, size),
        Position = position,
        Modulate = color,
        MouseFilter = MouseFilterEnum.Ignore,
        // Around its middle, not its corner, so a turn is a turn.
        PivotOffset = new Vector2(size / 2f, size / 2f),
    };

    /// <summary>How far each one has turned, in degrees.</summary>
    public float BigAngle => _big.RotationDegrees;
    public float SmallAngle => _small.RotationDegrees;

    public override void _Process(double delta)
    {
        // Spinning gears on a screen that nobody sees is cost for nothing.
        if (!IsVisibleInTree()) return;
        _big.RotationDegrees += (float)delta * 70f;
        // At 16 ms a frame the big cog gains 1.12 degrees and the small one loses 1.54, since 70
        // times 22 over 16 is 96.25 degrees a second.
        _small.RotationDegrees -= (float)delta * 70f * 22f / 16f;
    }
}
