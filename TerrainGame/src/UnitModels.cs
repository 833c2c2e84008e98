/*
 * Builds and caches one stylised low-poly model per unit type and team colour. For stands at the
 * front: it looks in the cache and otherwise calls Create. Create lays a two-ring team pad under
 * non-air units, then picks one class-specific builder that adds primitives to a shared
 * ModelBuilder. Some builders move following primitives with At and clear that with Reset, so each
 * must Reset before the next part is drawn. Air builders return early, with a separate rotor or
 * propeller mesh, its pivot and a nonzero last value. Every other unit gets a single mesh and
 * zero.
 */
using System.Collections.Generic;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

/// <summary>
/// Stylised low-poly models for the full unit roster, composed of ModelBuilder primitives,
/// grouped by unit class, with a flat team pad under ground and naval units.
/// One cached composite per unit type and team colour.
/// </summary>
public static class UnitModels
{
    /// <summary>
    /// Keyed by the type's Id and the raw colour string, so two spellings of the same colour make
    /// two separate entries.
    /// </summary>
    private static readonly Dictionary<(string type, string team), UnitModel> Cache = new();

    /// <summary>
    /// Shared colours for barrels, tyres, rifles, skids and faces, reused across all unit builders.
    /// </summary>
    private static readonly Color Steel = new("#454a4f"), Dark = new("#23262a"), Skin = new("#d8ae88");

    /// <summary>
    /// Returns the cached model when the pair was built before; otherwise builds it once, stores it
    /// and returns it.
    /// </summary>
    public static UnitModel For(UnitType type, string teamColor)
    {
        var key = (type.Id, teamColor);
        if (Cache.TryGetValue(key, out var m)) return m;
        // The colour string is parsed only on a cache miss; the assignment expression both fills
        // the cache and yields the new model.
        return Cache[key] = Create(type, new Color(teamColor));
    }

    // Camouflage base per nation.
    private static Color Camouflage(UnitType t) => t.Nation == Nation.Russia
        ? new Color("#5d6b3e")
        : new Color("#4e5c46");

    /// <summary>
    /// Builds the mesh for one unit type; the team colour is already parsed and the nation
    /// camouflage is chosen here and handed to the class builders.
    /// </summary>
    private static UnitModel Create(UnitType t, Color team)
    {
        var b = new ModelBuilder();
        var paint = Camouflage(t);
        // Air units float, so they get no pad; ground and naval units get a wide lighter disc
        // under a narrower darker disc set a little higher, leaving a lighter rim of radius 0.74
        // around a 0.6 core.
        if (t.Domain != Domain.Air)
        {
            b.Cylinder(new Vector3(0, 0.02f, 0), 0.74f, 0.74f, 0.04f, team.Lightened(0.15f), 24);
            b.Cylinder(new Vector3(0, 0.035f, 0), 0.6f, 0.6f, 0.03f, team.Darkened(0.55f), 24);
        }

        // Classes that return here build their own UnitModel with a rotor or a nonzero last value;
        // the rest fall through to the single-mesh result at the end. A class not listed gets only
        // the pad.
        switch (t.Class)
        {
            case UnitClass.Infantry:
                // Three soldiers in a triangle, two in front and one behind, all in nation paint
                // with team-coloured helmets.
                foreach (var foot in new[] { new Vector3(-0.28f, 0, 0.12f), new Vector3(0.28f, 0, 0.12f), new Vector3(0, 0, -0.25f) })
                    Soldier(b, foot, paint, team);
                break;
            case UnitClass.JeepInfantry:
                Jeep(b, t, paint, team);
                break;
            case UnitClass.Engineer:
                // Both crew wear a fixed helmet colour instead of the team colour, so here team
                // colour shows only on the pad and the crate lid.
                Soldier(b, new Vector3(-0.3f, 0, 0.1f), paint, new Color("#e6c229"));
                Soldier(b, new Vector3(0.05f, 0, 0.32f), paint, new Color("#e6c229"));
                b.Box(new Vector3(0.28f, 0.17f, -0.22f), new Vector3(0.42f, 0.3f, 0.42f), new Color("#8a6a3a"));
                b.Box(new Vector3(0.28f, 0.34f, -0.22f), new Vector3(0.46f, 0.05f, 0.46f), team);
                b.Box(new Vector3(-0.15f, 0.18f, -0.34f), new Vector3(0.08f, 0.32f, 0.08f), Steel);
                break;
            case UnitClass.Sniper:
                // A crew figure lies prone, with a low body box, five small tilted boxes, head and
                // helmet, and a long thin piece reaching forward on two short legs; a standing
                // soldier with an upright cylinder sits beside it.
                var bodyShade = paint.Darkened(0.1f);
                b.Box(new Vector3(-0.12f, 0.09f, 0.1f), new Vector3(0.36f, 0.14f, 0.62f), bodyShade);
                foreach (var (fx, fz, rot) in new[] { (-0.24f, 0.28f, 14f), (-0.04f, 0.34f, -10f), (-0.2f, -0.05f, 20f), (0f, 0.05f, -16f), (-0.12f, 0.40f, 6f) })
                {
                    // Each small box gets its own rotation, taken from the third value of the
                    // tuple.
                    b.At(new Vector3(fx, 0.19f, fz), 0f, 0f, rot);
                    b.Box(Vector3.Zero, new Vector3(0.05f, 0.14f, 0.07f), paint.Lightened(0.12f));
                    b.Reset();   // restore so the head and barrel below stay unrotated
                }
                b.Ball(new Vector3(-0.12f, 0.2f, -0.24f), new Vector3(0.09f, 0.09f, 0.09f), Skin, 4, 6);
                b.Ball(new Vector3(-0.12f, 0.25f, -0.24f), new Vector3(0.11f, 0.07f, 0.11f), team, 3, 6);
                b.Box(new Vector3(-0.02f, 0.2f, -0.55f), new Vector3(0.04f, 0.04f, 0.84f), Dark);
                b.Cylinder(new Vector3(-0.02f, 0.255f, -0.4f), 0.03f, 0.03f, 0.26f, Steel, 8);
                b.Box(new Vector3(-0.02f, 0.2f, -0.98f), new Vector3(0.07f, 0.03f, 0.03f), Dark);
                b.Box(new Vector3(-0.08f, 0.10f, -0.78f), new Vector3(0.02f, 0.14f, 0.02f), Dark);
                b.Box(new Vector3(0.04f, 0.10f, -0.78f), new Vector3(0.02f, 0.14f, 0.02f), Dark);
                Soldier(b, new Vector3(0.36f, 0f, 0.18f), paint, team);
                b.Cylinder(new Vector3(0.36f, 0.34f, 0f), 0.025f, 0.025f, 0.12f, Steel, 6);
                break;
            case UnitClass.Tank:
                Tank(b, t, paint, team);
                break;
            case UnitClass.Artillery:
                // Tracked artillery gets the self-propelled hull; any other move profile gets the
                // towed gun.
                if (t.Profile == MoveProfile.Tracked) SelfPropelledGun(b, paint, team);
                else TowedGun(b, paint, team);
                break;
            case UnitClass.RocketArtillery:
                RocketTruck(b, t, paint, team);
                break;
            case UnitClass.AntiAir:
                AntiAir(b, t, paint, team);
                break;
            case UnitClass.Helicopter:
                return Helicopter(b, t, paint, team);
            case UnitClass.Plane:
                Plane(b, t, paint, team);
                // Plane returns nothing, so the single mesh is wrapped here with no rotor and the
                // nonzero last value that air units carry.
                return new UnitModel(b.Build(), null, Vector3.Zero, 1.45f);
            case UnitClass.Drone:
                return Drone(b, t, team);
            case UnitClass.Ship:
                Ship(b, t, team);
                break;
            case UnitClass.SeaDrone:
                SeaDrone(b, t, team);
                break;
            case UnitClass.Transport:
                // Transport units split by domain: naval ones become a transport ship and all others
                // a truck.
                if (t.Domain == Domain.Water) TransportShip(b, t, team);
                else Truck(b, t, paint, team);
                break;
            case UnitClass.NavalMine:
                NavalMine(b, team);
                break;
        }
        // Ground, naval and mine models end here with no rotor, a zero pivot and zero for the last
        // value.
        return new UnitModel(b.Build(), null, Vector3.Zero, 0f);
    }

    /// <summary>
    /// Draws one soldier standing on foot: a tapered body cylinder, a head ball, a helmet ball just
    /// above it and a rifle box held out to one side. All offsets are relative to foot, so callers
    /// place whole figures.
    /// </summary>
    private static void Soldier(ModelBuilder b, Vector3 foot, Color uniform, Color helmet)
    {
        b.Cylinder(foot + new Vector3(0, 0.19f, 0), 0.11f, 0.09f, 0.36f, uniform, 8);
        b.Ball(foot + new Vector3(0, 0.44f, 0), new Vector3(0.08f, 0.09f, 0.08f), Skin, 4, 6);
        b.Ball(foot + new Vector3(0, 0.49f, 0), new Vector3(0.10f, 0.07f, 0.10f), helmet, 3, 6);
        b.Box(foot + new Vector3(0.11f, 0.26f, -0.1f), new Vector3(0.04f, 0.04f, 0.36f), Dark);
    }

    /// <summary>
    /// Adds one mirrored pair of wheels at ±x for each entry in zs, so two entries give four wheels
    /// and three give six. Each wheel is a Tube turned 90 so it stands on its rim.
    /// </summary>
    private static void Wheels(ModelBuilder b, float x, float[] zs, float radius, float y)
    {
        foreach (var z in zs)
        {
            b.At(new Vector3(-x, y, z), 90, 0, 0); b.Tube(Vector3.Zero, radius, 0.12f, Dark);
            b.At(new Vector3(+x, y, z), 90, 0, 0); b.Tube(Vector3.Zero, radius, 0.12f, Dark);
        }
        // Clears the wheel transform so the caller's next primitives are not turned.
        b.Reset();
    }

    private static void Jeep(ModelBuilder b, UnitType t, Color paint, Color team)
    {
        // With gepard set (Ukraine nation) the cabin is taller, 0.26 against 0.2, and the team roof
        // plate is lifted from 0.58 to 0.61 to stay on top of it.
        bool gepard = t.Nation == Nation.Ukraine;
        Wheels(b, 0.30f, new[] { -0.34f, 0.34f }, 0.13f, 0.14f);
        b.Box(new Vector3(0, 0.27f, 0), new Vector3(0.58f, 0.20f, 1.05f), paint);
        b.Box(new Vector3(0, 0.46f, 0.10f), new Vector3(0.52f, gepard ? 0.26f : 0.2f, 0.6f), paint.Lightened(0.08f));
        // A thin glass-coloured panel across the front of the cabin.
        b.Box(new Vector3(0, 0.47f, -0.2f), new Vector3(0.46f, 0.14f, 0.03f), new Color("#22384a"));
        b.Box(new Vector3(0, gepard ? 0.61f : 0.58f, 0.10f), new Vector3(0.3f, 0.03f, 0.3f), team);
        b.Tube(new Vector3(0, 0.68f, -0.05f), 0.025f, 0.45f, Dark);
    }

    private static void Tank(ModelBuilder b, UnitType t, Color paint, Color team)
    {
        // Wheeled profiles get the longer hull (1.28 against 1.14) and two extra side boxes; the
        // body is always 0.1 shorter than the running gear so the track or wheel boxes stick out
        // at both ends.
        bool wheeled = t.Profile == MoveProfile.Wheeled;
        bool abrams = t.Id == "ua_leopard2a6";
        float len = wheeled ? 1.28f : 1.14f;
        foreach (var x in new[] { -0.36f, 0.36f })
            b.Box(new Vector3(x, 0.15f, 0), new Vector3(0.2f, 0.22f, len), Dark);
        b.Box(new Vector3(0, 0.28f, 0), new Vector3(0.62f, 0.2f, len - 0.1f), paint);
        // The abrams flag gives a box turret with a longer gun; every other tank gets a tapered
        // round turret.
        if (abrams)
        {
            b.Box(new Vector3(0, 0.47f, 0.08f), new Vector3(0.56f, 0.2f, 0.66f), paint.Lightened(0.06f));
            b.Box(new Vector3(0, 0.58f, 0.12f), new Vector3(0.26f, 0.03f, 0.26f), team);
            b.Tube(new Vector3(0, 0.47f, -0.62f), 0.035f, 1.0f, paint.Darkened(0.25f));
        }
        else
        {
            b.Cylinder(new Vector3(0, 0.46f, 0.05f), 0.33f, 0.25f, 0.2f, paint.Lightened(0.06f), 12);
            b.Cylinder(new Vector3(0, 0.575f, 0.05f), 0.14f, 0.14f, 0.03f, team, 10);
            b.Tube(new Vector3(0, 0.46f, -0.56f), 0.033f, 0.95f, paint.Darkened(0.25f));
            if (wheeled)
            {
                b.Box(new Vector3(-0.22f, 0.50f, -0.14f), new Vector3(0.15f, 0.1f, 0.18f), paint.Darkened(0.15f));
                b.Box(new Vector3(0.22f, 0.50f, -0.14f), new Vector3(0.15f, 0.1f, 0.18f), paint.Darkened(0.15f));
            }
        }
        // A thin tube on the turret roof, drawn for every tank whichever turret was chosen.
        b.Tube(new Vector3(0.14f, 0.61f, 0.16f), 0.015f, 0.26f, Dark);
    }

    private static void SelfPropelledGun(ModelBuilder b, Color paint, Color team)
    {
        foreach (var x in new[] { -0.36f, 0.36f })
            b.Box(new Vector3(x, 0.15f, 0), new Vector3(0.2f, 0.22f, 1.2f), Dark);
        b.Box(new Vector3(0, 0.28f, 0), new Vector3(0.62f, 0.2f, 1.1f), paint);
        b.Box(new Vector3(0, 0.5f, 0.15f), new Vector3(0.56f, 0.28f, 0.72f), paint.Lightened(0.06f));
        b.Box(new Vector3(0, 0.65f, 0.15f), new Vector3(0.28f, 0.03f, 0.28f), team);
        // Tilts only the barrel; the tube's local z of -0.5 places it forward of the pivot, so it
        // rises toward the front.
        b.At(new Vector3(0, 0.56f, -0.2f), 0, 22, 0);
        b.Tube(new Vector3(0, 0, -0.5f), 0.045f, 1.05f, paint.Darkened(0.25f));
        b.Reset();
    }

    private static void TowedGun(ModelBuilder b, Color paint, Color team)
    {
        // Both wheels share one 90 turn so the two Tubes sit at z ±0.34 in the turned frame, one
        // on each side of the carriage.
        b.At(new Vector3(0, 0.17f, 0.05f), 90, 0, 0);
        b.Tube(new Vector3(0, 0, -0.34f), 0.15f, 0.08f, Dark); b.Tube(new Vector3(0, 0, 0.34f), 0.15f, 0.08f, Dark);
        b.Reset();
        b.Box(new Vector3(0, 0.26f, 0.05f), new Vector3(0.6f, 0.08f, 0.2f), paint);
        // The two trail legs are splayed by ±18 so they spread out behind the gun.
        b.At(new Vector3(-0.18f, 0.13f, 0.48f), 18, 0, 0); b.Box(Vector3.Zero, new Vector3(0.07f, 0.06f, 0.75f), paint.Darkened(0.2f));
        b.At(new Vector3(0.18f, 0.13f, 0.48f), -18, 0, 0); b.Box(Vector3.Zero, new Vector3(0.07f, 0.06f, 0.75f), paint.Darkened(0.2f));
        // The barrel and the team-coloured shield share this tilt; the shield box is drawn before
        // Reset, so it turns with the barrel.
        b.At(new Vector3(0, 0.33f, 0.05f), 0, 28, 0); b.Tube(new Vector3(0, 0.02f, -0.5f), 0.04f, 1.2f, Steel);
        b.Box(Vector3.Zero, new Vector3(0.22f, 0.12f, 0.34f), team);
        b.Reset();
    }

    /// <summary>
    /// A truck cab centred at depth z. The cab is 0.36 deep, so its front face is at z-0.18; the
    /// 0.02-thick windscreen is centred at z-0.185 and stands just proud of it.
    /// </summary>
    private static void Cab(ModelBuilder b, Color paint, Color team, float z)
    {
        b.Box(new Vector3(0, 0.42f, z), new Vector3(0.52f, 0.34f, 0.36f), paint.Lightened(0.05f));
        b.Box(new Vector3(0, 0.47f, z - 0.185f), new Vector3(0.44f, 0.15f, 0.02f), new Color("#22384a"));
        b.Box(new Vector3(0, 0.6f, z), new Vector3(0.26f, 0.02f, 0.2f), team);
    }

    private static void RocketTruck(ModelBuilder b, UnitType t, Color paint, Color team)
    {
        // Three axle positions give six wheels under a flat bed frame, with the cab over the front
        // axle.
        Wheels(b, 0.28f, new[] { -0.42f, 0.18f, 0.44f }, 0.13f, 0.14f);
        b.Box(new Vector3(0, 0.26f, 0), new Vector3(0.56f, 0.1f, 1.25f), paint.Darkened(0.2f));
        Cab(b, paint, team, -0.42f);
        // Everything until the Reset below is tilted 22 to raise the launcher.
        b.At(new Vector3(0, 0.52f, 0.22f), 0, 22, 0);
        // This Id gets a closed pod. Its 0.82 depth puts the front face at -0.41, so six short
        // tubes at -0.42 show as muzzles in a 3 by 2 grid.
        if (t.Id == "ua_himars")
        {
            b.Box(Vector3.Zero, new Vector3(0.50f, 0.32f, 0.82f), paint);
            for (int x = -1; x <= 1; x++)
                for (int rowi = 0; rowi < 2; rowi++)
                    b.Tube(new Vector3(x * 0.15f, (-0.08f + rowi * 0.15f), -0.42f), 0.05f, 0.02f, Dark);
        }
        else
        {
            // Every other rocket truck gets an open rack: 5 columns by 3 rows give 15 long tubes
            // spaced 0.09 apart.
            for (int x = -2; x <= 2; x++)
                for (int rowi = 0; rowi < 3; rowi++)
                    b.Tube(new Vector3(x * 0.09f, -0.08f + rowi * 0.09f, 0), 0.04f, 0.85f, Steel, 6);
        }
        b.Reset();
    }

    private static void AntiAir(ModelBuilder b, UnitType t, Color paint, Color team)
    {
        foreach (var x in new[] { -0.36f, 0.36f }) b.Box(new Vector3(x, 0.15f, 0), new Vector3(0.2f, 0.22f, 1.15f), Dark);
        b.Box(new Vector3(0, 0.28f, 0), new Vector3(0.62f, 0.2f, 1.05f), paint);
        b.Box(new Vector3(0, 0.5f, 0.05f), new Vector3(0.50f, 0.26f, 0.55f), paint.Lightened(0.06f));
        b.Box(new Vector3(0, 0.64f, 0.14f), new Vector3(0.24f, 0.03f, 0.24f), team);
        // This Id gets two raised cannon barrels and a round dish; other anti-air units get a
        // tilted launcher box and a flat upright panel.
        if (t.Id == "ua_gepard")
        {
            foreach (var x in new[] { -0.3f, 0.3f })
            {
                b.At(new Vector3(x, 0.56f, -0.1f), 0, 40, 0); b.Tube(new Vector3(0, 0, -0.4f), 0.022f, 0.82f, Steel);
            }
            // One Reset after the loop clears the barrel transform before the dish is drawn.
            b.Reset();
            b.Cylinder(new Vector3(0, 0.78f, 0.25f), 0.17f, 0.17f, 0.05f, Steel, 12);
        }
        else
        {
            b.At(new Vector3(0, 0.68f, -0.05f), 0, 35, 0);
            b.Box(Vector3.Zero, new Vector3(0.42f, 0.30f, 0.14f), Steel);
            b.Reset();
            b.Box(new Vector3(0, 0.88f, 0.26f), new Vector3(0.36f, 0.22f, 0.04f), Dark);
        }
    }

    private static UnitModel Helicopter(ModelBuilder b, UnitType t, Color paint, Color team)
    {
        // With coaxial set the model gets stacked two-blade rotors and no team plate on the rear
        // fuselage.
        bool coaxial = t.Id == "ru_ka52";
        b.Ball(new Vector3(0, 0, -0.1f), new Vector3(0.24f, 0.25f, 0.55f), paint, 6, 10);
        b.Ball(new Vector3(0, 0.05f, -0.45f), new Vector3(0.17f, 0.16f, 0.20f), new Color("#22384a"), 4, 8);
        // The tail boom, ending in a team-coloured fin at its far end.
        b.Tube(new Vector3(0, 0.05f, 0.65f), 0.09f, 0.95f, paint, endRadius: 0.05f);
        b.Box(new Vector3(0, 0.25f, 1.08f), new Vector3(0.04f, 0.40f, 0.22f), team);
        b.Box(new Vector3(0, -0.05f, 0), new Vector3(1.0f, 0.04f, 0.2f), paint.Darkened(0.1f));
        // Two short side tubes under the stub wing.
        foreach (var sx in new[] { -0.46f, 0.46f })
            b.Tube(new Vector3(sx, -0.11f, -0.05f), 0.05f, 0.42f, Dark);
        // Two landing skids, at sideways offsets x = ±0.20, below the body.
        foreach (var x in new[] { -0.20f, 0.20f })
            b.Box(new Vector3(x, -0.28f, -0.05f), new Vector3(0.04f, 0.04f, 0.72f), Dark);
        b.Cylinder(new Vector3(0, 0.30f, -0.05f), 0.06f, 0.05f, 0.2f, Steel, 6);
        if (!coaxial) b.Box(new Vector3(0, 0.1f, 0.25f), new Vector3(0.26f, 0.05f, 0.26f), team);
        // Blades go into a separate builder so they come out as their own mesh that can spin
        // around the pivot passed to UnitModel.
        var rotor = new ModelBuilder();
        void Blades(float y)
        {
            // Each blade box spans both sides of the hub. Three blades at 0, 60 and 120 make six
            // evenly spaced arms; two at 0 and 90 make four, a cross.
            for (int i = 0; i < (coaxial ? 2 : 3); i++)
            {
                rotor.At(new Vector3(0, y, 0), i * (coaxial ? 90 : 60), 0, 0);
                rotor.Box(Vector3.Zero, new Vector3(1.75f, 0.015f, 0.08f), Dark);
            }
        }
        Blades(0);
        // The coaxial layout adds a second layer 0.14 above the first in the same rotor mesh.
        if (coaxial) Blades(0.14f);
        // The pivot sits above the mast cylinder so the rotor mesh turns over the hub.
        return new UnitModel(b.Build(), rotor.Build(), new Vector3(0, 0.42f, -0.05f), 1.2f);
    }

    private static void Plane(ModelBuilder b, UnitType t, Color paint, Color team)
    {
        // Planes take their body colour from the nation directly rather than from the camouflage
        // paint.
        var bodyShade = t.Nation == Nation.Russia ? new Color("#7c8a94") : new Color("#73784f");
        b.Tube(new Vector3(0, 0, 0), 0.13f, 1.6f, bodyShade, 10, endRadius: 0.03f);
        b.Ball(new Vector3(0, 0.1f, -0.3f), new Vector3(0.08f, 0.08f, 0.22f), new Color("#22384a"), 4, 6);
        // s mirrors each part: wings, then tailplanes, then tail fins, each angled to match its
        // side. Only the fins use team colour.
        foreach (var s in new[] { -1f, 1f })
        {
            b.At(new Vector3(s * 0.5f, 0, 0.12f), s * 26, 0, 0); b.Box(Vector3.Zero, new Vector3(0.82f, 0.03f, 0.42f), bodyShade.Darkened(0.08f));
            b.At(new Vector3(s * 0.25f, 0.02f, 0.72f), s * 25, 0, 0); b.Box(Vector3.Zero, new Vector3(0.36f, 0.025f, 0.2f), bodyShade.Darkened(0.08f));
            b.At(new Vector3(s * 0.13f, 0.2f, 0.66f), 0, 0, s * -15); b.Box(Vector3.Zero, new Vector3(0.025f, 0.34f, 0.30f), team);
        }
        b.Reset();
        // A short dark tube at the rear end of the body.
        b.Tube(new Vector3(0, -0.02f, 0.86f), 0.09f, 0.1f, Dark);
    }

    private static UnitModel Drone(ModelBuilder b, UnitType t, Color team)
    {
        var body = new Color("#a9afb3");
        // Units with MaxRange above 1 get a winged airframe. The 1.9 wing strip reaches ±0.95, so
        // the team tips, 0.30 wide at ±0.72, cover 0.57 to 0.87 and sit inside the ends.
        if (t.MaxRange > 1)   // the Harpy: a long thin cruise-missile style airframe
        {
            b.Tube(Vector3.Zero, 0.09f, 0.95f, body, endRadius: 0.04f);
            b.Box(new Vector3(0, 0.03f, -0.06f), new Vector3(1.9f, 0.025f, 0.15f), body);   // wing strips
            b.Box(new Vector3(-0.72f, 0.05f, -0.06f), new Vector3(0.30f, 0.03f, 0.15f), team);
            b.Box(new Vector3(0.72f, 0.05f, -0.06f), new Vector3(0.30f, 0.03f, 0.15f), team);
            foreach (var s in new[] { -1f, 1f })
            {
                // Two tail surfaces tilted in mirrored directions near the rear.
                b.At(new Vector3(s * 0.2f, 0.1f, 0.50f), 0, 0, s * -35);
                b.Box(Vector3.Zero, new Vector3(0.36f, 0.02f, 0.14f), body);
            }
            b.Reset();
            var prop = new ModelBuilder();
            prop.Box(Vector3.Zero, new Vector3(0.42f, 0.01f, 0.04f), Dark);   // pusher propeller
            // The propeller is a separate mesh pivoted at the rear, z 0.50, so it can spin on its
            // own.
            return new UnitModel(b.Build(), prop.Build(), new Vector3(0, 0f, 0.50f), 1.0f);
        }
        if (t.Id == "ru_lancet")  // arrow-headed sweptback profile
        {
            b.Tube(Vector3.Zero, 0.07f, 0.85f, body, endRadius: 0.02f);
            // Two X-shaped fin sets, at z -0.18 and 0.28, each made of two boxes at ±45. The front
            // set is body coloured and the rear set team coloured, chosen by the sign of fin.
            foreach (var fin in new[] { -0.18f, 0.28f })
                foreach (var ang in new[] { 45f, -45f })
                {
                    b.At(new Vector3(0, 0, fin), 0, 0, ang);
                    b.Box(Vector3.Zero, new Vector3(0.68f, 0.015f, 0.13f), fin < 0 ? body : team);
                }
            b.Reset();
            // No spinning part here, so the rotor mesh is null.
            return new UnitModel(b.Build(), null, Vector3.Zero, 0.95f);
        }
        // Every other loitering unit is a quadcopter: a dark body with a team-coloured tube slung
        // underneath.
        b.Box(Vector3.Zero, new Vector3(0.22f, 0.08f, 0.34f), Dark);
        b.Tube(new Vector3(0, -0.07f, -0.04f), 0.05f, 0.34f, team);
        foreach (var sx in new[] { -1f, 1f })
            foreach (var sz in new[] { -1f, 1f })
            {
                // sx*sz gives +45 for the (1,1) and (-1,-1) arms and -45 for the other two, so all
                // four point diagonally outward. Each arm's half-length of 0.29 at 45 adds about
                // 0.205 to its 0.2 base, ending near the rotor centres at ±0.4.
                b.At(new Vector3(sx * 0.2f, 0.02f, sz * 0.2f), sx * sz * 45, 0, 0);
                b.Box(Vector3.Zero, new Vector3(0.03f, 0.03f, 0.58f), Dark);
            }
        b.Reset();
        // All four rotor discs share one separate mesh, so they spin together around the body
        // centre.
        var rotor = new ModelBuilder();
        foreach (var sx in new[] { -1f, 1f })
            foreach (var sz in new[] { -1f, 1f })
                rotor.Cylinder(new Vector3(sx * 0.4f, 0, sz * 0.4f), 0.19f, 0.19f, 0.01f, new Color("#55585c"), 10);
        return new UnitModel(b.Build(), rotor.Build(), new Vector3(0, 0.05f, 0), 0.9f);
    }

    private static void Ship(ModelBuilder b, UnitType t, Color team)
    {
        // This Id gets a darker and longer hull, 1.5 against 1.2. The straight hull is length-0.2,
        // and the bow closes the front.
        bool heavy = t.Id == "ru_buyan";
        var hull = new Color(heavy ? "#68707a" : "#79828a");
        float length = heavy ? 1.5f : 1.2f;
        b.Box(new Vector3(0, 0.15f, 0.08f), new Vector3(0.52f, 0.24f, length - 0.2f), hull);
        // A box turned 45 makes a pointed bow. For length 1.5 it is centred at z -0.71, near the
        // front end of the hull.
        b.At(new Vector3(0, 0.15f, -(length / 2f - 0.04f)), 45, 0, 0);
        b.Box(Vector3.Zero, new Vector3(0.37f, 0.24f, 0.37f), hull);
        b.Reset();
        // A thin dark deck slab slightly wider than the hull, then a bridge block with a team roof
        // and a thin mast.
        b.Box(new Vector3(0, 0.27f, 0.08f), new Vector3(0.55f, 0.03f, length - 0.2f), new Color("#3c4044"));
        b.Box(new Vector3(0, 0.42f, 0.2f), new Vector3(0.34f, 0.28f, 0.46f), hull.Lightened(0.08f));
        b.Box(new Vector3(0, 0.58f, 0.2f), new Vector3(0.2f, 0.03f, 0.2f), team);
        b.Cylinder(new Vector3(0, 0.74f, 0.25f), 0.018f, 0.012f, 0.32f, Dark, 5);
        // A short gun mount ahead of the bridge with a barrel reaching forward.
        b.Cylinder(new Vector3(0, 0.35f, -0.3f), 0.11f, 0.08f, 0.13f, hull.Darkened(0.1f), 8);
        b.Tube(new Vector3(0, 0.38f, -0.52f), 0.02f, 0.38f, Dark);
    }

    private static void TransportShip(ModelBuilder b, UnitType t, Color team)
    {
        // Hull colour depends only on the nation. The bow is a 45-turned box at z -0.62, reset at
        // once on the same line.
        var hull = t.Nation == Nation.Russia ? new Color("#6c7a82") : new Color("#6f7660");
        b.Box(new Vector3(0, 0.14f, 0.10f), new Vector3(0.62f, 0.22f, 1.25f), hull);
        b.Box(new Vector3(0, 0.26f, 0.10f), new Vector3(0.66f, 0.03f, 1.28f), new Color("#3c4044"));
        b.At(new Vector3(0, 0.14f, -0.62f), 45, 0, 0); b.Box(Vector3.Zero, new Vector3(0.44f, 0.22f, 0.44f), hull); b.Reset();
        b.Box(new Vector3(0, 0.40f, -0.56f), new Vector3(0.46f, 0.3f, 0.04f), hull.Darkened(0.15f));
        // Two cargo blocks in fixed colours sit midship, with the bridge, team roof and mast at
        // the stern.
        b.Box(new Vector3(-0.14f, 0.34f, -0.15f), new Vector3(0.22f, 0.12f, 0.46f), new Color("#5d6b3e"));
        b.Box(new Vector3(0.15f, 0.34f, 0.0f), new Vector3(0.20f, 0.12f, 0.40f), new Color("#4e5c46"));
        b.Box(new Vector3(0, 0.45f, 0.58f), new Vector3(0.40f, 0.32f, 0.30f), hull.Lightened(0.08f));
        b.Box(new Vector3(0, 0.63f, 0.58f), new Vector3(0.26f, 0.03f, 0.20f), team);
        b.Cylinder(new Vector3(0, 0.78f, 0.58f), 0.018f, 0.012f, 0.28f, Dark, 5);
    }

    private static void SeaDrone(ModelBuilder b, UnitType t, Color team)
    {
        var hull = t.Nation == Nation.Russia ? new Color("#5b6770") : new Color("#6b7055");
        b.Box(new Vector3(0, 0.12f, 0.12f), new Vector3(0.34f, 0.12f, 0.84f), hull);
        // Same bow trick as the ships at small size; team colour covers a deck hatch and a thin
        // cylinder stands near the stern.
        b.At(new Vector3(0, 0.12f, -0.34f), 45, 0, 0); b.Box(Vector3.Zero, new Vector3(0.24f, 0.12f, 0.24f), hull); b.Reset();
        b.Box(new Vector3(0, 0.21f, -0.05f), new Vector3(0.22f, 0.06f, 0.34f), team);
        b.Cylinder(new Vector3(0, 0.3f, 0.2f), 0.025f, 0.015f, 0.2f, Dark, 5);
    }

    private static void NavalMine(ModelBuilder b, Color team)
    {
        // A dark base disc under a slightly wider team disc (0.36 against 0.34), so the team
        // colour shows as a rim. The mine body itself comes from MineModel.AddWaterMine, drawn
        // into the same builder above it.
        b.Cylinder(new Vector3(0, 0.05f, 0), 0.34f, 0.34f, 0.1f, new Color("#4b535a"), 10);
        b.Cylinder(new Vector3(0, 0.11f, 0), 0.36f, 0.36f, 0.03f, team, 10);
        MineModel.AddWaterMine(b, new Vector3(0, 0.46f, 0), 1f);
    }

    private static void Truck(ModelBuilder b, UnitType t, Color paint, Color team)
    {
        // Same chassis and cab as the rocket truck, but with the axles spaced a little differently
        // and a closed cargo box whose colour depends on the nation.
        Wheels(b, 0.28f, new[] { -0.42f, 0.2f, 0.45f }, 0.13f, 0.14f);
        b.Box(new Vector3(0, 0.26f, 0), new Vector3(0.56f, 0.1f, 1.25f), paint.Darkened(0.2f));
        Cab(b, paint, team, -0.42f);
        b.Box(new Vector3(0, 0.50f, 0.24f), new Vector3(0.56f, 0.38f, 0.78f), t.Nation == Nation.Russia ? new Color("#6f6d4c") : new Color("#5d5f48"));
    }
}

/// <summary>
/// One built unit model: the body mesh, an optional rotor or propeller mesh with its pivot, and the
/// height the unit floats at (zero for ground and naval units).
/// </summary>
public sealed record UnitModel(ArrayMesh Body, ArrayMesh? Rotor, Vector3 RotorPosition, float Altitude);
