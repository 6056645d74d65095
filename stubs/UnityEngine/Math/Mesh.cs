// Stands in for the Unity engine: Mesh data (copied in and out like Unity), CombineInstance and the Rendering mesh enums.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Color[] m_Colors = new Color[0];
        Vector2[][] m_UV = new Vector2[8][];
        int[][] m_Sub = { new int[0] };
        MeshTopology[] m_Topology = { MeshTopology.Triangles };
        Bounds m_Bounds;

        /// <summary>Bumped on every change so MeshCollider can cache its world triangles.</summary>
        internal int version { get; private set; }

        public Mesh() { for (int i = 0; i < 8; i++) m_UV[i] = new Vector2[0]; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Always true in this stub. In Unity it is false for meshes whose data is not kept
        /// readable on the CPU.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

        internal Vector3[] VerticesNoCopy => m_Vertices;

        void Touch() { version++; }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public Vector3[] vertices
        {
            get { return Copy(m_Vertices); }
            // No vertex limit is checked for IndexFormat.UInt16 in this stub. Unity refuses to set
            // more than 65535 vertices in that format.
            set { m_Vertices = Copy(value); Touch(); RecalculateBounds(); }
        }

        public Vector3[] normals { get { return Copy(m_Normals); } set { m_Normals = Copy(value); Touch(); } }
        public Color[] colors { get { return Copy(m_Colors); } set { m_Colors = Copy(value); Touch(); } }

        public Vector2[] uv { get { return Copy(m_UV[0]); } set { SetUVs(0, value); } }

        /// <summary>All submeshes' triangles; setting makes one submesh and refits the bounds.</summary>
        public int[] triangles
        {
            get { return AllTrianglesNoCopy(); }
            set
            {
                // No index is checked against vertexCount here, and neither is the count being a
                // multiple of three. Unity rejects such triangle arrays with an error.
                m_Sub = new[] { Copy(value) };
                m_Topology = new[] { MeshTopology.Triangles };
                Touch();
                RecalculateBounds();
            }
        }

        internal int[] AllTrianglesNoCopy()
        {
            if (m_Sub.Length == 1 && m_Topology[0] == MeshTopology.Triangles) return (int[])m_Sub[0].Clone();
            var all = new List<int>();
            for (int i = 0; i < m_Sub.Length; i++) if (m_Topology[i] == MeshTopology.Triangles) all.AddRange(m_Sub[i]);
            return all.ToArray();
        }

        public int subMeshCount
        {
            get { return m_Sub.Length; }
            set
            {
                int n = Math.Max(0, value);
                var s = new int[n][];
                var t = new MeshTopology[n];
                for (int i = 0; i < n; i++)
                {
                    s[i] = i < m_Sub.Length ? m_Sub[i] : new int[0];
                    t[i] = i < m_Topology.Length ? m_Topology[i] : MeshTopology.Triangles;
                }
                m_Sub = s; m_Topology = t;
                Touch();
            }
        }

        public void SetVertices(List<Vector3> v) { vertices = v?.ToArray(); }
        public void SetVertices(Vector3[] v) { vertices = v; }
        public void SetNormals(List<Vector3> n) { normals = n?.ToArray(); }
        public void SetNormals(Vector3[] n) { normals = n; }
        public void SetColors(List<Color> c) { colors = c?.ToArray(); }
        public void SetColors(Color[] c) { colors = c; }
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());

        public void SetUVs(int channel, Vector2[] uvs)
        {
            // Replace the outer array too, so a member-wise copy of this mesh keeps its own channels.
            var all = (Vector2[][])m_UV.Clone();
            all[channel] = Copy(uvs);
            m_UV = all;
            Touch();
        }

        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(tris, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(tris?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Invalid submesh index " + submesh);
            if (submesh >= m_Sub.Length) subMeshCount = submesh + 1;
            var idx = Copy(indices);
            // baseVertex is added into the stored indices, and GetSubMesh then reports a
            // baseVertex of 0. Unity keeps the offset per submesh apart from the indices, as
            // GetBaseVertex shows. No index is range-checked here either.
            if (baseVertex != 0) for (int i = 0; i < idx.Length; i++) idx[i] += baseVertex;
            var s = (int[][])m_Sub.Clone();
            s[submesh] = idx;
            m_Sub = s;
            var t = (MeshTopology[])m_Topology.Clone();
            t[submesh] = topology;
            m_Topology = t;
            Touch();
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>Submesh descriptor with its index range and the bounds of the vertices it uses.</summary>
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++) start += m_Sub[i].Length;
            int[] idx = m_Sub[index];
            var d = new SubMeshDescriptor(start, idx.Length, m_Topology[index]);
            if (idx.Length > 0)
            {
                int lo = int.MaxValue, hi = int.MinValue;
                var b = new Bounds(m_Vertices[idx[0]], Vector3.zero);
                foreach (int k in idx)
                {
                    b.Encapsulate(m_Vertices[k]);
                    lo = Math.Min(lo, k); hi = Math.Max(hi, k);
                }
                d.bounds = b;
                d.firstVertex = lo;
                d.vertexCount = hi - lo + 1;
            }
            return d;
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Colors = new Color[0];
            m_Sub = new[] { new int[0] };
            m_Topology = new[] { MeshTopology.Triangles };
            m_Bounds = default;
            m_UV = new Vector2[8][];
            for (int i = 0; i < 8; i++) m_UV[i] = new Vector2[0];
            Touch();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (var v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            m_Bounds = b;
        }

        /// <summary>Area-weighted face normals summed per vertex (vertices are not merged by position).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_Sub.Length; s++)
            {
                if (m_Topology[s] != MeshTopology.Triangles) continue;
                int[] t = m_Sub[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]];
                    Vector3 f = Vector3.Cross(m_Vertices[t[i + 1]] - a, m_Vertices[t[i + 2]] - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
            Touch();
        }

        /// <summary>
        /// Both bodies are empty in this stub. Unity's RecalculateTangents computes tangents from
        /// the normals and UVs, and MarkDynamic sets a buffer hint.
        /// </summary>
        public void RecalculateTangents() { }
        public void MarkDynamic() { }

        /// <summary>Concatenates the meshes, transformed by their matrices; null meshes are skipped.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            // hasLightmapData is ignored in this stub. When it is true, Unity applies each
            // CombineInstance's lightmap scale and offset to the second UV channel.
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var cols = new List<Color>();
            var uvs = new List<Vector2>[4];
            for (int i = 0; i < 4; i++) uvs[i] = new List<Vector2>();
            bool anyN = false, anyC = false;
            var anyUV = new bool[4];
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                anyN |= ci.mesh.m_Normals.Length > 0;
                anyC |= ci.mesh.m_Colors.Length > 0;
                for (int u = 0; u < 4; u++) anyUV[u] |= ci.mesh.m_UV[u].Length > 0;
            }
            var subs = new List<List<int>>();
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 nmat = mat.inverse.transpose;
                int baseV = verts.Count, n = m.m_Vertices.Length;
                for (int i = 0; i < n; i++)
                {
                    verts.Add(mat.MultiplyPoint3x4(m.m_Vertices[i]));
                    if (anyN) norms.Add(i < m.m_Normals.Length ? nmat.MultiplyVector(m.m_Normals[i]).normalized : Vector3.zero);
                    if (anyC) cols.Add(i < m.m_Colors.Length ? m.m_Colors[i] : Color.white);
                    for (int u = 0; u < 4; u++)
                        if (anyUV[u]) uvs[u].Add(i < m.m_UV[u].Length ? m.m_UV[u][i] : Vector2.zero);
                }
                int sm = Mathf.Clamp(ci.subMeshIndex, 0, m.m_Sub.Length - 1);
                int[] src = m.m_Sub[sm];
                bool flip = useMatrices && mat.determinant < 0f && m.m_Topology[sm] == MeshTopology.Triangles;
                var dst = mergeSubMeshes ? merged : new List<int>(src.Length);
                for (int i = 0; i < src.Length; i += 3)
                {
                    if (i + 2 >= src.Length) { for (int k = i; k < src.Length; k++) dst.Add(src[k] + baseV); break; }
                    // A mirroring matrix turns faces inside out; swap two corners to keep them facing out.
                    dst.Add(src[i] + baseV);
                    dst.Add((flip ? src[i + 2] : src[i + 1]) + baseV);
                    dst.Add((flip ? src[i + 1] : src[i + 2]) + baseV);
                }
                if (!mergeSubMeshes) subs.Add(dst);
            }
            if (mergeSubMeshes) subs.Add(merged);
            m_Vertices = verts.ToArray();
            m_Normals = norms.ToArray();
            m_Colors = cols.ToArray();
            m_UV = new Vector2[8][];
            for (int u = 0; u < 8; u++) m_UV[u] = u < 4 ? uvs[u].ToArray() : new Vector2[0];
            if (subs.Count == 0) subs.Add(new List<int>());
            m_Sub = new int[subs.Count][];
            m_Topology = new MeshTopology[subs.Count];
            for (int i = 0; i < subs.Count; i++) m_Sub[i] = subs[i].ToArray();
            Touch();
            RecalculateBounds();
        }

        /// <summary>Deep copy, for MeshFilter.mesh.</summary>
        internal Mesh Clone()
        {
            var m = new Mesh
            {
                name = name,
                m_Vertices = Copy(m_Vertices), m_Normals = Copy(m_Normals), m_Colors = Copy(m_Colors),
                m_Sub = (int[][])m_Sub.Clone(), m_Topology = Copy(m_Topology), m_Bounds = m_Bounds, indexFormat = indexFormat,
            };
            m.m_UV = (Vector2[][])m_UV.Clone();
            return m;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}
