/*
 * Starts the game without a hand-built scene. After the first scene loads, Auto spawns a Bootstrap
 * object unless one exists, and its Start runs the one-time setup, guarded by the static booted
 * flag. That setup applies frame-rate and shadow settings, destroys other cameras and all lights,
 * creates Audio and a persistent GameManager, then renders thumbnails for three sites in the
 * background.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace WelraTo
{
    /// <summary>
    /// Scene-less startup: clears stray cameras and lights, applies quality, and creates the audio
    /// and the GameManager, so the project needs no hand-authored scene file.
    /// </summary>
    public class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// Reset before each load so one-time setup runs again when statics survive between play
        /// sessions.
        /// </summary>
        static bool booted;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => booted = false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Auto()
        {
            if (booted || FindAnyObjectByType<Bootstrap>() != null) return;
            new GameObject("WelraTo_Bootstrap").AddComponent<Bootstrap>();
        }

        /// <summary>0=low, 1=medium, 2=high. Drives shadow cost.</summary>
        public static void ApplyQuality(int q)
        {
            // Low turns shadows off; medium and high render all shadows.
            UnityEngine.QualitySettings.shadows = q == 0 ? UnityEngine.ShadowQuality.Disable : UnityEngine.ShadowQuality.All;
            UnityEngine.QualitySettings.shadowDistance = q == 2 ? 200f : 110f;
            var urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
            if (urp != null)
            {
            #pragma warning disable 0618
                urp.shadowDistance = q == 2 ? 160f : (q == 1 ? 110f : 0f);
                // Shadow rendering uses a single cascade at every quality level.
                urp.shadowCascadeCount = 1;
                urp.shadowDistance = q == 2 ? 130f : (q == 1 ? 90f : 0f);
                urp.shadowDepthBias = 1.5f; urp.shadowNormalBias = 1.5f;
            #pragma warning restore 0618
            }
        }

        void Start()
        {
            // Any later instance destroys itself, so setup runs once per session.
            if (booted) { Destroy(gameObject); return; }
            booted = true;
            Application.targetFrameRate = 120;
            QualitySettings.vSyncCount = 1;
            ApplyQuality(PlayerPrefs.GetInt("quality", 2));
            // Removes every camera not on this object.
            foreach (var c in RH.FindAll<Camera>()) if (c.gameObject != gameObject) Destroy(c.gameObject);
            foreach (var l in RH.FindAll<Light>()) Destroy(l.gameObject);
            Audio.Create();
            var gm = new GameObject("GameManager").AddComponent<GameManager>();
            DontDestroyOnLoad(gm.gameObject);
            // Boot runs only after the manager is marked to survive scene loads.
            gm.Boot();
            StartCoroutine(Prewarm());
        }

        IEnumerator Prewarm()
        {
            // The delay uses scaled time. Sites are then rendered one after another, each waiting
            // for the previous one to finish.
            yield return new WaitForSeconds(1.5f);
            foreach (var s in new[] { SiteId.Earth, SiteId.Moon, SiteId.Mars })
                yield return Thumbs.RenderAll(s, Defs.BySite[s]);
        }
    }
}
