/*
 * Runs the player's placement input for the current site in one of three modes. In Build mode a
 * translucent ghost of the chosen building follows the mouse, snapped to the grid. Each frame the
 * ghost is checked against the site's rules and a per-cell footprint mesh is drawn; a left click
 * places it. In Pads mode the player drags a rectangle of grid cells, sees the price, and lays
 * foundation pads on release. With no mode active, a left click selects a building or colonist.
 * BeginBuild and BeginPads both call Cancel first, which resets the mode, the shared static range
 * flags and all preview objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WelraTo
{
    public class Placement : MonoBehaviour
    {
        public enum Mode { None, Build, Pads }
        public Mode mode = Mode.None;
        public BuildingDef def;
        /// <summary>
        /// Static, so other components can read them without a reference. BeginBuild sets them from
        /// the chosen building's heat and defense ranges, and Cancel clears them.
        /// </summary>
        public static bool ShowRanges;
        public static bool ShowDefense;
        public string Reason => reason;
        public bool Valid => valid;

        GameObject ghost;
        GameObject footprint;
        GameObject rangeRing;
        Material ghostOk, ghostBad;
        /// <summary>
        /// yaw is the rotation in 90-degree steps used for the footprint and placement; yawVis is
        /// the smoothed angle the ghost is drawn at.
        /// </summary>
        float yaw, yawVis;
        /// <summary>
        /// targetPos is the snapped centre used for checks and placement; ghostPos eases toward it
        /// for display only.
        /// </summary>
        Vector3 ghostPos, targetPos;
        /// <summary>
        /// lastValid remembers which material the ghost currently has, so the material is swapped
        /// only when validity changes.
        /// </summary>
        bool valid, lastValid;
        MeshFilter footMesh;
        bool padDrag;
        Vector2Int padStart, padEnd;
        GameObject padPreview;
        MeshFilter padPreviewMesh;
        string reason = "";

        /// <summary>
        /// Both properties resolve through GameManager.I on every access, so a change of current
        /// site is picked up without any caching here.
        /// </summary>
        Site S => GameManager.I.CurrentSite;
        Camera Cam => GameManager.I.rig.cam;

        void Awake()
        {
            // Valid and invalid ghost materials are made once and swapped in whole by SetGhostMat.
            ghostOk = Mats.Unlit(new Color(0.3f, 1f, 0.6f, 0.35f), true, true);
            ghostBad = Mats.Unlit(new Color(1f, 0.25f, 0.2f, 0.4f), true, true);
            // The footprint and pad preview objects are created once and hidden, then reused for
            // the lifetime of this component; their meshes are rebuilt in place each frame.
            footprint = new GameObject("Footprint");
            footMesh = footprint.AddComponent<MeshFilter>();
            var fr = footprint.AddComponent<MeshRenderer>();
            fr.sharedMaterial = Mats.Unlit(Color.white, true, false);
            fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            footprint.SetActive(false);
            padPreview = new GameObject("PadPreview");
            padPreviewMesh = padPreview.AddComponent<MeshFilter>();
            var pr = padPreview.AddComponent<MeshRenderer>();
            pr.sharedMaterial = Mats.Unlit(Color.white, true, false);
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            padPreview.SetActive(false);
            rangeRing = Kit.Flat("BuildZone", null, Vector3.zero, 1f, Kit.GlowMat(new Color(0.4f, 0.8f, 1f, 0.5f)));
            rangeRing.SetActive(false);
        }

        public void BeginBuild(BuildingDef d)
        {
            // Cancel destroys any previous ghost and resets mode and flags, so starting a new
            // build never leaves a second ghost behind.
            Cancel();
            def = d;
            mode = Mode.Build;
            yaw = 0; yawVis = 0;
            ghost = new GameObject("Ghost");
            BuildingVisuals.Build(d, ghost.transform, S.id);
            // strip particles / lights from ghost
            foreach (var p in ghost.GetComponentsInChildren<ParticleSystem>())
                Destroy(p.gameObject);
            foreach (var lt in ghost.GetComponentsInChildren<Light>())
                lt.enabled = false;
            foreach (var r in ghost.GetComponentsInChildren<HeatRing>())
                Destroy(r);
            foreach (var s in ghost.GetComponentsInChildren<SmokeStack>())
                Destroy(s);
            foreach (var nl in ghost.GetComponentsInChildren<NightLight>())
                Destroy(nl);
            // Starting with lastValid true and ghostOk applied keeps the pair in step; UpdateBuild
            // swaps to ghostBad on the first invalid frame.
            lastValid = true;
            SetGhostMat(ghostOk);
            // The ghost pops in from almost zero scale to full size.
            ghost.transform.localScale = Vector3.one * 0.01f;
            Tween.Scale(ghost.transform, Vector3.one, 0.35f, Ease.OutBack);
            footprint.SetActive(true);
            ShowRanges = d.heatRadius > 0f;
            ShowDefense = d.defenseRange > 0f;
            rangeRing.SetActive(true);
            rangeRing.transform.position = S.Origin + Vector3.up * 0.3f;
            // The ring radius is the same build radius that Check and PadCellOk test against.
            rangeRing.transform.localScale = Vector3.one * Grid.BuildRadius * 2f / 0.85f;
            // When the mouse is already over ground, both positions jump there, so the ghost does
            // not glide in from the world origin.
            if (Raycast(out var p0))
            {
                ghostPos = targetPos = p0;
                ghost.transform.position = p0;
            }
            Audio.Play(Sfx.Whoosh, 0.4f, 1.4f, 0.06f);
        }

        public void BeginPads()
        {
            Cancel();
            mode = Mode.Pads;
            rangeRing.SetActive(true);
            rangeRing.transform.position = S.Origin + Vector3.up * 0.3f;
            rangeRing.transform.localScale = Vector3.one * Grid.BuildRadius * 2f / 0.85f;
            GameManager.I.hud.Toast("Click and drag to lay foundation pads. Right-click to finish.", RH.Cyan);
        }

        void SetGhostMat(Material m)
        {
            // Every material slot of every renderer gets the same ghost material. The slot count
            // is kept so that each submesh of a multi-material mesh still renders.
            foreach (var r in ghost.GetComponentsInChildren<Renderer>())
            {
                var mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = m;
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        public void Cancel()
        {
            // Cancel can be called any number of times; with nothing active it only re-hides the
            // preview objects and clears the flags.
            if (ghost != null) Destroy(ghost);
            ghost = null; def = null; mode = Mode.None;
            ShowRanges = false; ShowDefense = false;
            padDrag = false;
            if (footprint != null) footprint.SetActive(false);
            if (padPreview != null) padPreview.SetActive(false);
            if (rangeRing != null) rangeRing.SetActive(false);
        }

        bool Raycast(out Vector3 p)
        {
            // Of all hits within 3000 units, only the nearest MeshCollider counts, so other
            // collider types are skipped. If none is hit, the method returns false and p stays at
            // zero.
            p = Vector3.zero;
            var ray = Cam.ScreenPointToRay(Input.mousePosition);
            var hits = Physics.RaycastAll(ray, 3000);
            float best = float.MaxValue;
            foreach (var h in hits)
            {
                if (h.collider is MeshCollider && h.distance < best) { best = h.distance; p = h.point; }
            }
            return best < float.MaxValue;
        }

        bool OverUI => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        void Update()
        {
            // No placement or selection input is read while the game is not playing or a cinematic
            // runs.
            if (GameManager.I == null || !GameManager.I.Playing || GameManager.I.inCinematic) return;
            if (mode == Mode.Build) UpdateBuild();
            else if (mode == Mode.Pads) UpdatePads();
            else UpdateSelect();
        }

        Vector3 SnapCentre(Vector3 world, Vector2Int size)
        {
            // Turns a world point into the centre of a snapped footprint. The minimum cell is
            // shifted by Grid.N / 2 and by half the footprint size, then scaled by the cell size.
            // For example, a footprint 3 cells wide has its centre 1.5 cells past its minimum
            // cell. The result is dropped onto the ground height.
            var min = Site.FootprintMin(world - S.Origin, size);
            var o = new Vector3((min.x - Grid.N / 2 + size.x / 2f) * Grid.Cell, 0, (min.y - Grid.N / 2 + size.y / 2f) * Grid.Cell);
            return S.Ground(S.Origin + o);
        }

        void UpdateBuild()
        {
            // Escape or right-click leaves Build mode; Cancel also clears def, so nothing below
            // may run after it, hence the return.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                Cancel(); Audio.Play(Sfx.Click, 0.5f, 0.7f, 0.06f); return;
            }
            if (Input.GetKeyDown(KeyCode.R))
            {
                // Mathf.Repeat keeps yaw in 0, 90, 180, 270.
                yaw = Mathf.Repeat(yaw + 90, 360);
                Audio.Play(Sfx.Click, 0.6f, 1.3f, 0.06f);
                Tween.Punch(ghost.transform, 0.15f, 0.25f);
            }
            var size = Building.RotatedSize(def, yaw);
            if (Raycast(out var hit)) targetPos = SnapCentre(hit, size);
            // 1 - exp(-dt * k) gives frame-rate independent smoothing. At 60 fps it moves about
            // 28% of the gap per frame. Unscaled time keeps the ghost responsive when game time is
            // slowed or paused.
            ghostPos = Vector3.Lerp(ghostPos, targetPos, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 20f));
            yawVis = Mathf.LerpAngle(yawVis, yaw, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f));
            // The bob ranges from 0.25 to 0.55 units above the snapped position.
            float bob = Mathf.Sin(Time.unscaledTime * 4f) * 0.15f + 0.4f;
            ghost.transform.position = ghostPos + Vector3.up * bob;
            ghost.transform.rotation = Quaternion.Euler(0, yawVis, 0);
            // Validity is tested on the snapped targetPos, not the smoothed display position, so a
            // click places exactly what was checked.
            valid = Check(targetPos, size, out reason);
            if (valid != lastValid) { SetGhostMat(valid ? ghostOk : ghostBad); lastValid = valid; }
            DrawFootprint(targetPos, size);
            if (Input.GetMouseButtonDown(0) && !OverUI)
            {
                if (valid) Place(targetPos);
                else { Audio.Play(Sfx.Error, 0.7f, 1f, 0.06f); Tween.ShakePos(ghost.transform, 0.6f, 0.3f, true); GameManager.I.hud.Toast(reason, RH.Red); }
            }
        }

        bool Occupied(int x, int y, Building ignore = null)
        {
            // Cells are tested against each building's half-open rectangle from footMin up to
            // footMin + footSize.
            foreach (var b in S.buildings)
            {
                if (b == ignore) continue;
                if (x >= b.footMin.x && x < b.footMin.x + b.footSize.x &&
                    y >= b.footMin.y && y < b.footMin.y + b.footSize.y) return true;
            }
            return false;
        }

        bool Check(Vector3 centre, Vector2Int size, out string why)
        {
            why = "";
            // Checks run in order and the first failure sets why. The order is build zone,
            // uniqueness, prerequisite, occupied cells, slope, then cost.
            var local = centre - S.Origin;
            // The zone test adds half the longer side to the centre's flat distance. For example,
            // a 3×2 footprint needs its centre 1.5 cells inside the build radius.
            if (RH.Flat(local).magnitude + Mathf.Max(size.x, size.y) * Grid.Cell * 0.5f > Grid.BuildRadius)
            {
                why = "Outside the build zone"; return false;
            }
            if (def.unique && S.CountAny(def.id) > 0) { why = "Only one " + def.name + " allowed"; return false; }
            if (!string.IsNullOrEmpty(def.requires) && S.CountBuilt(def.requires) == 0) { why = "Requires " + Defs.All[def.requires].name; return false; }
            // Terrain must be flat enough: compare highest and lowest ground within the footprint
            var min = Site.FootprintMin(local, size);
            // If size has a zero side the loop does not run, hi - lo stays negative and the slope
            // test passes.
            float lo = float.MaxValue, hi = float.MinValue;
            for (int x = 0; x < size.x; x++) for (int y = 0; y < size.y; y++)
            {
                if (Occupied(min.x + x, min.y + y)) { why = "Blocked by another structure"; return false; }
                float gh = S.HeightAt(S.Origin + Grid.CellCentre(min.x + x, min.y + y));
                lo = Mathf.Min(lo, gh); hi = Mathf.Max(hi, gh);
            }
            // The footprint is rejected when the highest and lowest cell-centre heights differ by
            // more than 2.4 units.
            if (hi - lo > 2.4f) { why = "Ground too steep"; return false; }
            if (!S.CanAfford(def.credits, def.steel))
            {
                // Credits are global on GameManager while steel is per site. If credits suffice,
                // the shortfall is reported as steel.
                why = GameManager.I.credits < def.credits ? "Not enough credits" : "Not enough steel on " + RH.SiteName(S.id);
                return false;
            }
            return true;
        }

        void DrawFootprint(Vector3 centre, Vector2Int size)
        {
            var min = Site.FootprintMin(centre - S.Origin, size);
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            // Each footprint cell becomes its own quad, 0.15 units above the ground at that cell,
            // with a half-size of 0.92. Heights are made relative to S.Origin because the mesh
            // object sits at S.Origin.
            for (int x = 0; x < size.x; x++)
                for (int y = 0; y < size.y; y++)
                {
                    var c = Grid.CellCentre(min.x + x, min.y + y);
                    float h = S.HeightAt(S.Origin + c) - S.Origin.y + 0.15f;
                    bool pad = S.HasPad(min.x + x, min.y + y);
                    // Per-cell vertex colour: red when the placement is invalid, green over a cell
                    // that already has a pad, orange otherwise.
                    Color col = !valid ? new Color(1, 0.2f, 0.2f, 0.45f) : pad ? new Color(0.3f, 1f, 0.5f, 0.5f) : new Color(1, 0.7f, 0.2f, 0.5f);
                    float hs = 0.92f;
                    int vi = verts.Count;
                    verts.Add(new Vector3(c.x - hs, h, c.z - hs));
                    verts.Add(new Vector3(c.x - hs, h, c.z + hs));
                    verts.Add(new Vector3(c.x + hs, h, c.z + hs));
                    verts.Add(new Vector3(c.x + hs, h, c.z - hs));
                    for (int k = 0; k < 4; k++) cols.Add(col);
                    tris.AddRange(new[] { vi, vi + 1, vi + 2, vi, vi + 2, vi + 3 });
                }
            // The mesh is created once and then cleared and refilled, so no new mesh is made each
            // frame.
            var m = footMesh.sharedMesh != null ? footMesh.sharedMesh : new Mesh();
            m.Clear();
            m.SetVertices(verts); m.SetColors(cols); m.SetTriangles(tris, 0);
            footMesh.sharedMesh = m;
            footprint.transform.position = S.Origin;
            // Pad coverage info tint
            float cov = S.PadCoverage(centre - S.Origin, size);
            var mr = footprint.GetComponent<MeshRenderer>().sharedMaterial;
            // The material tint is green only when pad coverage is at least 0.99. The same 0.99
            // threshold is used after placement for the off-foundation warning.
            var tintCol = !valid ? new Color(1, 0.2f, 0.2f, 0.45f) : cov >= 0.99f ? new Color(0.3f, 1f, 0.5f, 0.45f) : new Color(1, 0.7f, 0.2f, 0.45f);
            // Both colour property names are set so that the tint applies whichever of the two the
            // shader uses.
            mr.SetColor("_BaseColor", tintCol); mr.SetColor("_Color", tintCol);
        }

        void Place(Vector3 pos)
        {
            S.Spend(def.credits, def.steel);
            var b = Building.Create(def, S, pos, yaw, false);
            // Place effect: drop in from above
            b.transform.position = pos + Vector3.up * 6;
            // def and the site id are copied into locals for the tween's completion callback,
            // because Cancel below may clear def before the drop finishes.
            var pDef = def;
            var site = S.id;
            Tween.Move(b.transform, pos, 0.45f, Ease.OutBounce, false, () =>
            {
                FX.Dust(pos, pDef.WorldSize.x * 0.45f, GameManager.I.DustColor(site), 26);
                Juice.Shake(0.18f);
            });
            Audio.Play(Sfx.Place, 0.9f, 1f, 0.06f);
            if (def.credits > 0) Juice.FloatText(pos + Vector3.up * 5, "-$" + def.credits, RH.Gold, 0.9f);
            if (def.steel > 0) Juice.FloatText(pos + Vector3.up * 6.5f, "-" + def.steel + " Steel", RH.ResColor(Res.Steel), 0.9f);
            if (b.padCoverage < 0.99f)
                GameManager.I.hud.Toast("Built off-foundation: it will slowly decay. Lay pads first!", RH.Gold);
            GameManager.I.OnBuildingPlaced(b);
            // Holding Left Shift keeps Build mode for another copy, unless the building is unique
            // or another copy can no longer be afforded.
            if (!Input.GetKey(KeyCode.LeftShift) || def.unique || !S.CanAfford(def.credits, def.steel)) Cancel();

        }

        // Pad placement mode
        void UpdatePads()
        {
            // Right-click only cancels when no drag is in progress.
            if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetMouseButtonDown(1) && !padDrag)) { Cancel(); return; }
            // A release off the ground still ends the drag, without charging anything.
            if (!Raycast(out var hit)) { if (Input.GetMouseButtonUp(0)) padDrag = false; return; }
            var cell = Grid.ToCell(hit - S.Origin);
            if (Input.GetMouseButtonDown(0) && !OverUI) { padDrag = true; padStart = cell; }
            padEnd = padDrag ? cell : cell;
            // Without a drag, the rectangle is just the hovered cell, so the preview shows a
            // single pad.
            var a = padDrag ? padStart : cell;
            // The corners are ordered so the drag can go in any direction. For example, a start of
            // (5,8) and an end of (3,10) covers x 3..5 and y 8..10, up to 9 cells. Cells failing
            // PadCellOk are skipped and not counted.
            int x0 = Mathf.Min(a.x, padEnd.x), x1 = Mathf.Max(a.x, padEnd.x);
            int y0 = Mathf.Min(a.y, padEnd.y), y1 = Mathf.Max(a.y, padEnd.y);
            int count = 0;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    if (!PadCellOk(x, y)) continue;
                    count++;
                    var c = Grid.CellCentre(x, y);
                    float h = S.HeightAt(S.Origin + c) - S.Origin.y + 0.2f;
                    float hs = 0.94f;
                    int vi = verts.Count;
                    verts.Add(new Vector3(c.x - hs, h, c.z - hs));
                    verts.Add(new Vector3(c.x - hs, h, c.z + hs));
                    verts.Add(new Vector3(c.x + hs, h, c.z + hs));
                    verts.Add(new Vector3(c.x + hs, h, c.z - hs));
                    tris.AddRange(new[] { vi, vi + 1, vi + 2, vi, vi + 2, vi + 3 });
                }
            // Only cells that pass PadCellOk are priced, at the site's per-pad credit and steel
            // cost.
            float totalCr = count * Defs.PadCredits(S.id);
            float totalSt = count * Defs.PadSteel(S.id);
            bool canAfford = S.CanAfford(totalCr, totalSt);
            var m = padPreviewMesh.sharedMesh != null ? padPreviewMesh.sharedMesh : new Mesh();
            m.Clear();
            m.SetVertices(verts); m.SetTriangles(tris, 0);
            padPreviewMesh.sharedMesh = m;
            padPreview.transform.position = S.Origin;
            padPreview.SetActive(true);
            var mr = padPreview.GetComponent<MeshRenderer>().sharedMaterial;
            var pc = canAfford ? new Color(0.4f, 0.85f, 1f, 0.45f) : new Color(1, 0.3f, 0.2f, 0.45f);
            mr.SetColor("_BaseColor", pc); mr.SetColor("_Color", pc);
            GameManager.I.hud.SetCursorHint(count + " pads   $" + totalCr + (totalSt > 0 ? "  " + totalSt + " steel" : ""));
            // The purchase happens on release of a drag, re-testing each cell with PadCellOk so
            // that exactly the counted cells receive pads.
            if (padDrag && Input.GetMouseButtonUp(0))
            {
                padDrag = false;
                if (count == 0) return;
                if (!canAfford) { Audio.Play(Sfx.Error, 1f, 1f, 0.06f); GameManager.I.hud.Toast("Can't afford those pads", RH.Red); return; }
                S.Spend(totalCr, totalSt);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                        if (PadCellOk(x, y)) S.SetPad(x, y, true);
                // FX: dust burst over the batch
                var centre = S.Origin + (Grid.CellCentre(x0, y0) + Grid.CellCentre(x1, y1)) * 0.5f;
                FX.Dust(S.Ground(centre), Mathf.Max(x1 - x0, y1 - y0) + 2f, GameManager.I.DustColor(S.id), 20 + count / 2);
                Audio.Play(Sfx.Place, 0.7f, 1.2f, 0.06f);
                Juice.Shake(0.1f);
                Juice.FloatText(S.Ground(centre) + Vector3.up * 3f, "+" + count + " PADS  -$" + totalCr, RH.Cyan, 1f);
                GameManager.I.OnPadsLaid(S, count);
            }
        }

        bool PadCellOk(int x, int y)
        {
            // A cell qualifies only if it is inside the grid, has no pad yet and lies under no
            // building.
            if (!Grid.InGrid(x, y) || S.HasPad(x, y)) return false;
            if (Occupied(x, y)) return false;
            // Pads use the same build radius, but it is tested on each cell centre only.
            return Grid.CellCentre(x, y).magnitude < Grid.BuildRadius;
        }

        void UpdateSelect()
        {
            // The cursor hint set in Pads mode is cleared every frame while nothing is being
            // placed.
            GameManager.I.hud.SetCursorHint(null);
            if (!Input.GetMouseButtonDown(0) || OverUI) return;
            var ray = Cam.ScreenPointToRay(Input.mousePosition);
            // Unlike Raycast, this takes the nearest hit of any collider type. A building found in
            // the parents takes priority over a colonist, and a click on neither, or on nothing,
            // clears the selection.
            if (Physics.Raycast(ray, out var hit, 3000f))
            {
                var b = hit.collider.GetComponentInParent<Building>();
                if (b != null) { GameManager.I.Select(b); return; }
                var c = hit.collider.GetComponentInParent<Colonist>();
                if (c != null) { GameManager.I.SelectColonist(c); return; }
            }
            GameManager.I.Select(null);
        }
    }
}
