/*
 * Turns a BuildingDef into a GameObject model made of procedural primitives, one shape recipe per
 * style, unless a prefab exists under Resources/Buildings with the def's id. The windows and pools
 * dictionaries hold one shared material per site, so SetNight can retint every building on a site
 * at once; RegisterPool adds renderers that SetNight later switches on and off. Build draws the
 * chosen style first. It then turns off shadows on emissive parts, merges static primitives that
 * share a material through Combine, removes renderers with broken bounds, and last calls Age for
 * HDRP weathering. The shadow pass must run before Combine, because Combine copies each part's
 * shadow setting onto the merged mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    /// <summary>
    /// Procedural structure models, one per building style. Emissive
    /// grow-lights glow, warm windows come on at dusk.
    /// </summary>
    public static class BuildingVisuals
    {
        /// <summary>
        /// One window material per site, made lazily and shared by every module, tower and petal
        /// that asks for it. Because it is a single object, one SetEmission call in SetNight
        /// relights all windows on that site, and Combine can merge every pane into one mesh.
        /// </summary>
        static readonly Dictionary<SiteId, Material> windows = new Dictionary<SiteId, Material>();
        /// <summary>
        /// Returns the cached window material for the site, or creates and caches it on first
        /// request.
        /// </summary>
        public static Material Window(SiteId s)
        {
            // A cache miss builds the material; later calls return the same instance.
            if (!windows.TryGetValue(s, out var m))
            {
                // Mars gets a warm amber tint; every other site, the Moon included, gets a cool
                // blue-white.
                var wc = s == SiteId.Mars ? new Color(1f, 0.75f, 0.45f) : new Color(0.75f, 0.9f, 1f);
                // The 1.2 intensity set here is only a starting value; SetNight overwrites the
                // emission each time it runs.
                m = Mats.Emissive(new Color(0.1f, 0.12f, 0.15f), wc, 1.2f);
                m.SetFloat("_Smoothness", 0.95f);
                windows[s] = m;
            }
            return m;
        }
        /// <summary>
        /// Per-site glow material, read and retinted by SetNight.
        /// </summary>
        static readonly Dictionary<SiteId, Material> pools = new Dictionary<SiteId, Material>();
        /// <summary>
        /// Renderers added through RegisterPool, kept per site so SetNight can toggle them as a
        /// group.
        /// </summary>
        static readonly Dictionary<SiteId, List<Renderer>> poolRenderers = new Dictionary<SiteId, List<Renderer>>();
        /// <summary>Grow-light / lamp-bar renderers register so night can turn them off.</summary>
        public static void RegisterPool(SiteId s, Renderer r)
        {
            // The first registration for a site creates its list. Nothing filters duplicates, so a
            // renderer registered twice is simply set to the same enabled state twice.
            if (!poolRenderers.TryGetValue(s, out var l)) poolRenderers[s] = l = new List<Renderer>();
            l.Add(r);
        }
        /// <summary>
        /// Unity's overloaded == makes a destroyed material compare equal to null, so a cached
        /// entry that was destroyed is rebuilt instead of returned.
        /// </summary>
        public static Material PoolMat(SiteId s)
        {
            if (!pools.TryGetValue(s, out var m) || m == null)
            {
                // Alpha starts at 0, so the pool stays invisible until SetNight raises it.
                m = Kit.GlowMat(new Color(1, 0.88f, 0.72f, 0), true);
                pools[s] = m;
            }
            return m;
        }
        /// <summary>Device day/night visibility: 0 in daylight, 1 in night.</summary>
        public static void SetNight(SiteId s, float night)
        {
            // PoolMat is called first so the material exists even when SetNight runs before any
            // building has asked for it.
            var m = PoolMat(s);
            // The Mars pool is slightly warmer than the default tint that PoolMat starts with.
            var warm = s == SiteId.Mars ? new Color(1f, 0.75f, 0.5f) : new Color(1f, 0.88f, 0.72f);
            // Alpha stays 0 up to night 0.2, then rises steeply and caps at 0.4. For night 0.5:
            // (0.3 * 1.6) = 0.48, times 0.4 = 0.192. Any night of 0.825 or more clamps to 1 and
            // gives 0.4.
            var a = Mathf.Clamp01((night - 0.2f) * 1.6f) * 0.4f;
            warm.a = a;
            // Both property names are set so the tint applies whether the shader reads _BaseColor,
            // as the render pipeline Lit shaders do, or _Color, as the Built-in Standard shader
            // does.
            m.SetColor("_BaseColor", warm);
            m.SetColor("_Color", warm);
            // Fully night-gated so daytime screens don't see the pink plane
            if (poolRenderers.TryGetValue(s, out var l))
            {
                // Buildings that were destroyed leave dead entries behind; pruning them first
                // keeps the loop from touching destroyed renderers.
                l.RemoveAll(r => r == null);
                // The 0.005 threshold is crossed at night just above about 0.208. Below that,
                // renderers are turned off entirely instead of drawing at near-zero alpha.
                foreach (var r in l) r.enabled = (a > 0.005f);
            }
            // Building windows (warm Mars / cool Moon)
            var w = Window(s);
            var wm = s == SiteId.Mars ? new Color(1f, 0.75f, 0.45f) : new Color(0.75f, 0.9f, 1f);
            // Mathf.Lerp clamps night to the range 0 to 1, so the emission scale runs from 0.6 by
            // day to 4.5 at full night. For example, night 0.5 gives 2.55.
            Mats.SetEmission(w, wm * Mathf.Lerp(0.6f, 4.5f, night));
        }
        /// <summary>
        /// Shorthand for a lit material with the given metallic and smoothness. The key string is
        /// passed as the last argument to Mats.Lit.
        /// </summary>
        static Material M(string key, Color c, float met, float sm) { return Mats.Lit(c, met, sm, null, key); }
        /// <summary>
        /// These are expression-bodied properties, so every read calls into Mats again with the
        /// same key.
        /// </summary>
        static Material GlassM => Mats.Glass(new Color(0.6f, 0.85f, 1f, 0.22f), 0.97f, "domeglass");
        static Material Plant => Mats.Emissive(new Color(0.15f, 0.6f, 0.2f), new Color(0.3f, 1f, 0.35f), 1.2f, "plants");
        static Material HotM => Mats.Emissive(new Color(0.6f, 0.2f, 0.05f), new Color(1f, 0.4f, 0.1f), 3f, "heatcoil");
        /// <summary>
        /// The key includes the colour's text, so each beacon colour gets its own key. The shadow
        /// pass in Build picks out emissive parts by a material name starting with "beacon", so
        /// that check relies on the material being named after this key.
        /// </summary>
        static Material Beacon(Color c) { return Mats.Emissive(c, c, 4f, "beacon" + c.ToString()); }
        /// <summary>
        /// The key embeds the site, so each site gets a separate accent entry coloured by
        /// RH.SiteAccent.
        /// </summary>
        static Material Accent(SiteId s) { return M("accent" + s, RH.SiteAccent(s), 0.3f, 0.5f); }
        /// <summary>
        /// Every branch returns Surf.HullLight, so all sites currently share the same main wall
        /// material.
        /// </summary>
        static Material Skin(SiteId s)
        {
            return s == SiteId.Mars ? Surf.HullLight : (s == SiteId.Moon ? Surf.HullLight : Surf.HullLight);
        }
        /// <summary>
        /// Mars gets the warm secondary hull; every other site gets the dark one. This is used for
        /// seams and, outside HDRP, for roof slabs.
        /// </summary>
        static Material Second(SiteId s) { return s == SiteId.Mars ? Surf.HullWarm : Surf.HullDark; }
        /// <summary>
        /// Ground colour for spoil heaps and rocks: red-brown on Mars, grey on the Moon, tan
        /// anywhere else. It is fully rough and non-metallic.
        /// </summary>
        static Material Dirt(SiteId s)
        {
            return M("dirt" + s, s == SiteId.Mars ? new Color(0.5f, 0.24f, 0.13f) : s == SiteId.Moon ? new Color(0.4f, 0.4f, 0.41f) : new Color(0.55f, 0.45f, 0.33f), 0f, 0.1f);
        }

        // ---------- common parts ----------
        static void Plinth(Transform t, float W, float L, SiteId site, bool bollards = true)
        {
            // The slab is centred at y -0.45 and is 1.1 tall, so it spans -1.0 to 0.1. Most of it
            // sits below the origin and its top stands 0.1 proud, inset to 94% of the footprint.
            KitPro.Box(t, new Vector3(0, -0.45f, 0), new Vector3(W * 0.94f, 1.1f, L * 0.94f), Surf.Concrete, 0.12f);
            // A hazard stripe along the front (-z) edge. Its 0.11 centre lifts it just above the
            // slab top at 0.1 so the two surfaces don't flicker against each other.
            KitPro.Box(t, new Vector3(0, 0.11f, -L * 0.47f + 0.12f), new Vector3(W * 0.9f, 0.04f, 0.2f), Surf.Hazard, 0.01f);
            // Styles that pass false keep the plain slab with no corner posts.
            if (!bollards) return;
            // Corner bollards with safety beacons
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                {
                    // Posts sit 0.25 inside the slab's half-extent on each axis. With W = 8 this
                    // gives 8 * 0.47 - 0.25 = 3.51, so posts stand at x = ±3.51.
                    var p = new Vector3(sx * (W * 0.47f - 0.25f), 0.1f, sz * (L * 0.47f - 0.25f));
                    KitPro.Cyl(t, p, 0.11f, 0.7f, Surf.Hazard, 0.03f, new Vector3(), 12);
                    // Beacon balls sit 0.72 above each post base and are kept out of the shadow
                    // pass.
                    Kit.Ball(t, p + Vector3.up * 0.72f, 0.14f, Beacon(RH.Gold)).GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
        }
        /// <summary>A structure 'module': body block + parapet + door + window band.</summary>
        static Transform Module(Transform t, Vector3 bottom, Vector3 size, Material wall, SiteId site, int seed, bool windows = true, bool door = true, bool roof = true)
        {
            // All parts are placed relative to this node, whose origin is the module's bottom
            // centre.
            var g = Kit.Node("module", t, bottom).transform;
            // body
            KitPro.Box(g, new Vector3(0, size.y / 2f, 0), size, wall, 0.18f);
            // base trim ring
            KitPro.Box(g, new Vector3(0, 0.2f, 0), new Vector3(size.x + 0.12f, 0.4f, size.z + 0.12f), Surf.HullDark, 0.06f);
            // roof slab
            KitPro.Box(g, new Vector3(0, size.y + 0.1f, 0), new Vector3(size.x + 0.1f, 0.22f, size.z + 0.1f), RP.HD ? Surf.Roof : Second(site), 0.08f);
            // Splits the width into panels of about 2.2 units, with at least one. Example: size.x
            // = 4.96 (an 8-wide footprint at 0.62) gives round(2.25) = 2 panels, so one seam at x
            // = 0.
            int panels = Mathf.Max(1, Mathf.RoundToInt(size.x / 2.2f));
            // Vertical panel seams on front/back
            for (int i = 1; i < panels; i++)
            {
                // Seams go only on inner panel boundaries, because the loop starts at 1 and stops
                // before panels. The outer edges get none.
                float x = -size.x / 2f + i * size.x / panels;
                // Front (-z) and back (+z) seams stand 0.05 proud of the faces and cover 92% of
                // the body height.
                KitPro.Box(g, new Vector3(x, size.y / 2f, -size.z / 2f - 0.05f), new Vector3(0.16f, size.y * 0.92f, 0.12f), Second(site), 0.03f);
                KitPro.Box(g, new Vector3(x, size.y / 2f, size.z / 2f + 0.05f), new Vector3(0.16f, size.y * 0.92f, 0.12f), Second(site), 0.03f);
            }
            // Window band on the front face
            if (windows && size.y > 2.2f)
            {
                var wm = Window(site);
                // The band sits at two thirds of the height but never closer than 0.9 to the top.
                // A 4.2-tall module gives min(2.772, 3.3) = 2.772; a 2.6-tall one gives min(1.716,
                // 1.7) = 1.7.
                float wy = Mathf.Min(size.y * 0.66f, size.y - 0.9f);
                for (int i = 0; i < panels; i++)
                {
                    // Each pane is centred in its panel.
                    float x = -size.x / 2f + (i + 0.5f) * size.x / panels;
                    // The pane leaves 0.3 of wall each side. Panels narrower than 1.0 would give a
                    // pane under 0.4 and are skipped. Example: size.x = 3 gives 1 panel and a
                    // 2.4-wide pane.
                    float ww = size.x / panels - 0.6f;
                    if (ww < 0.4f) continue;
                    KitPro.Box(g, new Vector3(x, wy, -size.z / 2f - 0.02f), new Vector3(ww, 0.55f, 0.06f), wm, 0.02f);
                    // A dark hood sits just above each pane, a little wider and deeper than the
                    // glass.
                    KitPro.Box(g, new Vector3(x, wy + 0.34f, -size.z / 2f - 0.08f), new Vector3(ww + 0.1f, 0.08f, 0.16f), Surf.HullDark, 0.01f);
                }
            }
            // Door + lamp
            if (door)
            {
                // Door width is 40% of the module width, capped at 1.6. A 3-wide module gets a
                // 1.2-wide door.
                float dw = Mathf.Min(1.6f, size.x * 0.4f);
                // A dark frame 0.3 wider than the door, a steel leaf in front, then an
                // accent-coloured light strip over the top.
                KitPro.Box(g, new Vector3(0, 1.1f, -size.z / 2f - 0.04f), new Vector3(dw + 0.3f, 2.3f, 0.1f), Surf.HullDark, 0.04f);
                KitPro.Box(g, new Vector3(0, 1.05f, -size.z / 2f - 0.09f), new Vector3(dw, 2.0f, 0.04f), Surf.Steel, 0.01f);
                KitPro.Box(g, new Vector3(0, 2.18f, -size.z / 2f - 0.1f), new Vector3(dw, 0.06f, 0.04f), Beacon(RH.SiteAccent(site)), 0.01f);
                // The lamp hangs to the right of the door frame, pointing outward along -z.
                KitPro.Lamp(g, new Vector3(dw * 0.5f + 0.5f, 2.5f, -size.z / 2f - 0.15f), Vector3.back, site, true);
            }
            // Roof clutter is added only when both roof sides exceed 2.4. It is placed at size.y +
            // 0.21, which is the top of the 0.22-thick roof slab centred at size.y + 0.1.
            if (roof && size.x > 2.4f && size.z > 2.4f)
                KitPro.Greebles(g, new Vector3(0, size.y + 0.21f, 0), new Vector2(size.x, size.z), seed, site);
            return g;
        }
        /// <summary>Vertical storage tank standing on four legs with ladder + cap ring.</summary>
        static void TankV(Transform t, Vector3 bottom, float r, float h, Material m, bool ladder, SiteId site)
        {
            // The tank body starts 0.9 above the node origin so its four legs show beneath it.
            var g = Kit.Node("tank", t, bottom).transform;
            // legs
            for (int i = 0; i < 4; i++)
            {
                // Legs sit on the diagonals at 45°, 135°, 225° and 315°, at 75% of the radius.
                float a = i * Mathf.PI / 2 + Mathf.PI / 4;
                KitPro.Box(g, new Vector3(Mathf.Cos(a) * r * 0.75f, 0.5f, Mathf.Sin(a) * r * 0.75f), new Vector3(0.22f, 1f, 0.22f), Surf.HullDark, 0.03f);
            }
            KitPro.Cyl(g, new Vector3(0, 0.9f, 0), r, h, m, 0f, new Vector3(), 36);
            Kit.Dome(g, new Vector3(0, 0.9f + h, 0), r, m, 0.45f);
            // The lower dome is the same dome shape flipped 180° about X, so it caps the underside
            // of the body.
            Kit.Dome(g, new Vector3(0, 0.9f, 0), r, m, 0.3f).transform.localRotation = Quaternion.Euler(180, 0, 0);
            // a couple of horizontal bands for strength
            int bands = Mathf.Max(2, Mathf.RoundToInt(h / 2f));
            for (int i = 1; i < bands; i++)
                KitPro.Cyl(g, new Vector3(0, 0.9f + h * i / bands - 0.06f, 0), r + 0.04f, 0.12f, Surf.HullDark, 0f, new Vector3(), 36);
            if (ladder)
            {
                // The ladder runs up the -z side, just outside the shell, and is a little taller
                // than the body to reach onto the top dome.
                KitPro.Ladder(g, new Vector3(0, 0.9f, -r - 0.12f), h + r * 0.3f, Vector3.back);
                // Only tanks that have a ladder get the red blinking beacon on top.
                Kit.Ball(g, new Vector3(0, 0.9f + h + r * 0.45f, 0), 0.18f, Beacon(RH.Red)).AddComponent<Blinker>();
            }
        }
        /// <summary>Parabolic dish on a pedestal.</summary>
        static void Dish(Transform t, Vector3 pos, float r, float tilt, float spin)
        {
            // The Spinner, when added, goes on this outer node, so the pedestal and the tilted
            // head turn together.
            var g = Kit.Node("dish", t, pos);
            KitPro.Cyl(g.transform, Vector3.zero, 0.12f, 1.2f, Surf.Trim, 0.02f, new Vector3(), 12);
            var head = Kit.Node("head", g.transform, new Vector3(0, 1.2f, 0));
            // The dome is flipped to face up, then tilted back by tilt degrees so the dish looks
            // up at an angle.
            Kit.Dome(head.transform, Vector3.zero, r, Surf.HullLight, 0.32f).transform.localRotation = Quaternion.Euler(180 - tilt, 0, 0);
            // The feed arm follows the dish axis, tilted by the same angle, and reaches to 90% of
            // the radius.
            KitPro.Pipe(head.transform, Vector3.zero, Quaternion.Euler(-tilt, 0, 0) * Vector3.forward * r * 0.9f, 0.03f, Surf.Trim, 6);
            // A spin of zero or less leaves the dish still.
            if (spin > 0) g.AddComponent<Spinner>().speed = spin;
        }

        // ---------- model library override ----------
        /// <summary>If Resources/Buildings/{defId} exists, use it
        /// instead of the hand-built structure, fitted to the footprint.</summary>
        static GameObject CustomModel(BuildingDef d, Transform t)
        {
            // The prefab path is Buildings/ plus the def id, resolved under any Resources folder.
            var src = UnityEngine.Resources.Load<GameObject>("Buildings/" + d.id);
            if (src == null) return null;
            var inst = Object.Instantiate(src, t);
            // Colliders are stripped from the copy. Object.Destroy removes them at the end of the
            // frame, not right away.
            foreach (var pc in inst.GetComponentsInChildren<Collider>()) Object.Destroy(pc);
            var rs = inst.GetComponentsInChildren<Renderer>();
            // A prefab with no renderers is kept as it is, with no fitting.
            if (rs.Length == 0) return inst;
            // Footprint fit + settle on the pad
            var b = rs[0].bounds;
            // The world-space union of every renderer's bounds.
            foreach (var r in rs) b.Encapsulate(r.bounds);
            // A uniform scale that fits 95% of the footprint on whichever of x or z is tighter;
            // height is left unconstrained. Example: an 8 x 6 footprint and a 4 x 4 model give
            // min(7.6 / 4, 5.7 / 4) = 1.425. The 0.01 floor avoids dividing by zero for a model
            // that is flat on one axis.
            float f = Mathf.Min(d.WorldSize.x * 0.95f / Mathf.Max(0.01f, b.size.x), d.WorldSize.z * 0.95f / Mathf.Max(0.01f, b.size.z));
            inst.transform.localScale *= f;
            // Bounds are measured again after scaling, since the world-space renderer bounds
            // changed.
            b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            // Shifts the model so its bounds centre lines up with the parent in x and z and its
            // lowest point rests at the parent's height.
            inst.transform.position += t.position - new Vector3(b.center.x, b.min.y, b.center.z);
            return inst;
        }

        // ---------- per-style structures ----------
        public static GameObject Build(BuildingDef d, Transform parent, SiteId site)
        {
            // Everything built below hangs from this "Visual" node, which Build returns.
            var root = Kit.Node("Visual", parent);
            var t = root.transform;
            // Each footprint unit is one grid cell: a 4 x 3 footprint gives W = 8 and L = 6.
            float W = d.size.x * Grid.Cell, L = d.size.y * Grid.Cell;
            // The materials are looked up once here and reused across the style cases. win is also
            // the material the shadow pass compares against by reference.
            var win = Window(site);
            var skin = Skin(site);
            var trim = Second(site);
            // This seed drives the roof greebles, the quarry rock and the weathering, so the
            // variation follows the def id.
            int seed = d.id.GetHashCode();
            // A prefab replaces the procedural model but still gets a plinth with bollards and the
            // weathering. It skips the shadow pass, the merge and the bounds check.
            if (CustomModel(d, t) != null) { Plinth(t, W, L, site); Age(root, W, L, site, seed); return root; }

            // A style with no case here leaves the root empty apart from the passes that run after
            // the switch.
            switch (d.style)
            {
                case Style.HQ: // central command tower with antennas
                    Plinth(t, W, L, site);
                    // The main block is 62% of the width, shifted left and back to leave room for
                    // the control tower.
                    Module(t, new Vector3(-W * 0.08f, 0, -L * 0.05f), new Vector3(W * 0.62f, 4.2f, L * 0.55f), skin, site, seed);
                    var cz = Kit.Node("ctrl", t, new Vector3(W * 0.27f, 0, L * 0.18f)).transform;
                    // A 6.2-tall shaft, a dark collar on top, a window band within the collar, and
                    // a cap ring. The rooftop dish sits on the cap and turns at speed 12.
                    KitPro.Cyl(cz, Vector3.zero, 1.1f, 6.2f, skin, 0.06f);
                    KitPro.Cyl(cz, new Vector3(0, 6.2f, 0), 1.6f, 1.2f, Surf.HullDark, 0.1f);
                    KitPro.Cyl(cz, new Vector3(0, 6.35f, 0), 1.62f, 0.8f, win, 0f);
                    KitPro.Cyl(cz, new Vector3(0, 7.4f, 0), 1.75f, 0.18f, trim, 0.05f);
                    Dish(cz, new Vector3(0, 7.6f, 0), 1.3f, 35, 12);
                    // A thin mast on the cap reaches to 10.5 and carries a red blinker.
                    KitPro.Pipe(cz, new Vector3(0.9f, 7.6f, 0.6f), new Vector3(0.9f, 10.5f, 0.6f), 0.04f, Surf.Trim, 14);
                    Kit.Ball(cz, new Vector3(0.9f, 10.6f, 0.6f), 0.22f, Beacon(RH.Red)).AddComponent<Blinker>();
                    // The catwalk starts at the module's right face (-0.08W + 0.31W, half of the
                    // 0.62W width) just above the 4.2 roof. It ends at the tower shaft's surface,
                    // 1.1 short of the tower centre.
                    KitPro.Catwalk(t, new Vector3(-W * 0.08f + W * 0.31f, 4.4f, -L * 0.05f), new Vector3(W * 0.27f - 1.1f, 4.4f, L * 0.18f), 1f);
                    KitPro.Box(t, new Vector3(-W * 0.38f, 0.9f, L * 0.32f), new Vector3(1.6f, 1.8f, 1.2f), Surf.HullDark, 0.06f);
                    KitPro.Vent(t, new Vector3(-W * 0.38f, 0.9f, L * 0.32f - 0.65f), new Vector3(1.2f, 1.2f, 0.1f));
                    break;
                case Style.Solar: // CSP: reflector trough rows
                    // This style uses a thin slab instead of a plinth, so there are no bollards.
                    KitPro.Box(t, new Vector3(0, 0.08f, 0), new Vector3(W * 0.95f, 0.16f, L * 0.95f), Surf.Concrete, 0.04f);
                    int rows = d.size.y;
                    // Because L = size.y * Grid.Cell, every row is one cell deep whatever the
                    // footprint. A depth of 0 draws no rows.
                    float rh = L / rows;
                    for (int i = 0; i < rows; i++)
                    {
                        // The centre of row i. With rh = 2 and L = 6, rows sit at z = -2, 0 and 2.
                        float z = -L * 0.5f + (i + 0.5f) * rh;
                        // Three pylons + trough arm
                        for (int q = 0; q < 3; q++)
                            KitPro.Cyl(t, new Vector3((q - 1) * W * 0.35f, 0.16f, z), 0.07f, 0.95f, Surf.Steel, 0f, new Vector3(), 10);
                        KitPro.Pipe(t, new Vector3(-W * 0.45f, 1.1f, z), new Vector3(W * 0.45f, 1.1f, z), 0.06f, Surf.Steel);
                        var trough = Kit.Node("panel", t, new Vector3(0, 1.2f, z));
                        // Each trough node is tilted 28° about X so the panel faces up and back.
                        trough.transform.localRotation = Quaternion.Euler(-28, 0, 0);
                        // The panel fills 82% of the row depth; the two steel rails below sit at
                        // ±0.41 rh, on its edges.
                        KitPro.Box(trough.transform, Vector3.zero, new Vector3(W * 0.9f, 0.06f, rh * 0.82f), Surf.Solar, 0.01f);
                        KitPro.Box(trough.transform, new Vector3(0, -0.02f, rh * 0.41f), new Vector3(W * 0.92f, 0.1f, 0.06f), Surf.Steel, 0.01f);
                        KitPro.Box(trough.transform, new Vector3(0, -0.02f, -rh * 0.41f), new Vector3(W * 0.92f, 0.1f, 0.06f), Surf.Steel, 0.01f);
                        // dark backing under the panel
                        KitPro.Box(trough.transform, new Vector3(0, -0.06f, 0), new Vector3(W * 0.88f, 0.05f, rh * 0.78f), Surf.HullDark, 0.01f);
                    }
                    // A small junction box in the front-right corner, topped by a green blinker.
                    KitPro.Box(t, new Vector3(W * 0.42f, 0.6f, -L * 0.42f), new Vector3(0.7f, 1.0f, 0.5f), Surf.HullLight, 0.05f);
                    Kit.Ball(t, new Vector3(W * 0.42f, 1.15f, -L * 0.42f), 0.1f, Beacon(RH.Green)).AddComponent<Blinker>();
                    break;
                case Style.SolarTower: // power tower with rotating heliostat ring
                    {
                        // No bollards, since the rotating mirrors sweep the whole pad.
                        Plinth(t, W, L, site, false);
                        KitPro.Cyl(t, Vector3.zero, 0.55f, 0.8f, trim, 0.06f);
                        KitPro.Cyl(t, new Vector3(0, 0.8f, 0), 0.28f, 8.6f, Surf.Steel, 0.02f);
                        // Every mirror is parented to this node, so the whole heliostat column
                        // turns at speed 6 around the mast.
                        var rot = Kit.Node("rot", t); rot.AddComponent<Spinner>().speed = 6;
                        for (int i = 0; i < 5; i++)
                        {
                            // Five mirrors stacked every 1.45 from 2.4 up to 8.2, each with a
                            // steel backing and an arm back to the mast.
                            KitPro.Box(rot.transform, new Vector3(0, 2.4f + i * 1.45f, 0.45f), new Vector3(3.4f, 1.25f, 0.06f), Surf.Solar, 0.01f);
                            KitPro.Box(rot.transform, new Vector3(0, 2.4f + i * 1.45f, 0.38f), new Vector3(3.5f, 1.32f, 0.04f), Surf.Steel, 0.01f);
                            KitPro.Pipe(rot.transform, new Vector3(0, 2.4f + i * 1.45f, 0.05f), new Vector3(0, 2.4f + i * 1.45f, 0.38f), 0.05f, Surf.Trim, 14);
                        }
                        // The tower-top beacon at 9.5 sits above the highest mirror.
                        Kit.Ball(t, new Vector3(0, 9.5f, 0), 0.25f, Beacon(RH.Cyan)).AddComponent<Blinker>();
                        break;
                    }
                case Style.Gas: // genset canister + twin vertical exhaust stacks
                    Plinth(t, W, L, site);
                    // The genset body uses corrugated walls with the roof clutter turned off,
                    // since the radiator housing sits on top of it.
                    Module(t, new Vector3(-W * 0.14f, 0, 0), new Vector3(W * 0.52f, 3.4f, L * 0.7f), Surf.Corrugated, site, seed, roof: false);
                    // The Euler(90, 0, 0) rotation lays the housing on its side at roof height,
                    // near the front of the block.
                    KitPro.Cyl(t, new Vector3(-W * 0.14f, 3.6f, -L * 0.2f), 0.9f, 1.8f, Surf.Steel, 0.05f, new Vector3(90, 0, 0));
                    var fan = KitPro.Cyl(t, new Vector3(-W * 0.14f, 3.6f, -L * 0.2f - 0.05f), 0.75f, 0.06f, Surf.Rubber, 0f, new Vector3(90, 0, 0));
                    // The axis and speed are set on the same Spinner; the second line fetches the
                    // component just added.
                    fan.AddComponent<Spinner>().axis = Vector3.up; fan.GetComponent<Spinner>().speed = 400;
                    // The loop variable holds z offsets, ±0.18L, not x: the two stacks stand side
                    // by side along the depth.
                    foreach (float sx in new[] { -L * 0.18f, L * 0.18f })
                    {
                        KitPro.Cyl(t, new Vector3(W * 0.3f, 0, sx), 0.62f, 7.5f, Surf.HullDark, 0.04f);
                        KitPro.Cyl(t, new Vector3(W * 0.3f, 7.3f, sx), 0.7f, 0.25f, Surf.Hazard, 0.02f);
                        KitPro.Cyl(t, new Vector3(W * 0.3f, 3.5f, sx), 0.66f, 0.15f, Surf.Trim, 0f);
                        // Each stack's ladder stands 0.7 out on its +x side, just beyond the 0.62
                        // radius.
                        KitPro.Ladder(t, new Vector3(W * 0.3f + 0.7f, 0, sx), 7.3f, Vector3.right);
                    }
                    // The pipe stops at W * 0.3 - 0.62, which is the surface of the stack whose
                    // centre is at 0.3W.
                    KitPro.PipeRun(t, Surf.Steel, 0.18f, new Vector3(W * 0.12f, 1.4f, -L * 0.18f), new Vector3(W * 0.3f - 0.62f, 1.4f, -L * 0.18f));
                    KitPro.PipeRun(t, Surf.Steel, 0.18f, new Vector3(W * 0.12f, 1.4f, L * 0.18f), new Vector3(W * 0.3f - 0.62f, 1.4f, L * 0.18f));
                    // Only the +z stack emits smoke, from just above its 7.5 top.
                    root.AddComponent<SmokeStack>().local = new Vector3(W * 0.3f, 7.8f, L * 0.18f);
                    break;
                case Style.Battery: // bank box with status strip
                    // No bollards; two cabinets fill the pad.
                    Plinth(t, W, L, site, false);
                    for (int i = 0; i < 2; i++)
                    {
                        // i = 0 and 1 give x = -0.23W and +0.23W.
                        float x = (i - 0.5f) * W * 0.46f;
                        KitPro.Box(t, new Vector3(x, 1.25f, 0), new Vector3(W * 0.4f, 2.5f, L * 0.74f), Surf.HullLight, 0.12f);
                        for (int j = 0; j < 3; j++)
                            KitPro.Box(t, new Vector3(x, 1.25f, -L * 0.37f - 0.03f), new Vector3(W * 0.36f, 0.04f, 0.04f), Surf.HullDark, 0.005f).transform.localPosition += new Vector3(0, (j - 1) * 0.7f, 0);
                        // A green status strip near the top of each cabinet front.
                        KitPro.Box(t, new Vector3(x, 2.2f, -L * 0.375f - 0.02f), new Vector3(W * 0.12f, 0.12f, 0.03f), Beacon(RH.Green), 0.01f);
                        KitPro.Vent(t, new Vector3(x, 2.55f, 0), new Vector3(W * 0.3f, 0.2f, L * 0.5f));
                    }
                    // A rubber cable loops behind the cabinets (+z) from one to the other.
                    KitPro.PipeRun(t, Surf.Rubber, 0.07f, new Vector3(-W * 0.23f, 0.3f, L * 0.37f), new Vector3(-W * 0.23f, 0.3f, L * 0.45f), new Vector3(W * 0.23f, 0.3f, L * 0.45f), new Vector3(W * 0.23f, 0.3f, L * 0.37f));
                    break;
                case Style.Quarry: // rig body, sample arm, conveyor
                    {
                        var dirt = Dirt(site);
                        // A thin slab instead of a plinth, with no bollards.
                        KitPro.Box(t, new Vector3(0, 0.05f, 0), new Vector3(W * 0.95f, 0.1f, L * 0.95f), Surf.Concrete, 0.04f);
                        // A dirt cone in the back-left serves as the spoil heap.
                        Kit.Cone(t, new Vector3(-W * 0.2f, 0, L * 0.12f), W * 0.38f, 2.8f, dirt); // waste pile
                        // The rock mesh is generated from the def's seed, so each quarry id keeps
                        // the same rock shape.
                        Kit.MeshObj("rock", t, Kit.Rock(seed), dirt).transform.localPosition = new Vector3(-W * 0.1f, 0.5f, -L * 0.2f);
                        // sample rig with counterweight arm
                        var rig = Kit.Node("excavator", t, new Vector3(W * 0.22f, 0, -L * 0.08f)).transform;
                        KitPro.Box(rig, new Vector3(0, 0.35f, 0), new Vector3(2.2f, 0.7f, 2.6f), Surf.Rubber, 0.1f);
                        KitPro.Box(rig, new Vector3(0, 1.4f, 0.1f), new Vector3(2.0f, 1.4f, 2.2f), Surf.Hazard, 0.15f);
                        KitPro.Box(rig, new Vector3(0.45f, 2.4f, -0.35f), new Vector3(0.9f, 0.9f, 0.9f), Surf.HullDark, 0.08f); // counterweight
                        KitPro.Box(rig, new Vector3(0.45f, 2.45f, -0.81f), new Vector3(0.75f, 0.5f, 0.04f), win, 0.01f); // rig cab window
                        // boom: pivots down for sampling then back up
                        var boomP = Kit.Node("arm", rig, new Vector3(-0.4f, 2.0f, -0.6f));
                        // The Bobber sits on the arm's pivot node, so the boom and the drill head
                        // move together.
                        var bob = boomP.AddComponent<Bobber>(); bob.Set(new Vector3(18, 0, 0), 1.1f);
                        KitPro.Box(boomP.transform, new Vector3(0, 0.8f, -1.6f), new Vector3(0.35f, 0.35f, 3.4f), Surf.Hazard, 0.05f, new Vector3(-25, 0, 0));
                        KitPro.Box(boomP.transform, new Vector3(0, 0.7f, -3.4f), new Vector3(1.0f, 0.8f, 0.8f), Surf.HullDark, 0.08f); // drill head
                        // conveyor to storage
                        var conv = Kit.Node("conveyor", t, new Vector3(-W * 0.05f, 0, -L * 0.36f));
                        // The conveyor is tilted 14° about Z so it slopes across the width.
                        conv.transform.localRotation = Quaternion.Euler(0, 0, 14);
                        KitPro.Box(conv.transform, new Vector3(0, 1.1f, 0), new Vector3(W * 0.6f, 0.2f, 0.8f), Surf.Rubber, 0.03f);
                        KitPro.Box(conv.transform, new Vector3(0, 1.0f, 0.42f), new Vector3(W * 0.6f, 0.35f, 0.06f), Surf.HullDark, 0.01f);
                        KitPro.Box(conv.transform, new Vector3(0, 1.0f, -0.42f), new Vector3(W * 0.6f, 0.35f, 0.06f), Surf.HullDark, 0.01f);
                        // A small hut at the front-right with a lamp over its face.
                        KitPro.Box(t, new Vector3(W * 0.36f, 1.6f, -L * 0.36f), new Vector3(1.4f, 1.8f, 1.2f), Surf.HullLight, 0.1f);
                        KitPro.Lamp(t, new Vector3(W * 0.36f, 2.8f, -L * 0.36f - 0.6f), Vector3.back, site, true);
                        break;
                    }
                case Style.Mill: // refinery: furnace body + chimney + agitator + pipes
                    Plinth(t, W, L, site);
                    // Mars uses corrugated walls and other sites use the main hull. Door and roof
                    // clutter are off, since the furnace face and hopper take those spots.
                    Module(t, new Vector3(-W * 0.06f, 0, 0), new Vector3(W * 0.66f, 5.2f, L * 0.62f), (site == SiteId.Mars) ? Surf.Corrugated : skin, site, seed, roof: false, door: false);
                    // The furnace frame and glowing panel sit on the module's front face, at
                    // -0.31L, half of its 0.62L depth.
                    KitPro.Box(t, new Vector3(-W * 0.06f, 1.4f, -L * 0.31f - 0.05f), new Vector3(W * 0.36f, 2.2f, 0.12f), Surf.HullDark, 0.05f);
                    KitPro.Box(t, new Vector3(-W * 0.06f, 1.3f, -L * 0.31f - 0.1f), new Vector3(W * 0.3f, 1.8f, 0.04f), HotM, 0.01f);
                    // Glowing hot zone behind the furnace window (night)
                    var hot = new GameObject("furnace").AddComponent<Light>();
                    // The light sits 1.2 behind the front face, inside the furnace body.
                    hot.transform.SetParent(t, false); hot.transform.localPosition = new Vector3(-W * 0.06f, 1.5f, -L * 0.31f + 1.2f);
                    // Nothing in Build raises the intensity from 0; the NightLight component
                    // receives the site.
                    hot.type = LightType.Point; hot.color = new Color(1, 0.5f, 0.15f); hot.range = 8f; hot.intensity = 0; hot.shadows = LightShadows.None;
                    hot.gameObject.AddComponent<NightLight>().site = site;
                    // twin chimney stacks
                    KitPro.Cyl(t, new Vector3(W * 0.3f, 0, L * 0.18f), 0.55f, 9.2f, Surf.HullDark, 0.04f);
                    KitPro.Cyl(t, new Vector3(W * 0.3f, 8.9f, L * 0.18f), 0.62f, 0.3f, Surf.Hazard, 0.02f);
                    KitPro.Cyl(t, new Vector3(W * 0.3f, 0, -L * 0.15f), 0.4f, 6.5f, Surf.HullDark, 0.04f);
                    KitPro.Ladder(t, new Vector3(W * 0.3f + 0.6f, 0, L * 0.18f), 8.9f, Vector3.right);
                    // An inverted cone hopper at 7 over a box, above the module's 5.2 top.
                    Kit.Cone(t, new Vector3(-W * 0.06f, 7, L * 0.1f), 1.4f, 1.6f, Surf.Steel, new Vector3(180, 0, 0));
                    KitPro.Box(t, new Vector3(-W * 0.06f, 6.4f, L * 0.1f), new Vector3(3f, 0.9f, 3f), Surf.Steel, 0.08f);
                    KitPro.PipeRun(t, Surf.Steel, 0.2f, new Vector3(W * 0.27f, 4f, -L * 0.15f), new Vector3(W * 0.27f, 4f, L * 0.05f), new Vector3(W * 0.05f, 4f, L * 0.05f));
                    KitPro.Catwalk(t, new Vector3(-W * 0.36f, 5.4f, -L * 0.3f), new Vector3(W * 0.24f, 5.4f, -L * 0.3f), 1f);
                    // Smoke starts at 9.6, above the tall stack's cap, which ends at 9.2.
                    root.AddComponent<SmokeStack>().local = new Vector3(W * 0.3f, 9.6f, L * 0.18f);
                    break;
                case Style.Plant: // electrolyser / chemical plant: columns + tanks + pipe manifold
                case Style.Electro:
                    {
                        // Both styles share one layout. elec switches tank height and material,
                        // the colour of the lower pipe, and the catwalk height.
                        bool elec = d.style == Style.Electro;
                        Plinth(t, W, L, site);
                        Module(t, new Vector3(-W * 0.22f, 0, -L * 0.05f), new Vector3(W * 0.42f, 3.4f, L * 0.72f), skin, site, seed);
                        for (int i = 0; i < 2; i++)
                        {
                            // The two tanks stand at z = ±0.21L.
                            float z = (i - 0.5f) * L * 0.42f;
                            // Tank radius is 14% of the width. Only the first tank (i == 0) gets a
                            // ladder and beacon.
                            TankV(t, new Vector3(W * 0.22f, 0, z), W * 0.14f, elec ? 3.2f : 5.4f, elec ? Surf.HullLight : Surf.Steel, i == 0, site);
                        }
                        // manifold pipes along the bank
                        KitPro.PipeRun(t, Surf.Steel, 0.12f, new Vector3(-W * 0.01f, 2.2f, -L * 0.21f), new Vector3(W * 0.22f - W * 0.14f, 2.2f, -L * 0.21f));
                        KitPro.PipeRun(t, Surf.Steel, 0.12f, new Vector3(-W * 0.01f, 2.2f, L * 0.21f), new Vector3(W * 0.22f - W * 0.14f, 2.2f, L * 0.21f));
                        // The lower pipe runs between the tanks, starting and ending one tank
                        // radius in from each tank centre.
                        KitPro.PipeRun(t, elec ? Accent(site) : Surf.Hazard, 0.08f, new Vector3(W * 0.22f, 1.2f, -L * 0.21f + W * 0.14f), new Vector3(W * 0.22f, 1.2f, L * 0.21f - W * 0.14f));
                        KitPro.Catwalk(t, new Vector3(W * 0.05f, elec ? 3.6f : 5.6f, -L * 0.42f), new Vector3(W * 0.05f, elec ? 3.6f : 5.6f, L * 0.42f), 0.9f);
                        break;
                    }
                case Style.Tank: // propellant farm: three tall tanks with ladders + header pipe
                    Plinth(t, W, L, site);
                    for (int i = 0; i < 3; i++)
                        TankV(t, new Vector3((i - 1) * W * 0.3f, 0, L * 0.05f), W * 0.13f, 5.6f, Surf.Steel, i == 1, site);
                    // The header runs across the front, and three branches run back from it.
                    KitPro.PipeRun(t, Surf.Steel, 0.14f, new Vector3(-W * 0.3f, 1.6f, -L * 0.2f), new Vector3(W * 0.3f, 1.6f, -L * 0.2f));
                    for (int i = 0; i < 3; i++)
                        KitPro.Pipe(t, new Vector3((i - 1) * W * 0.3f, 1.6f, -L * 0.2f), new Vector3((i - 1) * W * 0.3f, 1.6f, L * 0.05f - W * 0.13f), 0.1f, Surf.Steel);
                    KitPro.Catwalk(t, new Vector3(-W * 0.42f, 7.2f, L * 0.05f), new Vector3(W * 0.42f, 7.2f, L * 0.05f), 0.9f);
                    break;
                case Style.Warehouse: // shed with rail-dock door + crates
                    Plinth(t, W, L, site);
                    // All three flags are off, so the module is only body, trim, roof slab and
                    // seams.
                    Module(t, Vector3.zero, new Vector3(W * 0.84f, 4.2f, L * 0.78f), Surf.Corrugated, site, seed, windows: false, door: false, roof: false);
                    // rounded roof shell
                    Kit.Cyl(t, new Vector3(0, 4.3f, -L * 0.39f), W * 0.42f, L * 0.78f, Surf.HullDark, new Vector3(90, 0, 0)).transform.localScale = new Vector3(W * 0.84f, L * 0.78f, 1.4f);
                    // roller door
                    KitPro.Box(t, new Vector3(0, 1.5f, -L * 0.39f - 0.06f), new Vector3(W * 0.44f, 3f, 0.08f), Surf.Corrugated, 0.02f, new Vector3(0, 0, 90));
                    KitPro.Box(t, new Vector3(0, 3.2f, -L * 0.39f - 0.1f), new Vector3(W * 0.5f, 0.3f, 0.12f), Surf.Hazard, 0.02f);
                    KitPro.Box(t, new Vector3(0, 0.3f, -L * 0.47f), new Vector3(W * 0.6f, 0.6f, 0.6f), Surf.Concrete, 0.04f);
                    KitPro.Lamp(t, new Vector3(-W * 0.3f, 3.6f, -L * 0.4f), Vector3.back, site, true);
                    // The two door lamps differ only in the final flag.
                    KitPro.Lamp(t, new Vector3(W * 0.3f, 3.6f, -L * 0.4f), Vector3.back, site, false);
                    // loose crates
                    for (int i = 0; i < 3; i++)
                        KitPro.Box(t, new Vector3(W * 0.36f, 0.45f + (i == 2 ? 0.9f : 0), -L * 0.42f + (i == 1 ? 1f : 0)), Vector3.one * 0.9f, Surf.HullWarm, 0.05f, new Vector3(0, i * 17, 0));
                    break;
                case Style.BotBay:
                    Plinth(t, W, L, site);
                    // The module is shifted +0.06L, so its front face lands at 0.06L - 0.31L =
                    // -0.25L. That is where the bay door and ribs are placed.
                    Module(t, new Vector3(0, 0, L * 0.06f), new Vector3(W * 0.8f, 4.8f, L * 0.62f), skin, site, seed, windows: false, door: false);
                    // Garage bay door ribs
                    KitPro.Box(t, new Vector3(0, 2.2f, -L * 0.25f - 0.05f), new Vector3(W * 0.62f, 3.6f, 0.08f), win, 0.02f);
                    // Ribs at (i - 1.5) * 0.155W, which gives ±0.0775W and ±0.2325W, symmetric
                    // across the door.
                    for (int i = 0; i < 4; i++)
                        KitPro.Box(t, new Vector3((i - 1.5f) * W * 0.155f, 2.2f, -L * 0.25f - 0.11f), new Vector3(0.12f, 3.7f, 0.1f), Surf.HullDark, 0.02f);
                    KitPro.Box(t, new Vector3(0, 4.5f, -L * 0.25f - 0.2f), new Vector3(W * 0.7f, 0.5f, 0.5f), Accent(site), 0.06f);
                    // rotating claw arm
                    var claw = Kit.Node("robotarm", t, new Vector3(W * 0.28f, 5.0f, L * 0.2f));
                    claw.AddComponent<Spinner>().speed = 40;
                    KitPro.Cyl(claw.transform, Vector3.zero, 0.35f, 0.4f, Surf.HullDark, 0.05f);
                    KitPro.Box(claw.transform, new Vector3(0.9f, 0.5f, 0), new Vector3(1.8f, 0.28f, 0.28f), Surf.Hazard, 0.04f);
                    KitPro.Box(claw.transform, new Vector3(1.8f, 0.2f, 0), new Vector3(0.24f, 0.7f, 0.24f), Surf.Hazard, 0.04f);
                    KitPro.Lamp(t, new Vector3(-W * 0.36f, 3.8f, -L * 0.27f), Vector3.back, site, true);
                    break;
                case Style.Garage:
                    Plinth(t, W, L, site);
                    // The body is shifted +0.08L and is 0.6L deep, so its front face is at -0.22L,
                    // where the door parts are placed.
                    var gar = Kit.Node("garage", t, new Vector3(0, 0, L * 0.08f)).transform;
                    KitPro.Box(gar, new Vector3(0, 2.0f, 0), new Vector3(W * 0.84f, 4.0f, L * 0.6f), Surf.Steel, 0.25f);
                    // The roof overhang is tilted 8° so it slopes down toward the front.
                    KitPro.Box(gar, new Vector3(0, 4.1f, 0.4f), new Vector3(W * 0.86f, 0.3f, L * 0.5f), Surf.HullDark, 0.05f, new Vector3(-8, 0, 0));
                    KitPro.Box(t, new Vector3(0, 1.4f, -L * 0.22f - 0.04f), new Vector3(W * 0.6f, 2.6f, 0.08f), Surf.HullDark, 0.04f);
                    KitPro.Box(t, new Vector3(0, 2.85f, -L * 0.22f - 0.09f), new Vector3(W * 0.62f, 0.07f, 0.04f), Beacon(Color.white), 0.01f);
                    // The concrete apron in front of the door sits just above ground.
                    KitPro.Box(t, new Vector3(0, 0.03f, -L * 0.38f), new Vector3(W * 0.7f, 0.06f, L * 0.22f), Surf.Concrete, 0.02f);
                    KitPro.Box(t, new Vector3(W * 0.36f, 0.9f, -L * 0.36f), new Vector3(0.45f, 1.8f, 0.3f), Surf.HullLight, 0.08f);
                    KitPro.Box(t, new Vector3(W * 0.36f, 1.3f, -L * 0.36f - 0.16f), new Vector3(0.3f, 0.2f, 0.02f), Beacon(RH.Red), 0.005f);
                    KitPro.Lamp(t, new Vector3(-W * 0.36f, 3.2f, -L * 0.23f), Vector3.back, site, true);
                    break;
                case Style.Antenna: // comms mast: tower, collector dishes, link heads
                    Plinth(t, W, L, site, false);
                    // A low equipment block toward the front, with a window strip on its front
                    // face.
                    KitPro.Box(t, new Vector3(0, 0.8f, -L * 0.18f), new Vector3(W * 0.7f, 1.6f, L * 0.4f), skin, 0.1f);
                    KitPro.Box(t, new Vector3(0, 1.1f, -L * 0.38f - 0.02f), new Vector3(W * 0.5f, 0.3f, 0.04f), win, 0.01f);
                    // Two dishes with different tilts and spin speeds so they don't move in step.
                    Dish(t, new Vector3(-W * 0.22f, 0, L * 0.2f), 0.9f, 40, 14);
                    Dish(t, new Vector3(W * 0.22f, 0, L * 0.2f), 0.9f, 55, 21);
                    // The lattice mast runs from the block top at 1.6 to 7.5, with a red blinker
                    // above it.
                    KitPro.Truss(t, new Vector3(W * 0.3f, 1.6f, -L * 0.3f), new Vector3(W * 0.3f, 7.5f, -L * 0.3f), 0.45f, Surf.Trim);
                    Kit.Ball(t, new Vector3(W * 0.3f, 7.7f, -L * 0.3f), 0.25f, Beacon(RH.Red)).AddComponent<Blinker>();
                    break;
                case Style.HighBay:
                    {
                        Plinth(t, W, L, site);
                        // An 18-tall shell centred at 9, so it spans from the ground to 18.
                        KitPro.Box(t, new Vector3(0, 9, 0), new Vector3(W * 0.86f, 18f, L * 0.86f), Surf.Corrugated, 0.3f);
                        // Door panel hung from its top edge
                        var bayDoor = Kit.Node("HighBayDoor", t, new Vector3(0, 16.4f, -L * 0.43f)).transform;
                        KitPro.Box(bayDoor, new Vector3(0, -8.2f, -0.06f), new Vector3(W * 0.5f, 16.4f, 0.12f), Surf.HullLight, 0.05f);
                        KitPro.Box(bayDoor, new Vector3(0, -8.2f, -0.13f), new Vector3(0.08f, 16.4f, 0.04f), Surf.HullDark, 0.01f);
                        // Horizontal rib creases on the door
                        for (int i = 1; i < 6; i++)
                            KitPro.Box(bayDoor, new Vector3(0, i * 2.8f - 16.4f, -0.12f), new Vector3(W * 0.5f, 0.06f, 0.04f), Surf.HullDark, 0.01f);
                        // The bay is a cavern - a near-black mouth behind the door
                        KitPro.Box(t, new Vector3(0, 8.15f, -L * 0.43f - 0.006f), new Vector3(W * 0.49f, 16.3f, 0.01f),
                            Mats.Lit(new Color(0.02f, 0.022f, 0.025f), 0f, 0.2f, null, "baydark"), 0f);
                        // Corner support columns
                        foreach (float sx in new[] { -1f, 1f })
                            foreach (float sz in new[] { -1f, 1f })
                                KitPro.Box(t, new Vector3(sx * W * 0.43f, 9, sz * L * 0.43f), new Vector3(0.5f, 18.2f, 0.5f), Surf.HullDark, 0.06f);
                        // The roof cap spans 17.95 to 18.35; the greebles start at its top.
                        KitPro.Box(t, new Vector3(0, 18.15f, 0), new Vector3(W * 0.9f, 0.4f, L * 0.9f), Surf.HullDark, 0.1f);
                        KitPro.Box(t, new Vector3(0, 16.9f, -L * 0.435f - 0.05f), new Vector3(W * 0.74f, 1.0f, 0.06f), win, 0.02f);
                        KitPro.Greebles(t, new Vector3(0, 18.35f, 0), new Vector2(W * 0.8f, L * 0.8f), seed, site);
                        // A side shaft stands just outside the +x wall (0.49W against the wall at
                        // 0.43W).
                        KitPro.Box(t, new Vector3(W * 0.49f, 7, L * 0.2f), new Vector3(1.2f, 14f, 1.6f), Surf.HullLight, 0.08f);
                        for (int i = 0; i < 4; i++)
                            KitPro.Lamp(t, new Vector3((i - 1.5f) * W * 0.22f, 15.6f, -L * 0.44f), Vector3.back, site, i % 2 == 0);
                        // Red blinkers on two diagonally opposite roof corners.
                        Kit.Ball(t, new Vector3(W * 0.43f, 18.7f, L * 0.43f), 0.35f, Beacon(RH.Red)).AddComponent<Blinker>();
                        Kit.Ball(t, new Vector3(-W * 0.43f, 18.7f, -L * 0.43f), 0.35f, Beacon(RH.Red)).AddComponent<Blinker>();
                        break;
                    }
                case Style.Tower:
                    {
                        // Launch tower with its stack hidden
                        KitPro.Box(t, new Vector3(0, -0.2f, 0), new Vector3(W, 1.0f, L), Surf.Concrete, 0.12f);
                        Transform stack;
                        // The returned model is named "TowerModel", and the hidden stack is
                        // renamed "Stack". Both names are on Combine's skip list.
                        ModelLib.TowerWithStack(t, 40f, out stack).name = "TowerModel";
                        // GetComponentsInChildren skips inactive objects by default, so the
                        // disabled stack is also left out of the shadow pass, Combine, the bounds
                        // check and Age.
                        if (stack != null) { stack.name = "Stack"; stack.gameObject.SetActive(false); }
                        KitPro.Box(t, new Vector3(0, 0.31f, 0), new Vector3(W * 0.4f, 0.04f, L * 0.4f), Surf.Steel, 0.01f); // deck ring
                        foreach (float sx in new[] { -1f, 1f })
                            KitPro.Lamp(t, new Vector3(sx * W * 0.45f, 0.8f, -L * 0.45f), new Vector3(-sx, 0, 1), site, true);
                        // The beacon at 40.5 sits just above the 40-unit height passed to the
                        // tower.
                        Kit.Ball(t, new Vector3(0, 40.5f, 0), 0.5f, Beacon(RH.Red)).AddComponent<Blinker>();
                        break;
                    }
                case Style.Habitat: // inflatable base module with petals
                    {
                        Plinth(t, W, L, site, false);
                        // On the Moon the dome is covered in foil; elsewhere it uses the main
                        // hull.
                        var hb = site == SiteId.Moon ? Surf.Foil : skin;
                        KitPro.Cyl(t, Vector3.zero, W * 0.42f, 1.4f, Surf.HullDark, 0.08f);
                        Kit.Dome(t, new Vector3(0, 1.4f, 0), W * 0.42f, hb, 0.8f);
                        // dark ribs round the hull (drawn over the dome)
                        for (int i = 0; i < 6; i++)
                        {
                            // Each rib is a full dome squashed to 0.12 wide. A slice through the
                            // centre shows on both sides, so six rotations 30° apart draw
                            // meridians every 30° all round.
                            var band = Kit.Dome(t, new Vector3(0, 1.4f, 0), W * 0.425f, Surf.HullDark, 0.81f);
                            band.transform.localScale = new Vector3(0.12f, W * 0.425f * 0.81f, W * 0.425f);
                            band.transform.localRotation = Quaternion.Euler(0, i * 30, 0);
                        }
                        // window petals
                        for (int i = 0; i < 6; i++)
                        {
                            // Six petals at yaw i * 60 + 30 are pushed out 0.41W along their own
                            // facing, so they sit on the dome surface tilted back 12°.
                            var petal = KitPro.Box(t, new Vector3(0, 1.8f, 0), new Vector3(1.0f, 0.38f, 0.06f), win, 0.02f);
                            petal.transform.localRotation = Quaternion.Euler(-12, i * 60 + 30, 0);
                            petal.transform.localPosition += Quaternion.Euler(0, i * 60 + 30, 0) * new Vector3(0, 0, -W * 0.41f);
                        }
                        // The airlock tube lies along -z; its z offsets are measured from W, not
                        // L. The hatch frame, door leaf and lamp sit 1.65 to 1.8 beyond the tube.
                        KitPro.Cyl(t, new Vector3(0, 1.1f, -W * 0.4f), 0.9f, 1.6f, skin, 0.05f, new Vector3(90, 0, 0));
                        KitPro.Box(t, new Vector3(0, 1.1f, -W * 0.4f - 1.65f), new Vector3(1.9f, 1.9f, 0.2f), Surf.HullDark, 0.08f);
                        KitPro.Box(t, new Vector3(0, 1.1f, -W * 0.4f - 1.77f), new Vector3(1.1f, 1.5f, 0.04f), Surf.Steel, 0.02f);
                        KitPro.Lamp(t, new Vector3(0, 2.3f, -W * 0.4f - 1.8f), Vector3.back, site, true);
                        // The beacon on the crown at 1.4 + 0.34W.
                        Kit.Ball(t, new Vector3(0, 1.4f + W * 0.34f, 0), 0.22f, Beacon(RH.Green)).AddComponent<Blinker>();
                        break;
                    }
                case Style.Greenhouse: // dome with planting beds (Rec: swimming pool)
                case Style.Rec:
                    {
                        // Rec swaps the planting beds for plant balls, a pool and seats, and
                        // changes the floor and the light colour.
                        bool pool = d.style == Style.Rec;
                        Plinth(t, W, L, site, false);
                        KitPro.Cyl(t, Vector3.zero, W * 0.44f, 0.9f, Surf.HullDark, 0.08f);
                        KitPro.Cyl(t, new Vector3(0, 0.9f, 0), W * 0.42f, 0.05f, pool ? M("recfloor", new Color(0.25f, 0.45f, 0.25f), 0, 0.2f) : Surf.Grate, 0f);
                        if (!pool)
                        {
                            // planting beds: trough + grow panels + pendant lights
                            for (int i = 0; i < 5; i++)
                            {
                                // Five beds at z = -2.1, -1.05, 0, 1.05 and 2.1, at a fixed
                                // spacing whatever the footprint depth.
                                KitPro.Box(t, new Vector3(0, 1.05f, (i - 2) * 1.05f), new Vector3(W * 0.6f, 0.25f, 0.5f), Surf.HullLight, 0.03f);
                                KitPro.Box(t, new Vector3(0, 1.35f, (i - 2) * 1.05f), new Vector3(W * 0.56f, 0.4f, 0.4f), Plant, 0.15f);
                                // Magenta grow-light bars hang at 3.0 over each bed.
                                KitPro.Box(t, new Vector3(0, 3.0f, (i - 2) * 1.05f), new Vector3(W * 0.5f, 0.05f, 0.12f), Mats.Emissive(Color.white, new Color(1, 0.35f, 0.9f), 2.5f, "growlight"), 0.01f);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < 5; i++)
                                Kit.Ball(t, new Vector3(Mathf.Cos(i * 1.3f) * 2f, 2f, Mathf.Sin(i * 1.3f) * 2f), 1.4f, Plant);
                            // water: pool disc with seats round it
                            KitPro.Cyl(t, new Vector3(0, 0.92f, 0), 0.9f, 0.08f, M("pool", new Color(0.2f, 0.6f, 0.9f), 0.2f, 0.95f), 0f);
                            for (int i = 0; i < 4; i++)
                                KitPro.Box(t, new Vector3(Mathf.Cos(i * 1.57f) * 1.7f, 1.2f, Mathf.Sin(i * 1.57f) * 1.7f), new Vector3(0.8f, 0.4f, 0.3f), Surf.HullWarm, 0.05f);
                        }
                        // dome glass + rib frame
                        Kit.Dome(t, new Vector3(0, 0.9f, 0), W * 0.44f, GlassM, 0.75f);
                        for (int i = 0; i < 6; i++)
                        {
                            // The same squashed-dome rib technique as the habitat, slightly larger
                            // than the glass so the frame sits outside it.
                            var rib = Kit.Dome(t, new Vector3(0, 0.9f, 0), W * 0.445f, Surf.HullLight, 0.755f);
                            rib.transform.localScale = new Vector3(0.1f, W * 0.445f * 0.755f, W * 0.445f);
                            rib.transform.localRotation = Quaternion.Euler(0, i * 30, 0);
                        }
                        // A flat ring set 0.2W up the dome.
                        KitPro.Cyl(t, new Vector3(0, 0.9f + W * 0.2f, 0), W * 0.4f, 0.1f, Surf.HullLight, 0f);
                        var gl = new GameObject("domelight").AddComponent<Light>();
                        gl.transform.SetParent(t, false); gl.transform.localPosition = new Vector3(0, 2.4f, 0);
                        // Warm white for Rec, magenta for the greenhouse. As with the furnace,
                        // Build leaves the intensity at 0 and hands the site to NightLight.
                        gl.type = LightType.Point; gl.range = 9f; gl.color = pool ? new Color(1, 0.85f, 0.6f) : new Color(1, 0.45f, 0.9f);
                        gl.intensity = 0; gl.shadows = LightShadows.None;
                        gl.gameObject.AddComponent<NightLight>().site = site;
                        break;
                    }
                case Style.Heater: // resistive heater with stacked coil bands
                    Plinth(t, W, L, site, false);
                    // The core box takes 62% of the footprint; five hot coil bands run across its
                    // front face from 0.55 to 1.87.
                    KitPro.Box(t, new Vector3(0, 1.1f, 0), new Vector3(W * 0.62f, 2.2f, L * 0.62f), Surf.HullDark, 0.12f);
                    for (int i = 0; i < 5; i++)
                        KitPro.Box(t, new Vector3(0, 0.55f + i * 0.33f, -L * 0.31f - 0.03f), new Vector3(W * 0.5f, 0.12f, 0.05f), HotM, 0.01f);
                    // exposed heating elements going up
                    for (int i = 0; i < 6; i++)
                    {
                        // Six elements at 60° intervals on a 0.36W circle, each turned -i * 60°
                        // about Y.
                        float a = i * Mathf.PI / 3;
                        KitPro.Box(t, new Vector3(Mathf.Cos(a) * W * 0.36f, 1.4f, Mathf.Sin(a) * W * 0.36f), new Vector3(0.06f, 2.0f, 0.5f), Surf.Steel, 0.01f, new Vector3(0, -i * 60, 0));
                    }
                    KitPro.Cyl(t, new Vector3(0, 2.2f, 0), 0.4f, 1.4f, Surf.Steel, 0.05f);
                    KitPro.Cyl(t, new Vector3(0, 3.6f, 0), 0.5f, 0.15f, Surf.HullDark, 0.03f);
                    // orange hot glow (night)
                    var hl = new GameObject("heatlight").AddComponent<Light>();
                    hl.transform.SetParent(t, false); hl.transform.localPosition = new Vector3(0, 2.5f, 0);
                    // The glow light's range matches d.heatRadius, the same radius given to the
                    // HeatRing below.
                    hl.type = LightType.Point; hl.color = new Color(1, 0.5f, 0.2f); hl.range = d.heatRadius; hl.intensity = 0; hl.shadows = LightShadows.None;
                    hl.gameObject.AddComponent<NightLight>().site = site;
                    root.AddComponent<HeatRing>().radius = d.heatRadius;
                    break;
                case Style.Reactor: // reactor: core shaft, cone cap, radiator fins
                    Plinth(t, W, L, site, false);
                    // The core shaft is 3.6 tall with a cone cap on top.
                    KitPro.Cyl(t, Vector3.zero, W * 0.2f, 3.6f, Surf.Steel, 0.06f);
                    Kit.Cone(t, new Vector3(0, 3.6f, 0), W * 0.2f, 1.2f, Surf.Steel);
                    for (int i = 0; i < 6; i++)
                    {
                        // Each fin starts centred at 3.0, is turned to i * 60°, then pushed 0.32W
                        // outward along its turned +z.
                        var fin = KitPro.Box(t, new Vector3(0, 3.0f, 0), new Vector3(0.05f, 3.8f, W * 0.3f), Surf.HullLight, 0.01f);
                        fin.transform.localRotation = Quaternion.Euler(0, i * 60, 0);
                        fin.transform.localPosition += fin.transform.localRotation * new Vector3(0, 0, W * 0.32f);
                        // A pipe runs from 1.7 above each fin's centre to the shaft top at 4.6.
                        KitPro.Pipe(t, fin.transform.localPosition + Vector3.up * 1.7f, new Vector3(0, 4.6f, 0), 0.04f, Surf.Trim);
                    }
                    // A cyan panel on the core's -z face, 0.02 outside the 0.2W radius.
                    KitPro.Box(t, new Vector3(0, 1.4f, -W * 0.2f - 0.02f), new Vector3(0.7f, 0.7f, 0.04f), Beacon(RH.Cyan), 0.01f);
                    KitPro.Box(t, new Vector3(0, 0.3f, -W * 0.3f), new Vector3(W * 0.4f, 0.1f, 0.3f), Surf.Hazard, 0.01f);
                    break;
                case Style.Depot: // tank farm: three big round tanks on struts with feed manifold
                    Plinth(t, W, L, site);
                    for (int i = 0; i < 3; i++)
                    {
                        // Three tanks on a 0.22W circle, 120° apart.
                        float a = i * Mathf.PI * 2 / 3;
                        var c = new Vector3(Mathf.Cos(a) * W * 0.22f, 0, Mathf.Sin(a) * W * 0.22f);
                        for (int j = 0; j < 3; j++)
                        {
                            float aa = j * Mathf.PI * 2 / 3;
                            // Three struts per tank run from points 1.1 out at ground level up to
                            // 2.6 under the tank centre.
                            KitPro.Pipe(t, c + new Vector3(Mathf.Cos(aa) * 1.1f, 0, Mathf.Sin(aa) * 1.1f), c + Vector3.up * 2.6f, 0.08f, Surf.HullDark);
                        }
                        // Moon tanks use foil, others steel. The tank ball centre sits at 3.7,
                        // above the strut tops.
                        Kit.Ball(t, c + Vector3.up * 3.7f, W * 0.3f, site == SiteId.Moon ? Surf.Foil : Surf.Steel);
                        KitPro.Cyl(t, c + Vector3.up * 3.62f, W * 0.152f, 0.16f, Surf.HullDark, 0f);
                    }
                    // The angles 2.09 and 4.19 are 2π/3 and 4π/3 rounded, the positions of tanks 1
                    // and 2. This run joins tank 0 to the centre and on to tank 1, and the next
                    // pipe adds tank 2.
                    KitPro.PipeRun(t, Surf.Steel, 0.14f, new Vector3(Mathf.Cos(0) * W * 0.22f, 1.2f, 0), new Vector3(0, 1.2f, 0), new Vector3(Mathf.Cos(2.09f) * W * 0.22f, 1.2f, Mathf.Sin(2.09f) * W * 0.22f));
                    KitPro.Pipe(t, new Vector3(0, 1.2f, 0), new Vector3(Mathf.Cos(4.19f) * W * 0.22f, 1.2f, Mathf.Sin(4.19f) * W * 0.22f), 0.14f, Surf.Steel);
                    // A mast from the manifold hub rises to an orange blinker at 6.6.
                    Kit.Ball(t, new Vector3(0, 6.6f, 0), 0.3f, Beacon(RH.Orange)).AddComponent<Blinker>();
                    KitPro.Pipe(t, new Vector3(0, 1.2f, 0), new Vector3(0, 6.5f, 0), 0.05f, Surf.Trim);
                    break;
                case Style.Shipyard: // gantry frame + crane + module lifts
                    // A thick slab instead of a plinth, with no bollards.
                    KitPro.Box(t, new Vector3(0, -0.3f, 0), new Vector3(W * 0.94f, 0.8f, L * 0.94f), Surf.Concrete, 0.1f);
                    foreach (float sx in new[] { -1f, 1f })
                        foreach (float sz in new[] { -1f, 1f })
                            KitPro.Truss(t, new Vector3(sx * W * 0.42f, 0, sz * L * 0.42f), new Vector3(sx * W * 0.42f, 16f, sz * L * 0.42f), 0.8f, Surf.Hazard);
                    // Top beams along the front and back edges carry the crane.
                    KitPro.Truss(t, new Vector3(-W * 0.42f, 16f, -L * 0.42f), new Vector3(W * 0.42f, 16f, -L * 0.42f), 0.7f, Surf.Hazard);
                    KitPro.Truss(t, new Vector3(-W * 0.42f, 16f, L * 0.42f), new Vector3(W * 0.42f, 16f, L * 0.42f), 0.7f, Surf.Hazard);
                    // travelling crane
                    var crane = Kit.Node("crane", t, new Vector3(0, 15.6f, 0));
                    // The crane node carries a Bobber with a 0.3L z offset; all crane parts are
                    // its children.
                    crane.AddComponent<Bobber>().Set(Vector3.zero, 0.3f, new Vector3(0, 0, L * 0.3f));
                    KitPro.Box(crane.transform, new Vector3(0, 0, 0), new Vector3(W * 0.86f, 0.6f, 0.7f), Surf.HullDark, 0.06f);
                    KitPro.Box(crane.transform, new Vector3(0, -0.6f, 0), new Vector3(1.2f, 0.8f, 1.0f), Surf.Hazard, 0.06f);
                    KitPro.Pipe(crane.transform, new Vector3(0, -1.0f, 0), new Vector3(0, -6.0f, 0), 0.03f, Surf.Trim);
                    // a ship in the bay + catwalks
                    var ship = ModelLib.StarshipUpper(t, 10);
                    ship.name = "ShipyardShip";
                    ship.transform.localPosition = new Vector3(0, 0.1f, 0);
                    // Catwalks at x = ±3 along most of the depth, at height 6.
                    foreach (float sx in new[] { -1f, 1f })
                        KitPro.Catwalk(t, new Vector3(sx * 3f, 6f, -L * 0.3f), new Vector3(sx * 3f, 6f, L * 0.3f), 1f);
                    for (int i = 0; i < 4; i++)
                        KitPro.Lamp(t, new Vector3((i % 2 == 0 ? -1 : 1) * W * 0.38f, 15f, (i < 2 ? -1 : 1) * L * 0.38f), new Vector3(i % 2 == 0 ? 1 : -1, -0.5f, (i < 2 ? 1 : -1)), site, i < 2);
                    break;
                case Style.Pad: // landing pad disc with ring lights
                    // The disc spans 48 segments; its top sits at 0.3.
                    KitPro.Cyl(t, new Vector3(0, -0.6f, 0), W * 0.48f, 0.9f, Surf.Concrete, 0.12f, new Vector3(), 48);
                    // A hazard ring, a concrete disc just above it, then a hazard cross at 0.33.
                    KitPro.Cyl(t, new Vector3(0, 0.3f, 0), W * 0.32f, 0.03f, Surf.Hazard, 0, new Vector3(), 48);
                    KitPro.Cyl(t, new Vector3(0, 0.31f, 0), W * 0.28f, 0.03f, Surf.Concrete, 0, new Vector3(), 48);
                    KitPro.Box(t, new Vector3(0, 0.33f, 0), new Vector3(W * 0.36f, 0.02f, 0.4f), Surf.Hazard, 0);
                    KitPro.Box(t, new Vector3(0, 0.33f, 0), new Vector3(0.4f, 0.02f, W * 0.36f), Surf.Hazard, 0);
                    // Eight cyan blinkers every 45° at 0.46W, near the disc rim.
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI / 4;
                        Kit.Ball(t, new Vector3(Mathf.Cos(a) * W * 0.46f, 0.35f, Mathf.Sin(a) * W * 0.46f), 0.3f, Beacon(RH.Cyan)).AddComponent<Blinker>();
                    }
                    // A control booth at the front-right corner, with a lamp aimed inward.
                    KitPro.Box(t, new Vector3(W * 0.42f, 1, -L * 0.42f), new Vector3(1.4f, 2, 1.2f), skin, 0.08f);
                    KitPro.Lamp(t, new Vector3(W * 0.42f, 2.2f, -L * 0.42f), new Vector3(-1, 0, 1), site, true);
                    break;
                case Style.Drill: // drill rig on a truss mast
                    Plinth(t, W, L, site);
                    // The body fills the back half of the pad, from z = 0 to 0.36L.
                    KitPro.Box(t, new Vector3(0, 1, L * 0.18f), new Vector3(W * 0.7f, 2.0f, L * 0.36f), skin, 0.12f);
                    // The z value is L * 0.18 - L * 0.18 - 0.03 = -0.03, just in front of the
                    // body's front face at z = 0.
                    KitPro.Box(t, new Vector3(0, 1.3f, L * 0.18f - L * 0.18f - 0.03f), new Vector3(W * 0.4f, 0.4f, 0.04f), win, 0.01f);
                    KitPro.Truss(t, new Vector3(0, 0, -L * 0.12f), new Vector3(0, 7.5f, -L * 0.12f), 1.1f, Surf.Hazard);
                    KitPro.Box(t, new Vector3(0, 7.6f, -L * 0.12f), new Vector3(1.6f, 0.4f, 1.6f), Surf.HullDark, 0.06f);
                    // The drill pipe and its collar hang from this Bobber node. The pipe also
                    // carries its own Spinner, so it turns while the node moves.
                    var bit = Kit.Node("bit", t, new Vector3(0, 0, -L * 0.12f));
                    bit.AddComponent<Bobber>().Set(Vector3.zero, 1.5f, new Vector3(0, 1.2f, 0));
                    KitPro.Cyl(bit.transform, new Vector3(0, 1.5f, 0), 0.22f, 5.2f, Surf.Steel, 0.02f, new Vector3(), 12).AddComponent<Spinner>().speed = 360;
                    KitPro.Cyl(bit.transform, new Vector3(0, 4.5f, 0), 0.5f, 0.6f, Surf.HullDark, 0.05f);
                    // The hose ends at z = 0 (L * 0.18 - L * 0.18), the body's front face.
                    KitPro.PipeRun(t, Surf.Rubber, 0.1f, new Vector3(0.3f, 6.5f, -L * 0.12f), new Vector3(1.2f, 6, 0), new Vector3(1.2f, 2, L * 0.18f - L * 0.18f));
                    KitPro.Lamp(t, new Vector3(0.6f, 7.3f, -L * 0.12f - 0.6f), Vector3.back, site, true);
                    break;
                case Style.Moxie: // oxygen generator: clean unit + roof fans
                    Plinth(t, W, L, site);
                    // The roof clutter is off because three fan housings sit on the roof.
                    Module(t, Vector3.zero, new Vector3(W * 0.76f, 3.0f, L * 0.6f), skin, site, seed, roof: false);
                    for (int i = 0; i < 3; i++)
                    {
                        // The housings sit at x = -0.23W, 0 and 0.23W.
                        float x = (i - 1) * W * 0.23f;
                        KitPro.Cyl(t, new Vector3(x, 3.1f, 0), 0.75f, 0.45f, Surf.HullDark, 0.05f);
                        KitPro.Cyl(t, new Vector3(x, 3.5f, 0), 0.62f, 0.06f, Surf.Steel, 0f).AddComponent<Spinner>().speed = 400;
                    }
                    // The accent-coloured pipe wraps around the +x side toward the back.
                    KitPro.PipeRun(t, Accent(site), 0.12f, new Vector3(W * 0.38f, 1.0f, -L * 0.2f), new Vector3(W * 0.46f, 1.0f, -L * 0.2f), new Vector3(W * 0.46f, 1.0f, L * 0.4f));
                    KitPro.Box(t, new Vector3(W * 0.38f, 1.5f, L * 0.1f), new Vector3(0.5f, 1.4f, 0.8f), Surf.HullLight, 0.05f);
                    break;
                case Style.Defense: // turret with launcher + radar dish
                    {
                        // No bollards; the hazard stripe is drawn separately below.
                        Plinth(t, W, L, site, false);
                        KitPro.Cyl(t, Vector3.zero, W * 0.3f, 1.0f, Surf.HullDark, 0.08f);
                        KitPro.Box(t, new Vector3(0, 0.13f, -L * 0.4f), new Vector3(W * 0.6f, 0.06f, 0.22f), Surf.Hazard, 0.01f);
                        // Turret is the yaw pivot and Launcher, its child, is the pitch pivot;
                        // DefenseTurret receives both plus the muzzle point.
                        var tur = Kit.Node("Turret", t, new Vector3(0, 1, 0)).transform;
                        KitPro.Cyl(tur, Vector3.zero, W * 0.24f, 0.45f, skin, 0.06f);
                        foreach (float sx in new[] { -1f, 1f })
                            KitPro.Box(tur, new Vector3(sx * 0.95f, 0.95f, 0), new Vector3(0.22f, 1.5f, 0.8f), Surf.Steel, 0.04f);
                        var pitch = Kit.Node("Launcher", tur, new Vector3(0, 1.3f, 0)).transform;
                        KitPro.Box(pitch, new Vector3(0, 0, 0.15f), new Vector3(1.5f, 0.95f, 1.9f), skin, 0.08f);
                        KitPro.Box(pitch, new Vector3(0, 0.5f, 0.15f), new Vector3(1.3f, 0.06f, 1.6f), Surf.HullDark, 0.02f);
                        for (int i = 0; i < 3; i++) for (int j = 0; j < 2; j++)
                            {
                                // A 3 x 2 grid of tube mouths at x = -0.42, 0, 0.42 and y = -0.2,
                                // 0.2, each with a red lens.
                                var p = new Vector3(-0.42f + i * 0.42f, -0.2f + j * 0.4f, 1.1f);
                                KitPro.Cyl(pitch, p, 0.15f, 0.06f, Surf.HullDark, 0.01f, new Vector3(90, 0, 0), 12);
                                Kit.Ball(pitch, p + new Vector3(0, 0, 0.02f), 0.09f, Beacon(RH.Red));
                            }
                        var muzzle = Kit.Node("Muzzle", pitch, new Vector3(0, 0, 1.3f)).transform;
                        // The DefenseTurret on the turret node puts the whole turret subtree on
                        // Combine's skip list, so those parts stay separate objects that can move.
                        var tt = tur.gameObject.AddComponent<DefenseTurret>();
                        tt.yaw = tur; tt.pitch = pitch; tt.muzzle = muzzle;
                        // The radar dish in the back-right corner turns at 45.
                        Dish(t, new Vector3(W * 0.36f, 0, L * 0.34f), 0.55f, 30f, 45f);
                        KitPro.Lamp(t, new Vector3(-W * 0.38f, 1.4f, -L * 0.38f), new Vector3(-1, 0, -1), site, false);
                        // The ring uses d.defenseRange as its radius and is flagged as defense,
                        // drawn in cyan.
                        var ring = root.AddComponent<HeatRing>();
                        ring.radius = d.defenseRange;
                        ring.defense = true;
                        ring.col = new Color(0.3f, 0.85f, 1f);
                        break;
                    }
                case Style.Lander: // lander: ship on a leg cluster with a side module
                    // A concrete disc instead of a plinth.
                    KitPro.Cyl(t, new Vector3(0, -0.5f, 0), W * 0.46f, 0.7f, Surf.Concrete, 0.1f, new Vector3(), 48);
                    ModelLib.StarshipUpper(t, 10).transform.localPosition = new Vector3(0, 0.4f, 0);
                    for (int i = 0; i < 6; i++)
                    {
                        var leg = KitPro.Box(t, new Vector3(0, 0.9f, 0), new Vector3(0.25f, 2.2f, 0.3f), Surf.HullDark, 0.04f);
                        // Each leg is tilted 18° outward, turned to i * 60°, and pushed 1.5 out;
                        // its foot pad sits at 1.85.
                        leg.transform.localRotation = Quaternion.Euler(18, i * 60, 0);
                        leg.transform.localPosition += Quaternion.Euler(0, i * 60, 0) * new Vector3(0, 0, -1.5f);
                        KitPro.Cyl(t, Quaternion.Euler(0, i * 60, 0) * new Vector3(0, 0, -1.85f), 0.35f, 0.1f, Surf.Steel, 0.02f, new Vector3(), 12);
                    }
                    // A 3 x 2.6 x 2.6 module: 2.6 exceeds 2.2, so it gets windows, and both roof
                    // sides exceed 2.4, so it gets greebles. One panel gives a 2.4-wide pane.
                    Module(t, new Vector3(W * 0.3f, 0, 0), new Vector3(3f, 2.6f, 2.6f), (site == SiteId.Moon) ? Surf.Foil : skin, site, seed, roof: true, door: true);
                    // The catwalk runs from 1.6 inside the module's -x face at 0.3W - 1.5 to x =
                    // 1.6 beside the ship.
                    KitPro.Catwalk(t, new Vector3(W * 0.3f - 1.6f, 2.4f, 0), new Vector3(1.6f, 2.4f, 0), 1f);
                    // The dish's z offset is measured from W, not L.
                    Dish(t, new Vector3(-W * 0.32f, 0, W * 0.25f), 1.0f, 45, 8);
                    // The beacon at 17 sits above the ship.
                    Kit.Ball(t, new Vector3(0, 17, 0), 0.35f, Beacon(RH.Red)).AddComponent<Blinker>();
                    break;
            }
            // Emissive props cast no shadows
            foreach (var r in root.GetComponentsInChildren<Renderer>())
                if (r.sharedMaterial != null && (r.sharedMaterial == win || r.sharedMaterial.name.StartsWith("beacon") || r.sharedMaterial.name == "lamplens"))
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Merges static single-material parts so each material draws as one mesh.
            Combine(root);
            // Drop meshes with broken bounds
            foreach (var rr in root.GetComponentsInChildren<Renderer>())
            {
                // The check covers merged meshes as well as unmerged parts.
                var bb = rr.bounds;
                float mag = bb.extents.magnitude;
                // Extents above 500 or any NaN or infinity mark a mesh as broken.
                if (float.IsNaN(mag) || float.IsInfinity(mag) || float.IsNaN(bb.center.x) || mag > 500f)
                {
                    Debug.LogWarning("[WelraTo] Removed broken mesh '" + rr.name + "' from " + d.id + " (bounds " + bb + ")");
                    // DestroyImmediate, not Destroy, so Age below no longer sees the removed
                    // renderer when it measures height.
                    Object.DestroyImmediate(rr.gameObject);
                }
            }
            // Weathering runs last so it measures the final, merged model.
            Age(root, W, L, site, seed);
            return root;
        }

        // ---------- HDRP weathering (no-op on Built-in) ----------
        static void Age(GameObject root, float W, float L, SiteId site, int seed)
        {
            // Only HDRP gets weathering; on other pipelines this returns before doing anything.
            if (!RP.HD) return;
            // Height from the structure's base
            float baseY = root.transform.position.y;
            float height = 0;
            // Disabled renderers and particle systems are left out so hidden or emitting parts
            // don't inflate the height.
            foreach (var r in root.GetComponentsInChildren<Renderer>())
                if (r.enabled && !(r is ParticleSystemRenderer))
                    height = Mathf.Max(height, (r.bounds.max.y - baseY) / Mathf.Max(0.0001f, root.transform.lossyScale.y));
            // Height is capped at 40 before it is passed on.
            HDRender.Weather(root.transform, W, L, Mathf.Min(height, 40f), site, seed);
        }

        // ---------- geometry merge ----------
        static void Combine(GameObject root)
        {
            // Collects parts by shared material reference; each group becomes one merged mesh.
            var byMat = new Dictionary<Material, List<CombineInstance>>();
            // Materials with at least one shadowless part. The whole merged mesh for such a
            // material is made shadowless.
            var noShadow = new HashSet<Material>();
            var used = new List<GameObject>();
            // Multiplying by the root's world-to-local matrix expresses each part's transform in
            // root space, so the merged mesh lines up when it is parented under root.
            Matrix4x4 inv = root.transform.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
            {
                var go = mf.gameObject;
                var mr = go.GetComponent<MeshRenderer>();
                // Only plain primitives
                if (mr == null || mf.sharedMesh == null) continue;
                // Exactly three components means Transform, MeshFilter and MeshRenderer. Any extra
                // component, such as a Spinner, Blinker or Light, keeps the part separate.
                if (go.GetComponents<Component>().Length != 3) continue; // plain: Transform+MF+MR only
                // Parts with children or more than one material are skipped.
                if (go.transform.childCount > 0 || mr.sharedMaterials.Length != 1) continue;
                // Objects named "lightpool" always stay separate.
                if (go.name == "lightpool") continue;
                // Also skip anything parented under an animator in the tree
                var p = go.transform; bool skip = false;
                // Walks from the part up through root itself, stopping at root's parent. A part
                // under any animator or named model subtree stays unmerged, because merging would
                // freeze its movement.
                while (p != null && p != root.transform.parent)
                {
                    if (p.GetComponent<Spinner>() != null || p.GetComponent<Bobber>() != null || p.GetComponent<Blinker>() != null
                        || p.GetComponent<DefenseTurret>() != null || p.name == "TowerModel"
                        || p.name == "HighBayDoor" || p.name == "ShipyardShip"
                        || p.name == "Stack" || p.name == "Starship" || p.name == "StarshipUpper") { skip = true; break; }
                    p = p.parent;
                }
                if (skip) continue;
                var mat = mr.sharedMaterial;
                if (mat == null) continue;
                if (!byMat.TryGetValue(mat, out var list)) byMat[mat] = list = new List<CombineInstance>();
                // Each part keeps its own mesh and its child-to-root matrix.
                list.Add(new CombineInstance { mesh = mf.sharedMesh, transform = inv * go.transform.localToWorldMatrix });
                if (mr.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off) noShadow.Add(mat);
                used.Add(go);
            }
            foreach (var kv in byMat)
            {
                // A material used by a single part gains nothing from merging, so that part is
                // left as it is.
                if (kv.Value.Count < 2) continue;
                // 32-bit indices let the merged mesh exceed 65535 vertices.
                var mesh = new Mesh { name = "combined_" + kv.Key.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                // Merging into one submesh with matrices applied gives a single draw for the
                // material.
                mesh.CombineMeshes(kv.Value.ToArray(), true, true);
                // Tangents are rebuilt for the merged geometry so normal-mapped materials shade
                // correctly.
                mesh.RecalculateTangents();
                var go = Kit.MeshObj("Combined_" + kv.Key.name, root.transform, mesh, kv.Key);
                if (noShadow.Contains(kv.Key))
                    go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Only parts whose group was actually merged (two or more) are removed.
            // DestroyImmediate clears them before the bounds check and Age that follow in Build.
            foreach (var go in used)
            {
                var mat = go.GetComponent<MeshRenderer>().sharedMaterial;
                if (byMat.TryGetValue(mat, out var l) && l.Count >= 2) Object.DestroyImmediate(go);
            }
        }
    }
}
