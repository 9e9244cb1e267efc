/*
 * Runs a networked puzzle in which players standing in a trigger volume steer a rotating maze with
 * their voice, rolling a spawned ball to a target before a countdown ends. The pressure plate
 * starts a server coroutine that levels the maze, spawns the ball and runs the timer. While the
 * timer runs, Update picks the loudest pawn and smooths its note offset into currentPitch, and
 * FixedUpdate turns that into maze spin. Clients follow through SyncVar hooks (hourglass, light,
 * texts) and ClientRpcs (sounds, effects). For the active flag and the timer, the coroutine also
 * calls the hooks itself when this instance is a client.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;
namespace ZALVIFEN
{
    public class TreasureRoomPuzzlePitch : NetworkBehaviour, IPuzzle {
        public enum PlayerDetectShape { Capsule, Box }

        [Header("References")]
        [SerializeField] PressurePlate pressurePlate = null;
        [SerializeField] Transform spawnRewardTransform = null;
        [SerializeField] NetworkIdentity completedRewardPrefab = null;
        [SerializeField] Light puzzleActiveLight = null;
        [SerializeField] PuzzlePitchMaze pitchMaze = null;
        [SerializeField] TextMeshPro targetLoudestPawnText = null;
        [SerializeField] TextMeshPro targetPitchText = null;

        [Header("Rotating Maze Config")]
        [SerializeField] NetworkIdentity targetBallPrefab;


        [Header("Puzzle Config")]
        [SerializeField] float beginWaitTime = 2f;
        [SerializeField] float puzzleOrbMaxDuration = 60f;
        [SerializeField] float finishedWaitTime = 2f;
        [SerializeField] float rewardSpawnDelay = 2f;

        [Header("Pitch Config")]
        [SerializeField][Range(0,127)] int MidPointMidi = 69;
        /// <summary>
        /// The loudest pawn's volume must exceed this for its note to count. Otherwise the target
        /// pitch is 0 and the smoothed pitch drifts back toward zero.
        /// </summary>
        [SerializeField] float pitchVolumeThreshold = 0.1f;
        [SerializeField] float pitchLerpFactor = 5f;
        /// <summary>
        /// Degrees per second of maze spin per unit of smoothed pitch, before clamping to
        /// mazeMaxSpeed. A pitch of 0.2 gives 10; a pitch of 3 gives 150, which is clamped to 15.
        /// </summary>
        [SerializeField] float mazePitchRotationMult = 50f;
        [SerializeField] float mazeMaxSpeed = 15f;
        /// <summary>
        /// Below this smoothed pitch magnitude, the maze decelerates toward standing still instead
        /// of speeding up.
        /// </summary>
        [SerializeField] float mazePitchThreshold = 0.1f;
        /// <summary>
        /// Both rates are in degrees per second squared. They are applied once per FixedUpdate,
        /// scaled by the fixed timestep.
        /// </summary>
        [SerializeField] float rotAcceleration = 5f;
        [SerializeField] float rotDeceleration = 5f;

        [Header("Hourglass")]
        [SerializeField] HourglassRenderer hourglassRenderer = null;
        [SerializeField] Rigidbody hourglassRigidbody = null;


        [Header("SFX")]
        [Tooltip("Duration in seconds for fast clock ticks"), SerializeField] float fastTickDuration = 5f;
        [SerializeField] EventReference clockTickSfx;
        [SerializeField] EventReference beginSfx;
        [SerializeField] EventReference completedSfx;
        [SerializeField] EventReference failedSfx;
        [SerializeField] EventReference rewardSpawnedSfx;

        [Header("VFX")]
        [SerializeField] ParticleSystem beginVfx;
        [SerializeField] ParticleSystem inProgressVfx;
        [SerializeField] ParticleSystem failedVfx;
        [SerializeField] ParticleSystem rewardSpawnedVfx;
        [SerializeField] GameObject magicPoofVfx;

        [SyncVar(hook = nameof(OnPuzzleIsActiveChanged))]
        bool puzzleIsActive;
        [SyncVar(hook = nameof(OnPuzzleTimerChanged))]
        float puzzleTimer;
        [SyncVar(hook = nameof(OnWheelActiveChanged))]
        bool wheelIsActive;
        [SyncVar(hook = nameof(OnCurrentPitchChanged))]
        float currentPitch;
        [SyncVar(hook = nameof(OnLoudestPawnChanged))]
        uint loudestPawnNetId;
        [SyncVar(hook = nameof(OnPawnMidiChanged))]
        int pawnMidi;
        /// <summary>
        /// Seconds since the countdown started. Nothing sets puzzleTimer outside the countdown
        /// except the reset to 0 on completion or failure.
        /// </summary>
        float ElapsedTime => puzzleOrbMaxDuration - puzzleTimer;

        Transform targetBall = null;
        /// <summary>
        /// Current maze angular velocity in degrees per second. It is server-only state, eased
        /// toward the target speed each physics step.
        /// </summary>
        float mazeVelocity;
        /// <summary>
        /// Voice sources currently inside this object's trigger. They are added and removed by the
        /// trigger callbacks, and destroyed entries are pruned each server update.
        /// </summary>
        List<PawnVoiceDSP> _pawns = new();

        Coroutine puzzleSequenceCoroutine = null;
        bool isCompleted = false;
        /// <summary>
        /// Time.time before which no further clock tick sound plays.
        /// </summary>
        float nextClockTickTime = 0f;

        public bool IsCompleted => isCompleted;
        public string PuzzleType => "PuzzleMazePitch";
        public event System.Action<IPuzzle> OnCompleted;

        private void Awake() {

            // Subscribed on every instance; OnPuzzleBegin itself returns early unless this is the
            // server.
            pressurePlate.OnTriggered += OnPuzzleBegin;
            hourglassRenderer.gameObject.SetActive(false);
        }

        public override void OnStartServer() {

        }

        /// <summary>
        /// Stops a running sequence so it does not keep changing state after the server shuts down.
        /// </summary>
        public override void OnStopServer() {
            if (puzzleSequenceCoroutine != null) {
                StopCoroutine(puzzleSequenceCoroutine);
            }

        }
        private void OnPuzzleBegin() {
            if (!isServer) {

                return;
            }

            // puzzleIsActive is already false during the closing waits of a sequence, so a trigger
            // at that point stops the old sequence before starting a new one.
            if (puzzleIsActive) {

                return;
            }

            if (puzzleSequenceCoroutine != null) {
                StopCoroutine(puzzleSequenceCoroutine);
            }

            puzzleSequenceCoroutine = StartCoroutine(PuzzleSequenceCoroutine());

            RpcOnPuzzleBegin();
        }
        private void FixedUpdate() {
            // Maze rotation goes through Rigidbody.MoveRotation, so it runs in the physics step,
            // and only on the server while the ball is in play.
            if (isServer && wheelIsActive) {
                UpdateMazeRotation();
            }
        }

        private System.Collections.IEnumerator PuzzleSequenceCoroutine() {
            puzzleIsActive = true;
            // The SyncVar hook is called directly so the host's own visuals update together with
            // the value.
            if (isClient) {
                OnPuzzleIsActiveChanged(false, true);
            }

            float beginTimer = 0f;
            while (beginTimer < beginWaitTime) {
                beginTimer += Time.deltaTime;

                // Each frame lerps z toward 0 with t = beginTimer / (0.9 × beginWaitTime). With a
                // 2 s wait, t reaches 1 at 1.8 s and z lands exactly on 0. Unity reports z in the
                // range 0 to 360, so a z of 350 is lerped down through 180.
                if (!Mathf.Approximately(pitchMaze.rotatingRigidbody.transform.localEulerAngles.z, 0f)) {
                    float t = beginTimer / (beginWaitTime * 0.9f);
                    pitchMaze.rotatingRigidbody.transform.localEulerAngles = new Vector3(
                        pitchMaze.rotatingRigidbody.transform.localEulerAngles.x,
                        pitchMaze.rotatingRigidbody.transform.localEulerAngles.y,
                        Mathf.Lerp(pitchMaze.rotatingRigidbody.transform.localEulerAngles.z, 0f, t)
                    );
                }


                // Yielding 0 waits one frame.
                yield return 0;
            }

            // The ball is spawned only after the leveling phase, so it starts on an upright maze.
            targetBall = GameManager.SpawnNetworkPrefab(targetBallPrefab, pitchMaze.ballSpawnTransform.position, pitchMaze.ballSpawnTransform.rotation).transform;
            RpcSpawnMagicPoofVfx(pitchMaze.ballSpawnTransform.position);

            wheelIsActive = true;
            puzzleTimer = puzzleOrbMaxDuration;
            // The loop ends when the ball reaches the target, which sets isCompleted and zeroes
            // the timer, or when the countdown runs out.
            while (!isCompleted && puzzleTimer > 0f) {
                puzzleTimer -= Time.deltaTime;
                if (isClient) {
                    OnPuzzleTimerChanged(puzzleTimer, puzzleTimer);
                }
                yield return 0;
            }

            wheelIsActive = false;

            // This must run before puzzleIsActive is cleared, because OnPuzzleFailed does nothing
            // once the puzzle is inactive.
            if (!isCompleted) {
                OnPuzzleFailed();
            }

            if (targetBall != null) {
                RpcSpawnMagicPoofVfx(targetBall.transform.position);
                NetworkServer.Destroy(targetBall.gameObject);
            }

            puzzleIsActive = false;
            if (isClient) {
                OnPuzzleIsActiveChanged(true, false);
            }
            // The reward waits for finishedWaitTime, then for rewardSpawnDelay after clients start
            // the reward sound and effect.
            yield return new WaitForSeconds(finishedWaitTime);

            // spawn the reward
            if (isCompleted) {
                RpcOnRewardSpawnBegin();
                yield return new WaitForSeconds(rewardSpawnDelay);
                SpawnCompletedReward();
            }

        }

        /// <summary>
        /// The target speed is negated, so a positive pitch (above MidPointMidi) spins the maze
        /// negatively about its local z axis. For example, a pitch of 0.2 with the default settings
        /// gives a target of -10 deg/s. At 5 deg/s² the maze needs 2 s to reach that from rest.
        /// </summary>
        private void UpdateMazeRotation() {
            if(Mathf.Abs(currentPitch) > mazePitchThreshold) {
                float targetSpeed = Mathf.Clamp(currentPitch * mazePitchRotationMult,-mazeMaxSpeed, mazeMaxSpeed);
                mazeVelocity = Mathf.MoveTowards(mazeVelocity, -targetSpeed, rotAcceleration * Time.fixedDeltaTime);
            } else {
                mazeVelocity = Mathf.MoveTowards(mazeVelocity, 0, rotDeceleration * Time.fixedDeltaTime);
            }
            pitchMaze.rotatingRigidbody.MoveRotation(
                pitchMaze.rotatingRigidbody.rotation * Quaternion.AngleAxis(mazeVelocity * Time.fixedDeltaTime, Vector3.forward)
            );

            // Check if the ball is close enough to the target position or completion area
            float distance = (targetBall.position - pitchMaze.ballTargetTransform.position).sqrMagnitude;
            // This compares squared distance, so the ball counts as arrived within 0.5 units of
            // the target.
            if (distance < 0.25f)
            {
                OnPuzzleComplete();
            }
        }
        private void Update() {
            if (isServer) {
                UpdateServer();
            }
        }

        private void UpdateServer() {
            if (!wheelIsActive) {
                return;
            }
            // Unity-destroyed pawns compare equal to null and are removed before the search.
            PruneNullPawns();
            // Find loudest pawn and calculate pitch
            float targetPitch = 0;

            // With no active, audible pawn the target pitch stays 0.
            if (TryGetLoudestPawn(out PawnVoiceDSP loudest)) {
                loudestPawnNetId = loudest.netId;
                PawnVoiceDSP.FrequencyFromMidi(loudest.Midi);
                float loudness = loudest.Volume;

                // Below the threshold, the loudest pawn's id is still published, but pawnMidi
                // keeps its last value.
                if(loudest.Volume > pitchVolumeThreshold) {
                    int midi = loudest.Midi;
                    pawnMidi = midi;
                    targetPitch = midi - MidPointMidi;
                }
            } 
            // Frame-rate-scaled smoothing toward the target. At 60 fps with factor 5, t is about
            // 0.083, so each frame closes about 8% of the gap. Lerp clamps t, so a long frame with
            // t ≥ 1 jumps straight to the target.
            currentPitch = Mathf.Lerp(currentPitch,targetPitch, Time.deltaTime * pitchLerpFactor);
        }

        /// <summary>
        /// Scans from the end and takes only strictly louder active pawns. On a tie, the pawn later
        /// in the list wins. maxVolume starts at 0, so a pawn with zero volume is never chosen and
        /// the method returns false.
        /// </summary>
        bool TryGetLoudestPawn(out PawnVoiceDSP loudest) {
            loudest = null;
            float maxVolume = 0f;

            for (int i = _pawns.Count - 1; i >= 0; i--) {
                var p = _pawns[i];

                if (p == null)
                    continue;

                if (!p.IsActive || p.Volume <= maxVolume)
                    continue;

                maxVolume = p.Volume;
                loudest = p;
            }

            bool anyActive = loudest != null;
            return anyActive;
        }


        /// <summary>
        /// Removing while iterating backwards keeps the indices of unvisited entries valid.
        /// </summary>
        void PruneNullPawns() {
            for (int i = _pawns.Count - 1; i >= 0; i--) {
                if (_pawns[i] == null)
                    _pawns.RemoveAt(i);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Contains stops a pawn with several colliders from being listed twice. Its first
            // collider to exit removes it, even if another one is still inside.
            if (other.TryGetComponent(out PawnVoiceDSP pawn) && !_pawns.Contains(pawn))
                _pawns.Add(pawn);
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.TryGetComponent(out PawnVoiceDSP pawn))
                _pawns.Remove(pawn);
        }

        void OnPuzzleComplete()
        {
            // UpdateMazeRotation calls this every physics step while the ball sits near the
            // target, so the guard makes completion fire once.
            if (!puzzleIsActive || isCompleted)
                return;

            isCompleted = true;
            // Zeroing the timer ends the countdown loop and drains the hourglass on clients.
            puzzleTimer = 0f;

            RpcOnPuzzleComplete();

            OnCompleted?.Invoke(this);
        }

        void OnPuzzleFailed()
        {
            if (!puzzleIsActive)
                return;

            isCompleted = false;
            puzzleTimer = 0f;
            // Resetting the plate lets it trigger a new attempt.
            pressurePlate.ResetPlate();
            RpcOnPuzzleFailed();
        }

        void SpawnCompletedReward()
        {
            GameManager.SpawnNetworkPrefab(completedRewardPrefab, spawnRewardTransform.position, spawnRewardTransform.rotation);
        }

        [ClientRpc]
        private void RpcOnPuzzleBegin()
        {
            if (Service.Get(out AudioManager am)) {
                am.PlayEvent(beginSfx, transform.position);
            }
            beginVfx.Play();

            // Points the hourglass body's forward axis straight down at the start of each attempt.
            hourglassRigidbody.rotation = Quaternion.LookRotation(Vector3.down);

            VfxManager.Instance.SpawnVfx(magicPoofVfx, hourglassRenderer.transform.position, hourglassRenderer.transform.rotation);
        }

        [ClientRpc]
        private void RpcSpawnMagicPoofVfx(Vector3 position) {
            VfxManager.Instance.SpawnVfx(magicPoofVfx, position);
        }

        [ClientRpc]
        private void RpcOnPuzzleComplete()
        {

            if (Service.Get(out AudioManager am))
            {
                am.PlayEvent(completedSfx, transform.position);
            }
            VfxManager.Instance.SpawnVfx(magicPoofVfx, hourglassRenderer.transform.position, hourglassRenderer.transform.rotation);
        }

        [ClientRpc]
        private void RpcOnPuzzleFailed()
        {
            if (Service.Get(out AudioManager am))
            {
                am.PlayEvent(failedSfx, transform.position);
            }
            VfxManager.Instance.SpawnVfx(magicPoofVfx, hourglassRenderer.transform.position, hourglassRenderer.transform.rotation);
            failedVfx.Play();
        }

        [ClientRpc]
        private void RpcOnRewardSpawnBegin()
        {
            if (Service.Get(out AudioManager am))
            {
                am.PlayEvent(rewardSpawnedSfx, transform.position);
            }

            rewardSpawnedVfx.Play();
        }

        #region SyncVar Hook Callbacks

        void OnPuzzleIsActiveChanged(bool oldValue, bool newValue) {

            if (newValue) {
                inProgressVfx.Play();
                hourglassRenderer.gameObject.SetActive(true);
                if(pitchMaze != null) {
                    pitchMaze.displayRoot.SetActive(newValue);
                }
                // Refreshes the hourglass from the current timer, then forces it to full, since
                // the countdown has not started yet.
                OnPuzzleTimerChanged(puzzleTimer,puzzleTimer);

                hourglassRenderer.SetProgress(1f);
            }
            else {
                inProgressVfx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                hourglassRenderer.gameObject.SetActive(false);
            }

            puzzleActiveLight.enabled = newValue;
        }

        void OnWheelActiveChanged(bool oldValue, bool newValue) {
            if (pitchMaze != null) {
                pitchMaze.displayRoot.SetActive(newValue);
                // Clears the pitch indicator whenever the maze starts or stops being driven.
                pitchMaze.SetPitchIntensity(0f);
            }
        }

        void OnPuzzleTimerChanged(float oldValue, float newValue) {
            // The hooks read the field, not the parameters. A timer of 30 out of 60 shows progress
            // 0.5.
            hourglassRenderer.SetProgress(puzzleTimer / puzzleOrbMaxDuration);
            hourglassRenderer.SetPouringFx(puzzleTimer > 0f);

            if (puzzleTimer == 0 || !puzzleIsActive) {
                return;
            }
            if (Time.time > nextClockTickTime) {

                // This holds when the remaining time is at or below fastTickDuration. With 60 and
                // 5, ticks speed up for the last 5 seconds.
                bool isFast = ElapsedTime >= puzzleOrbMaxDuration - fastTickDuration;
                float next = Time.time + (isFast ? 0.5f : 1f);
                nextClockTickTime = next;

                if (Service.Get(out AudioManager am)) {
                    am.PlayEvent(clockTickSfx, transform.position);
                }
            }
        }

        void OnCurrentPitchChanged(float oldValue, float newValue) {
            if (pitchMaze != null) {
                // Normalizes the pitch against maximum speed: 0.15 × 50 / 15 = 0.5. It is not
                // clamped, so a pitch of 3 gives 10.
                pitchMaze.SetPitchIntensity(currentPitch * mazePitchRotationMult / mazeMaxSpeed);
            }
        }

        void OnLoudestPawnChanged(uint oldValue, uint newValue) {
            // Resolves the synced net id through the client's table of spawned objects to find the
            // pawn and show its name.
            NetworkIdentity sourceIdentity = NetworkClient.spawned[newValue];
            
            targetLoudestPawnText.text = sourceIdentity.GetComponent<Pawn>().PlayerName ?? "";
        }
        
        void OnPawnMidiChanged(int oldValue, int newValue) {
            // Shows the raw note alongside its frequency as computed by
            // PawnVoiceDSP.FrequencyFromMidi.
            targetPitchText.text = $"MIDI: {newValue} | Frequency: {PawnVoiceDSP.FrequencyFromMidi(newValue)} Hz";
        }

        #endregion
    }
}
