using UnityEngine;
using UnityEngine.UI;

namespace WelraTo
{
    /// <summary>A small floating name that sits in the world: the site over a pad, the label
    /// over a picked-up object. It is a label on the map, not an alert, so it is sized so it
    /// reads at any distance, and turned off during cinematics.</summary>
    public class WorldLabel : MonoBehaviour
    {
        private Transform target;
        private SiteId site;
        private float height;
        private float maxDist;
        private Text txt;
        private RectTransform rt;

        /// <summary>height is metres above the target's own origin. site keys it to a view.</summary>
        public static WorldLabel Attach(Transform target, SiteId site, string text, Color c, float height, int size = 16, float maxDist = 120f)
        {
            HUD hud = GameManager.I ? GameManager.I.hud : null;
            if (hud == null || hud.MarkerLayer == null) return null;
            RectTransform rt = UI.Rect(hud.MarkerLayer, "Label_" + text);
            rt.sizeDelta = new Vector2(240f, 30f);
            WorldLabel l = rt.gameObject.AddComponent<WorldLabel>();
            l.rt = rt; l.target = target; l.site = site; l.height = height; l.maxDist = maxDist;
            l.txt = UI.Track(UI.Label(rt, text, size, c, UI.Bold, TextAnchor.MiddleCenter), 0.08f);
            UI.Fill(l.txt.rectTransform); l.txt.raycastTarget = false;
            // contrast bias, not a glow: a dark offset under every word
            Shadow s = l.txt.gameObject.AddComponent<Shadow>();
            s.effectColor = new Color(0f, 0f, 0f, 0.9f);
            s.effectDistance = new Vector2(1.5f, -1.5f);
            rt.gameObject.SetActive(true);
            // Run once now so the label is placed, or hidden, before it is first drawn.
            l.LateUpdate();
            return l;
        }

        private void LateUpdate()
        {
            // Once the target is destroyed the label removes itself.
            if (target == null) { Destroy(gameObject); return; }
            GameManager gm = GameManager.I;
            bool show = gm != null && gm.Playing && !gm.inCinematic && gm.View == site
                        && gm.rig != null && gm.rig.cam != null && target.gameObject.activeInHierarchy;
            // Height scales with the target's Y scale: height 2 on a target scaled 0.5 sits 1 m
            // above its origin.
            Vector3 p = target.position + Vector3.up * height * target.lossyScale.y;
            Vector3 sp = Vector3.zero;
            float d = 0f;
            if (show)
            {
                Camera cam = gm.rig.cam;
                sp = cam.WorldToScreenPoint(p);
                d = (cam.transform.position - p).magnitude;
                // Points behind the camera have negative z, and without this check they would
                // project onto the screen mirrored.
                show = sp.z > 0f && d < maxDist;
            }
            txt.enabled = show;
            if (!show) return;
            rt.position = sp;
            // Scale is 55 / d: full size within 55 m, and 0.55 from 100 m onwards.
            rt.localScale = Vector3.one * Mathf.Clamp(55f / d, 0.55f, 1f); // readable at any distance
            Color c = txt.color; // fade out approaching the limit, and as the target shrinks away
            // The fade covers the last quarter of maxDist: with 120, d = 105 gives alpha 0.5.
            c.a = Mathf.Clamp01((maxDist - d) / (maxDist * 0.25f)) * Mathf.Clamp01(target.lossyScale.y);
            txt.color = c;
        }
    }
}
