using UnityEngine;

namespace WelraTo
{
    /// Bridge for UI to spawn/show a rover right now.
    public static class Rovers
    {
        /// <summary>
        /// Delegates entirely to SiteEvents.SpawnRover and returns whatever it gives.
        /// </summary>
        public static Rover SpawnNow(Site s)
        {
            return SiteEvents.SpawnRover(s);
        }
    }
}
