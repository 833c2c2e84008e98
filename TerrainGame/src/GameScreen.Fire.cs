/*
 * Plays one attack event as a chain of awaited steps: the attacker turns, a flash and burst fire,
 * a sphere shell is tweened along a lifted arc, then the explosion, new health and a floating
 * damage number. After each await an Alive check ends the chain early once Alive is false. The
 * end-turn handler sends the press either to plan confirmation or to the engine's end-turn
 * command.
 */
using Godot;
using Terrain.Core.Ai;
using Terrain.Licensing;
using Terrain.Data;
using Terrain.Core;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Terrain.Game;

public partial class GameScreen : Node
{
    private async Task AnimateFireAsync(AttackEvent e)
    {
        if (!_unitNodes.TryGetValue(e.AttackerId, out var attacker) ||
            !_unitNodes.TryGetValue(e.TargetId, out var target)) return;
        // Distance on the ground plane only (X and Z), so height differences are ignored.
        var dist = new Vector2(attacker.Position.X - target.Position.X, attacker.Position.Z - target.Position.Z);

        // Units under 0.2 apart get no turn or shell flight; the impact, health and text play in
        // place.
        if (dist.Length() < 0.2f)
        {
            _main.Audio.Play("impact");
            Effects.Explosion(this, target.Position + Vector3.Up * 0.3f, 0.7f, AnimationSpeed);
            target.SetHealth(e.HealthAfter);
            FloatText(target.Position + Vector3.Up * 1.2f, e.Damage > 0 ? $"-{e.Damage}" : "0",
                new Color("#ff5a4a"), 64);
            await Delay(0.3f);
            return;
        }

        await TurnTowardAsync(e.AttackerId, target.Position);
        if (!Alive) return;

        var from = attacker.Position + Vector3.Up * 0.45f;
        var to = target.Position + Vector3.Up * 0.3f;
        // The big flag picks the rocket sound, a larger shell and a larger explosion.
        bool big = e.AttackerClass is UnitClass.Artillery or UnitClass.RocketArtillery or UnitClass.Tank;
        _main.Audio.Play(big ? "rocket" : "shot");
        SpawnFlash(from, new Color("#ffd27a"), 0.45f);
        Effects.MuzzleBurst(this, from, to - from, AnimationSpeed);

        var shell = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = big ? 0.12f : 0.07f, Height = big ? 0.24f : 0.14f, RadialSegments = 8, Rings = 4 },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color("#ffe9a0"), EmissionEnabled = true, Emission = new Color("#ff9a2e"), EmissionEnergyMultiplier = 3 },
            Position = from,
        };
        AddChild(shell);
        // Artillery arcs rise to 0.3 of the range, e.g. 10 units gives 3; other shots lift a fixed
        // 0.3.
        float arc = e.AttackerClass is UnitClass.Artillery or UnitClass.RocketArtillery ? from.DistanceTo(to) * 0.3f : 0.3f;
        // Range 4 gives 0.2 s, kept within 0.12 to 0.5 s, then shortened by a higher
        // AnimationSpeed.
        float dur = Mathf.Clamp(from.DistanceTo(to) * 0.05f, 0.12f, 0.5f) / AnimationSpeed;
        var tw = CreateTween();
        tw.TweenMethod(Callable.From<float>(t =>
        {
            // The sine is zero at both ends, so the shell starts and lands exactly on from and to.
            shell.Position = from.Lerp(to, t) + Vector3.Up * Mathf.Sin(t * Mathf.Pi) * arc;
        }), 0f, 1f, dur);
        await ToSignal(tw, Tween.SignalName.Finished);
        if (!Alive) return;
        shell.QueueFree();

        _main.Audio.Play("impact");
        Effects.Explosion(this, to, big ? 0.6f : 0.45f, AnimationSpeed);
        target.SetHealth(e.HealthAfter);
        FloatText(to + Vector3.Up * 0.9f, e.Damage > 0 ? $"-{e.Damage}" : "0",
            new Color("#ff5a4a"), 64);
        await Delay(0.3f);
    }

    private async Task EndTurnPressedAsync()
    {
        // Planned rounds always confirm the plan, before the Busy and human-player checks.
        if (PlannedRounds)
        {
            await ConfirmPlanAsync();
            return;
        }
        if (Busy || Engine.CurrentPlayer.Controller != ControllerType.Human) return;
        _main.Audio.Play("click");
        await RunCommandAsync(Engine.EndTurn, null);
    }
}
