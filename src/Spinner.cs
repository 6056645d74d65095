/*
 * Small components that animate scene objects every frame: spinning, swaying, blinking, switching
 * smoke, and fading a range ring in and out. Each one acts only on its own transform, particle
 * system or material. Bobber takes its settings through Set, and the other components use public
 * fields or fixed values.
 */
using UnityEngine;

namespace WelraTo
{
    public class Spinner : MonoBehaviour
    {
        public Vector3 axis = Vector3.up;
        public float speed = 30f;
        public bool active = true;
        void Update() { if (active) transform.Rotate(axis, speed * Time.deltaTime, Space.Self); }
    }

    /// <summary>Gentle bob (rotational sway + optional position bob) that makes static parts feel alive.</summary>
    public class Bobber : MonoBehaviour
    {
        /// <summary>
        /// Set records the current local rotation and position as the base. Update then writes base
        /// plus amplitude times a sine between -1 and 1, and a random phase keeps several bobbers
        /// out of step.
        /// </summary>
        public void Set(Vector3 rot, float spd, Vector3 pos = default(Vector3)) { rotAmp = rot; speed = spd; posAmp = pos; baseRot = transform.localEulerAngles; basePos = transform.localPosition; phase = Random.value * 10f; }
        float speed = 1f; Vector3 rotAmp, posAmp; Vector3 baseRot, basePos; float phase;
        void Update()
        {
            float s = Mathf.Sin((Time.time + phase) * speed);
            transform.localEulerAngles = baseRot + rotAmp * s;
            transform.localPosition = basePos + posAmp * s;
        }
    }

    public class Blinker : MonoBehaviour
    {
        float phase;
        Vector3 b;
        void Start() { phase = Random.value * 3f; b = transform.localScale; }
        void Update()
        {
            // In each 1.6-second cycle the scale is 1.4 times the start scale for 0.15 seconds,
            // then 0.7 times it for the rest.
            float k = Mathf.Repeat(Time.time + phase, 1.6f) < 0.15f ? 1.4f : 0.7f;
            transform.localScale = b * k;
        }
    }

    /// <summary>Smoke column whose emission is switched by <c>on</c>.</summary>
    public class SmokeStack : MonoBehaviour
    {
        public Vector3 local;
        public bool on = true;
        ParticleSystem ps;
        void Start() { ps = FX.SmokeColumn(transform, local, .6f, new Color(.7f, .7f, .7f, .35f)); }
        /// <summary>
        /// Emission follows on every frame, so changing on takes effect on the next Update.
        /// </summary>
        void Update() { if (ps == null) return; var em = ps.emission; em.enabled = on; }
    }

    /// <summary>Soft pulsing ground ring showing a building's range or defense reach.</summary>
    public class HeatRing : MonoBehaviour
    {
        public float radius = 14f;
        public Color col = new Color(1, .5f, .2f);
        public bool defense;
        Material m; GameObject q;

        void Start()
        {
            // The material starts fully transparent and the renderer starts disabled, so the ring
            // stays hidden until Update shows it.
            m = Kit.GlowMat(new Color(col.r, col.g, col.b, 0), false);
            q = Kit.Flat("range", transform, new Vector3(0, 0.25f, 0), radius * 2f / 0.85f, m, true);
            q.GetComponent<MeshRenderer>().enabled = false;
        }

        Building owner;
        void Update()
        {
            if (m == null) return;
            if (owner == null) owner = GetComponentInParent<Building>();
            // The ring shows when the global toggle for its kind is on, or when the building it
            // sits under is selected.
            bool selected = GameManager.I != null && ((defense ? Placement.ShowDefense : Placement.ShowRanges) || (owner != null && GameManager.I.selected == owner));
            // Alpha pulses between 0.4 and 0.7 with a period of about 3.14 seconds. Both colour
            // properties are set so URP and built-in shaders each get the value.
            float a = selected ? 0.55f + Mathf.Sin(Time.time * 2f) * 0.15f : 0f;
            var c = new Color(col.r, col.g, col.b, a);
            m.SetColor("_BaseColor", c); m.SetColor("_Color", c);
            var mr = q.GetComponent<MeshRenderer>();
            if (mr != null) mr.enabled = a > 0.01f;
        }
    }
}
