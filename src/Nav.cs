using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    // Shared nav layer: grid line of sight, grid A*, obstacle helpers.
    // Runtime-cached per site so every unit asks the same map instead of making a private routing model.
    // Cross-platform: just bounded grid search and straight segments, so no pathfinding package is needed.
    public static class Nav
    {
        /// <summary>
        /// Blocked grids for one site, rebuilt together whenever the site's Version differs from
        /// key.
        /// </summary>
        private class GridCache
        {
            public int key = -1;
            public bool[,] blocked0, blocked1;
        }

        /// <summary>
        /// Keyed by Site and never pruned, so a site's grids stay as long as this map holds the
        /// site.
        /// </summary>
        private static readonly Dictionary<Site, GridCache> caches = new Dictionary<Site, GridCache>();
        private static readonly Vector2Int[] dirs =
        {
            new Vector2Int(1,0), new Vector2Int(-1,0), new Vector2Int(0,1), new Vector2Int(0,-1),
            new Vector2Int(1,1), new Vector2Int(1,-1), new Vector2Int(-1,1), new Vector2Int(-1,-1)
        };

        // Building and parked-ship changes invalidate navigation immediately.
        public static int Version(Site s)
        {
            // Hash of building count, building uids in list order and parked-ship positions; int
            // overflow wraps, which only alters the key. Ships enter as round(x*10 + z), so an x
            // shift under about 0.05 or a z shift under 0.5 may leave the key unchanged.
            int v = s.buildings.Count * 7919;
            foreach (Building b in s.buildings) v = v * 31 + b.uid;
            foreach (Transform t in s.parkedShips)
                if (t != null) v = v * 31 + Mathf.RoundToInt(t.position.x * 10 + t.position.z);
            return v;
        }

        // grid of blocked cells: clearance 0 = raw footprint, above 0 = footprint grown by one cell.
        private static bool[,] Blocked(Site s, int clearance)
        {
            GridCache cache;
            if (!caches.TryGetValue(s, out cache))
                caches[s] = cache = new GridCache();

            int v = Version(s);
            if (cache.key != v)
            {
                cache.key = v;
                cache.blocked0 = new bool[Grid.N, Grid.N];
                cache.blocked1 = new bool[Grid.N, Grid.N];
                foreach (Building b in s.buildings)
                {
                    // Each footprint cell also marks its 8 neighbours in the grown grid; cells
                    // outside the 64x64 grid are dropped.
                    for (int x = b.footMin.x; x < b.footMin.x + b.footSize.x; x++)
                        for (int y = b.footMin.y; y < b.footMin.y + b.footSize.y; y++)
                        {
                            if (Grid.InGrid(x, y)) cache.blocked0[x, y] = true;
                            for (int dx = -1; dx <= 1; dx++)
                                for (int dy = -1; dy <= 1; dy++)
                                    if (Grid.InGrid(x + dx, y + dy)) cache.blocked1[x + dx, y + dy] = true;
                        }
                }
                foreach (Transform t in s.parkedShips)
                {
                    if (t == null) continue;
                    Vector2Int c = Grid.ToCell(t.position - s.Origin);
                    for (int dx = -2; dx <= 2; dx++)
                        for (int dy = -2; dy <= 2; dy++)
                            if (Grid.InGrid(c.x + dx, c.y + dy))
                            {
                                // A parked ship blocks a 3x3 square in the raw grid and 5x5 in the
                                // grown grid.
                                if (Mathf.Abs(dx) <= 1 && Mathf.Abs(dy) <= 1) cache.blocked0[c.x + dx, c.y + dy] = true;
                                cache.blocked1[c.x + dx, c.y + dy] = true;
                            }
                }
            }
            // Clearance acts as a switch: 1 and 5 return the same grown grid.
            return clearance <= 0 ? cache.blocked0 : cache.blocked1;
        }

        private static bool Free(bool[,] g, int x, int y)
        {
            // Cells outside the grid count as free, which is what lets the search use its margin.
            return !Grid.InGrid(x, y) || !g[x, y];
        }

        // Public "is this world point blocked" check uses the grid for the given clearance directly.
        public static bool IsBlocked(Site s, Vector3 world, int clearance = 0)
        {
            bool[,] g = Blocked(s, clearance);
            Vector2Int c = Grid.ToCell(world - s.Origin);
            return !Free(g, c.x, c.y);
        }

        // Nearest free spot to a world point, ring by ring, scanning with the grown grid so the whole body fits.
        public static Vector3 FreeSpot(Site s, Vector3 want, int clearance)
        {
            bool[,] g = Blocked(s, clearance);
            Vector2Int c0 = Cell(s, want);
            if (Free(g, c0.x, c0.y)) return want;
            Vector2Int best = NearestFree(g, c0);
            return World(s, best.x, best.y);
        }

        private static Vector2Int Cell(Site s, Vector3 world)
        {
            return Grid.ToCell(world - s.Origin);
        }

        private static Vector3 World(Site s, int x, int y)
        {
            return s.Ground(s.Origin + Grid.CellCentre(x, y));
        }

        private static Vector2Int NearestFree(bool[,] g, Vector2Int c)
        {
            if (Free(g, c.x, c.y)) return c;
            // Square rings of radius 1 to 11; the first free cell in scan order wins, so it need
            // not be the closest by straight distance. If none is free, the blocked cell itself
            // comes back.
            for (int r = 1; r < 12; r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dy = -r; dy <= r; dy++)
                    {
                        if (Mathf.Abs(dx) != r && Mathf.Abs(dy) != r) continue;
                        if (Free(g, c.x + dx, c.y + dy)) return new Vector2Int(c.x + dx, c.y + dy);
                    }
            return c;
        }

        // line-of-sight: sample along the straight segment against the grown grid.
        private static bool LineFree(bool[,] g, Vector2 a, Vector2 b)
        {
            // About three samples per cell plus both ends: a 4-cell segment gives 14 samples.
            int steps = Mathf.CeilToInt(Vector2.Distance(a, b) * 3f) + 1;
            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, (float)i / steps);
                if (!Free(g, Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y))) return false;
            }
            return true;
        }

        // A* over the padded blocked grid, then line-of-sight smoothing. Returned path is world points.
        public static List<Vector3> FindPath(Site s, Vector3 from, Vector3 to, int clearance)
        {
            bool[,] g = Blocked(s, clearance);
            List<Vector3> result = new List<Vector3>();
            Vector2Int a0 = NearestFree(g, Cell(s, from));
            Vector2Int b0 = NearestFree(g, Cell(s, to));
            // Cell-unit coordinates for LineFree: a cell is 2 world units and Origin sits at 32,
            // so an x offset of 10 maps to 37.0. These are unsnapped, unlike a0 and b0.
            Vector2 fromF = new Vector2((from - s.Origin).x / Grid.Cell + Grid.N / 2, (from - s.Origin).z / Grid.Cell + Grid.N / 2);
            Vector2 toF = new Vector2((to - s.Origin).x / Grid.Cell + Grid.N / 2, (to - s.Origin).z / Grid.Cell + Grid.N / 2);
            // A clear straight line returns just the goal and skips the search.
            if (LineFree(g, fromF, toF)) { result.Add(to); return result; }

            // search area: the grid plus a margin on every side, so routes may step just outside it
            const int P = 6;
            int size = Grid.N + P * 2;
            float[,] cost = new float[size, size];
            Vector2Int[,] parent = new Vector2Int[size, size];
            bool[,] done = new bool[size, size];
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++) cost[x, y] = float.MaxValue;
            List<Vector2Int> open = new List<Vector2Int>();
            // Grid cells shift by P into search coordinates; clamping pins far-off points to the
            // search edge.
            Vector2Int start = new Vector2Int(Mathf.Clamp(a0.x + P, 0, size - 1), Mathf.Clamp(a0.y + P, 0, size - 1));
            Vector2Int goalC = new Vector2Int(Mathf.Clamp(b0.x + P, 0, size - 1), Mathf.Clamp(b0.y + P, 0, size - 1));
            cost[start.x, start.y] = 0f;
            open.Add(start);
            parent[start.x, start.y] = start;

            int iter = 0;
            bool found = false;
            // The open list is scanned linearly and may hold duplicates; stale entries fall to the
            // done check. After 20000 pops the search reports no route.
            while (open.Count > 0 && iter++ < 20000)
            {
                int bi = 0;
                float best = float.MaxValue;
                for (int i = 0; i < open.Count; i++)
                {
                    Vector2Int n = open[i];
                    float f = cost[n.x, n.y] + Vector2Int.Distance(n, goalC);
                    if (f < best) { best = f; bi = i; }
                }
                Vector2Int cur = open[bi];
                open.RemoveAt(bi);
                if (cur == goalC) { found = true; break; }
                if (done[cur.x, cur.y]) continue;
                done[cur.x, cur.y] = true;
                foreach (Vector2Int d in dirs)
                {
                    Vector2Int n = cur + d;
                    if (n.x < 0 || n.y < 0 || n.x >= size || n.y >= size) continue;
                    if (done[n.x, n.y]) continue;
                    if (!Free(g, n.x - P, n.y - P)) continue;
                    // no corner clipping
                    if (d.x != 0 && d.y != 0 && (!Free(g, cur.x + d.x - P, cur.y - P) || !Free(g, cur.x - P, cur.y + d.y - P))) continue;
                    float nc = cost[cur.x, cur.y] + (d.x != 0 && d.y != 0 ? 1.4142f : 1f);
                    if (nc < cost[n.x, n.y])
                    {
                        cost[n.x, n.y] = nc;
                        parent[n.x, n.y] = cur;
                        open.Add(n);
                    }
                }
            }
            // Null, not an empty list, means no route; callers test for null.
            if (!found) return null; // blocked in

            List<Vector2Int> raw = new List<Vector2Int>();
            for (Vector2Int at = goalC; ; at = parent[at.x, at.y])
            {
                // Back to grid cells; margin cells come out negative or at 64 and above.
                raw.Add(at - new Vector2Int(P, P));
                if (at == start) break;
            }
            raw.Reverse();

            // string-pull: skip straight to the farthest visible node
            Vector2 corner = fromF;
            for (int i = 0; i < raw.Count;)
            {
                // If no later node is visible, far stays i and the next node is taken, so the loop
                // always advances.
                int far = i;
                for (int j = raw.Count - 1; j > i; j--)
                {
                    if (LineFree(g, corner, new Vector2(raw[j].x + 0.5f, raw[j].y + 0.5f))) { far = j; break; }
                }
                Vector2Int c = raw[far];
                result.Add(World(s, c.x, c.y));
                corner = new Vector2(c.x + 0.5f, c.y + 0.5f);
                i = far + 1;
            }
            // The last kept point is the goal cell centre; it is swapped for the exact goal when
            // visible, otherwise the goal is added after it. Either way the path ends at to.
            if (LineFree(g, corner, toF))
            {
                if (result.Count > 0) result[result.Count - 1] = to;
                else result.Add(to);
            }
            else result.Add(to);
            return result;
        }
    }

    // Keeps one moving order supplied with route points.
    // The route is recomputed when the goal moves, the map blockers change, or the repath timer runs out.
    public class PathFollow
    {
        private List<Vector3> pts;
        private int idx;
        private int ver;
        private Vector3 goal;
        private float repath;
        private Vector3 start;
        private bool noRoute;
        public int clearance;

        // the point to steer at: current routed point, advanced once the unit is within a corner of it.
        public Vector3 Next(Site s, Vector3 pos, Vector3 target)
        {
            repath -= Time.deltaTime;
            int v = Nav.Version(s);
            // The target counts as unmoved within 1 world unit.
            bool same = repath > 0f && v == ver && (target - goal).sqrMagnitude <= 1f;
            // an unmoved target on an unchanged map keeps its route, or its known lack of one, until the timer runs out
            if (!same || (pts == null && !noRoute))
            {
                goal = target;
                ver = v;
                repath = 4f;
                start = pos;
                pts = Nav.FindPath(s, pos, target, clearance);
                // When the grown grid finds nothing, the raw grid is tried before giving up.
                if (pts == null && clearance > 0) pts = Nav.FindPath(s, pos, target, 0);
                idx = 0;
                noRoute = pts == null;
                // A failed search retries after 1 second instead of 4, and the unit holds position
                // meanwhile.
                if (pts == null) { repath = 1f; return pos; }
            }
            if (pts == null) return pos;
            while (idx < pts.Count - 1 && RH.Flat(pts[idx] - pos).magnitude < (clearance > 0 ? 2.5f : 1.2f)) idx++;
            if (idx >= pts.Count) return target;
            return pts[idx];
        }

        public void Clear() { pts = null; noRoute = false; }
        public bool NoRoute => noRoute;

        // Glide a little ahead, round corners, and leave once a later route point is visibly closer.
        public Vector3 Carrot(Site s, Vector3 pos, Vector3 target, float look)
        {
            Vector3 near = Next(s, pos, target);
            if (pts == null || pts.Count == 0) return near;
            while (idx < pts.Count - 1 && SegDist(pos, pts[idx], pts[idx + 1]) <= SegDist(pos, Prev(idx), pts[idx])) idx++;

            Vector3 b = pts[idx];
            // Prev(0) is where the route was planned, so the first segment starts from that spot.
            Vector3 a = Proj(pos, Prev(idx), b);
            float left = look;
            int k = idx;
            // Walks look units along the route from the projection; 64 hops bound the loop.
            for (int hop = 0; hop < 64; hop++)
            {
                Vector3 seg = RH.Flat(b - a);
                float len = seg.magnitude;
                if (len >= left) return a + seg / Mathf.Max(len, 1e-4f) * left;
                if (k >= pts.Count - 1) return b;
                left -= len;
                a = b;
                b = pts[++k];
            }
            return b;
        }

        private Vector3 Prev(int i) { return i <= 0 ? start : pts[i - 1]; }

        private static Vector3 Proj(Vector3 q, Vector3 a, Vector3 b)
        {
            Vector3 d = RH.Flat(b - a);
            float l2 = d.sqrMagnitude;
            // A segment shorter than 0.01 units collapses to its end point.
            if (l2 < 1e-4f) return b;
            return a + d * Mathf.Clamp01(Vector3.Dot(RH.Flat(q - a), d) / l2);
        }

        private static float SegDist(Vector3 q, Vector3 a, Vector3 b)
        {
            return RH.Flat(q - Proj(q, a, b)).magnitude;
        }

        // arrived once on the last route point and close to it; no route counts as not arrived
        public bool Reached(Vector3 pos)
        {
            return pts != null && pts.Count > 0 && idx >= pts.Count - 1 && RH.Flat(pts[pts.Count - 1] - pos).magnitude < 2.5f;
        }
    }
}
