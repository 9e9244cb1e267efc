/*
 * Runs a networked two-target position swap as an instant-cast companion to a parent swap spell.
 * On activation the server sends a targeted RPC to the caster's client, which starts listening for
 * voice and chat input and aims a sphere cast to pick a first target. The client reports that
 * target with CmdSetCurrentTarget, and the server re-checks it, opens the offer, zeroes the
 * parent's charges and shows a marker on every client. When a voice or chat message contains the
 * confirm word, the client picks a second target and either commands the server to swap the two or
 * swaps them directly when it is the host. Client and server each keep their own offer state, and
 * Update cancels an offer that stays open longer than offerCooldownTime.
 */
using System;
using Mirror;
using UnityEngine;
using FMODUnity;
using UnityEngine.Rendering.Universal;

namespace ZALVIFEN
{
    /// <summary>
    /// Ties its charge flow to parentSpell: casting needs the parent at full charges, an open offer
    /// drains the parent to zero, a fizzle or expiry gives the parent back one charge, and a
    /// completed trade leaves it at zero.
    /// </summary>
    public class TradeSpell : Spell
    {
        [Header("Parent Spell")]
        [SerializeField] private SwapSpell parentSpell;
        
        [Header("Trade Settings")]
        [SerializeField] private float maxTradeDistance = 200f;
        /// <summary>
        /// A mask of -1 sets every bit, so the sphere cast hits all layers until this is narrowed
        /// in the inspector.
        /// </summary>
        [SerializeField] private LayerMask tradeableLayer = -1;
        [SerializeField] private float sphereCastRadius = 0.5f;
        /// <summary>
        /// Used only outside Astral Eye mode, to cut the sphere cast short at the first wall along
        /// the aim.
        /// </summary>
        [SerializeField] private LayerMask wallLayer = -1;
        /// <summary>
        /// Seconds an offer stays open before Update cancels it; also the lifetime given to the
        /// target marker.
        /// </summary>
        [SerializeField] private float offerCooldownTime = 10f;

        [Header("Visual Effects")]
        [SerializeField] private GameObject targetVfx;
        [SerializeField] private GameObject tradeStartVFX;
        [SerializeField] private GameObject tradeEndVFX;
        [SerializeField] private EventReference fizzleSfx;
        [SerializeField] private GameObject fizzleVFX;
        
        [Header("Audio")]
        [SerializeField] private EventReference targetSfx;
        [SerializeField] private EventReference teleportStartSfx;
        [SerializeField] private EventReference teleportEndSfx;

        /// <summary>
        /// Holds the voice source that was subscribed, so StopVoiceListening unsubscribes from that
        /// same object; being non-null also marks that handlers are attached.
        /// </summary>
        private PawnVoice localPawnVoice;
        /// <summary>
        /// The first target. The client sets it in PerformTargetSelection and the server sets it in
        /// CmdSetCurrentTarget, so each side holds its own copy.
        /// </summary>
        private NetworkIdentity currentTarget;
        private NetworkIdentity secondTarget;
        /// <summary>
        /// Set together with offerStartTime when an offer opens; Update measures expiry from that
        /// time.
        /// </summary>
        private bool isOffering;
        private float offerStartTime;
        private AstralEyeSpell astralEyeSpell;
        /// <summary>
        /// The marker spawned on this machine by RpcSpawnTargetVfx, kept so RpcRemoveTargetVfx can
        /// destroy it early.
        /// </summary>
        private GameObject vfxTargetInstance;
        
        public override bool IsInstantCast => true; 

        /// <summary>
        /// Caches the AstralEyeSpell on the same object only when a caster is given; otherwise the
        /// field stays null and IsAstralEyeActive reports false.
        /// </summary>
        public override void Initialize(NetworkIdentity caster)
        {
            base.Initialize(caster);
            if (caster != null)
            {
                astralEyeSpell = GetComponent<AstralEyeSpell>();
            }
        }

        /// <summary>
        /// Unsubscribes from the voice and chat events so they stop calling into a destroyed
        /// component; on the server ClearCurrentTarget also tells clients to drop the marker.
        /// </summary>
        protected void OnDestroy()
        {
            StopVoiceListening();
            CleanupSpawnedVfx();
            ClearCurrentTarget();
        }

        private bool IsAstralEyeActive()
        {
            return astralEyeSpell != null && astralEyeSpell.IsActive;
        }

        /// <summary>
        /// Only the server sends the targeted RPC, and it goes just to the caster's connection, so
        /// target selection runs on the client that owns the aim.
        /// </summary>
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            
            if (parentSpell != null)
            {
                parentSpell.SetCastData();
            }
            
            if (isServer && NetworkcasterIdentity != null)
            {
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
            }
        }

        /// <summary>
        /// Resets the parent's charge-interval override and deactivates the parent along with this
        /// spell.
        /// </summary>
        public override void OnSpellDeactivate()
        {
            base.OnSpellDeactivate();
            
            if (parentSpell != null)
            {
                parentSpell.ResetChargeCostUpdateIntervalOverride();
                parentSpell.OnSpellDeactivate();
            }
        }

        /// <summary>
        /// The parent must be initialized, have a caster and hold its maximum charges unless they
        /// are infinite; for example, a parent at 0 of 1 charges blocks the cast. An open offer
        /// also blocks it. This spell's own charges must cover both the per-cast cost and any
        /// per-second cost: with 5 charges, a cast cost of 3 and a hold cost of 8, it returns
        /// false.
        /// </summary>
        public override bool CanCast()
        {
            if (parentSpell != null)
            {
                if (!parentSpell.IsInitialized || parentSpell.CasterIdentity == null)
                {
                    return false;
                }
                if (!parentSpell.HasInfiniteCharges && parentSpell.CurrentCharges < parentSpell.MaxCharges)
                {
                    return false;
                }
            }
            
            if (isCasting || IsOnCooldown || !isInitialized || CasterIdentity == null || isOffering)
            {
                return false;
            }
            
            if (!HasInfiniteCharges)
            {
                var castCost = spellData.chargePerCast;
                var holdCost = spellData.chargeCostPerSecondCast;
                if (currentCharges < castCost)
                {
                    return false;
                }
                if (holdCost > 0 && currentCharges < holdCost)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mirror runs this only on the client behind the given connection, which is the caster.
        /// </summary>
        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            StartVoiceListening();
            PerformTargetSelection();
        }

        /// <summary>
        /// Any open offer is cleared before a new first target is chosen. On a hit, local offer
        /// state is set first and the server is then asked to confirm it. On a miss, the parent's
        /// charges are refilled locally and this spell's charges on the server, then the spell
        /// fizzles and deactivates.
        /// </summary>
        private void PerformTargetSelection()
        {
            if (casterPawn == null) return;

            if (isOffering)
            {
                ClearCurrentTarget();
            }

            Debug.Log("Performing target selection for trade");

            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;

            NetworkIdentity target = FindValidTradeTarget(rayOrigin, rayDirection);
            if (target != null)
            {
                currentTarget = target;
                isOffering = true;
                offerStartTime = Time.time;
                
                Debug.Log("TradeSpell: CmdSetCurrentTarget");
                CmdSetCurrentTarget(target);
                
                Debug.Log($"Selected target: {target.gameObject.name}");
            }
            else
            {
                Debug.Log("No valid trade target found");
                if (parentSpell != null)
                {
                    parentSpell.SetFullCharges();
                }
                CmdSetFullCharges();
                CmdFizzled();
                OnSpellDeactivate();
            }
        }

        /// <summary>
        /// Picks the nearest acceptable object along the caster's aim. In Astral Eye mode the cast
        /// length is the Astral Eye sphere radius and walls are ignored. Otherwise the cast stops
        /// at the first wall: with maxTradeDistance 200 and a wall at 35, the sphere cast runs only
        /// 35 units.
        /// </summary>
        private NetworkIdentity FindValidTradeTarget(Vector3 rayOrigin, Vector3 rayDirection)
        {
            bool isAstralEyeActive = IsAstralEyeActive();
            float raycastDistance = maxTradeDistance;
            RaycastHit[] hits;
            
            if (isAstralEyeActive && astralEyeSpell != null)
            {
                raycastDistance = astralEyeSpell.sphereRadius;
                Debug.Log($"TradeSpell: Using Astral Eye mode with radius {raycastDistance}");
            }
            else
            {
                if (Physics.Raycast(rayOrigin, rayDirection, out RaycastHit wallHit, maxTradeDistance, wallLayer))
                {
                    raycastDistance = wallHit.distance;
                }
            }
            
            hits = Physics.SphereCastAll(rayOrigin, sphereCastRadius, rayDirection, raycastDistance, tradeableLayer, QueryTriggerInteraction.Ignore);
            
            if (hits.Length == 0)
            {
                Debug.Log("No object hit in sphere cast");
                return null;
            }
            
            // SphereCastAll does not return hits in distance order, so they are sorted to make the
            // first hit that passes the filters the closest one.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                // Colliders tagged IgnoreCollision and the caster's own colliders are passed over,
                // so the caster never selects itself.
                if (hit.collider.CompareTag("IgnoreCollision")) continue;
                if (casterPawn != null && hit.collider.transform.IsChildOf(casterPawn.transform)) continue;

                // The NetworkIdentity may sit on the collider itself or on an ancestor, as with
                // child colliders of a larger object.
                NetworkIdentity targetIdentity = hit.collider.GetComponent<NetworkIdentity>();
                if (targetIdentity == null)
                {
                    targetIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
                    if (targetIdentity == null)
                        continue;
                }

                if (!IsTradeableTarget(targetIdentity))
                    continue;

                // In Astral Eye mode, valuables below the high-value threshold are skipped, while
                // objects without a ValuableObject still pass; with a threshold of 100, a valuable
                // worth 40 is skipped.
                if (isAstralEyeActive && targetIdentity.TryGetComponent<ValuableObject>(out var valuableObj) && 
                    valuableObj.Value < astralEyeSpell.highValueThreshold)
                {
                    continue;
                }

                return targetIdentity;
            }
            
            return null;
        }

        /// <summary>
        /// Shared by client-side selection and by both server commands, so client and server apply
        /// the same rules. A target qualifies when it is not part of the caster, is not tagged
        /// immovable, has one of the four listed components, is not a puppet prop currently being
        /// held, and, if it is an NPC, has an npcToggler that PerformPositionSwap can call.
        /// </summary>
        private bool IsTradeableTarget(NetworkIdentity targetIdentity)
        {
            if (targetIdentity == null) return false;

            if (casterPawn != null && targetIdentity.transform.IsChildOf(casterPawn.transform))
                return false;

            if (targetIdentity.TryGetComponent<TaggableObject>(out var taggable) &&
                taggable.HasTag(TagReferences.ImmovableTag))
                return false;

            if (!targetIdentity.TryGetComponent<NpcBehaviour>(out _) &&
                !targetIdentity.TryGetComponent<Pawn>(out _) &&
                !targetIdentity.TryGetComponent<NetworkPhysicsPropDestroy>(out _) &&
                !targetIdentity.TryGetComponent<SwappableObject>(out _))
                return false;

            if (targetIdentity.TryGetComponent<NetworkPuppetProp>(out var puppetProp) && puppetProp.CurrentState.state == PropState.BeingHeld)
                return false;

            if (targetIdentity.TryGetComponent<NpcBehaviour>(out var npc) && npc.npcToggler == null)
                return false;

            return true;
        }

        /// <summary>
        /// Acts only for the local player's pawn. Removing each handler before adding it keeps
        /// exactly one subscription when the spell is activated again. Partial voice results and
        /// chat voice messages both feed OnVoiceInput.
        /// </summary>
        private void StartVoiceListening()
        {
            if (casterPawn == null || !casterPawn.isLocalPlayer) return;
            if (casterPawn.Voice == null) return;

            localPawnVoice = casterPawn.Voice;
            localPawnVoice.OnVoicePartial -= OnVoiceInput;
            localPawnVoice.OnVoicePartial += OnVoiceInput;

            if (UIManager.Instance?.uiChat != null)
            {
                UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
                UIManager.Instance.uiChat.OnMessageSendVoice += OnVoiceInput;
            }
        }

        /// <summary>
        /// Does nothing unless handlers were attached, and clears localPawnVoice so a later call is
        /// a no-op.
        /// </summary>
        private void StopVoiceListening()
        {
            if (localPawnVoice != null)
            {
                localPawnVoice.OnVoicePartial -= OnVoiceInput;
                if (UIManager.Instance?.uiChat != null)
                {
                    UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceInput;
                }
                localPawnVoice = null;
            }
        }

        /// <summary>
        /// Putting the wand away stops listening, so speech no longer confirms an open offer.
        /// </summary>
        public override void SetWandHeld(bool active)
        {
            base.SetWandHeld(active);
            if (!active)
            {
                StopVoiceListening();
            }
        }

        /// <summary>
        /// Proceeds only while an offer is open and either a first target is held or the wand is
        /// active. A second target comes from a new aim cast at the moment the confirm word is
        /// heard. A missing target, the same target twice, or targets too far apart each refill
        /// charges, fizzle, clear the offer and deactivate.
        /// </summary>
        private void OnVoiceInput(string input)
        {
            if (!isOffering || (currentTarget == null && !isWandActive)) return;

            if (!TryGetTradeWord(out string confirmWord))
            {
                return;
            }

            // This is a substring match, so the confirm word inside a longer phrase or partial
            // transcript still triggers.
            if (input.Contains(confirmWord))
            {
                Debug.Log("Trade command received, selecting second target");
                
                Vector3 rayOrigin = casterPawn.LookOrigin;
                Vector3 rayDirection = casterPawn.AimDirection;
                NetworkIdentity target = FindValidTradeTarget(rayOrigin, rayDirection);

                if (currentTarget == null || target == null)
                {
                    Debug.Log("One or both targets are null, fizzling");
                    CmdSetFullCharges();
                    CmdFizzled();
                    ClearCurrentTarget();
                    OnSpellDeactivate();
                    return;
                }

                if (target != currentTarget)
                {
                    // Measures the distance between the two targets, not from the caster: with
                    // targets 250 apart and a limit of 200, the trade fizzles.
                    float distance = Vector3.Distance(currentTarget.transform.position, target.transform.position);
                    if (distance > maxTradeDistance)
                    {
                        Debug.Log($"Trade targets too far apart: {distance} > {maxTradeDistance}");
                        CmdSetFullCharges();
                        CmdFizzled();
                        ClearCurrentTarget();
                        OnSpellDeactivate();
                        return;
                    }

                    secondTarget = target;

                    // A remote client sends the request and clears its own state at once, while
                    // the server copy waits for CmdPerformTrade. The host already is the server,
                    // so it swaps directly.
                    if (!isServer)
                    {
                        Debug.Log("TradeSpell: CmdPerformTrade");
                        CmdPerformTrade(currentTarget, secondTarget);
                        ClearCurrentTarget();
                        OnSpellDeactivate();
                    }
                    else
                    {
                        Debug.Log("TradeSpell: Server performing trade");
                        PerformTrade(currentTarget, secondTarget);
                    }
                }
                else
                {
                    Debug.Log("No valid second target found or same as first target");
                    CmdSetFullCharges();
                    CmdFizzled();
                    ClearCurrentTarget();
                    OnSpellDeactivate();
                }
            }
        }

        /// <summary>
        /// Returns false only when no VoiceManager service is available. When the trade command
        /// exists with at least one phrase, its first phrase becomes the word.
        /// </summary>
        private bool TryGetTradeWord(out string word)
        {
            word = string.Empty;
            if (!Service.Get<VoiceManager>(out VoiceManager voiceManager))
            {
                return false;
            }

            if (voiceManager.TryGetVoiceCommand("SPELL_ARC_TRADE_2", out string[] commandString) && commandString.Length > 0)
            {
                word = commandString[0];
            }
            return true;
        }

        /// <summary>
        /// Runs on the server. The effect positions are taken one unit above each target before the
        /// swap, so start and end effects play at the original spots. After the swap, a parent with
        /// finite charges is set to 0 and deactivated, and this spell deactivates.
        /// </summary>
        private void PerformTrade(NetworkIdentity firstTarget, NetworkIdentity secondTarget)
        {
            if (firstTarget == null || secondTarget == null) return;

            Vector3 firstPos = firstTarget.transform.position + Vector3.up;
            Vector3 secondPos = secondTarget.transform.position + Vector3.up;

            RpcRemoveTargetVfx();
            RpcSpawnTradeVfx(firstPos, secondPos);
            RpcPlayTeleportAudio(firstPos, secondPos);

            PerformPositionSwap(firstTarget, secondTarget);

            ClearCurrentTarget();

            if (parentSpell != null && !parentSpell.HasInfiniteCharges)
            {
                Debug.Log("TradeSpell: Trade performed, setting parent spell charges to 0 and triggering regeneration");
                parentSpell.SetCurrentCharges(0);
                parentSpell.OnSpellDeactivate();
            }
            
            OnSpellDeactivate();

            Debug.Log($"Traded positions: {firstTarget.gameObject.name} moved to {secondPos}, {secondTarget.gameObject.name} moved to {firstPos}");
        }

        /// <summary>
        /// Moves each target by the method its kind needs: pawns through SvTeleport, NPCs by
        /// turning aggro on the caster and disabling navigation before the server moves their
        /// transform, and other objects through a client RPC that also marks the caster as the
        /// recent interactor and tries to unstick them.
        /// </summary>
        private void PerformPositionSwap(NetworkIdentity firstTarget, NetworkIdentity secondTarget)
        {
            // The first target's position must be read before it moves; otherwise the second
            // target would be sent to where it already stands.
            Vector3 firstNewPos = firstTarget.transform.position;
            Vector3 secondNewPos = secondTarget.transform.position;

            if (firstTarget.TryGetComponent<Pawn>(out var firstPawn))
            {
                firstPawn.SvTeleport(secondNewPos, true, true);
            }
            else if (firstTarget.TryGetComponent<NpcBehaviour>(out var firstNpc))
            {
                firstNpc.OnAggro(casterPawn.netIdentity);
                firstNpc.npcToggler.SvDisableNavigation(true);
                firstTarget.transform.position = secondNewPos;
            }
            else
            {
                if (firstTarget.TryGetComponent<ValuableObject>(out var firstValuable))
                {
                    firstValuable.SetRecentInteractor(casterPawn.netIdentity.netId);
                }
                RpcRepositionObject(firstTarget, secondNewPos);
                if (firstTarget.TryGetComponent<UnstickTrigger>(out var firstUnstick))
                {
                    firstUnstick.TryUnstick(NetworkcasterIdentity);
                }
            }

            if (secondTarget.TryGetComponent<Pawn>(out var secondPawn))
            {
                secondPawn.SvTeleport(firstNewPos, true, true);
            }
            else if (secondTarget.TryGetComponent<NpcBehaviour>(out var secondNpc))
            {
                secondNpc.OnAggro(casterPawn.netIdentity);
                secondNpc.npcToggler.SvDisableNavigation(true);
                secondTarget.transform.position = firstNewPos;
            }
            else
            {
                if (secondTarget.TryGetComponent<ValuableObject>(out var secondValuable))
                {
                    secondValuable.SetRecentInteractor(casterPawn.netIdentity.netId);
                }
                RpcRepositionObject(secondTarget, firstNewPos);
                if (secondTarget.TryGetComponent<UnstickTrigger>(out var secondUnstick))
                {
                    secondUnstick.TryUnstick(NetworkcasterIdentity);
                }
            }
        }

        /// <summary>
        /// Sets the transform on each receiving client. The null check covers a client where the
        /// object is not present.
        /// </summary>
        [ClientRpc]
        private void RpcRepositionObject(NetworkIdentity targetIdentity, Vector3 newPosition)
        {
            if (targetIdentity != null)
            {
                targetIdentity.transform.position = newPosition;
            }
        }

        /// <summary>
        /// Only the server, and only while a target is held, tells clients to remove the marker.
        /// The offer flags and the second target are reset in every case.
        /// </summary>
        private void ClearCurrentTarget()
        {
            if (currentTarget != null)
            {
                if (isServer)
                {
                    RpcRemoveTargetVfx();
                }
                currentTarget = null;
            }
            
            secondTarget = null;
            isOffering = false;
            offerStartTime = 0f;
        }
        
        /// <summary>
        /// Each side times its own offer. For example, an offer opened at 12.0 with a cooldown of
        /// 10 is cleared once Time.time reaches 22.0. Only the server restores the parent to one
        /// charge and refills this spell's charges.
        /// </summary>
        public override void Update()
        {
            base.Update();
            
            if (isOffering && Time.time - offerStartTime >= offerCooldownTime)
            {
                Debug.Log("Trade offer cooldown expired, clearing target");
                
                if (isServer && parentSpell != null && !parentSpell.HasInfiniteCharges)
                {
                    Debug.Log("TradeSpell: Offer expired, restoring parent spell charges to 1");
                    parentSpell.SetCurrentCharges(1);
                }
                
                if (isServer)
                {
                    Debug.Log("TradeSpell: Offer expired, restoring TradeSpell charges");
                    SetFullCharges();
                }
                
                ClearCurrentTarget();
                
                OnSpellDeactivate();
            }
        }

        /// <summary>
        /// The server re-checks tradeability and range before trusting the client's choice. The
        /// sphere radius is added because the cast can touch a collider that lies beyond the end of
        /// the ray: 200 + 0.5 gives 200.5. A rejected target returns without opening the offer.
        /// </summary>
        [Command]
        private void CmdSetCurrentTarget(NetworkIdentity target)
        {
            if (target != null && IsTradeableTarget(target) && casterPawn != null)
            {
                float allowedDistance = IsAstralEyeActive() ? astralEyeSpell.sphereRadius : maxTradeDistance;
                if (Vector3.Distance(casterPawn.LookOrigin, target.transform.position) > allowedDistance + sphereCastRadius)
                    return;

                currentTarget = target;
                isOffering = true;
                offerStartTime = Time.time;
                
                if (parentSpell != null && !parentSpell.HasInfiniteCharges)
                {
                    Debug.Log("TradeSpell: Starting offer, setting parent spell charges to 0");
                    parentSpell.SetCurrentCharges(0);
                }
                
                RpcSpawnTargetVfx(target.transform.position, target);
            }
        }

        /// <summary>
        /// Re-validates everything on the server: both targets exist, an offer is open, the first
        /// target matches the server's own currentTarget, the two targets differ, both are
        /// tradeable, and they are within maxTradeDistance of each other.
        /// </summary>
        [Command]
        private void CmdPerformTrade(NetworkIdentity firstTarget, NetworkIdentity secondTarget)
        {
            if (firstTarget == null || secondTarget == null) return;
            if (!isOffering || currentTarget == null || firstTarget != currentTarget) return;
            if (firstTarget == secondTarget) return;
            if (!IsTradeableTarget(firstTarget) || !IsTradeableTarget(secondTarget)) return;

            float distance = Vector3.Distance(firstTarget.transform.position, secondTarget.transform.position);
            if (distance > maxTradeDistance) return;

            PerformTrade(firstTarget, secondTarget);
        }

        /// <summary>
        /// Parents the marker to the target so it follows it. The VfxManager lifetime and Destroy
        /// both use offerCooldownTime, so the marker ends when the offer would expire. No marker is
        /// spawned when GetVfxId returns -1.
        /// </summary>
        [ClientRpc]
        private void RpcSpawnTargetVfx(Vector3 position, NetworkIdentity targetIdentity)
        {
            if (targetVfx != null && targetIdentity != null)
            {
                int vfxId = VfxManager.Instance.GetVfxId(targetVfx);
                if (vfxId != -1)
                {
                    vfxTargetInstance = VfxManager.Instance.SpawnVfx(
                        vfxId,
                        position,
                        Quaternion.identity,
                        targetIdentity.transform,
                        offerCooldownTime
                    );

                    Destroy(vfxTargetInstance, offerCooldownTime);
                    Debug.Log($"Spawned target VFX with ID {vfxId} at {position} parented to {targetIdentity.gameObject.name}");
                }
            }
            
            if (!targetSfx.IsNull && Service.Get<AudioManager>(out AudioManager audioManager))
            {
                audioManager.PlayEvent(targetSfx, position);
            }
        }

        /// <summary>
        /// Each client destroys only its own marker reference and nulls it, so a repeated call does
        /// nothing.
        /// </summary>
        [ClientRpc]
        private void RpcRemoveTargetVfx()
        {
            if (vfxTargetInstance != null)
            {
                Destroy(vfxTargetInstance);
                vfxTargetInstance = null;
                Debug.Log("Removed target VFX");
            }
        }

        /// <summary>
        /// Plays the start effect at the first target's old position and the end effect at the
        /// second's, each lasting 2 seconds.
        /// </summary>
        [ClientRpc]
        private void RpcSpawnTradeVfx(Vector3 firstPos, Vector3 secondPos)
        {
            if (tradeStartVFX != null)
            {
                int startVfxId = VfxManager.Instance.GetVfxId(tradeStartVFX);
                if (startVfxId != -1)
                {
                    VfxManager.Instance.SpawnVfx(
                        startVfxId,
                        firstPos,
                        Quaternion.identity,
                        destroyDelay: 2f
                    );
                    Debug.Log($"Spawned trade start VFX with ID {startVfxId} at {firstPos}");
                }
            }

            if (tradeEndVFX != null)
            {
                int endVfxId = VfxManager.Instance.GetVfxId(tradeEndVFX);
                if (endVfxId != -1)
                {
                    VfxManager.Instance.SpawnVfx(
                        endVfxId,
                        secondPos,
                        Quaternion.identity,
                        destroyDelay: 2f
                    );
                    Debug.Log($"Spawned trade end VFX with ID {endVfxId} at {secondPos}");
                }
            }
        }

        private void CleanupSpawnedVfx()
        {
        }

        /// <summary>
        /// Plays the start sound at the first target's old position and the end sound at the
        /// second's.
        /// </summary>
        [ClientRpc]
        private void RpcPlayTeleportAudio(Vector3 firstPos, Vector3 secondPos)
        {
            if (Service.Get<AudioManager>(out AudioManager audioManager))
            {
                audioManager.PlayEvent(teleportStartSfx, firstPos);
                audioManager.PlayEvent(teleportEndSfx, secondPos);
            }
        }

        /// <summary>
        /// Runs on every client, and places the fizzle one unit in front of the caster's look
        /// origin; normalizing the aim keeps that distance at one unit whatever the vector's
        /// length.
        /// </summary>
        [ClientRpc]
        private void RpcFizzled()
        {
            if (casterPawn == null) return;

            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;

            Vector3 fizzlePosition = rayOrigin + rayDirection.normalized;

            if (fizzleVFX != null)
            {
                VfxManager.Instance.SpawnVfx(
                    fizzleVFX,
                    fizzlePosition,
                    Quaternion.identity,
                    destroyDelay: 2f
                );
            }

            if (Service.Get<AudioManager>(out AudioManager audioManager))
            {
                audioManager.PlayEvent(fizzleSfx, fizzlePosition);
            }
        }

        /// <summary>
        /// The server returns one charge to a finite parent, which undoes the drain from
        /// CmdSetCurrentTarget, before broadcasting the fizzle effect.
        /// </summary>
        [Command]
        private void CmdFizzled()
        {
            if (parentSpell != null && !parentSpell.HasInfiniteCharges)
            {
                Debug.Log("TradeSpell: Fizzled during voice command, restoring parent spell charges to 1");
                parentSpell.SetCurrentCharges(1);
            }
            RpcFizzled();
        }
    }
}
