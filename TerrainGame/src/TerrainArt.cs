/*
 * Maps each tile to one of thirteen Surface classes and turns each class into a lit material whose
 * textures are painted in code. TextureFor paints a 256×256 RGB image from a Random seeded by the
 * surface, four octaves of wrapping value noise, and a per-surface Paint rule. NormalFor derives a
 * normal map from that image's luminance. MaterialFor joins them into a world-triplanar
 * StandardMaterial3D, or for the three water surfaces a scrolling shader. Results are cached per
 * surface in static dictionaries, so each is built once and shared. RoadMaterial builds a new
 * material on every call but reuses the cached textures.
 */
using System.Collections.Generic;
using Godot;
using Terrain.Core;

namespace Terrain.Game;

/// <summary>
/// Procedurally painted terrain surfaces for the 3D map view.
/// The textures are painted in code from seeded noise rather than loaded
/// as assets, for two reasons: nothing about imagery licensing arises,
/// and the painting is reproducible from its seed - the same discipline
/// as every other generated resource in the game.
/// </summary>
public static class TerrainArt
{
    /// <summary>
    /// This is the pixel edge for both albedo and normal images; NormalFor's indexing assumes the
    /// albedo has exactly this size.
    /// </summary>
    private const int Size = 256;

    /// <summary>The painted class of a tile's surface.</summary>
    public enum Surface
    {
        Meadow,
        Asphalt,
        Dirt,
        River,
        Sea,
        DeepSea,
        Forest,
        Scrub,
        City,
        Sand,
        Moor,
        Rock,
        Snow,
    }

    /// <summary>
    /// These caches are keyed by surface and never evicted, so each surface is built at most once.
    /// </summary>
    private static readonly Dictionary<Surface, Material> Materials = new();
    private static readonly Dictionary<Surface, ImageTexture> Textures = new();
    private static readonly Dictionary<Surface, ImageTexture> Normals = new();

    /// <summary>The surface a tile presents, by terrain type and relief.</summary>
    public static Surface SurfaceFor(Tile tile)
    {
        // Water and city types return here regardless of relief. Road and DirtRoad look like open
        // ground and only turn to Rock when elevation is at least Hill.
        switch (tile.Terrain)
        {
            case TerrainType.Road:
            case TerrainType.DirtRoad:
                return tile.Elevation >= Elevation.Hill
                    ? Surface.Rock : Surface.Meadow;
            case TerrainType.River:
            case TerrainType.Bridge:
                return Surface.River;
            case TerrainType.Sea:
                return Surface.Sea;
            case TerrainType.DeepSea:
                return Surface.DeepSea;
            case TerrainType.City:
                return Surface.City;
        }
        // For every other type, relief overrides terrain: a Forest tile at Mountain shows Snow and
        // at Hill shows Rock.
        if (tile.Elevation == Elevation.Mountain) return Surface.Snow;
        if (tile.Elevation == Elevation.Hill) return Surface.Rock;
        // Any type not listed falls back to Meadow. Asphalt and Dirt never come from here; they
        // are reached through RoadMaterial.
        return tile.Terrain switch
        {
            TerrainType.Forest => Surface.Forest,
            TerrainType.Scrub => Surface.Scrub,
            TerrainType.SandDesert => Surface.Sand,
            TerrainType.Moor => Surface.Moor,
            _ => Surface.Meadow,
        };
    }

    /// <summary>
    /// The lit material for a surface, built once. Most use triplanar world
    /// mapping so a surface is painted coherently across the whole map; water
    /// instead scrolls its texture in a shader, so lakes and rivers animate.
    /// </summary>
    public static Material MaterialFor(Surface surface)
    {
        if (Materials.TryGetValue(surface, out var existing)) return existing;
        Material made;
        // Water uses the albedo alone, with no normal map or vertex colour.
        if (surface == Surface.River || surface == Surface.Sea || surface == Surface.DeepSea)
        {
            // Animated water: the noise texture drifts in two layers, so
            // lakes and rivers animate.
            var water = new ShaderMaterial { Shader = new Shader { Code = WaterShader } };
            // The shader samples this texture twice, at 0.11 and 0.19 repeats per world unit,
            // drifting in different directions over TIME, and averages the two.
            water.SetShaderParameter("water_texture", TextureFor(surface));
            made = water;
        }
        else
        {
            // World triplanar with scale 0.3 repeats the texture about every 3.3 world units.
            // Vertex colours multiply the albedo, and roughness falls from 0.92 for most ground to
            // 0.55 for Snow.
            made = new StandardMaterial3D
            {
                AlbedoTexture = TextureFor(surface),
                Uv1Triplanar = true,
                Uv1WorldTriplanar = true,
                Uv1Scale = new Vector3(0.3f, 0.3f, 0.3f),
                VertexColorUseAsAlbedo = true,
                Roughness = surface == Surface.Asphalt ? 0.8f : surface == Surface.City ? 0.75f : surface == Surface.Snow ? 0.55f : 0.92f,
                NormalEnabled = true,
                NormalTexture = NormalFor(surface),
                // The uplands read as relief more clearly when the grain catches the low sun.
                NormalScale = surface == Surface.Rock ? 1.6f : surface == Surface.Forest ? 1.2f : surface == Surface.Snow ? 0.5f : 0.9f,
            };
        }
        Materials[surface] = made;
        return made;
    }

    /// <summary>Animated water: roughness low enough for the sun to glitter,
    /// two scroll layers so ripples overlay.</summary>
    private const string WaterShader = """
        shader_type spatial;
        uniform sampler2D water_texture : source_color, repeat_enable, filter_linear_mipmap;
        uniform float roughness_value = 0.25;
        varying vec2 world_xz;
        void vertex() {
            world_xz = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xz;
        }
        void fragment() {
            vec3 a = texture(water_texture, world_xz * 0.11 + TIME * vec2(0.012, 0.007)).rgb;
            vec3 b = texture(water_texture, world_xz * 0.19 - TIME * vec2(0.009, 0.013)).rgb;
            ALBEDO = mix(a, b, 0.5);
            ROUGHNESS = roughness_value;
            METALLIC = 0.1;
            SPECULAR = 0.6;
        }
        """;

    /// <summary>The road-kerb material: paved or gravel, by the corner's state.</summary>
    public static StandardMaterial3D RoadMaterial(bool paved)
    {
        // This builds a fresh material each call, without a normal map, though the texture itself
        // comes from the cache.
        return new StandardMaterial3D
        {
            AlbedoTexture = TextureFor(paved ? Surface.Asphalt : Surface.Dirt),
            Uv1Triplanar = true,
            Uv1WorldTriplanar = true,
            Uv1Scale = new Vector3(0.4f, 0.4f, 0.4f),
            VertexColorUseAsAlbedo = true,
            Roughness = 0.9f,
        };
    }

    /// <summary>
    /// Tangent-space normals derived from the albedo's luminance. The paint
    /// already carries the grain, and the luminance gradient is the slope to
    /// send to the lighting.
    /// </summary>
    public static ImageTexture NormalFor(Surface surface)
    {
        if (Normals.TryGetValue(surface, out var existing)) return existing;
        // Calling TextureFor first paints and caches the albedo if it is absent.
        Image albedo = TextureFor(surface).GetImage();
        var luma = new float[Size * Size];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                luma[y * Size + x] = albedo.GetPixel(x, y).Luminance;
        // Central differences over a wrapping grid, so the map seams and the
        // texture repeat are both seamless across the normal too.
        var data = new byte[Size * Size * 3];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Adding Size before the modulo keeps the index non-negative, so at x = 0 the left
                // neighbour is column 255.
                float left = luma[y * Size + (x + Size - 1) % Size];
                float right = luma[y * Size + (x + 1) % Size];
                float up = luma[((y + Size - 1) % Size) * Size + x];
                float down = luma[((y + 1) % Size) * Size + x];
                // A bright pixel means a high point, so the surface leans
                // away from it: the normal is the negated, scaled luminance slope.
                var normal = new Vector3((left - right) * 3f, (up - down) * 3f, 1.0f).Normalized();
                // Each component maps from [-1, 1] to [0, 255]. A flat texel (0, 0, 1) becomes
                // bytes (127, 127, 255). A slope of left 0.6 and right 0.4 gives (0.6, 0, 1),
                // which normalizes to an X of about 0.51.
                int i = (y * Size + x) * 3;
                data[i] = (byte)((normal.X * 0.5f + 0.5f) * 255);
                data[i + 1] = (byte)((normal.Y * 0.5f + 0.5f) * 255);
                data[i + 2] = (byte)((normal.Z * 0.5f + 0.5f) * 255);
            }
        // Rgb8 matches the three bytes per pixel written above.
        var image = Image.CreateFromData(Size, Size, false, Image.Format.Rgb8, data);
        // Mipmapped: unmipped, the fine grain aliases into a shimmering speckle.
        image.GenerateMipmaps();
        Normals[surface] = ImageTexture.CreateFromImage(image);
        return Normals[surface];
    }

    /// <summary>The painted texture for a surface, built once.</summary>
    public static ImageTexture TextureFor(Surface surface)
    {
        if (Textures.TryGetValue(surface, out var existing)) return existing;
        var data = new byte[Size * Size * 3];
        // The seed is the surface index times 7919 plus 13, so Sand (index 9) seeds 71284. This
        // one generator fills the lattices and then one speck per texel in row order, so any
        // change to the number or order of draws repaints the texture.
        var rng = new System.Random(unchecked((int)surface * 7919) + 13);

        // Four octaves of latticed value noise at 4x4 to 32x32 cells,
        // weighted toward the coarse shapes.
        var lattice = new float[4][];
        for (int oct = 0; oct < lattice.Length; oct++)
        {
            // Spans of 4, 8, 16 and 32 give lattices of 16, 64, 256 and 1024 values.
            int span = 4 << oct;
            lattice[oct] = new float[span * span];
            for (int i = 0; i < lattice[oct].Length; i++)
                lattice[oct][i] = rng.NextSingle();
        }
        float Noise(float u, float v, int octave) // u, v in [0, 1)
        {
            int span = 4 << octave;
            float fx = u * span, fy = v * span;
            // Since u is below 1, xi is already in range. x2 wraps the last cell back to column 0,
            // so the right edge blends into the left and the texture tiles.
            int xi = (int)fx % span, yi = (int)fy % span; // wraps seamlessly
            int x2 = (xi + 1) % span, y2 = (yi + 1) % span;
            float tx = fx - (int)fx, ty = fy - (int)fy;
            // Smoothstep flattens the blend at cell borders, so the noise has no visible creases
            // along the lattice.
            tx = tx * tx * (3 - 2 * tx); // smoothstep
            ty = ty * ty * (3 - 2 * ty);
            var lat = lattice[octave];
            float top = Mathf.Lerp(lat[yi * span + xi], lat[yi * span + x2], tx);
            float bottom = Mathf.Lerp(lat[y2 * span + xi], lat[y2 * span + x2], tx);
            return Mathf.Lerp(top, bottom, ty);
        }
        // The weights sum to 1.0, so Fractal stays within the lattice range [0, 1).
        float Fractal(float u, float v) =>
            Noise(u, v, 0) * 0.45f + Noise(u, v, 1) * 0.30f + Noise(u, v, 2) * 0.17f + Noise(u, v, 3) * 0.08f;

        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                float u = x / (float)Size, v = y / (float)Size;
                float n = Fractal(u, v);
                // The finest octave is also used alone as a detail channel, separate from the
                // blended field.
                float fine = Noise(u, v, 3);
                Color c = Paint(surface, u, v, n, fine, rng);
                int i = (y * Size + x) * 3;
                // Darkened with a negative amount lightens, so colours can exceed 1 before this
                // clamp.
                data[i] = (byte)Mathf.Clamp(c.R * 255, 0, 255);
                data[i + 1] = (byte)Mathf.Clamp(c.G * 255, 0, 255);
                data[i + 2] = (byte)Mathf.Clamp(c.B * 255, 0, 255);
            }
        var image = Image.CreateFromData(Size, Size, false, Image.Format.Rgb8, data);
        // Mipmaps keep the small-scale noise from shimmering at distance.
        image.GenerateMipmaps();
        var texture = ImageTexture.CreateFromImage(image);
        Textures[surface] = texture;
        return texture;
    }

    /// <summary>
    /// Clamping t makes scaled noise such as n * 1.6 - 0.3 saturate at the end colours instead of
    /// running past them.
    /// </summary>
    private static Color Mix(string a, string b, float t) =>
        new Color(a).Lerp(new Color(b), Mathf.Clamp(t, 0f, 1f));

    /// <summary>The colour of one texel of a surface; draws one random speck per texel.</summary>
    private static Color Paint(Surface surface, float u, float v, float n, float fine, System.Random rng)
    {
        // Every surface draws exactly one speck per texel, even one that ignores it, so all
        // surfaces consume the generator identically. On Meadow about 1.5% of texels, where the
        // speck is above 0.985, take a fixed fleck colour.
        float speck = rng.NextSingle();
        // The tint offsets centre on 0.5, so below-average noise lightens and above-average
        // darkens. Meadow with fine 0.3 gives Darkened(-0.05), a slight lightening. The default
        // arm paints Snow.
        return surface switch
        {
            Surface.Meadow => speck > 0.985f
                ? new Color("#d9d36a")
                : Mix("#4f8f35", "#8db04a", n * 1.6f - 0.3f).Darkened((fine - 0.5f) * 0.25f),
            Surface.Asphalt => Mix("#3b3d40", "#55585c", n)
                .Darkened((speck - 0.5f) * 0.25f),
            Surface.Dirt => Mix("#7a5a35", "#a98452", n * 1.5f - 0.2f)
                .Darkened((speck - 0.5f) * 0.2f),
            Surface.River => Mix("#1d6f8f", "#3c9fb0", Wave(u, v, n, 3)),
            Surface.Sea => Mix("#134f8f", "#2a78b8", Wave(u, v, n, 2)),
            Surface.DeepSea => Mix("#0a2556", "#143f7a", Wave(u, v, n, 2)),
            Surface.Forest => Mix("#123f1d", "#2f6a2c", fine * 1.5f - 0.2f)
                .Darkened(n * 0.25f),
            Surface.Scrub => fine > 0.62f
                ? new Color("#465f2b")
                : Mix("#7d8a45", "#a3a35a", n * 1.5f - 0.2f),
            Surface.City => City(u, v, n, fine),
            Surface.Sand => Sand(u, v, n, fine),
            Surface.Moor => Moor(n, fine, speck),
            Surface.Rock => Rock(n, fine, u, v),
            _ => Mix("#d6dfe8", "#ffffff", n * 1.4f),
        };
    }

    // --- The bespoke surfaces ---

    /// <summary>Concrete paving panels with darker joints between them.</summary>
    private static Color City(float u, float v, float n, float fine)
    {
        // The pavement grid: concrete panels with a darker joint between,
        // which is what citizens read as "the city" at a glance.
        bool joint = Mathf.Abs(Mathf.PosMod(u * 8f, 1f) - 0.5f) > 0.46f
            || Mathf.Abs(Mathf.PosMod(v * 8f, 1f) - 0.5f) > 0.46f;
        // There are eight panels per texture edge, 32 pixels each. A joint is any texel within
        // 0.04 of a panel edge on either axis, about 2.5 pixels, and it is darkened by 35%.
        var c = Mix("#8f8f8c", "#b2b0aa", n);
        if (!joint)
            return c.Darkened((fine - 0.5f) * 0.15f);
        return c.Darkened(0.35f);
    }

    /// <summary>Dunes: a steep sinuous crest banding with a cooler face,
    /// plus stipple so the flats are not dead.</summary>
    private static Color Sand(float u, float v, float n, float fine)
    {
        // This gives six sine bands down v, with the phase pushed by the noise so crests bend. The
        // band is in [0, 1] and is blended 70/30 with fine detail.
        float band = Mathf.Sin((v * 6f + n * 1.4f) * Mathf.Tau) * 0.5f + 0.5f;
        return Mix("#d1ab66", "#efd596", band * 0.7f + fine * 0.3f);
    }

    /// <summary>Heather and gorse typed to the moor's two vegetations.</summary>
    private static Color Moor(float n, float fine, float speck)
    {
        var heather = Mix("#3d4422", "#5a5a2c", fine);
        // Above n = 0.56 the texel is gorse, whose blend runs from 0 at that threshold to full at
        // about n = 0.73. Below it, heather is darkened by up to 12% by the speck.
        var gorse = Mix("#1e3a38", "#2c5348", (n - 0.56f) * 6f);
        return n > 0.56f ? gorse : heather.Darkened(speck * 0.12f);
    }

    /// <summary>Bedded stone: a strong horizontal banding under the grain, so
    /// the uplands carry the visible stratification of the reference art.</summary>
    private static Color Rock(float n, float fine, float u, float v)
    {
        // This makes five bands down v, bent twice as strongly by noise as Sand, and weighted
        // equally with fine grain.
        float band = Mathf.Sin((v * 5f + n * 2f) * Mathf.Tau) * 0.5f + 0.5f;
        return Mix("#6e6a64", "#9d978e", band * 0.5f + fine * 0.5f);
    }

    /// <summary>Banding lifted from the noise field: a sine along one axis,
    /// phase-shifted by the turbulence, so coasts wave rather than stripe.</summary>
    private static float Wave(float u, float v, float n, int frequency)
    {
        // The primary wave runs along u at the given frequency, shifted in phase by the noise.
        float s = Mathf.Sin((u * frequency + n * 1.5f) * Mathf.Tau);
        // The cross axis rides the noise into cool bands -- the chop a
        // coastal wind raises, and the colour that makes the water read
        // as water rather than a flat teal field.
        float cross = Mathf.Sin((v * frequency * 2f + n * 2f) * Mathf.Tau);
        // Each sine lies in [-1, 1], so their sum times 0.25 plus 0.5 stays in [0, 1] for Mix.
        return (s + cross) * 0.25f + 0.5f;
    }
}
