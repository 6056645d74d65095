using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace WelraTo
{
    /// <summary>A calm loading screen: black, a soft horizon glow, the title, a thin
    /// progress rule and a rotating tip. Measured in real seconds so it still advances while the
    /// game itself waits on its own loaders.</summary>
    public class LoadingScreen : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by Show, kept across scene loads, and reused after Hide deactivates it.
        /// </summary>
        public static LoadingScreen I;
        private CanvasGroup group;
        private Text status, tip;
        private Image fill, glow;
        private float target, shown;
        private float tipTimer;
        private int tipIndex;

        private static readonly string[] Tips =
        {
            "Lay foundation pads before you build. Anything on bare ground slowly decays.",
            "Storms cut solar output. Megapacks and gas turbines keep the lights on.",
            "Earth to Mars flights refuel at the Moon. Build a propellant depot there first.",
            "Tesla Bots repair damaged structures. Keep a Bot Bay close to the base.",
            "Press M to open Mission Control and plan your next Starship flight.",
            "Press 1, 2 or 3 to jump between Earth, the Moon and Mars.",
            "Space pauses the game. Plus and minus change the speed.",
            "Press B to build and F to lay foundations.",
            "Every launch needs propellant. Methalox plants and tank farms keep Starship flying.",
        };

        public static bool Visible => I != null && I.gameObject.activeSelf;

        /// <summary>Show the loading screen with an empty bar and a fresh tip.</summary>
        public static LoadingScreen Show(string firstStep = null)
        {
            if (I == null)
            {
                var go = new GameObject("LoadingScreen");
                DontDestroyOnLoad(go);
                I = go.AddComponent<LoadingScreen>();
                I.Build();
            }
            // Stops a Hide still running on this component, which would otherwise fade out and
            // deactivate the screen just shown again.
            I.StopAllCoroutines();
            I.gameObject.SetActive(true);
            I.group.alpha = 1f;
            I.group.blocksRaycasts = true;
            // Both must be reset here because Set only ever raises them.
            I.target = I.shown = 0f;
            I.fill.fillAmount = 0f;
            I.status.text = (firstStep ?? "Preparing").ToUpperInvariant();
            I.tipIndex = Random.Range(0, Tips.Length);
            I.tip.text = Tips[I.tipIndex];
            I.tipTimer = 0f;
            return I;
        }

        /// <summary>Boot splash: the studio mark sits centred on black with a wordmark
        /// beneath it. The logo rises, holds, then dissolves, and most of the time is spent
        /// fully visible so nobody feels it is a delay. Any key skips the hold.</summary>
        public static IEnumerator Splash()
        {
            Texture2D mark = Resources.Load<Texture2D>("Branding/StudioLogo");
            // With no logo resource there is no splash at all.
            if (mark == null) yield break;

            var go = new GameObject("Splash");
            // Sorted one above the loading screen's 1000, so the splash covers it if both are up.
            var cv = go.AddComponent<Canvas>(); cv.renderMode = RenderMode.ScreenSpaceOverlay; cv.sortingOrder = 1001;
            var cs = go.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; cs.referenceResolution = new Vector2(1920, 1080); cs.matchWidthOrHeight = 0.6f;
            var root = (RectTransform)go.transform;
            UI.Fill(UI.Panel(root, "Black", Color.black).rectTransform, 0f);
            var holder = UI.Fill(UI.Rect(root, "Content"));
            var grp = holder.gameObject.AddComponent<CanvasGroup>(); grp.alpha = 0f;

            // Max(1, ...) guards against a zero-height texture.
            float aspect = (float)mark.width / Mathf.Max(1, mark.height);
            // 2.133 is 640 / 300: wider marks are bounded by 640 width, others by 300 height.
            // Aspect 4 gives 640 x 160, aspect 1 gives 300 x 300.
            Vector2 sz = aspect > 2.133f ? new Vector2(640f, 640f / aspect) : new Vector2(300f * aspect, 300f);
            var logo = UI.Rect(holder, "Logo").gameObject.AddComponent<RawImage>();
            logo.texture = mark; logo.raycastTarget = false;
            UI.Place(logo.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 30), sz);

            // wordmark below the mark, letter-spaced
            UI.Place(UI.Track(UI.Label(holder, "PRESENTS", 18, RH.W(0.55f), UI.Body, TextAnchor.MiddleCenter), 0.5f).rectTransform,
                     new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, 1f), new Vector2(0, 30 - sz.y * 0.5f - 34), new Vector2(600, 30));
            float t = 0f; bool skip = false;
            // The creation frame is not timed, so its delta cannot eat into the fade-in.
            yield return null;
            const float inT = 0.9f, hold = 1.8f, outT = 0.7f;
            while (t < inT + hold + outT)
            {
                // Each frame counts at most 0.05 s, so a hitch slows the splash rather than
                // skipping the fade-in; the full run is 3.4 s.
                t += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                if (Input.anyKeyDown) skip = true;
                // Skipping jumps only to the start of the fade-out; the dissolve still plays.
                if (skip && t < inT + hold) t = inT + hold;
                grp.alpha = t < inT ? Tween.Evaluate(Ease.InOutCubic, t / inT)
                          : t < inT + hold ? 1f
                          : 1f - Tween.Evaluate(Ease.InOutCubic, (t - inT - hold) / outT);
                yield return null;
            }
            Destroy(go);
        }

        /// <summary>Push the bar forward. It never moves backwards.</summary>
        public void Set(float progress, string step = null)
        {
            // Out-of-range progress is clamped, and a lower value than before is ignored.
            target = Mathf.Max(target, Mathf.Clamp01(progress));
            // jump most of the way at once, ease the rest, so a step registers immediately
            // without the line snapping when the next one rolls in
            shown = Mathf.Max(shown, target - 0.08f);
            fill.fillAmount = shown;
            if (!string.IsNullOrEmpty(step)) status.text = step.ToUpperInvariant();
        }

        /// <summary>Fill to the end and fade out over the following frames.</summary>
        public IEnumerator Hide(float dur = 0.7f)
        {
            // This lifts shown to at least 0.92.
            Set(1f, null);
            float t = 0f;
            // A quarter second at 2 per second covers up to 0.5, more than the 0.08 Set leaves.
            while (t < 0.25f) { t += Time.unscaledDeltaTime; shown = Mathf.MoveTowards(shown, 1f, Time.unscaledDeltaTime * 2f); fill.fillAmount = shown; yield return null; }
            fill.fillAmount = 1f;
            // Input passes through as soon as the bar is full, while the screen is still fading.
            group.blocksRaycasts = false;
            t = 0f;
            while (t < dur) { t += Time.unscaledDeltaTime; group.alpha = 1f - Tween.Evaluate(Ease.InOutCubic, t / dur); yield return null; }
            gameObject.SetActive(false);
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // Unscaled time keeps the bar and tips moving while the game's time scale is 0.
            shown = Mathf.MoveTowards(shown, target, dt * 0.6f);
            fill.fillAmount = shown;
            if (glow != null)
                glow.color = new Color(1f, 1f, 1f, 0.82f + Mathf.Sin(Time.unscaledTime * 1.6f) * 0.08f);
            tipTimer += dt;
            // Tips rotate every 6.5 s and wrap to the start.
            if (tipTimer > 6.5f) { tipTimer = 0f; tipIndex = (tipIndex + 1) % Tips.Length; tip.text = Tips[tipIndex]; }
        }

        private void Build()
        {
            var cv = gameObject.AddComponent<Canvas>(); cv.renderMode = RenderMode.ScreenSpaceOverlay; cv.sortingOrder = 1000;
            var cs = gameObject.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; cs.referenceResolution = new Vector2(1920, 1080); cs.matchWidthOrHeight = 0.6f;
            gameObject.AddComponent<GraphicRaycaster>();
            group = gameObject.AddComponent<CanvasGroup>();
            var root = (RectTransform)transform;

            UI.Fill(UI.Panel(root, "Black", Color.black).rectTransform, 0f);

            // the horizon as a soft horizontal light near the bottom
            glow = UI.Panel(root, "HorizonGlow", Color.white, 0, false);
            // The sprite rect covers the whole 4 x 256 texture.
            glow.sprite = Sprite.Create(HorizonTexture(), new Rect(0f, 0f, 4f, 256f), new Vector2(.5f, .5f));
            glow.type = Image.Type.Simple;
            UI.Place(glow.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(.5f, 0f), Vector2.zero, new Vector2(0, 520));

            // title and one-line rule
            UI.Place(UI.Track(UI.Label(root, "WELRATO", 96, Color.white, UI.Head, TextAnchor.MiddleCenter), 0.22f).rectTransform,
                     new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 90), new Vector2(1600, 120));

            UI.Place(UI.Bar(root, RH.W(0.16f), Color.white, out fill, 0).rectTransform,
                     new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 8), new Vector2(560, 2));
            status = UI.Track(UI.Label(root, "", 17, RH.W(0.62f), UI.Body, TextAnchor.MiddleCenter), 0.24f);
            UI.Place(status.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -30), new Vector2(1200, 30));

            // tip at the bottom
            tip = UI.Label(root, "", 21, RH.W(0.7f), UI.Body, TextAnchor.MiddleCenter);
            UI.Place(tip.rectTransform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0, 70), new Vector2(1100, 60));
        }

        /// <summary>A four-pixel wide vertical falloff, stretched into a long soft bar: dark red
        /// below the planet's limb, a hot line at the limb, an orange haze fading out above.</summary>
        private static Texture2D HorizonTexture()
        {
            const int w = 4, h = 256;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var px = new Color[w * h];
            const float planet = 0.42f; // the planet's limb sits here in the bar
            for (int y = 0; y < h; y++)
            {
                // v runs from 0 on the bottom row to 1 on the top row.
                float v = y / (float)(h - 1);
                Color c;
                if (v > planet)
                {
                    // Haze alpha falls as a cube: halfway from the limb to the top it is 0.125 ×
                    // 0.55.
                    float up = Mathf.Pow(1f - Mathf.InverseLerp(planet, 1f, v), 3f);
                    c = new Color(0.95f, 0.42f, 0.18f, up * 0.55f);
                    // A narrow Gaussian band: its weight drops to about 0.37 roughly three rows
                    // from the limb.
                    float hot = Mathf.Exp(-Mathf.Pow((v - planet) * 90f, 2f));
                    c = Color.Lerp(c, new Color(1f, 0.82f, 0.62f), hot);
                }
                else
                {
                    float depth = Mathf.InverseLerp(0f, planet, v);
                    c = Color.Lerp(new Color(0.09f, 0.025f, 0.01f, 1f), new Color(0.42f, 0.13f, 0.05f, 1f), Mathf.Pow(depth, 1.6f));
                    float hot = Mathf.Exp(-Mathf.Pow((v - planet) * 90f, 2f));
                    c = Color.Lerp(c, new Color(1f, 0.7f, 0.45f), hot);
                }
                for (int x = 0; x < w; x++) px[y * w + x] = c;
            }
            t.SetPixels(px);
            // Passing true frees the CPU copy, so the pixels cannot be read or set again
            // afterwards.
            t.Apply(false, true);
            return t;
        }
    }
}
