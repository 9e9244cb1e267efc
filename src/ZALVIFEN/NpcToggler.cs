/*
 * Switches an NPC between its active and hidden states, and between agent-driven navigation and
 * free physics movement. Server-only methods start each change, and client RPCs or the
 * navigationEnabled SyncVar hook repeat it on every client. After SvDisableNavigation, the
 * server's FixedUpdate times how long navigation has been off. Once navigationReturnDelay has
 * passed, it checks each physics step for ground and a nearby NavMesh before turning the agent
 * back on. Past navigationReturnMaxTimeout, it forces the return with a teleport effect, unless
 * the body is still moving fast.
 */
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using Utilities;
using ZALVIFEN.Utilities;

namespace ZALVIFEN
{
    public class NpcToggler : NetworkBehaviour
    {
        [HeaderAttribute("Navigation Return Settings")]
        [Tooltip("Delay before starting to check for navigation return")]
        [SerializeField] private float navigationReturnDelay = 0.25f;
        [Tooltip("Maximum time to wait to force return into navigation")]
        [SerializeField] private float navigationReturnMaxTimeout = 5f;
        /// <summary>
        /// Search radius passed to the NavMesh proximity check when deciding whether the NPC can
        /// rejoin navigation.
        /// </summary>
        [SerializeField] private float navmeshFindRadius = 2f;
        [SerializeField] private float groundCheckRadius = 0.25f; // radius around the center of the OBB 
        [SerializeField] private float groundCheckOffset = 0.25f; // offset from NPC, it goes UP
        [SerializeField] private float groundCheckDistance = 0.5f; // distance from the offset it goes DOWN
        /// <summary>
        /// The default ~0 sets every bit, so the ground check hits all layers until this is
        /// narrowed in the inspector.
        /// </summary>
        [SerializeField] private LayerMask groundLayerMask = ~0;
        private NpcBehaviour npcBehaviour;
        private GenericCullable cullable;
        private NavMeshAgent navMeshAgent;
        private AnimationEvents animationEvents;
        [HeaderAttribute("References")]
        [SerializeField] private Collider[] colliders;
        /// <summary>
        /// Never auto-filled; entries come only from the inspector or from AddGameObject.
        /// </summary>
        [SerializeField] private GameObject[] gameObjects;
        [SerializeField] private ParticleSystem[] particleSystems;
        [HeaderAttribute("References")]
        [SerializeField] private GameObject vfxMagicPoofPrefab;


        /// <summary>
        /// Written by the server; on clients the hook replays the change through EnableNavigation
        /// or DisableNavigation.
        /// </summary>
        [SyncVar(hook = nameof(OnNavigationEnabledChanged))] private bool navigationEnabled = true;
        /// <summary>
        /// Seconds since the last SvDisableNavigation, advanced only on the server while navigation
        /// is off; only SvDisableNavigation resets it.
        /// </summary>
        private float navigationReturnTimer = 0f;
        /// <summary>
        /// Registers an extra object for Disable and Enable to hide and show; null is ignored.
        /// </summary>
        public void AddGameObject(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // A null array counts as length 0, and Array.Resize then creates a new one-element
            // array.
            int originalLen = gameObjects != null ? gameObjects.Length : 0;
            System.Array.Resize(ref gameObjects, originalLen + 1);
            gameObjects[originalLen] = go;
        }

        private void Awake()
        {
            npcBehaviour = GetComponent<NpcBehaviour>();
            cullable = GetComponent<GenericCullable>();
            navMeshAgent = GetComponent<NavMeshAgent>();
            animationEvents = GetComponentInChildren<AnimationEvents>();

            // The child lookups run only when nothing was assigned in the inspector, so a
            // hand-picked list is kept as is.
            if (colliders == null || colliders.Length == 0)
                colliders = GetComponentsInChildren<Collider>();

            if (particleSystems == null || particleSystems.Length == 0)
                particleSystems = GetComponentsInChildren<ParticleSystem>();

        }

        private void FixedUpdate()
        {
            if (!isServer) return;

            // With a 0.02 s fixed step, the timer passes the 0.25 s delay on the 13th step (0.26).
            // From then on TryReturnNavigation runs every step until navigation is back.
            if (navigationEnabled == false)
            {
                navigationReturnTimer += Time.fixedDeltaTime;
                if (navigationReturnTimer > navigationReturnDelay)
                {
                    TryReturnNavigation();
                }
            }
        }

        [Server]
        private void TryReturnNavigation()
        {
            // The capsule runs from 0.25 above the pivot to 0.25 below it with a 0.25 radius, so
            // with the defaults it spans roughly half a unit above and below the NPC's position.
            Vector3 capsuleTop = transform.position + Vector3.up * groundCheckOffset;
            Vector3 capsuleBottom = capsuleTop + Vector3.down * groundCheckDistance;
            bool npcIsOnGround = Physics.CheckCapsule(capsuleTop, capsuleBottom, groundCheckRadius, groundLayerMask, QueryTriggerInteraction.Ignore);

            // Return immediately if the NPC is on the ground and has found a nav mesh near him to return.
            if (
                npcIsOnGround && 
                global::Utilities.Utility.IsPositionOnNavMesh(transform.position, navmeshFindRadius)
            )
            {
                EnableNavigation();
                return;
            }

            // or after the timeout has passed, the npc willl jump back into navigation, to avoid infinite waiting
            if (navigationReturnTimer > navigationReturnMaxTimeout)
            {
                if(npcBehaviour.Rigidbody != null)
                {
                    // While the body moves faster than 1 unit per second, the forced return is put
                    // off to a later step, and the timer keeps running.
                    if (npcBehaviour.Rigidbody.linearVelocity.magnitude > 1f)
                    {
                        return;
                    }
                }

                // One effect marks the spot just before the agent is turned back on, and
                // RespawnVfx adds a second one 0.1 s later at wherever the NPC is then.
                RpcSpawnTeleportVfx(transform.position);
                EnableNavigation();
                StartCoroutine(RespawnVfx());
                return;
            }

        }

        /// <summary>
        /// Waits 0.1 s and spawns the teleport effect again at the NPC's current position.
        /// </summary>
        private IEnumerator RespawnVfx()
        {
            yield return new WaitForSeconds(0.1f);
            if (transform != null)
            {
                RpcSpawnTeleportVfx(transform.position);
            }
        }

        #region Enable/Disable RPC

        /// <summary>
        /// Sends the change as an RPC, so the hide or show runs on the clients rather than directly
        /// here.
        /// </summary>
        [Server]
        public void Toggle(bool isEnabled)
        {
            if (isEnabled)
            {
                RpcEnable();
            }
            else
            {
                RpcDisable();
            }
        }

        // call to disable NPC by other components on server
        [Server]
        public void SvDisableNavigation(bool pauseStateMachine = true)
        {
            DisableNavigation(pauseStateMachine);
            navigationReturnTimer = 0f;
        }

        [Server]
        public void SvEnableNavigation()
        {
            EnableNavigation();
        }

        #endregion

        #region Client RPC



        [ClientRpc]
        private void RpcDisable()
        {
            Disable();
        }

        [ClientRpc]
        private void RpcEnable()
        {
            Enable();
        }

        [ClientRpc]
        public void RpcEnableNpcNavigation()
        {
            EnableNavigation();
        }

        #endregion

        #region Funcitons

        // The function is to disable the NPC for smoothly when the NPC is finished with the dealing
        // of finished order by the player, 
        private void Disable()
        {
            if (npcBehaviour != null && npcBehaviour.stateMachine != null)
            {
                npcBehaviour.OnInterrupted();
                npcBehaviour.stateMachine.Pause();
            }

            if(npcBehaviour.Animator != null)
            {
                npcBehaviour.Animator.gameObject.SetActive(false);
            }

            if (gameObjects != null)
            {
                foreach(var go in gameObjects)
                {
                    if (go != null)
                        go.SetActive(false);
                }
            }

            if (cullable != null)
            {
                cullable.Enabled = false;
            }

            if (navMeshAgent != null)
            {
                navMeshAgent.enabled = false;
            }

            if(animationEvents != null)
            {
                animationEvents.enabled = false;
            }

            EnableColliders(false);

            if (particleSystems != null)
            {
                foreach (var ps in particleSystems)
                {
                    if(ps != null)
                        ps.gameObject.SetActive(false);
                }
            }

           
        }

        private void Enable()
        {
            // The state machine is resumed before the agent and animator are switched back on.
            if (npcBehaviour != null && npcBehaviour.stateMachine != null)
            {
                npcBehaviour.stateMachine.Resume();
            }

            if (navMeshAgent != null)
            {
                navMeshAgent.enabled = true;
            }
            
            if(cullable != null)
            {
                cullable.Enabled = true;
            }

            if (npcBehaviour.Animator != null)
            {
                npcBehaviour.Animator.gameObject.SetActive(true);
                // These run after the animator object is reactivated, so they act on an active
                // Animator.
                npcBehaviour.RefreshAnimatorParameters();
                npcBehaviour.PlayEnabledAnimation();
            }

            if (gameObjects != null)
            {
                foreach (var go in gameObjects)
                {
                    if (go != null)
                        go.SetActive(true);
                }
            }

            if (animationEvents != null)
            {
                animationEvents.enabled = true;
            }

            EnableColliders(true);


            if (particleSystems != null)
            {
                foreach (var ps in particleSystems)
                {
                    if (ps != null)
                        ps.gameObject.SetActive(true);
                }
            }
        }

        private void EnableColliders(bool isEnabled)
        {
            if (colliders != null)
            {
                foreach (var col in colliders)
                {
                    if (col != null)
                        col.enabled = isEnabled;
                }
            }
        }

        /// <summary>
        /// Without an agent this returns before touching the SyncVar, so the NPC's state does not
        /// change.
        /// </summary>
        private void DisableNavigation(bool interruptStateMachine = true)
        {
            if (navMeshAgent == null)
                return;

            navigationEnabled = false;

            navMeshAgent.enabled = false;
            if (npcBehaviour.Rigidbody != null)
            {
                // With the agent off, gravity is turned on so the rigidbody can fall and be pushed
                // freely until navigation returns.
                npcBehaviour.Rigidbody.useGravity = true;
            }

            if (animationEvents != null)
            {
                animationEvents.enabled = false;
            }

            // the AI Should know that it has to interrupt navigation 
            if (isServer && interruptStateMachine)
            {
                if (npcBehaviour != null && npcBehaviour.stateMachine != null)
                {
                    npcBehaviour.OnInterrupted(); // super important since the NPC's don't have a way to know if they were intereupted by their statemachine
                    npcBehaviour.stateMachine.Pause();
                }
            }
        }

        /// <summary>
        /// Undoes DisableNavigation. Gravity goes back off so the NavMeshAgent alone moves the NPC,
        /// and the server resumes the state machine.
        /// </summary>
        private void EnableNavigation()
        {
            if (navMeshAgent == null)
                return;

            // Setting this on the server makes Mirror sync the new value to clients, whose hook
            // then calls this same method.
            navigationEnabled = true;

            navMeshAgent.enabled = true;
            if (npcBehaviour.Rigidbody != null)
            {
                npcBehaviour.Rigidbody.useGravity = false;
            }

            if (animationEvents != null)
            {
                animationEvents.enabled = true;
            }

            // the AI Should know that it has to resume the navigation
            if (isServer)
            {
                if (npcBehaviour != null && npcBehaviour.stateMachine != null)
                {
                    npcBehaviour.stateMachine.Resume();
                }
            }
        }

        [ClientRpc]
        public void RpcLockNpc()
        {
            LockNpc();
        }

        [ClientRpc]
        public void RpcUnlockNpc()
        {
            UnlockNpc();
        }

        [ClientRpc]
        private void RpcSpawnTeleportVfx(Vector3 position)
        {
            VfxManager.Instance.SpawnVfx(vfxMagicPoofPrefab, position, Quaternion.identity);
        }

        /// <summary>
        /// Freezes the NPC in place with the state machine paused, the agent off and the rigidbody
        /// kinematic, unlike Disable, which keeps the NPC visible.
        /// </summary>
        private void LockNpc()
        {
            if (npcBehaviour != null && npcBehaviour.stateMachine != null)
            {
                npcBehaviour.OnInterrupted();
                npcBehaviour.stateMachine.Pause();

                // brings the idling animation to the standing animation, so the NPC looks busy and not walking
                npcBehaviour.IsMoving = false;
            }

            if (navMeshAgent != null)
            {
                navMeshAgent.enabled = false;
            }

            if (npcBehaviour != null && npcBehaviour.Rigidbody != null)
            {
                npcBehaviour.Rigidbody.isKinematic = true;
            }
        }

        /// <summary>
        /// Reverses LockNpc, except that IsMoving is not restored here.
        /// </summary>
        private void UnlockNpc()
        {
            if (npcBehaviour != null && npcBehaviour.stateMachine != null)
            {
                npcBehaviour.stateMachine.Resume();
            }

            if (navMeshAgent != null)
            {
                navMeshAgent.enabled = true;
            }

            if (npcBehaviour != null && npcBehaviour.Rigidbody != null)
            {
                npcBehaviour.Rigidbody.isKinematic = false;
            }
        }

        #endregion

        #region SyncVar Callbacks
        private void OnNavigationEnabledChanged(bool oldValue, bool newValue)
        {
            // A host is also a client and gets this hook, but it has already applied the change
            // when it set the SyncVar.
            if (isServer)
            {
                // Server is authoritative and already applies state changes.
                return;
            }

            if (newValue)
            {
                EnableNavigation();
            }
            else
            {
                // Passing true here has no effect on the state machine on pure clients, since
                // DisableNavigation only pauses it when isServer is true.
                DisableNavigation(true);
            }
        }


        /// <summary>
        /// Draws the same capsule that TryReturnNavigation tests, so the two calculations must be
        /// kept the same.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Vector3 capsuleTop = transform.position + Vector3.up * groundCheckOffset;
            Vector3 capsuleBottom = capsuleTop + Vector3.down * groundCheckDistance;
            DebugExtension.DrawCapsule(capsuleTop, capsuleBottom, Color.yellow, groundCheckRadius);
        }
        #endregion
    }
}
