// Stands in for the Unity engine: the built-in primitive meshes (Unity's sizes), for CreatePrimitive and Resources.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Builds Unity's built-in primitive meshes in code. Builder gathers vertices, normals, UVs and
    /// indices. AddTri swaps two corners when needed so each triangle's front face points along the
    /// facing it is given, and AddQuad splits a quad into two triangles that share that facing.
    /// Cube gives each face its own four vertices. Sphere and Capsule both come from Lathe, which
    /// sweeps rings of latitude, copies the equator ring for the capsule and moves the two halves
    /// apart along Y, and skips the zero-area triangles at the poles. Cylinder is made of side
    /// quads plus two fan caps with their own vertices. Quad and Plane are flat grids.
    /// </summary>
    internal static class PrimitiveMeshes
    {
        /// <summary>Collects vertices and triangles; AddTri orders corners so the front face points along n.</summary>
        sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();

            public int Add(Vector3 p, Vector3 normal, Vector2 tex) { v.Add(p); n.Add(normal); uv.Add(tex); return v.Count - 1; }

            public void AddTri(int a, int b, int c, Vector3 facing)
            {
                // Unity's front face: Cross(b - a, c - a) points out of the surface.
                if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), facing) < 0f) { int s = b; b = c; c = s; }
                t.Add(a); t.Add(b); t.Add(c);
            }

            /// <summary>Quad a-b-c-d (in order around the edge) facing along its corners' normals.</summary>
            public void AddQuad(int a, int b, int c, int d)
            {
                Vector3 f = n[a] + n[b] + n[c] + n[d];
                AddTri(a, b, c, f);
                AddTri(a, c, d, f);
            }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v);
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                return m;
            }
        }

        /// <summary>Unit cube centred on the origin, four vertices per face.</summary>
        public static Mesh Cube()
        {
            var b = new Builder();
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var nrm in normals)
            {
                Vector3 u = Math.Abs(nrm.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(nrm, u);
                Vector3 c = nrm * 0.5f;
                int i0 = b.Add(c - u * 0.5f - w * 0.5f, nrm, new Vector2(0f, 0f));
                int i1 = b.Add(c + u * 0.5f - w * 0.5f, nrm, new Vector2(1f, 0f));
                int i2 = b.Add(c + u * 0.5f + w * 0.5f, nrm, new Vector2(1f, 1f));
                int i3 = b.Add(c - u * 0.5f + w * 0.5f, nrm, new Vector2(0f, 1f));
                b.AddQuad(i0, i1, i2, i3);
            }
            return b.Build("Cube");
        }

        /// <summary>UV sphere of radius 0.5.</summary>
        public static Mesh Sphere() => Lathe("Sphere", 24, 16, 0.5f, 0f);

        /// <summary>Capsule along Y: height 2, radius 0.5.</summary>
        public static Mesh Capsule() => Lathe("Capsule", 24, 16, 0.5f, 0.5f);

        /// <summary>A sphere of radius r split at the equator, the halves moved ±halfGap apart along Y.</summary>
        static Mesh Lathe(string name, int seg, int rings, float r, float halfGap)
        {
            var b = new Builder();
            var idx = new int[rings + 2, seg + 1];
            int row = 0;
            for (int i = 0; i <= rings; i++)
            {
                float phi = Mathf.PI * i / rings;
                int copies = (halfGap > 0f && i == rings / 2) ? 2 : 1;
                for (int k = 0; k < copies; k++)
                {
                    float y = r * (float)Math.Cos(phi), ring = r * (float)Math.Sin(phi);
                    float off = (i < rings / 2 || (i == rings / 2 && k == 0)) ? halfGap : -halfGap;
                    for (int j = 0; j <= seg; j++)
                    {
                        float th = 2f * Mathf.PI * j / seg;
                        Vector3 nrm = new Vector3(ring * (float)Math.Cos(th), y, ring * (float)Math.Sin(th)) / r;
                        Vector3 p = nrm * r + new Vector3(0f, off, 0f);
                        idx[row, j] = b.Add(p, nrm, new Vector2((float)j / seg, 0.5f + p.y / (2f * (r + halfGap))));
                    }
                    row++;
                }
            }
            for (int i = 0; i < row - 1; i++)
                for (int j = 0; j < seg; j++)
                {
                    int a = idx[i, j], c = idx[i + 1, j], d = idx[i + 1, j + 1], e = idx[i, j + 1];
                    Vector3 mid = (b.v[a] + b.v[c] + b.v[d] + b.v[e]) * 0.25f;
                    Vector3 f = b.n[a] + b.n[c] + b.n[d] + b.n[e];
                    if (f.sqrMagnitude < 1e-8f) f = new Vector3(mid.x, 0f, mid.z);
                    // Skip the zero-area triangles at the poles.
                    if ((b.v[c] - b.v[d]).sqrMagnitude > 1e-12f) b.AddTri(a, c, d, f);
                    if ((b.v[a] - b.v[e]).sqrMagnitude > 1e-12f) b.AddTri(a, d, e, f);
                }
            return b.Build(name);
        }

        /// <summary>Cylinder along Y: height 2, radius 0.5, with capped ends.</summary>
        public static Mesh Cylinder()
        {
            var b = new Builder();
            const int seg = 24;
            const float r = 0.5f;
            for (int j = 0; j < seg; j++)
            {
                float t0 = 2f * Mathf.PI * j / seg, t1 = 2f * Mathf.PI * (j + 1) / seg;
                Vector3 n0 = new Vector3((float)Math.Cos(t0), 0f, (float)Math.Sin(t0)), n1 = new Vector3((float)Math.Cos(t1), 0f, (float)Math.Sin(t1));
                int a = b.Add(n0 * r + Vector3.down, n0, new Vector2((float)j / seg, 0f));
                int c = b.Add(n1 * r + Vector3.down, n1, new Vector2((float)(j + 1) / seg, 0f));
                int d = b.Add(n1 * r + Vector3.up, n1, new Vector2((float)(j + 1) / seg, 1f));
                int e = b.Add(n0 * r + Vector3.up, n0, new Vector2((float)j / seg, 1f));
                b.AddQuad(a, c, d, e);
            }
            foreach (float y in new[] { 1f, -1f })
            {
                Vector3 nrm = new Vector3(0f, y, 0f);
                int centre = b.Add(nrm, nrm, new Vector2(0.5f, 0.5f));
                for (int j = 0; j < seg; j++)
                {
                    float t0 = 2f * Mathf.PI * j / seg, t1 = 2f * Mathf.PI * (j + 1) / seg;
                    Vector3 p0 = new Vector3((float)Math.Cos(t0) * r, y, (float)Math.Sin(t0) * r), p1 = new Vector3((float)Math.Cos(t1) * r, y, (float)Math.Sin(t1) * r);
                    int a = b.Add(p0, nrm, new Vector2(0.5f + p0.x, 0.5f + p0.z));
                    int c = b.Add(p1, nrm, new Vector2(0.5f + p1.x, 0.5f + p1.z));
                    b.AddTri(centre, a, c, nrm);
                }
            }
            return b.Build("Cylinder");
        }

        /// <summary>1×1 quad in the XY plane, seen from -Z.</summary>
        public static Mesh Quad()
        {
            var b = new Builder();
            int a = b.Add(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
            int c = b.Add(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
            int d = b.Add(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
            int e = b.Add(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
            b.AddQuad(a, c, d, e);
            return b.Build("Quad");
        }

        /// <summary>10×10 plane in XZ facing up, 11×11 vertices.</summary>
        public static Mesh Plane()
        {
            var b = new Builder();
            for (int z = 0; z <= 10; z++)
                for (int x = 0; x <= 10; x++)
                    b.Add(new Vector3(5f - x, 0f, 5f - z), Vector3.up, new Vector2(x / 10f, z / 10f));
            for (int z = 0; z < 10; z++)
                for (int x = 0; x < 10; x++)
                {
                    int i = z * 11 + x;
                    b.AddQuad(i, i + 1, i + 12, i + 11);
                }
            return b.Build("Plane");
        }
    }
}
