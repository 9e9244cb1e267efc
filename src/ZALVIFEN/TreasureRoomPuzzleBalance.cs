/*
 * Runs a networked balance-scale puzzle: on server start the beam is tilted to a random side and
 * loaded with static weights, and a pressure plate starts a coroutine that frees the physics,
 * drops loose weights and waits for the beam to stay level. Only the server spawns objects, tracks
 * timing and decides the outcome, while ClientRpc calls and the puzzleIsActive SyncVar hook play
 * sound, particle and level-indicator feedback on clients. Order matters: Awake records the pan
 * mass before OnStartServer adds weights to it, and the spawned-object lists exist only after
 * OnStartServer.
 */
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using ZALVIFEN;
using Utilities;

namespace ZALVIFEN
{
    /// <summary>
    /// Implements IPuzzle by exposing the completion flag and raising OnCompleted once the beam has
    /// stayed level long enough.
    /// </summary>
    public class TreasureRoomPuzzleBalance : NetworkBehaviour, IPuzzle
    {
        public enum PlayerDetectShape
        {
            Capsule,
            Box
        }

        public bool IsCompleted => isCompleted;
        public string PuzzleType => "PuzzleBalance";
        public event Action<IPuzzle> OnCompleted;

        [Header("References")]
        [SerializeField] private PressurePlate pressurePlate;
        [SerializeField] private Transform spawnRewardTransform;
        [SerializeField] private NetworkIdentity completedRewardPrefab;
        [SerializeField] private Rigidbody balanceRigidbody;
        [SerializeField] private Rigidbody balancePanLeftRigidbody;
        [SerializeField] private Rigidbody balancePanRightRigidbody;
        [SerializeField] private Transform balancePanLeftSpawnTransform;
        [SerializeField] private Transform balancePanRightSpawnTransform;
        [SerializeField] private Renderer balanceLevelRenderer;

        [Header("Objects Spawn")]
        [SerializeField] private IntRange randomWeightObjectsRange;
        [SerializeField] private NetworkIdentity[] randomPanWeightObjectsPrefab;
        [SerializeField] private float panSpawnRadius = 1.25f;
        [SerializeField] private IntRange randomWeightObjCount = new IntRange(10, 15);
        [SerializeField] private Vector3 randomWeightObjArea = new Vector3(10f, 2f, 10f);
        [SerializeField] private float randomWeightObjHeight = 5f;
        [SerializeField] private NetworkIdentity[] randomWeightObjectsPrefab;

        [Header("SFX")]
        [SerializeField] private EventReference beginSfx;
        [SerializeField] private EventReference completedSfx;
        [SerializeField] private EventReference failedSfx;
        [SerializeField] private EventReference rewardSpawnedSfx;

        [Header("VFX")]
        [SerializeField] private ParticleSystem beginVfx;
        [SerializeField] private ParticleSystem inProgressVfx;
        [SerializeField] private ParticleSystem failedVfx;
        [SerializeField] private ParticleSystem rewardSpawnedVfx;

        [Header("Puzzle Config")]
        [SerializeField] private float beginWaitTime = 2f;
        [SerializeField] private float finishedWaitTime = 2f;
        [SerializeField] private float rewardSpawnDelay = 2f;

        [Header("Balance")]
        [Tooltip("How long balance must be maintained to complete puzzle")]
        [SerializeField] private float startUnbalancedAngle = 24f;
        [SerializeField] private float balanceRequiredDuration = 3f;
        [Tooltip("Angle threshold in degrees to consider balance level")]
        [SerializeField] private float balanceAngleThreshold = 5f;

        /// <summary>
        /// Changing this on the server runs OnPuzzleIsActiveChanged on clients, which starts or
        /// stops the in-progress effects.
        /// </summary>
        [SyncVar(hook = nameof(OnPuzzleIsActiveChanged))]
        private bool puzzleIsActive;
        /// <summary>
        /// Base mass of a bare pan, read from the left pan in Awake and used as the starting mass
        /// of both pans before weight masses are added.
        /// </summary>
        private float defaultBalancePanMass;
        private Coroutine puzzleSequenceCoroutine;
        private bool isCompleted;
        private bool isCurrentlyBalanced;
        /// <summary>
        /// Time.time when the current level streak began, or -1 while no streak is being timed.
        /// </summary>
        private float balanceStartTime = -1f;
        /// <summary>
        /// Filled only on the server; the pan lists hold the fixed pan weights and
        /// spawnedWeightObjects holds the loose weights dropped during a round.
        /// </summary>
        private List<Rigidbody> spawnedPanWeightRbs;
        private List<GameObject> spawnedPanWeightObjects;
        private List<GameObject> spawnedWeightObjects;

        private void Awake()
        {
            // The pressure plate is the only trigger that starts a round; OnPuzzleBegin itself
            // returns unless running on the server.
            pressurePlate.OnTriggered += OnPuzzleBegin;
            defaultBalancePanMass = balancePanLeftRigidbody.mass;
        }

        public override void OnStartServer()
        {
            // These lists must exist before SetUpInitialPanUnbalance and Start use them.
            spawnedPanWeightRbs = new List<Rigidbody>();
            spawnedPanWeightObjects = new List<GameObject>();
            spawnedWeightObjects = new List<GameObject>();
            SetUpInitialPanUnbalance();
        }

        private void SetUpInitialPanUnbalance()
        {
            // Picks the heavy side; the beam gets +angle when the left side is heavy and -angle
            // otherwise, and both pans get the opposite rotation so they hang level while the beam
            // is tilted.
            bool unbalanceLeft = UnityEngine.Random.value > 0.5f;
            // Kinematic bodies hold this posed tilt until PuzzleSequenceCoroutine releases them
            // after beginWaitTime.
            balanceRigidbody.isKinematic = true;
            balancePanLeftRigidbody.isKinematic = true;
            balancePanRightRigidbody.isKinematic = true;
            float unbalanceAngle = unbalanceLeft ? startUnbalancedAngle : -startUnbalancedAngle;
            balanceRigidbody.transform.localRotation = Quaternion.Euler(unbalanceAngle, 0f, 0f);
            balancePanLeftRigidbody.transform.localRotation = Quaternion.Euler(-unbalanceAngle, 0f, 0f);
            balancePanRightRigidbody.transform.localRotation = Quaternion.Euler(-unbalanceAngle, 0f, 0f);

            // Integer Random.Range excludes max, so a 4..8 range yields 4 to 7 objects; the heavy
            // pan gets that count and the other gets half by integer division, e.g. 7 and 3.
            int spawnObjCount = UnityEngine.Random.Range(randomWeightObjectsRange.min, randomWeightObjectsRange.max);
            float unbalancePanMass = SpawnWeightObjectsInPan(unbalanceLeft ? balancePanLeftSpawnTransform : balancePanRightSpawnTransform, spawnObjCount);
            float balancePanMass = SpawnWeightObjectsInPan(unbalanceLeft ? balancePanRightSpawnTransform : balancePanLeftSpawnTransform, spawnObjCount / 2);
            // The pans' rigidbody masses carry the weight of the objects, since
            // SpawnWeightObjectsInPan strips their own rigidbodies.
            balancePanLeftRigidbody.mass = defaultBalancePanMass + (unbalanceLeft ? unbalancePanMass : balancePanMass);
            balancePanRightRigidbody.mass = defaultBalancePanMass + (unbalanceLeft ? balancePanMass : unbalancePanMass);
        }

        /// <summary>
        /// Places count weights on one pan and returns their summed rigidbody mass; the weights are
        /// parented to the pan and stripped of physics so they ride with it.
        /// </summary>
        private float SpawnWeightObjectsInPan(Transform panSpawnPoint, int count)
        {
            float totalMass = 0f;
            for (int i = 0; i < count; i++)
            {
                NetworkIdentity obj = randomPanWeightObjectsPrefab[UnityEngine.Random.Range(0, randomPanWeightObjectsPrefab.Length)];
                Vector3 localOffset;
                // A single object sits at the pan center; otherwise objects are spaced evenly on a
                // circle of panSpawnRadius, e.g. count 4 gives 0, 90, 180 and 270 degrees, each
                // shifted by up to 15 degrees.
                if (count == 1)
                    localOffset = Vector3.zero;
                else
                {
                    float angle = (360f / count) * i;
                    float angleOffset = UnityEngine.Random.Range(-15f, 15f);
                    float angleRad = (angle + angleOffset) * Mathf.Deg2Rad;
                    localOffset = new Vector3(Mathf.Cos(angleRad) * panSpawnRadius, 1f, Mathf.Sin(angleRad) * panSpawnRadius);
                }
                Vector3 spawnPosition = panSpawnPoint.position + localOffset;
                GameObject weightObj = GameManager.SpawnNetworkPrefab(obj, spawnPosition, Quaternion.LookRotation(UnityEngine.Random.insideUnitCircle.v3()), true);
                // Re-seats the object vertically so the bottom of its collider bounds rests at the
                // spawn point's height.
                weightObj.transform.position = CalculateObjectSpawnPosition(panSpawnPoint.position.y, weightObj.transform);
                Rigidbody weightObjRb = weightObj.GetComponent<Rigidbody>();
                weightObjRb.isKinematic = true;
                // The mass is read before Destroy removes the rigidbody at the end of the frame.
                totalMass += weightObjRb.mass;
                Destroy(weightObjRb);
                weightObj.transform.parent = panSpawnPoint;
                weightObjRb.TryGetComponent<IGrabable<NetworkIdentity>>(out var grabable);
                // The rigidbody was just made kinematic, so pan weights are marked as not
                // grabbable.
                grabable.IsGrabable = !weightObjRb.isKinematic;
                spawnedPanWeightRbs.Add(weightObjRb);
                spawnedPanWeightObjects.Add(weightObj);
            }
            return totalMass;
        }

        /// <summary>
        /// Sends each pan weight's grabbable state to clients; relies on OnStartServer having
        /// filled spawnedPanWeightObjects.
        /// </summary>
        private void Start()
        {
            if (isServer)
            {
                for (int i = 0; i < spawnedPanWeightObjects.Count; i++)
                {
                    GameObject weightObj = spawnedPanWeightObjects[i];
                    weightObj.TryGetComponent<IGrabable<NetworkIdentity>>(out var grabable);
                    RpcSetPropGrabbable(weightObj, grabable.IsGrabable);
                }
            }
        }

        private void Update()
        {
            // Client-side feedback only: while a round runs, the level indicator renderer tracks
            // IsBalanceLeveled every frame.
            if (isClient)
            {
                if (puzzleIsActive)
                {
                    bool balanceLevel = IsBalanceLeveled();
                    balanceLevelRenderer.enabled = balanceLevel;
                }
            }
        }

        public override void OnStopServer()
        {
            // Stops a running round or reward delay so it does not continue after the server
            // stops.
            if (puzzleSequenceCoroutine != null)
            {
                StopCoroutine(puzzleSequenceCoroutine);
            }
        }

        private void OnPuzzleBegin()
        {
            if (!isServer)
                return;
            // A press during an active round is ignored; a press after it, such as during the
            // reward delay, restarts the sequence.
            if (puzzleIsActive)
                return;
            if (puzzleSequenceCoroutine != null)
            {
                StopCoroutine(puzzleSequenceCoroutine);
            }
            puzzleSequenceCoroutine = StartCoroutine(PuzzleSequenceCoroutine());
            RpcOnPuzzleBegin();
        }

        /// <summary>
        /// Server sequence for one round: wait, release physics and drop loose weights, poll the
        /// level state each frame, then clean up and spawn the reward.
        /// </summary>
        private IEnumerator PuzzleSequenceCoroutine()
        {
            puzzleIsActive = true;
            // When this instance is also a client, the hook is called directly so local effects
            // start along with the SyncVar change.
            if (isClient)
                OnPuzzleIsActiveChanged(false, true);
            yield return new WaitForSeconds(beginWaitTime);
            balanceRigidbody.isKinematic = false;
            balancePanLeftRigidbody.isKinematic = false;
            balancePanRightRigidbody.isKinematic = false;
            SpawnRandomWeightObjects();
            // Completion needs an unbroken level streak: level at t=10 with a 3 second duration
            // completes on the first frame with Time.time at or above 13, and any non-level frame
            // in between resets the timer.
            while (true)
            {
                if (IsBalanceLeveled())
                {
                    if (!isCurrentlyBalanced)
                    {
                        isCurrentlyBalanced = true;
                        balanceStartTime = Time.time;
                        Debug.Log("Balance achieved, starting timer...");
                    }
                    else
                    {
                        float elapsedTime = Time.time - balanceStartTime;
                        if (elapsedTime >= balanceRequiredDuration)
                        {
                            Debug.Log($"Balance maintained for {elapsedTime} seconds, completing puzzle!");
                            OnPuzzleComplete();
                            break;
                        }
                    }
                }
                else if (isCurrentlyBalanced)
                {
                    isCurrentlyBalanced = false;
                    balanceStartTime = -1f;
                    Debug.Log("Balance lost, resetting timer...");
                }
                yield return 0;
            }
            if (!isCompleted)
            {
                OnPuzzleFailed();
            }
            // Clearing the flag hides the level indicator through the hook and lets the plate
            // start a new round.
            puzzleIsActive = false;
            if (isClient)
                OnPuzzleIsActiveChanged(true, false);
            yield return new WaitForSeconds(finishedWaitTime);
            // The loose weights are removed after finishedWaitTime; the fixed pan weights stay.
            DestroyRandomWeightObjects();
            if (isCompleted)
            {
                RpcOnRewardSpawnBegin();
                yield return new WaitForSeconds(rewardSpawnDelay);
                SpawnCompletedReward();
            }
        }

        /// <summary>
        /// Clears any earlier loose weights, then spawns a random number of them, e.g. 10 to 14 for
        /// a 10..15 range, since integer max is exclusive.
        /// </summary>
        private void SpawnRandomWeightObjects()
        {
            DestroyRandomWeightObjects();
            int spawnObjCount = UnityEngine.Random.Range(randomWeightObjCount.min, randomWeightObjCount.max);
            for (int i = 0; i < spawnObjCount; i++)
            {
                // Range(-a, a) * 0.5 keeps each axis within half the area size, so a 10 by 2 by 10
                // area with height 5 gives x and z in -5..5 and y in 4..6, local to this object.
                float randomXPos = UnityEngine.Random.Range(-randomWeightObjArea.x, randomWeightObjArea.x) * 0.5f;
                float randomYPos = UnityEngine.Random.Range(-randomWeightObjArea.y, randomWeightObjArea.y) * 0.5f;
                float randomZPos = UnityEngine.Random.Range(-randomWeightObjArea.z, randomWeightObjArea.z) * 0.5f;
                Vector3 spawnLocalPosition = new Vector3(randomXPos, randomYPos + randomWeightObjHeight, randomZPos);
                Vector3 spawnPosition = base.transform.TransformPoint(spawnLocalPosition);
                GameObject weightObj = GameManager.SpawnNetworkPrefab(randomWeightObjectsPrefab[UnityEngine.Random.Range(0, randomWeightObjectsPrefab.Length)], spawnPosition, Quaternion.LookRotation(UnityEngine.Random.onUnitSphere), true);
                spawnedWeightObjects.Add(weightObj);
            }
        }

        private void DestroyRandomWeightObjects()
        {
            // Null entries are objects already destroyed elsewhere and are skipped.
            foreach (GameObject weightObj in spawnedWeightObjects)
            {
                if (weightObj != null)
                    NetworkServer.Destroy(weightObj);
            }
            spawnedWeightObjects.Clear();
        }

        /// <summary>
        /// Merges the bounds of the colliders under tr; the first collider's bounds seed the
        /// result, later ones are added only when enabled, and no colliders yields a zero-size box
        /// at tr's position.
        /// </summary>
        private Bounds GetBounds(Transform tr)
        {
            Collider[] colliders = tr.GetComponentsInChildren<Collider>();
            if (colliders.Length == 0)
                return new Bounds(tr.transform.position, Vector3.zero);
            Bounds bounds = colliders[0].bounds;
            for (int i = 1; i < colliders.Length; i++)
            {
                if (colliders[i].enabled)
                    bounds.Encapsulate(colliders[i].bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Keeps x and z and lifts y by the distance from the pivot to the lowest bound, e.g. pivot
        /// 2.0 and bounds min 1.6 give pan height plus 0.4.
        /// </summary>
        private Vector3 CalculateObjectSpawnPosition(float panTopYPos, Transform objectTransform)
        {
            Bounds weightObjBounds = GetBounds(objectTransform);
            float objectBottomOffset = objectTransform.position.y - weightObjBounds.min.y;
            float finalSpawnY = panTopYPos + objectBottomOffset;
            return new Vector3(objectTransform.position.x, finalSpawnY, objectTransform.position.z);
        }

        /// <summary>
        /// The beam's local X angle is folded into 0..180, e.g. 358 becomes 2, and counts as level
        /// within balanceAngleThreshold of 0 or of 180.
        /// </summary>
        private bool IsBalanceLeveled()
        {
            if (balanceRigidbody == null)
                return false;
            float currentAngle = Mathf.Abs(balanceRigidbody.transform.localRotation.eulerAngles.x);
            if (currentAngle > 180f)
                currentAngle = 360f - currentAngle;
            return currentAngle <= balanceAngleThreshold || currentAngle >= (180f - balanceAngleThreshold);
        }

        /// <summary>
        /// Ignored outside an active round; sets the flag read by the sequence, plays client
        /// feedback and notifies IPuzzle listeners.
        /// </summary>
        private void OnPuzzleComplete()
        {
            if (!puzzleIsActive)
                return;
            isCompleted = true;
            RpcOnPuzzleComplete();
            OnCompleted?.Invoke(this);
        }

        /// <summary>
        /// Ignored outside an active round; resetting the pressure plate lets players trigger
        /// another attempt.
        /// </summary>
        private void OnPuzzleFailed()
        {
            if (!puzzleIsActive)
                return;
            isCompleted = false;
            pressurePlate.ResetPlate();
            RpcOnPuzzleFailed();
        }

        /// <summary>
        /// Spawned at spawnRewardTransform once rewardSpawnDelay has passed after a completed
        /// round.
        /// </summary>
        private void SpawnCompletedReward()
        {
            GameManager.SpawnNetworkPrefab(completedRewardPrefab, spawnRewardTransform.position, spawnRewardTransform.rotation, true);
        }

        /// <summary>
        /// Applies the server's grabbable state to the matching object on each client; objects
        /// without the component are left alone.
        /// </summary>
        [ClientRpc]
        private void RpcSetPropGrabbable(GameObject obj, bool grabbable)
        {
            if (obj.TryGetComponent<IGrabable<NetworkIdentity>>(out var grabable))
            {
                grabable.IsGrabable = grabbable;
            }
        }

        /// <summary>
        /// Each feedback RPC plays its sound only when an AudioManager service is available and its
        /// particles only when assigned.
        /// </summary>
        [ClientRpc]
        private void RpcOnPuzzleBegin()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(beginSfx, base.transform.position);
            }
            if (beginVfx != null)
                beginVfx.Play();
        }

        [ClientRpc]
        private void RpcOnPuzzleComplete()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(completedSfx, base.transform.position);
            }
        }

        [ClientRpc]
        private void RpcOnPuzzleFailed()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(failedSfx, base.transform.position);
            }
            if (failedVfx != null)
                failedVfx.Play();
        }

        [ClientRpc]
        private void RpcOnRewardSpawnBegin()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(rewardSpawnedSfx, base.transform.position);
            }
            if (rewardSpawnedVfx != null)
                rewardSpawnedVfx.Play();
        }

        /// <summary>
        /// SyncVar hook, also called directly by the coroutine on a host; deactivation always hides
        /// the level indicator so it is not left showing after a round.
        /// </summary>
        private void OnPuzzleIsActiveChanged(bool oldValue, bool newValue)
        {
            if (newValue)
            {
                if (inProgressVfx != null)
                    inProgressVfx.Play();
            }
            else
            {
                if (inProgressVfx != null)
                    inProgressVfx.Stop();
                balanceLevelRenderer.enabled = false;
            }
        }
    }
}
