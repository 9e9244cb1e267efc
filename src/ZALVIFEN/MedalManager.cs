using UnityEngine;

namespace ZALVIFEN
{
    // Asks the clip recorder to keep a highlight of the moment; no recorder runs here, so the request is logged.
    public class MedalManager : MonoBehaviour
    {
        [SerializeField] private bool clippingEnabled = true;

        public void ClipOnDeath()
        {
            RequestClip("Death");
        }

        public void ClipOnRevive()
        {
            RequestClip("Revive");
        }

        private void RequestClip(string eventName)
        {
            // When clipping is disabled, requests are dropped without any log.
            if (!clippingEnabled)
            {
                return;
            }

            // Time is seconds since startup to one decimal place, for example 12.34 becomes
            // "12.3s".
            Debug.Log($"[Medal] Clip requested: {eventName} at {Time.time:F1}s");
        }
    }
}
