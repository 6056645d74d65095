/*
 * Builds a 152 by 152 clearance grid of one-metre cells once, in the constructor, and then answers
 * routing queries against it. Flood fills a Field with costs and back-links from one start cell,
 * and Cost and PathTo read that Field, so a Field only makes sense with the ConvoyRoads that
 * produced it. Build turns PathTo output plus a fixed prefix into a Road with arclengths and wide
 * flags sampled every Step, and Valid re-checks a Road. Grid lookups are cheap but capped at Cap,
 * while Clearance scans every box exactly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    // Convoy ground routing over a bounded clearance grid around the site. Keep-out rects, buildings and parked
    // ships are rasterised into per-cell clearance; Flood runs Dijkstra over open cells, PathTo extracts a straight
    // corridor path, and Build smooths and relaxes it away from obstacles and marks the wide stretches.
    public sealed class ConvoyRoads
    {
        /// <summary>
        /// Sampling spacing for segment checks, Relax resampling and Road.wide, where wide[i]
        /// describes the point at arclength i * Step.
        /// </summary>
        public const float Step = 0.5f;
        /// <summary>
        /// Clearance Valid requires up to its unload point; NeedTrucks applies after it, and
        /// WideNeed decides the Road.wide flags.
        /// </summary>
        public const float Need = 1.35f;
        public const float NeedTrucks = 0.95f;
        public const float WideNeed = 2.3f;
        /// <summary>
        /// Caps how far Smooth cuts into a segment from each end, and is how far back EndDir looks.
        /// </summary>
        const float MaxCut = 1.5f;

        /// <summary>
        /// Grid cell size in metres, also used as the margin grown around building footprints.
        /// </summary>
        const float Res = 1f;
        /// <summary>
        /// Upper bound on stored clearance: cells farther than Cap from every box keep Cap, and
        /// Clearance never returns more.
        /// </summary>
        const float Cap = 6f;
        const float Pad = 12f;
        /// <summary>
        /// The first four offsets are axis neighbours and the last four diagonals; Flood relies on
        /// n &gt;= 4 meaning diagonal.
        /// </summary>
        static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        static readonly int[] DZ = { 0, 0, 1, -1, 1, -1, 1, -1 };

        /// <summary>
        /// Axis-aligned x/z rectangle; give is added to its distance, and owner lets Clearance
        /// ignore it. Keep-out rects are owned by the pad, and parked ships have no owner, so they
        /// are never skipped.
        /// </summary>
        struct Box { public float x0, z0, x1, z1, give; public Building owner; }
        readonly List<Box> boxes = new List<Box>();

        readonly int W;
        readonly float ox, oz;
        /// <summary>
        /// Row-major clearance per cell, index k * W + j, with k along z.
        /// </summary>
        readonly float[] clear;

        /// <summary>
        /// Every box must be added before rasterising, because the grid is filled once here and
        /// never updated.
        /// </summary>
        public ConvoyRoads(Site s, Building pad, IList<Rect> keepOut, float give)
        {
            foreach (var r in keepOut)
                boxes.Add(new Box { x0 = r.xMin, z0 = r.yMin, x1 = r.xMax, z1 = r.yMax, give = give, owner = pad });
            foreach (var b in s.buildings)
            {
                // The pad's own footprint is left out; only the keepOut rects stand for its area.
                if (b == pad) continue;
                // The box spans from the first to the last footprint cell centre, then grows by
                // Res on each side.
                var a = s.Origin + Grid.CellCentre(b.footMin.x, b.footMin.y);
                var c = s.Origin + Grid.CellCentre(
                    b.footMin.x + b.footSize.x - 1, b.footMin.y + b.footSize.y - 1);
                const float f = Res;
                boxes.Add(new Box { x0 = a.x - f, z0 = a.z - f, x1 = c.x + f, z1 = c.z + f, owner = b });
            }
            foreach (var p in s.parkedShips)
                if (p != null) boxes.Add(new Box { x0 = p.position.x - 3, z0 = p.position.z - 3,
                    x1 = p.position.x + 3, z1 = p.position.z + 3 });

            // W = ceil(152 / 1) = 152 cells, covering Origin ±76 m on both axes.
            const float half = 76f;
            W = Mathf.CeilToInt(half * 2 / Res);
            ox = s.Origin.x - half; oz = s.Origin.z - half;
            clear = new float[W * W];
            for (int i = 0; i < clear.Length; i++) clear[i] = Cap;
            foreach (var b in boxes)
            {
                // Bounds widen by Cap because cells farther away could not go below Cap. Example:
                // x0 = 10 and ox = 0 give j0 = floor(4) = 4.
                int j0 = Mathf.Max(0, Mathf.FloorToInt((b.x0 - Cap - ox) / Res));
                int j1 = Mathf.Min(W - 1, Mathf.CeilToInt((b.x1 + Cap - ox) / Res));
                int k0 = Mathf.Max(0, Mathf.FloorToInt((b.z0 - Cap - oz) / Res));
                int k1 = Mathf.Min(W - 1, Mathf.CeilToInt((b.z1 + Cap - oz) / Res));
                for (int k = k0; k <= k1; k++)
                    for (int j = j0; j <= j1; j++)
                    {
                        // Distance is taken at the cell centre and is negative inside a box; the
                        // minimum over all boxes wins.
                        float d = Dist(in b, ox + (j + 0.5f) * Res, oz + (k + 0.5f) * Res) + b.give;
                        if (d < clear[k * W + j]) clear[k * W + j] = d;
                    }
            }
        }

        /// <summary>
        /// Signed distance to the rectangle: negative depth inside, Euclidean outside. Box 0..4 on
        /// both axes: point (2,1) gives max(-2,-1) = -1, and point (7,8) gives sqrt(9+16) = 5.
        /// </summary>
        static float Dist(in Box b, float x, float z)
        {
            float dx = Mathf.Max(b.x0 - x, x - b.x1), dz = Mathf.Max(b.z0 - z, z - b.z1);
            if (dx <= 0 && dz <= 0) return Mathf.Max(dx, dz);
            dx = Mathf.Max(dx, 0); dz = Mathf.Max(dz, 0);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Exact minimum over all boxes, capped at Cap and linear in box count; skip ignores boxes
        /// owned by that building, which for the pad includes every keep-out rect.
        /// </summary>
        public float Clearance(Vector3 p, Building skip = null)
        {
            float d = Cap;
            foreach (var b in boxes)
            {
                if (skip != null && b.owner == skip) continue;
                float x = Dist(in b, p.x, p.z) + b.give;
                if (x < d) d = x;
            }
            return d;
        }

        /// <summary>
        /// Checks n + 1 evenly spaced points, ends included and at most Step apart. Each must pass
        /// Clear.
        /// </summary>
        public bool SegmentClear(Vector3 a, Vector3 b, float need)
        {
            float len = RH.Flat(b - a).magnitude;
            int n = Mathf.Max(1, Mathf.CeilToInt(len / Step));
            for (int i = 0; i <= n; i++)
                if (!Clear(Vector3.Lerp(a, b, i / (float)n), need)) return false;
            return true;
        }

        /// <summary>
        /// The grid passes alone only with 0.75 to spare; otherwise the exact scan decides. Only
        /// that scan honours skip, and points off the grid read -1, so they always fall back.
        /// </summary>
        bool Clear(Vector3 p, float need, Building skip = null)
            => GridClear(p) >= need + 0.75f || Clearance(p, skip) >= need;

        // ---- Dijkstra over the grid ------------------------------------------

        int Cell(Vector3 p)
        {
            int j = Mathf.FloorToInt((p.x - ox) / Res), k = Mathf.FloorToInt((p.z - oz) / Res);
            // -1 marks a point outside the grid; callers test for it before indexing.
            return (j >= 0 && k >= 0 && j < W && k < W) ? k * W + j : -1;
        }
        /// <summary>
        /// Returns the cell centre at y = 0, matching the flattened points used elsewhere.
        /// </summary>
        Vector3 Centre(int c) => new Vector3(ox + (c % W + 0.5f) * Res, 0, oz + (c / W + 0.5f) * Res);
        float GridClear(Vector3 p) { int c = Cell(p); return c >= 0 ? clear[c] : -1; }

        /// <summary>
        /// Cells Flood may enter; off-grid indices count as closed.
        /// </summary>
        bool Open(int c) => c >= 0 && clear[c] >= 1.45f;

        /// <summary>
        /// Dijkstra from the start cell with lazy deletion. When wallR &gt; 0, every cell within
        /// wallR of segment wallA–wallB is blocked. If the start is off the grid or no open cell
        /// lies near it, the Field comes back with every cost at MaxValue.
        /// </summary>
        public Field Flood(Vector3 from,
            Vector3 wallA = default, Vector3 wallB = default, float wallR = 0)
        {
            var f = new Field { cost = new float[W * W], came = new int[W * W], from = RH.Flat(from) };
            for (int i = 0; i < f.cost.Length; i++) { f.cost[i] = float.MaxValue; f.came[i] = -1; }

            bool[] wall = null;
            if (wallR > 0)
            {
                wall = new bool[W * W];
                var a = RH.Flat(wallA); var ab = RH.Flat(wallB) - a;
                // The floor stops a division by zero when wallA equals wallB; the wall is then a
                // disc around wallA.
                float L = Mathf.Max(ab.sqrMagnitude, 1e-6f);
                for (int i = 0; i < wall.Length; i++)
                {
                    var p = Centre(i);
                    float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / L);
                    wall[i] = (a + ab * t - p).sqrMagnitude < wallR * wallR;
                }
            }

            int start = Cell(from);
            if (start < 0) return f;
            // A blocked start snaps to an open cell at most 7 rings away.
            if (!Open(start)) start = NearestOpen(start);
            if (start < 0) return f;

            var heap = new MinHeap();
            // A cell that is its own parent marks the root, where PathTo's walk stops.
            f.cost[start] = 0; f.came[start] = start;
            heap.Push(start, 0);
            while (heap.Count > 0)
            {
                heap.Pop(out int c, out float d);
                // Skips a heap entry whose cell was later reached more cheaply.
                if (d > f.cost[c]) continue;
                int j = c % W, k = c / W;
                for (int n = 0; n < 8; n++)
                {
                    int j2 = j + DX[n], k2 = k + DZ[n];
                    if (j2 < 0 || k2 < 0 || j2 >= W || k2 >= W) continue;
                    int c2 = k2 * W + j2;
                    if (!Open(c2) || (wall != null && wall[c2])) continue;
                    // A diagonal step needs both axis cells it passes open.
                    if (n >= 4 && !(Open(k * W + j2) && Open(k2 * W + j))) continue; // no corner cuts
                    float clr = clear[c2];
                    bool diag = n >= 4;
                    // Steps get dearer near obstacles. At clearance 1.7 an axis step costs 1 × (1
                    // + 0.7 × 1.5) = 2.05, and at 3.2 or more it costs 1, or 1.4142 diagonally.
                    float cost = d + (diag ? 1.4142f : 1f) * Res
                        * (1 + 0.7f * Mathf.Max(0f, 3.2f - clr));
                    if (cost < f.cost[c2]) { f.cost[c2] = cost; f.came[c2] = c; heap.Push(c2, cost); }
                }
            }
            return f;
        }

        /// <summary>
        /// Scans square rings of radius 1 to 7, row by row, and returns the first open cell found.
        /// That cell is not always the Euclidean nearest, and -1 means none was found.
        /// </summary>
        int NearestOpen(int c)
        {
            int j = c % W, k = c / W;
            for (int r = 1; r < 8; r++)
                for (int dz = -r; dz <= r; dz++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        // Only cells on the ring's border are tested.
                        if (Mathf.Abs(dx) != r && Mathf.Abs(dz) != r) continue;
                        int j2 = j + dx, k2 = k + dz;
                        if (j2 >= 0 && k2 >= 0 && j2 < W && k2 < W && Open(k2 * W + j2)) return k2 * W + j2;
                    }
            return -1;
        }

        public float Cost(Field f, Vector3 to)
        {
            int c = Cell(to);
            // MaxValue for off-grid or unreached targets.
            return c >= 0 ? f.cost[c] : float.MaxValue;
        }

        /// <summary>
        /// Returns null when the target is unreachable. Otherwise the first point is Field.from,
        /// not a cell centre, and the last is the flattened target.
        /// </summary>
        public List<Vector3> PathTo(Field f, Vector3 to)
        {
            int end = Cell(to);
            if (end < 0 || f.cost[end] == float.MaxValue) return null;
            var chain = new List<int>();
            for (int c = end; ; c = f.came[c])
            {
                chain.Add(c);
                // The count limit ends the walk even if the back-links never reach the root.
                if (f.came[c] == c || chain.Count > W * W) break;
            }
            chain.Reverse();

            // Greedy corridor: keep the longest run of cells that can be reached in a straight line.
            var pts = new List<Vector3> { f.from };
            Vector3 prev = f.from;
            // Each pass jumps from prev to the farthest chain cell whose straight line keeps grid
            // clearance ≥ req. If even the next cell fails, use stays i, so every pass still
            // advances at least one cell.
            for (int i = 0; i < chain.Count;)
            {
                int use = i;
                float corridor = float.MaxValue;
                for (int k = i; k < chain.Count; k++)
                {
                    corridor = Mathf.Min(corridor, clear[chain[k]]);
                    // req follows the tightest cell seen so far: a minimum of 2.0 gives max(1.4,
                    // 1.75) = 1.75, and 5 gives 2.8 − 0.25 = 2.55.
                    float req = Mathf.Max(1.4f, Mathf.Min(2.8f, corridor) - 0.25f);
                    if (!GridLine(prev, Centre(chain[k]), req)) break;
                    use = k;
                }
                prev = Centre(chain[use]);
                pts.Add(prev);
                i = use + 1;
            }
            pts[pts.Count - 1] = RH.Flat(to);
            return pts;
        }

        bool GridLine(Vector3 a, Vector3 b, float req)
        {
            float len = RH.Flat(b - a).magnitude;
            int n = Mathf.Max(1, Mathf.CeilToInt(len / Step));
            for (int i = 0; i <= n; i++)
                if (GridClear(Vector3.Lerp(a, b, i / (float)n)) < req) return false;
            return true;
        }

        /// <summary>
        /// prefix must be non-empty. It is kept as given, flattened. pts drops points within 0.5 m
        /// of the previous one, then gets three Smooth passes and Relax; hard[0] repeats prefix's
        /// last point, so it is skipped.
        /// </summary>
        public Road Build(List<Vector3> prefix, List<Vector3> pts, float keepEnd = 0f)
        {
            var raw = new List<Vector3> { RH.Flat(prefix[prefix.Count - 1]) };
            foreach (var p in pts)
            {
                var q = RH.Flat(p);
                if ((q - raw[raw.Count - 1]).sqrMagnitude > 0.25f) raw.Add(q);
            }
            var hard = Relax(Smooth(raw, 3), keepEnd);

            var all = new List<Vector3>();
            foreach (var p in prefix) all.Add(RH.Flat(p));
            for (int i = 1; i < hard.Count; i++) all.Add(hard[i]);

            var r = new Road { pts = all, cum = new float[all.Count] };
            for (int i = 1; i < all.Count; i++)
                r.cum[i] = r.cum[i - 1] + (all[i] - all[i - 1]).magnitude;
            // One flag per Step sample, ends included: a 10 m road gets ceil(20) + 1 = 21 flags.
            r.wide = new bool[Mathf.CeilToInt(r.Length / Step) + 1];
            for (int i = 0; i < r.wide.Length; i++) r.wide[i] = Clear(r.At(i * Step), WideNeed);
            return r;
        }

        /// <summary>
        /// Samples every Step. Up to unload (Length − 9.7) it requires Need and after that
        /// NeedTrucks, ignoring startOk's boxes within startLen. It finally needs 0.8 exact
        /// clearance 2 m past the end along EndDir.
        /// </summary>
        public bool Valid(Road r, Building startOk, float startLen)
        {
            float unload = r.Length - 11.8f + 1.8f + 0.3f;
            for (float d = 0; d <= r.Length; d += Step)
                if (!Clear(r.At(d), d <= unload ? Need : NeedTrucks,
                    d <= startLen ? startOk : null)) return false;
            return Clearance(r.pts[r.pts.Count - 1] + r.EndDir() * 2f) >= 0.8f;
        }

        // Resamples the path at Step spacing, then alternates pushing points out of tight spots
        // with neighbour averaging. The start and the last keepEnd metres stay fixed.
        List<Vector3> Relax(List<Vector3> p, float keepEnd)
        {
            var q = new List<Vector3> { p[0] };
            float pathLen = 0;
            for (int i = 1; i < p.Count; i++)
            {
                var a = p[i - 1]; var d = p[i] - a; float m = d.magnitude;
                int n = Mathf.Max(1, Mathf.CeilToInt(m / Step));
                // Splits each segment into ceil(m / Step) equal pieces, so spacing never exceeds
                // Step.
                for (int k = 1; k <= n; k++) q.Add(a + d * (k / (float)n));
                pathLen += m;
            }
            int count = q.Count;
            var locked = new bool[count];
            locked[0] = locked[count - 1] = true;
            float accLen = 0;
            for (int i = 1; i < count; i++)
            {
                accLen += (q[i] - q[i - 1]).magnitude;
                // Locks every point whose arclength falls within keepEnd of the end; with keepEnd
                // 0 only points at the very end lock.
                if (accLen >= pathLen - keepEnd - 0.01f) locked[i] = true;
            }

            var last = new Vector3[count];
            // Runs while Push still moves something, for at most 40 passes. Each unlocked point
            // then moves 30% toward its neighbours' midpoint, read from the snapshot last so
            // changes don't spread within a pass.
            for (int iter = 0; iter < 40 && Push(q, locked); iter++)
            {
                for (int i = 0; i < count; i++) last[i] = q[i];
                for (int i = 1; i < count - 1; i++)
                    if (!locked[i])
                        q[i] = last[i] + ((last[i - 1] + last[i + 1]) * 0.5f - last[i]) * 0.3f;
            }
            // A last push after the final averaging pass.
            Push(q, locked);
            return q;
        }

        /// <summary>
        /// Skips points with high grid clearance or exact clearance ≥ 1.55. Others step along the
        /// central-difference gradient of Clearance (±0.25 m), by at most 0.15 m and no more than
        /// their shortfall. Returns whether any point moved.
        /// </summary>
        bool Push(List<Vector3> q, bool[] locked)
        {
            bool moved = false;
            for (int i = 1; i < q.Count - 1; i++)
            {
                if (locked[i]) continue;
                if (GridClear(q[i]) >= 2.3000002f) continue;
                float c0 = Clearance(q[i]);
                if (c0 >= 1.5500001f) continue;

                var push = new Vector3(
                    Clearance(q[i] + Vector3.right * 0.25f) - Clearance(q[i] - Vector3.right * 0.25f), 0,
                    Clearance(q[i] + Vector3.forward * 0.25f) - Clearance(q[i] - Vector3.forward * 0.25f));
                // A zero gradient gives no direction, so the point stays.
                if (push.sqrMagnitude < 1e-8f) continue;
                q[i] += push.normalized * Mathf.Min(0.15f, 1.5500001f - c0);
                moved = true;
            }
            return moved;
        }

        // Chaikin corner rounding; endpoints pinned.
        static List<Vector3> Smooth(List<Vector3> p, int iterations)
        {
            // Each pass grows n points to 2n − 2 with both endpoints unchanged; lists of two
            // points or fewer are returned as they are.
            for (int it = 0; it < iterations && p.Count > 2; it++)
            {
                var n = new List<Vector3> { p[0] };
                for (int i = 0; i < p.Count - 1; i++)
                {
                    var a = p[i]; var b = p[i + 1];
                    float len = (b - a).magnitude;
                    // Cuts at most MaxCut from each end: a 10 m segment gets t = 0.15 (1.5 m) and
                    // a 4 m one t = 0.25 (1 m).
                    float t = len > 1e-4f ? Mathf.Min(0.25f, MaxCut / len) : 0.25f;
                    if (i > 0) n.Add(Vector3.Lerp(a, b, t));
                    if (i < p.Count - 2) n.Add(Vector3.Lerp(a, b, 1 - t));
                }
                n.Add(p[p.Count - 1]);
                p = n;
            }
            return p;
        }

        /// <summary>
        /// pts and cum run in step, with cum[0] = 0 and cum[i] the arclength at pts[i].
        /// </summary>
        public sealed class Road
        {
            public List<Vector3> pts;
            public float[] cum;
            public bool[] wide;

            public float Length => cum[cum.Length - 1];

            /// <summary>
            /// Clamps d, then scans linearly for the first segment whose end arclength reaches d. A
            /// zero-length segment returns its end point.
            /// </summary>
            public Vector3 At(float d)
            {
                d = Mathf.Clamp(d, 0, Length);
                int i = 1;
                while (i < pts.Count - 1 && cum[i] < d) i++;
                float u = cum[i] - cum[i - 1];
                return Vector3.Lerp(pts[i - 1], pts[i], u > 1e-4f ? (d - cum[i - 1]) / u : 1);
            }

            /// <summary>
            /// Tests flags floor(from / Step) through ceil(to / Step), clamped: from 1.2 and to 2.1
            /// check indices 2 to 5. True only if all are wide.
            /// </summary>
            public bool Wide(float from, float to)
            {
                int a = Mathf.Max(0, Mathf.FloorToInt(from / Step));
                int b = Mathf.Min(wide.Length - 1, Mathf.CeilToInt(to / Step));
                for (int i = a; i <= b; i++) if (!wide[i]) return false;
                return true;
            }

            // Polyline from arclength from to the end, inclusive of the interpolated start.
            public List<Vector3> TailFrom(float from)
            {
                var t = new List<Vector3> { At(from) };
                for (int i = 1; i < pts.Count; i++)
                    if (cum[i] > from + 0.05f) t.Add(pts[i]);
                return t;
            }

            public Vector3 EndDir()
            {
                // Direction from the point MaxCut before the end to the end; very short or
                // degenerate roads fall back to world forward.
                var a = RH.Flat(pts[pts.Count - 1] - At(Length - MaxCut));
                return a.sqrMagnitude > 1e-6f ? a.normalized : Vector3.forward;
            }
        }

        /// <summary>
        /// Filled by Flood: cost is MaxValue and came is -1 for unreached cells, came points to
        /// itself at the root, and from is the flattened start.
        /// </summary>
        public sealed class Field
        {
            public float[] cost;
            public int[] came;
            public Vector3 from;
        }

        // Binary heap keyed by cost; stale entries are skipped on pop.
        sealed class MinHeap
        {
            /// <summary>
            /// Parallel lists holding one heap entry per index; a cell may appear more than once.
            /// </summary>
            readonly List<int> ids = new List<int>();
            readonly List<float> keys = new List<float>();
            public int Count => ids.Count;
            public void Push(int id, float key)
            {
                ids.Add(id); keys.Add(key);
                // Sift-up: swaps with the parent while the parent's key is larger.
                for (int i = ids.Count - 1; i > 0;)
                {
                    int p = (i - 1) / 2;
                    if (keys[p] <= keys[i]) break;
                    Swap(i, p); i = p;
                }
            }
            /// <summary>
            /// Callers must check Count &gt; 0 first. The last entry moves to the root and sifts
            /// down to the smaller child.
            /// </summary>
            public void Pop(out int id, out float key)
            {
                id = ids[0]; key = keys[0];
                int last = ids.Count - 1;
                ids[0] = ids[last]; keys[0] = keys[last];
                ids.RemoveAt(last); keys.RemoveAt(last);
                for (int i = 0;;)
                {
                    int l = 2 * i + 1, r = l + 1, m = i;
                    if (l < ids.Count && keys[l] < keys[m]) m = l;
                    if (r < ids.Count && keys[r] < keys[m]) m = r;
                    if (m == i) break;
                    Swap(i, m); i = m;
                }
            }
            void Swap(int a, int b)
            {
                (ids[a], ids[b]) = (ids[b], ids[a]);
                (keys[a], keys[b]) = (keys[b], keys[a]);
            }
        }
    }
}
