/*
 * Builds every game sound once in _Ready by filling float buffers from seeded noise and sine
 * formulas, fading their edges and packing them into 16-bit mono WAV streams keyed by name.
 * Callers then play them by name: Play uses a pool of ten one-shot players, while StartLoop and
 * StartProjector each own a single player, so only one movement loop and one projector hum can
 * sound at a time. Every start goes through Count, which keeps PlayCounts up to date. _Ready must
 * run before any play call, because the pool and the dictionary are empty until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Terrain.Game;

/// <summary>
/// Synthesises the game's sounds once at startup as short 16-bit mono WAV buffers, then plays them
/// through a small pool of players, with separate players for a movement loop and the projector.
/// </summary>
public partial class AudioBank : Node
{
    /// <summary>
    /// Samples per second; every generator builds its time axis from it, and Buffer sizes arrays
    /// with it.
    /// </summary>
    private const int Rate = 22050;
    private readonly Dictionary<string, AudioStreamWav> _sounds = new();
    private readonly List<AudioStreamPlayer> _voices = new();
    private readonly AudioStreamPlayer _loop = new();
    private readonly AudioStreamPlayer _projector = new();
    /// <summary>
    /// The fixed seed makes every noise-based sound come out the same on every run.
    /// </summary>
    private readonly Random _random = new(5);
    public Dictionary<string, int> PlayCounts { get; } = new();

    public override void _Ready()
    {
        // The pool size sets how many one-shots can overlap before Play starts cutting off voice
        // 0.
        for (int i = 0; i < 10; i++)
        {
            var voice = new AudioStreamPlayer();
            AddChild(voice);
            _voices.Add(voice);
        }

        AddChild(_loop);
        AddChild(_projector);
        Add("click", Click());
        Add("shot", Shot(0.28f, 180f));
        Add("rocket", Rocket());
        Add("impact", Explosion(0.4f, 0.55f));
        Add("explosion", Explosion(0.95f, 0.9f));
        Add("repair", Repair());
        Add("mine_lay", MineLay());
        Add("capture", Fanfare(new[] { 440f, 554f, 659f }));
        Add("build", Fanfare(new[] { 330f, 392f }));
        Add("victory", Fanfare(new[] { 392f, 494f, 587f, 784f }));
        Add("turn", Fanfare(new[] { 523f }));
        Add("turn_gong", Gong());
        // Names passed with true are stored with forward loop points, meant for StartLoop and
        // StartProjector rather than Play.
        Add("projector", Projector(), true);
        Add("move_foot", Steps(), true);
        Add("move_wheels", Engine(70f, 0.25f), true);
        Add("move_tracks", Tracks(), true);
        Add("move_rotor", Rotor(), true);
        Add("move_jet", Jet(), true);
        Add("move_drone", PropellerDrone(), true);
        Add("move_fpv", FpvDrone(), true);
        Add("move_ship", Ship(), true);
    }

    /// <summary>
    /// Master volume on bus 0 as a 0..1 factor.
    /// </summary>
    public static float LinearVolume
    {
        get => Mathf.DbToLinear(AudioServer.GetBusVolumeDb(0));
        // Values at or below 0.001 map to -80 dB, so zero never reaches LinearToDb as a logarithm
        // of zero.
        set => AudioServer.SetBusVolumeDb(0, value <= 0.001f ? -80f : Mathf.LinearToDb(value));
    }

    public void Play(string name)
    {
        Count(name);
        // Takes the first idle player; when all ten are busy, voice 0 is reassigned, which cuts
        // off whatever it was playing.
        var voice = _voices.FirstOrDefault(v => !v.Playing) ?? _voices[0];
        // The name must have been registered in _Ready; Has lets callers check first, since the
        // dictionary throws on an unknown key.
        voice.Stream = _sounds[name];
        voice.Play();
    }

    public void StartLoop(string name)
    {
        Count(name);
        // Replaces any loop already playing; there is only one loop player.
        _loop.Stream = _sounds[name];
        _loop.Play();
    }

    public void StopLoop()
    {
        _loop.Stop();
    }

    public void StartProjector()
    {
        Count("projector");
        _projector.Stream = _sounds["projector"];
        _projector.Play();
    }

    public void StopProjector()
    {
        _projector.Stop();
    }
    public bool Has(string name) => _sounds.ContainsKey(name);

    private void Count(string name)
    {
        // When the name is absent, TryGetValue leaves count at 0, so the first call stores 1.
        PlayCounts.TryGetValue(name, out int count);
        PlayCounts[name] = count + 1;
    }

    private void Add(string name, float[] samples, bool loop = false)
    {
        // Fades up to 200 samples at each end, or a quarter of the buffer if that is shorter; the
        // 0.05 s click (1102 samples) gets 200. Buffers under 4 samples get no fade.
        int fade = Math.Min(200, samples.Length / 4);
        for (int i = 0; i < fade; i++)
        {
            float n = i / (float)fade;
            samples[i] *= n;
            // The same ramp is applied from the tail, so looped sounds pass through silence at the
            // seam instead of jumping.
            samples[samples.Length - 1 - i] *= n;
        }

        var data = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Scales by 32000 after clamping, so full scale stays just inside the short range.
            short s = (short)(Mathf.Clamp(samples[i], -1f, 1f) * 32000f);
            // Stores the sample low byte first, the little-endian order the 16-bit format expects.
            data[i * 2] = (byte)(s & 0xff);
            data[i * 2 + 1] = (byte)((s >> 8) & 0xff);
        }

        var wav = new AudioStreamWav
        {
            Data = data,
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = Rate,
            Stereo = false
        };
        if (loop)
        {
            wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            wav.LoopBegin = 0;
            // Loop points count samples, so the whole buffer repeats.
            wav.LoopEnd = samples.Length;
        }

        _sounds[name] = wav;
    }

    /// <summary>
    /// Truncates toward zero: 0.05 s gives 1102 samples.
    /// </summary>
    private float[] Buffer(float seconds) => new float[(int)(seconds * Rate)];

    /// <summary>
    /// Uniform noise in [-1, 1).
    /// </summary>
    private float Noise() => _random.NextSingle() * 2f - 1f;

    private float[] Click()
    {
        var s = Buffer(0.05f);
        for (int i = 0; i < s.Length; i++)
        {
            s[i] = Mathf.Sin(i / (float)Rate * Mathf.Tau * 1250f) * Mathf.Exp(-i / 180f) * 0.6f;
        }

        return s;
    }

    private float[] Shot(float seconds, float tone)
    {
        var s = Buffer(seconds);
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            // A one-pole low-pass: low moves 35% of the way toward each new noise value, dulling
            // the noise.
            low += (Noise() - low) * 0.35f;
            // The tone glides down as (1 - t); for the 0.28 s shot it ends at 72% of its starting
            // pitch.
            s[i] = (low * 1.4f + Mathf.Sin(t * Mathf.Tau * tone * (1f - t)) * 0.6f) * Mathf.Exp(-t * 14f);
        }

        return s;
    }

    private float[] Rocket()
    {
        var s = Buffer(0.6f);
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            // The filter coefficient rises from 0.12 to 0.42 over 0.6 s, so the noise grows
            // brighter as it decays.
            low += (Noise() - low) * (0.12f + t * 0.5f);
            // The attack ramp reaches full level at t = 0.04 s.
            s[i] = low * 1.6f * Mathf.Min(1f, t * 25f) * Mathf.Exp(-t * 3.2f);
        }

        return s;
    }

    private float[] Explosion(float seconds, float volume)
    {
        var s = Buffer(seconds);
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            // The coefficient falls from 0.25 toward 0.03, so the rumble gets darker over time.
            low += (Noise() - low) * (0.22f * Mathf.Exp(-t * 3f) + 0.03f);
            // Decay is divided by seconds, so both explosion lengths end at the same exp(-4.5)
            // fraction of their level.
            s[i] = (low * 2.4f + Mathf.Sin(t * Mathf.Tau * 58f) * Mathf.Exp(-t * 9f)) * volume * Mathf.Exp(-t * 4.5f / seconds);
        }

        return s;
    }

    // A struck metal plate: a cluster of inharmonic overtones decaying at different rates, over a short burst of noise
    // for the strike itself. Adds into the given buffer.
    private void Clank(float[] s, float at, float pitch, float volume, float decay = 22f)
    {
        float[] ratio = { 1f, 2.76f, 5.4f, 8.93f };
        float[] level = { 1f, 0.6f, 0.35f, 0.18f };
        int start = (int)(at * Rate);
        // Stops after 6/decay seconds, when the slowest partial is down to e^-6, or at the buffer
        // end. A start past the end makes span negative and adds nothing.
        int span = Math.Min(s.Length - start, (int)(6f * Rate / decay));
        for (int i = 0; i < span; i++)
        {
            float t = i / (float)Rate;
            float ring = 0f;
            for (int p = 0; p < ratio.Length; p++)
            {
                // Higher partials decay faster by a factor of 1 + 0.6p.
                ring += Mathf.Sin(t * Mathf.Tau * pitch * ratio[p]) * level[p] * Mathf.Exp(-t * decay * (1f + p * 0.6f));
            }

            // The noise thud lasts 4 ms and ramps linearly to zero.
            float thud = t < 0.004f ? Noise() * (1f - t / 0.004f) : 0f;
            s[start + i] += (ring * 0.45f + thud * 0.6f) * volume;
        }
    }

    private float[] Repair()
    {
        var s = Buffer(0.9f);
        for (int i = 0; i < 6; i++)
        {
            // Six quick high taps 45 ms apart; at decay 90 each spans 1470 samples, about 67 ms.
            Clank(s, 0.02f + i * 0.045f, 2600f, 0.18f, 90f);
        }

        foreach ((float at, float pitch, float volume) in new[] { (0.32f, 720f, 0.7f), (0.47f, 980f, 0.55f), (0.58f, 640f, 0.8f), (0.74f, 1150f, 0.45f) })
        {
            Clank(s, at, pitch, volume, 18f);
        }

        return s;
    }

    private float[] MineLay()
    {
        var s = Buffer(0.6f);
        float low = 0;
        // 3969 samples is 0.18 s at Rate, well inside the 0.6 s buffer; the remainder is filled
        // only by the clanks.
        for (int i = 0; i < 3969; i++)
        {
            float t = i / (float)Rate;
            low += (Noise() - low) * 0.08f;
            s[i] += (low * 1.6f + Mathf.Sin(t * Mathf.Tau * 85f) * 0.6f) * Mathf.Exp(-t * 28f) * 0.8f;
        }

        Clank(s, 0.005f, 410f, 0.9f, 14f);
        Clank(s, 0.13f, 560f, 0.35f, 30f);
        Clank(s, 0.2f, 600f, 0.2f, 40f);
        return s;
    }

    private float[] Gong()
    {
        var s = Buffer(1.7f);
        void Stroke(float start, float f, float volume)
        {
            (float mult, float gain, float decay)[] partials = { (1f, 1f, 2.6f), (1.006f, 0.6f, 2.9f), (2.01f, 0.45f, 4.2f), (2.76f, 0.3f, 5.5f), (4.07f, 0.16f, 8f), (5.43f, 0.1f, 11f) };
            // Each stroke adds from its start to the end of the buffer, so the second stroke at
            // 0.34 s overlaps the first one's ring.
            for (int i = (int)(start * Rate); i < s.Length; i++)
            {
                float t = i / (float)Rate - start;
                // A 12 ms attack ramp softens the start of the sine partials, while the mallet
                // noise still gives the hit.
                float attack = Mathf.Min(1f, t / 0.012f);
                float sum = 0;
                foreach ((float mult, float gain, float decay) in partials)
                {
                    sum += Mathf.Sin(t * Mathf.Tau * f * mult) * gain * Mathf.Exp(-t * decay);
                }

                float mallet = Noise() * Mathf.Exp(-t * 90f) * 0.25f;
                s[i] += (sum * attack * 0.36f + mallet) * volume;
            }
        }

        Stroke(0f, 130.8f, 1f);
        Stroke(0.34f, 196f, 0.85f);
        return s;
    }

    private float[] Projector()
    {
        var s = Buffer(1f);
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            // Seconds since the last of 18 ticks per second, from 0 to 1/18.
            float slot = Mathf.PosMod(t * 18f, 1f) / 18f;
            // The same clock shifted by half a tick, so the rotor sound falls between the hiss
            // ticks.
            float dwell = Mathf.PosMod(t * 18f + 0.5f, 1f) / 18f;
            float noise = Noise();
            low += (noise - low) * 0.22f;
            float hiss = (noise - low) * Mathf.Exp(-slot * 620f) * 0.85f + Mathf.Sin(slot * Mathf.Tau * 1900f) * Mathf.Exp(-slot * 480f) * 0.3f;
            float rotor = Mathf.Sin(dwell * Mathf.Tau * 240f) * Mathf.Exp(-dwell * 210f) * 0.32f + noise * Mathf.Exp(-dwell * 400f) * 0.2f;
            float mainsHum = Mathf.Sin(t * Mathf.Tau * 100f) * 0.07f + Mathf.Sin(t * Mathf.Tau * 200f) * 0.035f;
            // The 1 s buffer holds whole cycles of the 18 Hz ticks, the 100 and 200 Hz hum and the
            // 3 Hz wobble, so the loop repeats without a jump.
            s[i] = (hiss + rotor + mainsHum + low * 0.16f) * (0.9f + 0.1f * Mathf.Sin(t * Mathf.Tau * 3f)) * 0.75f;
        }

        return s;
    }

    private float[] Fanfare(float[] notes)
    {
        // Each note gets 0.14 s plus a 0.2 s tail: three notes make 0.62 s.
        var s = Buffer(0.14f * notes.Length + 0.2f);
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            // Clamped so the tail keeps the last note; with three notes, t = 0.5 gives min(3, 2) =
            // 2.
            int note = Math.Min((int)(t / 0.14f), notes.Length - 1);
            float u = t - note * 0.14f;
            float f = notes[note];
            // The envelope restarts at each note through u, while the sine phase follows overall
            // time t.
            s[i] = (Mathf.Sin(t * Mathf.Tau * f) + 0.4f * Mathf.Sin(t * Mathf.Tau * f * 2f)) * 0.32f * Mathf.Exp(-u * 6f);
        }

        return s;
    }

    private float[] Steps()
    {
        var s = Buffer(0.8f);
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // Position within each step, five steps per second, so the 0.8 s buffer holds exactly
            // four.
            float u = Mathf.PosMod(i / (float)Rate * 5f, 1f);
            low += (Noise() - low) * 0.2f;
            s[i] = low * 1.3f * Mathf.Exp(-u * 14f);
        }

        return s;
    }

    private float[] Engine(float tone, float volume)
    {
        var s = Buffer(1f);
        // Rounding to whole cycles per buffer lets the sawtooth end where it began, so the loop
        // joins cleanly.
        float cycles = Mathf.Round(tone);
        for (int i = 0; i < s.Length; i++)
        {
            float phase = i / (float)s.Length;
            // A sawtooth in [-1, 1); b is the same wave an octave higher.
            float a = Mathf.PosMod(phase * cycles, 1f) * 2f - 1f;
            float b = Mathf.PosMod(phase * cycles * 2f, 1f) * 2f - 1f;
            s[i] = (a * 0.6f + b * 0.25f + Noise() * 0.12f) * volume;
        }

        return s;
    }

    private float[] PropellerDrone()
    {
        var s = Buffer(1f);
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            // Pulses 88 times per second, with the 44 Hz sine making alternate pulses stronger and
            // weaker.
            float chop = Mathf.Exp(-Mathf.PosMod(t * 88f, 1f) * 7f) * (0.55f + 0.45f * Mathf.Sin(t * Mathf.Tau * 44f));
            float hum = Mathf.Sin(t * Mathf.Tau * 88f) * 0.5f + Mathf.Sin(t * Mathf.Tau * 176f) * 0.22f + Mathf.Sin(t * Mathf.Tau * 264f) * 0.1f;
            float sway = 0.75f + 0.25f * Mathf.Sin(t * Mathf.Tau * 6f);
            low += (Noise() - low) * 0.06f;
            s[i] = (hum * 0.5f + chop * Noise() * 0.35f + chop * 0.25f) * sway * 0.32f + low * 0.5f;
        }

        return s;
    }

    private float[] FpvDrone()
    {
        var s = Buffer(1f);
        // Close but unequal frequencies make the four tones beat against each other.
        int[] motors = { 412, 419, 431, 437 };
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            float whine = 0;
            foreach (int m in motors)
            {
                whine += Mathf.Sin(t * Mathf.Tau * m) * 0.55f + Mathf.Sin(t * Mathf.Tau * m * 2f) * 0.2f + Mathf.Sin(t * Mathf.Tau * m * 3f) * 0.08f;
            }

            float hiss = Noise();
            low += (hiss - low) * 0.45f;
            float sway = 0.85f + 0.15f * Mathf.Sin(t * Mathf.Tau * 3f);
            // hiss - low keeps the high part of the noise; dividing by the motor count keeps the
            // sum in range.
            s[i] = (whine / motors.Length * 0.5f + (hiss - low) * 0.12f) * sway;
        }

        return s;
    }

    private float[] Tracks()
    {
        var s = Engine(55f, 0.32f);
        for (int i = 0; i < s.Length; i++)
        {
            // Sixteen noise bursts per buffer, each filling the first 12% of its slot, about 165
            // samples.
            if (Mathf.PosMod(i / (float)s.Length * 16f, 1f) < 0.12f)
            {
                s[i] += Noise() * 0.42f;
            }
        }

        return s;
    }

    private float[] Rotor()
    {
        var s = Buffer(1f);
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)s.Length;
            low += (Noise() - low) * 0.15f;
            // Fourteen decaying pulses per buffer over a 0.15 floor, so the noise never drops to
            // silence.
            s[i] = low * 1.8f * (0.15f + Mathf.Exp(-Mathf.PosMod(t * 14f, 1f) * 6f));
        }

        return s;
    }

    private float[] Jet()
    {
        var s = Buffer(1f);
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            low += (Noise() - low) * 0.5f;
            // The 880 sine is counted in cycles per buffer, not in Hz of t, so it joins at the
            // loop seam.
            s[i] = low * 0.5f + Mathf.Sin(i / (float)s.Length * Mathf.Tau * 880f) * 0.04f;
        }

        return s;
    }

    private float[] Ship()
    {
        var s = Engine(42f, 0.24f);
        float low = 0;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)s.Length;
            low += (Noise() - low) * 0.05f;
            // The swell factor runs from 0 to 2 twice per buffer, so the wash rises and falls over
            // the engine.
            s[i] += low * (1f + Mathf.Sin(t * Mathf.Tau * 2f)) * 0.8f;
        }

        return s;
    }
}
