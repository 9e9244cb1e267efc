using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class NetworkTimedDestroy : NetworkBehaviour
    {
        [SerializeField, Min(0f)]
        public float ttl = 0.1f; // time in seconds before object is destroyed, is min clamped to 0

        private bool destroyed = false;

        private void Update()
        {
            if (!isServer) return;
            if (destroyed) return;

            // Only the server counts down. The flag stops a second Destroy in frames before
            // removal completes. A ttl of 0.1 ends on the first frame where 0.1s has accumulated.
            ttl -= Time.deltaTime;
            if (ttl <= 0f)
            {
                NetworkServer.Destroy(gameObject);
                destroyed = true;
            }
        }
    }
}
