// Stands in for the Unity engine: Camera projection (perspective) and inert render settings.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Looks down its local +Z; projection reads the transform's position and rotation.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        float m_Aspect;
        bool m_AspectSet;

        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width over height of the target (texture or screen) unless set; ResetAspect returns to that.</summary>
        public float aspect
        {
            get { return m_AspectSet ? m_Aspect : (TargetHeight > 0 ? TargetWidth / (float)TargetHeight : 1f); }
            set { m_Aspect = value; m_AspectSet = true; }
        }

        public void ResetAspect() { m_AspectSet = false; }

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main =>
            Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        /// <summary>Enabled cameras on active objects, by depth (equal depths keep creation order).</summary>
        public static Camera[] allCameras =>
            Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c != null && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();

        public static int allCamerasCount => allCameras.Length;

        // ---- Projection ----

        float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Camera-space offset (right, up, forward) of a viewport point at the given forward depth.</summary>
        Vector3 ViewportToLocal(Vector3 vp)
        {
            float th = TanHalf;
            return new Vector3((vp.x * 2f - 1f) * th * aspect * vp.z, (vp.y * 2f - 1f) * th * vp.z, vp.z);
        }

        Vector3 LocalToViewport(Vector3 l)
        {
            float th = TanHalf;
            // A point exactly in the camera plane has no projection; keep the division finite.
            float z = Math.Abs(l.z) < 1e-20f ? 1e-20f : l.z;
            return new Vector3(0.5f + l.x / (z * th * aspect) * 0.5f, 0.5f + l.y / (z * th) * 0.5f, l.z);
        }

        Vector3 WorldToLocal(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.position);
        Vector3 LocalToWorld(Vector3 l) => transform.position + transform.rotation * l;

        /// <summary>z is the distance along the camera's forward axis (negative behind it).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position) => LocalToViewport(WorldToLocal(position));

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * TargetWidth, v.y * TargetHeight, v.z);
        }

        /// <summary>The ray starts on the near plane and points away from the camera.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 near = LocalToWorld(ViewportToLocal(new Vector3(pos.x, pos.y, nearClipPlane)));
            Vector3 far = LocalToWorld(ViewportToLocal(new Vector3(pos.x, pos.y, nearClipPlane + 1f)));
            return new Ray(near, far - near);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / TargetWidth, pos.y / TargetHeight, pos.z));
    }
}
