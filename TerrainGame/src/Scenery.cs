/*
 * Builds the atmosphere and light rig for the 3D map under a given parent: one WorldEnvironment
 * holding a procedural sky, flat-colour ambient light, filmic tonemapping, SSAO, glow, fog and a
 * colour adjustment, then a shadowed key light and an unshadowed fill light. Add creates these
 * nodes in that order and ends by calling ApplyGraphics. ApplyGraphics walks the parent's direct
 * children and turns the costlier effects off or back on according to GameScreen.SimpleGraphics.
 * It only looks at direct children, so the rig must stay directly under the parent for later calls
 * to reach it.
 */
using Godot;

namespace Terrain.Game;

/// <summary>
/// Lighting and atmosphere for a 3D map view: ambient occlusion and bloom on
/// filmic tonemapping, distance fog that reads as the atmosphere, and a
/// shadow-casting sun above a cool fill. The reference artwork
/// delivered presence precisely through these effects.
/// </summary>
public static class Scenery
{
    /// <summary>
    /// Adds the environment and light rig to the given parent (a SubViewport).
    /// </summary>
    public static void Add(Node parent)
    {
        // This material only paints the background; ambient light comes from the flat colour set
        // on the environment, not from this sky.
        var sky = new ProceduralSkyMaterial
        {
            // A sombre night sky: the playing field carries the light, not
            // the sky.
            SkyTopColor = new Color("#0b1220"),
            SkyHorizonColor = new Color("#3a4658"),
            GroundBottomColor = new Color("#0d1420"),
            GroundHorizonColor = new Color("#243044"),
            SunAngleMax = 18.0f,
            SunCurve = 0.2f,
        };
        parent.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Sky,
                Sky = new Godot.Sky { SkyMaterial = sky },
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color("#b9c9dd"),
                // Ambient supplies the fill that the sun leaves.
                AmbientLightEnergy = 0.5f,
                TonemapMode = Godot.Environment.ToneMapper.Filmic,
                TonemapExposure = 1.0f,
                SsaoEnabled = true,
                SsaoRadius = 1.4f,
                SsaoIntensity = 1.8f,
                SsilEnabled = false,
                GlowEnabled = true,
                GlowIntensity = 0.45f,
                GlowBloom = 0.08f,
                GlowHdrThreshold = 1.15f,
                FogEnabled = true,
                FogLightColor = new Color("#2d3744"),
                FogDensity = 0.004f,
                FogSkyAffect = 0.2f,
                AdjustmentEnabled = true,
                AdjustmentContrast = 1.05f,
                AdjustmentSaturation = 0.96f,
            },
        });

        // ApplyGraphics overwrites the blur, angular distance and shadow mode at the end of Add
        // with its own literals, so a change to those three values here must be repeated there.
        var key = new DirectionalLight3D
        {
            LightEnergy = 1.2f,
            LightColor = new Color("#ffe3b8"),
            ShadowEnabled = true,
            // Soft penumbra in the manner of the reference image's sunlight.
            DirectionalShadowMaxDistance = 110.0f,
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits,
            ShadowBlur = 1.6f,
            LightAngularDistance = 1.2f,
        };
        key.RotationDegrees = new Vector3(-42.0f, -38.0f, 0.0f);
        parent.AddChild(key);

        // With shadows off, this light never matches ApplyGraphics' light branch and keeps these
        // settings in both modes.
        var fill = new DirectionalLight3D
        {
            LightEnergy = 0.28f,
            LightColor = new Color("#8fb4e0"),
            ShadowEnabled = false,
        };
        fill.RotationDegrees = new Vector3(-30.0f, 140.0f, 0.0f);
        parent.AddChild(fill);
        // This runs last so that the environment and both lights are already children when the
        // toggle walks them; in Simple mode the richer settings above are replaced at once.
        ApplyGraphics(parent);
    }

    /// <summary>Applies the Simple graphics override to the 3D environment.</summary>
    public static void ApplyGraphics(Node parent)
    {
        // The flag is read once per call, so after the setting changes this method must be called
        // again to take effect.
        bool simple = GameScreen.SimpleGraphics;
        foreach (var child in parent.GetChildren())
        {
            // The property pattern skips an environment node whose Environment is null.
            if (child is WorldEnvironment { Environment: { } env })
            {
                env.SsaoEnabled = !simple;
                env.GlowEnabled = !simple;
            }
            else if (child is DirectionalLight3D light && light.ShadowEnabled)
            {
                // Only shadow-casting lights reach this branch, which in the rig built by Add is
                // just the key light.
                light.ShadowBlur = simple ? 0f : 1.6f;
                light.LightAngularDistance = simple ? 0f : 1.2f;
                // Simple uses one shadow cascade.
                light.DirectionalShadowMode = simple
                    ? DirectionalLight3D.ShadowMode.Orthogonal
                    : DirectionalLight3D.ShadowMode.Parallel2Splits;
            }
        }
    }

}
