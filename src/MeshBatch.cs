/*
 * Collects mesh pieces, each with its own position, rotation and scale, grouped by material, then
 * bakes each group into one combined mesh under a new object. Shape helpers build or fetch a mesh
 * and pass it to Add. Bake must follow the Adds; it empties the batch for reuse and puts every
 * mesh it creates into the caller's owned list. Strut works differently: it keeps one live
 * transform and restretches it on each Set call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraTo
{
    // Batches by material — same material = ONE Mesh.
    // The caller passes shared meshes.
    public class MeshBatch
    {
        static Mesh sphere;
        /// <summary>
        /// Built once and then cached. The built-in sphere resource is tried first; if it is
        /// missing, a temporary primitive is created only to take its shared mesh, and is then
        /// destroyed at once.
        /// </summary>
        public static Mesh Sphere   // scale turns it into an ellipsoid
        {
            get
            {
                if (sphere != null) return sphere;
                sphere = Resources.GetBuiltinResource<Mesh>("New-Sphere.fbx");
                if (sphere == null)
                { var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                  sphere = go.GetComponent<MeshFilter>().sharedMesh; Object.DestroyImmediate(go); }
                return sphere;
            }
        }

        /// <summary>
        /// order records materials in the order they were first seen, so Bake creates its children
        /// in a fixed order instead of the dictionary's enumeration order.
        /// </summary>
        readonly Dictionary<Material, List<CombineInstance>> parts = new Dictionary<Material, List<CombineInstance>>();
        readonly List<Material> order = new List<Material>();

        /// <summary>
        /// A null mesh or material is skipped without any error. TRS applies scale, then rotation,
        /// then translation, so scale acts along the mesh's own axes.
        /// </summary>
        public void Add(Mesh mesh, Material m, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            if (mesh == null || m == null) return;
            if (!parts.TryGetValue(m, out var list)) { list = new List<CombineInstance>(); parts[m] = list; order.Add(m); }
            list.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(pos, rot, scale) });
        }
        public void Add(Mesh mesh, Material m, Vector3 pos, Quaternion rot) => Add(mesh, m, pos, rot, Vector3.one);
        public void Box(Vector3 c, Vector3 size, Material m, Vector3 euler = default, float bevel = 0.015f) { Add(KitPro.BevelBoxMesh(size, bevel), m, c, Quaternion.Euler(euler), Vector3.one); }
        public void Cyl(Vector3 bottom, float r, float h, Material m, Vector3 euler = default, int seg = 16) { Add(KitPro.CylMesh(r, h, seg), m, bottom, Quaternion.Euler(euler), Vector3.one); }
        /// <summary>
        /// Euler(0, 0, -90) turns local +Y onto +X, and the origin is moved w/2 toward -X from c.
        /// </summary>
        public void CylX(Vector3 c, float r, float w, Material m, int seg = 20) { Add(KitPro.CylMesh(r, w, seg), m, c - Vector3.right * w * 0.5f, Quaternion.Euler(0, 0, -90), Vector3.one); }
        public void Rod(Vector3 a, Vector3 b, float r, Material m, int seg = 8)   // strut: a → b
        {
            var d = b - a; float len = d.magnitude;
            // Spans under 0.0001 are skipped, which also keeps d / len from dividing by zero.
            if (len < 0.0001f) return;
            Add(KitPro.CylMesh(r, len, seg), m, a, Quaternion.FromToRotation(Vector3.up, d / len), Vector3.one);
        }
        public void Ball(Vector3 c, Vector3 size, Material m, Vector3 euler = default) { Add(Sphere, m, c, Quaternion.Euler(euler), size); }

        public bool Empty => order.Count == 0;

        /// <summary>
        /// Per material: vertex counts are summed, and above 65000 the mesh switches to 32-bit
        /// indices. All pieces are merged into one submesh with their matrices applied. owned may
        /// be null.
        /// </summary>
        public GameObject Bake(Transform parent, string name, List<Mesh> owned, bool shadows = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            foreach (var m in order)
            {
                var list = parts[m];
                int verts = 0; foreach (var ci in list) verts += ci.mesh.vertexCount;
                var mesh = new Mesh { name = name + "_" + m.name };
                if (verts > 65000) mesh.indexFormat = IndexFormat.UInt32;   // 16-bit index limit
                mesh.CombineMeshes(list.ToArray(), true, true);
                mesh.RecalculateBounds();
                owned?.Add(mesh);
                var kid = Kit.MeshObj(m.name, go.transform, mesh, m);
                kid.GetComponent<MeshRenderer>().shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            }
            // Clearing makes Empty true again, so the same batch can collect the next set of
            // pieces.
            parts.Clear(); order.Clear();   // reuse
            return go;
        }
    }

    // A cylinder stretched between two points
    public class Strut
    {
        public readonly Transform t;
        readonly float r;
        public Strut(Transform parent, float radius, Material m) { r = radius; t = Kit.MeshObj("strut", parent, Kit.Cyl16, m).transform; }
        public void Set(Vector3 a, Vector3 b)
        {
            var d = b - a; float len = d.magnitude;
            // A near-zero span hides the strut with zero scale instead of dividing by zero.
            // Otherwise it sits at a with local +Y along a→b, scaled (2r, len, 2r).
            if (len < 0.0001f) { t.localScale = Vector3.zero; return; }
            t.localPosition = a;
            t.localRotation = Quaternion.FromToRotation(Vector3.up, d / len);   // along Cyl16's Y axis
            t.localScale = new Vector3(r * 2f, len, r * 2f);
        }
    }
}
