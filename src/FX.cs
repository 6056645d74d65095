/*
 * Builds Unity visual effects in code, almost all as ParticleSystems. Each preset fills a P
 * parameter struct and passes it to Make. Make creates a fresh GameObject, configures the particle
 * modules and a Mats material, starts playback, and schedules destruction for non-looping systems.
 * Make sets only position, so presets that need a direction rotate the returned transform
 * afterwards. Shockwave instead animates a flat Kit quad with Tween, and Explosion stacks several
 * of these effects at one point.
 */
using System;
using UnityEngine;

namespace WelraTo
{
    /// <summary>
    /// Low-level particle helpers: explosions, smoke, sparks, weather, etc.
    /// Everything ends up as a simple ParticleSystem.
    /// </summary>
    public static class FX
    {
        /// <summary>
        /// Parameter bag read by Make. Each Var field is a fractional spread around its base, so
        /// life 1.8 with lifeVar 0.4 gives lifetimes from 1.08 to 2.52 seconds. count is a single
        /// burst at time zero and rate is continuous emission per second. A duration of zero
        /// becomes 1 second, sizeEnd at or below zero means no size change, and radius is clamped
        /// to at least 0.01.
        /// </summary>
        public struct P
        {
            public int count;
            public float life, lifeVar;
            public float speed, speedVar;
            public float size, sizeVar;
            public float gravity;
            public float duration;
            public float rate;
            public Color c0, c1;
            public bool additive;
            public bool loop;
            public bool worldSpace;
            public Texture2D tex;
            public ParticleSystemShapeType shape;
            public float radius;
            public float angle;
            public float sizeEnd;
            public float drag;
            public Vector3 boxSize;
        }

        public static ParticleSystem Make(string name, Vector3 pos, P p, Transform parent = null)
        {
            var go = new GameObject("FX_" + name);
            // Parenting keeps the local transform, and the world position is assigned on the next
            // line, so pos is always a world position even when a parent is given.
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            // stop to configure
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            main.duration = p.duration > 0 ? p.duration : 1f;
            main.loop = p.loop;
            // Lifetime, speed and size each pick a random value between base×(1−var) and
            // base×(1+var), so a var above 1 allows negative minimums.
            main.startLifetime = new ParticleSystem.MinMaxCurve(p.life * (1f - p.lifeVar), p.life * (1f + p.lifeVar));
            main.startSpeed = new ParticleSystem.MinMaxCurve(p.speed * (1 - p.speedVar), p.speed * (1 + p.speedVar));
            main.startSize = new ParticleSystem.MinMaxCurve(p.size * (1 - p.sizeVar), p.size * (1 + p.sizeVar));
            // Start colour is randomised between c0 and a point 30% of the way to c1, while
            // colour-over-lifetime below then multiplies it toward c1.
            main.startColor = new ParticleSystem.MinMaxGradient(p.c0, Color.Lerp(p.c0, p.c1, 0.3f));
            main.gravityModifier = p.gravity;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.simulationSpace = p.worldSpace ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            // Capacity covers four times the burst plus twice the steady-state count of rate×life,
            // with a floor of 64. Dust with 40 particles gives 160, and LaunchSmoke (rate 70, life
            // 5) gives 700.
            main.maxParticles = Mathf.Max(64, p.count * 4 + (int)(p.rate * p.life * 2));
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var emission = ps.emission;
            emission.rateOverTime = p.rate;
            // The burst count is cast to short, and no burst is added for zero or negative counts.
            if (p.count > 0)
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)p.count) });

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = p.shape;
            shape.radius = Mathf.Max(0.01f, p.radius);
            shape.angle = p.angle;
            // boxSize is applied only for Box shapes, so other presets leave the shape scale at
            // its default.
            if (p.shape == ParticleSystemShapeType.Box) shape.scale = p.boxSize;

            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha ramps from 0 up to c0's alpha by 8% of lifetime, then toward 80% of c1's alpha
            // at 60%, and reaches zero at death, so every particle fades in and out.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(p.c0, 0f), new GradientColorKey(p.c1, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(p.c0.a, 0.08f),
                                          new GradientAlphaKey(p.c1.a * 0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var sol = ps.sizeOverLifetime; sol.enabled = true;
            float end = p.sizeEnd <= 0 ? 1.0f : p.sizeEnd;
            // Multiplies the start size linearly from 1 to sizeEnd over lifetime. Dust's 2.4 grows
            // puffs to 2.4 times their start size, while EngineFlame's 0.25 shrinks them.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1f, 1f, end));

            var rot = ps.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);

            // Velocity damping only runs when drag is positive, which lets bursts like Dust and
            // the fireball slow to a drift.
            if (p.drag > 0f)
            {
                var lim = ps.limitVelocityOverLifetime; lim.enabled = true;
                lim.drag = p.drag;
                lim.dampen = 0.15f;
            }

            var rend = go.GetComponent<ParticleSystemRenderer>();
            // SoftDot is the fallback texture, and additive selects the blend mode inside
            // Mats.Particle.
            rend.sharedMaterial = Mats.Particle(p.tex != null ? p.tex : Mats.SoftDot, p.additive);
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Additive systems get a negative sorting fudge, which moves them in the sort order
            // relative to alpha-blended systems at similar depth.
            rend.sortingFudge = p.additive ? -10 : 0;

            ps.Play();
            if (!p.loop)
            {
                // Lifetime of a one-shot is the emission duration plus the longest particle life
                // plus half a second. For Sparks this is 0.1 + 0.6×1.5 + 0.5 = 1.5 s, and for
                // LaunchSmoke it is 6 + 6.5 + 0.5 = 13 s. Looping systems are never destroyed
                // here, so their callers own them.
                float total = main.duration + p.life * (1 + p.lifeVar) + 0.5f;
                UnityEngine.Object.Destroy(go, total);
            }
            return ps;
        }

        // ---------- presets ----------

        /// <summary>Ground dust puff.</summary>
        public static void Dust(Vector3 pos, float radius, Color tint, int count = 40)
        {
            var p = new P
            {
                count = count,
                life = 1.8f, lifeVar = 0.4f,
                speed = radius * 2.2f, speedVar = 0.5f,
                size = radius * 0.7f, sizeVar = 0.4f, sizeEnd = 2.4f,
                gravity = -0.02f,
                duration = 0.2f,
                c0 = new Color(tint.r, tint.g, tint.b, 0.55f),
                c1 = new Color(tint.r * 0.8f, tint.g * 0.8f, tint.b * 0.8f, 0f),
                tex = Mats.Smoke,
                shape = ParticleSystemShapeType.Circle, radius = radius * 0.6f,
                worldSpace = true, drag = 2.5f
            };
            // The puff starts 0.3 units above pos.
            var ps = FX.Make("dust", pos + Vector3.up * 0.3f, p);
            // A −90° turn about X points the emitter's local +Z straight up. This orients the
            // Circle shape, and the same turn is used by the cone and launch presets.
            ps.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        }

        /// <summary>Spark burst.</summary>
        public static void Sparks(Vector3 pos, Color c, int count = 24, float speed = 7f)
        {
            var p = new P
            {
                count = count, life = 0.6f, lifeVar = 0.5f, speed = speed, speedVar = 0.6f,
                size = 0.12f, sizeVar = 0.5f, sizeEnd = 0.2f, gravity = 1.4f, duration = 0.1f,
                c0 = c, c1 = new Color(c.r, c.g * 0.5f, 0, 1f), additive = true, tex = Mats.Spark,
                shape = ParticleSystemShapeType.Sphere, radius = 0.15f, worldSpace = true
            };
            FX.Make("sparks", pos, p);
        }

        /// <summary>Confetti pop in several colours.</summary>
        public static void Confetti(Vector3 pos, float scale = 1f)
        {
            // Creates one independent system per colour, five in all. With scale below 0.1 the
            // count truncates to zero, so that system emits nothing but is still destroyed on
            // schedule.
            Color[] cols = { RH.Orange, RH.Cyan, RH.Gold, RH.Green, new Color(1, 1, 1, 1) };
            foreach (var c in cols)
            {
                // c0 equals c1, so each piece keeps its hue and only its alpha changes over life.
                var p = new P
                {
                    count = (int)(10 * scale), life = 1.6f, lifeVar = 0.4f,
                    speed = 9f * scale, speedVar = 0.5f,
                    size = 0.25f * scale, sizeVar = 0.4f, sizeEnd = 0.5f, gravity = 0.9f, duration = 0.1f,
                    c0 = c, c1 = c, additive = true, tex = Mats.Spark,
                    shape = ParticleSystemShapeType.Cone, angle = 35f, radius = 0.5f,
                    worldSpace = true, drag = 1.2f
                };
                var ps = FX.Make("confetti", pos, p);
                ps.transform.rotation = Quaternion.Euler(-90f, 0, 0);
            }
        }

        /// <summary>Large explosion: fireball + black smoke + sparks + shockwave ring.</summary>
        public static void Explosion(Vector3 pos, float scale = 1f)
        {
            // fireball
            FX.Make("fireball", pos, new P
            {
                count = (int)(40 * Mathf.Sqrt(scale)), life = 0.9f, lifeVar = 0.4f,
                speed = 9f * scale, speedVar = 0.6f,
                size = 3.0f * scale, sizeVar = 0.4f, sizeEnd = 2.2f, duration = 0.1f,
                c0 = new Color(1, 0.85f, 0.5f, 1f), c1 = new Color(1f, 0.25f, 0.05f, 1f),
                additive = true, tex = Mats.Smoke, shape = ParticleSystemShapeType.Sphere,
                radius = 0.5f * scale, worldSpace = true, drag = 3f
            });
            // black smoke
            FX.Make("smoke", pos, new P
            {
                count = (int)(30 * Mathf.Sqrt(scale)), life = 3.5f, lifeVar = 0.4f,
                speed = 5f * scale, speedVar = 0.6f,
                size = 3.5f * scale, sizeVar = 0.4f, sizeEnd = 3.0f, gravity = -0.08f, duration = 0.1f,
                c0 = new Color(0.18f, 0.16f, 0.15f, 0.85f), c1 = new Color(0.4f, 0.38f, 0.36f, 0f),
                tex = Mats.Smoke, shape = ParticleSystemShapeType.Sphere, radius = 0.8f * scale,
                worldSpace = true, drag = 2f
            });
            // sparks
            FX.Sparks(pos, new Color(1, 0.8f, 0.4f), (int)(50 * Mathf.Sqrt(scale)), 18f * scale);
            // shockwave ring
            FX.Shockwave(pos, 14f * scale, new Color(1f, 0.7f, 0.4f, 0.8f));
        }

        /// <summary>
        /// Expands a glowing flat quad over 0.7 s with cubic ease-out while fading its alpha to
        /// zero, and the trailing callback destroys it.
        /// </summary>
        public static void Shockwave(Vector3 pos, float radius, Color c)
        {
            var mat = Kit.GlowMat(c, true);
            var go = Kit.Flat("Shockwave", null, pos + Vector3.up * 0.2f, 1f, mat, true);
            Tween.Value(go, 0, 0f, 1f, 0.7f, Ease.OutCubic, k =>
            {
                // Guards against the object having been destroyed elsewhere before the tween
                // finishes.
                if (!go) return;
                // Scale grows from 0.5 to radius×2/0.85. Radius 14 from Explosion ends near 32.9,
                // and radius 4 from FloatingRing ends near 9.4.
                go.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, radius * 2f / 0.85f, k);
                Color cc = c; cc.a = c.a * (1f - k);
                // Both colour property names are set so the fade shows whichever of the two the
                // shader reads.
                mat.SetColor("_BaseColor", cc); mat.SetColor("_Color", cc);
            }, false, () => UnityEngine.Object.Destroy(go));
        }

        /// <summary>Persistent smoke column. Parented so it moves with the object.</summary>
        public static ParticleSystem SmokeColumn(Transform parent, Vector3 localPos, float scale, Color c)
        {
            var p = new P
            {
                rate = 6f * scale, life = 3.2f, lifeVar = 0.3f,
                speed = 1.6f, speedVar = 0.4f,
                size = 1.2f * scale, sizeVar = 0.3f, sizeEnd = 3.5f, gravity = -0.05f,
                duration = 2f, loop = true,
                c0 = c, c1 = new Color(c.r, c.g, c.b, 0f),
                tex = Mats.Smoke, shape = ParticleSystemShapeType.Cone, angle = 12f, radius = 0.4f * scale,
                worldSpace = true
            };
            // The world position from TransformPoint is handed to Make, which parents first and
            // then sets it, so the column lands at localPos within the parent. World simulation
            // makes the emitter follow the parent while emitted smoke trails behind.
            var ps = FX.Make("smokecol", parent.TransformPoint(localPos), p, parent);
            // Uses local rotation so the plume points along the parent's +Y rather than world up.
            ps.transform.localRotation = Quaternion.Euler(-90f, 0, 0);
            return ps;
        }

        /// <summary>Engine exhaust / afterburner flame (additive, local).</summary>
        public static ParticleSystem EngineFlame(Transform parent, Vector3 localPos, float scale)
        {
            var p = new P
            {
                rate = 160f, life = 0.35f, lifeVar = 0.3f, speed = 26f * scale, speedVar = 0.2f,
                size = 2.2f * scale, sizeVar = 0.3f, sizeEnd = 0.25f,
                duration = 2f, loop = true,
                c0 = new Color(0.75f, 0.85f, 1f, 1f), c1 = new Color(1f, 0.45f, 0.1f, 1f),
                additive = true, tex = Mats.SoftDot, shape = ParticleSystemShapeType.Cone, angle = 6f, radius = 1.2f * scale,
                worldSpace = false
            };
            // Local simulation keeps the whole flame attached to the parent as it moves and turns.
            // At 160 particles per second this is the densest preset.
            var ps = FX.Make("flame", parent.TransformPoint(localPos), p, parent);
            // A +90° turn about X sends the cone's +Z along the parent's −Y, so the flame streams
            // out beneath the parent's local down axis.
            ps.transform.localRotation = Quaternion.Euler(90f, 0, 0);
            return ps;
        }

        /// <summary>White launch smoke plume — world space.</summary>
        public static ParticleSystem LaunchSmoke(Vector3 pos, float scale)
        {
            var p = new P
            {
                rate = 70f, duration = 6f, life = 5f, lifeVar = 0.3f,
                speed = 16f * scale, speedVar = 0.5f,
                size = 7f * scale, sizeVar = 0.4f, sizeEnd = 3.0f, gravity = -0.03f,
                loop = false,
                c0 = new Color(0.92f, 0.9f, 0.88f, 0.9f), c1 = new Color(0.8f, 0.78f, 0.75f, 0f),
                tex = Mats.Smoke, shape = ParticleSystemShapeType.Circle, radius = 3f * scale,
                worldSpace = true, drag = 1.8f
            };
            // Not looping, so it emits at 70 per second for 6 seconds and Make then destroys it
            // after 13 seconds.
            var ps = FX.Make("launchsmoke", pos, p);
            ps.transform.rotation = Quaternion.Euler(-90f, 0, 0);
            return ps;
        }

        /// <summary>
        /// Looping, parent-attached precipitation or dust. Start speed is zero, so particle motion
        /// comes only from the velocity-over-lifetime settings below. Particles spawn throughout a
        /// 160×30×160 box.
        /// </summary>
        public static ParticleSystem Weather(Transform parent, Color c, float rate, float size, Vector3 velocity, bool additive, Texture2D tex, float life = 3f)
        {
            var p = new P
            {
                rate = rate, life = life, lifeVar = 0.3f,
                speed = 0f, size = size, sizeVar = 0.5f, sizeEnd = 1.3f,
                duration = 5f, loop = true,
                c0 = c, c1 = new Color(c.r, c.g, c.b, c.a * 0.6f),
                additive = additive, tex = tex, shape = ParticleSystemShapeType.Box,
                boxSize = new Vector3(160, 30, 160), worldSpace = true
            };
            var ps = FX.Make("weather", parent.position, p, parent);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // Each axis picks a world-space velocity between 80% and 120% of the given value. For
            // example, a y of −10 falls at 8 to 12 units per second.
            vel.x = new ParticleSystem.MinMaxCurve(velocity.x * 0.8f, velocity.x * 1.2f);
            vel.y = new ParticleSystem.MinMaxCurve(velocity.y * 0.8f, velocity.y * 1.2f);
            vel.z = new ParticleSystem.MinMaxCurve(velocity.z * 0.8f, velocity.z * 1.2f);
            // Overrides the position Make set, placing the box 12 units above the parent in its
            // local space.
            ps.transform.localPosition = new Vector3(0, 12f, 0);
            return ps;
        }

        /// <summary>Small expanding shockwave ring.</summary>
        public static void FloatingRing(Vector3 pos, Color c)
        {
            // The ring grows to about 9.4 units across in the same 0.7 s as the large shockwave.
            Shockwave(pos, 4f, c);
        }
    }
}
