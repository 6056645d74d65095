using UnityEngine;

namespace WelraTo
{
    /// <summary>Turns the object to face the map camera, or the first camera when there is none.</summary>
    public class Billboard : MonoBehaviour
    {
        private void LateUpdate()
        {
            Camera cam = Camera.allCamerasCount > 0 ? Camera.allCameras[0] : null;
            // When several cameras are named MapCam the last one listed wins; with none, the first
            // camera stays.
            foreach (Camera c in Camera.allCameras)
                if (c.name == "MapCam") cam = c;
            if (cam != null)
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }
}
