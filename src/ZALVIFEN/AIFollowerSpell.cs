/*
 * Summons a networked AI pawn that follows a target point and removes it when the spell ends. On
 * the server, Update moves the synced target to the caster's position. LateUpdate copies that
 * target onto a helper transform and hands it to the follower. StopSpell freezes the target, so
 * the pawn walks there and is destroyed once it is close enough. The pawn's death event also
 * triggers cleanup, and OnDestroy unsubscribes from it and removes the helper object.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class AIFollowerSpell : SpawnableObjectSpell<PawnAIFollower>
    {
        [Header("AI Follower Settings")]
        [SerializeField] private float aiStoppingDistance = 0.1f;

        [Header("Self Destruct Settings")]
        [SerializeField] private float selfDestructReachDistance = 2.5f;
        [SerializeField] private float selfDestructInterval = 0.5f;

        [Header("Visual Effects")]
        [SerializeField] private GameObject targetIndicatorPrefab;
        [SerializeField] private float rotationSlerpSpeed = 5f;
        [SerializeField] private LayerMask surfaceLayerMask = -1;
        [SerializeField] private float surfaceCheckDistance = 2f;
        [SerializeField] private Color finalDestinationColor = Color.red;
        [SerializeField] private Color normalTargetColor = Color.white;

        /// <summary>
        /// The server writes this target point; Mirror syncs it to clients and calls the hook when
        /// it changes.
        /// </summary>
        [SyncVar(hook = nameof(OnTargetPositionChanged))]
        private Vector3 _targetPosition;

        // State
        private Pawn _spawnedAI;
        private PawnAIFollower _aiFollower;
        private AIInputProvider _aiInput;
        private bool _isCasting = false;
        private Transform _tempTargetTransform;
        private GameObject _targetIndicator;
        private Quaternion _targetRotation;
        private bool _isMovingToFinalDestination = false;
        private Vector3 _finalDestination;
        /// <summary>
        /// Adds up frame time so the reach test in CheckFinalDestinationReached runs only once
        /// every selfDestructInterval seconds.
        /// </summary>
        private float _finalDestinationCheckTimer = 0f;

        public override bool IsInstantCast => false;

        [Server]
        protected override void OnObjectInitialized(PawnAIFollower aiFollower)
        {
            _spawnedAI = aiFollower.GetComponent<Pawn>();
            _aiFollower = aiFollower;

            if (_spawnedAI == null)
            {
                Debug.LogError("[AI Follower Spell] Spawned AI doesn't have Pawn component");
                return;
            }

            // Subscribed here and removed in DestroyAIFollower and OnDestroy, so a dying pawn
            // clears this spell's follower state.
            _spawnedAI.OnIsDeadChangedEvent += OnAIPawnDeath;
            // The follower takes the caster pawn's costume.
            _spawnedAI.PawnMaterial.ApplyCostume(NetworkcasterIdentity.GetComponent<Pawn>().CostumeId);

            _aiFollower.ExternalControlEnabled = true;
            _aiInput = _spawnedAI.GetComponent<AIInputProvider>();

            // Returning here leaves _isCasting false, so Update never moves the target for this
            // follower.
            if (_aiInput == null)
            {
                Debug.LogError("[AI Follower Spell] Spawned AI doesn't have AIInputProvider component");
                return;
            }

            // The target starts at the caster's position, and Update keeps it there while casting.
            _targetPosition = NetworkcasterIdentity.transform.position;
            _aiInput.MoveTarget = _tempTargetTransform;
            _aiInput.StoppingDistance = aiStoppingDistance;
            _isCasting = true;
        }

        [Server]
        public override void StopSpell() 
        {
            base.StopSpell();
            // Ending the spell does not remove the follower at once: it walks to the last target,
            // and CheckFinalDestinationReached destroys it on arrival.
            SetFinalDestinationAndDestroy();
        }

        [Server]
        private void SetFinalDestinationAndDestroy()
        {
            // Nothing to do if the follower was never set up or has already been destroyed.
            if (_spawnedAI == null || _aiFollower == null)
            {
                return;
            }

            _isMovingToFinalDestination = true;
            // Freezes the target, because Update stops moving _targetPosition once
            // _isMovingToFinalDestination is set.
            _finalDestination = _targetPosition;
            _aiInput.StoppingDistance = 0.1f;
            _finalDestinationCheckTimer = 0f;
        }

        [Server]
        private void DestroyAIFollower()
        {
            // Unsubscribing before destroying stops the death event from calling back in, and
            // nulling the fields turns later calls and the Update guards into no-ops.
            if (_spawnedAI != null)
            {
                _spawnedAI.OnIsDeadChangedEvent -= OnAIPawnDeath;
                NetworkServer.Destroy(_spawnedAI.gameObject);
                _spawnedAI = null;
                _aiFollower = null;
                _aiInput = null;
            }

            if (_targetIndicator != null)
            {
                NetworkServer.Destroy(_targetIndicator);
                _targetIndicator = null;
            }

            _isCasting = false;
            _isMovingToFinalDestination = false;
        }

        private void OnAIPawnDeath(bool oldValue, bool newValue)
        {
            // Only a change to dead matters; a change back to false is ignored.
            if (newValue)
            {
                DestroyAIFollower();
            }
        }

        public override void Update()
        {
            base.Update();

            if (!isServer)
            {
                return;
            }

            // The follower vanished while casting, so the casting flags are cleared once and later
            // frames exit at the next guard.
            if (_spawnedAI == null && _isCasting)
            {
                _isCasting = false;
                _isMovingToFinalDestination = false;
                return;
            }

            if (_spawnedAI == null || _aiFollower == null)
            {
                return;
            }

            if (_isCasting && !_isMovingToFinalDestination)
            {
                Vector3 mousePosition = NetworkcasterIdentity.transform.position;
                // Writes only when the caster has moved more than 0.1 units, so small jitter does
                // not dirty the SyncVar every frame.
                if (Vector3.Distance(_targetPosition, mousePosition) > 0.1f)
                {
                    _targetPosition = mousePosition;
                }
            }

            if (_isMovingToFinalDestination)
            {
                CheckFinalDestinationReached();
            }

            if (_targetIndicator != null)
            {
                UpdateTargetVFX(_targetPosition);
            }
        }

        private void CheckFinalDestinationReached()
        {
            if (_spawnedAI == null || _aiFollower == null)
            {
                return;
            }

            _finalDestinationCheckTimer += Time.deltaTime;
            // With the default 0.5 s interval and 2.5 reach, the distance is tested twice a
            // second, and a follower 2 units from the destination at a test is destroyed.
            if (_finalDestinationCheckTimer >= selfDestructInterval)
            {
                _finalDestinationCheckTimer = 0f;
                
                if (Vector3.Distance(_spawnedAI.transform.position, _finalDestination) <= selfDestructReachDistance)
                {
                    DestroyAIFollower();
                    return;
                }
            }
        }

        private void UpdateTargetVFX(Vector3 targetPosition)
        {
            if (_targetIndicator == null)
            {
                return;
            }

            _targetIndicator.transform.position = targetPosition;

            // With the default colours, the indicator is red while heading to the final
            // destination and white while following.
            Color indicatorColor = _isMovingToFinalDestination ? finalDestinationColor : normalTargetColor;
            Renderer indicatorRenderer = _targetIndicator.GetComponent<Renderer>();
            if (indicatorRenderer != null)
            {
                indicatorRenderer.material.color = indicatorColor;
            }

            Vector3 surfaceNormal = GetSurfaceNormal(targetPosition);
            if (surfaceNormal != Vector3.zero)
            {
                // Points the indicator's up axis along the surface normal.
                Quaternion targetRotation = Quaternion.LookRotation(Vector3.forward, surfaceNormal);
                
                // The factor is rotationSlerpSpeed times frame time, e.g. 5 × 0.02 = 0.1, so the
                // indicator turns a tenth of the remaining angle each frame.
                _targetIndicator.transform.rotation = Quaternion.Slerp(
                    _targetIndicator.transform.rotation, 
                    targetRotation, 
                    rotationSlerpSpeed * Time.deltaTime
                );
            }
        }

        private Vector3 GetSurfaceNormal(Vector3 position)
        {
            RaycastHit hit;
            // The ray starts surfaceCheckDistance above the point and runs twice that length,
            // which covers ±2 units with the default; a miss falls back to straight up.
            Vector3 rayStart = position + Vector3.up * surfaceCheckDistance;

            if (Physics.Raycast(rayStart, Vector3.down, out hit, surfaceCheckDistance * 2f, surfaceLayerMask))
            {
                return hit.normal;
            }

            return Vector3.up;
        }

        private void LateUpdate()
        {
            if (!isServer)
            {
                return;
            }

            if (_spawnedAI == null || _aiFollower == null)
            {
                return;
            }

            // The helper target is created on the first server frame that has a follower and is
            // reused after that; OnDestroy removes it.
            if (_tempTargetTransform == null)
            {
                GameObject tempTarget = new GameObject("AI_Follower_Target");
                _tempTargetTransform = tempTarget.transform;
            }

            // Runs after Update, so the follower gets this frame's target.
            _tempTargetTransform.position = _targetPosition;
            _aiFollower.SetExternalTarget(_tempTargetTransform);
        }

        private void OnDestroy()
        {
            if (_tempTargetTransform != null)
            {
                // The helper is a root object that is not tied to this spell, so it must be
                // destroyed here.
                Destroy(_tempTargetTransform.gameObject);
            }

            if (_spawnedAI != null)
            {
                _spawnedAI.OnIsDeadChangedEvent -= OnAIPawnDeath;
            }
        }

        private void OnTargetPositionChanged(Vector3 oldValue, Vector3 newValue)
        {
        }
    }
}
