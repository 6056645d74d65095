// Stands in for the Unity engine: MeshFilter, Renderer and MeshRenderer (material slots and world bounds).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Owned;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; m_Owned = false; } }

        /// <summary>Copies the shared mesh on first access so edits stay on this object, as Unity does.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Owned)
                {
                    var copy = m_Mesh.Clone();
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy;
                    m_Owned = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = true; }
        }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool[] m_Instanced = new bool[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1u;

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set
            {
                m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
                m_Instanced = new bool[m_Materials.Length];
            }
        }

        /// <summary>The first slot; setting it fills slot 0 (creating it when there are none).</summary>
        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                // Arrays are replaced, never written in place, so a cloned renderer never shares a slot.
                var mats = m_Materials.Length == 0 ? new Material[1] : (Material[])m_Materials.Clone();
                var inst = m_Instanced.Length == 0 ? new bool[1] : (bool[])m_Instanced.Clone();
                mats[0] = value;
                inst[0] = false;
                m_Materials = mats;
                m_Instanced = inst;
            }
        }

        /// <summary>Copies the slot's material once, so changes stay on this renderer.</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                Instance(0);
                return m_Materials[0];
            }
            set
            {
                sharedMaterial = value;
                var inst = (bool[])m_Instanced.Clone();
                inst[0] = true;
                m_Instanced = inst;
            }
        }

        void Instance(int i)
        {
            if (m_Instanced[i] || m_Materials[i] == null) return;
            var copy = new Material(m_Materials[i]);
            copy.name = m_Materials[i].name + " (Instance)";
            var mats = (Material[])m_Materials.Clone();
            var inst = (bool[])m_Instanced.Clone();
            mats[i] = copy;
            inst[i] = true;
            m_Materials = mats;
            m_Instanced = inst;
        }

        /// <summary>The mesh whose bounds this renderer draws; null for particle, line and trail renderers.</summary>
        internal virtual Mesh BoundsMesh => null;

        /// <summary>World axis-aligned box: the mesh bounds' eight corners through localToWorldMatrix.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 l2w = transform.localToWorldMatrix;
                Bounds lb = m.bounds;
                Vector3 c = lb.center, e = lb.extents;
                Bounds wb = new Bounds(l2w.MultiplyPoint3x4(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    wb.Encapsulate(l2w.MultiplyPoint3x4(c + corner));
                }
                return wb;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh
        {
            get { var mf = GetComponent<MeshFilter>(); return mf != null ? mf.sharedMesh : null; }
        }
    }
}
