/*
 * Keeps one persistent audio object with two music decks, a looping ambience bed, a looping rumble
 * bed and a pool of 16 one-shot sources. Create must run before anything plays; the static Play
 * returns silently until it has. Init reads the saved volumes, synthesises a fallback clip for
 * each cue into bank, then loads recorded takes, which PlayInternal prefers. PlayMusic crossfades
 * between the two decks by flipping aActive. Update then eases the live deck, ambience and rumble
 * toward their targets each frame using unscaled time, so fades keep running whatever the time
 * scale is.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    /// <summary>
    /// Audio: two-deck crossfaded music, pooled SFX with per-cue pitch/volume jitter,
    /// ambient wind/rumble beds, and a master/music/sfx mix. Effects are synthesised at runtime,
    /// and recorded takes found under Resources/Sfx replace them.
    /// </summary>
    public class Audio : MonoBehaviour
    {
        /// <summary>
        /// Assigned by Create before Init runs; null means no audio object exists yet.
        /// </summary>
        public static Audio I;
        readonly List<AudioSource> pool = new();
        /// <summary>
        /// Synthesised clip per cue, built once in Build; used only when a cue has no recorded
        /// take.
        /// </summary>
        readonly Dictionary<Sfx, AudioClip> bank = new();
        // multiple recorded variations per cue, picked randomly so repeats never sound identical
        readonly Dictionary<Sfx, System.Collections.Generic.List<AudioClip>> takes = new();
        /// <summary>
        /// Unscaled time of the last accepted start of each cue, used for the 40 ms repeat filter.
        /// </summary>
        readonly Dictionary<Sfx, float> lastPlayed = new();
        AudioSource musicA, musicB, ambience, rumbleSrc;
        /// <summary>
        /// True while musicA is the live deck; PlayMusic flips it as each crossfade starts.
        /// </summary>
        bool aActive = true;
        /// <summary>
        /// Set while a crossfade tween runs, so Update's volume easing does not fight the tween.
        /// </summary>
        bool fading;
        /// <summary>
        /// Starts null, so the first PlayMusic call always loads a clip.
        /// </summary>
        string currentTrack;
        /// <summary>
        /// Sample rate of every synthesised clip: a clip of dur seconds has ceil(dur × SR) samples.
        /// </summary>
        const int SR = 44100;

        // Per-cue gain trim.
        static readonly Dictionary<Sfx, float> gain = new() {
            { Sfx.Whoosh, 0.55f }, { Sfx.Hover, 0.8f }
        };

        public float Master = 1f, MusicVol = 0.7f, SfxVol = 0.9f;
        /// <summary>
        /// Multiplier on the music target volume, driven by Duck; 1 leaves music at MusicVol.
        /// </summary>
        float duck = 1f;
        /// <summary>
        /// rumbleTarget starts at 0, so the rumble loop plays silently until SetRumble raises it.
        /// </summary>
        float ambTarget = 0.15f, ambPitch = 1f, rumbleTarget;

        public static void Create()
        {
            // A second call does nothing, so there is only ever one instance.
            if (I != null) return;
            var go = new GameObject("~Audio");
            DontDestroyOnLoad(go);
            I = go.AddComponent<Audio>();
            I.Init();
        }

        void Init()
        {
            Master = PlayerPrefs.GetFloat("vol_master", 1f);
            MusicVol = PlayerPrefs.GetFloat("vol_music", .7f);
            SfxVol = PlayerPrefs.GetFloat("vol_sfx", .9f);

            // Every looping source starts at volume 0 and is raised by Update or a crossfade.
            musicA = gameObject.AddComponent<AudioSource>(); musicA.loop = true; musicA.volume = 0;
            musicB = gameObject.AddComponent<AudioSource>(); musicB.loop = true; musicB.volume = 0;
            ambience = gameObject.AddComponent<AudioSource>(); ambience.loop = true; ambience.volume = 0;
            rumbleSrc = gameObject.AddComponent<AudioSource>(); rumbleSrc.loop = true; rumbleSrc.volume = 0;

            // The pool size caps how many one-shots can sound at once.
            for (int i = 0; i < 16; i++)
            {
                var s = gameObject.AddComponent<AudioSource>(); s.playOnAwake = false;
                pool.Add(s);
            }

            // Build must come first, because the rumble line below falls back to bank[Sfx.Rumble].
            Build();
            LoadRecorded();
            // A 6 s wind render loses its 0.5 s crossfade tail, leaving a 5.5 s loop.
            ambience.clip = Wind(6); ambience.Play();
            // The first recorded Rumble take is used if any exists; otherwise the synthesised one.
            rumbleSrc.clip = takes.TryGetValue(Sfx.Rumble, out var rv) && rv.Count > 0 ? rv[0] : bank[Sfx.Rumble]; rumbleSrc.Play();
            AudioListener.volume = Master;
        }

        /// <summary>
        /// Master takes effect at once through the listener. Music and ambience settle toward the
        /// new levels through Update, and the SFX level applies from the next Play.
        /// </summary>
        public void ApplyVolumes()
        {
            AudioListener.volume = Master;
            PlayerPrefs.SetFloat("vol_master", Master);
            PlayerPrefs.SetFloat("vol_music", MusicVol);
            PlayerPrefs.SetFloat("vol_sfx", SfxVol);
        }

        // ================================================================ MUSIC

        public void PlayMusic(string track, float fade = 2f)
        {
            // Requesting the current track again does not restart it.
            if (track == currentTrack) return;
            var clip = Resources.Load<AudioClip>("Music/" + track);
            // A missing clip leaves currentTrack unchanged, so the same name can be tried again.
            if (clip == null) return;
            currentTrack = track;
            var from = aActive ? musicA : musicB;
            var to = aActive ? musicB : musicA;
            aActive = !aActive;
            to.clip = clip; to.time = 0; to.volume = 0; to.Play();
            // Captures the outgoing deck's level, ducking included, so its fade starts from what
            // is audible.
            float fv = from.volume;
            fading = true;
            // The callback sets the new deck to k × MusicVol and the old one to (1 − k) × fv. The
            // completion stops the old deck and clears fading. Duck is not applied during the
            // fade; afterwards Update pulls the level down at 1 unit per second, e.g. from 0.7 to
            // 0.35 in 0.35 s.
            Tween.Value(this, 1, 0, 1, fade, Ease.InOutCubic,
                k => { to.volume = k * MusicVol; from.volume = (1 - k) * fv; },
                true, () => { from.Stop(); fading = false; });
        }

        /// <summary>Temporarily lower the music.</summary>
        public void Duck(float amount, float time)
        {
            // Drives duck between amount and 1 over time seconds. The music follows through
            // Update, so the audible change can lag the tween.
            Tween.Value(this, 2, amount, 1f, time, Ease.InQuad, v => duck = v);
        }

        // ================================================================ AMBIENCE

        public void SetAmbience(float vol, float pitch) { ambTarget = vol; ambPitch = pitch; }
        public void SetRumble(float v) { rumbleTarget = v; }

        void Update()
        {
            var live = aActive ? musicA : musicB;
            // Moves the live deck by at most unscaledDeltaTime per frame, which is 1 volume unit
            // per second.
            if (!fading && live.isPlaying) live.volume = Mathf.MoveTowards(live.volume, MusicVol * duck, Time.unscaledDeltaTime);
            // Each frame closes a fraction of the gap: at 60 fps that is about 3.3%, reaching its
            // target smoothly.
            ambience.volume = Mathf.Lerp(ambience.volume, ambTarget * SfxVol, Time.unscaledDeltaTime * 2);
            ambience.pitch = Mathf.Lerp(ambience.pitch, ambPitch, Time.unscaledDeltaTime * 2);
            // Rumble eases at twice the ambience rate. Both beds scale with SfxVol, not MusicVol.
            rumbleSrc.volume = Mathf.Lerp(rumbleSrc.volume, rumbleTarget * SfxVol, Time.unscaledDeltaTime * 4);
        }

        // ================================================================ SFX

        public static void Play(Sfx s, float vol = 1, float pitch = 1, float pitchVar = .06f)
        {
            if (I == null) return;
            I.PlayInternal(s, vol, pitch, pitchVar);
        }

        void PlayInternal(Sfx s, float vol, float pitch, float pitchVar)
        {
            AudioClip clip;
            // With several takes, each call picks one uniformly at random.
            if (takes.TryGetValue(s, out var tl) && tl.Count > 0) clip = tl[UnityEngine.Random.Range(0, tl.Count)];
            else if (!bank.TryGetValue(s, out clip)) return;
            // Example: Whoosh at vol 1 becomes 0.55, then 0.495 after SfxVol 0.9.
            if (gain.TryGetValue(s, out var rg)) vol *= rg;
            // de-duplicate rapid repeats of the same one-shot
            float now = Time.unscaledTime;
            // A blocked call does not refresh the timestamp, so the window is measured from the
            // last sound that actually started.
            if (lastPlayed.TryGetValue(s, out var last) && now - last < 0.04f) return;
            lastPlayed[s] = now;
            AudioSource src = null;
            foreach (var p in pool) if (!p.isPlaying) { src = p; break; }
            // When all 16 sources are busy, a random one is stolen and its current sound is cut
            // off.
            if (src == null) src = pool[UnityEngine.Random.Range(0, pool.Count)];
            // With pitch 1 and pitchVar .06, the playback pitch lands between 0.94 and 1.06.
            src.pitch = pitch + UnityEngine.Random.Range(-pitchVar, pitchVar);
            // Only SfxVol is applied here; Master reaches one-shots through AudioListener.volume.
            src.volume = vol * SfxVol;
            src.clip = clip;
            src.Play();
        }

        // ---------------------------------------------------------------- recorded takes

        // Recorded takes under Resources/Sfx, named like Click_01.wav, Rumble_1.wav, etc.
        void LoadRecorded()
        {
            // Every clip under Resources/Sfx is considered, whatever its suffix.
            var all = Resources.LoadAll<AudioClip>("Sfx");
            foreach (var c in all)
            {
                var n = c.name;
                // accept Cue_01 ... Cue_09
                var us = n.LastIndexOf('_');
                // Drops everything from the last underscore, so Click_01 becomes Click. A name
                // with no underscore, or one only at the start, is parsed whole.
                if (us > 0) n = n.Substring(0, us);
                // Names that match no Sfx value are skipped.
                if (!Enum.TryParse(n, out Sfx s)) continue;
                if (!takes.TryGetValue(s, out var l)) takes[s] = l = new System.Collections.Generic.List<AudioClip>();
                l.Add(c);
            }
        }

        // ---------------------------------------------------------------- synthesis

        delegate float Gen(float t, float dur);

        AudioClip Make(string name, float dur, Gen g)
        {
            // Example: a 0.06 s click gives ceil(2646) = 2646 samples.
            int n = Mathf.CeilToInt(dur * SR);
            var data = new float[n];
            // The small floor keeps the division below finite for a silent generator.
            float peak = 0.0001f;
            for (int i = 0; i < n; i++) { data[i] = g(i / (float)SR, dur); peak = Mathf.Max(peak, Mathf.Abs(data[i])); }
            // Every clip is scaled to a 0.9 peak, so uniform factors inside a generator, such as
            // hover's × .4, cancel out. Loudness between cues comes from the gain table and the
            // vol argument instead.
            float norm = 0.9f / peak;
            for (int i = 0; i < n; i++) data[i] *= norm;
            var clip = AudioClip.Create(name, n, 1, SR, false);
            clip.SetData(data, 0);
            return clip;
        }

        // envelopes & primitives
        static float Env(float t, float a, float d) => t < a ? t / a : Mathf.Exp(-(t - a) / d);
        static float Sq(float p) => Mathf.Sin(p) > 0 ? 1f : -1f;
        static float Noise() => UnityEngine.Random.value * 2 - 1;
        /// <summary>
        /// One-pole low-pass state shared by every generator, so each clip starts from where the
        /// previous one left it.
        /// </summary>
        float lp;
        /// <summary>
        /// A smaller k gives darker, slower noise; k = 1 passes white noise straight through.
        /// </summary>
        float LpNoise(float k) { lp += (Noise() - lp) * k; return lp; }

        void Build()
        {
            // UI clicks
            bank[Sfx.Click] = Make("click", .06f, (t, d) => Mathf.Sin(2 * Mathf.PI * (1800 - t * 9000) * t) * Env(t, .001f, .012f));
            bank[Sfx.Hover] = Make("hover", .04f, (t, d) => Mathf.Sin(2 * Mathf.PI * 2600 * t) * Env(t, .001f, .008f) * .4f);
            bank[Sfx.Pop] = Make("pop", .12f, (t, d) => Mathf.Sin(2 * Mathf.PI * (300 + 900 * Mathf.Exp(-t * 40)) * t) * Env(t, .002f, .04f));

            // construction
            bank[Sfx.Place] = Make("place", .5f, (t, d) =>
            {
                // The pitch term decays from 130 toward 40, giving a falling low thud.
                float thud = Mathf.Sin(2 * Mathf.PI * (90 * Mathf.Exp(-t * 6) + 40) * t) * 1.2f;
                float scrape = LpNoise(.25f) * Env(t, .001f, .05f);
                return (thud + scrape) * Env(t, .002f, .12f);
            });
            bank[Sfx.Build] = Make("build", .25f, (t, d) =>
            {
                float buzz = Sq(2 * Mathf.PI * 220 * t) * .3f + Noise() * .5f;
                return buzz * Env(t, .001f, .03f);
            });
            bank[Sfx.Complete] = Make("complete", .9f, (t, d) =>
            {
                float s = 0;
                float[] f = { 523.25f, 659.25f, 783.99f, 1046.5f }; // C maj ascending
                for (int i = 0; i < 4; i++)
                {
                    // Notes start 80 ms apart and carry a 6 Hz tremolo of ±30%.
                    float onset = i * .08f;
                    if (t > onset) s += Mathf.Sin(2 * Mathf.PI * f[i] * t) * Env(t - onset, .005f, .25f) * (1 + .3f * Mathf.Sin(2 * Mathf.PI * 6 * t));
                }
                return s;
            });
            bank[Sfx.Unlock] = Make("unlock", 2.2f, (t, d) =>
            {
                float s = 0;
                float[] f = { 261.6f, 329.6f, 392.0f, 523.3f, 659.3f, 784.0f };
                for (int i = 0; i < 6; i++)
                {
                    float onset = i * .12f;
                    // Each note adds a quieter partial at 2.01 times its frequency, 120 ms apart.
                    if (t > onset) s += (Mathf.Sin(2 * Mathf.PI * f[i] * t) + .3f * Mathf.Sin(2 * Mathf.PI * f[i] * 2.01f * t)) * Env(t - onset, .01f, .7f);
                }
                return s + LpNoise(.05f) * Env(t, .3f, .6f) * .6f;
            });
            bank[Sfx.Error] = Make("error", .28f, (t, d) =>
            {
                // The tone drops from 160 to 120 at 0.12 s.
                float s = Sq(2 * Mathf.PI * (t < .12f ? 160 : 120) * t);
                return s * Env(t, .002f, .12f) * .5f;
            });
            bank[Sfx.Coin] = Make("coin", .35f, (t, d) =>
            {
                // A second, higher tone replaces the first after 70 ms.
                float f = t < .07f ? 988 : 1319;
                return Mathf.Sin(2 * Mathf.PI * f * t) * Env(t, .002f, .12f);
            });
            bank[Sfx.Beep] = Make("beep", .15f, (t, d) => Mathf.Sin(2 * Mathf.PI * 1200 * t) * Env(t, .003f, .05f));
            bank[Sfx.Countdown] = Make("count", .4f, (t, d) => (Mathf.Sin(2 * Mathf.PI * 880 * t) + .5f * Mathf.Sin(2 * Mathf.PI * 1760 * t)) * Env(t, .003f, .14f));
            bank[Sfx.Alarm] = Make("alarm", 1.2f, (t, d) =>
            {
                float sweep = Sq(2 * Mathf.PI * (600 + 250 * Mathf.Sin(2 * Mathf.PI * 2.5f * t)) * t);
                // (d − t) × 5 fades out over the last 0.2 s so the sweep ends without a click.
                return sweep * .35f * Mathf.Min(1, (d - t) * 5);
            });

            // environment
            bank[Sfx.Thunder] = Make("thunder", 3.5f, (t, d) =>
            {
                // The filter coefficient falls from .23 toward .03, so the rumble darkens as it
                // decays.
                float cut = .03f + .20f * Mathf.Exp(-t * 6);
                float s = LpNoise(cut) * Env(t, .01f, .9f);
                float rolls = 1f + .6f * Mathf.Sin(2 * Mathf.PI * 3 * t);
                return s * rolls;
            });
            bank[Sfx.Rumble] = Make("rumble", 4f, (t, d) =>
            {
                float env = .8f + .2f * Mathf.Sin(Mathf.PI * t);
                // Ramps in and out over the first and last 0.05 s, so the clip can loop on
                // rumbleSrc without a click at the seam.
                return LpNoise(.02f) * env * Mathf.Min(1, Mathf.Min(t, d - t) * 20);
            });
            bank[Sfx.Explosion] = Make("explosion", 2.8f, (t, d) =>
            {
                float boom = LpNoise(.08f + .5f * Mathf.Exp(-t * 10)) + Mathf.Sin(2 * Mathf.PI * 45 * t) * Mathf.Exp(-t * 3);
                return boom * Env(t, .002f, .6f);
            });
            bank[Sfx.Impact] = Make("impact", 1.2f, (t, d) => (LpNoise(.2f) * .6f + Mathf.Sin(2 * Mathf.PI * (70 * Mathf.Exp(-t * 4) + 30) * t)) * Env(t, .001f, .25f));
            // About 8% of samples are full-level crackle over quieter hiss.
            bank[Sfx.Weld] = Make("weld", .5f, (t, d) => (UnityEngine.Random.value < .08f ? Noise() : Noise() * .15f) * Env(t, .01f, .2f));
            bank[Sfx.Whoosh] = Make("whoosh", .7f, (t, d) =>
            {
                // A half-sine envelope over the clip, which also opens the filter at its middle.
                float env = Mathf.Sin(Mathf.PI * t / d);
                return LpNoise(.05f + .4f * env) * env;
            });
            bank[Sfx.Liftoff] = Make("liftoff", 6f, (t, d) =>
            {
                float rumble = LpNoise(.06f) * 1.4f + Noise() * .15f + Mathf.Sin(2 * Mathf.PI * 38 * t) * .4f;
                // Reaches full level after about 0.67 s and fades over the last 1.25 s.
                return rumble * Mathf.Min(1, t * 1.5f) * Mathf.Min(1, (d - t) * .8f);
            });
            bank[Sfx.Landing] = Make("landing", 3f, (t, d) => (LpNoise(.08f) + Noise() * .1f) * Mathf.Min(1, t * 2) * Mathf.Min(1, (d - t) * 3));

            // cryo & baby
            bank[Sfx.Freeze] = Make("freeze", 1.4f, (t, d) =>
            {
                float s = 0;
                // Each partial sparkles at full level on about 2% of samples.
                for (int i = 0; i < 5; i++) s += Mathf.Sin(2 * Mathf.PI * (2000 + i * 513) * t + i) * (UnityEngine.Random.value < .02f ? 1 : .05f);
                return s * Env(t, .05f, .5f);
            });
            bank[Sfx.Baby] = Make("baby", 1.2f, (t, d) =>
            {
                float s = 0;
                float[] f = { 784, 988, 1175, 1568 };
                for (int i = 0; i < 4; i++)
                {
                    float onset = i * .15f;
                    if (t > onset) s += Mathf.Sin(2 * Mathf.PI * f[i] * t) * Env(t - onset, .005f, .2f);
                }
                return s;
            });
        }

        /// <summary>
        /// Unlike Make, the result is not normalised; its level comes from the × 3 factor and the
        /// swell term.
        /// </summary>
        AudioClip Wind(float dur)
        {
            float p = 0; float p2 = 0;
            int n = Mathf.CeilToInt(dur * SR);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SR;
                // Two cascaded one-pole filters smooth white noise into a slow rush.
                p += (Noise() - p) * .02f; p2 += (p - p2) * .1f;
                float swell = .6f + .4f * Mathf.Sin(2 * Mathf.PI * t / dur) * Mathf.Sin(6 * Mathf.PI * t / dur);
                data[i] = p2 * 3 * swell;
            }
            // crossfade endpoints for a seamless loop
            int f = SR / 2;
            // f is 0.5 s of samples. The opening half-second is blended with the closing one, and
            // that closing part is then dropped, so the clip's end flows into its own start.
            for (int i = 0; i < f; i++) { float k = i / (float)f; data[i] = data[i] * k + data[n - f + i] * (1 - k); }
            var clip = AudioClip.Create("wind", n - f, 1, SR, false);
            var trunc = new float[n - f]; System.Array.Copy(data, trunc, n - f);
            clip.SetData(trunc, 0);
            return clip;
        }
    }
}
