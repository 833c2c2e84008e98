/*
 * Builds CPU particle emitters from one shared soft-disc texture, a quad mesh, and colour and
 * scale ramps. It then either parents and frees them itself or hands them back to the caller.
 * One-shot bursts go through FreeAfter, which adds the node, starts it and queues its free on a
 * scene-tree timer. WreckSmoke runs two timers, one to stop emitting and one to free. Trail and
 * BridgeFoam return unparented emitters that the caller must add to the tree. Game speed divides
 * lifetimes, multiplies velocities and multiplies accelerations by its square, so motion keeps its
 * shape and only runs faster.
 */
using Godot;

namespace Terrain.Game;

// Shared particle effects: bursts are one-shot CpuParticles3D nodes that free
// themselves when done; trails and foam are returned to the caller to own.
public static class Effects
{
	/// <summary>
	/// Created on first use and shared by every quad material; each Quad call still makes its own
	/// material.
	/// </summary>
	static Texture2D _dot;

	// A soft white disc: particles draw their own colour over it.
	static Texture2D Dot => _dot ??= new GradientTexture2D
	{
		Gradient = new Gradient
		{
			Offsets = [0f, 0.45f, 1f],
			Colors = [Colors.White, new Color(1, 1, 1, 0.55f), new Color(1, 1, 1, 0f)]
		},
		Fill = GradientTexture2D.FillEnum.Radial,
		FillFrom = new Vector2(0.5f, 0.5f),
		FillTo = new Vector2(1, 0.5f),
		Width = 64,
		Height = 64
	};

	// `flat` lies the quad on the ground (trails); otherwise it always faces the camera.
	static QuadMesh Quad(float size, bool glow, bool flat = false) => new()
	{
		Size = new Vector2(size, size),
		Orientation = flat ? PlaneMesh.OrientationEnum.Y : PlaneMesh.OrientationEnum.Z,
		Material = new StandardMaterial3D
		{
			AlbedoTexture = Dot,
			VertexColorUseAsAlbedo = true,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			ShadingMode = glow ? BaseMaterial3D.ShadingModeEnum.Unshaded : BaseMaterial3D.ShadingModeEnum.PerPixel,
			BillboardMode = flat ? BaseMaterial3D.BillboardModeEnum.Disabled : BaseMaterial3D.BillboardModeEnum.Particles,
			DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled
		}
	};

	// Colour over a particle's life: fades in to `start`, then out towards a clear `end`.
	static Gradient Fade(Color start, Color end)
	{
		// At offset 0 the colour is start with zero alpha, reaching full start at 15% of life;
		// with a 3.2 s lifetime that is about 0.48 s in.
		var startClear = new Color(start, 0f);
		var gone = new Color(end, 0f);
		return new Gradient { Offsets = [0f, 0.15f, 1f], Colors = [startClear, start, gone] };
	}

	/// <summary>
	/// With LocalCoords off, particles live in world space, so moving the emitter leaves earlier
	/// particles behind. One-shot emitters get explosiveness 0.9, so most of their particles leave
	/// at once.
	/// </summary>
	static CpuParticles3D Particles(int amount, float lifetime, Mesh mesh, bool oneShot) => new()
	{
		Amount = amount,
		Lifetime = lifetime,
		Mesh = mesh,
		OneShot = oneShot,
		Explosiveness = oneShot ? 0.9f : 0f,
		LocalCoords = false,
		CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
	};

	// Add a burst, fire it, and free its node once it is over.
	static void FreeAfter(Node parent, CpuParticles3D particles, float seconds)
	{
		// The parent must already be in the scene tree, since the timer comes from GetTree.
		parent.AddChild(particles);
		particles.Emitting = true;
		// The tree's timer fires even if the parent is gone. Freeing a parent frees its children,
		// hence the validity check before QueueFree.
		parent.GetTree().CreateTimer(seconds).Timeout += () =>
		{
			if (GodotObject.IsInstanceValid(particles))
				particles.QueueFree();
		};
	}

	/// <summary>
	/// Read on every call, so a change to the setting only affects effects made afterwards.
	/// </summary>
	static bool Off => GameScreen.SimpleGraphics;

	// Barrel flash: a starburst of sparks from the muzzle, pale ash rising behind it.
	public static void MuzzleBurst(Node parent, Vector3 position, Vector3 direction, float speed)
	{
		if (Off)
			return;
		// Keeps only the horizontal part. A near-vertical direction such as (0, 1, 0) leaves a
		// squared length below 1e-4 and falls back to Vector3.Forward.
		var forward = direction with { Y = 0f };
		forward = forward.LengthSquared() < 1e-4f ? Vector3.Forward : forward.Normalized();

		// Lifetime is 0.35/speed, so speed must be above zero. At speed 2 the sparks live 0.175 s
		// and the node is freed after 0.3 s.
		var sparks = Particles(34, 0.35f / speed, Quad(0.12f, glow: true), true);
		sparks.Position = position;
		sparks.Direction = forward + Vector3.Up * 0.15f;
		sparks.Spread = 22f;
		sparks.InitialVelocityMin = 2.2f * speed;
		sparks.InitialVelocityMax = 4.2f * speed;
		// Gravity scales with speed squared while velocity scales with speed, so at double speed
		// the same arc is traced in half the time.
		sparks.Gravity = Vector3.Down * 3f * speed * speed;
		sparks.DampingMin = 2f;
		sparks.DampingMax = 4f;
		sparks.ScaleAmountMin = 0.6f;
		sparks.ScaleAmountMax = 1.4f;
		sparks.ColorRamp = Fade(new Color(2.2f, 1.5f, 0.55f), new Color(1.6f, 0.35f, 0.05f));
		FreeAfter(parent, sparks, 0.6f / speed);

		var ash = Particles(14, 1f / speed, Quad(0.3f, glow: false), true);
		ash.Position = position + forward * 0.15f;
		ash.Direction = forward + Vector3.Up * 0.6f;
		ash.Spread = 35f;
		ash.InitialVelocityMin = 0.3f * speed;
		ash.InitialVelocityMax = 0.8f * speed;
		ash.Gravity = Vector3.Up * 0.25f * speed * speed;
		ash.DampingMin = 1f;
		ash.DampingMax = 2f;
		ash.ScaleAmountMin = 0.6f;
		ash.ScaleAmountMax = 1.3f;
		ash.ScaleAmountCurve = Grow();
		ash.ColorRamp = Fade(new Color(0.5f, 0.48f, 0.46f, 0.4f), new Color(0.45f, 0.45f, 0.45f, 0f));
		FreeAfter(parent, ash, 1.3f / speed);
	}

	// Wreck smoke: a thin greyish column rising from a burning hull for a few seconds.
	public static void WreckSmoke(Node parent, Vector3 position, float seconds = 9f)
	{
		if (Off)
			return;
		// Not one-shot, so it keeps emitting until the first timer turns it off. Times here are
		// fixed seconds, not scaled by game speed.
		var smoke = Particles(48, 3.2f, Quad(0.75f, glow: false), false);
		smoke.Position = position;
		smoke.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
		smoke.EmissionSphereRadius = 0.18f;
		smoke.Direction = Vector3.Up;
		smoke.Spread = 12f;
		smoke.InitialVelocityMin = 0.5f;
		smoke.InitialVelocityMax = 0.9f;
		// A small sideways pull leans the column towards +X and +Z as it rises.
		smoke.Gravity = new Vector3(0.12f, 0.05f, 0.06f);
		smoke.ScaleAmountMin = 0.7f;
		smoke.ScaleAmountMax = 1.3f;
		smoke.ScaleAmountCurve = Grow();
		smoke.AngleMin = 0f;
		smoke.AngleMax = 360f;
		smoke.ColorRamp = Fade(new Color(0.22f, 0.21f, 0.2f, 0.85f), new Color(0.55f, 0.54f, 0.52f, 0f));
		parent.AddChild(smoke);
		smoke.Emitting = true;

		// A few glowing embers drifting up with the smoke.
		var embers = Particles(10, 0.8f, Quad(0.06f, glow: true), false);
		embers.Position = position;
		embers.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
		embers.EmissionSphereRadius = 0.2f;
		embers.Direction = Vector3.Up;
		embers.Spread = 30f;
		embers.InitialVelocityMin = 0.3f;
		embers.InitialVelocityMax = 0.8f;
		embers.Gravity = Vector3.Zero;
		embers.ColorRamp = Fade(new Color(2f, 1.3f, 0.4f), new Color(1.4f, 0.25f, 0.05f));
		parent.AddChild(embers);
		embers.Emitting = true;

		// Stop producing, let what is airborne finish, then free the nodes.
		parent.GetTree().CreateTimer(seconds).Timeout += () =>
		{
			foreach (var node in new CpuParticles3D[] { smoke, embers })
				if (GodotObject.IsInstanceValid(node))
					node.Emitting = false;
		};
		// Frees both nodes 3 s after emission stops; until then they stay in the tree but emit
		// nothing new.
		parent.GetTree().CreateTimer(seconds + 3f).Timeout += () =>
		{
			foreach (var node in new CpuParticles3D[] { smoke, embers })
				if (GodotObject.IsInstanceValid(node))
					node.QueueFree();
		};
	}

	// The wake a unit leaves behind it: spray on the water, dust on land.
	// Not emitting until the caller turns it on.
	public static CpuParticles3D Trail(bool water)
	{
		// Water gets 40 particles living 1.6 s on flat 0.3 quads; land gets 48 living 1.2 s on
		// 0.46 camera-facing quads.
		var particles = Particles(water ? 40 : 48, water ? 1.6f : 1.2f, Quad(water ? 0.3f : 0.46f, glow: false, flat: water),
			oneShot: false);
		particles.Emitting = false;
		// Visibility is taken from the setting once, when the trail is built.
		particles.Visible = !Off;
		// Spray spreads flat over the water; land dust drifts up off the ground.
		particles.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
		// A thin box 0.44 wide and deep and 0.04 high, so particles start close to ground level.
		particles.EmissionBoxExtents = new Vector3(0.22f, 0.02f, 0.22f);
		particles.Direction = water ? Vector3.Zero : Vector3.Up;
		// With a 180° spread water spray leaves in any direction; land dust stays within 60° of up
		// and then sinks under slight downward gravity.
		particles.Spread = water ? 180f : 60f;
		particles.InitialVelocityMin = water ? 0.05f : 0.15f;
		particles.InitialVelocityMax = water ? 0.2f : 0.45f;
		particles.Gravity = water ? Vector3.Zero : new Vector3(0f, -0.15f, 0f);
		particles.DampingMin = 0.3f;
		particles.DampingMax = 0.8f;
		particles.ScaleAmountMin = 0.7f;
		particles.ScaleAmountMax = 1.4f;
		particles.ScaleAmountCurve = Grow();
		particles.ColorRamp = water
			? Fade(new Color(0.95f, 0.98f, 1f, 0.7f), new Color(0.8f, 0.9f, 1f, 0f))
			: Fade(new Color(0.72f, 0.62f, 0.46f, 0.75f), new Color(0.78f, 0.7f, 0.58f, 0f));
		return particles;
	}

	// Foam where a pier meets the water: flat spray cast outward in a ring at the waterline.
	public static CpuParticles3D BridgeFoam(Vector3 pierAtWater)
	{
		// Returned unparented; it emits continuously, 80 particles over a 3 s life, until the
		// caller stops or frees it.
		var foam = Particles(80, 3f, Quad(0.17f, glow: false, flat: true), false);
		foam.Position = pierAtWater;
		foam.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
		foam.EmissionRingAxis = Vector3.Up;
		foam.EmissionRingRadius = 0.2f;
		// Particles start in a band 0.12 to 0.2 from the pier centre, at the waterline.
		foam.EmissionRingInnerRadius = 0.12f;
		foam.EmissionRingHeight = 0.005f;
		foam.Direction = Vector3.Right;
		foam.Spread = 180f;
		// Flatness 1 removes the vertical part of the spread, so with Direction right and 180°
		// spread particles move outward in the horizontal plane.
		foam.Flatness = 1f;
		foam.InitialVelocityMin = 0.15f;
		foam.InitialVelocityMax = 0.4f;
		foam.DampingMin = 0.06f;
		foam.DampingMax = 0.14f;
		foam.Gravity = Vector3.Zero;
		foam.ScaleAmountMin = 0.6f;
		foam.ScaleAmountMax = 1.5f;
		foam.ScaleAmountCurve = Grow();
		foam.ColorRamp = Fade(new Color(0.95f, 0.98f, 1f, 0.8f), new Color(0.85f, 0.93f, 1f, 0f));
		// Under simplified graphics the foam is still built but neither emits nor shows.
		foam.Emitting = !Off;
		foam.Visible = !Off;
		return foam;
	}

	// Blast on a kill: a bright core flash plus an expanding burst of embers and smoke.
	// `size` scales everything -- 1 for a hull, bigger for a wreck or a tall structure.
	public static void Explosion(Node parent, Vector3 position, float size, float speed)
	{
		if (Off)
			return;
		// Lifetimes shrink with the game speed.
		var tempo = 1f / speed;
		// Core: a hard white-hot flash that gets swallowed by the fireball.
		var core = Particles((int)(10 * size) + 4, 0.18f * tempo, Quad(0.9f * size, glow: true), true);
		core.Position = position;
		// Overrides the 0.9 set in Particles, so every core particle appears in the same instant.
		core.Explosiveness = 1f;
		core.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
		core.EmissionSphereRadius = 0.1f * size;
		core.InitialVelocityMin = 0f;
		core.InitialVelocityMax = 0.2f;
		core.Gravity = Vector3.Zero;
		core.ScaleAmountCurve = Grow();
		// Hot, unlike Fade, starts at full colour with no fade-in, so the flash is at full
		// brightness from its first frame.
		core.ColorRamp = Hot(new Color(4f, 3.6f, 2.6f), new Color(3f, 1.6f, 0.4f), new Color(1.2f, 0.3f, 0.05f));
		FreeAfter(parent, core, 0.5f * tempo);

		// Fireball: a sphere of incandescent fragments that drifts up and cools.
		var fire = Particles((int)(70 * size) + 12, 0.75f * tempo, Quad(0.55f * size, glow: true), true);
		fire.Position = position;
		fire.Explosiveness = 0.95f;
		fire.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
		fire.EmissionSphereRadius = 0.18f * size;
		// Fragments leave in every direction with only a light lift.
		fire.Direction = Vector3.Up;
		fire.Spread = 180f;
		fire.InitialVelocityMin = 0.8f * size * speed;
		fire.InitialVelocityMax = 2.6f * size * speed;
		fire.DampingMin = 3f * speed;
		fire.DampingMax = 5f * speed;
		fire.Gravity = new Vector3(0f, 0.6f, 0f) * speed * speed;
		fire.ScaleAmountMin = 0.5f;
		fire.ScaleAmountMax = 1.4f;
		fire.ScaleAmountCurve = Grow();
		fire.AngleMin = 0f;
		fire.AngleMax = 360f;
		fire.ColorRamp = Hot(new Color(3.2f, 2.6f, 1.2f), new Color(2.4f, 0.9f, 0.15f), new Color(0.5f, 0.12f, 0.04f));
		FreeAfter(parent, fire, 1.2f * tempo);

		// Sparks: small bright streaks flung outward and down.
		var sparks = Particles((int)(60 * size) + 10, 1.1f * tempo, Quad(0.09f, glow: true), true);
		sparks.Position = position;
		sparks.Explosiveness = 1f;
		sparks.Direction = Vector3.Up;
		sparks.Spread = 75f;
		sparks.InitialVelocityMin = 2.5f * size * speed;
		sparks.InitialVelocityMax = 6f * size * speed;
		sparks.Gravity = Vector3.Down * 7f * speed * speed;
		sparks.DampingMin = 0.5f;
		sparks.DampingMax = 1.5f;
		sparks.ColorRamp = Hot(new Color(3f, 2.4f, 1.2f), new Color(2.4f, 0.8f, 0.1f), new Color(0.8f, 0.15f, 0.02f));
		FreeAfter(parent, sparks, 1.5f * tempo);

		// Debris: dark chunks thrown up that fall back down.
		var debris = Particles((int)(18 * size) + 4, 1.2f * tempo, Quad(0.12f * size, glow: false), true);
		debris.Position = position;
		debris.Explosiveness = 1f;
		debris.Direction = Vector3.Up;
		debris.Spread = 60f;
		debris.InitialVelocityMin = 1.5f * size * speed;
		debris.InitialVelocityMax = 4f * size * speed;
		debris.Gravity = Vector3.Down * 9f * speed * speed;
		// Debris stays dark throughout and only disappears as Hot drives its alpha to zero.
		debris.ColorRamp = Hot(new Color(0.12f, 0.1f, 0.09f), new Color(0.15f, 0.13f, 0.11f), new Color(0.15f, 0.13f, 0.11f));
		FreeAfter(parent, debris, 1.6f * tempo);

		// Smoke plume left behind; billboard quads that grow and fade as they rise.
		var smoke = Particles((int)(30 * size) + 6, 2.6f * tempo, Quad(0.8f * size, glow: false), true);
		// Starts 0.2 × size above the blast. Its explosiveness of 0.7 releases the plume less at
		// once than the other layers.
		smoke.Position = position + Vector3.Up * 0.2f * size;
		smoke.Explosiveness = 0.7f;
		smoke.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
		smoke.EmissionSphereRadius = 0.3f * size;
		smoke.Direction = Vector3.Up;
		smoke.Spread = 40f;
		smoke.InitialVelocityMin = 0.4f * size * speed;
		smoke.InitialVelocityMax = 1.1f * size * speed;
		smoke.DampingMin = 0.5f;
		smoke.DampingMax = 1f;
		smoke.Gravity = new Vector3(0.1f, 0.35f, 0.05f) * speed * speed;
		smoke.ScaleAmountMin = 0.7f;
		smoke.ScaleAmountMax = 1.5f;
		smoke.ScaleAmountCurve = Grow();
		smoke.AngleMin = 0f;
		smoke.AngleMax = 360f;
		smoke.ColorRamp = Fade(new Color(0.18f, 0.16f, 0.15f, 0.85f), new Color(0.45f, 0.43f, 0.41f, 0f));
		FreeAfter(parent, smoke, 3.2f * tempo);

		// Dust ring kicked up along the ground, racing out from the impact.
		var dust = Particles((int)(40 * size) + 8, 0.8f * tempo, Quad(0.35f * size, glow: false), true);
		// Starts 0.2 × size below the blast in a ring 0.2–0.25 × size across; at size 2 that is
		// 0.4 below with radius 0.4–0.5.
		dust.Position = position - Vector3.Up * 0.2f * size;
		dust.Explosiveness = 1f;
		dust.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
		dust.EmissionRingAxis = Vector3.Up;
		dust.EmissionRingRadius = 0.25f * size;
		dust.EmissionRingInnerRadius = 0.2f * size;
		dust.EmissionRingHeight = 0.01f;
		dust.Direction = Vector3.Right;
		dust.Spread = 180f;
		dust.Flatness = 1f;
		dust.InitialVelocityMin = 2.2f * size * speed;
		dust.InitialVelocityMax = 2.8f * size * speed;
		dust.DampingMin = 3f * speed;
		dust.DampingMax = 4f * speed;
		dust.Gravity = Vector3.Zero;
		dust.ScaleAmountCurve = Grow();
		dust.ColorRamp = Fade(new Color(0.7f, 0.62f, 0.5f, 0.6f), new Color(0.75f, 0.7f, 0.6f, 0f));
		FreeAfter(parent, dust, 1.2f * tempo);

		// Flash light that snaps on and falls away over a fraction of a second.
		var glow = new OmniLight3D
		{
			Position = position + Vector3.Up * 0.4f,
			LightColor = new Color("#ffb060"),
			LightEnergy = 6f * size,
			OmniRange = 4.5f * size,
			ShadowEnabled = false
		};
		parent.AddChild(glow);
		// The tween is bound to the light, so it stops if the light is freed early. Its callback
		// frees the light once energy reaches zero after 0.45 × tempo seconds.
		var fade = glow.CreateTween();
		// Expo ease-out drops most of the energy right at the start.
		fade.TweenProperty(glow, "light_energy", 0f, 0.45f * tempo).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Expo);
		fade.TweenCallback(Callable.From(glow.QueueFree));
	}

	static Gradient Hot(Color start, Color middle, Color end)
	{
		// With offsets 0, 0.3 and 1, the ramp gives start at birth and middle at 30% of life, then
		// heads towards end with its alpha forced to zero.
		var tail = new Color(end, 0f);
		return new Gradient { Offsets = [0f, 0.3f, 1f], Colors = [start, middle, tail] };
	}

	static Curve Grow()
	{
		// MaxValue 2 lets the 1.6 end point fit, since the default maximum of 1 would clamp it.
		// Scale then runs from 0.4× to 1.6× of each particle's random scale.
		var curve = new Curve { MaxValue = 2f };
		curve.AddPoint(new Vector2(0f, 0.4f));
		curve.AddPoint(new Vector2(1f, 1.6f));
		return curve;
	}
}
