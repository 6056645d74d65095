/*
 * Drives a strategy camera that circles a ground focus point and eases toward target values, with
 * an optional cinematic mode and trauma shake. Each LateUpdate reads input into the target focus,
 * yaw, pitch and distance, unless cinematic mode is on or input is disabled. Apply then eases the
 * current values toward those targets and places the camera directly. The shake is added on top of
 * the computed pose and stored, so the next frame can remove it. Only JumpTo sets boundsCentre, so
 * until it is called, panning is clamped around the world origin.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace WelraTo
{
    /// <summary>
    /// RTS strategy camera: 52deg pitch, WASD/arrow pan on the ground plane (scaled by zoom),
    /// Q/E orbit, wheel zoom, RMB-drag pan, MMB-drag orbit / pitch. Smoothed; bounded around a centre.
    /// Perlin-driven trauma shake. Cinematic mode follows a target offset or holds a fixed shot.
    /// </summary>
    public class CameraRig : MonoBehaviour
    {
        public Camera cam;

        float yaw = 35f, yawTarget = 35f;
        float pitch = 52f, pitchTarget = 52f;
        float dist = 70f, distTarget = 70f;
        public float minDist = 18f, maxDist = 170f;
        public float bound = 75f;
        public Vector3 Focus { get { return focus; } }
        Vector3 focus, focusTarget, boundsCentre;

        public float trauma;
        /// The shake added last frame, taken off again so a cinematic eases from the shot, not
        /// from the shaken pose.
        Vector3 shakeLastPos, shakeLastRot;

        Vector3 lastMouse; bool dragging;
        public bool inputEnabled = true;

        public bool cinematic;
        Transform cineTarget; Vector3 cineOffset, cinePos, cineLook; float cineLerp = 3f;

        /// <summary>
        /// Builds the rig with a child camera tagged MainCamera and an AudioListener. Apply sets
        /// the camera's world position and rotation each frame, so the rig object's own transform
        /// has no effect on the view.
        /// </summary>
        public static CameraRig Create()
        {
            GameObject rg = new GameObject("CameraRig");
            var rig = rg.AddComponent<CameraRig>();
            GameObject co = new GameObject("Main Camera"); co.tag = "MainCamera";
            co.transform.SetParent(rg.transform, false);
            rig.cam = co.AddComponent<Camera>();
            rig.cam.nearClipPlane = 1f; rig.cam.farClipPlane = 3000;
            rig.cam.fieldOfView = 42;
            rig.cam.allowHDR = true;
            co.AddComponent<AudioListener>();
            return rig;
        }

        /// <summary>Snap to this centre at the given distance and yaw; the centre also anchors the pan bounds.</summary>
        public void JumpTo(Vector3 centre, float distance = 70f, float yawDeg = 35f)
        {
            boundsCentre = centre;
            focus = focusTarget = centre;
            dist = distTarget = distance;
            yaw = yawTarget = yawDeg;
            pitch = pitchTarget = 52f;
            cinematic = false;
            // Apply(0) makes the smoothing factor 1, so the camera lands on the new pose this
            // frame instead of easing there.
            Apply(0);
        }

        /// <summary>
        /// Sets only targets, and a non-positive distance keeps the current zoom. Focus is clamped
        /// to the pan bounds only inside HandleInput, so a target outside them is pulled back only
        /// while input runs.
        /// </summary>
        public void FlyTo(Vector3 p, float distance = -1f)
        {
            focusTarget = p;
            if (distance > 0) distTarget = distance;
        }

        // --- cinematic helpers ---
        public void Cinematic(Transform target, Vector3 offset, float lerp = 3f)
        {
            // The camera eases toward the target position plus offset and looks 6 units above the
            // target's origin. The lerp value is a per-second rate for exponential easing.
            cinematic = true; cineTarget = target; cineOffset = offset; cineLerp = lerp;
        }

        public void CinematicFixed(Vector3 pos, Vector3 look)
        {
            cinematic = true; cineTarget = null; cinePos = pos; cineLook = look;
        }

        /// <summary>
        /// Focus, yaw and distance stay unchanged during a cinematic, so on the next Apply the
        /// camera snaps straight back to its earlier orbit pose.
        /// </summary>
        public void EndCinematic() { cinematic = false; }

        /// <summary>
        /// Trauma is kept in the range 0 to 1. Shake amplitude is trauma squared, so adding 0.5 to
        /// zero gives a quarter of full shake.
        /// </summary>
        public void AddTrauma(float t) { trauma = Mathf.Clamp01(trauma + t); }

        void LateUpdate()
        {
            // Unscaled time keeps the camera moving and smoothing while timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            if (!cinematic && inputEnabled) HandleInput(dt);
            Apply(dt);
        }

        void HandleInput(float dt)
        {
            bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

            Vector3 fwd = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0, yaw, 0) * Vector3.right;
            // Pan speed grows with zoom: 25 at minDist (18), 110 at maxDist (170), and 67.5
            // halfway at 94.
            float speed = Mathf.Lerp(25f, 110f, Mathf.InverseLerp(minDist, maxDist, distTarget));
            Vector3 m = Vector3.zero;
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) m += fwd;
            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) m -= fwd;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) m += right;
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) m -= right;
            if (Input.GetKey(KeyCode.LeftShift)) speed *= 2f;
            // Normalizing stops diagonals from being faster, and no keys gives a zero vector.
            focusTarget += m.normalized * speed * dt;

            if (Input.GetKey(KeyCode.Q)) yawTarget += 90 * dt;
            if (Input.GetKey(KeyCode.E)) yawTarget -= 90 * dt;

            if (!overUI)
            {
                float wheel = Input.mouseScrollDelta.y;
                // Each notch scales distance by 12%. For example, scrolling up by 1 at distance 70
                // gives 61.6, then the result is clamped to minDist..maxDist.
                if (Mathf.Abs(wheel) > 0.01f)
                    distTarget = Mathf.Clamp(distTarget * (1f - wheel * 0.12f), minDist, maxDist);
            }

            // A drag can only start off the UI, but once started it goes on over UI until both
            // buttons are up.
            if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) { if (!overUI) { dragging = true; lastMouse = Input.mousePosition; } }
            if (!Input.GetMouseButton(1) && !Input.GetMouseButton(2)) dragging = false;
            if (dragging)
            {
                Vector3 d = Input.mousePosition - lastMouse; lastMouse = Input.mousePosition;
                if (Input.GetMouseButton(2) || Input.GetKey(KeyCode.LeftAlt))
                { // orbit + pitch
                    yawTarget += d.x * 0.25f;
                    // Dragging upward lowers the pitch, which stays between 22 and 80 degrees.
                    pitchTarget = Mathf.Clamp(pitchTarget - d.y * 0.15f, 22, 80);
                }
                else
                { // pan
                    // Pan scales with zoom and is subtracted so the ground follows the mouse. At
                    // distance 70, a 100-pixel drag moves the focus 15.4 units.
                    float k = distTarget * 0.0022f;
                    focusTarget -= (right * d.x + fwd * d.y) * k;
                }
            }

            // bounds
            Vector3 off = focusTarget - boundsCentre; off.y = 0;
            // The horizontal offset is clamped to a circle of radius bound, while height is kept.
            // With the centre at the origin and bound 75, a target at (90, y, 120) has offset 150
            // and becomes (45, y, 60).
            if (off.magnitude > bound)
            {
                Vector3 c = boundsCentre + off.normalized * bound;
                focusTarget = new Vector3(c.x, focusTarget.y, c.z);
            }
        }

        void Apply(float dt)
        {
            // Frame-rate independent easing: at 60 fps k is about 0.139, and dt of 0 gives 1,
            // which snaps.
            float k = dt <= 0 ? 1f : 1f - Mathf.Exp(-dt * 9f);

            // Perlin trauma shake (decays linearly)
            trauma = Mathf.MoveTowards(trauma, 0f, dt * 1.1f);
            // Trauma decays linearly to zero in under a second from full. Cinematic shots shake at
            // 55% strength.
            float amp = trauma * trauma * (cinematic ? 0.55f : 1f);
            float t = Time.unscaledTime * 22f;
            // Subtracting 0.5 centres each Perlin sample near zero, and each axis samples
            // different coordinates so they move independently. Full trauma gives roughly ±1.2
            // units of position and ±3 degrees of rotation.
            Vector3 shakePos = new Vector3(Mathf.PerlinNoise(t, 0f) - .5f, Mathf.PerlinNoise(0f, t) - .5f, Mathf.PerlinNoise(t, t) - .5f) * amp * 2.4f;
            Vector3 shakeRot = new Vector3(Mathf.PerlinNoise(t + 3f, 1f) - .5f, Mathf.PerlinNoise(1f, t + 3f) - .5f, Mathf.PerlinNoise(t + 7f, t) - .5f) * amp * 6f;

            if (cinematic)
            {
                float dtL = dt <= 0 ? 1f : 1f - Mathf.Exp(-dt * cineLerp);
                Vector3 goal = cineTarget != null ? cineTarget.position + cineOffset : cinePos;
                Vector3 look = cineTarget != null ? cineTarget.position + Vector3.up * 6f : cineLook;
                // Last frame's shake is removed before easing, so the shake never builds up into
                // the base pose.
                Vector3 pos = Vector3.Lerp(cam.transform.position - shakeLastPos, goal, dtL);
                Quaternion rot0 = cam.transform.rotation * Quaternion.Inverse(Quaternion.Euler(shakeLastRot));
                cam.transform.position = pos + shakePos;
                // The look direction uses the unshaken position, so only the final rotation
                // carries the shake.
                Quaternion want = Quaternion.LookRotation(look - pos);
                cam.transform.rotation = Quaternion.Slerp(rot0, want, dtL) * Quaternion.Euler(shakeRot);
                shakeLastPos = shakePos; shakeLastRot = shakeRot;
                return;
            }

            // Height eases on its own. It follows the current site's terrain height under the
            // focus when one exists, and otherwise the target's y.
            float prevH = focus.y;
            focus = Vector3.Lerp(focus, focusTarget, k);
            var site = GameManager.I != null ? GameManager.I.CurrentSite : null;
            focus.y = Mathf.Lerp(prevH, site != null ? site.HeightAt(focus) : focusTarget.y, k);
            yaw = Mathf.LerpAngle(yaw, yawTarget, k);
            pitch = Mathf.Lerp(pitch, pitchTarget, k);
            dist = Mathf.Lerp(dist, distTarget, k);
            // Zooming out tilts the view up to 8 degrees steeper, reached at maxDist.
            Quaternion rot = Quaternion.Euler(Mathf.Lerp(pitch, pitch + 8f, Mathf.InverseLerp(minDist, maxDist, dist)), yaw, 0);
            // The camera sits dist units back along its viewing direction from the focus.
            cam.transform.position = focus - rot * Vector3.forward * dist + shakePos;
            cam.transform.rotation = rot * Quaternion.Euler(shakeRot);
            shakeLastPos = shakePos; shakeLastRot = shakeRot;
        }
    }
}
