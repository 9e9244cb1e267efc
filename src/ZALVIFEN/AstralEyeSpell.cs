/*
 * Runs a toggled, instant-cast networked spell. While it is active, the caster's client highlights
 * nearby high-value objects, other pawns and NPCs through a render feature, fades a full-screen
 * material in and out, and plays FMOD audio. The server flips the isActiveAstralEyeSpell SyncVar
 * in OnSpellActivate and calls the hook itself. It then sends TargetRpcSpellActivate, which makes
 * the caster's client scan an overlap sphere, register renderers and start the fade sequence.
 * Cancellation comes from a second activation, a dropped wand or a lost caster, and it waits for a
 * minimum active time. If the fade ends on its own, the caster's client sends CmdSetInactive so
 * the server clears the flag and releases the hiding lock.
 */
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    public class AstralEyeSpell : Spell
    {
        #region Visual Effects
        [Header("Visual Effects")]
        [SerializeField] private GameObject vfxPrefab;
        /// <summary>
        /// Receives renderers through AddRenderer and RemoveRenderer. When null, no renderers are
        /// registered and StartFadeInEffect returns without fading in.
        /// </summary>
        [SerializeField] private RenderObjectsToTextureFeature astralEyeRenderFeature;
        /// <summary>
        /// The float property of this material carries the effect alpha. Setting the value on this
        /// asset affects every user of the material. When it is null, every alpha write is skipped
        /// and fade-outs start from 1.
        /// </summary>
        [SerializeField] private Material fullScreenMaterial;
        #endregion

        #region SFX
        [Header("SFX")]
        [SerializeField] private FMODUnity.EventReference astralEyeSfx;
        /// <summary>
        /// Instanced and started at the beginning of the fade-in sequence, then kept in
        /// _activeSnapshot until RemoveSfxSnapshot stops it.
        /// </summary>
        [SerializeField] private FMODUnity.EventReference snapshotEvent;
        #endregion

        [Header("Sphere Cast Settings")]
        [SerializeField] public float sphereRadius = 200f;
        /// <summary>
        /// -1 sets every bit, so by default colliders on all layers are tested.
        /// </summary>
        [SerializeField] private LayerMask targetLayerMask = -1;
        /// <summary>
        /// The comparison is strictly greater-than, so with 50 an object of value 50 is skipped and
        /// one of value 51 is highlighted.
        /// </summary>
        [SerializeField] public int highValueThreshold = 50;

        /// <summary>
        /// Seconds for the fade-in, then duration seconds at full alpha, then fadeOutDuration
        /// seconds of fade-out. With the defaults, an uninterrupted effect lasts about 1 + 5 + 0.5
        /// = 6.5 seconds.
        /// </summary>
        [SerializeField] private float fadeInDuration = 1f;
        [SerializeField] private float fadeOutDuration = 0.5f;
        [SerializeField] private float duration = 5f;

        [SerializeField] private string materialFloatProperty = "_AstralEyeAlpha";

        [Header("Eye Emission")]
        [SerializeField] private Color eyeColor = Color.cyan;

        [Header("Active VFX")]
        [SerializeField] private GameObject activeVfxPrefab;

        [Header("Renderer refresh")]
        [Tooltip("How often to re-scan overlap and re-register renderers. Zero disables periodic refresh.")]
        [SerializeField] private float rendererRefreshInterval = 1f;

        /// <summary>
        /// Renderers currently registered with the render feature by this instance.
        /// ClearExistingRenderers unregisters exactly these.
        /// </summary>
        private List<UnityEngine.Renderer> foundRenderers = new();
        /// <summary>
        /// Results buffer for OverlapSphereNonAlloc. It doubles whenever a scan fills it and never
        /// shrinks.
        /// </summary>
        private Collider[] _overlapColliders = new Collider[64];
        /// <summary>
        /// Hierarchy roots already handled in the current scan. A root with several colliders
        /// contributes only through the first of them to be hit.
        /// </summary>
        private readonly HashSet<Transform> _processedRoots = new();
        /// <summary>
        /// Renderers gathered by the current scan. They are handed to listeners and then registered
        /// with the feature.
        /// </summary>
        private readonly List<UnityEngine.Renderer> _candidateRenderers = new(64);
        /// <summary>
        /// Reused buffer for GetComponentsInChildren, so scanning a valuable object allocates no
        /// new list.
        /// </summary>
        private readonly List<UnityEngine.Renderer> _scratchRendererList = new(32);
        private PawnMaterial casterPawnMaterial;
        private PawnBlackboard casterPawnBlackboard;
        /// <summary>
        /// The one fade coroutine that writes the alpha. Every starter stops the previous one
        /// first, so two fades never overlap.
        /// </summary>
        private Coroutine fadeCoroutine;

        private FMOD.Studio.EventInstance _activeSnapshot;
        private FMOD.Studio.EventInstance _astralEyeSfxInstance;
        private GameObject activeVfxInstance;
        /// <summary>
        /// Seconds an activation must last, measured from activationTime on network time, before
        /// any cancel path may end it.
        /// </summary>
        private const float MINIMUM_DURATION = 1.5f;
        /// <summary>
        /// Makes the death check in Update remove the audio only once per Initialize.
        /// </summary>
        private bool removedSnapShot;


        /// <summary>
        /// Time.time at which FixedUpdate may next rescan.
        /// </summary>
        private float _nextRendererRefreshTime;

        /// <summary>
        /// Written only by server code, which calls OnActiveAstralEyeSpellChanged itself right
        /// after each change. Clients receive the change through the hook.
        /// </summary>
        [SyncVar(hook = nameof(OnActiveAstralEyeSpellChanged))]
        private bool isActiveAstralEyeSpell;

        /// <summary>
        /// Network time of the latest activation. It is the basis for every minimum-duration check.
        /// </summary>
        [SyncVar] private double activationTime;
        public bool NetworkisActiveAstralEyeSpell { get => isActiveAstralEyeSpell; set => isActiveAstralEyeSpell = value; }
        public double NetworkactivationTime { get => activationTime; set => activationTime = value; }

        /// <summary>
        /// Static, so it is shared by all instances. Listeners get the candidate list before
        /// registration and may append renderers to it.
        /// </summary>
        public static System.Action<List<UnityEngine.Renderer>> OnAstralEyeCollectRenderers;


        public override bool IsInstantCast => true;

        public bool IsActive => isActiveAstralEyeSpell;

        /// <summary>
        /// Caches the caster's material and blackboard and re-arms the one-time death check. When
        /// casterPawn is null, the earlier cached values stay.
        /// </summary>
        public override void Initialize(NetworkIdentity caster)
        {
            base.Initialize(caster);

            if (casterPawn != null)
            {
                removedSnapShot = false;
                casterPawnMaterial = casterPawn.PawnMaterial;
                casterPawnBlackboard = casterPawn.Blackboard;
            }
        }

        protected override void OnCasterIdentityChanged(NetworkIdentity oldCaster, NetworkIdentity newCaster)
        {
            base.OnCasterIdentityChanged(oldCaster, newCaster);

            // Runs only on the server, and only when the caster goes from set to null while the
            // spell is active. Before the minimum time, the cancel is deferred instead of dropped.
            if (isServer && oldCaster != null && newCaster == null && isActiveAstralEyeSpell)
            {
                float activeTime = (float)(NetworkTime.time - activationTime);
                if (activeTime >= MINIMUM_DURATION)
                {
                    Debug.Log("Canceling Astral Eye because caster became null");
                    CancelAstralEyeSpell();
                }
                else
                {
                    Debug.Log($"Astral Eye cannot be canceled yet. Time since activation: {activeTime:F2}s, minimum: {MINIMUM_DURATION}s");
                    StartCoroutine(CancelAfterMinimumDuration());
                }
            }
        }

        /// <summary>
        /// Waits out the rest of the minimum time. For example, 0.4 s after activation it waits 1.1
        /// s. It then checks the state again, because the spell may have ended or the caster may
        /// have returned meanwhile.
        /// </summary>
        private IEnumerator CancelAfterMinimumDuration()
        {
            float activeTime = (float)(NetworkTime.time - activationTime);
            float timeUntilCanCancel = MINIMUM_DURATION - activeTime;

            if (timeUntilCanCancel > 0)
            {
                yield return new WaitForSeconds(timeUntilCanCancel);
            }

            if (isServer && isActiveAstralEyeSpell && NetworkcasterIdentity == null)
            {
                Debug.Log("Canceling Astral Eye after minimum duration (caster was null)");
                CancelAstralEyeSpell();
            }
        }

        public override void Update()
        {
            // Keep the caster's eyes glowing while the spell is active.
            if (isActiveAstralEyeSpell && casterPawnMaterial != null)
            {
                // Set every frame so the glow holds even if other code changes the eye emission.
                casterPawnMaterial.SetEyeEmission(eyeColor);
            }

            // On the caster's own client, dying while alive audio plays removes the SFX and
            // snapshot, once.
            if (casterPawn != null && casterPawn.isLocalPlayer && casterPawn.IsDead && !removedSnapShot)
            {
                removedSnapShot = true;
                RemoveSfxSnapshot();
            }

            base.Update();
        }

        /// <summary>
        /// Periodically re-scans overlapping objects and re-registers their renderers.
        /// </summary>
        private void FixedUpdate()
        {
            // Only the caster's own client rescans, because that client is the one
            // TargetRpcSpellActivate populated. The check runs in FixedUpdate, so the real period
            // is rounded up to a fixed step.
            if (casterPawn != null && casterPawn.isLocalPlayer && rendererRefreshInterval > 0f && UnityEngine.Time.time >= _nextRendererRefreshTime)
            {
                // The next time is scheduled before the refresh, so the period does not depend on
                // how long the scan takes.
                _nextRendererRefreshTime = UnityEngine.Time.time + rendererRefreshInterval;
                RefreshAstralEyeRenderers();
            }
        }

        protected void OnDestroy()
        {
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
            }

            // Resets the shared material to zero alpha so the full-screen effect does not outlive
            // this object.
            SetEffectAlpha(0f);
            ClearExistingRenderers();
            RemoveSfxSnapshot();

            if (activeVfxInstance != null)
            {
                UnityEngine.Object.Destroy(activeVfxInstance);
                activeVfxInstance = null;
            }
        }

        /// <summary>
        /// When the flag becomes true, this spawns the active VFX once, parented to the caster.
        /// When it goes from true to false, it stops the particles and destroys the object after 2
        /// s so live particles can finish. Pure clients also start the fade-out. The server relies
        /// on TargetRpcCancelAstralEye for that.
        /// </summary>
        private void OnActiveAstralEyeSpellChanged(bool oldValue, bool newValue)
        {
            if (newValue && activeVfxPrefab != null)
            {
                if (casterPawn != null && activeVfxInstance == null)
                {
                    activeVfxInstance = UnityEngine.Object.Instantiate(activeVfxPrefab, casterPawn.transform.position, Quaternion.identity, casterPawn.transform);
                }
            }
            else if (!newValue && oldValue)
            {
                if (activeVfxInstance != null)
                {
                    var ps = activeVfxInstance.GetComponent<ParticleSystem>();
                    ps.Stop();
                    UnityEngine.Object.Destroy(activeVfxInstance, 2f);
                    activeVfxInstance = null;
                }

                if (!isServer)
                {
                    CancelAstralEye();
                }
            }
        }

        /// <summary>
        /// Stops with fade-out and releases the activation SFX and the snapshot. The isValid checks
        /// skip handles that were never created.
        /// </summary>
        private void RemoveSfxSnapshot()
        {
            if (_astralEyeSfxInstance.isValid())
            {
                _astralEyeSfxInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _astralEyeSfxInstance.release();
            }

            if (_activeSnapshot.isValid())
            {
                _activeSnapshot.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _activeSnapshot.release();
            }
        }

        /// <summary>
        /// Acts as a toggle. While active, the server ends the spell if the minimum time has passed
        /// and otherwise only logs. Either way this path stamps the cast time and returns without
        /// calling base.OnSpellActivate. When inactive, it runs the base activation and the server
        /// starts the spell.
        /// </summary>
        public override void OnSpellActivate()
        {
            if (isActiveAstralEyeSpell)
            {
                if (isServer)
                {
                    float activeTime = (float)(NetworkTime.time - activationTime);
                    if (activeTime >= MINIMUM_DURATION)
                    {
                        NetworkisActiveAstralEyeSpell = false;
                        OnActiveAstralEyeSpellChanged(true, false);

                        if (NetworkcasterIdentity != null)
                        {
                            TargetRpcCancelAstralEye(NetworkcasterIdentity.connectionToClient);
                        }
                        if (casterPawnBlackboard != null)
                        {
                            // Releases the hiding lock that activation took.
                            casterPawnBlackboard.IsHidingLocks--;
                        }
                    }
                    else
                    {
                        Debug.Log($"Astral Eye cannot be canceled yet. Time since activation: {activeTime:F2}s, minimum: {MINIMUM_DURATION}s");
                    }
                }
                NetworklastCastTime = NetworkTime.time;
                return;
            }

            base.OnSpellActivate();
            if (isServer)
            {
                NetworkisActiveAstralEyeSpell = true;
                NetworkactivationTime = NetworkTime.time;
                OnActiveAstralEyeSpellChanged(false, true);

                if (NetworkcasterIdentity != null)
                {
                    // Only the caster's client runs the visual and audio setup.
                    TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
                    // Take a hiding lock on the caster's blackboard while the eye is active.
                    if (casterPawnBlackboard != null)
                    {
                        casterPawnBlackboard.IsHidingLocks++;
                    }
                }
            }
            // Stores a cast time set back by cooldown minus one second. For example, a cooldown of
            // 10 at network time 100 stores 91.
            NetworklastCastTime = NetworkTime.time - spellData.cooldown + 1;
        }

        [TargetRpc]
        private void TargetRpcCancelAstralEye(NetworkConnection target)
        {
            CancelAstralEye();
        }

        public override bool CanCast()
        {
            // While active, casting is always allowed so the player can toggle the spell off
            // whatever the cooldown, charges or casting state.
            if (isActiveAstralEyeSpell)
            {
                return true;
            }
            if (isCasting || IsOnCooldown || !isInitialized || NetworkcasterIdentity == null) return false;
            // Requires at least chargePerCast charges and, when a per-second cost is set, at least
            // that many as well. For example, with 3 charges, a per-cast cost of 2 and a
            // per-second cost of 4, the cast is refused.
            if (!HasInfiniteCharges)
            {
                int requiredCharges = spellData.chargePerCast;
                int costPerSecond = spellData.chargeCostPerSecondCast;
                if (currentCharges < requiredCharges) return false;
                if (costPerSecond > 0 && currentCharges < costPerSecond) return false;
            }

            return true;
        }
        public override void OnSpellDeactivate()
        {
            base.OnSpellDeactivate();
        }

        [Server]
        public override void StopSpell()
        {
            Debug.Log($"AstralEyeSpell StopSpell - isWandActive: {isWandActive}, isActiveAstralEyeSpell: {isActiveAstralEyeSpell}, isCasting: {isCasting}");

            // Cancels only when the wand is no longer active, the spell is running and no cast is
            // in progress. Unlike the caster-loss path, a cancel refused for time is not retried
            // later.
            if (!isWandActive && isActiveAstralEyeSpell && !isCasting)
            {
                float activeTime = (float)(NetworkTime.time - activationTime);
                if (activeTime >= MINIMUM_DURATION)
                {
                    Debug.Log("Canceling Astral Eye because wand was dropped");
                    CancelAstralEyeSpell();
                }
                else
                {
                    Debug.Log($"Astral Eye cannot be canceled yet. Time since activation: {activeTime:F2}s, minimum: {MINIMUM_DURATION}s");
                }
            }

            base.StopSpell();

        }

        /// <summary>
        /// Returns early when already inactive, so repeated calls release the hiding lock only
        /// once. It clears the flag, runs the hook on the server, and tells the caster's client to
        /// fade out. Without a caster, the server runs the fade-out itself.
        /// </summary>
        private void CancelAstralEyeSpell()
        {
            if (!isActiveAstralEyeSpell) return;

            NetworkisActiveAstralEyeSpell = false;
            OnActiveAstralEyeSpellChanged(true, false);

            // Drive the client teardown explicitly.
            if (NetworkcasterIdentity != null)
            {
                TargetRpcCancelAstralEye(NetworkcasterIdentity.connectionToClient);
            }
            else if (isServer)
            {
                // The caster is gone, so run the cancel locally.
                CancelAstralEye();
            }

            // Release the hiding lock taken on activation.
            if (casterPawnBlackboard != null)
            {
                casterPawnBlackboard.IsHidingLocks--;
            }
        }

        /// <summary>
        /// Client-side entry point for a successful cast. Play the activation SFX on the player
        /// that cast, then run the visual setup.
        /// </summary>
        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            // If no AudioManager is registered, the SFX is skipped but the visuals still start.
            if (Service.Get<AudioManager>(out var audioManager))
            {
                _astralEyeSfxInstance = audioManager.PlayEvent(astralEyeSfx, default, 1f, true, null, true);
            }

            // Clearing first unregisters any renderers left from an earlier activation before new
            // ones are added.
            ClearExistingRenderers();
            CollectCandidateRenderers();
            ApplyCandidateRenderersToFeature();
            StartFadeInEffect();

            if (rendererRefreshInterval > 0f)
            {
                // The first periodic rescan happens one interval after activation.
                _nextRendererRefreshTime = UnityEngine.Time.time + rendererRefreshInterval;
            }
        }

        /// <summary>
        /// Rescans overlapping objects and registers any relevant renderers.
        /// </summary>
        private void RefreshAstralEyeRenderers()
        {
            // Replaces rather than compares. Every refresh unregisters all recorded renderers and
            // registers the current overlap again.
            ClearExistingRenderers();
            CollectCandidateRenderers();
            ApplyCandidateRenderersToFeature();
        }

        /// <summary>
        /// Runs the overlap and collects renderers of high-value objects, other pawns and NPCs
        /// into the candidate list, then lets listeners of OnAstralEyeCollectRenderers add more.
        /// </summary>
        private void CollectCandidateRenderers()
        {
            _processedRoots.Clear();
            _candidateRenderers.Clear();
            if (casterPawn == null) return;

            Vector3 center = casterPawn.transform.position;
            int count;

            // A full buffer may mean results were cut off, so the buffer doubles and the scan
            // repeats. For example, 64 hits fill the 64-slot buffer, so it grows to 128; then 70
            // hits is fewer than 128 and the loop stops.
            while (true)
            {
                count = Physics.OverlapSphereNonAlloc(center, sphereRadius, _overlapColliders, targetLayerMask, QueryTriggerInteraction.Ignore);
                DebugExtension.DebugCircle(center, Vector3.up, Color.red, sphereRadius, 0.1f, true);
                if (count < _overlapColliders.Length)
                {
                    break;
                }
                Array.Resize(ref _overlapColliders, _overlapColliders.Length * 2);
            }

            for (int index = 0; index < count; index++)
            {
                Collider col = _overlapColliders[index];
                if (col == null) continue;

                var colTransform = col.transform;
                var root = colTransform.root;

                // Components are looked up on the root, but a valuable object's renderers come
                // from the subtree of the collider that was hit.
                if (!_processedRoots.Add(root)) continue;
                
                ValuableObject valuableObject;

                if (root.TryGetComponent<ValuableObject>(out valuableObject))
                {
                    // These checks do not exclude each other, so a root that matches several of
                    // them adds each matching set of renderers.
                    if (valuableObject.Value > highValueThreshold)
                    {
                        _scratchRendererList.Clear();
                        // Passing false leaves out inactive child renderers.
                        colTransform.GetComponentsInChildren(false, _scratchRendererList);

                        int childCount = _scratchRendererList.Count;
                        for (int i = 0; i < childCount; i++)
                        {
                            _candidateRenderers.Add(_scratchRendererList[i]);
                        }
                    }
                }

                if (root.TryGetComponent<Pawn>(out var pawn))
                {
                    var pawnMaterial = pawn.GetComponent<PawnMaterial>();
                    // Leaves out the caster's own pawn by comparing netId. With no caster
                    // identity, no pawn renderers are added.
                    if (pawnMaterial && NetworkcasterIdentity != null && pawn.netId != NetworkcasterIdentity.netId)
                    {
                        var pawnRenderers = pawnMaterial.Renderers;
                        for (int i = 0; i < pawnRenderers.Count; i++)
                        {
                            _candidateRenderers.Add(pawnRenderers[i]);
                        }
                    }
                }

                if (root.TryGetComponent<NpcBehaviour>(out var npcBehaviour))
                {
                    var renderers = npcBehaviour.Renderers;
                    for (int i = 0; i < renderers.Count; i++)
                    {
                        _candidateRenderers.Add(renderers[i]);
                    }
                }
            }

            // Runs after the built-in checks, so listeners see them and can add to them.
            OnAstralEyeCollectRenderers?.Invoke(_candidateRenderers);
        }

        /// <summary>
        /// Registers all found renderers with the AstralEye renderer feature.
        /// </summary>
        private void ApplyCandidateRenderersToFeature()
        {
            if (astralEyeRenderFeature == null)
            {
                return;
            }

            if (_candidateRenderers.Count > 0)
            {
                int childCount = _candidateRenderers.Count;
                for (int i = 0; i < childCount; i++)
                {
                    UnityEngine.Renderer childRenderer = _candidateRenderers[i];
                    foundRenderers.Add(childRenderer);
                    astralEyeRenderFeature.AddRenderer(childRenderer);
                }
            }
        }

        /// <summary>
        /// With no render feature it returns without touching foundRenderers. That list stays empty
        /// anyway, because the apply step returns first in the same case.
        /// </summary>
        private void ClearExistingRenderers()
        {
            if (astralEyeRenderFeature == null)
            {
                return;
            }

            foreach (var renderer in foundRenderers)
            {
                astralEyeRenderFeature.RemoveRenderer(renderer);
            }

            foundRenderers.Clear();
        }

        /// <summary>
        /// Interrupts any fade, including the fade-in sequence during its hold. It removes the
        /// audio at once and fades out from the current alpha.
        /// </summary>
        private void CancelAstralEye()
        {
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
            }

            RemoveSfxSnapshot();
            fadeCoroutine = StartCoroutine(FadeOutCoroutine());
        }

        private void StartFadeInEffect()
        {
            if (astralEyeRenderFeature == null)
            {
                return;
            }

            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
            }

            fadeCoroutine = StartCoroutine(FadeSequenceCoroutine());
        }

        /// <summary>
        /// The caster-side effect runs in order: start the snapshot, fade in, hold, fade out, clean
        /// up, then report back to the server.
        /// </summary>
        private IEnumerator FadeSequenceCoroutine()
        {
            float elapsedTime = 0f;
            SetEffectAlpha(0f);

            var snap = FMODUnity.RuntimeManager.CreateInstance(snapshotEvent);
            if (snap.isValid())
            {
                snap.start();
                _activeSnapshot = snap;
            }

            while (elapsedTime < fadeInDuration)
            {
                elapsedTime += UnityEngine.Time.deltaTime;
                // Clamp01 stops an overshoot on the last frame. For example, elapsed 1.02 of 1
                // gives alpha 1. A zero fadeInDuration skips the loop.
                float fadeAlpha = Mathf.Clamp01(elapsedTime / fadeInDuration);
                SetEffectAlpha(fadeAlpha);
                yield return null;
            }

            SetEffectAlpha(1f);
            yield return new UnityEngine.WaitForSeconds(duration);

            elapsedTime = 0f;

            float startAlpha = 1f;

            // Reads the alpha actually on the material, so the fade-out goes on from whatever
            // value it holds.
            if (fullScreenMaterial != null && fullScreenMaterial.HasProperty(materialFloatProperty))
            {
                startAlpha = fullScreenMaterial.GetFloat(materialFloatProperty);
            }

            while (elapsedTime < fadeOutDuration)
            {
                elapsedTime += UnityEngine.Time.deltaTime;
                float fadeAlpha = Mathf.Clamp01(elapsedTime / fadeOutDuration);
                float newAlpha = Mathf.Lerp(startAlpha, 0f, fadeAlpha);
                SetEffectAlpha(newAlpha);
                yield return null;
            }

            SetEffectAlpha(0f);
            ClearExistingRenderers();
            RemoveSfxSnapshot();
            fadeCoroutine = null;

            // Only the caster's local client sends the command to end the spell on the server.
            if (NetworkcasterIdentity != null && NetworkcasterIdentity.isLocalPlayer)
            {
                CmdSetInactive();
            }
        }

        /// <summary>
        /// Any client may call this, so it acts only while the spell is active and only for the
        /// caster's connection. It then clears the flag, runs the hook and releases the hiding
        /// lock.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdSetInactive(NetworkConnectionToClient sender = null)
        {
            if (!isActiveAstralEyeSpell || !IsCasterConnection(sender)) return;

            NetworkisActiveAstralEyeSpell = false;
            OnActiveAstralEyeSpellChanged(true, false);

            // Looks up the blackboard on the caster pawn at call time rather than using the cached
            // field.
            var pawnMaterial = casterPawn.GetComponent<PawnBlackboard>();
            if (pawnMaterial != null)
            {
                pawnMaterial.IsHidingLocks--;
            }
        }

        /// <summary>
        /// Coroutine to fade out the effect to zero alpha.
        /// </summary>
        private IEnumerator FadeOutCoroutine()
        {
            float elapsedTime = 0f;
            float startAlpha = 1f;

            if (fullScreenMaterial != null && fullScreenMaterial.HasProperty(materialFloatProperty))
            {
                startAlpha = fullScreenMaterial.GetFloat(materialFloatProperty);
            }

            while (elapsedTime < fadeOutDuration)
            {
                elapsedTime += UnityEngine.Time.deltaTime;
                float fadeAlpha = Mathf.Clamp01(elapsedTime / fadeOutDuration);
                float newAlpha = Mathf.Lerp(startAlpha, 0f, fadeAlpha);
                SetEffectAlpha(newAlpha);
                yield return null;
            }

            SetEffectAlpha(0f);
            ClearExistingRenderers();
            RemoveSfxSnapshot();
            fadeCoroutine = null;
        }

        /// <summary>
        /// Sets the alpha value on the fullscreen effect material.
        /// </summary>
        private void SetEffectAlpha(float alpha)
        {
            // Skipped when the material or its property is missing, which turns every fade into
            // timing only.
            if (fullScreenMaterial != null && fullScreenMaterial.HasProperty(materialFloatProperty))
            {
                fullScreenMaterial.SetFloat(materialFloatProperty, alpha);
            }
        }
    }
}
