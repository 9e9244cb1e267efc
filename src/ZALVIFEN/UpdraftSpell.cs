using BAP.HFSM;
using FMODUnity;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    public class UpdraftSpell : Spell
    {
        [Header("Updraft Settings")]
        [SerializeField] private float initialUpwardForce = 750f; // Initial upward force applied on cast
        [SerializeField] private float continuousUpwardForce = 200f; // Continuous upward force while airborne
        [SerializeField] private float fallSlowMultiplier = 0.3f; // Fall speed multiplier when not grounded
        [SerializeField] private float duration = 5f; // Updraft effect duration
        [SerializeField] private float maxUpdraftVelocity = 15f; // Maximum upward velocity cap

        [Header("Voice Jump Settings")]
        [SerializeField] private float startVoiceListeningDelay = 0.7f;
        [SerializeField] private float jumpDurationBonus = 1f;
        [SerializeField] private float jumpImpulse = 500f;
        [SerializeField] private int maxBonusJump = 4;
        [SerializeField] private float uiFeedbackDelay = 0.1f;
        [SerializeField] private float jumpSfxVolume = 1f;

        [Header("Visual Effects")]
        [SerializeField] private ParticleSystem[] updraftParticles; // Updraft particle effects (assigned on prefab)
        [SerializeField] private GameObject vfxPrefab;

        [SerializeField] private EventReference jumpSfx;

        // State
        private bool isActiveUpdraftSpell = false;
        private PawnVoice localPawnVoice;
        private bool isUpdraftActive;
        private float updraftStartTime;
        private float lastJumpTime = -999f;
        private float bonusDuration = 0f;
        private GameObject spawnedVfx;
        private int bonusJumpsUsed = 0;
        private bool pendingInitialForce;

        [SyncVar(hook = nameof(OnUpdraftActiveChanged))]
        private bool syncedUpdraftActive;
        public bool NetworksyncedUpdraftActive { get => syncedUpdraftActive; set => syncedUpdraftActive = value; }

        public override bool IsInstantCast => true;

        protected void OnDestroy()
        {
            // Detaches the handlers from the voice and chat objects so they stop calling into this
            // destroyed spell.
            StopVoiceListening();
            // Clean up updraft effects
            if (isUpdraftActive)
            {
                StopUpdraftEffects();
            }

            CleanupSpawnedVfx();
        }

        private Rigidbody GetActiveRigidbody()
        {
            if (casterPawn == null) return null;
            return casterPawn.ControllerStateMachine.Rigidbody;
        }

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();

            // Server: notify the client to start
            if (isServer && NetworkcasterIdentity != null)
            {
                // Physics and voice input run only on the owning client, which is why the server
                // sends this RPC instead of starting the updraft itself.
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
            }

            // Server: sync updraft state to all clients
            if (isServer)
            {
                // The hook fires on every client. Only non-local clients react to it.
                NetworksyncedUpdraftActive = true;

                // Notify Pawn to update its IsAnimalAirborne so IK targets can follow
                if (casterPawn != null)
                {
                    casterPawn.NotifyTeleported();
                }
            }
        }

        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            isActiveUpdraftSpell = true;
            StartUpdraft();

            StartUpdraftEffects();
        }

        private void StartUpdraft()
        {
            if (GetActiveRigidbody() == null) return;

            isUpdraftActive = true;
            updraftStartTime = Time.time;
            // Bonus jumps and bonus time reset on every cast, so the maxBonusJump limit is per
            // cast.
            bonusJumpsUsed = 0;
            bonusDuration = 0f;
            pendingInitialForce = true;

            TryApplyInitialForce();

            Invoke(nameof(StartVoiceListening), startVoiceListeningDelay);
        }

        private void TryApplyInitialForce()
        {
            if (!pendingInitialForce) return;

            Rigidbody rb = GetActiveRigidbody();
            // The impulse is held back while the body is missing or kinematic, and Update retries
            // it each frame. pendingInitialForce makes sure it lands exactly once per cast.
            if (rb == null || rb.isKinematic) return;

            rb.AddForce(Vector3.up * initialUpwardForce, ForceMode.Impulse);
            pendingInitialForce = false;
        }

        private void StopUpdraft()
        {
            if (!isUpdraftActive) return;

            isUpdraftActive = false;
            isActiveUpdraftSpell = false;
            pendingInitialForce = false;
            // Cancels a delayed StartVoiceListening that has not fired yet, so no subscription is
            // made after the updraft has ended.
            CancelInvoke(nameof(StartVoiceListening));
            StopVoiceListening();

            // Other clients only stop their effects through the SyncVar hook, so the server must
            // clear the flag. The local client stops its own effects directly below because the
            // hook skips the local player.
            CmdStopUpdraftEffects();

            // Stop visual effects
            StopUpdraftEffects();
        }

        [Command]
        public void CmdStopUpdraftEffects()
        {
            // Server: sync stop state to all clients
            if (isServer)
            {
                NetworksyncedUpdraftActive = false;
            }
        }

        public override void Update()
        {
            base.Update();

            // Only process the Updraft effect locally for the client (not the server)
            if (casterPawn != null && casterPawn.isLocalPlayer && isUpdraftActive)
            {
                // Check if duration has expired, including bonus time.
                float currentDuration = duration + bonusDuration;
                // Elapsed time is measured from the original start, and each voice jump adds
                // jumpDurationBonus to the limit. With the defaults (5 s, +1 s per jump, 4 jumps)
                // the updraft lasts at most 9 s.
                if (Time.time - updraftStartTime >= currentDuration)
                {
                    StopUpdraft();
                    return;
                }

                // Apply upward force
                ApplyUpdraftPhysics();
            }
        }

        private void ApplyUpdraftPhysics()
        {
            // Retried every frame so a cast that began while the body was kinematic still gets its
            // launch impulse once physics takes over.
            TryApplyInitialForce();

            Rigidbody rb = GetActiveRigidbody();
            if (rb == null) return;

            var currentVelocity = rb.linearVelocity;

            // Falling: slow down downward velocity
            if (currentVelocity.y < 0)
            {
                // This runs every frame while falling, so the slowdown compounds. With 0.3, a fall
                // speed of -10 becomes -3, then -0.9 on the next frame.
                currentVelocity.y *= fallSlowMultiplier;
                rb.linearVelocity = currentVelocity;
            }
            // Ascending and below velocity cap: apply continuous upward force
            else if (currentVelocity.y < maxUpdraftVelocity)
            {
                rb.AddForce(Vector3.up * continuousUpwardForce * Time.deltaTime, ForceMode.Force);
            }

            // Clamp maximum upward velocity
            currentVelocity = rb.linearVelocity;
            if (currentVelocity.y > maxUpdraftVelocity)
            {
                currentVelocity.y = maxUpdraftVelocity;
                rb.linearVelocity = currentVelocity;
            }
        }

        /// <summary>
        /// Starts updraft visual effects.
        /// </summary>
        private void StartUpdraftEffects()
        {
            // Play all particle systems on the prefab
            if (updraftParticles != null)
            {
                foreach (var particle in updraftParticles)
                {
                    if (particle != null)
                        particle.Play();
                }
            }

            // Spawn VFX model
            SpawnUpdraftVfx();
        }

        /// <summary>
        /// Stops updraft visual effects.
        /// </summary>
        private void StopUpdraftEffects()
        {
            // Stop all particle systems
            if (updraftParticles != null)
            {
                foreach (var particle in updraftParticles)
                {
                    if (particle != null)
                        particle.Stop();
                }
            }

            // Clean up VFX model
            CleanupSpawnedVfx();
        }

        /// <summary>
        /// SyncVar hook: updraft state changed.
        /// </summary>
        private void OnUpdraftActiveChanged(bool oldValue, bool newValue)
        {
            // Non-local players receive sync from server
            if (casterPawn != null && !casterPawn.isLocalPlayer)
            {
                // Only real transitions act. A repeated value does nothing.
                if (newValue && !oldValue)
                {
                    StartUpdraftEffects();
                }
                else if (!newValue && oldValue)
                {
                    StopUpdraftEffects();
                }
            }
        }

        /// <summary>
        /// Called externally to check if an updraft spell is currently active (for PolymorphSpell collision detection).
        /// </summary>
        public bool HasActiveUpdraft()
        {
            // Both flags are needed. The TargetRpc sets isActiveUpdraftSpell even when
            // StartUpdraft bails for lack of a rigidbody, and in that case isUpdraftActive stays
            // false.
            return isActiveUpdraftSpell && isUpdraftActive;
        }

        /// <summary>
        /// Spawns the Updraft VFX.
        /// </summary>
        private void SpawnUpdraftVfx()
        {
            if (casterPawn != null)
            {
                // The spawner is given duration + 1 s, which is 6 s with the defaults.
                // CleanupSpawnedVfx despawns the object sooner when the updraft stops.
                spawnedVfx = VfxManager.Instance.SpawnVfx(vfxPrefab, casterPawn.transform.position,
                    casterPawn.transform.rotation, casterPawn.transform, duration + 1f);
            }
        }

        /// <summary>
        /// Cleans up the spawned VFX.
        /// </summary>
        private void CleanupSpawnedVfx()
        {
            if (spawnedVfx != null)
            {
                VfxManager.Instance.DespawnVfx(spawnedVfx, 0f);
                spawnedVfx = null;
            }
        }

        /// <summary>
        /// Subscribe to voice events started by the local user.
        /// </summary>
        private void StartVoiceListening()
        {
            if (casterPawn == null || !casterPawn.isLocalPlayer) return;

            // Access the current user's voice recognizer
            if (casterPawn.Voice == null) return;
            localPawnVoice = casterPawn.Voice;
            // Removing before adding keeps the handler from being attached twice if listening is
            // started again.
            localPawnVoice.OnVoicePartial -= OnVoiceInput;
            localPawnVoice.OnVoicePartial += OnVoiceInput;

            // Add voice input listener to chat
            if (UIManager.Instance?.uiChat != null)
            {
                UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
                UIManager.Instance.uiChat.OnMessageSendVoice += OnVoiceInput;
            }
        }

        /// <summary>
        /// Unsubscribe from voice events.
        /// </summary>
        private void StopVoiceListening()
        {
            if (localPawnVoice != null)
            {
                localPawnVoice.OnVoicePartial -= OnVoiceInput;

                // Remove voice input listener
                if (UIManager.Instance?.uiChat != null)
                {
                    UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
                }

                localPawnVoice = null;
            }
        }

        /// <summary>
        /// Receives callback when voice input is detected.
        /// </summary>
        private void OnVoiceInput(string input)
        {
            // Partial voice results and chat voice messages both arrive here. Every matching input
            // counts as one jump until maxBonusJump is reached.
            if (!isUpdraftActive || bonusJumpsUsed >= maxBonusJump)
                return;

            // Check if TryGetJumpWord retrieves the correct words
            if (!TryGetJumpWord(out var jumpWord))
                return;

            // Check if message contains jump word
            if (input.Contains(jumpWord))
            {
                // Execute jump
                lastJumpTime = Time.time;

                // Add extra duration
                bonusDuration += jumpDurationBonus;

                // Add upward force
                var rb = GetActiveRigidbody();
                if (rb != null)
                {
                    rb.AddForce(Vector3.up * jumpImpulse, ForceMode.Impulse);
                }

                // Sent through the server to every client, the caster included, so the caster does
                // not play the sound locally as well.
                CmdPlayJumpSfx();

                bonusJumpsUsed++;

                // Add UI feedback timer for jump
                Invoke(nameof(ShowBonusJumpUI), uiFeedbackDelay);
            }
        }

        /// <summary>
        /// Shows a temporary UI message indicating the extra jump effect has been applied.
        /// </summary>
        private void ShowBonusJumpUI()
        {
            if (Service.Get<UIManager>(out var uiManager) && TryGetJumpWord(out var jumpWord))
            {
                uiManager.uiGame.uiSpellVoiceText.color = Color.green;
                uiManager.uiGame.uiSpellVoiceText.text = jumpWord;
                uiManager.uiGame.uiSpellVoiceFader.FadeOut(true, 1f);
            }
        }

        /// <summary>
        /// Extracts jump word from VoiceManager.
        /// </summary>
        private bool TryGetJumpWord(out string word)
        {
            word = string.Empty;

            if (!Service.Get<VoiceManager>(out var voiceManager))
                return false;

            // Get jump words from VoiceManager
            if (voiceManager.TryGetVoiceCommand("SPELL_BAS_UPDOG", out var jumpWords) && jumpWords.Length > 0)
            {
                word = jumpWords[jumpWords.Length - 1]; // Use the last one in the list
            }

            return true;
        }

        [Command]
        private void CmdPlayJumpSfx() => RpcPlayJumpSfx();

        [ClientRpc]
        private void RpcPlayJumpSfx()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(jumpSfx, casterPawn.transform.position, jumpSfxVolume);
            }
        }
    }
}
