using System.Collections.Generic;
using Mirror;
using UnityEngine;


namespace ZALVIFEN
{
    /// <summary>
    /// Per-frame vision for a controller state. It finds the interactable in view, a throttled
    /// nearest entity and nearby valuables, and the camera aim point, and pushes the results to the
    /// pawn blackboard.
    /// </summary>
    public class PawnVisionComponent : IStateComponent
    {
        /// <summary>
        /// Each detection pass has its own sphere radius, sweep length from the camera, and layer
        /// mask.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            [Header("Debug")]
            public bool showDebug = false;

            [Header("Detection Settings")]
            public LayerMask lineOfSightExcludeMask = 512;
            [Min(4)]
            public int raycastCount = 8;

            [Header("Interactable Detection")]
            public float interactableDetectionRadius = 0.5f;
            public float interactableDetectionLength = 2f;
            public float interactableDetectionAngle = 180f;
            public LayerMask interactableLayer = 256;

            [Header("Valuable Detection")]
            public float valuableDetectionRadius = 0.5f;
            public float valuableDetectionLength = 2f;
            public LayerMask valuableLayer = 256;
            public float valuableCheckInterval = 1f;

            [Header("Entity Detection")]
            public float entityDetectionRadius = 5f;
            public float entityDetectionLength = 2f;
            public float entityDetectionAngle = 90f;
            public LayerMask entityLayer = 64;
            public float entityCheckInterval = 0.5f;

            [Header("Aiming Settings")]
            public float aimDistance = 10f;
            public LayerMask aimLayerMask = -1;
        }

        [System.Serializable]
        public struct InteractableInfo
        {
            public Interactable interactable;
            public Collider hitCollider;

            public static InteractableInfo Empty => default;
        }

        public InteractableInfo NearestInteractable => _nearestInteractable;
        public NetworkIdentity NearestEntity => _nearestEntity;

        // Camera aiming public properties
        public Vector3? AimTargetPosition { get; private set; }
        public Vector3 AimDirection { get; private set; }
        public bool HasAimTarget => AimTargetPosition.HasValue;

        /// <summary>
        /// This list is reused for every GetComponentsInParent call. The list overload clears it
        /// before filling, so no list is allocated per hit.
        /// </summary>
        private List<Component> _cachedFindComponents = new List<Component>();

        // Aim the raycaster toward the camera crosshair instead of player look direction
        // Uses position along the aim direction of the camera when not in camlocklook state
        private Vector3 CamOrigin => _pawnCamera.camTransform.position;
        /// <summary>
        /// With CamLookLock set, every cast points along the pawn's forward while still starting at
        /// the camera position.
        /// </summary>
        private Vector3 CamLookDirection => !CamLookLock ? _pawnCamera.camTransform.forward : _state.Pawn.transform.forward;
        private ControllerState _state;
        private PawnBlackboard _pawnBlackboard;
        private PawnCamera _pawnCamera;
        private Settings _settings;
        private RaycastHit[] _findHits;
        private RaycastHit _hit;
        private bool isActive;
        private InteractableInfo _nearestInteractable;
        private NetworkIdentity _nearestEntity;
        private float _nextEntityCheckTime;
        private float _nextValuableCheckTime;


        // Golden angle in radians for Poisson disk sampling
        private const float GoldenAngleRad = 2.4f;
        public void Initialize(IState state, Settings settings)
        {
            _state = state as ControllerState;
            if (_state == null)
            {
                Debug.LogError("VisionComponent: State is not of type ControllerState.");
                return;
            }
            _settings = settings;
            // Pre-allocate buffer with reasonable size
            _findHits = new RaycastHit[32];
            _pawnBlackboard = _state.Controller.Pawn.Blackboard;
            _pawnCamera = _state.Controller.Pawn.PawnCamera;
        }

        public void OnEnterState(IState fromState = null)
        {
            // Reset all cached data when entering state
            _nearestInteractable = InteractableInfo.Empty;
            _nearestEntity = null;
            // The first throttled checks run one interval after entering the state, not
            // immediately.
            _nextEntityCheckTime = Time.time + _settings.entityCheckInterval;
            _nextValuableCheckTime = Time.time + _settings.valuableCheckInterval;
            // Turning finding back on neither clears nor re-picks anything; the next update
            // searches again.
            CanFindInteractable = true;
        }


        public void OnExitState(IState toState = null)
        {
            // This must run before the fields below are cleared. The setter hands Empty to
            // SetNearestInteractable, which unhovers the current interactable and refreshes the
            // blackboard. Clearing _nearestInteractable first would skip that unhover.
            CanFindInteractable = false;

            // Clear cached references to prevent stale references
            _nearestInteractable = InteractableInfo.Empty;
            _nearestEntity = null;

            // Clear blackboard data safely
            if (_pawnBlackboard != null && NetworkClient.active)
            {
                _pawnBlackboard.SetNearestEntity(null);
                // Only the blackboard receives a null position; AimTargetPosition keeps its last
                // value.
                _pawnBlackboard.SetAimData(null, AimDirection);
            }
        }

        public void UpdateComponent()
        {
            // _state stays null when Initialize received a state that is not a ControllerState,
            // and nothing updates then. isActive gates updates independently of state entry and
            // exit.
            if (_state == null) return;
            if (!isActive) return;

            // Continuous updates: interactables and aiming
            UpdateNearestInteractable();
            UpdateNearbyValuables();

            // Throttled updates: nearest entity detection
            UpdateNearestEntity();
            UpdateCameraAiming();
        }

        public void FixedUpdateComponent() { }

        public void LateUpdateComponent() { }

        #region Interactable Detection

        private void UpdateNearestInteractable()
        {
            if (canFindInteractable)
            {
                InteractableInfo found = FindNearestInteractable();
                // Only the interactable reference is compared, so a new hitCollider on the same
                // interactable does not replace the stored info.
                if (found.interactable != _nearestInteractable.interactable)
                {
                    SetNearestInteractable(found);
                }
            }
        }

        #endregion

        #region Valuables Detection

        private void UpdateNearbyValuables()
        {
            // Values are shown only on the instance with authority over the pawn.
            if (!_state.Pawn.HasAuthority) return;

            if (Time.time >= _nextValuableCheckTime)
            {
                ProcessNearbyValuables();
                // The next time is counted from now, so a late frame pushes later checks back
                // rather than catching up.
                _nextValuableCheckTime = Time.time + _settings.valuableCheckInterval;
            }
        }

        #endregion

        #region Entity Detection (Throttled)

        private void UpdateNearestEntity()
        {
            // Between throttled checks the cached entity is dropped once it is more than
            // entityDetectionRadius + 2 away, e.g. beyond 7 units with a radius of 5. A new entity
            // is only picked up at the next check.
            if (Time.time >= _nextEntityCheckTime)
            {
                FindNearestEntity();
                _nextEntityCheckTime = Time.time + _settings.entityCheckInterval;
            }
            else if (_nearestEntity != null &&
                    Vector3.Distance(_state.Pawn.transform.position, _nearestEntity.transform.position) >
                    _settings.entityDetectionRadius + 2f)
            {
                // Entity went too far away - clear cached entity between throttled checks
                _nearestEntity = null;
            }

            // Update blackboard for expression system - use nearest entity or fallback to nearest interactable
            if (_pawnBlackboard != null)
            {
                SetBlackboardNearestEntity();
            }
        }

        /// <summary>
        /// The fallback order is the detected entity, then the current interactable's network
        /// identity, then null. This runs every frame through UpdateNearestEntity and again
        /// whenever the interactable changes.
        /// </summary>
        private void SetBlackboardNearestEntity()
        {
            if (_nearestEntity != null)
            {
                _pawnBlackboard.SetNearestEntity(_nearestEntity);
                return;
            }

            // Fallback: if nothing detected (e.g. staring straight down and interactable is outside Pawn CollisionMask raycast)
            if (_nearestInteractable.interactable != null && _nearestInteractable.interactable.gameObject != null)
            {
                _pawnBlackboard.SetNearestEntity(_nearestInteractable.interactable.netIdentity);
                return;
            }

            _pawnBlackboard.SetNearestEntity(null);
        }

        #endregion

        #region Camera Aiming

        private void UpdateCameraAiming()
        {
            Vector3 camPos = CamOrigin;
            Vector3 aimDir = CamLookDirection;

            // Raycast from camera position in aim direction  
            if (Physics.Raycast(camPos, aimDir, out _hit, _settings.aimDistance, _settings.aimLayerMask, QueryTriggerInteraction.Ignore))
            {
                // Hit something - use the hit point
                AimTargetPosition = _hit.point;
            }
            else
            {
                // No hit - use a point along the aim direction at max distance
                Vector3 aimTargetPoint = camPos + aimDir * _settings.aimDistance;
                AimTargetPosition = aimTargetPoint;
            }

            // While updating, AimTargetPosition always has a value: either the hit point or the
            // point aimDistance along the ray.
            AimDirection = aimDir;
            _pawnBlackboard.SetAimData(AimTargetPosition, AimDirection);
        }



        #endregion

        #region Core Detection
        /// <summary>
        /// Finds the nearest detectable object within a view cone using raycasts and line-of-sight checks.
        /// Uses a multi-layered approach: angle filtering → line-of-sight → optional priority selection.
        /// </summary>
        /// <typeparam name="T">Type of component to find (must inherit from Component)</typeparam>
        /// <param name="hits">Pre-cast sphere cast results containing potential targets</param>
        /// <param name="hitCount">Number of valid hits in the array</param>
        /// <param name="maxAngle">Maximum angle in degrees from forward direction</param>
        /// <param name="hitCollider">Reference to the collider that was hit (output)</param>
        /// <param name="filter">Optional filter to validate components before consideration</param>
        /// <param name="priorityFunc">Optional priority returns higher values for preferred targets</param>
        /// <param name="lineOfSight">Whether to perform line-of-sight validation (required for world detection)</param>
        /// <returns>The nearest valid component, or null if none found</returns>
        /// 
        private T FindNearestInView<T>(RaycastHit[] hits, int hitCount, float maxAngle, out Collider hitCollider,
                                    System.Func<T, bool> filter = null, System.Func<T, float> priorityFunc = null,
                                    bool lineOfSight = true) where T : Component
        {
            if (hitCount == 0)
            {
                hitCollider = null;
                return null;
            }

            bool usePriority = priorityFunc != null;
            Vector3 forward = CamLookDirection;
            T nearestComponent = null;
            hitCollider = null;

            // Track the best target - priority takes precedence over angle when enabled
            float nearestAngle = maxAngle;
            // Starting at float.MinValue makes the first surviving candidate always count as a new
            // highest priority.
            float highestPriority = float.MinValue;

            // Get currently held props to ignore
            var localPlayerPropInteractions = _state.Controller.Pawn.PropInteractions;
            GameObject leftHandGO = localPlayerPropInteractions.NetworkCurrentLeftHandNetworkProp?.gameObject;
            GameObject rightHandGO = localPlayerPropInteractions.NetworkCurrentRightHandNetworkProp?.gameObject;

            for (int i = 0; i < hitCount; i++)
            {
                var col = hits[i].collider;

                if (col == null) continue;
                var colObj = col.gameObject;
                // Skip if it's our own held prop
                if (colObj == leftHandGO || colObj == rightHandGO) continue;

                // Also check if it's a child of held props
                if (leftHandGO && colObj.transform.IsChildOf(leftHandGO.transform)) continue;
                if (rightHandGO && colObj.transform.IsChildOf(rightHandGO.transform)) continue;

                // Skip if this is our own collider or a child of our pawn
                if (col.transform.IsChildOf(_state.Pawn.transform)) continue;

                // Get all components in parents and find the first enabled one that passes filter
                col.GetComponentsInParent(false, _cachedFindComponents);
                int componentCount = _cachedFindComponents.Count;

                T component = null;
                if (componentCount > 0)
                {
                    for (int ci = 0; ci < componentCount; ci++)
                    {
                        var comp = _cachedFindComponents[ci] as T;
                        if (comp == null) continue;
                        if (comp.Equals(null)) continue;
                        var gameObject = comp.gameObject;
                        if (gameObject == null) continue;

                        // Only MonoBehaviours are accepted, so a T that is a plain Component is
                        // never returned.
                        if (comp is MonoBehaviour monoBehaviour && monoBehaviour.enabled)
                        {
                            component = comp;
                            break;
                        }
                    }
                }

                if (component == null) continue;
                if (component.gameObject == null) continue;
                if (component.gameObject == _state.Pawn.gameObject) continue;

                if (filter == null || filter(component))
                {
                    Vector3 hitPos = hits[i].point;

                    // Triggers are measured at their transform position rather than at the swept
                    // contact point, unless they are tagged TriggerPhysical.
                    if (col.isTrigger && !col.CompareTag("TriggerPhysical"))
                    {
                        hitPos = col.transform.position;
                    }

                    // Unity reports a zero point for colliders already overlapping the sphere at
                    // the start of the sweep, so the bounds centre stands in for it.
                    if (hitPos == default(Vector3))
                    {
                        hitPos = col.bounds.center;
                    }

                    // Early line-of-sight check for expensive camera-center detection
                    if (lineOfSight)
                    {
                        float targetDistance = Vector3.Distance(CamOrigin, hitPos);
                        // Quick cone check with slightly extended distance for edge cases
                        if (Physics.SphereCast(CamOrigin, 0.1f, hitPos - CamOrigin,
                                             out RaycastHit losHit, targetDistance,
                                             ~_settings.lineOfSightExcludeMask,
                                             QueryTriggerInteraction.Ignore))
                        {
                            // Something is blocking - do expensive multi-raycast check
                            if (!PerformDetailedLoSCheck(col, CamOrigin, hitPos - CamOrigin, targetDistance + 1f, maxAngle))
                            {
                                if (_settings.showDebug)
                                    Debug.DrawLine(CamOrigin, hitPos, Color.red);
                                continue;
                            }
                        }
                        // If no blocking hit found, assume clear LoS (common case optimization)
                    }

                    bool hasNewPriority = false;

                    // Priority-first approach when enabled
                    if (usePriority)
                    {
                        float priority = priorityFunc(component);

                        // Skip lower priority targets
                        if (priority < highestPriority)
                        {
                            if (_settings.showDebug)
                                Debug.DrawLine(CamOrigin, hitPos, Color.magenta);
                            continue;
                        }

                        // Found new highest priority - reset angle tracking
                        if (priority > highestPriority)
                        {
                            hasNewPriority = true;
                        }
                    }

                    // Angle validation (always applied)
                    Vector3 dirToTarget = hitPos - CamOrigin;
                    Vector3 normDir = dirToTarget.normalized;
                    float angle = Vector3.Angle(forward, normDir);

                    // Use different angle thresholds based on priority state
                    float effectiveMaxAngle = hasNewPriority ? maxAngle : nearestAngle;

                    if (angle >= effectiveMaxAngle)
                    {
                        if (_settings.showDebug)
                            Debug.DrawLine(CamOrigin, hitPos, Color.yellow);
                        continue;
                    }

                    // Final selection: priority wins over angle when priority mode is active
                    bool shouldSelect = usePriority ?
                                     (priorityFunc(component) >= highestPriority || nearestComponent == null) :
                                     (angle < nearestAngle || nearestComponent == null);

                    if (shouldSelect)
                    {
                        if (usePriority)
                            highestPriority = priorityFunc(component);
                        nearestAngle = angle;
                        nearestComponent = component;
                        hitCollider = col;

                    }
                }
            }

            return nearestComponent;
        }

        private bool PerformDetailedLoSCheck(Collider targetCol, Vector3 origin, Vector3 direction, float distance, float maxAngle)
        {
            // Pre-calculate ray directions using a more efficient approach
            Vector3 targetExtents = targetCol.bounds.extents;
            
            // Calculate perpendicular vectors once using cross product optimization
            Vector3 perpA = Vector3.Cross(direction, Vector3.up);
            // The cross product with up vanishes when direction is nearly vertical. The threshold
            // is tested before normalising, so it applies to the unnormalised direction.
            if (perpA.sqrMagnitude < 0.01f) // Handle vertical direction case
                perpA = Vector3.Cross(direction, Vector3.right);
            perpA.Normalize();
            Vector3 perpB = Vector3.Cross(perpA, direction).normalized;

            // Calculate aiming cone offset - ray start positions should be offset by aiming angle
            float extentA = Mathf.Abs(Vector3.Dot(targetExtents, perpA));
            float extentB = Mathf.Abs(Vector3.Dot(targetExtents, perpB));
            float maxTargetRadius = Mathf.Max(extentA, extentB);
            
            // Effective cone radius is the smaller of aiming cone angle or target visibility radius
            float coneRadius = Mathf.Min(maxAngle, maxTargetRadius);
            
            // Pre-calculate layer mask once
            int hitMask = ~_settings.lineOfSightExcludeMask | _settings.interactableLayer;

            for (int i = 0; i < _settings.raycastCount; i++)
            {
                // Poisson disk-like sampling using golden angle
                float angle = i * GoldenAngleRad;
                // The radius grows with the square root of the index, so samples spread evenly
                // over the disc, and i = 0 is the central ray. With raycastCount 8 and coneRadius
                // 0.5, ray 2 sits at sqrt(2/8) * 0.5 = 0.25.
                float radius = Mathf.Sqrt((float)i / _settings.raycastCount) * coneRadius;

                // Calculate offset using pre-computed trigonometry
                float cosA = Mathf.Cos(angle);
                float sinA = Mathf.Sin(angle);
                Vector3 offset = (perpA * cosA + perpB * sinA) * radius;
                
                // Single normalize at the end
                Vector3 rayDirection = (direction + offset / distance).normalized;

                // Perform raycast
                if (Physics.Raycast(origin, rayDirection, out _hit, distance, hitMask))
                {
                    Collider hitCol = _hit.collider;
                    // Ignore pawns with IgnoreCollision tag
                    if(hitCol.CompareTag("IgnoreCollision"))
                        continue;
                    
                    // Direct hit on target - clear line of sight
                    if (hitCol == targetCol || 
                        hitCol.transform.IsChildOf(targetCol.transform) || 
                        // LineOfSight behind Trigger physical objects still skipped
                        hitCol.isTrigger)
                    {
                        if (_settings.showDebug)
                            Debug.DrawLine(origin, _hit.point, Color.green);
                        return true;
                    }

                    // Hit blocking geometry - draw debug info
                    if (_settings.showDebug)
                        Debug.DrawLine(origin, origin + rayDirection * distance, Color.blue);
                }
                }

            return false;
        }

        #endregion
        #region Specific Detection Methods

        private InteractableInfo FindNearestInteractable()
        {
            int hitCount = Physics.SphereCastNonAlloc(CamOrigin, _settings.interactableDetectionRadius, CamLookDirection,
                                                    _findHits, _settings.interactableDetectionLength,
                                                    _settings.interactableLayer);
            if (_settings.showDebug)
            {
                DebugExtension.DebugCapsule(CamOrigin, CamOrigin + CamLookDirection * _settings.interactableDetectionLength,
                    Color.cyan, _settings.interactableDetectionRadius, 0, true);
                Debug.DrawLine(CamOrigin, CamOrigin + CamLookDirection * _settings.interactableDetectionLength, Color.cyan);
            }

            // Ensure buffer is large enough - only resize if absolutely necessary
            if (hitCount == _findHits.Length)
            {
                Debug.Log(
                    $"[PawnVisionComponent] Interactable hit array capacity reached ({_findHits.Length}), doubling array size");
                System.Array.Resize(ref _findHits, _findHits.Length * 2); // Double size to reduce future resizing
            }

            // Find best interactable, preferring higher interactable priority
            var nearestInteractable = FindNearestInView<Interactable>(
                _findHits,
                hitCount,
                _settings.interactableDetectionAngle,
                out var hitCollider,
                filter: i => i.enabled, // Filter for enabled interactables
                priorityFunc: i => i.Priority, // Interactable priority
                lineOfSight: true // Prevents detecting items through walls
            );
            // A prop the pawn cannot pick up yields no interactable at all, even if another
            // interactable was in view, since only one candidate is returned.
            if (nearestInteractable is NetworkPuppetProp targetProp)
            {
                if (targetProp == null || targetProp.gameObject == null)
                    return InteractableInfo.Empty;
                var identity = _state.Controller.Pawn.PropInteractions.netIdentity;
                if (identity == null)
                    return InteractableInfo.Empty;
                if (!targetProp.CanPickedUpBy(identity)) return InteractableInfo.Empty;
            }

            return new InteractableInfo()
            {
                interactable = nearestInteractable,
                hitCollider = hitCollider
            };
        }

        private void FindNearestEntity()
        {
            int hitCount = Physics.SphereCastNonAlloc(CamOrigin, _settings.entityDetectionRadius, CamLookDirection,
                                                    _findHits, _settings.entityDetectionLength,
                                                    _settings.entityLayer);

            // Ensure buffer is large enough - only resize if absolutely necessary
            if (hitCount == _findHits.Length)
            {
                Debug.Log(
                    $"[PawnVisionComponent] Entity hit array capacity reached ({_findHits.Length}), doubling array size");
                System.Array.Resize(ref _findHits, _findHits.Length * 2); // Double size to reduce future resizing
            }

            // Entities pass only if they are a non-hiding Pawn or carry an NpcBehaviour. Louder
            // PawnVoiceDSP volume is preferred, and entities without one rank at 0.
            _nearestEntity = FindNearestInView<NetworkIdentity>(
                _findHits,
                hitCount,
                _settings.entityDetectionAngle,
                out var hitCollider,
                filter: a =>
                {
                    // Filter for non-hiding Pawns or NPCs
                    if (a.TryGetComponent<Pawn>(out var pawn))
                        return !pawn.Blackboard.IsHiding;
                    return a.TryGetComponent<NpcBehaviour>(out _);
                },
                priorityFunc: a => a.TryGetComponent<PawnVoiceDSP>(out var voiceDsp) ? voiceDsp.Volume : 0f, //  voice volume priority
                lineOfSight: true // Must see entities directly
            );
        }

        private void ProcessNearbyValuables()
        {
            int hitCount = Physics.SphereCastNonAlloc(CamOrigin, _settings.valuableDetectionRadius, CamLookDirection,
                                                    _findHits, _settings.valuableDetectionLength, _settings.valuableLayer);

            // Ensure buffer is large enough - only resize if absolutely necessary
            if (hitCount == _findHits.Length)
            {
                Debug.Log(
                    $"[PawnVisionComponent] Valuables hit array capacity reached ({_findHits.Length}), doubling array size");
                System.Array.Resize(ref _findHits, _findHits.Length * 2); // Double size to reduce future resizing
            }

            for (int i = 0; i < hitCount; i++)
            {
                var hit = _findHits[i];

                // Valuables don't need angle or priority filtering - just line of sight
                if (hit.collider == null || hit.collider.attachedRigidbody == null) continue;
                // The ValuableObject must sit on the rigidbody's object, not necessarily on the
                // hit collider. Linecast returns true when something blocks, so ShowValue runs
                // only when the line to the hit point is unobstructed.
                if (hit.collider.attachedRigidbody.TryGetComponent<ValuableObject>(out var valuable) == false) continue;
                // Quick line of sight check

                if (!Physics.Linecast(CamOrigin, hit.point, ~_settings.lineOfSightExcludeMask, QueryTriggerInteraction.Ignore))
                {
                    valuable.ShowValue();
                }
            }
        }

        #endregion

        #region State Management

        private void SetNearestInteractable(InteractableInfo interactableInfo)
        {
            // Invoke hover events
            OnNearestInteractableChanged(_nearestInteractable.interactable, interactableInfo.interactable);

            _nearestInteractable = interactableInfo;

            // Update blackboard for expression system
            if (_pawnBlackboard != null)
            {
                SetBlackboardNearestEntity();
            }
        }

        private void OnNearestInteractableChanged(Interactable oldInt, Interactable newInt)
        {
            // Hover events fire only for the local player. On other instances the cached
            // interactable still changes, but silently.
            if (!_state.Pawn.isLocalPlayer) return;
            NetworkIdentity netIdentity = _state.Controller.netIdentity;

            if (oldInt != null && oldInt.gameObject != null)
                oldInt.OnUnhover(netIdentity);
            if (newInt != null && newInt.gameObject != null)
                newInt.OnHover(netIdentity);
        }

        #endregion
        private bool canFindInteractable = true;
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public bool CanFindInteractable
        {
            get { return canFindInteractable; }
            set
            {
                canFindInteractable = value;
                if (!canFindInteractable)
                {
                    // Immediately clear interactable to fix puppet interaction issues
                    SetNearestInteractable(InteractableInfo.Empty);
                }
            }
        }
        public bool CamLookLock { get; set; } = false;
    }
}
