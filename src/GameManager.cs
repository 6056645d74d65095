/*
 * Runs the whole game from one singleton MonoBehaviour. Boot creates the camera, sun, helper
 * components and HUD, then a coroutine builds the three sites as a menu backdrop and pre-renders
 * build-menu thumbnails. NewGame and ContinueGame destroy and rebuild the sites, reset credits,
 * objectives and colony, and then either load a save or seed Earth. Each frame, Update either
 * orbits the menu camera or ticks lighting, objectives, unit populations, hotkeys, shadow checks,
 * autosave and the lunar-dawn event. Other systems report back through the On* callbacks, which
 * change credits, crew, resources and objective flags. View chooses whose sky, fog and sun are
 * shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraTo
{
    // Orchestrates the whole game: three sites, the planetary dropship fleet, events, audio.
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned first thing in Boot; anything that reads it before Boot runs gets null.
        /// </summary>
        public static GameManager I;

        /// <summary>
        /// Cast to int to index sites, so the code relies on Earth, Moon and Mars mapping to slots
        /// 0, 1 and 2.
        /// </summary>
        public SiteId View = SiteId.Earth;
        public CameraRig rig;
        public HUD hud;
        public Placement placement;
        public Flights flights;

        /// <summary>
        /// Starting funds. StartRoutine resets them to the same 2500 and objective rewards add to
        /// them.
        /// </summary>
        public float credits = 2500f;
        /// <summary>
        /// Three fixed slots filled by BuildSitesRoutine. Their GameObjects are destroyed and the
        /// slots refilled whenever a game starts or the menu returns.
        /// </summary>
        public readonly Site[] sites = new Site[3];
        public Colony colony = new Colony();
        /// <summary>
        /// Stays null until StartRoutine creates it, which is why HazardsEnabled checks for null
        /// first.
        /// </summary>
        public Objectives objectives = null!;
        /// <summary>
        /// False in the menu scene; it gates the game half of Update, every Notify call and the
        /// locked-site check in SwitchView.
        /// </summary>
        public bool Playing;
        public bool inCinematic;
        /// <summary>
        /// Used as a 0–1 blend factor that thickens fog, dims ambient light and weakens the sun in
        /// both lighting paths.
        /// </summary>
        public float stormFog;
        /// <summary>
        /// Scaled game seconds since the session started. RefreshUnits checks it so bots spawned in
        /// the first second appear without sparks or sound.
        /// </summary>
        public float playTime;

        /// <summary>
        /// Time scales by speed index: 0 pauses, and 1, 2 and 3 give 1x, 2x and 4x.
        /// </summary>
        static readonly float[] Speeds = { 0f, 1f, 2f, 4f };
        int speedIndex = 1;

        public Building selected;
        public Colonist selectedColonist;
        public bool mapOpen;

        Light sun;
        Light nightLight;   // HD only: a moonlit fill for buildings in the night shadow
        /// <summary>
        /// The map state last passed to the HD post stack, so SetMap is called only when the map
        /// opens or closes.
        /// </summary>
        bool hdMapShown;

        public Site CurrentSite => sites[(int)View];
        public Site Site(SiteId s) => sites[(int)s];
        /// <summary>
        /// Returns 0 for an empty slot so callers needn't null-check during rebuilds.
        /// </summary>
        public float Night(SiteId s) => sites[(int)s] != null ? sites[(int)s].NightAmount : 0f;
        public int Speed => speedIndex;
        /// <summary>
        /// One row per site in slot order; column 0 labels the terrain phase and column 1 the
        /// scenery phase of that site's load.
        /// </summary>
        static readonly string[,] SiteSteps =
        {
            { "Shaping the Gulf coast", "Planting dunes and scrub" },
            { "Cratering the lunar surface", "Scattering regolith and boulders" },
            { "Raising the Martian dunes", "Strewing rocks across the plains" }
        };

        // Materials for the three skies: plugin sky if present, else a tinted procedural one.
        Material skyEarth, skyMoon, skyMars;

        /// <summary>
        /// Countdown in unscaled seconds. The first shadow sweep runs after one second and later
        /// sweeps every two.
        /// </summary>
        float sanitizeT = 1f;
        /// <summary>
        /// Static, so it outlives game restarts; keyed by renderer hash code so each disabled
        /// renderer is logged only once.
        /// </summary>
        static readonly HashSet<int> reported = new HashSet<int>();
        /// <summary>
        /// Counted in unscaled time, so pausing or 4x speed does not change the 60-second autosave
        /// cadence.
        /// </summary>
        float autosave;
        /// <summary>
        /// True while the menu backdrop is shown; Update then only circles the camera and skips all
        /// game logic.
        /// </summary>
        bool menuOrbit;

        /// <summary>
        /// Mars is the fall-through branch: any id other than Moon or Earth gets the rust colour.
        /// </summary>
        public Color DustColor(SiteId s) => s == SiteId.Moon
            ? new Color(0.6f, 0.6f, 0.62f)
            : s == SiteId.Earth ? new Color(0.78f, 0.7f, 0.56f) : new Color(0.75f, 0.42f, 0.25f);

        // Hazards ramp in per site once its objectives reach the third step: early on every site is calm.
        public bool HazardsEnabled(SiteId s) => objectives != null && objectives.index[(int)s] >= 3;

        // ===================== BOOT =====================

        public void Boot()
        {
            // Set before anything else so the components and HUD created below can already reach
            // the singleton.
            I = this;
            rig = CameraRig.Create();
            PostFX.Create(rig.cam);

            var sg = new GameObject("Sun"); sun = sg.AddComponent<Light>();
            sun.type = LightType.Directional; sun.shadows = LightShadows.Soft; sun.shadowStrength = 0.85f;
            RP.Setup(sun, true);
            // Registers this light as the scene sun, which the procedural skybox uses for its sun
            // disc.
            RenderSettings.sun = sun;

            // A second, moonlit light that lights the shadowed sides of buildings after dark,
            // so bases read instead of going flat black.
            if (RP.HD)
            {
                var ng = new GameObject("NightLight"); nightLight = ng.AddComponent<Light>();
                nightLight.type = LightType.Directional; nightLight.shadows = LightShadows.Soft;
                RP.Setup(nightLight, false);
                // Starts dark and off; UpdateEnvironmentHD enables it and sets its intensity once
                // the sun drops low.
                nightLight.intensity = 0f; nightLight.enabled = false;
            }

            // The sky materials must exist before any ApplyEnvironment call assigns them to
            // RenderSettings.
            BuildSkies();

            gameObject.AddComponent<Wetness>();
            gameObject.AddComponent<SiteEvents>();
            placement = gameObject.AddComponent<Placement>();
            flights = gameObject.AddComponent<Flights>();

            hud = HUD.Create();
            // The main menu is raised at once and sits behind the loading screen until BootRoutine
            // hides it.
            hud.ShowMainMenu(true);

            StartCoroutine(BootRoutine());
        }

        IEnumerator BootRoutine()
        {
            var ls = LoadingScreen.Show("Starting up");
            // Kept hidden while the splash plays, then re-shown for the heavy setup.
            ls.gameObject.SetActive(false);
            yield return LoadingScreen.Splash();
            ls.gameObject.SetActive(true);

            // Two empty frames pass so the re-shown loading screen is drawn before the site build
            // starts using up frames.
            yield return null;
            yield return null;
            // The site build fills the bar from 4% to 82%.
            yield return SetupMenuSceneRoutine(ls, 0.04f, 0.82f);

            // Pre-render building images for the build menu (deferred so nothing stalls this frame).
            ls.Set(0.84f, "Drawing up blueprints");
            yield return null;
            // Counts finished sites; the bar goes 0.84 → ~0.887 → ~0.933 → 0.98 as Earth, Moon and
            // Mars thumbnails complete.
            int t = 0;
            var thumbSites = new[] { SiteId.Earth, SiteId.Moon, SiteId.Mars };
            foreach (var ts in thumbSites)
            {
                yield return Thumbs.RenderAll(ts, Defs.BySite[ts]);
                ls.Set(0.84f + 0.14f * (++t / 3f));
            }

            // Dismisses the loading screen, passing 0.9 to Hide.
            yield return ls.Hide(0.9f);
        }

        // Terrain + scenery for every site, smoothed one site per frame so the load screen always
        // ticks between sites instead of freezing for several seconds at a stretch.
        IEnumerator BuildSitesRoutine(LoadingScreen ls, float p0, float p1)
        {
            // Sites are built strictly one after another; each InitRoutine is awaited before the
            // next site's GameObject is created.
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject("Site_" + ((SiteId)i));
                var site = go.AddComponent<Site>();
                // A C# for-loop shares one variable across iterations, so the callback captures
                // this per-iteration copy; otherwise later callbacks would read the advanced
                // counter.
                int idx = i;
                yield return site.InitRoutine((SiteId)i, (f, phase) =>
                {
                    if (ls == null) return;
                    // Maps per-site progress f into this routine's slice. With p0 = 0.04, p1 =
                    // 0.82, idx = 1 and f = 0.5, this gives Lerp(0.04, 0.82, 0.5) = 0.43. Any
                    // phase other than terrain or scenery passes a null label.
                    ls.Set(Mathf.Lerp(p0, p1, (idx + f) / 3f),
                        phase == "terrain" ? SiteSteps[idx, 0] : phase == "scenery" ? SiteSteps[idx, 1] : null);
                });
                // The slot is written only after InitRoutine finishes, so while a site is still
                // initialising its slot keeps whatever it held before.
                sites[i] = site;
            }
        }

        /// <summary>
        /// For each sky the code prefers a copy of a preset material from Resources and falls back
        /// to the bare built-in shader. Any of the three can end up null, and ApplyEnvironment then
        /// assigns a null skybox for that site.
        /// </summary>
        void BuildSkies()
        {
            // Procedural sky: three tunings of the same shader — the one guaranteed fallback.
            var procShader = Shader.Find("Skybox/Procedural");
            var panoShader = Shader.Find("Skybox/Panoramic");
            var procBase = Resources.Load<Material>("Materials/RH_SkyProcedural");
            var panoBase = Resources.Load<Material>("Materials/RH_SkyPanoramic");

            // Fallback chain: copy of the preset procedural material, else a new material on the
            // built-in procedural shader, else null.
            skyEarth = procBase != null ? new Material(procBase) : procShader != null ? new Material(procShader) : null;
            if (skyEarth != null)
            {
                skyEarth.SetColor("_SkyTint", new Color(0.45f, 0.6f, 0.9f));   // real blue-sky scattering
                skyEarth.SetColor("_GroundColor", new Color(0.40f, 0.38f, 0.35f));
                skyEarth.SetFloat("_AtmosphereThickness", 1.05f); skyEarth.SetFloat("_Exposure", 1.2f); skyEarth.SetFloat("_SunSize", 0.035f);
            }
            // A baked Earth panorama, when present, replaces the procedural dome.
            var earthImg = Resources.Load<Texture>("Textures/Sky/EarthSky");
            // A panorama texture replaces the tinted procedural Earth material entirely. That
            // material is dropped, and its tint settings no longer apply.
            if (earthImg != null && (panoBase != null || panoShader != null))
            {
                skyEarth = panoBase != null ? new Material(panoBase) : new Material(panoShader);
                skyEarth.SetTexture("_MainTex", earthImg);
                skyEarth.SetFloat("_Exposure", 1f);
            }

            // Mars: a generated panoramic sky when available, tinted procedural otherwise.
            skyMars = null;
            // Mars takes the panoramic route whenever any panoramic material or shader exists. Its
            // texture is generated at 1024x512, the 2:1 shape an equirectangular panorama needs.
            if (panoBase != null || panoShader != null)
            {
                skyMars = panoBase != null ? new Material(panoBase) : new Material(panoShader);
                skyMars.SetTexture("_MainTex", Mats.MarsSky(1024, 512));
                skyMars.SetFloat("_Exposure", 1f);
            }
            else if ((skyMars = procBase != null ? new Material(procBase) : procShader != null ? new Material(procShader) : null) != null)
            {
                // Reached only when no panoramic option exists; the assignment inside the
                // condition above picks the procedural material, and these settings give it a
                // dusty orange tint.
                skyMars.SetColor("_SkyTint", new Color(0.9f, 0.55f, 0.35f)); skyMars.SetColor("_GroundColor", new Color(0.45f, 0.25f, 0.15f));
                skyMars.SetFloat("_AtmosphereThickness", 2.4f); skyMars.SetFloat("_Exposure", 0.9f); skyMars.SetFloat("_SunSize", 0.025f);
            }

            // Moon sky: pitch-black lunar sky with stars (works with either shader).
            skyMoon = panoBase != null ? new Material(panoBase) : panoShader != null ? new Material(panoShader) : null;
            if (skyMoon != null)
            {
                // Only the panoramic route is tried for the Moon. With neither a preset nor the
                // panoramic shader, skyMoon stays null.
                skyMoon.SetTexture("_MainTex", Mats.StarSky(2048, 1024, new Color(0.004f, 0.005f, 0.012f), new Color(0.02f, 0.02f, 0.035f), 0.0016f, 11));
                skyMoon.SetFloat("_Exposure", 1f);
            }
        }

        // ---------------- menu scene & game start ----------------

        IEnumerator SetupMenuSceneRoutine(LoadingScreen ls, float p0, float p1)
        {
            // Rebuilds all three sites from scratch before dressing Earth as the backdrop.
            yield return BuildSitesRoutine(ls, p0, p1);

            ls?.Set(p1, "Raising the launch tower");
            yield return null;

            var s = sites[0];
            // The clock is a 0–1 day fraction; Update keeps re-pinning it near this value while
            // the menu orbit runs.
            s.clock = 0.62f;
            var tower = Building.Create(Defs.All["tower"], s, s.Ground(s.Origin + new Vector3(0, 0, 10)), 0f, true);
            var stack = tower.transform.Find("Visual/TowerModel/Stack");
            // The Stack child is forced visible so the menu tower shows a full vehicle, even
            // though no ship is ready.
            if (stack != null) stack.gameObject.SetActive(true);
            tower.GetComponentInChildren<Mechazilla>()?.ShowFullStack();
            Building.Create(Defs.All["highbay"], s, s.Ground(s.Origin + new Vector3(-22, 0, 4)), 90f, true);
            Building.Create(Defs.All["tankfarm"], s, s.Ground(s.Origin + new Vector3(16, 0, -4)), 0f, true);
            Building.Create(Defs.All["earth_hq"], s, s.Ground(s.Origin + new Vector3(-6, 0, -20)), 0f, true);

            // Forces Earth as the view and applies its sky before the orbit camera starts.
            View = SiteId.Earth;
            ApplyEnvironment(true);
            // Player camera input stays off while the menu camera is driven from script.
            rig.inputEnabled = false;
            rig.CinematicFixed(s.Origin + new Vector3(42, 14, -48), s.Origin + new Vector3(0, 18, 10));
            Audio.I.PlayMusic("WelraTo_Dawn", 1.5f);
            menuOrbit = true;
        }

        /// <summary>
        /// Both entry points share one routine; only the load flag differs.
        /// </summary>
        public void NewGame() => StartCoroutine(StartRoutine(false));
        public void ContinueGame() => StartCoroutine(StartRoutine(true));

        IEnumerator StartRoutine(bool load)
        {
            Audio.Play(Sfx.Whoosh, 0.8f, 0.8f);
            // Fades the screen to black before the existing sites are torn down, so the teardown
            // is never seen.
            yield return hud.FadeRoutine(1f, 0.6f);
            var ls = LoadingScreen.Show(load ? "Loading your colony" : "Preparing a new campaign");

            menuOrbit = false;
            // Destroy only takes effect at the end of the frame, so the next yield lets the old
            // sites disappear before new ones with the same names are built.
            for (int i = 0; i < 3; i++) if (sites[i] != null) Destroy(sites[i].gameObject);
            yield return null;
            yield return BuildSitesRoutine(ls, 0.04f, 0.8f);

            ls.Set(0.84f, load ? "Restoring your bases" : "Pouring the first foundations");
            yield return null;

            // State is reset before loading, so SaveSystem.Load writes into fresh Objectives and
            // Colony objects and a new game starts from the same values.
            flights.ResetAll(); inCinematic = false;
            objectives = new Objectives();
            colony = new Colony();
            credits = 2500f; playTime = 0f;
            // Short-circuits: a new game never touches the save, and a failed load falls back to a
            // fresh Earth setup.
            var loaded = load && SaveSystem.Load(this);
            if (!loaded) SetupEarth();

            hud.ShowMainMenu(false); hud.ShowGameHUD(true);
            Playing = true; rig.inputEnabled = true; rig.EndCinematic();
            // Playing is already true here, so the unlocked check in SwitchView applies. A loaded
            // game returns to the View that Load restored, and instant = true makes DoSwitch run
            // even when that view is already current.
            SwitchView(loaded ? View : SiteId.Earth, true);
            // Always resumes at 1x, whatever speed the save or the menu left behind.
            SetSpeed(1);

            ls.Set(0.96f, "Final checks");
            yield return null;
            // The fade-in runs on its own coroutine so it overlaps the loading screen's hide.
            StartCoroutine(hud.FadeRoutine(0f, 0.05f));
            yield return ls.Hide(0.8f);

            // The stage card and delayed tutorial appear only for a fresh campaign, never after a
            // load.
            if (!loaded)
            {
                hud.StageCard(SiteId.Earth);
                Tween.Delay(4.5f, () => hud.Tutorial(), false);
            }
        }

        void SetupEarth()
        {
            var s = sites[0];
            s.unlocked = true; s.clock = 0.06f; // pre-dawn
            // Both loops run from -2 to 1, laying a 4x4 block of 16 pad cells centred on the
            // grid's middle cell.
            for (int gx = -2; gx < 2; gx++) for (int gz = -2; gz < 2; gz++) s.SetPad(Grid.N / 2 + gx, Grid.N / 2 + gz, true);
            var hq = Building.Create(Defs.HQ(SiteId.Earth), s, s.Ground(s.Origin), 0f, true);
            // Counts the new HQ as fully on pads.
            hq.padCoverage = 1f;
            s.stock[(int)Res.Ore] = 40; s.stock[(int)Res.Steel] = 60;
            // Spawns the HQ's bots immediately instead of waiting for the next Update.
            RefreshUnits(s);
        }

        public void ReturnToMenu()
        {
            // Saves before teardown so the menu's Continue picks up exactly this state.
            SaveSystem.Save(this);
            StartCoroutine(MenuRoutine());
        }

        IEnumerator MenuRoutine()
        {
            // Resets the time scale so a paused or sped-up game doesn't carry it into the menu
            // scene.
            Time.timeScale = 1f;
            yield return hud.FadeRoutine(1f, 0.5f);
            hud.ShowMissions(false);
            // Playing goes false first, so Notify calls made during teardown are dropped.
            Playing = false; placement.Cancel(); hud.ShowGameHUD(false); hud.ShowPause(false);
            for (int i = 0; i < 3; i++) if (sites[i] != null) Destroy(sites[i].gameObject);
            flights.ResetAll(); inCinematic = false; rig.EndCinematic(); hud.Letterbox(false);
            var ls = LoadingScreen.Show("Returning to the main menu");
            yield return null;
            yield return SetupMenuSceneRoutine(ls, 0.05f, 0.95f);
            hud.ShowMainMenu(true);
            StartCoroutine(hud.FadeRoutine(0f, 0.05f));
            yield return ls.Hide(0.7f);
        }

        // ===================== MAIN LOOP =====================

        void Update()
        {
            // During the menu, none of the game logic below runs.
            if (menuOrbit)
            {
                // Detached orbit with its own clock so it never leaks into the game.
                var s = sites[0];
                // 0.05 rad/s gives a full circle of radius 60 about every 126 seconds, with height
                // bobbing between 12 and 20.
                float ang = Time.time * 0.05f;
                rig.CinematicFixed(s.Origin + new Vector3(Mathf.Cos(ang) * 60f, 16f + Mathf.Sin(ang * 0.7f) * 4f, Mathf.Sin(ang) * 60f - 10f),
                    s.Origin + new Vector3(0, 16, 6));
                // Pinned every frame so the backdrop lighting never drifts through dusk.
                s.clock = 0.63f;
                UpdateEnvironment(Time.deltaTime);
                return;
            }
            // The menu scene and loading gaps end here.
            if (!Playing) return;
            float dt = Time.deltaTime;
            playTime += dt;
            UpdateEnvironment(dt);
            // Objectives are ticked after lighting and before unit refresh each frame.
            objectives.Tick();

            // Unit populations and ship stacks refresh for EVERY unlocked site, even while
            // you're watching another planet.
            foreach (var s in sites)
                if (s.unlocked) { RefreshUnits(s); UpdateStacks(s); }

            // Hotkeys are read after the simulation steps for the frame.
            HandleHotkeys();

            // Unscaled time keeps the shadow sweep running while the game is paused.
            sanitizeT -= Time.unscaledDeltaTime;
            if (sanitizeT <= 0)
            {
                sanitizeT = 2f;
                SanitizeShadows();
            }

            autosave += Time.unscaledDeltaTime;
            // Saves are postponed while a launch, cinematic or pending landing is in flight; the
            // timer keeps growing, so the save fires on the first frame all three clear.
            if (autosave > 60f && !flights.launching && !inCinematic && flights.pendingLandings == 0)
            {
                autosave = 0; SaveSystem.Save(this);
                hud.Toast("Autosaved", RH.TextLo);
            }

            // Special event: dawn after a full lunar night celebrates the base.
            var mo = sites[1];
            // Edge detection on IsNight: the message fires on the frame the Moon goes from night
            // to day, and only once hazards are active there.
            if (mo.unlocked)
            {
                bool night = mo.IsNight;
                if (wasMoonNight && !night && HazardsEnabled(SiteId.Moon))
                {
                    objectives.lunarNightSurvived = true;
                    Notify("Dawn breaks over Shackleton. The base survived the lunar night!", RH.Green, null, Sfx.Complete);
                }
                wasMoonNight = night;
            }
        }

        /// <summary>
        /// Starts false, so the first frame after unlocking cannot read as a dawn.
        /// </summary>
        bool wasMoonNight;

        // Shadows whose bounds blow up (stray primitives, swarm shim props, pads) linger for
        // seconds as smeared dark blobs during camera moves, and one garbage caster can balloon
        // the shadow-map grid into visible horizontal banding. Anything with absurd or invalid
        // bounds is mis-authored art and loses its shadow.
        void SanitizeShadows()
        {
            // Walks every renderer still casting shadows. Shadows are turned off when the extents
            // length is NaN, infinite or over 250 units, when the centre's x is NaN, or when the
            // centre sits more than 2000 units above or below zero. A disabled shadow is never
            // turned back on.
            foreach (var r in RH.FindAll<Renderer>())
            {
                if (r == null || r.shadowCastingMode == ShadowCastingMode.Off) continue;
                // Particle renderers are skipped; their bounds are not checked.
                if (r is ParticleSystemRenderer) continue;
                Bounds b = r.bounds;
                float ext = b.extents.magnitude;
                if (float.IsNaN(ext) || float.IsInfinity(ext) || ext > 250f
                    || float.IsNaN(b.center.x) || Mathf.Abs(b.center.y) > 2000f)
                {
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    // HashSet.Add returns false for a hash already seen, so the warning prints
                    // only the first time.
                    if (reported.Add(r.GetHashCode()))
                        Debug.LogWarning("[WelraTo] Disabled shadow casting on '" + r.name + "' (parent '" + (r.transform.parent ? r.transform.parent.name : "-") + "'), bounds " + b + ". Please send this line to Claude.");
                }
            }
        }

        void HandleHotkeys()
        {
            // Escape is handled in priority order, one action per press: an active placement mode
            // swallows it, then an open map closes, then a selection clears, and only then does
            // the pause menu toggle.
            if (inCinematic) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (placement.mode != Placement.Mode.None) return;
                if (mapOpen) { hud.ShowMissions(false); return; }
                if (selected != null || selectedColonist != null) { Select(null); return; }
                hud.ShowPause(!hud.PauseOpen);
            }
            // With the pause menu open, every hotkey below is ignored.
            if (hud.PauseOpen) return;

            // From any speed other than paused, Space goes to pause, so 4x → pause → 1x.
            if (Input.GetKeyDown(KeyCode.Space)) SetSpeed(speedIndex == 0 ? 1 : 0);
            if (Input.GetKeyDown(KeyCode.F9))
            {
                // Toggles between quality 0 and 2; the default read is 2, and any nonzero stored
                // value flips to 0.
                int q = PlayerPrefs.GetInt("quality", 2) == 0 ? 2 : 0;
                PlayerPrefs.SetInt("quality", q);
                Bootstrap.ApplyQuality(q);
                PostFX.I?.ApplyQuality(q);
                hud.Toast(q == 0 ? "Shadows OFF (F9)" : "Shadows ON (F9)", RH.Cyan);
            }
            if (Input.GetKeyDown(KeyCode.Alpha1)) SwitchView(SiteId.Earth, false);
            // Moon and Mars hotkeys do nothing until those sites are unlocked; Earth needs no
            // check.
            if (Input.GetKeyDown(KeyCode.Alpha2) && sites[1].unlocked) SwitchView(SiteId.Moon, false);
            if (Input.GetKeyDown(KeyCode.Alpha3) && sites[2].unlocked) SwitchView(SiteId.Mars, false);
            if (Input.GetKeyDown(KeyCode.M)) hud.ShowMissions(!mapOpen);
            if (Input.GetKeyDown(KeyCode.B)) hud.ToggleBuildMenu();
            if (Input.GetKeyDown(KeyCode.F)) placement.BeginPads();
            // Plus and minus step within 1..3 only, so minus never pauses; pausing is left to
            // Space.
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus)) SetSpeed(Mathf.Min(3, speedIndex + 1));
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) SetSpeed(Mathf.Max(1, speedIndex - 1));
            if (Input.GetKeyDown(KeyCode.H))
            {
                var hq = CurrentSite.HQ;
                if (hq != null) rig.FlyTo(hq.transform.position, 60f);
            }
            // The HQ cannot be demolished. Selection is cleared before Demolish so the HUD stops
            // showing the building first.
            if (Input.GetKeyDown(KeyCode.Delete) && selected != null && !selected.def.hq)
            {
                var b = selected; Select(null); b.Demolish();
            }
        }

        /// <summary>
        /// No range check; every caller passes 0..3, matching the Speeds table.
        /// </summary>
        public void SetSpeed(int i)
        {
            speedIndex = i;
            Time.timeScale = Speeds[i];
            hud?.OnSpeedChanged(i);
        }

        // ---------------- units & build visuals ----------------

        void RefreshUnits(Site s)
        {
            // Totals the bot and truck allowance of finished buildings only. Spawning tops each
            // list up to that total, and nothing here removes units when the total drops.
            int bots = 0, trucks = 0;
            foreach (var b in s.buildings)
            {
                if (!b.Built) continue;
                bots += b.def.bots; trucks += b.def.trucks;
            }
            while (s.bots.Count < bots)
            {
                // Bots come from the first finished non-HQ building that grants bots, falling back
                // to the HQ and then to the site origin.
                var depot = s.Find(x => x.Built && x.def.bots > 0 && !x.def.hq) ?? s.HQ;
                // Spawns behind the depot by half its depth plus one unit, so new bots don't
                // appear inside the building.
                var pos = depot != null ? depot.transform.position + depot.transform.forward * -(depot.def.WorldSize.z * 0.5f + 1f) : s.Origin;
                var bot = TeslaBot.Spawn(s, pos + RH.Flat(UnityEngine.Random.insideUnitSphere) * 1.5f);
                // Spawn effects play only on the viewed site, and not in the first second of play,
                // so loading a base stays quiet.
                if (View == s.id && playTime > 1f)
                {
                    FX.Sparks(bot.transform.position + Vector3.up, RH.Cyan, 20, 4f);
                    Audio.Play(Sfx.Pop, 1f, 1f, 0.06f);
                    Juice.FloatText(bot.transform.position + Vector3.up * 2.5f, "TESLA BOT ONLINE", RH.Cyan, 0.8f);
                }
            }
            while (s.trucks.Count < trucks)
            {
                // Unlike bots, trucks have no HQ fallback; without a truck-granting building they
                // spawn at the site origin.
                var depot = s.Find(x => x.Built && x.def.trucks > 0);
                var pos = depot != null ? depot.transform.position - depot.transform.forward * (depot.def.WorldSize.z * 0.5f + 3f) : s.Origin;
                Cybertruck.Spawn(s, pos);
            }
        }

        void UpdateStacks(Site s)
        {
            // Does nothing while any launch is under way, so the stack and pad ship are left
            // untouched until it finishes.
            var tower = s.LaunchSite();
            if (tower == null || flights.launching) return;
            var stack = tower.transform.Find("Visual/TowerModel/Stack");
            // The stacked vehicle on the tower shows only while the site has at least one ship
            // ready.
            if (stack != null) stack.gameObject.SetActive(s.shipsReady > 0);
            // pad launches: the ship sits on its pad
            var padShip = tower.transform.Find("Visual/PadShip");
            // Pad-launch towers get a separate PadShip child. It is created once when ships become
            // ready and destroyed when none remain; the name lets Find detect it on later frames.
            if (tower.def.launchPad)
            {
                if (s.shipsReady > 0 && padShip == null)
                {
                    var l = ModelLib.StarshipUpper(tower.transform.Find("Visual"), 10f);
                    l.name = "PadShip";
                    l.transform.localPosition = new Vector3(0, 0.4f, 0);
                    // Starts flattened to zero height and tweens to full scale, so the ship
                    // appears to grow up out of the pad.
                    l.transform.localScale = new Vector3(1, 0, 1);
                    Tween.Scale(l.transform, Vector3.one, 0.8f, Ease.OutBack);
                }
                else if (s.shipsReady <= 0 && padShip != null) Destroy(padShip.gameObject);
            }
            // Starship under construction in the shipyard
            var yard = s.Find(x => x.def.shipyard && x.Built);
            // Only the first finished shipyard found on the site is updated.
            if (yard != null)
            {
                var ship = yard.transform.Find("Visual/ShipyardShip");
                // shipBuild >= 0 marks a build in progress, and its height follows
                // ShipBuildProgress with a floor of 0.05; with no build it sits at a 0.02 stub.
                if (ship != null) ship.localScale = new Vector3(1, s.shipBuild >= 0 ? Mathf.Max(0.05f, s.ShipBuildProgress) : 0.02f, 1);
            }
        }

        // ===================== VIEW =====================

        public void SwitchView(SiteId s, bool instant)
        {
            // Locked sites are refused only during play; the menu scene can show any site.
            if (!sites[(int)s].unlocked && Playing) return;
            // Choosing the current site again just flies the camera back to its HQ.
            if (s == View && !instant)
            {
                var hq0 = CurrentSite.HQ;
                if (hq0 != null) rig.FlyTo(hq0.transform.position, 70f);
                return;
            }
            if (instant) { DoSwitch(s); return; }
            StartCoroutine(SwitchRoutine(s));
        }

        /// <summary>
        /// The wipe covers the screen, the site swaps underneath it, and the wipe then reveals the
        /// new site before its title shows.
        /// </summary>
        IEnumerator SwitchRoutine(SiteId s)
        {
            Audio.Play(Sfx.Whoosh, 0.7f, 1f);
            yield return hud.WipeRoutine(true);
            DoSwitch(s);
            yield return hud.WipeRoutine(false);
            hud.SiteTitle(s);
        }

        void DoSwitch(SiteId s)
        {
            // Placement and selection belong to the old site, so both are cleared before View
            // changes.
            placement.Cancel(); Select(null);
            View = s;
            var site = CurrentSite;
            var hq = site.HQ;
            // Jumps without animation to the HQ, or to the origin if there is none yet, with the
            // same 70 and 35 values for every site.
            rig.JumpTo(hq != null ? hq.transform.position : site.Origin, 70f, 35f);
            ApplyEnvironment(true);
            Audio.I.PlayMusic(s == SiteId.Moon ? "Lunar_Dawn" : s == SiteId.Mars ? "Red_Dawn" : "Mission_Control", 2f);
            hud?.OnViewChanged();
        }

        /// <summary>
        /// Assigns the view's skybox and fog mode, then runs UpdateEnvironment with dt = 0, which
        /// forces the sun to snap to its target. It finishes by asking Unity to rebuild the ambient
        /// lighting from the new sky.
        /// </summary>
        public void ApplyEnvironment(bool snap)
        {
            PostFX.I?.SetSite(View);
            switch (View)
            {
                case SiteId.Earth: RenderSettings.skybox = skyEarth; RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear; break;
                // The Moon turns fog off, so its fog colour is never visible.
                case SiteId.Moon: RenderSettings.skybox = skyMoon; RenderSettings.fog = false; break;
                default: RenderSettings.skybox = skyMars; RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear; break;
            }
            RenderSettings.ambientMode = AmbientMode.Trilight;
            UpdateEnvironment(0f);
            DynamicGI.UpdateEnvironment();
        }

        /// <summary>
        /// Each site's clock runs 0–1, with daytime over the first (1 − nightFrac) of it and night
        /// over the rest. The sun's elevation and azimuth come from that clock, and the sun,
        /// ambient light and fog are set from them for the viewed site.
        /// </summary>
        void UpdateEnvironment(float dt)
        {
            var s = CurrentSite;
            if (s == null || sun == null) return;
            float night = s.nightFrac;
            float day = 1f - night;

            // HD pipelines light the scene with physical units.
            if (RP.HD)
            {
                UpdateEnvironmentHD(s, dt);
                return;
            }
            // While the map is open, the lighting is frozen to a fixed low-angle daylight pose
            // with a dim ambient probe.
            if (mapOpen)
            {
                sun.transform.rotation = Quaternion.Euler(8f, 75f, 0f);
                sun.color = new Color(1f, 0.97f, 0.92f); sun.intensity = 1.8f;
                var mapProbe = new UnityEngine.Rendering.SphericalHarmonicsL2(); mapProbe.AddAmbientLight(new Color(0.03f, 0.035f, 0.05f));
                RenderSettings.ambientProbe = mapProbe;
                return;
            }
            float clock = s.clock;
            float elev;          // sun elevation in degrees
            // Example with nightFrac = 0.4: at clock 0.3 the day sine peaks at 1, giving 62° on
            // Earth or Mars and 22° on the Moon; at clock 0.8 the night sine peaks, giving −30°.
            if (clock < day) elev = Mathf.Sin(clock / day * Mathf.PI) * (View == SiteId.Moon ? 22f : 62f);
            else elev = -Mathf.Sin((clock - day) / night * Mathf.PI) * 30f; // dips below horizon at night
            // The azimuth sweeps 340° over the whole cycle, night included.
            float azi = Mathf.Lerp(-80f, 260f, clock);
            // Desired target pose. The light only snaps to it once it drifts past a small angle,
            // so it doesn't jitter every frame.
            var target = Quaternion.Euler(Mathf.Max(elev, 8f), azi, 0f);
            // At elevation ≤ 0 the light fully uses a fixed 48° pose turned 150° from the sun's
            // azimuth, at 18° or more it fully follows the sun, and in between it is blended by a
            // smoothstep. So the directional light never goes below 8° and keeps lighting the base
            // at night.
            var targetSlow = Quaternion.Slerp(Quaternion.Euler(48f, azi + 150f, 0f), target, Mathf.SmoothStep(0, 1, Mathf.Clamp01(elev / 18f)));
            // The 0.4° threshold limits tiny per-frame rotations, which would make shadows
            // shimmer; a dt of 0 from ApplyEnvironment always snaps.
            if (Quaternion.Angle(sun.transform.rotation, targetSlow) > 0.4f || dt == 0f)
                sun.transform.rotation = targetSlow;

            // Peaks at 1 when the elevation is 6° and reaches 0 at −8° and 20°; at 13° it is 1 −
            // 7/14 = 0.5.
            float sunset = Mathf.Clamp01(1f - Mathf.Abs(elev - 6f) / 14f); // warm horizon colours
            Color sunCol, skyA, eqA, gndA, fogA;
            float amb;
            switch (View)
            {
                case SiteId.Earth:
                    sunCol = Color.Lerp(new Color(1f, 0.96f, 0.9f), new Color(1f, 0.55f, 0.30f), sunset);
                    sunCol = Color.Lerp(new Color(0.6f, 0.72f, 1f), sunCol, Mathf.Clamp01(elev / 18f));
                    amb = Mathf.Lerp(0.55f, 1.35f, Mathf.Clamp01(elev / 18f));
                    skyA = Color.Lerp(new Color(0.20f, 0.26f, 0.42f), new Color(0.50f, 0.62f, 0.85f), Mathf.Clamp01(elev / 18f));
                    eqA = Color.Lerp(new Color(0.16f, 0.19f, 0.28f), new Color(0.55f, 0.52f, 0.48f), Mathf.Clamp01(elev / 18f));
                    gndA = Color.Lerp(new Color(0.08f, 0.08f, 0.10f), new Color(0.30f, 0.27f, 0.22f), Mathf.Clamp01(elev / 18f));
                    fogA = Color.Lerp(new Color(0.10f, 0.13f, 0.22f), Color.Lerp(new Color(0.7f, 0.78f, 0.88f), new Color(0.95f, 0.6f, 0.4f), sunset), Mathf.Clamp01(elev / 18f));
                    // Storm: grey haze closes in, softening the sun and pulling the view in
                    fogA = Color.Lerp(fogA, new Color(0.30f, 0.33f, 0.38f), stormFog);
                    // A full storm cuts the Earth ambient and sun intensity by 55%.
                    amb *= 1f - stormFog * 0.55f;
                    // A full storm pulls Earth's linear fog in from 140–700 to 30–220 units.
                    RenderSettings.fogStartDistance = Mathf.Lerp(140f, 30f, stormFog);
                    RenderSettings.fogEndDistance = Mathf.Lerp(700f, 220f, stormFog);
                    break;
                case SiteId.Moon:
                    sunCol = Color.Lerp(new Color(0.55f, 0.7f, 1f), new Color(1f, 0.98f, 0.95f), Mathf.Clamp01(elev / 12f));
                    amb = Mathf.Lerp(0.85f, 1.7f, Mathf.Clamp01(elev / 12f));
                    skyA = Color.Lerp(new Color(0.02f, 0.025f, 0.04f), new Color(0.08f, 0.09f, 0.11f), Mathf.Clamp01(elev / 12f));
                    eqA = Color.Lerp(new Color(0.03f, 0.035f, 0.05f), new Color(0.12f, 0.12f, 0.13f), Mathf.Clamp01(elev / 12f));
                    gndA = Color.Lerp(new Color(0.01f, 0.01f, 0.015f), new Color(0.1f, 0.1f, 0.1f), Mathf.Clamp01(elev / 12f));
                    // ambient floor for night maintenance work (moonlight + starlight)
                    skyA += new Color(0.2f, 0.25f, 0.36f) * (1f - Mathf.Clamp01(elev / 12f));
                    // The Moon's floor grows as the sun sets: full at or below 0°, gone at 12° and
                    // above.
                    eqA += new Color(0.2f, 0.24f, 0.34f) * (1f - Mathf.Clamp01(elev / 12f));
                    gndA += new Color(0.08f, 0.09f, 0.12f) * (1f - Mathf.Clamp01(elev / 12f));
                    // Fog is switched off on the Moon, so black here is never seen.
                    fogA = Color.black; break;
                default:
                    sunCol = Color.Lerp(new Color(1f, 0.88f, 0.75f), new Color(0.6f, 0.75f, 1f), sunset);
                    sunCol = Color.Lerp(new Color(0.6f, 0.68f, 1f), sunCol, Mathf.Clamp01(elev / 18f));
                    amb = Mathf.Lerp(0.45f, 1.15f, Mathf.Clamp01(elev / 18f)) * (1f - stormFog * 0.65f);
                    skyA = Color.Lerp(new Color(0.20f, 0.17f, 0.26f), new Color(0.6f, 0.42f, 0.30f), Mathf.Clamp01(elev / 18f));
                    eqA = Color.Lerp(new Color(0.18f, 0.14f, 0.18f), new Color(0.50f, 0.32f, 0.22f), Mathf.Clamp01(elev / 18f));
                    gndA = Color.Lerp(new Color(0.08f, 0.06f, 0.06f), new Color(0.25f, 0.13f, 0.08f), Mathf.Clamp01(elev / 18f));
                    fogA = Color.Lerp(new Color(0.16f, 0.12f, 0.16f), new Color(0.78f, 0.55f, 0.4f), Mathf.Clamp01(elev / 18f));
                    // Storm fog on Mars darkens with the sun but keeps at least 30% of its amber.
                    fogA = Color.Lerp(fogA, new Color(0.6f, 0.35f, 0.2f) * Mathf.Max(0.3f, elev / 18f), stormFog);
                    // Storm: global dust event — murky amber, light crushed, world pulled in
                    RenderSettings.fogStartDistance = Mathf.Lerp(90f, 25f, stormFog);
                    RenderSettings.fogEndDistance = Mathf.Lerp(520f, 175f, stormFog);
                    break;
            }
            // The amb value computed above drives the sun's intensity; the ambient colours come
            // from skyA, eqA and gndA.
            sun.color = sunCol; sun.intensity = amb;
            sun.shadowStrength = View == SiteId.Moon ? 1f : 0.85f;
            RenderSettings.ambientSkyColor = skyA; RenderSettings.ambientEquatorColor = eqA; RenderSettings.ambientGroundColor = gndA;
            // A hand-built probe replaces the trilight ambient for anything lit by spherical
            // harmonics: a base of equator colour plus sky and ground colour along the vertical
            // axis.
            var probe = new UnityEngine.Rendering.SphericalHarmonicsL2(); probe.AddAmbientLight(eqA * 1.1f); probe.AddDirectionalLight(Vector3.down, skyA * 0.9f, 1f); probe.AddDirectionalLight(Vector3.up, gndA * 0.6f, 1f);
            RenderSettings.ambientProbe = probe;
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.fogColor = fogA;
            // Skipped on the Moon so the star texture keeps exposure 1. On Earth the blend factor
            // is elev/10 + 0.4, so exposure runs from 0.12 at −4° to 1.1 at 6°, and a full storm
            // halves it.
            if (RenderSettings.skybox != null && View != SiteId.Moon)
                RenderSettings.skybox.SetFloat("_Exposure", Mathf.Lerp(View == SiteId.Earth ? 0.12f : 0.3f, View == SiteId.Earth ? 1.1f : 0.9f, Mathf.Clamp01(elev / 10f + 0.4f)) * (1f - stormFog * 0.5f));

            // Night amounts for every site are pushed each frame, not just the viewed one, so
            // other sites' buildings are already right on switch.
            foreach (var site in sites)
                if (site != null) BuildingVisuals.SetNight(site.id, site.NightAmount);
        }

        // HD lighting: physical-unit sun with a moonlit fill light; the map view gets a fixed pose.
        void UpdateEnvironmentHD(Site s, float dt)
        {
            // Post effects may be absent; the HD lighting below still runs without them, only the
            // sky ticks are skipped.
            var hd = PostFX.I != null ? PostFX.I.HD : null;
            if (hd != null && hdMapShown != mapOpen) { hdMapShown = mapOpen; hd.SetMap(mapOpen); }
            if (mapOpen)
            {
                sun.transform.rotation = Quaternion.Euler(8f, 75f, 0f);
                sun.color = new Color(1f, 0.97f, 0.92f); RP.SetIntensity(sun, 1.8f);
                sun.shadows = LightShadows.None; if (nightLight != null) nightLight.enabled = false;
                // The map shows fixed daylight: elevation 30°, full day factor and no storm.
                if (hd != null) hd.Tick(30f, 1f, 0f, s.Origin.y);   // map mode: fixed daylight look
                return;
            }
            float night = s.nightFrac, day = 1f - night, clock = s.clock;
            float elev;
            if (clock < day) elev = Mathf.Sin(clock / day * Mathf.PI) * (View == SiteId.Moon ? 22f : 62f);
            else elev = -Mathf.Sin((clock - day) / night * Mathf.PI) * 30f;
            float azi = Mathf.Lerp(-80f, 260f, clock);
            // Unlike the non-HD path, this value rises from 0 at the horizon to 1 at 18° and is
            // passed to the HD sky.
            float sunset = Mathf.Clamp01(elev / 18f);

            // No 8° floor here: the physical sun really sets and the fill light below takes over.
            Quaternion target = Quaternion.Euler(elev, azi, 0f);
            if (Quaternion.Angle(sun.transform.rotation, target) > 0.3f || dt == 0f) sun.transform.rotation = target;

            // Physical lux per site; storms thin the sun.
            float lux = (View == SiteId.Earth ? 5f : View == SiteId.Moon ? 5.5f : 2.7f);
            lux *= 1f - stormFog * (View == SiteId.Mars ? 0.6f : 0.45f);
            sun.color = Color.white;   // the PhysicalSkyRenderer carries sun + sky colour
            // The sun fades across the horizon: off at −1.5°, half at 0°, full at 1.5° and above.
            sun.intensity = lux * Mathf.Clamp01((elev + 1.5f) / 3f);

            // Mars gets a smaller sun disc than Earth and the Moon.
            HDRender.SetSunSize(sun, View == SiteId.Mars ? 0.35f : 0.53f);

            // Moonlit fill: after dark the shadowed sides of buildings would go
            // pitch black, so a moonlit light takes over when the sun is low.
            float nf = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elev + 3f) / 9f));
            // nf is 1 at or below −3° and 0 at 6° or above, with a smoothstep in between; at 1.5°
            // the ratio is 0.5 and nf is 0.5. The fill light is turned 150° from the sun at a
            // fixed 50° height.
            if (nightLight != null)
            {
                nightLight.transform.rotation = Quaternion.Euler(50f, azi + 150f, 0f);
                nightLight.color = View == SiteId.Moon ? new Color(0.62f, 0.74f, 1f) : new Color(0.55f, 0.65f, 1f);
                nightLight.intensity = nf * (View == SiteId.Moon ? 1.1f : 0.55f) * (1f - stormFog * 0.5f);
                // Turned off entirely below 0.01 so a near-zero light isn't processed.
                nightLight.enabled = nf > 0.01f;
            }

            // Shadow arbitration: the big sun buys its shadow map during the day; after dark
            // the moonlight fill owns shadows. Never both — one full sweep per frame instead of two.
            bool sunShadows = elev > 2f || nightLight == null;
            // The sun owns shadows above 2°. Between about −1.5° and 2° the sun still gives light
            // while only the fill casts shadows.
            sun.shadows = sunShadows ? LightShadows.Soft : LightShadows.None;
            if (nightLight != null) nightLight.shadows = sunShadows ? LightShadows.None : LightShadows.Soft;

            // The HD sky is fed the raw elevation, day factor, storm and site height each frame.
            if (hd != null) hd.Tick(elev, sunset, stormFog, s.Origin.y);

            foreach (var site in sites)
                if (site != null) BuildingVisuals.SetNight(site.id, site.NightAmount);
        }

        // ===================== BUILDING / SELECTION =====================

        public void Select(Building b)
        {
            // Picking a building always clears the colonist selection. Passing null clears both,
            // with no sound, and the HUD is told either way.
            selected = b; selectedColonist = null;
            if (b != null) { Audio.Play(Sfx.Click, 0.7f, 1f); Tween.Punch(b.transform, 0.06f, 0.3f); }
            hud?.ShowInfo(b);
        }
        public void SelectColonist(Colonist c)
        {
            // The reverse of Select: choosing a colonist drops any building selection.
            selected = null; selectedColonist = c;
            Audio.Play(Sfx.Pop, 0.6f, 1.3f);
            Tween.Punch(c.transform, 0.2f, 0.35f);
            hud?.ShowColonist(c);
        }

        public void Notify(string msg, Color c, Building focus = null, Sfx sfx = Sfx.Beep)
        {
            if (!Playing) return;   // the menu scene isn't the player's world
            hud?.Notify(msg, c, focus);
            // Alarms play quieter than every other notification sound.
            Audio.Play(sfx, sfx == Sfx.Alarm ? 0.45f : 0.6f);
        }

        public void OnBuildingPlaced(Building b) { }
        public void OnBuildingRemoved(Building b) { }
        public void OnPadsLaid(Site s, int n) { }

        public void OnBuildingComplete(Building b)
        {
            // Shakes the camera only if the building finished on the site being viewed.
            if (b.site.id == View) Juice.Shake(0.08f);
        }

        // ===================== DROPSHIP FLEET =====================

        public void OnShipBuilt(Site s)
        {
            // The notification focuses the launch site; the celebration effects below appear only
            // if that site is on screen.
            Notify("Starship assembled on " + RH.SiteName(s.id) + "! Ready for launch.", RH.Cyan, s.LaunchSite(), Sfx.Complete);
            if (s.id == View) { var tower = s.LaunchSite(); if (tower != null) { FX.Confetti(tower.Top, 1.5f); Juice.Shake(0.25f); } }
        }
        public void OnStormSurvived(Site s)
        {
            // Only Mars storms count for the objective, and only after Mars hazards are active.
            if (s.id == SiteId.Mars && HazardsEnabled(SiteId.Mars)) objectives.marsStormSurvived = true;
        }

        public void OnLaunched(Flight f) { hud?.RefreshMissions(); }
        public void OnLaunchFailed(Site s) { hud?.RefreshMissions(); }

        public void OnObjectiveComplete(SiteId s, Objective o)
        {
            // The reward is credited before the victory check. The victory flag is set right away
            // so the delayed Victory screen is queued only once.
            credits += o.reward;
            hud.ObjectiveComplete(o);
            Audio.Play(Sfx.Complete, 0.9f, 1.1f);
            if (objectives.StageComplete(SiteId.Mars) && !objectives.victory)
            {
                objectives.victory = true;
                Tween.Delay(2f, () => hud.Victory(), true);
            }
        }

        public void UnlockSite(SiteId s)
        {
            // Does nothing if the site is already unlocked. Otherwise the site starts at dawn
            // (clock 0.05) and the stage never moves backwards.
            var site = sites[(int)s];
            if (site.unlocked) return;
            site.unlocked = true; site.clock = 0.05f;
            objectives.stage = Mathf.Max(objectives.stage, (int)s);
            Audio.Play(Sfx.Unlock, 1f, 1f);
            hud.RefreshTabs();
        }

        /// <summary>
        /// The first landing on a world lays pads, builds its HQ and drops a starter kit. Every
        /// landing, first included, unloads the cargo and crew.
        /// </summary>
        public void OnLanded(Flight f, Site dest, Vector3 spot, bool first)
        {
            if (first)
            {
                // Clear a pad and place the HQ
                var loc = Grid.ToCell(spot - dest.Origin);
                // Same 4x4 pad block as the Earth start, centred on the grid cell under the
                // landing spot.
                for (int gx = -2; gx < 2; gx++) for (int gz = -2; gz < 2; gz++) dest.SetPad(loc.x + gx, loc.y + gz, true);
                var hqDef = Defs.HQ(dest.id);
                // Converts the cell back to world space, so the HQ snaps to the grid instead of
                // sitting at the exact landing spot.
                var p = dest.Ground(dest.Origin + new Vector3((loc.x - Grid.N / 2) * Grid.Cell, 0, (loc.y - Grid.N / 2) * Grid.Cell));
                var hq = Building.Create(hqDef, dest, p, 0f, true);
                hq.padCoverage = 1f;
                FX.Dust(p, 10f, DustColor(dest.id), 60);
                Tween.Punch(hq.transform, 0.2f, 0.6f, false);
                // Direct deployment of starting resources & crew on the new world
                if (dest.id == SiteId.Moon)
                {
                    // The Moon kit brings two colonists; any other destination gets the Mars kit
                    // with four.
                    dest.Add(Res.Steel, 300); dest.Add(Res.Oxygen, 200); dest.Add(Res.Food, 150); dest.Add(Res.Water, 120);
                    for (int i = 0; i < 2; i++) colony.Spawn(dest, p + new Vector3(6 + i * 1.5f, 0, -3), RH.RandomName());
                    Notify("Lunar Base Kit deployed. Welcome to Shackleton Crater.", RH.Cyan, null, Sfx.Beep);
                }
                else
                {
                    dest.Add(Res.Steel, 260); dest.Add(Res.Oxygen, 350); dest.Add(Res.Food, 350); dest.Add(Res.Water, 250);
                    for (int i = 0; i < 4; i++) colony.Spawn(dest, p + new Vector3(6 + i * 1.5f, 0, -3), RH.RandomName());
                    Notify("The first humans have landed on Mars!", RH.Orange, null, Sfx.Unlock);
                }
                // Capacities are recalculated after the starter kit, and the HQ's bots are spawned
                // at once.
                dest.RecalcCaps();
                RefreshUnits(dest);
            }
            // Cargo + crew to the HQ
            var hub = dest.HQ;
            int n = 0;
            // Resource index 0 is skipped; only indices from 1 up to ResCount are unloaded.
            for (int r = 1; r < RH.ResCount; r++)
            {
                if (f.cargo[r] <= 0) continue;
                // The float text shows the amount Add returns, floored, which is not always the
                // cargo figure. Each line is stacked 1.5 units above the last.
                float added = dest.Add((Res)r, f.cargo[r]);
                if (View == dest.id)
                    Juice.FloatText((hub != null ? hub.Top : spot) + Vector3.up * (2 + n++ * 1.5f), "+" + Mathf.FloorToInt(added) + " " + RH.ResName((Res)r), RH.ResColor((Res)r), 1.1f);
            }
            for (int i = 0; i < f.crew; i++)
            {
                // Each crew member lands at a random spot within 4 units of the touchdown point.
                var c = colony.Spawn(dest, spot + RH.Flat(UnityEngine.Random.insideUnitSphere) * 4f, RH.RandomName());
                if (View == dest.id)
                    Juice.FloatText(c.transform.position + Vector3.up * 3f, "CREW ARRIVED", RH.Green, 0.8f);
            }
            // First landings already announced the kit above, so the generic landing message is
            // skipped for them.
            if (!first) Notify("Starship landed on " + RH.SiteName(dest.id) + (f.crew > 0 ? " with " + f.crew + " crew" : "") + ".", RH.Green, hub, Sfx.Landing);
            hud?.RefreshMissions();
        }
    }
}
