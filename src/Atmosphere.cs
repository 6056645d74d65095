/*
 * Builds site-specific particle weather once in Start, choosing layers by site id: mist and rain
 * splash for Earth, haze, a dust wall and streamers for Mars, and stretched streaks for the Moon.
 * Every frame Update recentres each layer on the camera rig focus, at a fixed height above the
 * terrain there. It sets each emission rate from the storm or warning state and, on Earth, the
 * time of day. All layers are silenced and hidden unless this site is the one viewed with no map
 * open and no cinematic playing.
 */
using UnityEngine;

namespace WelraTo
{
    public class Atmosphere : MonoBehaviour
    {
        public Site site;
        ParticleSystem mist, gusts, splash, dustWall, streamers, streaks;
        float wet;
        public float Wet => wet;

        void Start()
        {
            Transform t = transform;
            switch (site.id)
            {
                case SiteId.Earth:
                    mist = Layer("mist", t, new Color(0.86f, 0.89f, 0.93f, 0.12f), 22f, 14f, new Vector3(220, 2, 220), new Vector3(1.2f, 0, .4f), Mats.Smoke);
                    gusts = Layer("gusts", t, new Color(0.86f, 0.89f, 0.94f, 0.32f), 16f, 6f, new Vector3(200, 3, 200), new Vector3(-20, 0, 7), Mats.Smoke);
                    splash = FX.Make("splash", t.position, new FX.P
                    {
                        rate = 0, life = .28f, lifeVar = .3f, speed = 1.6f, speedVar = .5f,
                        size = .35f, sizeVar = .4f, sizeEnd = 1.8f, duration = 2f, loop = true, gravity = .35f,
                        c0 = new Color(.9f, .94f, 1, .75f), c1 = new Color(.9f, .94f, 1, 0f), tex = Mats.SoftDot,
                        shape = ParticleSystemShapeType.Box, boxSize = new Vector3(120f, .1f, 120f),
                        angle = 30f, worldSpace = true
                    }, t);
                    break;
                case SiteId.Mars:
                    mist = Layer("haze", t, new Color(0.8f, 0.52f, 0.33f, 0.13f), 30f, 14f, new Vector3(360, 3, 360), new Vector3(3f, 0, 1f), Mats.Smoke);
                    dustWall = Layer("dustwall", t, new Color(0.68f, 0.37f, 0.2f, 0.3f), 24f, 7f, new Vector3(240, 12, 240), new Vector3(30f, 0, 8f), Mats.Smoke);
                    streamers = Layer("streamers", t, new Color(0.82f, 0.52f, 0.3f, 0.38f), 3.5f, 2f, new Vector3(160, 1.5f, 160), new Vector3(42f, 0, 11f), Mats.Smoke);
                    break;
                case SiteId.Moon:
                    streaks = Layer("streaks", t, new Color(1f, .75f, .5f, .9f), .7f, .8f, new Vector3(320, 10, 320), new Vector3(45f, -32f, 12f), Mats.SoftDot, true);
                    // Stretch mode draws each particle elongated along its velocity, so the fast
                    // diagonal downward drift reads as falling streaks.
                    var rr = streaks.GetComponent<ParticleSystemRenderer>();
                    rr.renderMode = ParticleSystemRenderMode.Stretch;
                    rr.velocityScale = 0.08f; rr.lengthScale = 3f;
                    break;
            }
        }

        /// <summary>
        /// Makes a looping world-space box emitter whose particles drift rather than launch. Each
        /// axis of vel becomes a random range of 80% to 120%, so vel.x 30 gives 24 to 36. The end
        /// colour keeps the hue at 70% of the start alpha. Emission starts at zero until Drive sets
        /// a rate.
        /// </summary>
        static ParticleSystem Layer(string name, Transform parent, Color c, float size, float life, Vector3 box, Vector3 vel, Texture2D tex, bool additive = false)
        {
            var ps = FX.Make(name, parent.position, new FX.P
            {
                rate = 0, life = life, lifeVar = .3f, speed = 0f, size = size, sizeVar = .4f, sizeEnd = 1.35f,
                duration = 5f, loop = true, c0 = c, c1 = new Color(c.r, c.g, c.b, c.a * 0.7f),
                tex = tex, additive = additive,
                shape = ParticleSystemShapeType.Box, boxSize = box, worldSpace = true
            }, parent);
            var vel2 = ps.velocityOverLifetime; vel2.enabled = true;
            vel2.space = ParticleSystemSimulationSpace.World;
            vel2.x = new ParticleSystem.MinMaxCurve(vel.x * 0.8f, vel.x * 1.2f);
            vel2.y = new ParticleSystem.MinMaxCurve(vel.y * 0.8f, vel.y * 1.2f);
            vel2.z = new ParticleSystem.MinMaxCurve(vel.z * 0.8f, vel.z * 1.2f);
            return ps;
        }

        /// <summary>
        /// Null is skipped because each site creates only some of the fields. Disabling the
        /// renderer hides existing particles at once, while a zero rate only stops new ones.
        /// </summary>
        static void Drive(ParticleSystem ps, Vector3 pos, float rate, bool viewed)
        {
            if (ps == null) return;
            ps.transform.position = pos;
            var e = ps.emission; e.rateOverTime = viewed ? rate : 0f;
            ps.GetComponent<ParticleSystemRenderer>().enabled = viewed;
        }

        void Update()
        {
            var gm = GameManager.I;
            if (gm == null || site == null || !site.unlocked || gm.rig == null) return;
            bool viewed = gm.View == site.id && !gm.mapOpen && !gm.inCinematic;
            float dt = Time.deltaTime;
            Vector3 f = gm.rig.Focus;
            float h = site.HeightAt(f);
            bool storm = site.weather != null && site.weather.state == SiteWeather.State.Storm;
            bool warn = site.weather != null && site.weather.state == SiteWeather.State.Warning;
            float night = site.NightAmount;

            switch (site.id)
            {
                case SiteId.Earth:
                    // Peaks at 1 when night is 0.5 and falls to 0 at 0.1 or 0.9; night 0.3 gives 1
                    // - 0.2 * 2.5 = 0.5.
                    float dawnDusk = Mathf.Clamp01(1f - Mathf.Abs(night - .5f) * 2.5f);
                    // Mist strength is the largest of dawn/dusk, half the night amount, or full
                    // storm; at night 0.5 without a storm that is max(0.8, 0.25, 0) = 0.8, a rate
                    // of 3.2.
                    float mv = Mathf.Max(dawnDusk * .8f, night * .5f, storm ? 1 : 0);
                    Drive(mist, new Vector3(f.x, h + 1.5f, f.z), 4f * mv, viewed);
                    Drive(gusts, new Vector3(f.x, h + 3f, f.z), 16f * (storm ? 1 : 0), viewed);
                    Drive(splash, new Vector3(f.x, h + .25f, f.z), 420f * (storm ? 1 : 0), viewed);
                    // Wet rises at 0.12 per second in a storm, reaching full after about 8 s, and
                    // dries at 0.04, about 25 s from full.
                    wet = Mathf.MoveTowards(wet, storm ? 1 : 0, dt * (storm ? 0.12f : 0.04f));
                    break;
                case SiteId.Mars:
                    // A warning gives a partial preview of the storm: haze at 6 per second and
                    // streamers at 17.5, with the dust wall held off until the storm itself.
                    Drive(mist, new Vector3(f.x, h + 2f, f.z), 15f * Mathf.Max(storm ? 1 : 0, warn ? .4f : 0), viewed);
                    Drive(dustWall, new Vector3(f.x, h + 6f, f.z), 34f * (storm ? 1 : 0), viewed);
                    Drive(streamers, new Vector3(f.x, h + .8f, f.z), 70f * Mathf.Max(storm ? 1 : 0, warn ? .25f : 0), viewed);
                    break;
                case SiteId.Moon:
                    // Storm and warning are one state, so the rate is 5, 0.6 or 0; the emitter
                    // sits 120 units up so streaks fall through the view.
                    Drive(streaks, new Vector3(f.x, h + 120f, f.z), 5f * (storm ? 1 : 0) + 0.6f * (warn ? 1 : 0), viewed);
                    break;
            }
        }

        static void Sheen(Material m, ref float baseVal, float add)
        {
            if (m == null) return;
            if (baseVal < 0) baseVal = m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness") : 0.2f;
            float v = Mathf.Clamp01(baseVal + add);
            m.SetFloat("_Smoothness", v); m.SetFloat("_Glossiness", v);
        }
        float baseTerrainSmooth = -1f, basePadSmooth = -1f;
    }
}
