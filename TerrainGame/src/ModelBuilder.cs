/*
 * Accumulates triangles in parallel vertex, normal, colour and index lists and turns them into one
 * ArrayMesh surface in Build. Every shape is broken into Quad calls, and Quad applies the current
 * transform. At, Pointing and Reset replace that transform rather than compose with it, and it
 * stays in force until changed. Each quad gets four vertices of its own with one shared normal, so
 * faces shade flat. Shading is baked into vertex colours by darkening faces by orientation.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;

namespace Terrain.Game
{
    /// <summary>
    /// Voxel prop builder: shapes are made of quads carrying vertex colors, so
    /// props can share a single material.
    /// </summary>
    public sealed class ModelBuilder
    {
        // Shared prop/tile material: rough paint with a little shine so the
        // models catch the light instead of sitting flat.
        public static readonly StandardMaterial3D Painted = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            Roughness = 0.58f,
            Metallic = 0.1f,
            MetallicSpecular = 0.55f,
        };

        // Greyed-out variant: fully rough with a grey albedo tint.
        public static readonly StandardMaterial3D Greyed = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            Roughness = 1f,
            AlbedoColor = new Color(0.32f, 0.32f, 0.36f, 1f),
        };

        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Color> _colors = new List<Color>();
        private readonly List<int> _indices = new List<int>();

        private Transform3D _transform = Transform3D.Identity;

        /// <summary>Rotates/moves subsequent shapes (degrees, Euler yaw-pitch-roll).</summary>
        public ModelBuilder At(Vector3 position, float yawDegrees = 0f, float pitchDegrees = 0f, float rollDegrees = 0f)
        {
            // The Euler vector is (pitch, yaw, roll) about X, Y and Z, applied in YXZ order.
            var basis = Basis.FromEuler(new Vector3(
                Mathf.DegToRad(pitchDegrees), Mathf.DegToRad(yawDegrees), Mathf.DegToRad(rollDegrees)),
                EulerOrder.Yxz);
            _transform = new Transform3D(basis, position);
            return this;
        }

        /// <summary>
        /// Rotation carrying local +Y onto <paramref name="direction"/> (a roll is
        /// unavoidably chosen by the shortest arc).
        /// </summary>
        public ModelBuilder Pointing(Vector3 position, Vector3 direction)
        {
            var to = direction.Normalized();
            // The shortest arc between opposite vectors has no unique axis, so a
            // near-straight-down direction uses an explicit half turn about X.
            var rotation = to.Dot(Vector3.Up) < -0.9999f
                ? new Quaternion(Vector3.Right, Mathf.Pi)
                : new Quaternion(Vector3.Up, to);
            _transform = new Transform3D(new Basis(rotation), position);
            return this;
        }

        public ModelBuilder Reset()
        {
            _transform = Transform3D.Identity;
            return this;
        }

        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
        {
            int start = _vertices.Count;
            Vector3 pa = _transform * a, pb = _transform * b, pc = _transform * c, pd = _transform * d;
            // The normal is (c−a)×(b−a), the reverse of the right-hand a→b→c normal, so callers
            // order corners to make it face outward. For the box's +Y face this gives (0,
            // 4·h.X·h.Z, 0), pointing up. The second triangle's normal, (d−a)×(c−a), is added: on
            // a flat quad it points the same way, and where two corners meet, as at a cone's point
            // or a ball's pole, the triangle that keeps its area still gives the direction.
            var normal = ((pc - pa).Cross(pb - pa) + (pd - pa).Cross(pc - pa)).Normalized();
            foreach (Vector3 point in new[] { pa, pb, pc, pd })
            {
                _vertices.Add(point);
                _normals.Add(normal);
                _colors.Add(color);
            }
            // Two triangles, (0,1,2) and (0,2,3). When the fourth corner repeats the first, as in
            // the caps, the second triangle has zero area and the quad acts as one triangle.
            _indices.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        /// <summary>
        /// A 4-vertex face whose geometric normal always points up, flipping
        /// the vertex winding when the given order would make it point down.
        /// </summary>
        public ModelBuilder QuadUp(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
        {
            Vector3 pa = _transform * a, pb = _transform * b, pc = _transform * c;
            // The test uses transformed corners and has the same sign as Quad's normal Y, so a
            // rotated builder still gets an upward face.
            if ((pc - pa).Cross(pb - pa).Y >= 0f) Quad(a, b, c, d, color);
            else Quad(a, d, c, b, color);
            return this;
        }

        public ModelBuilder Box(Vector3 center, Vector3 size, Color color)
        {
            Vector3 h = size * 0.5f, c = center;
            var bnl = c + new Vector3(-h.X, -h.Y, -h.Z); var bnr = c + new Vector3(h.X, -h.Y, -h.Z);
            var bfl = c + new Vector3(-h.X, h.Y, -h.Z); var bfr = c + new Vector3(h.X, h.Y, -h.Z);
            var tnl = c + new Vector3(-h.X, -h.Y, h.Z); var tnr = c + new Vector3(h.X, -h.Y, h.Z);
            var tfl = c + new Vector3(-h.X, h.Y, h.Z); var tfr = c + new Vector3(h.X, h.Y, h.Z);

            // Sun-facing shade: top brightest, bottom darkest.
            Quad(bfl, bfr, tfr, tfl, color);                   // top
            // Darkened(0.3) keeps 70% of each channel; front and back keep 92%, and the X faces
            // keep 84%.
            Quad(tnl, tnr, bnr, bnl, color.Darkened(0.3f));    // bottom
            Quad(tfl, tfr, tnr, tnl, color.Darkened(0.08f));   // front (+Z)
            Quad(bfr, bfl, bnl, bnr, color.Darkened(0.08f));   // back (-Z)
            Quad(tfr, bfr, bnr, tnr, color.Darkened(0.16f));   // right (+X)
            Quad(bfl, tfl, tnl, bnl, color.Darkened(0.16f));   // left (-X)
            return this;
        }

        public ModelBuilder Cylinder(Vector3 center, float bottomRadius, float topRadius, float height, Color color, int segments = 10)
        {
            Vector3 bottom = center - new Vector3(0, height / 2f, 0);
            Vector3 top = center + new Vector3(0, height / 2f, 0);
            for (int i = 0; i < segments; i++)
            {
                float a0 = Mathf.Tau * i / segments;
                float a1 = Mathf.Tau * (i + 1) / segments;
                Vector3 d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                Vector3 d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                // Side shade follows |cos a0|: faces toward ±X are darkened by 0.15, and faces
                // toward ±Z by only 0.05.
                Quad(bottom + d1 * bottomRadius, top + d1 * topRadius, top + d0 * topRadius,
                     bottom + d0 * bottomRadius, color.Darkened(0.05f + 0.1f * Mathf.Abs(d0.X)));
                // Only the top is capped, as a fan from its centre. A topRadius of 0 leaves an
                // open cone point, and the bottom is never capped.
                if (topRadius > 0f)
                    Quad(top, top + d0 * topRadius, top + d1 * topRadius, top, color);
            }
            return this;
        }

        /// <summary>
        /// Cylinder lying along local Z, centred on <paramref name="center"/> -
        /// barrels and pipes. <paramref name="endRadius"/> tapers the -Z end
        /// (default: uniform).
        /// </summary>
        public ModelBuilder Tube(Vector3 center, float radius, float length, Color color, int segments = 8, float endRadius = -1f)
        {
            Vector3 near = center + new Vector3(0, 0, length / 2f);
            Vector3 far = center - new Vector3(0, 0, length / 2f);
            // A negative endRadius, including the default -1, keeps the far end at the main
            // radius.
            float farRadius = endRadius < 0f ? radius : endRadius;
            for (int i = 0; i < segments; i++)
            {
                float a0 = Mathf.Tau * i / segments;
                float a1 = Mathf.Tau * (i + 1) / segments;
                var v0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0);
                var v1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0);
                // Shade follows the sine of the angle: the +Y side keeps full colour, and the -Y
                // side is darkened by 0.24.
                Quad(near + v1 * radius, far + v1 * farRadius, far + v0 * farRadius, near + v0 * radius,
                     color.Darkened(0.12f - 0.12f * v0.Y));
                // The +Z cap is drawn every segment. The -Z cap is drawn only when its radius is
                // positive, so an endRadius of 0 gives a pointed end.
                Quad(near, near + v1 * radius, near + v0 * radius, near, color.Darkened(0.1f));
                if (farRadius > 0f)
                    Quad(far, far + v0 * farRadius, far + v1 * farRadius, far, color);
            }
            return this;
        }

        /// <summary>Stacked-quad ellipsoid.</summary>
        public ModelBuilder Ball(Vector3 center, Vector3 radius, Color color,
            int rings = 5, int segments = 8)
        {
            Vector3 Point(int ring, int segment)
            {
                // phi runs from 0 at the +Y pole to π at the -Y pole. Ring 0 and ring 'rings' each
                // collapse to one point, so the polar bands become triangles.
                float phi = Mathf.Pi * ring / rings;
                float theta = Mathf.Tau * segment / segments;
                return center + new Vector3(
                    radius.X * Mathf.Sin(phi) * Mathf.Cos(theta),
                    radius.Y * Mathf.Cos(phi),
                    radius.Z * Mathf.Sin(phi) * Mathf.Sin(theta));
            }

            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    // Bands darken from the top down; with 6 rings the lowest band is darkened by
                    // 0.28·5/6 ≈ 0.23.
                    Color shade = color.Darkened(0.28f * r / rings);
                    Quad(Point(r + 1, s), Point(r + 1, s + 1), Point(r, s + 1), Point(r, s), shade);
                }
            return this;
        }

        public ArrayMesh Build()
        {
            // With no geometry, returns a mesh with no surfaces.
            if (_vertices.Count == 0) return new ArrayMesh();
            var arrays = new Godot.Collections.Array();
            // Sized to one slot per Mesh.ArrayType entry, with only vertex, normal, colour and
            // index filled.
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = _vertices.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = _normals.ToArray();
            arrays[(int)Mesh.ArrayType.Color] = _colors.ToArray();
            arrays[(int)Mesh.ArrayType.Index] = _indices.ToArray();
            var mesh = new ArrayMesh();
            // The lists are not cleared, so calling Build again returns a new mesh holding
            // everything added so far. No material is set on the surface.
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            return mesh;
        }
    }
}
