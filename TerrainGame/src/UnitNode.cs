/*
 * Builds a unit's 3D piece and keeps its look in step with the game. Setup must run before the
 * other methods: it creates the body, an optional rotor under the body, and a billboarded health
 * label with a hidden skull sprite at the same spot, then shows the starting health. SetHealth
 * stores the real health and colours the number by its share of MaxHealth. PreviewHealth shows a
 * temporary value that ClearHealthPreview replaces with the stored one, and _Process animates the
 * rotor and hover every frame.
 */
using System;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

/// <summary>
/// 3D unit piece: a model with an optional spinning rotor and a floating health
/// read-out (a number, replaced by a skull at 0). The model can be greyed out.
/// </summary>
public partial class UnitNode : Node3D
{
    private MeshInstance3D _body;
    private MeshInstance3D _rotor;
    private Label3D _healthLabel;
    private Sprite3D _skull;
    private int _health;
    private float _time;
    public float Altitude { get; private set; }
    public int MaxHealth { get; private set; }
    public UnitType Type { get; private set; }

    public void Setup(UnitState unit, string color)
    {
        Type = unit.Type;
        var model = UnitModels.For(unit.Type, color);
        Altitude = model.Altitude;
        MaxHealth = unit.Type.MaxHealth;
        // Starting the clock at a per-unit offset puts units with different ids at different
        // points of the hover bob, e.g. id 3 starts at 2.1 s.
        _time = unit.Id * 0.7f;

        _body = new MeshInstance3D { Mesh = model.Body };
        _body.MaterialOverride = ModelBuilder.Painted;
        AddChild(_body);

        if (model.Rotor != null)
        {
            _rotor = new MeshInstance3D { Mesh = model.Rotor };
            _rotor.MaterialOverride = ModelBuilder.Painted;
            _rotor.Position = model.RotorPosition;
            // The rotor is a child of the body, so it rises and falls with the bob while spinning
            // about its own axis.
            _body.AddChild(_rotor);
        }

        _healthLabel = new Label3D
        {
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, FontSize = 44, OutlineSize = 14,
            PixelSize = 0.010f, Position = new Vector3(0, 1.05f, 0),
            RenderPriority = 2, OutlineRenderPriority = 1,
        };
        AddChild(_healthLabel);
        _skull = new Sprite3D
        {
            Texture = GD.Load<Texture2D>("res://assets/icons/skull.svg"),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, PixelSize = 0.007f,
            Position = _healthLabel.Position, RenderPriority = 2,
            Visible = false,
        };
        AddChild(_skull);
        SetHealth(unit.Health);
    }

    /// <summary>The health read-out currently floating over the unit.</summary>
    public string HealthText => _healthLabel.Text;

    /// <summary>True while the 💀 billboard is showing in place of a number.</summary>
    public bool ShowsSkull => _skull.Visible;

    /// <summary>Shows a previewed health value in the given colour.
    /// On 0 the number goes and the skull takes over.</summary>
    public void PreviewHealth(int health, Color color)
    {
        _healthLabel.Text = health.ToString();
        _healthLabel.Modulate = color;
        _healthLabel.Visible = health > 0;
        _skull.Visible = health <= 0;
    }

    public void ClearHealthPreview() => SetHealth(_health);

    public void SetHealth(int health)
    {
        _health = health;
        _skull.Visible = false;
        _healthLabel.Visible = true;
        _healthLabel.Text = health.ToString();
        // Example: 5 of 10 gives 0.5, which falls in the middle band and picks the second colour;
        // above 0.66 takes the first, 0.33 or below the third.
        float f = (float)health / MaxHealth;
        _healthLabel.Modulate = f > 0.66f ? new Color("#7dff7d") : f > 0.33f ? new Color("#ffe066") : new Color("#ff6b5e");
    }

    public bool Greyed { get; private set; }
    public void SetGreyed(bool greyed)
    {
        Greyed = greyed;
        var mat = greyed ? ModelBuilder.Greyed : ModelBuilder.Painted;
        _body.MaterialOverride = mat;
        // A material override applies only to its own mesh instance, so the rotor needs its own.
        if (_rotor != null) _rotor.MaterialOverride = mat;
    }

    /// <summary>Turns the model towards a ground direction.</summary>
    public void Face(Vector3 direction)
    {
        // Ignores a direction with almost no ground component, where the angle would be undefined.
        if (new Vector2(direction.X, direction.Z).LengthSquared() < 0.0001f) return;
        // Zero rotation faces -Z; for direction (1, 0, 0) the angle is Atan2(-1, 0) = -π/2.
        Rotation = new Vector3(0, Mathf.Atan2(-direction.X, -direction.Z), 0);
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;
        if (_rotor != null) _rotor.RotateY((float)delta * 22f);   // spinning rotor
        // Only raised units bob, 0.05 up and down at 1.6 rad/s.
        if (Altitude > 0)                                          // gentle hover bob
            _body.Position = new Vector3(0, Mathf.Sin(_time * 1.6f) * 0.05f, 0);
    }
}
