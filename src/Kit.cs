using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraTo
{
    // Basic mesh objects under KitPro: unit-sized meshes with the size in localScale, so callers
    // can rescale them afterwards.
    public static class Kit
    {
        static readonly Dictionary<int, Mesh> rocks = new Dictionary<int, Mesh>();
        static Mesh unitBox, dome, flat, ring, disc;

        /// An empty pivot. The name is exact: animation code finds pivots by it.
        public static GameObject Node(string name, Transform parent, Vector3 localPos = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        /// Transform, MeshFilter and MeshRenderer only: no collider, so BuildingVisuals.Combine
        /// can merge it and Placement's ground pick never hits it. The material is shared, so
        /// recolouring it recolours every user.
        public static GameObject MeshObj(string name, Transform parent, Mesh mesh, Material m)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            return go;
        }

        static GameObject Scaled(string name, Transform parent, Mesh mesh, Material m, Vector3 pos, Vector3 scale, Vector3 euler = default)
        {
            var go = MeshObj(name, parent, mesh, m);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = scale;
            return go;
        }

        /// A plain box centred on `centre`.
        public static GameObject Box(Transform parent, Vector3 centre, Vector3 size, Material m)
        {
            // Bevel 0 builds no bands, so this is a plain unit box.
            if (unitBox == null) unitBox = KitPro.BevelBoxMesh(Vector3.one, 0f);
            return Scaled("box", parent, unitBox, m, centre, size);
        }

        /// A sphere of the given diameter centred on `centre`.
        public static GameObject Ball(Transform parent, Vector3 centre, float diameter, Material m)
        { return Scaled("ball", parent, MeshBatch.Sphere, m, centre, Vector3.one * diameter); }

        /// Radius 0.5, height 1, base at y = 0: scaled (2r, h, 2r).
        public static Mesh Cyl16 => KitPro.CylMesh(0.5f, 1f, 16);

        /// Cylinder anchored at its bottom cap, up +Y before `euler`.
        public static GameObject Cyl(Transform parent, Vector3 bottom, float r, float h, Material m, Vector3 euler = default)
        { return Scaled("cyl", parent, Cyl16, m, bottom, new Vector3(r * 2f, h, r * 2f), euler); }

        /// Cone with its base circle on `bottom` and its apex h above, before `euler`.
        public static GameObject Cone(Transform parent, Vector3 bottom, float r, float h, Material m, Vector3 euler = default)
        { return Scaled("cone", parent, VehicleKit.Taper(0.5f, 0f, 1f), m, bottom, new Vector3(r * 2f, h, r * 2f), euler); }

        /// Half-ellipsoid: base circle of radius r on `basePos`, top r*heightRatio above.
        public static GameObject Dome(Transform parent, Vector3 basePos, float r, Material m, float heightRatio)
        {
            if (dome == null) dome = DomeMesh(24, 8);
            return Scaled("dome", parent, dome, m, basePos, new Vector3(r, r * heightRatio, r));
        }

        /// A ground decal: a 1×1 quad facing up, scaled by `size`. `ring` puts Mats.Ring
        /// (band peaking at 0.85 of the half-size) on the material, else the soft dot.
        public static GameObject Flat(string name, Transform parent, Vector3 centre, float size, Material m, bool ring = true)
        {
            if (flat == null) flat = FlatMesh();
            Mats.SetBaseMap(m, ring ? Mats.Ring : Mats.SoftDot);
            var go = Scaled(name, parent, flat, m, centre, Vector3.one * size);
            go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        /// Unlit colour that blends by alpha (or adds, for glows).
        public static Material GlowMat(Color c, bool additive = false) => Mats.Unlit(c, true, additive);

        /// A boulder about a unit across, the same for the same seed.
        public static Mesh Rock(int seed)
        {
            if (!rocks.TryGetValue(seed, out var me)) rocks[seed] = me = TerrainKit.CutRock(seed);
            return me;
        }

        public static void StripShadows(GameObject root)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// Annulus in the XY plane (like Unity's Quad), outer radius 0.46, seen from both sides.
        public static Mesh Ring => ring != null ? ring : (ring = RadialMesh("ring", 0.36f, 0.46f, 32));

        /// Filled disc in the XY plane, radius 0.46, seen from both sides.
        public static Mesh Disc => disc != null ? disc : (disc = RadialMesh("disc", 0f, 0.46f, 32));

        static Mesh RadialMesh(string name, float r0, float r1, int seg)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            // Front faces -Z, back faces +Z: each side has its own vertices so normals match.
            for (int side = 0; side < 2; side++)
            {
                int s0 = v.Count;
                for (int i = 0; i <= seg; i++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    var d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    v.Add(d * r0); v.Add(d * r1);
                    n.Add(side == 0 ? Vector3.back : Vector3.forward); n.Add(side == 0 ? Vector3.back : Vector3.forward);
                    uv.Add(new Vector2(d.x * r0, d.y * r0) + Vector2.one * 0.5f); uv.Add(new Vector2(d.x * r1, d.y * r1) + Vector2.one * 0.5f);
                }
                for (int i = 0; i < seg; i++)
                {
                    int a = s0 + i * 2;
                    if (side == 0) t.AddRange(new[] { a, a + 3, a + 1, a, a + 2, a + 3 });
                    else t.AddRange(new[] { a, a + 1, a + 3, a, a + 3, a + 2 });
                }
            }
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateBounds();
            return m;
        }

        /// Unit hemisphere, rim on y = 0 and pole at y = 1, with an inward copy so the inside of
        /// a dish reads too.
        static Mesh DomeMesh(int seg, int rings)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int side = 0; side < 2; side++)
            {
                int s0 = v.Count;
                for (int j = 0; j <= rings; j++)
                {
                    float el = j / (float)rings * Mathf.PI * 0.5f;
                    for (int i = 0; i <= seg; i++)
                    {
                        float a = i / (float)seg * Mathf.PI * 2f;
                        var p = new Vector3(Mathf.Cos(a) * Mathf.Cos(el), Mathf.Sin(el), Mathf.Sin(a) * Mathf.Cos(el));
                        v.Add(p); n.Add(side == 0 ? p : -p); uv.Add(new Vector2(i / (float)seg, j / (float)rings));
                    }
                }
                for (int j = 0; j < rings; j++)
                    for (int i = 0; i < seg; i++)
                    {
                        int a = s0 + j * (seg + 1) + i, b = a + seg + 1;
                        if (side == 0) t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                        else t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                    }
            }
            var m = new Mesh { name = "dome" };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0); m.RecalculateBounds();
            return m;
        }

        static Mesh FlatMesh()
        {
            var m = new Mesh { name = "flat" };
            m.SetVertices(new List<Vector3> { new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f) });
            m.SetNormals(new List<Vector3> { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
            m.SetUVs(0, new List<Vector2> { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) });
            m.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}
