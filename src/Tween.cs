/*
 * Animates values over time with coroutines that run on one lazily created host object. Value
 * starts Run, which eases from start to end each frame, writes the result through a callback, then
 * sets the exact end value, clears its registry entry and calls done. Tweens with an owner are
 * keyed by owner and channel. The shape helpers use fixed channels: Scale and Punch both use 1 and
 * cancel each other, Move 2, LocalMove 3, Anchored 4, Fade 5, ShakePos 6.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace WelraTo
{
/// <summary>Hand-rolled tweens — one lerp loop replaces dozens of hand-written
/// coroutines. Runs on a DontDestroyOnLoad object so it survives scene loads.
/// Per-(target, channel) a new tween cancels the previous one: re-triggering
/// a button re-fires cleanly instead of fighting the old ease.</summary>
public class Tween : MonoBehaviour
{
    static Tween _inst;
    /// <summary>
    /// The null test uses Unity's overloaded equality, so a host whose object was destroyed is
    /// replaced by a fresh one with an empty registry.
    /// </summary>
    static Tween Inst
    {
        get
        {
            if (_inst == null)
            {
                var go = new GameObject("~Tween");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<Tween>();
            }
            return _inst;
        }
    }
    /// <summary>
    /// Only tweens with an owner are entered here; Kill or normal completion removes the entry.
    /// </summary>
    readonly Dictionary<(Object o, int ch), Coroutine> running = new();
    static (Object, int) Key(Object o, int channel) => (o, channel);

    /// <summary>
    /// Clamping means the last frame's overshoot of t/dur still yields the end shape; Linear and
    /// any unmatched ease fall through to return t, so OutQuad at 0.5 gives 0.75 while Linear gives
    /// 0.5.
    /// </summary>
    public static float Evaluate(Ease e, float t)
    {
        t = Mathf.Clamp01(t);
        switch (e)
        {
            case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
            case Ease.InQuad: return t * t;
            case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
            case Ease.OutCubic: return 1f - Mathf.Pow(1f - t, 3f);
            case Ease.InCubic: return t * t * t;
            // Rises past 1 and settles back; at t=0.8 the terms give 1 - 0.0216 + 0.0681 = 1.0465,
            // and at t=1 both power terms vanish, leaving exactly 1.
            case Ease.OutBack:
            {   // c1=1.70158 -> c3=2.70158
                const float c3 = 2.70158f;
                return 1f + c3 * Mathf.Pow(t - 1f, 3f) + 1.70158f * Mathf.Pow(t - 1f, 2f);
            }
            // Dips below 0 first: t=0.2 gives 0.0216 - 0.0681 = -0.0465; at t=1 it gives 2.70158 -
            // 1.70158 = 1.
            case Ease.InBack:
            {   // slight pull-back first (c1=1.70158 -> c3=2.70158)
                const float c3 = 2.70158f;
                return c3 * t * t * t - 1.70158f * t * t;
            }
            case Ease.OutElastic:
                // At t=1 the formula would give about 1.0005, so the endpoints are returned
                // unchanged.
                if (t <= 0f || t >= 1f) return t;
                return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
            case Ease.OutExpo:
                // Without these guards OutExpo ends at 1 - 2^-10 ≈ 0.999 and InExpo starts at
                // 2^-10 ≈ 0.001.
                return t >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
            case Ease.InExpo:
                return t <= 0f ? 0f : Mathf.Pow(2f, 10f * t - 10f);
            case Ease.OutBounce:
            {
                // Four parabolas split at 1/d, 2/d and 2.5/d (≈0.364, 0.727, 0.909). Each later
                // one is shifted to its segment's middle and lifted by its floor; at t=1, x
                // becomes 0.0455, n·x² = 0.015625, and adding 0.984375 gives 1.
                const float n = 7.5625f, d = 2.75f; float x = t;
                if (x < 1f / d) return n * x * x;
                if (x < 2f / d) return n * (x -= 1.5f / d) * x + 0.75f;
                if (x < 2.5f / d) return n * (x -= 2.25f / d) * x + 0.9375f;
                return n * (x -= 2.625f / d) * x + 0.984375f;
            }
        }
        return t;
    }

    public static void Kill(Object target, int channel)
    {
        // Returns early when no host exists yet, since no tween can be running then; the key is
        // removed even if no coroutine was found.
        if (target == null || _inst == null) return;
        var key = Key(target, channel);
        if (_inst.running.TryGetValue(key, out var c) && c != null) _inst.StopCoroutine(c);
        _inst.running.Remove(key);
    }

    /// <summary>Lerp a value from..to over time.</summary>
    public static void Value(Object owner, int channel, float from, float to, float dur,
                             Ease ease, System.Action<float> set, bool unscaled = false,
                             System.Action done = null, float delay = 0)
    {
        // Tweens without an owner are never registered, so Kill cannot stop them.
        var inst = Inst;
        if (owner != null)
        {
            Kill(owner, channel);
            var key = Key(owner, channel);
            inst.running[key] = inst.StartCoroutine(inst.Run(owner, key, from, to, dur, ease, set, unscaled, done, delay));
        }
        else inst.StartCoroutine(inst.Run(null, default, from, to, dur, ease, set, unscaled, done, delay));
    }

    /// <summary>
    /// The value is written with LerpUnclamped, so eases above 1 carry past the target: 0 to 10
    /// under OutBack reaches 10.465 at 80% progress.
    /// </summary>
    IEnumerator Run(Object owner, (Object, int) key, float from, float to, float dur,
                    Ease ease, System.Action<float> set, bool unscaled, System.Action done, float delay)
    {
        bool hasOwner = owner != null;
        // The cast to object lets the two different wait types share one conditional expression.
        if (delay > 0) yield return unscaled ? (object)new WaitForSecondsRealtime(delay) : new WaitForSeconds(delay);
        float t = 0;
        while (t < dur)
        {
            // If the owner is destroyed, the routine ends here without the final set or done.
            if (hasOwner && owner == null) yield break;
            t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
            float k = Evaluate(ease, t / dur);
            set(Mathf.LerpUnclamped(from, to, k));
            yield return null;
        }
        // Writing the exact end value also covers dur <= 0, where the loop never runs.
        if (hasOwner && owner == null) yield break;
        set(to);
        // Removal comes before done, so a done callback that starts a new tween on the same key
        // keeps its fresh registration.
        if (hasOwner) running.Remove(key);
        done?.Invoke();
    }

    /// <summary>Invoke an action after a delay.</summary>
    public static void Delay(float seconds, System.Action a, bool unscaled = false)
        => Inst.StartCoroutine(Inst.DelayRoutine(seconds, a, unscaled));
    /// <summary>
    /// Not registered, so a pending delay cannot be cancelled through Kill.
    /// </summary>
    IEnumerator DelayRoutine(float s, System.Action a, bool unscaled)
    {
        yield return unscaled ? (object)new WaitForSecondsRealtime(s) : new WaitForSeconds(s);
        a?.Invoke();
    }

    /// <summary>
    /// Starts any routine on the persistent host, so it keeps running across scene loads.
    /// </summary>
    public static Coroutine Run(IEnumerator routine) => Inst.StartCoroutine(routine);

    // ---- common shapes -------------------------------------------------

    public static void Scale(Transform t, Vector3 to, float dur, Ease e = Ease.OutBack,
                             bool unscaled = false, System.Action done = null, float delay = 0)
    {
        if (t == null) return;
        Vector3 from = t.localScale;
        // Progress runs 0 to 1 and the captured start scale is blended inside the callback; the
        // truth check skips writes once the transform is destroyed.
        Value(t, 1, 0, 1, dur, e, k => { if (t) t.localScale = Vector3.LerpUnclamped(from, to, k); },
              unscaled, done, delay);
    }
    public static void Move(Transform t, Vector3 to, float dur, Ease e = Ease.OutCubic,
                            bool unscaled = false, System.Action done = null, float delay = 0)
    {
        if (t == null) return;
        Vector3 from = t.position;
        Value(t, 2, 0, 1, dur, e, k => { if (t) t.position = Vector3.LerpUnclamped(from, to, k); },
              unscaled, done, delay);
    }
    public static void LocalMove(Transform t, Vector3 to, float dur, Ease e = Ease.OutCubic,
                                 bool unscaled = false, System.Action done = null, float delay = 0)
    {
        if (t == null) return;
        Vector3 from = t.localPosition;
        Value(t, 3, 0, 1, dur, e, k => { if (t) t.localPosition = Vector3.LerpUnclamped(from, to, k); },
              unscaled, done, delay);
    }
    public static void Anchored(RectTransform t, Vector2 to, float dur, Ease e = Ease.OutCubic,
                                bool unscaled = true, System.Action done = null, float delay = 0)
    {
        if (t == null) return;
        Vector2 from = t.anchoredPosition;
        Value(t, 4, 0, 1, dur, e, k => { if (t) t.anchoredPosition = Vector2.LerpUnclamped(from, to, k); },
              unscaled, done, delay);
    }
    /// <summary>Tween a CanvasGroup alpha.</summary>
    public static void Fade(CanvasGroup g, float to, float dur, Ease e = Ease.OutQuad,
                            bool unscaled = true, System.Action done = null, float delay = 0)
    {
        if (g == null) return;
        float from = g.alpha;
        Value(g, 5, from, to, dur, e, a => { if (g) g.alpha = a; }, unscaled, done, delay);
    }

    /// <summary>Bounce/settle punch around the at-rest scale passed via
    /// <paramref name="baseScale"/> (Vector3.one when omitted); the transform
    /// settles back to that scale when the punch ends.</summary>
    public static void Punch(Transform t, float amount = 0.25f, float dur = 0.35f, bool unscaled = true, Vector3? baseScale = null)
    {
        if (t == null) return;
        Vector3 b = baseScale ?? Vector3.one;
        // Scale is w = sin(3πk)(1-k)·amount, three decaying half-waves; at k=1/6 with amount 0.25,
        // w = 0.208, so x and z grow to 1.208·base while y shrinks to 0.875·base.
        Value(t, 1, 0, 1, dur, Ease.Linear, k =>
        {
            if (!t) return;
            float w = Mathf.Sin(k * Mathf.PI * 3f) * (1f - k) * amount;
            t.localScale = new Vector3(b.x * (1f + w), b.y * (1f - w * 0.6f), b.z * (1f + w));
        }, unscaled, () => { if (t) t.localScale = b; });
    }
    /// <summary>Small jitter around the current localPosition.</summary>
    static readonly Dictionary<Transform, Vector3> shakeRest = new();
    public static void ShakePos(Transform t, float amount, float dur, bool unscaled = true)
    {
        if (t == null) return;
        // back-to-back retriggers: keep the FIRST captured rest, don't
        // re-capture mid-shake position as the new base
        if (!shakeRest.TryGetValue(t, out var baseP)) { baseP = t.localPosition; shakeRest[t] = baseP; }
        // The value runs 1 to 0, so it serves as the shrinking amplitude; the random offset is
        // two-dimensional and moves only x and y.
        Value(t, 6, 1, 0, dur, Ease.Linear, k =>
        {
            // A killed retrigger never runs done, so the stored rest stays until a tween on this
            // transform completes or sees it destroyed.
            if (!t) { shakeRest.Remove(t); return; }
            t.localPosition = baseP + (Vector3)(Random.insideUnitCircle * amount * k);
        }, unscaled, () =>
        {
            if (t) t.localPosition = baseP;
            shakeRest.Remove(t);
        }, 0);
    }
}
}
