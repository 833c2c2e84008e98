/*
 * Builds simple block-model meshes for map buildings and memoises them so each distinct look is
 * created only once. For is the entry point: it checks the cache and, on a miss, calls Create,
 * which lays a darkened team-coloured base plate and then adds boxes and cylinders chosen by
 * building type and domain through a ModelBuilder. Aircraft is a drawing helper used by two
 * branches that wraps its parts between At and Reset, the same pairing Create uses for rotated
 * parts. DomainOf is independent of the mesh code and only maps a building kind to a domain.
 */
using System.Collections.Generic;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

public static class BuildingModels
{
	// HQ flag positions on the pole and the flag's size
	public static readonly Vector3 FlagTop = new(0.21f, 1.50f, 0.10f);
	public static readonly Vector3 FlagBottom = new(0.21f, 0.82f, 0.10f);
	public static readonly Vector3 FlagSize = new(0.40f, 0.24f, 0.02f);

	/// <summary>
	/// Passed as an ordinary colour string, so neutral buildings get cache entries of their own
	/// like any team colour.
	/// </summary>
	public const string NeutralColor = "#6f6b60";

	/// <summary>
	/// Keyed by the colour string as given, not the parsed colour, and entries are never removed
	/// here, so the cache grows by one mesh per distinct combination requested.
	/// </summary>
	private static readonly Dictionary<(BuildingType, Domain, string, bool), ArrayMesh> Cache = new();

	/// <summary>
	/// The domain is part of the key even for headquarters and departure gates, whose branches
	/// ignore it, so those requests with different domains build separate identical meshes; every
	/// caller with the same key receives the same mesh instance.
	/// </summary>
	public static ArrayMesh For(BuildingType type, Domain factoryDomain, string color, bool flag = true)
	{
		var key = (type, factoryDomain, color, flag);
		if (!Cache.TryGetValue(key, out var mesh))
			Cache[key] = mesh = Create(type, factoryDomain, new Color(color), flag);
		return mesh;
	}

	/// <summary>
	/// Shipyard and Harbor map to Water, AirYard and Airport to Air, and every other kind, including
	/// any added later, falls through to Land.
	/// </summary>
	public static Domain DomainOf(BuildingKind kind) => kind switch
	{
		BuildingKind.Shipyard or BuildingKind.Harbor => Domain.Water,
		BuildingKind.AirYard or BuildingKind.Airport => Domain.Air,
		_ => Domain.Land,
	};

	/// <summary>
	/// Draws in a local frame set by At with the given yaw: fuselage along local z, a wide flat
	/// wing, a fin in the mark colour and a tailplane at the rear.
	/// </summary>
	private static void Aircraft(ModelBuilder b, Vector3 at, float yaw, Color body, Color mark)
	{
		b.At(at, yaw);
		b.Box(Vector3.Zero, new Vector3(0.10f, 0.08f, 0.56f), body);
		b.Box(new Vector3(0, 0, 0.02f), new Vector3(0.60f, 0.025f, 0.16f), body);
		b.Box(new Vector3(0, 0.07f, 0.24f), new Vector3(0.03f, 0.12f, 0.10f), mark);
		b.Box(new Vector3(0, 0.01f, 0.25f), new Vector3(0.22f, 0.02f, 0.08f), body);
		b.Reset();
	}

	private static ArrayMesh Create(BuildingType type, Domain factoryDomain, Color team, bool flag = true)
	{
		var b = new ModelBuilder();
		var concrete = new Color("#a6a29a");
		var steel = new Color("#3c4044");
		// small team-colored base plate so every building reads against terrain
		b.Cylinder(new Vector3(0, 0.025f, 0), 0.92f, 0.92f, 0.05f, team.Darkened(0.2f));
		// Depot is split by when guards, so a depot with a Land domain matches neither
		// guarded case and is built by the default branch, as is any type not listed.
		switch (type)
		{
			case BuildingType.Headquarters:
				// massive castle — a different class from the factories (bigger, flag)
				b.Box(new Vector3(0, 0.30f, 0.10f), new Vector3(1.00f, 0.55f, 0.72f), concrete);
				b.Box(new Vector3(0, 0.75f, 0.10f), new Vector3(0.56f, 0.36f, 0.46f), concrete.Lightened(0.10f));
				b.Box(new Vector3(0, 0.95f, 0.10f), new Vector3(0.62f, 0.05f, 0.52f), team);
				b.Box(new Vector3(0, 0.6f, 0.10f), new Vector3(1.04f, 0.05f, 0.76f), team); // roof
				// Windows at x = -0.30, 0 and 0.30; the hall's front face is at 0.10 - 0.36 =
				// -0.26, so each 0.02-thick pane spans -0.28 to -0.26 and sits flush on it.
				for (int i = -1; i <= 1; i++)
					b.Box(new Vector3(i * 0.30f, 0.35f, -0.27f), new Vector3(0.15f, 0.22f, 0.02f), new Color("#22384a"));
				// The pole spans 0.94 to 1.66 in height, so the flag at FlagTop, 0.24 tall, covers
				// 1.38 to 1.62 on it.
				b.Cylinder(new Vector3(0, 1.30f, 0.10f), 0.022f, 0.016f, 0.72f, steel);
				// the flag is optional on the pole
				if (flag) b.Box(FlagTop, FlagSize, team.Lightened(0.15f));
				break;
			case BuildingType.Factory:
				switch (factoryDomain)
				{
					case Domain.Air:
						// hangar sheds, hangar mouth, runway strip with a parked aircraft
						foreach (float x in new[] { 0.45f, 0f, -0.45f })
							b.Box(new Vector3(0, 0.34f - Mathf.Abs(x) * 0.28f, x * 0.8f), new Vector3(1.2f, 0.3f, 0.42f), concrete);
						b.Box(new Vector3(0, 0.52f, 0), new Vector3(1.24f, 0.05f, 0.44f), team);
						b.Box(new Vector3(0, 0.2f, -0.5f), new Vector3(0.9f, 0.3f, 0.02f), steel); // hangar mouth
						b.Box(new Vector3(0, 0.07f, -0.7f), new Vector3(1.3f, 0.03f, 0.32f), steel); // runway strip
						Aircraft(b, new Vector3(0.1f, 0.14f, -0.7f), 90f, new Color("#c8ccd0"), team);
						break;
					case Domain.Water:
						// dry-dock block with a crane
						b.Box(new Vector3(0, 0.26f, 0.15f), new Vector3(1.0f, 0.46f, 0.72f), concrete);
						b.Box(new Vector3(0, 0.51f, 0.15f), new Vector3(1.04f, 0.05f, 0.76f), team);
						b.Box(new Vector3(0.48f, 0.72f, -0.20f), new Vector3(0.08f, 1.10f, 0.08f), new Color("#c9a227"));
						b.Box(new Vector3(0.15f, 1.25f, -0.20f), new Vector3(0.80f, 0.06f, 0.06f), new Color("#c9a227"));
						// docked patrol boat (hull + cabin)
						b.Box(new Vector3(-0.20f, 0.09f, -0.56f), new Vector3(0.9f, 0.08f, 0.32f), steel);
						b.Box(new Vector3(-0.10f, 0.20f, -0.60f), new Vector3(0.78f, 0.16f, 0.26f), new Color("#5d6b78"));
						// Only this cabin block is rotated by 45; Reset follows at once before the
						// team-coloured box is added.
						b.At(new Vector3(0.34f, 0.20f, -0.60f), 45f);
						b.Box(Vector3.Zero, new Vector3(0.18f, 0.16f, 0.18f), new Color("#5d6b78"));
						b.Reset();
						b.Box(new Vector3(-0.20f, 0.30f, -0.60f), new Vector3(0.22f, 0.1f, 0.14f), team);
						break;
					default:
						// armory: concrete hall, sawtooth roof, blast door, tall stack
						b.Box(new Vector3(0, 0.28f, 0.05f), new Vector3(1.15f, 0.50f, 0.8f), concrete);
						// Panels sit at x = -0.38, 0 and 0.38, each tilted by the fourth At
						// argument; Reset is called only after all three are placed.
						for (int i = 0; i < 3; i++)
						{
							b.At(new Vector3(-0.38f + i * 0.38f, 0.62f, 0.05f), 0f, 0f, 25f);
							b.Box(Vector3.Zero, new Vector3(0.40f, 0.16f, 0.82f), team);
						}
						b.Reset();
						b.Cylinder(new Vector3(0.42f, 0.95f, 0.32f), 0.09f, 0.07f, 0.72f, steel, 8);
						b.Box(new Vector3(0, 0.20f, -0.36f), new Vector3(0.5f, 0.36f, 0.02f), steel);
						break;
				}
				break;
			case BuildingType.Depot when factoryDomain == Domain.Water:
				// sea terminal: wharf pier with a crane
				b.Box(new Vector3(0, 0.10f, 0.20f), new Vector3(1.5f, 0.10f, 0.7f), steel);
				b.Box(new Vector3(0.52f, 0.65f, 0.30f), new Vector3(0.07f, 1.0f, 0.07f), new Color("#c9a227"));
				b.Box(new Vector3(0.10f, 1.12f, 0.30f), new Vector3(1.0f, 0.06f, 0.06f), new Color("#c9a227"));
				// stacked cargo on the pier
				foreach (var (bx, by, bz, c) in new[] { (-0.5f, 0.24f, 0.10f, "#a63d2f"), (-0.18f, 0.24f, 0.10f, "#2f5f9a"), (-0.5f, 0.24f, 0.42f, "#d3a533"), (-0.5f, 0.40f, 0.10f, "#3c8d4e") })
					b.Box(new Vector3(bx, by, bz), new Vector3(0.30f, 0.16f, 0.26f), new Color(c));
				// boat alongside
				b.Box(new Vector3(0.10f, 0.14f, -0.42f), new Vector3(1.0f, 0.12f, 0.26f), new Color("#5d6b78"));
				b.Box(new Vector3(0.15f, 0.26f, -0.42f), new Vector3(0.3f, 0.12f, 0.2f), team);
				break;
			case BuildingType.Depot when factoryDomain == Domain.Air:
				// air base: surface airfield with a visible parked airframe
				b.Box(new Vector3(0, 0.07f, -0.28f), new Vector3(1.6f, 0.03f, 0.30f), steel); // runway
				for (int i = -3; i <= 3; i++)
					b.Box(new Vector3(i * 0.22f, 0.095f, -0.28f), new Vector3(0.10f, 0.01f, 0.03f), new Color("#e8e8e8")); // centerline dashes
				// admin block
				b.Box(new Vector3(-0.30f, 0.20f, 0.28f), new Vector3(0.7f, 0.26f, 0.34f), concrete);
				b.Box(new Vector3(-0.30f, 0.35f, 0.28f), new Vector3(0.74f, 0.04f, 0.38f), team);
				// control tower (its own peak)
				b.Cylinder(new Vector3(0.45f, 0.40f, 0.32f), 0.07f, 0.07f, 0.6f, concrete, 8);
				b.Box(new Vector3(0.45f, 0.75f, 0.32f), new Vector3(0.24f, 0.12f, 0.24f), new Color("#4a7a9a"));
				b.Box(new Vector3(0.45f, 0.83f, 0.32f), new Vector3(0.30f, 0.03f, 0.30f), team); // glass roof band
				// parked transport on the apron
				Aircraft(b, new Vector3(0.30f, 0.13f, -0.28f), 90f, new Color("#c8ccd0"), team);
				break;
			default:
				// departure gate: a small terminus building with crates and tanks beside it
				b.Box(new Vector3(-0.32f, 0.26f, 0.1f), new Vector3(0.6f, 0.42f, 0.86f), new Color("#6d7050"));
				b.Box(new Vector3(-0.32f, 0.50f, 0.1f), new Vector3(0.64f, 0.05f, 0.9f), team);
				// Crate tops are at 0.14 + 0.10 = 0.24, where the lighter box below starts.
				foreach (var (bx, bz) in new[] { (0.36f, 0.30f), (0.62f, 0.30f), (0.36f, 0.00f), (0.62f, -0.02f) })
					b.Box(new Vector3(bx, 0.14f, bz), new Vector3(0.22f, 0.20f, 0.24f), new Color("#8a6a3a"));
				// Centred at 0.32 with height 0.16, this box spans 0.24 to 0.40 and rests on the
				// crates beneath it.
				b.Box(new Vector3(0.48f, 0.32f, 0.15f), new Vector3(0.22f, 0.16f, 0.24f), new Color("#9c7a44"));
				b.Cylinder(new Vector3(0.10f, 0.20f, -0.52f), 0.10f, 0.10f, 0.3f, new Color("#3f5a35"), 8);
				b.Cylinder(new Vector3(0.36f, 0.20f, -0.52f), 0.10f, 0.10f, 0.3f, new Color("#3f5a35"), 8);
				break;
		}
		// The built mesh is what For stores in the cache.
		return b.Build();
	}
}
