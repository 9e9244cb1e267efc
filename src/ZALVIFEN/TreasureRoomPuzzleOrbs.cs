/*
 * Runs a timed, networked orb-destroying puzzle. The pressure plate starts a server coroutine that
 * closes the doors and spawns orbs at shuffled local points. It then counts down a timer that is
 * shortened for each extra living player in the room. Destroying every tracked orb completes the
 * puzzle; if the timer runs out first, the puzzle fails and the plate is reset. After cleanup and
 * a short wait the doors reopen and, on success, a reward spawns after a delay. SyncVar hooks and
 * ClientRpcs drive the hourglass, sounds, particles and HUD counter on clients, and the coroutine
 * calls the hooks itself when the server is also a client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Utilities;
using Utility = Utilities.Utility;

namespace ZALVIFEN
{
    public class TreasureRoomPuzzleOrbs : NetworkBehaviour, IPuzzle
    {
        /// <summary>
        /// Upper bound only; SpawnOrbs caps the real count at the number of entries in
        /// orbSpawnPoints.
        /// </summary>
        [SerializeField] int orbsToSpawn = 7;

        //? Seconds, before enabling the orb effects
        [SerializeField] float beginWaitTime = 2.0f;

        //? Seconds, the duration grace period for the orb to be destroyed
        [SerializeField] float puzzleOrbMaxDuration = 20f;

        //? Seconds, wait seconds
        [SerializeField] float finishedWaitTime = 2f;

        //? Seconds to wait before completed puzzle reward is spawned
        [SerializeField] float rewardSpawnDelay = 2f;

        /// <summary>
        /// Applied once per living player beyond the first. For example, three players give 0.9^2 =
        /// 0.81, so a 20 second limit becomes 16.2 seconds.
        /// </summary>
        [Tooltip("For each player in the room, when the puzzle starts, multiply the duration by this value")]
        [SerializeField] float playerInRoomDurationMultiplier = 0.9f;
        /// <summary>
        /// Caps the exponent above. With ten players and a cap of 4 the factor is 0.9^4 = 0.6561,
        /// giving about 13.1 seconds from 20.
        /// </summary>
        [Min(1)][SerializeField] int maxDurationMultiplierPlayers = 4;

        /// <summary>
        /// Offset from this object's position to the detection volume's centre.
        /// </summary>
        [OverrideInstanceField][SerializeField] Vector3 playersRoomCenter = new Vector3(0f, 0f, 0f);
        /// <summary>
        /// For the box shape this is passed as half extents, so 10 reaches 10 units each way. For
        /// the capsule shape, y is the distance between the sphere centres and the radius is the
        /// larger of x and z.
        /// </summary>
        [OverrideInstanceField][SerializeField] Vector3 playersRoomSize = new Vector3(10f, 10f, 10f);
        [SerializeField] LayerMask playerLayerMask = -1;
        /// <summary>
        /// Shared by the server player count and the client HUD check. It is doubled whenever a
        /// query fills it completely.
        /// </summary>
        Collider[] playersCollidersCache = new Collider[16];

        [Header("SFX")]
        [Tooltip("Duration in seconds for fast clock ticks")]
        [SerializeField] float fastTickDuration = 5f;

        public enum PlayerDetectShape { Capsule, Box }

        [Header("References")]
        [SerializeField] PressurePlate pressurePlate;
        [SerializeField] Transform spawnRewardTransform;
        [SerializeField] NetworkIdentity completedRewardPrefab;

        [Header("External References")]
        [OverrideInstanceField][SerializeField] MonoBehaviour[] doors;

        [Header("Puzzle Config")]
        [OverrideInstanceField][SerializeField] Vector3[] orbSpawnPoints;
        [SerializeField] NetworkIdentity orbPrefab;
        [SerializeField] Sprite uiProgressIcon;

        [Header("Player Room Detection")]
        [OverrideInstanceField][SerializeField] PlayerDetectShape playersRoomShape;

        [Header("Hourglass")]
        [SerializeField] HourglassRenderer hourglassRenderer;
        [SerializeField] Rigidbody hourglassRigidbody;

        [SerializeField] FMODUnity.EventReference clockTickSfx;

        [SerializeField] FMODUnity.EventReference beginSfx;

        [SerializeField] FMODUnity.EventReference completedSfx;

        [SerializeField] FMODUnity.EventReference failedSfx;

        [SerializeField] FMODUnity.EventReference rewardSpawnedSfx;

        [Header("VFX")]
        [SerializeField] ParticleSystem beginVfx;
        [SerializeField] ParticleSystem inProgressVfx;
        [SerializeField] ParticleSystem failedVfx;
        [SerializeField] ParticleSystem rewardSpawnedVfx;
        [SerializeField] GameObject magicPoofVfx;

        /// <summary>
        /// Its hook toggles the hourglass, the in-progress particles and the HUD on clients.
        /// </summary>
        [SyncVar(hook = nameof(OnPuzzleIsActiveChanged))] bool puzzleIsActive;
        /// <summary>
        /// Counts down from currentMaxDuration to zero; its hook updates the hourglass and clock
        /// ticks.
        /// </summary>
        [SyncVar(hook = nameof(OnPuzzleTimerChanged))] float puzzleTimer;

        /// <summary>
        /// Both orb counters share one hook that refreshes the "destroyed/total" HUD text.
        /// </summary>
        [SyncVar(hook = nameof(OnOrbsDestroyedChanged))] int totalOrbs;
        [SyncVar(hook = nameof(OnOrbsDestroyedChanged))] int orbsDestroyed;

        /// <summary>
        /// Seconds since the countdown started, since the timer starts at currentMaxDuration.
        /// </summary>
        float ElapsedTime => currentMaxDuration - puzzleTimer;

        Coroutine puzzleSequenceCoroutine;

        public bool IsCompleted => isCompleted;
        bool isCompleted;

        public string PuzzleType => "PuzzleDestroyOrbs";

        /// <summary>
        /// Created only in OnStartServer, so only server code touches it.
        /// </summary>
        List<GameObject> spawnedOrbs;

        /// <summary>
        /// Synced so clients can turn puzzleTimer into a progress fraction.
        /// </summary>
        [SyncVar] float currentMaxDuration;

        /// <summary>
        /// Local throttle for clock tick sounds, compared against Time.time.
        /// </summary>
        float nextClockTickTime;

        public event Action<IPuzzle> OnCompleted;

        void Awake()
        {
            // Subscribed on every instance, but OnPuzzleBegin does nothing unless running on the
            // server.
            pressurePlate.OnTriggered += OnPuzzleBegin;
            hourglassRenderer.gameObject.SetActive(false);
        }

        public override void OnStartServer()
        {
            // Server: open doors on start
            SetDoorsClosed(false);

            spawnedOrbs = new List<GameObject>();
        }

        public override void OnStopServer()
        {
            // Removes live orbs so they do not outlast the puzzle when the server stops.
            DestroyOrbs();

            if (puzzleSequenceCoroutine != null)
                StopCoroutine(puzzleSequenceCoroutine);
        }

        void OnDestroy()
        {
            // Clears the HUD entry so it does not remain after this object is gone.
            if (isClient)
                UIManager.Instance?.uiGame.uiGameRound.HideTreasureRoomProgress();
        }

        #region Server

        void OnPuzzleBegin()
        {
            if (!isServer)
                return;

            // Ignores plate triggers while a run is in progress.
            if (puzzleIsActive)
                return;

            // Stops any earlier sequence so only one coroutine drives the timer and doors.
            if (puzzleSequenceCoroutine != null)
                StopCoroutine(puzzleSequenceCoroutine);

            puzzleSequenceCoroutine = StartCoroutine(PuzzleSequenceCoroutine());
            RpcOnPuzzleBegin();
        }

        IEnumerator PuzzleSequenceCoroutine()
        {
            //? Puzzle active state
            puzzleIsActive = true;
            // On a host the server-side SyncVar change is followed by a direct hook call, so the
            // hourglass and VFX start in the same frame.
            if (isClient)
                OnPuzzleIsActiveChanged(false, true);

            // Close doors while the puzzle runs
            SetDoorsClosed(true);

            // Wait before enabling the orb vfx
            yield return new WaitForSeconds(beginWaitTime);

            //* Begin effects
            SpawnOrbs();

            //? Calculate duration based on players in room
            float finalDurationMultiplier = 1f;
            // A multiplier of exactly 1 cannot change the duration, so the physics query is
            // skipped.
            if (playerInRoomDurationMultiplier != 1f)
            {
                int playersInRoom = GetPlayersInRoom();
                // One player, or none, keeps the full duration because the exponent would be zero
                // or less.
                if (playersInRoom > 1)
                {
                    int relevantPlayers = Mathf.Min(playersInRoom - 1, maxDurationMultiplierPlayers);
                    finalDurationMultiplier = Mathf.Pow(playerInRoomDurationMultiplier, relevantPlayers);
                }
            }

            currentMaxDuration = puzzleOrbMaxDuration * finalDurationMultiplier;

            //? Puzzle Timer
            puzzleTimer = currentMaxDuration;
            // Ends when OnPuzzleComplete sets isCompleted and zeroes the timer, or when the
            // countdown passes zero.
            while (!isCompleted && puzzleTimer > 0)
            {
                // Decremented once per frame; yield return 0 resumes on the next frame.
                puzzleTimer -= Time.deltaTime;
                if (isClient)
                    OnPuzzleTimerChanged(puzzleTimer, puzzleTimer);
                yield return 0;
            }

            //? Puzzle has not been completed
            if (!isCompleted)
            {
                // Only a timeout reaches this branch, because completion sets isCompleted before
                // the loop exits.
                OnPuzzleFailed();
            }

            //!! Server events
            // Destroy any remaining orbs
            DestroyOrbs();

            //!! Cleanup
            orbsDestroyed = 0;

            // Un-Use the pressure plate, allowing other players to use it
            puzzleIsActive = false;
            if (isClient)
                OnPuzzleIsActiveChanged(true, false);

            // Wait so players can use the pressure plate again (prevents spam)
            yield return new WaitForSeconds(finishedWaitTime);

            //!! Post-Cleanup
            // Open the doors so other players can use the puzzle again

            SetDoorsClosed(false);

            // Spawn reward if the puzzle was completed
            if (isCompleted)
            {
                // Clients play the reward sound and particles before the reward actually appears
                // after rewardSpawnDelay.
                RpcOnRewardSpawnBegin();
                yield return new WaitForSeconds(rewardSpawnDelay);
                SpawnCompletedReward();
            }
        }

        int GetPlayersInRoom()
        {
            int totalPlayersInRoom = CollectPlayersInRoom();
            int playersAlive = 0;
            for (int i = 0; i < totalPlayersInRoom; i++)
            {
                // Only colliders carrying a Pawn that is not dead are counted.
                if (playersCollidersCache[i].TryGetComponent(out Pawn pawn) && !pawn.IsDead)
                {
                    playersAlive++;
                }
            }

            return playersAlive;
        }

        int CollectPlayersInRoom()
        {
            int playersCount;
            if (playersRoomShape == PlayerDetectShape.Capsule)
            {
                // Places the lower sphere centre half the height below the room centre. The upper
                // point is one full height above it, so with y = 10 the points sit 5 units below
                // and 5 units above the centre.
                Vector3 capsuleBodyCenter = transform.position + playersRoomCenter - Vector3.up * playersRoomSize.y * 0.5f;
                Vector3 capsuleFocus = capsuleBodyCenter + Vector3.up * playersRoomSize.y;
                float capsuleRadius = Mathf.Max(playersRoomSize.x, playersRoomSize.z);

                // Trigger colliders are included in the overlap queries.
                playersCount = Physics.OverlapCapsuleNonAlloc(capsuleBodyCenter, capsuleFocus, capsuleRadius, playersCollidersCache, playerLayerMask, QueryTriggerInteraction.Collide);
            }
            else
            {
                playersCount = Physics.OverlapBoxNonAlloc(transform.position + playersRoomCenter, playersRoomSize, playersCollidersCache, transform.rotation, playerLayerMask, QueryTriggerInteraction.Collide);
            }

            // A full buffer may mean hits were dropped, so it is doubled for later calls. This
            // call still returns the capped count.
            if (playersCount == playersCollidersCache.Length)
            {
                Collider[] newBuffer = new Collider[playersCollidersCache.Length * 2];
                Array.Copy(playersCollidersCache, newBuffer, playersCollidersCache.Length);
                playersCollidersCache = newBuffer;
            }

            return playersCount;
        }

        void SetDoorsClosed(bool closed)
        {
            // Entries without a ClosingGate component are skipped.
            foreach (MonoBehaviour item in doors)
            {
                if (item.TryGetComponent(out ClosingGate closingGate))
                {
                    if (closed)
                    {
                        closingGate.Close();
                    }
                    else
                    {
                        closingGate.Open();
                    }
                }
            }
        }

        void SpawnOrbs()
        {
            DestroyOrbs();

            // Shuffles the serialized array in place, so each run uses a different subset of
            // points when there are more points than orbs.
            Utility.Shuffle(orbSpawnPoints); // shuffle points before placing orbs
            int orbsToSpawnFinal = Mathf.Min(orbsToSpawn, orbSpawnPoints.Length); //  Ensure we don't spawn more orbs than spawn locations we have

            for (int i = 0; i < orbsToSpawnFinal; i++)
            {
                // base.transform position must rotated by tower rotation, because the points are local, otherwise they will be spawn world relative and
                // therefore always the same way.
                Vector3 pos = transform.TransformPoint(orbSpawnPoints[i]);

                // Orbs spawn through the network so clients see them and the server owns their
                // destruction.
                GameObject orb = GameManager.SpawnNetworkPrefab(orbPrefab, pos, transform.rotation); // This is a network spawned component
                var orbDestroy = orb.GetComponent<NetworkPhysicsPropDestroy>(); // Subscribe to the network physics destroy event, meaning the orb is destroyed
                orbDestroy.OnDestroyed += OnOrbDestroyed;
                // The destroy event is what drives progress in OnOrbDestroyed.
                orbDestroy.CountTowardsTasks = false; //? Orbs don't count towards tasks

                // Offset the translator start and end by the orb position - to preserve the local space offset
                var translator = orb.GetComponent<RMTranslator>();
                // The translator's start and end points are stored relative to the orb, so they
                // are shifted by its world position before activation.
                translator.Start += orb.transform.position;
                translator.End += orb.transform.position;
                translator.enabled = true;
                translator.Activate();
                spawnedOrbs.Add(orb);
            }
            // Set after spawning, so the HUD total matches the capped count.
            totalOrbs = orbsToSpawnFinal;
        }

        void DestroyOrbs()
        {
            // Destroy any remaining orbs
            foreach (GameObject orb in spawnedOrbs)
            {
                // Orbs already destroyed elsewhere show up as null Unity objects and are skipped.
                if (orb != null)
                    NetworkServer.Destroy(orb);
            }
            spawnedOrbs.Clear();
        }

        void OnOrbDestroyed(NetworkPhysicsPropDestroy prop)
        {
            spawnedOrbs.Remove(prop.gameObject);
            // Derived from the remaining list. For example, with 7 spawned and 4 left, this gives
            // 3.
            orbsDestroyed = totalOrbs - spawnedOrbs.Count;

            // The last tracked orb removed completes the puzzle.
            if (spawnedOrbs.Count == 0)
            {
                OnPuzzleComplete();
            }
        }

        void OnPuzzleComplete()
        {
            // Prevents completion outside an active run.
            if (!puzzleIsActive)
                return;

            isCompleted = true;
            // Zeroing the timer ends the coroutine loop on its next frame and stops clock ticks on
            // clients.
            puzzleTimer = 0;
            RpcOnPuzzleComplete();
            OnCompleted?.Invoke(this);
        }

        void OnPuzzleFailed()
        {
            if (!puzzleIsActive)
                return;

            isCompleted = false;
            puzzleTimer = 0;
            // Releases the plate so it can be triggered again.
            pressurePlate.ResetPlate();
            RpcOnPuzzleFailed();
        }

        void SpawnCompletedReward()
        {
            GameManager.SpawnNetworkPrefab(completedRewardPrefab, spawnRewardTransform.position, spawnRewardTransform.rotation);
        }

        #endregion

        #region Client

        [ClientRpc]
        void RpcOnPuzzleBegin()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(beginSfx, transform.position);
            }

            beginVfx.Play();
            // Turns the hourglass so it points downward at the start of the timer.
            hourglassRigidbody.rotation = Quaternion.LookRotation(Vector3.down);
            VfxManager.Instance.SpawnVfx(magicPoofVfx, hourglassRenderer.transform.position, hourglassRenderer.transform.rotation);
        }

        [ClientRpc]
        void RpcOnPuzzleComplete()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(completedSfx, transform.position);
            }
            VfxManager.Instance.SpawnVfx(magicPoofVfx, hourglassRenderer.transform.position, hourglassRenderer.transform.rotation);
        }

        [ClientRpc]
        void RpcOnPuzzleFailed()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(failedSfx, transform.position);
            }
            VfxManager.Instance.SpawnVfx(magicPoofVfx, hourglassRenderer.transform.position, hourglassRenderer.transform.rotation);
            failedVfx.Play();
        }

        [ClientRpc]
        void RpcOnRewardSpawnBegin()
        {
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(rewardSpawnedSfx, transform.position);
            }

            rewardSpawnedVfx.Play();
        }

        /// <summary>
        /// Runs on clients. The same overlap query finds whether the local player's pawn is inside
        /// the room volume.
        /// </summary>
        void UIUpdateLocalPlayerInRoomProgress()
        // Show progress on HUD of local player if inside the room
        {
            bool isPlayerInRoom = false;
            int totalPlayersInRoom = CollectPlayersInRoom();
            for (int i = 0; i < totalPlayersInRoom; i++)
            {
                Collider collider = playersCollidersCache[i];
                if (collider.TryGetComponent(out Pawn pawn) && pawn == Pawn.LocalInstance)
                {
                    isPlayerInRoom = true;
                    UIManager.Instance.uiGame.uiGameRound.SetTreasureRoomProgress(uiProgressIcon, $"{orbsDestroyed}/{totalOrbs}");
                    break;
                }
            }

            if (!isPlayerInRoom)
                UIManager.Instance.uiGame.uiGameRound.HideTreasureRoomProgress();
        }

        void OnPuzzleIsActiveChanged(bool oldValue, bool newValue)
        {
            if (newValue)
            {
                inProgressVfx.Play();
                hourglassRenderer.gameObject.SetActive(true);

                // Refreshes the hourglass from the current timer before it becomes visible.
                OnPuzzleTimerChanged(puzzleTimer, puzzleTimer); //? Manual fire on State Changed so we wont see one frame of setting the hourglass progress value of the old timeout split value
                hourglassRenderer.SetProgress(1f);
                UIUpdateLocalPlayerInRoomProgress();
            }
            else
            {
                inProgressVfx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                hourglassRenderer.gameObject.SetActive(false);
                UIManager.Instance.uiGame.uiGameRound.HideTreasureRoomProgress();
            }
        }

        void OnPuzzleTimerChanged(float oldValue, float newValue)
        {
            // For example, 5 seconds left of 20 gives a progress of 0.25.
            hourglassRenderer.SetProgress(puzzleTimer / currentMaxDuration);
            hourglassRenderer.SetPouringFx(puzzleTimer > 0);

            //? Don't play SFX, if the timer just opened the reward
            if (puzzleTimer == 0 || !puzzleIsActive)
                return;

            if (Time.time > nextClockTickTime)
            {
                //? Play faster clock ticks if nearing completion
                bool isFastClock = ElapsedTime >= currentMaxDuration - fastTickDuration;
                float clockNextTime = Time.time + (isFastClock ? 0.5f : 1);
                nextClockTickTime = clockNextTime;

                if (Service.Get<AudioManager>(out var audioManager))
                {
                    audioManager.PlayEvent(clockTickSfx, transform.position);
                }
            }
        }

        void OnOrbsDestroyedChanged(int oldValue, int newValue)
        {
            // Outside an active run the HUD is hidden by OnPuzzleIsActiveChanged, so it is not
            // refreshed here.
            if (puzzleIsActive)
                UIUpdateLocalPlayerInRoomProgress();
        }
        #endregion
    }
}
