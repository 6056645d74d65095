using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Headless;
using WelraTo.Player;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelraTo.Tests
{
    /// <summary>
    /// One game a test process, as in the Unity player: booted once, then driven through the
    /// start's commands. Campaigns are begun from the main menu the way a player does.
    /// </summary>
    public static class Game
    {
        static bool booted;

        public static GameManager GM => GameManager.I;

        public static void Boot()
        {
            if (booted) return;
            booted = true;
            // A folder of the run's own, so no earlier save is continued.
            var dir = Path.Combine(Path.GetTempPath(), "welrato-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dir);
            Commands.Boot();
            // The splash shows first; a key skips its hold, so it gives way to the loading screen
            // long before its 3.4 s.
            Until(() => Shows("PRESENTS"), 10);
            Do("key Return");
            Until(() => !Shows("PRESENTS") && LoadingScreen.Visible, 1);
            Until(() => !LoadingScreen.Visible && Shows("NEW CAMPAIGN"), 120);
        }

        /// <summary>Runs frames until the condition holds; fails after the given seconds of real time.</summary>
        public static void Until(Func<bool> done, float seconds)
        {
            for (int i = 0; i < seconds * 60; i++)
            {
                if (done()) return;
                UnityEngine.Headless.Player.RunFrames(1);
            }
            Assert.True(done(), "timed out; the screen shows:\n" + string.Join("\n", Commands.Screen()));
        }

        public static bool Shows(string text) => Commands.Screen().Any(l => l.Substring(12).Contains(text, StringComparison.OrdinalIgnoreCase));

        public static void Do(params string[] lines)
        {
            foreach (var l in lines) Commands.Run(l);
        }

        /// <summary>From wherever the game is, back to the main menu.</summary>
        public static void MainMenu()
        {
            Boot();
            if (!GM.Playing) return;
            GM.ReturnToMenu();
            Until(() => !GM.Playing && !LoadingScreen.Visible && Shows("NEW CAMPAIGN"), 60);
        }

        /// <summary>From wherever the game is, into a fresh campaign on Earth.</summary>
        public static void NewCampaign()
        {
            MainMenu();
            Do("press NEW CAMPAIGN");
            Until(() => GM.Playing && !LoadingScreen.Visible && Shows("STAGE 1"), 60);
        }
    }
}
