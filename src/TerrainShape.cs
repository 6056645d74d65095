/*
 * Builds a per-site height field on a square grid centred on the origin, with one sample per world
 * unit. The field holds either a cap on terrain height or an additive offset. Build chooses the
 * generator: Earth gets a cap grid carved by lakes and river channels, while the Moon and every
 * other site get an additive crater grid. Carving only ever lowers the cap by taking the minimum
 * over overlapping stamps; craters sum instead. Randomness comes from fixed-seed System.Random, so
 * a site comes out the same every run as long as the calls draw numbers in the same order.
 */
using UnityEngine;

namespace WelraTo
{
    public static class TerrainShape
    {
        public class Field   // cap={max h}, add={extra height}; the field's outer edge is flat
        {
            /// <summary>
            /// Grids are indexed [z, x]. Node (i, j) sits at world (i·cell − extent/2, j·cell −
            /// extent/2). A null grid means no cap (1e6) or no offset (0).
            /// </summary>
            public float[,] cap, add;
            public float extent, cell;
            public int res;
            public float Cap(float x, float z) { return cap != null ? Sample(cap, x, z) : 1e6f; }
            public float Add(float x, float z) { return add != null ? Sample(add, x, z) : 0f; }

            float Sample(float[,] g, float x, float z)   // bilinear
            {
                float fx = (x + extent * 0.5f) / cell, fz = (z + extent * 0.5f) / cell;
                // Outside the interior, the neutral value is returned: 1e6 for cap and 0 for add.
                // Requiring fx < res − 1 keeps i + 1 and j + 1 inside the array. Example: extent
                // 400 and x = −199.5 give fx = 0.5, so i = 0 and tx = 0.5.
                if (fx < 0 || fz < 0 || fx >= res - 1 || fz >= res - 1) return g == cap ? 1e6f : 0f;
                int i = (int)fx, j = (int)fz; float tx = fx - i, tz = fz - j;
                return Mathf.Lerp(Mathf.Lerp(g[j, i], g[j, i + 1], tx), Mathf.Lerp(g[j + 1, i], g[j + 1, i + 1], tx), tz);
            }
        }
        /// <summary>
        /// Radius around the origin that lakes, streams and the inlet source are kept away from.
        /// </summary>
        public const float BaseClear = 105f;

        public static Field Build(SiteId id, float extent)
        {
            var f = new Field { extent = extent, cell = 1f };
            // The +1 adds the closing edge node. Example: extent 400 gives 401 nodes spanning −200
            // to +200.
            f.res = Mathf.CeilToInt(extent / f.cell) + 1;
            if (id == SiteId.Earth) Waterways(f);
            else if (id == SiteId.Moon) Craters(f, 7, 150, 46f);
            else Craters(f, 19, 26, 60f);
            return f;
        }

        #region Waterways (Earth) — lakes, braided rivers, inlet
        class Lake
        {
            public Vector2 c; public float r, rot, stretch;
            public float[] amp = new float[4], ph = new float[4];   // shore wobble — the water does not come out round
        }

        static void Waterways(Field f)
        {
            f.cap = new float[f.res, f.res];
            // Every cap starts at 1e6, which means unlimited, so stamps can only pull it down.
            for (int j = 0; j < f.res; j++) for (int i = 0; i < f.res; i++) f.cap[j, i] = 1e6f;
            var rnd = new System.Random(4207);
            float half = f.extent * 0.5f;

            // 1) LAKES — one big lake at a fixed spot, the others do not overlap it
            var lakes = new System.Collections.Generic.List<Lake> { MakeLake(rnd, new Vector2(-half * 0.62f, -half * 0.42f), 120f) };
            // Up to 400 tries to reach 8 lakes. Candidates are rejected if they lie north of z =
            // 10, or if their 1.5r margin comes within 145 of the origin. They are also rejected
            // when closer to an existing lake than 1.45·(r1 + r2) + 50; for r 30 and 120 that
            // limit is 267.5.
            for (int guard = 0; guard < 400 && lakes.Count < 8; guard++)
            {
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float rad = Mathf.Lerp(190f, half - 70f, (float)rnd.NextDouble());
                var c = new Vector2(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad);
                if (c.y > 10f) continue;
                float r = Mathf.Lerp(30f, 85f, (float)rnd.NextDouble());
                if (c.magnitude - r * 1.5f < BaseClear + 40f) continue;
                bool ok = true;
                foreach (var o in lakes) if (Vector2.Distance(o.c, c) < (o.r + r) * 1.45f + 50f) { ok = false; break; }
                if (ok) lakes.Add(MakeLake(rnd, c, r));
            }
            foreach (var l in lakes) StampLake(f, l);

            // 2) STREAMS — a few branches from each lake
            foreach (var l in lakes)
            {
                // Only a lake with r above 100 gets four branches; the others get 2 or 3, since
                // Next(2) returns 0 or 1. Branches are spread evenly around a random start angle
                // with ±0.4 rad of jitter.
                int branches = l.r > 100f ? 4 : 2 + rnd.Next(2);
                float fan = (float)rnd.NextDouble() * Mathf.PI * 2f;
                for (int b = 0; b < branches; b++)
                {
                    float ang = fan + b * Mathf.PI * 2f / branches + ((float)rnd.NextDouble() - 0.5f) * 0.8f;
                    var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    // Starting at 0.92 of the shore radius puts the channel's first disc inside
                    // the basin, so the water connects.
                    var start = l.c + dir * Edge(l, ang) * 0.92f;
                    float w = l.r > 100f ? Mathf.Lerp(11f, 15f, (float)rnd.NextDouble()) : Mathf.Lerp(7f, 11f, (float)rnd.NextDouble());
                    Channel(f, rnd, start, ang, w, Mathf.Lerp(160f, 320f, (float)rnd.NextDouble()), 0, false);
                }
            }

            // 3) INLET — a channel toward +Z from the lake that reaches farthest north
            Lake source = null; float northmost = float.MinValue;
            foreach (var l in lakes)
                if (Mathf.Abs(l.c.x) > BaseClear + 80f && l.c.y + l.r > northmost) { northmost = l.c.y + l.r; source = l; }
            if (source != null)
            {
                var s0 = source.c + new Vector2(0f, Edge(source, Mathf.PI * 0.5f) * 0.9f);
                // The length is path length in 1-unit steps, so a straight run would end near z =
                // 140.
                Channel(f, rnd, s0, Mathf.PI * 0.5f, 16f, 140f - s0.y, 0, true);
            }
        }

        static Lake MakeLake(System.Random rnd, Vector2 c, float r)
        {
            var l = new Lake { c = c, r = r, rot = (float)rnd.NextDouble() * Mathf.PI,
                stretch = Mathf.Lerp(1.1f, 1.6f, (float)rnd.NextDouble()) };
            float[] amps = { 0.16f, 0.10f, 0.06f, 0.035f };
            for (int k = 0; k < 4; k++)
            {
                l.amp[k] = amps[k] * Mathf.Lerp(0.5f, 1.3f, (float)rnd.NextDouble());
                l.ph[k] = (float)rnd.NextDouble() * 6.283f;
            }
            return l;
        }

        // shore radius at this angle — ellipse + wave
        static float Edge(Lake l, float a)
        {
            float da = a - l.rot;
            float ex = Mathf.Cos(da) / l.stretch, ez = Mathf.Sin(da);
            // This is the polar radius of an ellipse stretched along rot. Dividing by √stretch
            // gives semi-axes r·√stretch and r/√stretch, so the area stays πr². Example: stretch
            // 1.44 gives 1.2r along rot and 0.833r across it.
            float ellips = 1f / Mathf.Sqrt(ex * ex + ez * ez);
            // The harmonics add at most 0.4355 in total, so the wobble factor stays above about
            // 0.56 and the radius stays positive.
            float wob = 1f + l.amp[0] * Mathf.Sin(2 * da + l.ph[0]) + l.amp[1] * Mathf.Sin(3 * da + l.ph[1])
                          + l.amp[2] * Mathf.Sin(5 * da + l.ph[2]) + l.amp[3] * Mathf.Sin(8 * da + l.ph[3]);
            return l.r * ellips * wob / Mathf.Sqrt(l.stretch);
        }

        // lake → basin + shore
        static void StampLake(Field f, Lake l)
        {
            // Only nodes within 2.1r + 40 of the centre, clamped to the grid, are touched.
            float reach = l.r * 2.1f + 40f;
            float h = f.extent * 0.5f;
            int x0 = Mathf.Max(0, (int)((l.c.x - reach + h) / f.cell)), x1 = Mathf.Min(f.res - 1, (int)((l.c.x + reach + h) / f.cell));
            int z0 = Mathf.Max(0, (int)((l.c.y - reach + h) / f.cell)), z1 = Mathf.Min(f.res - 1, (int)((l.c.y + reach + h) / f.cell));
            for (int j = z0; j <= z1; j++) for (int i = x0; i <= x1; i++)
            {
                float dx = i * f.cell - h - l.c.x, dz = j * f.cell - h - l.c.y;   // world offset from the centre
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                float e = Edge(l, Mathf.Atan2(dz, dx));
                float s = d / e;           // 1 at the shore
                // The inner parabola runs from −2.4 at the centre to −1.5 at the shore. Outside,
                // the cap rises by 0.24 per metre.
                float depth = s < 1f ? -2.4f + 0.90f * s * s          // centre ≈ -2.4 m basin
                                     : -1.5f + (d - e) * 0.24f;
                // Past 3 m beyond the shore, a gentler line (−0.3 rising 0.03 per metre) takes
                // over once the steep one exceeds it. Example: 10 m out, min(0.9, −0.09) gives
                // −0.09.
                depth = Mathf.Min(depth, -0.3f + Mathf.Max(0f, d - e - 3f) * 0.03f);
                if (depth < f.cap[j, i]) f.cap[j, i] = depth;
            }
        }

        // river: discs stamped along the centre line
        static void Channel(Field f, System.Random rnd, Vector2 start, float heading, float width, float length, int depth, bool inlet)
        {
            float half = f.extent * 0.5f;
            var p = start; float yaw = heading;
            float phase = (float)rnd.NextDouble() * 6.283f;
            float braidAmp = inlet ? 0.45f : Mathf.Lerp(0.55f, 0.95f, (float)rnd.NextDouble());
            float nextFork = Mathf.Lerp(35f, 80f, (float)rnd.NextDouble());
            float wiggle = (float)rnd.NextDouble() * 100f;
            float t = 0f, bphase = phase;
            while (t < length)
            {
                float along = t / length;
                float w = Mathf.Max(2f, width * (1f - 0.65f * along));
                float shelf = w * (inlet ? 6f : 12f);
                // The braid phase advances 2π every shelf units, so the heading swings with that
                // wavelength. Example: w 10 on a stream gives a 120 m period.
                bphase += (1f / shelf) * 6.283f;
                yaw += (Mathf.PerlinNoise(wiggle, t * 0.01f) - 0.5f) * 0.03f;   // gentle meander
                if (!inlet)
                {
                    // turns away from the base when it comes near
                    float gd = p.magnitude;
                    if (gd < 165f) { float rep = Mathf.Atan2(p.y, p.x);
                        // Within 165 of the origin, the heading is pulled toward pointing straight
                        // outward. The weight is 0.02 at 135, rises below 105 and reaches 0 at
                        // 165.
                        yaw = Mathf.LerpAngle(yaw * Mathf.Rad2Deg, rep * Mathf.Rad2Deg, 0.04f * (1f - (gd - BaseClear) / 60f)) * Mathf.Deg2Rad; }
                    // keep it from running north — steer toward -Z
                    if (p.y > -5f) yaw = Mathf.LerpAngle(yaw * Mathf.Rad2Deg, -90f, 0.03f) * Mathf.Deg2Rad;
                }
                float hd = yaw + braidAmp * Mathf.Sin(bphase);
                p += new Vector2(Mathf.Cos(hd), Mathf.Sin(hd)) * 1f;
                t += 1f;
                if (Mathf.Abs(p.x) > half - 8 || Mathf.Abs(p.y) > half - 8) break;
                // Streams end inside the base radius or north of z = 30. Any channel ends within 8
                // units of the grid edge.
                if (!inlet && (p.magnitude < BaseClear || p.y > 30f)) break;   // stays out of the base zone

                // Wider water cuts deeper. Example: w 10 gives −1.95, and an inlet gets another
                // −0.4.
                float bottom = -1.45f - 0.05f * w - (inlet ? 0.40f : 0f);
                StampDisc(f, p, w * 0.5f, bottom);

                // Only levels 0 and 1 can fork, so there are at most two nested levels. Branches
                // get 0.62 of the current width, 45–75 % of the remaining length, and a turn of
                // 0.6–1.1 rad to either side.
                if (!inlet && depth < 2 && t > nextFork && w > 3.2f)
                {   // braided stream: a branch splits off
                    float side = rnd.NextDouble() < 0.5 ? -1f : 1f;
                    Channel(f, rnd, p, hd + side * Mathf.Lerp(0.6f, 1.1f, (float)rnd.NextDouble()),
                            w * 0.62f, (length - t) * Mathf.Lerp(0.45f, 0.75f, (float)rnd.NextDouble()), depth + 1, false);
                    nextFork = t + Mathf.Lerp(40f, 90f, (float)rnd.NextDouble());
                }
            }
        }

        static void StampDisc(Field f, Vector2 c, float hw, float bottom)
        {
            float half = f.extent * 0.5f;
            float reach = hw + 9f;
            int x0 = Mathf.Max(0, (int)((c.x - reach + half) / f.cell)), x1 = Mathf.Min(f.res - 1, (int)((c.x + reach + half) / f.cell) + 1);
            int z0 = Mathf.Max(0, (int)((c.y - reach + half) / f.cell)), z1 = Mathf.Min(f.res - 1, (int)((c.y + reach + half) / f.cell) + 1);
            for (int j = z0; j <= z1; j++) for (int i = x0; i <= x1; i++)
            {
                float dx = i * f.cell - half - c.x, dz = j * f.cell - half - c.y;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                float bank = d / Mathf.Max(hw, 0.5f);
                // The bed is a parabola from bottom to bottom + 0.35 at the half-width, then the
                // bank rises 0.26 per metre. Clamping hw to at least 0.5 keeps the division
                // finite.
                float depth = bank < 1f ? bottom + 0.35f * bank * bank : bottom + 0.35f + (d - hw) * 0.26f;
                if (depth < f.cap[j, i]) f.cap[j, i] = depth;
            }
        }
        #endregion

        #region Craters (Mars, Moon)
        static void Craters(Field f, int seed, int count, float maxR)
        {
            // Seed 7 is what Build passes for the Moon. That site gets full relief, and all others
            // get 0.6 of it.
            bool moon = seed == 7;
            f.add = new float[f.res, f.res];
            var rnd = new System.Random(seed); var half = f.extent * 0.5f;
            for (int c = 0; c < count; c++)
            {
                float x = ((float)rnd.NextDouble() * 2 - 1) * (half - 30), z = ((float)rnd.NextDouble() * 2 - 1) * (half - 30);
                // Cubing u skews sizes small. Example: u = 0.5 with maxR 46 gives r = 9.25.
                // Rejected placements are not retried, so count is an upper bound.
                float u = (float)rnd.NextDouble(); float r = Mathf.Lerp(4.0f, maxR, u * u * u);   // more small ones than big ones
                if (new Vector2(x, z).magnitude < 55 + r * 1.4f) continue;         // no craters next to the base
                float rim = r * 1.45f;
                int x0 = Mathf.Max(0, (int)((x - rim + half) / f.cell)), x1 = Mathf.Min(f.res - 1, (int)((x + rim + half) / f.cell) + 1);
                int z0 = Mathf.Max(0, (int)((z - rim + half) / f.cell)), z1 = Mathf.Min(f.res - 1, (int)((z + rim + half) / f.cell) + 1);
                for (int j = z0; j <= z1; j++) for (int i = x0; i <= x1; i++)
                {
                    float d = new Vector2(i * f.cell - half - x, j * f.cell - half - z).magnitude / r;
                    if (d >= 1.4f) continue;
                    // In units of r: −0.3r at the centre, rising to a +0.1r lip at d = 1, then
                    // falling to 0 at d = 1.4. Example: r 20 gives −6 and +2. Overlapping craters
                    // add together.
                    float h = d < 1f ? (d * d - 1f) * r * 0.30f + 0.10f * r * Mathf.Pow(d, 6f)   // bowl + rim
                                     : 0.10f * r * Mathf.Pow(1f - (d - 1f) / 0.4f, 2f);
                    f.add[j, i] += h * (moon ? 1f : 0.6f);
                }
            }
        }
        #endregion
    }
}
