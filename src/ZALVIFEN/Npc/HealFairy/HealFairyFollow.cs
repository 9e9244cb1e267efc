/*
 * Runs a networked healing companion through three states: a spawn launch, a physics-driven
 * follow-and-heal loop, and a teardown. Build registers one instance of each state on a
 * HealFairyStateMachine and adds effect and sound components to the spawn and destroy states. Each
 * state does its work only when isServer is true. The states share data held on the state machine:
 * lifetimeTimer, the caster identity and the current target pawn. SpawnState sets the caster as
 * the target before it queues FollowHealState, so following starts with a valid target.
 */
using UnityEngine;
using Mirror;
using Steamworks;
using System.Linq;

namespace ZALVIFEN.Npc.HealFairy
{
    public static class HealFairyFollow
    {
        /// <summary>
        /// Groups the settings of all three states so that one serialized object configures them;
        /// Build passes each nested block to its state.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)] public SpawnState.Settings spawnSettings;
            [BoxArea] [Space(5)] public FollowHealState.Settings followHealSettings;
            [BoxArea] [Space(5)] public DestroyState.Settings destroySettings;
        }

        /// <summary>
        /// FollowHealState gets no effect or sound components. The start and end sound events come
        /// from spellData, while the visual effects come from the per-state settings.
        /// </summary>
        public static void Build(HealFairyStateMachine sm, Settings settings, SpellData spellData)
        {
            sm.RegisterState(
                new SpawnState(sm, settings.spawnSettings)
                    .AddComponent(new StateVfxSpawnComponent(sm, settings.spawnSettings.spawnVfx))
                    .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, spellData.startEvent)));
            sm.RegisterState(new FollowHealState(sm, settings.followHealSettings));
            sm.RegisterState(
                new DestroyState(sm, settings.destroySettings)
                    .AddComponent(new StateVfxSpawnComponent(sm, settings.destroySettings.destroyVfx))
                    .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, spellData.endEvent)));
        }

        public class SpawnState : NpcState
        {
            [System.Serializable]
            public class Settings
            {
                public GameObject spawnVfx;

                /// <summary>
                /// The wait is measured in seconds against lifetimeTimer, which EnterState resets
                /// to 0.
                /// </summary>
                public float spawnDuration = 1f;
                public float spawnForce = 10f;
                public float spawnTorque = 10f;
            }

            private HealFairyStateMachine _stateMachine;
            private Settings _settings;

            public SpawnState(HealFairyStateMachine sm, Settings settings)
            {
                _stateMachine = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (isServer)
                {
                    _stateMachine.NetworkisActive = true;
                    // Resetting the timer makes the spawnDuration wait count from entry into this
                    // state.
                    _stateMachine.lifetimeTimer = 0f;
                    _stateMachine.SetPickupable(false);

                    // Initial upward launch with random spin
                    Rigidbody rb = _stateMachine.GetComponent<Rigidbody>();
                    // Impulse mode changes momentum at once, so spawnForce 10 on a 1 kg body gives
                    // it 10 m/s upward immediately.
                    rb.AddForce(Vector3.up * _settings.spawnForce, ForceMode.Impulse);
                    rb.AddTorque(Random.insideUnitSphere * _settings.spawnTorque, ForceMode.Impulse);
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();
                if (isServer)
                {
                    // The timer is not reset once the duration passes. If no caster Pawn is found,
                    // the check repeats every frame and the fairy stays in SpawnState.
                    _stateMachine.lifetimeTimer += Time.deltaTime;

                    if (_stateMachine.lifetimeTimer >= _settings.spawnDuration)
                    {
                        // Find the caster and set it as the target
                        if (_stateMachine.NetworkcasterIdentity != null)
                        {
                            Pawn caster = _stateMachine.NetworkcasterIdentity.GetComponent<Pawn>();
                            if (caster != null)
                            {
                                _stateMachine.SetTargetPawn(caster);
                                // The target is set before the transition is queued, so
                                // FollowHealState begins with the caster as CurrentTargetPawn.
                                _stateMachine.EnqueueTransition<FollowHealState>();
                            }
                        }
                    }
                }
            }
        }

        public class FollowHealState : NpcState
        {
            [System.Serializable]
            public class Settings
            {
                [Header("Physics Follow Settings")]
                public float followSpringStrength = 50f;
                public float followSpringDamper = 5f;
                public Vector3 followLocalOffset = new Vector3(0f, 1f, 1f); // Higher and in front
                public float maxFollowForce = 10f;
                public float targetReachedDistance = 0.5f;
                public float lookDirectionLerpSpeed = 5f;

                [Header("Height Maintenance Settings")]
                public float idealHeightAboveGround = 2f;
                public float maxHeightAboveGround = 4f;
                public float heightSpringStrength = 40f;
                public float heightSpringDamper = 5f;
                public float maxHeightForce = 8f;
                /// <summary>
                /// A mask value of 1 sets only bit 0, so the raycast hits colliders on layer 0
                /// alone.
                /// </summary>
                public LayerMask terrainLayer = 1; // Default layer
                public float raycastDistance = 6f;

                [Header("Flight Settings")]
                public float flapUpwardForce = 8f;
                public float flapForceDuration = 0.3f;
                public float minFlapInterval = 0.3f;
                public float maxFlapInterval = 1.2f;

                [Header("Target Search Settings")]
                public float searchInterval = 0.5f;

                [Header("Animation Settings")]
                public string flapAnimationName = "Flap";
            }

            private HealFairyStateMachine _stateMachine;
            private Settings _settings;
            private float nextFlapTime;

            // Physics components
            private Rigidbody rb;
            private float flapForceEndTime;
            private bool isFlapForceActive;
            private Vector3 currentLookDirection;
            private float lastSearchTime;
            /// <summary>
            /// lastHealTime is never reset in EnterState. It starts at 0, so the first heal can
            /// happen as soon as the fairy is in range, once Time.time has passed healTick.
            /// </summary>
            private float lastHealTime;

            public FollowHealState(HealFairyStateMachine sm, Settings settings)
            {
                _stateMachine = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (isServer)
                {
                    rb = _stateMachine.GetComponent<Rigidbody>();
                    // Setting nextFlapTime to now makes the first flap start on the first physics
                    // step.
                    nextFlapTime = Time.time;
                    // Setting lastSearchTime to now delays the first search by one searchInterval.
                    lastSearchTime = Time.time;
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
            }

            public override void UpdateState()
            {
                base.UpdateState();
                if (!isServer) return;

                // The target is read before the search runs. A target found this frame drives the
                // distance and heal checks only from the next UpdateState call.
                Pawn targetPawn = _stateMachine.CurrentTargetPawn;

                // Periodically search for new targets
                if (Time.time - lastSearchTime >= _settings.searchInterval)
                {
                    lastSearchTime = Time.time;
                    // The search radius reuses playerDetectionDistance, the same bound that later
                    // makes the fairy give up on a target.
                    Pawn newTarget = _stateMachine.FindClosestPawnWithMissingHealth(_stateMachine.playerDetectionDistance);
                    if (newTarget != null)
                    {
                        _stateMachine.SetTargetPawn(newTarget);
                    }
                }

                // If no target, return to caster
                if (targetPawn == null || targetPawn.IsDead)
                {
                    if (_stateMachine.NetworkcasterIdentity != null)
                    {
                        Pawn caster = _stateMachine.NetworkcasterIdentity.GetComponent<Pawn>();
                        if (caster != null)
                        {
                            _stateMachine.SetTargetPawn(caster);
                        }
                    }
                    return;
                }

                // Check distance to target for healing
                float distanceToTarget = Vector3.Distance(_stateMachine.transform.position, targetPawn.transform.position);

                // If target moved too far away, go back to caster
                if (distanceToTarget > _stateMachine.playerDetectionDistance)
                {
                    if (_stateMachine.NetworkcasterIdentity != null)
                    {
                        Pawn caster = _stateMachine.NetworkcasterIdentity.GetComponent<Pawn>();
                        if (caster != null)
                        {
                            _stateMachine.SetTargetPawn(caster);
                        }
                    }
                    return;
                }

                // Check for healing
                if (distanceToTarget <= _stateMachine.followDistanceToHeal)
                {
                    if (Time.time - lastHealTime >= _stateMachine.healTick)
                    {
                        lastHealTime = Time.time;
                        _stateMachine.HealTargetPawn();
                    }
                }
            }

            /// <summary>
            /// Runs in a fixed order each physics step. UpdateFlapping comes after UpdateFlight, so
            /// a flap started in this step pushes upward only from the next step.
            /// </summary>
            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                if (!isServer) return;

                Pawn targetPawn = _stateMachine.CurrentTargetPawn;
                // rb is assigned only in the server branch of EnterState, so this guard also
                // covers a state that was never entered.
                if (targetPawn == null || rb == null) return;

                // Update physics-based following
                UpdatePhysicsFollow(targetPawn);
                UpdateHeightMaintenance();
                UpdateFlight();
                UpdateFlapping();
                UpdateFairyDirection(targetPawn);
            }

            private void UpdatePhysicsFollow(Pawn targetPawn)
            {
                // Example: the target is at (0,0,0), the fairy at (5,0,0) and targetFollowDistance
                // is 2. The direction is (-1,0,0), the desired point is (2,0,0), and adding an
                // offset y of 1 gives (2,1,0). If the fairy sits exactly on the target, the
                // direction is zero and the desired point is the target itself.
                Vector3 targetPos = targetPawn.transform.position;
                Vector3 currentPos = _stateMachine.transform.position;

                // Calculate direction to target
                Vector3 directionToTarget = (targetPos - currentPos).normalized;

                // Keep the fairy at the follow distance from the target
                Vector3 desiredHorizontalPosition = targetPos - (directionToTarget * _stateMachine.targetFollowDistance);

                // Raise by the follow offset height
                desiredHorizontalPosition.y += _settings.followLocalOffset.y;

                // Calculate spring force for following
                Vector3 springForce = CalculateSpringForce(currentPos, desiredHorizontalPosition,
                    rb.linearVelocity, _settings.followSpringStrength, _settings.followSpringDamper);

                // Clamp spring force
                springForce = Vector3.ClampMagnitude(springForce, _settings.maxFollowForce);

                // ForceMode.Force is applied over the fixed time step and scaled by mass, unlike
                // the spawn impulse.
                rb.AddForce(springForce, ForceMode.Force);
            }

            private void UpdateHeightMaintenance()
            {
                Vector3 currentPos = _stateMachine.transform.position;

                // Raycast down to find terrain
                if (Physics.Raycast(currentPos, Vector3.down, out RaycastHit hit, _settings.raycastDistance, _settings.terrainLayer))
                {
                    float currentHeightAboveGround = currentPos.y - hit.point.y;
                    float desiredHeight = _settings.idealHeightAboveGround;

                    // Ensure the fairy stays within acceptable height range
                    desiredHeight = Mathf.Clamp(desiredHeight, 0f, _settings.maxHeightAboveGround);

                    // Apply height maintenance force
                    if (Mathf.Abs(desiredHeight - currentHeightAboveGround) > 0.1f)
                    {
                        // The target keeps the current x and z, so the position term is purely
                        // vertical. The damper term still uses the full velocity, so this force
                        // also slows horizontal motion.
                        Vector3 heightTarget = new Vector3(currentPos.x, hit.point.y + desiredHeight, currentPos.z);
                        Vector3 heightForce = CalculateSpringForce(currentPos, heightTarget,
                            rb.linearVelocity, _settings.heightSpringStrength, _settings.heightSpringDamper);

                        // Clamp height force
                        heightForce = Vector3.ClampMagnitude(heightForce, _settings.maxHeightForce);

                        rb.AddForce(heightForce, ForceMode.Force);
                    }
                }
            }

            private void UpdateFlight()
            {
                // Apply upward force during flap
                if (isFlapForceActive && Time.time < flapForceEndTime)
                {
                    // The upward push repeats on every physics step until flapForceEndTime. A 0.3
                    // s flap at a 0.02 s fixed step gives about 15 pushes.
                    rb.AddForce(Vector3.up * _settings.flapUpwardForce, ForceMode.Force);
                }
                else if (isFlapForceActive)
                {
                    isFlapForceActive = false;
                }
            }

            private void UpdateFlapping()
            {
                // Check if it's time to flap
                if (Time.time >= nextFlapTime && !isFlapForceActive)
                {
                    // Start flap force
                    isFlapForceActive = true;
                    flapForceEndTime = Time.time + _settings.flapForceDuration;

                    // Schedule next flap
                    nextFlapTime = Time.time + Random.Range(_settings.minFlapInterval, _settings.maxFlapInterval);
                }
            }

            private void UpdateFairyDirection(Pawn targetPawn)
            {
                // Calculate direction to target for smooth direction changes
                Vector3 lookDirection = (targetPawn.transform.position - _stateMachine.transform.position).normalized;
                // Zeroing y after normalizing shortens the vector. When the target is almost
                // straight above or below, its length falls under 0.01 and the rotation is left as
                // it is.
                lookDirection.y = 0; // Keep horizontal for consistent direction

                if (lookDirection.magnitude > 0.01f)
                {
                    // Smoothly lerp current look direction towards target direction
                    currentLookDirection = Vector3.Slerp(currentLookDirection, lookDirection,
                        Time.deltaTime * _settings.lookDirectionLerpSpeed);

                    // Apply smooth rotation to the fairy
                    _stateMachine.transform.rotation = Quaternion.LookRotation(currentLookDirection);
                }
            }

            private Vector3 CalculateSpringForce(Vector3 currentPos, Vector3 targetPos, Vector3 currentVel, float strength, float damper)
            {
                // Works like a damped spring: strength times displacement, plus a drag that
                // opposes velocity. Example: a displacement of (0,1,0) with strength 40, velocity
                // (0,2,0) and damper 5 gives (0,40-10,0) = (0,30,0).
                Vector3 posDiff = (targetPos - currentPos) * strength;
                Vector3 velDiff = -currentVel * damper;
                return posDiff + velDiff;
            }
        }

        public class DestroyState : NpcState
        {
            [System.Serializable]
            public class Settings
            {
                public GameObject destroyVfx;
            }

            private HealFairyStateMachine _stateMachine;
            private Settings _settings;
            /// <summary>
            /// Carries the pending destroy from EnterState to the first UpdateState that follows.
            /// </summary>
            private bool _hasInitiatedDrop;

            public DestroyState(HealFairyStateMachine sm, Settings settings)
            {
                _stateMachine = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (isServer)
                {
                    // If the fairy was being held, drop it first and delay destruction
                    if (_stateMachine.networkPuppetProp != null && _stateMachine.networkPuppetProp.enabled && _stateMachine.networkPuppetProp.CurrentState.state == PropState.BeingHeld)
                    {
                        _hasInitiatedDrop = true;
                        // The prop component is disabled right after the drop, so its enabled
                        // check fails on any later entry.
                        _stateMachine.networkPuppetProp.ServerHandleDrop(false, default);
                        _stateMachine.networkPuppetProp.enabled = false;
                    }

                    // If not held, destroy immediately
                    if (!_hasInitiatedDrop)
                    {
                        // When the fairy was not held, the object is destroyed during entry and no
                        // frame of delay is needed.
                        NetworkServer.Destroy(_stateMachine.gameObject);
                    }
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();
                // Wait one frame for the drop effect to process, then destroy the GameObject
                if (isServer && _hasInitiatedDrop)
                {
                    // The flag is cleared before the destroy call, so NetworkServer.Destroy runs
                    // only once for a drop.
                    _hasInitiatedDrop = false; // Prevent repeated calls
                    NetworkServer.Destroy(_stateMachine.gameObject);
                }
            }
        }
    }
}
