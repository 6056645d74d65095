using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    // Beveled hard-surface meshes + industrial detail helpers.
    public static class KitPro
    {
        /// Generate a bevel box mesh scaled to size, cached per (size,bevel).
        /// `bevel` is in world units; the mesh is a box with one chamfered
        /// band of width = min(bevel, min(half size)*0.45).
        static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

        public static Mesh BevelBoxMesh(Vector3 size, float bevel)
        {
            // Sizes are rounded to two decimals in the key, so boxes differing by under 0.005
            // share one mesh.
            string key = $"bb{size.x:0.00}_{size.y:0.00}_{size.z:0.00}_{bevel:0.00}";
            if (cache.TryGetValue(key, out var me)) return me;

            float hx = size.x/2, hy = size.y/2, hz = size.z/2;
            // The chamfer is capped at 45% of the smallest half extent so the inset faces keep
            // positive size. For size (1, 0.4, 2) and bevel 0.2, b = min(0.2, 0.2 × 0.45) = 0.09.
            float b = Mathf.Min(bevel, Mathf.Min(hx, Mathf.Min(hy, hz)) * 0.45f);
            var mb = new MB();

            // faces: each is a quad on one axis with an inset to the bevel band
            // (X axis)
            Vector3 centre = Vector3.zero;
            float ix = hx-b, iy = hy-b, iz = hz-b;
            // Flat faces cover only the inset rectangle; the bands below fill the strip of width b
            // around them.
            mb.Quad(new Vector3(hx,-iy,-iz), new Vector3(hx, iy,-iz), new Vector3(hx, iy, iz), new Vector3(hx,-iy, iz), centre);
            mb.Quad(new Vector3(-hx,-iy,-iz), new Vector3(-hx, iy,-iz), new Vector3(-hx, iy, iz), new Vector3(-hx,-iy, iz), centre);
            // Y axis
            mb.Quad(new Vector3(-ix, hy,-iz), new Vector3(ix, hy,-iz), new Vector3(ix, hy, iz), new Vector3(-ix, hy, iz), centre);
            mb.Quad(new Vector3(-ix,-hy,-iz), new Vector3(ix,-hy,-iz), new Vector3(ix,-hy, iz), new Vector3(-ix,-hy, iz), centre);
            // Z axis
            mb.Quad(new Vector3(-ix,-iy, hz), new Vector3(ix,-iy, hz), new Vector3(ix, iy, hz), new Vector3(-ix, iy, hz), centre);
            mb.Quad(new Vector3(-ix,-iy,-hz), new Vector3(ix,-iy,-hz), new Vector3(ix, iy,-hz), new Vector3(-ix, iy,-hz), centre);

            // bevel bands (12 long strips + 8 corners)
            if (b > 0.001f)
            {
                // X-facing bands: X = ±hx, Y = ±iy, Z ∈ [-iz, iz]
                foreach (float sx in new[]{-1f,1f}) foreach (float sy in new[]{-1f,1f})
                    mb.Quad(new Vector3(sx*hx, sy*iy,-iz), new Vector3(sx*ix, sy*hy,-iz), new Vector3(sx*ix, sy*hy, iz), new Vector3(sx*hx, sy*iy, iz), centre);
                // Y-facing
                foreach (float sx in new[]{-1f,1f}) foreach (float sz in new[]{-1f,1f})
                    mb.Quad(new Vector3(sx*hx, -iy, sz*iz), new Vector3(sx*ix, -iy, sz*hz), new Vector3(sx*ix, iy, sz*hz), new Vector3(sx*hx, iy, sz*iz), centre);
                // Z-facing
                foreach (float sy in new[]{-1f,1f}) foreach (float sz in new[]{-1f,1f})
                    mb.Quad(new Vector3(-ix, sy*hy, sz*iz), new Vector3(-ix, sy*iy, sz*hz), new Vector3(ix, sy*iy, sz*hz), new Vector3(ix, sy*hy, sz*iz), centre);
                // corners (tiny triangles)
                foreach (float sx in new[]{-1f,1f}) foreach (float sy in new[]{-1f,1f}) foreach (float sz in new[]{-1f,1f})
                    mb.Tri(new Vector3(sx*hx,sy*iy,sz*iz), new Vector3(sx*ix,sy*hy,sz*iz), new Vector3(sx*ix,sy*iy,sz*hz), centre);
            }

            // Every caller with the same key gets this same Mesh instance, so it must not be
            // edited per object.
            me = mb.Build(key);
            cache[key] = me;
            return me;
        }

        public static Mesh CylMesh(float r, float h, int seg=32, float bevel=0)
        {
            // seg is exact in the key; radius, height and bevel are rounded to two decimals.
            string key = $"cy{r:0.00}_{h:0.00}_{seg}_{bevel:0.00}";
            if (cache.TryGetValue(key, out var me)) return me;
            const float scale = 0.25f;
            var V=new List<Vector3>();var Nn=new List<Vector3>();var UV=new List<Vector2>();var Tri=new List<int>();
            // Side UVs run along arc length, so texture density matches the caps. With r = 0.5 the
            // seam column has u = 3.14 × 0.25 ≈ 0.785.
            float cir = 2f*Mathf.PI*r;

            // The side band stops short of the top by the chamfer width; the
            // top cap then shrinks to radius r-b.
            float b = Mathf.Min(bevel, Mathf.Min(r*0.4f, h*0.4f));
            float[] sideYS = b>0 ? new[]{0f, h-b} : new[]{0f, h};
            // seg + 1 columns: the last repeats the first position with u = cir, so the texture
            // wraps without a stretched seam.
            for (int i=0;i<=seg;i++)
            {
                float a=(i/(float)seg)*Mathf.PI*2f;
                Vector3 d=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                foreach (float y in sideYS) {
                    V.Add(d*r+Vector3.up*y); Nn.Add(d); UV.Add(new Vector2(i/(float)seg*cir, y)*scale);
                }
            }
            for (int i=0;i<seg;i++)
            {
                // Each column adds exactly two vertices, bottom then top, so the next column
                // starts at v + 2.
                int v=i*2;
                Tri.AddRange(new[]{v,v+1,v+2, v+1,v+3,v+2});
            }
            // bevel band around the top edge only (diagonal normals)
            float endR = r;
            if (b > 0)
            {
                int start = V.Count;
                for (int i=0;i<=seg;i++)
                {
                    float a=(i/(float)seg)*Mathf.PI*2f;
                    Vector3 d=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                    // The band drops b radially and rises b vertically, so this 45° normal is
                    // perpendicular to it for any b.
                    Vector3 tn=(d+Vector3.up).normalized;
                    V.Add(d*r+Vector3.up*(h-b)); Nn.Add(tn); UV.Add(new Vector2(i/(float)seg*cir, h-b)*scale);
                    V.Add(d*(r-b)+Vector3.up*h); Nn.Add(tn); UV.Add(new Vector2(i/(float)seg*cir, h)*scale);
                }
                for (int i=0;i<seg;i++)
                {
                    int v = start + i*2;
                    Tri.AddRange(new[]{v,v+1,v+2, v+1,v+3,v+2});
                }
                endR = r-b;
            }
            // caps
            for (int cap=0; cap<2; cap++)
            {
                // Only the top edge is chamfered, so the bottom cap keeps the full radius.
                float y = cap==0?0f:h;
                float rr = cap==0?r:endR;
                int baseV=V.Count;
                Vector3 cn = cap==0?Vector3.down:Vector3.up;
                // Each cap is a centre vertex plus seg + 1 rim vertices fanned around it.
                V.Add(new Vector3(0,y,0)); Nn.Add(cn); UV.Add(Vector2.zero);
                for (int i=0;i<=seg;i++)
                {
                    float a=(i/(float)seg)*Mathf.PI*2f;
                    var p=new Vector3(Mathf.Cos(a)*rr, y, Mathf.Sin(a)*rr);
                    V.Add(p); Nn.Add(cn); UV.Add(new Vector2(p.x,p.z)*scale);
                }
                for (int i=0;i<seg;i++)
                {
                    // bottom cap faces down, top cap faces up
                    if (cap==0) Tri.AddRange(new[]{baseV, baseV+1+i, baseV+2+i});
                    else Tri.AddRange(new[]{baseV, baseV+2+i, baseV+1+i});
                }
            }
            me=new Mesh(); me.name=key;
            me.SetVertices(V); me.SetNormals(Nn); me.SetUVs(0,UV); me.SetTriangles(Tri,0);
            me.RecalculateBounds(); me.RecalculateTangents();
            cache[key]=me;
            return me;
        }

        // ───────────────────────── detail helpers ─────────────────────────

        /// Detail object = mesh + the site's material.
        static GameObject Obj(string name, Transform p, Mesh mesh, Material m, Vector3 pos, Vector3 euler)
        {
            var go = Kit.MeshObj(name, p, mesh, m);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            return go;
        }

        /// A beveled box. `centre` is the box's geometric centre. `bevel` = the chamfer width.
        public static GameObject Box(Transform p, Vector3 centre, Vector3 size, Material m,
            float bevel = .08f, Vector3 euler = default)
        { return Obj("box", p, BevelBoxMesh(size, bevel), m, centre, euler); }

        /// Cylinder anchored at its bottom cap, up +Y.
        public static GameObject Cyl(Transform p, Vector3 bottom, float r, float h, Material m,
            float bevel = .05f, Vector3 euler = default, int seg = 32)
        { return Obj("cyl", p, CylMesh(r,h,seg,bevel), m, bottom, euler); }

        /// A straight, unbeveled pipe from a→b.
        public static GameObject Pipe(Transform p, Vector3 a, Vector3 b, float r, Material m, int seg=14)
        {
            var dir=b-a; float L=dir.magnitude;
            // Segments shorter than 0.001 return null; callers must allow for that.
            if (L<.001f) return null;
            // CylMesh grows from its origin along +Y, so this rotation and position make it span
            // a→b.
            var rot=Quaternion.FromToRotation(Vector3.up, dir/L);
            var go=Kit.MeshObj("pipe", p, CylMesh(r,L,seg,0), m);
            go.transform.localPosition=a; go.transform.localRotation=rot;
            return go;
        }

        /// A multi-segment pipe run with a ball elbow at each bend point.
        public static void PipeRun(Transform p, Material m, float r, params Vector3[] pts)
        {
            for (int i = 0; i < pts.Length - 1; i++)
            {
                Pipe(p, pts[i], pts[i + 1], r, m);
                // Every segment end gets a ball, including the final endpoint but not the first.
                Kit.Ball(p, pts[i + 1], r * 2.3f, m).name = "elbow";
                // Collar ring at the middle of each segment so the run
                // isn't a featureless tube.
                Vector3 mid = Vector3.Lerp(pts[i], pts[i + 1], .5f);
                Vector3 dir = (pts[i + 1] - pts[i]).normalized;
                // The collar is 0.12 long at 1.45× the pipe radius. A zero-length segment yields
                // zero dir, and both Pipe calls return null.
                Pipe(p, mid - dir * .06f, mid + dir * .06f, r*1.45f, Surf.Trim, 12);
            }
        }

        public static void Railing(Transform p, Vector3 a, Vector3 b, float h = 1.05f)
        {
            float L = (b - a).magnitude;
            // Posts are at most 1.6 apart, with at least 2, so posts − 1 is never zero. L = 5
            // gives 5 posts spaced 1.25.
            int posts = Mathf.Max(2, Mathf.CeilToInt(L / 1.6f) + 1);
            var hazard = Surf.Hazard;
            // vertical standoffs
            for (int i = 0; i < posts; i++)
            {
                Vector3 v = Vector3.Lerp(a, b, i / (float)(posts - 1));
                Pipe(p, v, v + Vector3.up * h, .035f, Surf.Trim, 8);
            }
            // top rail in the hazard colour
            Pipe(p, a + Vector3.up * h, b + Vector3.up * h, .04f, hazard, 8);
            // mid rail
            Pipe(p, a + Vector3.up * h*.5f, b + Vector3.up * h*.5f, .03f, Surf.Trim, 8);
        }

        /// Grating catwalk between two points (A → B). `width` = catwalk width (perpendicular).
        /// Railings on both sides and support posts underneath.
        public static void Catwalk(Transform p, Vector3 a, Vector3 b, float width = 1.2f)
        {
            Vector3 d = (b-a); float L=d.magnitude; if (L<.1f) return;
            Vector3 dir = d/L;
            // perp is horizontal and half the width. For a vertical a→b it has zero length, and
            // both railings coincide.
            Vector3 perp = Vector3.Cross(Vector3.up,dir).normalized*width*.5f;
            // grate
            Box(p, (a+b)*.5f, new Vector3(width, .08f, L), Surf.Grate, .01f).transform.localRotation =
                Quaternion.LookRotation(dir);
            // railings both sides
            Railing(p, a + perp, b + perp, 1.05f);
            Railing(p, a - perp, b - perp, 1.05f);
            // underside support posts (every ~3m)
            int n = Mathf.Max(2, Mathf.CeilToInt(L/3f));
            for (int i=0;i<n;i++)
            {
                Vector3 c = Vector3.Lerp(a,b,(i+.5f)/n);
                // Posts are skipped when the point is 0.3 or less above zero in p's local space,
                // and always reach down to −0.5.
                if (c.y>.3f) Pipe(p, new Vector3(c.x,-.5f,c.z), c, .06f, Surf.Trim, 8);
            }
        }

        /// Rung ladder attached to a wall face.
        public static void Ladder(Transform p, Vector3 bottom, float h, Vector3 outward)
        {
            // Rails are 0.44 apart, side by side across the wall face.
            Vector3 rails = Vector3.Cross(Vector3.up, outward).normalized*.22f;
            Pipe(p, bottom+rails, bottom+rails+Vector3.up*h, .025f, Surf.Trim, 6);
            Pipe(p, bottom-rails, bottom-rails+Vector3.up*h, .025f, Surf.Trim, 6);
            // The first rung is at 0.3 and rungs are 0.35 apart while below h; h = 3 gives 8
            // rungs.
            for (float y=.3f;y<h;y+=.35f)
                Pipe(p, bottom-rails+Vector3.up*y, bottom+rails+Vector3.up*y, .02f, Surf.Trim, 6);
        }

        /// A vent louvre grille (angled horizontal slats on a plate), like fresh-air intakes.
        public static void Vent(Transform p, Vector3 centre, Vector3 size, Vector3 euler=default)
        {
            var g=Kit.Node("vent", p, centre); g.transform.localRotation=Quaternion.Euler(euler);
            Box(g.transform, Vector3.zero, size, Surf.Trim, .03f);
            // At least 3 slats keeps slats − 1 nonzero. size.y = 0.5 gives 4 slats spaced 0.133
            // over the middle 80%.
            int slats = Mathf.Max(3, Mathf.RoundToInt(size.y/.12f));
            for (int i=0;i<slats;i++)
            {
                float y = -size.y*.4f + i*(size.y*.8f/(slats-1));
                // Slats sit 0.01 in front of the +Z face and are tilted 25° about X.
                Box(g.transform, new Vector3(0,y,size.z*.5f+.01f), new Vector3(size.x*.88f,.03f,.04f), Surf.Rubber, .005f, new Vector3(25,0,0));
            }
        }

        /// Structural truss between two points.
        public static void Truss(Transform p, Vector3 a, Vector3 b, float w, Material m)
        {
            Vector3 d=b-a; float L=d.magnitude; if (L<.1f) return;
            Vector3 dir=d/L;
            // Near-vertical runs switch the reference axis so the cross product cannot collapse to
            // zero.
            Vector3 u=Vector3.Cross(dir, Mathf.Abs(dir.y)>.9f?Vector3.right:Vector3.up).normalized*w*.5f;
            // u and v are perpendicular, each of length w/2, so the four chords sit on the corners
            // of a w × w square.
            Vector3 v=Vector3.Cross(dir,u).normalized*w*.5f;
            // 4 chord members
            Vector3[] ch={u+v, u-v, -u-v, -u+v};
            foreach (var c in ch) Pipe(p, a+c, b+c, w*.06f, m, 6);
            // diagonal cross-ties roughly every w
            int divs=Mathf.Max(1, Mathf.RoundToInt(L/w));
            for (int i=0;i<divs;i++)
            {
                Vector3 p0 = a + dir*(L*(i/(float)divs));
                Vector3 p1 = a + dir*(L*((i+1)/(float)divs));
                for (int s=0;s<4;s++)
                {
                    Pipe(p, p0+ch[s], p1+ch[(s+1)%4], w*.04f, m, 5);
                    // Rings are added only at the far end of each bay, so there is none at a.
                    Pipe(p, p1+ch[s], p1+ch[(s+1)%4], w*.04f, m, 5);
                }
            }
        }

        /// A streetlamp mounted at the given point, with a
        /// light pool on the ground and an optional spot light.
        public static void Lamp(Transform p, Vector3 pos, Vector3 outward, SiteId site, bool realLight = true)
        {
            var lamp = Kit.Node("lamp", p, pos);
            // The head faces outward, tilted 35° downward.
            lamp.transform.localRotation = Quaternion.LookRotation(outward) * Quaternion.Euler(35,0,0);
            Box(lamp.transform, Vector3.zero, new Vector3(.45f,.18f,.3f), Surf.Trim, .03f);
            Box(lamp.transform, new Vector3(0,-.07f,.02f), new Vector3(.36f,.05f,.22f), Mats.Emissive(Color.white, new Color(1f,.92f,.8f), 3f, "lamplens"), .01f).GetComponent<MeshRenderer>().shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            // porch light pool — bake the lit circle onto the ground
            var flatOut = outward.normalized;
            // y is zeroed after normalising, so a tilted outward shortens the offset: (0, −1, 1)
            // puts the pool 1.84 out instead of 2.6.
            flatOut.y = 0f;
            var groundOut = new Vector3(pos.x,0,pos.z) + flatOut*2.6f;
            LightPool(p, groundOut, 7f, site);
            // The ground pool is laid even when no real light is wanted.
            if (!realLight) return;
            var so=new GameObject("lamplight");
            so.transform.SetParent(lamp.transform,false);
            so.transform.localPosition=new Vector3(0,-.15f,.1f);
            so.transform.localRotation=Quaternion.Euler(60,0,0);
            var l=so.AddComponent<Light>();
            // Intensity starts at 0; NightLight drives it from here on.
            l.type=LightType.Spot; l.range=14f; l.spotAngle=95f; l.intensity=0; l.color=new Color(1,.90f,.78f);
            l.shadows=LightShadows.None;
            so.AddComponent<NightLight>().site=site;
        }

        /// Decal-style blob shadow under a node — a soft circle pressed to the ground.
        static Material blobMat;
        public static void Blob(Transform p, float size, Site hug=null)
        {
            // One shared blob material is created on first use.
            if (blobMat==null) blobMat=Kit.GlowMat(new Color(0f,0f,0f,.45f), false);
            var g=Kit.Flat("blob", p, new Vector3(0,.05f,0), size, blobMat, false);
            if (hug!=null) g.AddComponent<GroundHug>().site=hug;
        }

        /// Lays a warm light pool onto the ground at `groundPos` — used
        /// for doorway / lamp porch lights so the ground reads as lit, not dark.
        public static void LightPool(Transform p, Vector3 groundPos, float size, SiteId site)
        {
            var pool=Kit.Flat("lightpool", p, groundPos+Vector3.up*.07f, size, BuildingVisuals.PoolMat(site), false);
            BuildingVisuals.RegisterPool(site, pool.GetComponent<MeshRenderer>());
            // Pools placed under a site's root are lifted onto that site's
            // surface (and at least a little above the parent).
            var site_=GameManager.I!=null?GameManager.I.Site(site):null;
            if (site_!=null && site_.root!=null && p.IsChildOf(site_.root))
            {
                float gy=site_.SurfaceTop(pool.transform.position, size*.45f, true);
                // The pool is lifted to at least 0.05 above the surface and 0.18 above the parent;
                // it is only ever raised.
                float lift=Mathf.Max(gy+.05f, p.position.y+.18f);
                pool.transform.position=new Vector3(pool.transform.position.x,Mathf.Max(pool.transform.position.y,lift),pool.transform.position.z);
            }
        }

        /// Sprinkles small "greeble" detail — crates, vents, cylinders — so a
        /// site reads as "lived in" instead of a flat featureless plane.
        /// Deterministic in seed. Greeble count scales with area.
        public static void Greebles(Transform p, Vector3 centre, Vector2 area, int seed, SiteId site)
        {
            var r = new System.Random(seed);
            // Count is area/5 clamped to 2..9; a 6 × 4 area gives round(4.8) = 5.
            int count = Mathf.Clamp(Mathf.RoundToInt(area.x*area.y/5f), 2, 9);
            for (int i=0;i<count;i++)
            {
                float u = ((float)r.NextDouble()-.5f)*area.x*.8f;
                float v = ((float)r.NextDouble()-.5f)*area.y*.8f;
                Vector3 at = centre + new Vector3(u,0,v);
                int kind = r.Next(5);
                switch(kind)
                {
                    case 0: // shipping pallet stack
                        Box(p, at+Vector3.up*.3f, new Vector3(.9f,.6f,.7f), Surf.HullLight, .05f);
                        Cyl(p, at+new Vector3(0,.6f,0), .28f, .05f, Surf.Rubber, 0f);
                        break;
                    case 1: // vent box
                        // This case draws one more random number than the others, so changing the
                        // draw order or adding draws shifts every later greeble for the same seed.
                        Vent(p, at+Vector3.up*.25f, new Vector3(.7f,.5f,.5f), new Vector3(0,r.Next(4)*90,0));
                        break;
                    case 2: // safety beacon pole
                        Pipe(p, at, at+Vector3.up*1.8f, .03f, Surf.Trim, 6);
                        Kit.Ball(p, at+Vector3.up*1.85f, .12f, Mats.Emissive(RH.Red, RH.Red, 4f, "beacon_red")).AddComponent<Blinker>();
                        break;
                    case 3: // battery module on a steel pad
                        Box(p, at+Vector3.up*.2f, new Vector3(1.2f,.4f,.5f), Surf.HullDark, .04f);
                        break;
                    default: // fuel / gas canister
                        Cyl(p, at, .25f, .5f, Surf.Steel, .03f, default, 32);
                        break;
                }
            }
        }

        /// Flat-shaded mesh builder: every triangle gets its own vertices,
        /// wound to face away from a given centre, with box-projected UVs.
        class MB
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector3> n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();
            public float uvScale = 0.25f;

            public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 centre)
            {
                Vector3 nrm = Vector3.Cross(b-a, c-a);
                // Winding is flipped so the normal points away from centre. This only gives
                // outward faces for shapes that are convex around centre, so callers' vertex order
                // does not matter.
                if (Vector3.Dot(nrm, (a+b+c)/3f - centre) < 0f)
                {
                    var tmp=b; b=c; c=tmp;
                    nrm=-nrm;
                }
                nrm.Normalize();
                int start=v.Count;
                v.Add(a); v.Add(b); v.Add(c);
                n.Add(nrm); n.Add(nrm); n.Add(nrm);
                uv.Add(Proj(a,nrm)); uv.Add(Proj(b,nrm)); uv.Add(Proj(c,nrm));
                t.Add(start); t.Add(start+1); t.Add(start+2);
            }

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 centre)
            {
                Tri(a, b, c, centre);
                Tri(a, c, d, centre);
            }

            Vector2 Proj(Vector3 p, Vector3 nn)
            {
                float ax=Mathf.Abs(nn.x), ay=Mathf.Abs(nn.y), az=Mathf.Abs(nn.z);
                // Projects onto the plane of the dominant normal axis; ties go to X, then Y.
                Vector2 q = ax>=ay && ax>=az ? new Vector2(p.z,p.y)
                          : ay>=az ? new Vector2(p.x,p.z)
                          : new Vector2(p.x,p.y);
                return q*uvScale;
            }

            public Mesh Build(string name)
            {
                var mesh=new Mesh(); mesh.name=name;
                // Above 65000 vertices, 32-bit indices are needed because 16-bit indices stop at
                // 65535.
                if (v.Count>65000) mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0,uv); mesh.SetTriangles(t,0);
                mesh.RecalculateBounds(); mesh.RecalculateTangents();
                return mesh;
            }
        }
    }

    /// Keeps a small Node sitting on the site's walkable surface (e.g. blob decals).
    public class GroundHug : MonoBehaviour
    {
        public Site site;
        public float lift = .04f;
        void LateUpdate()
        {
            if (site==null) return;
            Vector3 p=transform.position;
            // Only the world Y is changed, every LateUpdate.
            float top=site.SurfaceTop(p,false);
            p.y=top+lift;
            transform.position=p;
        }
    }

    /// Night-time fill light: only the nearest Budget lights in the currently
    /// viewed site may fade in, chosen once per frame; the rest fade out.
    public class NightLight : MonoBehaviour
    {
        public SiteId site;
        public float maxIntensity = 5f;
        public const int Budget = 8;
        static readonly System.Collections.Generic.List<NightLight> all = new System.Collections.Generic.List<NightLight>();
        static readonly System.Collections.Generic.HashSet<NightLight> allowed = new System.Collections.Generic.HashSet<NightLight>();
        static int lastFrame = -1;
        Light l;
        float cur;
        float dist;
        void OnEnable() { all.Add(this); }
        /// <summary>
        /// Leaving the allowed set as well keeps a disabled light from holding a budget slot until
        /// the next rebuild.
        /// </summary>
        void OnDisable() { all.Remove(this); allowed.Remove(this); }
        void Start()
        {
            l = GetComponent<Light>();
            if (l==null) return;
            RP.Setup(l,false);
            l.intensity=0f;
            l.enabled=false;
        }

        static void Choose()
        {
            // Whichever light updates first each frame rebuilds the allowed set, and the rest
            // reuse it. With no GameManager or rig the set stays empty, so every light fades out.
            if (lastFrame==Time.frameCount) return;
            lastFrame=Time.frameCount;
            allowed.Clear();
            var gm=GameManager.I;
            if (gm==null || gm.rig==null) return;
            var focus=gm.rig.Focus;
            var temp=new System.Collections.Generic.List<NightLight>();
            foreach (var n in all)
            {
                // Null entries and lights outside the viewed site are skipped. Squared distance is
                // enough for ordering.
                if (n==null || n.site!=gm.View) continue;
                n.dist=(n.transform.position-focus).sqrMagnitude;
                temp.Add(n);
            }
            temp.Sort((a,b)=>a.dist.CompareTo(b.dist));
            for (int i=0;i<temp.Count && i<Budget;i++) allowed.Add(temp[i]);
        }

        void Update()
        {
            if (l==null || GameManager.I==null) return;
            Choose();
            // The target ramps from 0 at Night 0.3 to full at Night 0.8; Night 0.55 gives 0.5 × 5
            // = 2.5.
            float target = allowed.Contains(this)
                ? Mathf.Clamp01((GameManager.I.Night(site)-.3f)*2f)*maxIntensity
                : 0f;
            // MoveTowards at 6 per unscaled second takes a light from 0 to the default 5 in about
            // 0.83 s, and pausing the game does not stop the fade.
            cur=Mathf.MoveTowards(cur,target,Time.unscaledDeltaTime*6f);
            RP.SetIntensity(l,cur);
            // Below 0.02 the light is switched off instead of drawn dim.
            l.enabled=cur>0.02f;
        }
    }
}
