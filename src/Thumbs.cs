/*
 * Renders building defs to sprites off screen as a coroutine, so it has to be started with
 * StartCoroutine, and results arrive through onEach. Sprites already cached are reported at once.
 * The busy flag then holds later calls until the running one ends, since all calls share one
 * camera and render texture, both created on first use. Each def that is neither cached nor hidden
 * is built at Stage, stripped of effects and framed by its renderer bounds. It is then drawn for
 * one frame, copied into a texture, wrapped in a sprite, cached by id and reported.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace WelraTo
{
    /// <summary>Renders each def's own prefab to a sprite once, so the build menu shows the real model.</summary>
    public static class Thumbs
    {
        /// <summary>
        /// Static, so sprites outlive any single call; keyed by def id and never emptied here.
        /// </summary>
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        static Camera cam;
        static RenderTexture rt;
        /// <summary>
        /// The wait loop and the set below have no yield between them, so two calls cannot both get
        /// past it.
        /// </summary>
        static bool busy;
        static readonly Vector3 Stage = new Vector3(0, -3000, 0);

        /// <summary>Fires onEach(defId, sprite) as each one finishes.</summary>
        public static IEnumerator RenderAll(SiteId site, List<BuildingDef> defs, System.Action<string, Sprite> onEach = null)
        {
            foreach (var d in defs) if (cache.TryGetValue(d.id, out var sp)) onEach?.Invoke(d.id, sp);
            while (busy) yield return null;
            busy = true;
            if (cam == null)
            {
                var go = new GameObject("ThumbCam");
                cam = go.AddComponent<Camera>();
                // Kept disabled so it draws only during the one frame each subject gets.
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.05f, 0.05f, 0.055f, 1f);
                cam.fieldOfView = 30f; cam.nearClipPlane = 0.3f; cam.farClipPlane = 300f;
                rt = new RenderTexture(192, 160, 24, RenderTextureFormat.ARGB32) { antiAliasing = RP.HD ? 1 : 4 };
                cam.targetTexture = rt;
                cam.depth = -50;
                var au = RP.URP ? cam.GetUniversalAdditionalCameraData() : null;
                if (au != null) { au.renderShadows = false; au.renderPostProcessing = false; }
                if (RP.HD) HDRender.SetupOffscreenCamera(cam, cam.backgroundColor, true);
                var lg = new GameObject("ThumbLight");
                var key = lg.AddComponent<Light>();
                key.type = LightType.Point; key.range = 200; key.intensity = 3f; key.color = new Color(1f, .95f, .9f);
                if (RP.HD) { RP.Setup(key, false); key.intensity = 320f; }
                // Parented at local (6, 10, 0), so the key light follows the camera and shines
                // from its upper right.
                key.transform.SetParent(go.transform, false);
                key.transform.localPosition = new Vector3(6, 10, 0);
            }
            foreach (var d in defs)
            {
                if (d.hidden) continue;
                // A def that another call cached while this one waited is reported here.
                if (cache.TryGetValue(d.id, out var done)) { onEach?.Invoke(d.id, done); continue; }
                var holder = new GameObject("ThumbSubject");
                holder.transform.position = Stage;
                BuildingVisuals.Build(d, holder.transform, site);
                // strip all the junk so only the model is framed; particles go at once, or their
                // renderers would still count in the bounds below
                foreach (var ps in holder.GetComponentsInChildren<ParticleSystem>()) if (ps) Object.DestroyImmediate(ps.gameObject);
                // Deferred Destroy is enough for these scripts because framing reads only
                // renderers; the model's own lights are switched off so only the key light shows.
                foreach (var h in holder.GetComponentsInChildren<HeatRing>()) Object.Destroy(h);
                foreach (var sm in holder.GetComponentsInChildren<SmokeStack>()) Object.Destroy(sm);
                foreach (var n in holder.GetComponentsInChildren<NightLight>()) Object.Destroy(n);
                foreach (var l in holder.GetComponentsInChildren<Light>()) l.enabled = false;
                var pool = BuildingVisuals.PoolMat(site);
                // Renderers using the site's pool material or named lightpool are removed at once,
                // for the same bounds reason as particles.
                foreach (var r in holder.GetComponentsInChildren<Renderer>())
                    if (r.sharedMaterial == pool || r.name == "lightpool") Object.DestroyImmediate(r.gameObject);
                // 3/4 angle so it reads like the world layout
                holder.transform.rotation = Quaternion.Euler(0, 30f, 0);
                var rs = holder.GetComponentsInChildren<Renderer>();
                // With no renderers the bounds fall back to a unit box at Stage, so the distance
                // below stays finite.
                var b = rs.Length > 0 ? rs[0].bounds : new Bounds(Stage, Vector3.one);
                foreach (var r in rs) b.Encapsulate(r.bounds);
                // The extents magnitude is the radius of a sphere around the model; dividing it by
                // the sine of half the 30 degree field of view fits that sphere in the view, and
                // 0.95 crops slightly. Radius 5 gives 5 / 0.2588 × 0.95 ≈ 18.4.
                float dist = b.extents.magnitude / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.95f;
                Vector3 dir = Quaternion.Euler(28, -35, 0) * Vector3.back;
                cam.transform.position = b.center + dir * dist;
                cam.transform.LookAt(b.center);
                cam.enabled = true;
                yield return new WaitForEndOfFrame();
                cam.enabled = false;
                // ReadPixels copies from the active render texture, so rt is made active and the
                // previous target is restored afterwards.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                cam.enabled = false;
                Object.Destroy(holder);
                var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                cache[d.id] = sprite;
                onEach?.Invoke(d.id, sprite);
                yield return null;
            }
            // Reached only when the loop ends; nothing else clears busy.
            busy = false;
        }
    }
}
