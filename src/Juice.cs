using System;
using UnityEngine;

namespace WelraTo
{
    public static class Juice
    {
        private static bool stopping;

        public static bool PopupsOn
        {
            get => PlayerPrefs.GetInt("popups", 1) == 1;
            set => PlayerPrefs.SetInt("popups", value ? 1 : 0);
        }

        public static void Shake(float amount)
        {
            if (GameManager.I != null && GameManager.I.rig != null)
                GameManager.I.rig.AddTrauma(amount);
        }

        public static void FloatText(Vector3 world, string text, Color c, float scale = 1f)
        {
            if (GameManager.I == null || GameManager.I.hud == null) return;
            GameManager.I.hud.FloatText(world, text, c, scale);
        }

        public static void Flash(Color c, float dur)
        {
            GameManager.I?.hud?.Flash(c, dur);
        }

        // Briefly slows time, then restores it (and the game's own speed setting).
        public static void HitStop(float dur, float scale)
        {
            // The flag stops a second hit-stop from starting while one runs, since it would record
            // the slowed scale as the value to restore.
            if (stopping || GameManager.I == null) return;
            stopping = true;
            float prev = Time.timeScale;
            // A paused game (scale 0) is never touched, and the flag is released so later
            // hit-stops still work.
            if (prev <= 0f)
            {
                stopping = false;
                return;
            }
            Time.timeScale = scale;
            Tween.Delay(dur, new Action(() =>
            {
                // Max keeps any faster scale set during the stop, rather than dropping back to the
                // older value. A game paused during the stop stays paused.
                if (GameManager.I.Speed > 0) Time.timeScale = Mathf.Max(prev, Time.timeScale);
                // Re-applies the game's speed setting, unless it is 0.
                if (GameManager.I.Speed > 0)
                    GameManager.I.SetSpeed(GameManager.I.Speed);
                stopping = false;
            }), true);
        }
    }
}
