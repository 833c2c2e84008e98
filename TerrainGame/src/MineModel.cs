/*
 * Builds two mine meshes with ModelBuilder: a low land mine stacked from flat cylinders, and a
 * naval mine whose geometry AddWaterMine writes into whatever builder it is given. Each property
 * builds its mesh on first access and returns that same ArrayMesh instance from then on.
 */
using Godot;

namespace Terrain.Game
{
    // Voxel land mine: squat olive puck, raised lid, red indicator and four
    // small studs. Low (~0.2m).
    public static class MineModel
    {
        private static ArrayMesh _mesh;
        public static ArrayMesh Mesh => _mesh ??= Create();

        // Underwater variant: a naval mine, dark painted steel ball with a
        // wreath of horns and a weighted base.
        private static ArrayMesh _waterMesh;
        public static ArrayMesh WaterMesh => _waterMesh ??= CreateWater();

        public static void AddWaterMine(ModelBuilder b, Vector3 center, float scale)
        {
            // Steel body.
            Color steel = new Color("#3a4046");
            b.Ball(center, new Vector3(0.26f, 0.26f, 0.26f) * scale, steel, rings: 6, segments: 10);
            // Horns: fibonacci spread so the ring reads as one continuous wreath.
            Color brass = new Color("#c9a227");
            // Golden angle, about 2.4 radians; stepping the azimuth by it while y falls evenly
            // scatters horns around the ball.
            float phi = Mathf.Pi * (3f - Mathf.Sqrt(5f));
            const int prongs = 16;
            for (int i = 0; i < prongs; i++)
            {
                // y starts at 0.9375 and drops by 0.125 per horn. Indices 12 to 15 fall below
                // -0.55 and are skipped, leaving 12 horns.
                float y = 1f - 2f * (i + 0.5f) / prongs;
                if (y < -0.55f) continue; // keep the weighted bottom spike-free
                float r = Mathf.Sqrt(1f - y * y);
                var dir = new Vector3(Mathf.Cos(phi * i) * r, y, Mathf.Sin(phi * i) * r);
                // Pointing aims local +Y along dir at a point 0.33 out. The 0.14-long cylinder
                // centred there spans 0.26 to 0.40, so its wide end sits on the ball surface.
                b.Pointing(center + dir * 0.33f * scale, dir);
                b.Cylinder(Vector3.Zero, 0.035f * scale, 0.012f * scale, 0.14f * scale, brass, segments: 5);
                // Returns the builder to identity, so the base below and any later shapes are
                // placed untransformed.
                b.Reset();
            }
            // Weighted base nub.
            b.Cylinder(center + Vector3.Down * 0.30f * scale,
                       0.10f * scale, 0.10f * scale, 0.06f * scale, steel.Darkened(0.2f), segments: 8);
        }

        private static ArrayMesh CreateWater()
        {
            var b = new ModelBuilder();
            AddWaterMine(b, new Vector3(0, 0.3f, 0), 1.2f);
            return b.Build();
        }

        private static ArrayMesh Create()
        {
            var b = new ModelBuilder();
            // Base can.
            Color olive = new Color("#5b6340");
            b.Cylinder(new Vector3(0, 0.06f, 0), 0.30f, 0.30f, 0.12f, olive, segments: 14);
            // Lid.
            b.Cylinder(new Vector3(0, 0.13f, 0), 0.20f, 0.20f, 0.04f, olive.Lightened(0.15f), segments: 14);
            // Red indicator.
            b.Cylinder(new Vector3(0, 0.17f, 0), 0.08f, 0.08f, 0.04f, new Color("#c0392b"), segments: 10);
            // Four small studs around the lid.
            for (int i = 0; i < 4; i++)
            {
                // Studs sit at 45° plus quarter turns, 0.25 from the axis: between the lid edge at
                // 0.20 and the can rim at 0.30.
                float a = i * Mathf.Pi / 2f + Mathf.Pi / 4f;
                b.Cylinder(new Vector3(Mathf.Cos(a) * 0.25f, 0.14f, Mathf.Sin(a) * 0.25f), 0.035f, 0.035f, 0.05f, new Color("#2d3320"), segments: 6);
            }
            return b.Build();
        }
    }
}
