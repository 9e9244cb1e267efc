using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Fires the handler at most once, on the server, for the first NPC it touches in range whose
    /// state machine accepts player control.
    /// </summary>
    public class MindControlOnTrigger : MonoBehaviour
    {
        [Header("Control Settings")]
        [Tooltip("Minimum time before trigger detection is active")]
        [SerializeField] private float activationDelay = 0.2f;

        private NetworkIdentity casterIdentity;
        private Pawn casterPawn;

        private IMindControlHandler handler;
        private float spawnTime;
        private bool hasTriggered;

        /// <summary>
        /// Passed in because a MonoBehaviour has no network state of its own.
        /// </summary>
        private bool isServer;
        
        /// <summary>
        /// Initialize the mind control trigger
        /// </summary>
        public void Initialize(NetworkIdentity caster, IMindControlHandler mindControlHandler, bool serverMode)
        {
            casterIdentity = caster;
            // With a null caster, casterPawn is null and the disguise check is skipped.
            casterPawn = caster?.GetComponent<Pawn>();
            handler = mindControlHandler;
            isServer = serverMode;

            // The delay counts from Initialize, e.g. with 0.2 and Initialize at 10.0, contact at
            // 10.15 is ignored.
            spawnTime = Time.time;
            hasTriggered = false;
        }
        
        private void OnTriggerEnter(Collider other) // Not necessary, but let's cover all possible cases
        {
            // Only trigger contacts are filtered by this tag; collisions are not.
            if (other.gameObject.CompareTag("IgnoreCollision"))
            {
                return;
            }

            TryMindControl(other);
        }

        private void OnCollisionEnter(Collision collision) // Not necessary, but let's cover all possible cases
        {
            TryMindControl(collision.collider);
        }

        /// <summary>
        /// Handles mind control attempts on collider contact
        /// </summary>
        /// <param name="other">Collider that was contacted</param>
        private void TryMindControl(Collider other)
        {
            if (!isServer || hasTriggered)
                return;

            // Check delay
            if (Time.time - spawnTime < activationDelay)
                return;

            // Try to mind control
            NetworkIdentity targetIdentity = FindValidControlTarget(other);
            // Rejected targets leave hasTriggered false, so later contacts can still fire.
            if (targetIdentity != null)
            {
                float distance = Vector3.Distance(transform.position, targetIdentity.transform.position);

                // Ignore targets that are too far away
                if (distance > 4.5f) // Default rangeRadius (5f - 0.5f prop offset)
                {
                    return;
                }

                hasTriggered = true;
                handler?.OnMindControlTriggered(targetIdentity, this);
            }
        }
        
        /// <summary>
        /// Finds valid mind control target from collider
        /// </summary>
        /// <param name="collider">Colliding object</param>
        /// <returns>Valid NetworkIdentity or null</returns>
        private NetworkIdentity FindValidControlTarget(Collider collider)
        {
            NetworkIdentity identity = collider.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                // Check parent objects
                identity = collider.GetComponentInParent<NetworkIdentity>();
            }

            if (identity == null)
                return null;

            // Don't control self
            if (identity == casterIdentity)
                return null;

            // Don't control self wearing a disguise
            if (casterPawn != null && collider.transform.IsChildOf(casterPawn.transform)) 
                return null;

            // Check for valid NPC
            if (identity.TryGetComponent<NpcBehaviour>(out NpcBehaviour npcBehaviour))
            {
                if (CanControlNpc(npcBehaviour))
                {
                    return identity;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Determines if NPC can be controlled
        /// </summary>
        /// <param name="npc">NPC behaviour component</param>
        /// <returns>True if controllable</returns>
        public static bool CanControlNpc(NpcBehaviour npc)
        {
            if (npc.stateMachine == null)
            {
                return false;
            }

            // Only allow control if NPC accepts player-controllable state
            if (npc.stateMachine is IPlayerControllableNpc)
                return true;

            return false;
        }
    }
}
