/*
 * Supplies vehicle building blocks: named materials, procedural dish and tapered-cylinder meshes
 * cached in one static dictionary, an unshadowed glowing disc, release of meshes a caller owns,
 * and a yaw angle from a direction. Generated meshes are keyed by their rounded shape values and
 * reused across calls. Meshes from MeshBatch.Bake go into the caller's owned list instead and are
 * released through Free.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraTo
{
    public static class VehicleKit
    {
        public static Material Paint(string key, Color c, float metal, float smooth)
        { return Mats.Lit(c, metal, smooth, null, "veh_" + key); }
        public static Material Glow(string key, Color c, float intensity)   // emissive/beacon material
        { return Mats.Emissive(c, c, intensity, "vehglow_" + key); }

        // Paraboloid dish: radius r, rim at height +depth — two-sided
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        public static Mesh Dish(float r, float depth, int seg = 24, int rings = 5)
        {
            // The key holds only r and depth at two decimals, so any later call with the same
            // rounded values gets the cached mesh, including its seg and rings. Unity's overloaded
            // != rebuilds the mesh if the cached one was destroyed.
            string key = "dish" + r.ToString("0.00") + "_" + depth.ToString("0.00");
            if (meshes.TryGetValue(key, out var have) && have != null) return have;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<int>();
            // The surface is built twice, once per side, with flipped normals and reversed winding
            // so it shows from both faces.
            for (int side = 0; side < 2; side++)
            {
                int baseI = v.Count;
                for (int j = 0; j <= rings; j++)
                {
                    // This gives the height y = depth·ρ²/r². Example: r 1, depth 0.2 and 5 rings
                    // puts ring 2 at ρ 0.4 and height 0.032.
                    float rj = r * j / rings; float h = depth * (rj / r) * (rj / r);
                    for (int i = 0; i <= seg; i++)
                    {
                        float a = (float)i / seg * Mathf.PI * 2f;
                        var cs = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                        v.Add(cs * rj + Vector3.up * h);
                        // The slope dy/dρ = 2·depth·ρ/r² tilts the normal inward from straight up.
                        // Each ring has seg + 1 vertices, so the seam vertex repeats the first.
                        var nn = (Vector3.up - cs * (2f * depth * rj / (r * r))).normalized;
                        n.Add(side == 0 ? nn : -nn);
                    }
                }
                for (int j = 0; j < rings; j++) for (int i = 0; i < seg; i++)
                {
                    // b is the same angle on the next ring out, and each quad becomes two
                    // triangles.
                    int a = baseI + j * (seg + 1) + i, b = a + seg + 1;
                    // Unity's front face winds clockwise seen from its normal's side.
                    if (side == 1) t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                    else t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            var m = new Mesh { name = key }; m.SetVertices(v); m.SetNormals(n); m.SetTriangles(t, 0); m.RecalculateBounds();
            meshes[key] = m; return m;
        }

        // Tapered cylinder: bottom (y=0, r0) to top (y=h, r1), capped
        public static Mesh Taper(float r0, float r1, float h, int seg = 18)
        {
            string key = "taper" + r0.ToString("0.00") + "_" + r1.ToString("0.00") + "_" + h.ToString("0.00");
            if (meshes.TryGetValue(key, out var have) && have != null) return have;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<int>();
            // A cone narrowing upward gives a positive slope, which tilts the side normals up.
            // Example: r0 1, r1 0.5 and h 1 give 0.5.
            float slope = (r0 - r1) / h;
            for (int i = 0; i <= seg; i++)
            {
                float a = (float)i / seg * Mathf.PI * 2f;
                var cs = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var nn = (cs + Vector3.up * slope).normalized;
                // Side vertices alternate bottom and top: 2i is bottom and 2i + 1 is top.
                v.Add(cs * r0); n.Add(nn);                       // bottom
                v.Add(cs * r1 + Vector3.up * h); n.Add(nn);      // top
            }
            for (int i = 0; i < seg; i++) { int a = i * 2; t.AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 }); }
            for (int cap = 0; cap < 2; cap++)
            {
                float y = cap == 0 ? 0f : h; float r = cap == 0 ? r0 : r1; var dir = cap == 0 ? Vector3.down : Vector3.up;
                // The caps get their own vertices with flat normals, so the edge stays hard
                // instead of blending with the side normals. Each cap is a fan around a centre
                // vertex, wound opposite to the other cap.
                int c0 = v.Count;
                v.Add(new Vector3(0, y, 0)); n.Add(dir);
                for (int i = 0; i <= seg; i++)
                {
                    float a = (float)i / seg * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r)); n.Add(dir);
                }
                for (int i = 0; i < seg; i++)
                {
                    if (cap == 0) t.AddRange(new[] { c0, c0 + 1 + i, c0 + 2 + i });
                    else t.AddRange(new[] { c0, c0 + 2 + i, c0 + 1 + i });
                }
            }
            var m = new Mesh { name = key }; m.SetVertices(v); m.SetNormals(n); m.SetTriangles(t, 0); m.RecalculateBounds();
            meshes[key] = m; return m;
        }

        // Glowing disc: a ring plus a disc in its middle with the same material, no shadows.
        public static GameObject BlurDisc(Transform parent, Vector3 localPos, Vector3 euler, float diameter, Color c, out Material mat)
        {
            mat = Kit.GlowMat(c);
            var ring = Kit.MeshObj("blur", parent, Kit.Ring, mat);
            ring.transform.localPosition = localPos;
                // The X-axis 90° turn is applied first, in the ring's own frame, and euler then
                // orients the result.
                ring.transform.localRotation = Quaternion.Euler(euler) * Quaternion.Euler(90, 0, 0);
            ring.transform.localScale = Vector3.one * diameter / 0.92f;   // outer radius ≈ diameter/2
            var ringR = ring.GetComponent<MeshRenderer>(); ringR.shadowCastingMode = ShadowCastingMode.Off; ringR.receiveShadows = false;
            // core: the same emissive material, a disc inside the ring
            var core = Kit.MeshObj("blurCore", ring.transform, Kit.Disc, mat);
            core.transform.localScale = Vector3.one * 0.95f;
            var coreR = core.GetComponent<MeshRenderer>(); coreR.shadowCastingMode = ShadowCastingMode.Off; coreR.receiveShadows = false;
            return ring;
        }

        public static void Free(List<Mesh> owned)
        {
            // Destroys each non-null mesh and empties the list so it can be reused. Object.Destroy
            // takes effect at the end of the frame.
            if (owned == null) return; foreach (var m in owned) if (m != null) Object.Destroy(m); owned.Clear();
        }
        /// <summary>
        /// The angle is measured around Y from +Z toward +X. Example: (1, 0, 0) gives 90, and (0,
        /// 0, −1) gives 180.
        /// </summary>
        public static float Heading(Vector3 v) { return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg; }
    }
}
