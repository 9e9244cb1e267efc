/*
 * Tracks whether this pawn is spectating and which player it watches. The server writes two synced
 * values, and their Mirror hooks on the owning client swap the UI, camera and an FMOD audio
 * snapshot. Spectating starts at once through EnableSpectator, or after a delay through
 * WaitToSetSpectator, and SpectateManager picks the target. On the local player, each target
 * change stops the old target's view authority, remembering its view mode, then gives view
 * authority to the new target with that mode. If the target has not arrived in GameManager's table
 * yet, a coroutine polls for it and otherwise asks for the next player.
 */
using System.Collections;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using Mirror;

namespace ZALVIFEN
{
    public class PawnSpectate : NetworkBehaviour
    {
        /// <summary>
        /// Cached in Awake because every hook and client method below reads it.
        /// </summary>
        private Pawn pawn;

        /// <summary>
        /// Written on the server; Mirror runs OnSpectatorEnabledChanged on clients when the value
        /// changes.
        /// </summary>
        [SyncVar(hook = nameof(OnSpectatorEnabledChanged))]
        private bool spectatorEnabled;
        public bool SpectatorEnabled
        {
            get => spectatorEnabled;
            set => spectatorEnabled = value;
        }

        /// <summary>
        /// -1 means no target; both client set and reset methods return early on it.
        /// </summary>
        [SyncVar(hook = nameof(OnSpectatedPlayerIdChanged))]
        private int spectatedPlayerId = -1;
        public int SpectatedPlayerId
        {
            get => spectatedPlayerId;
            set => spectatedPlayerId = value;
        }

        /// <summary>
        /// Captured in ClResetSpectatedPlayer and reapplied in ClSetSpectatedPlayer, so moving to
        /// another target keeps first or third person.
        /// </summary>
        private PawnCamera.ViewMode lastViewMode;
        /// <summary>
        /// Kept so a repeated WaitToSetSpectator or a DisableSpectator can cancel a pending delayed
        /// enable.
        /// </summary>
        private Coroutine spectatorWaitCoroutine;

        /// <summary>
        /// Snapshot played while spectating; isValid checks stop a second instance from being
        /// created on repeated enables.
        /// </summary>
        private EventInstance _activeSnapshot;

        private void Awake()
        {
            pawn = GetComponent<Pawn>();
        }

        private void Start()
        {
            // Replays the hook with identical old and new values, so a pawn that starts already
            // spectating still sets up its UI, camera and snapshot.
            if (isClient && spectatorEnabled) { OnSpectatorEnabledChanged(spectatorEnabled, spectatorEnabled); }
        }

        public static bool IsSpectatorEnabled()
        {
            if (Pawn.LocalInstance == null) { return false; }
            return Pawn.LocalInstance.Spectate.spectatorEnabled;
        }

        public static bool IsSpectating(int spectatingPlayerId)
        {
            if (Pawn.LocalInstance == null) { return false; }
            // True only while spectating and watching exactly the given id; false with no local
            // pawn.
            return Pawn.LocalInstance.Spectate.SpectatorEnabled && Pawn.LocalInstance.Spectate.SpectatedPlayerId == spectatingPlayerId;
        }

        [Server]
        public void EnableSpectator()
        {
            SpectatorEnabled = true;
            // The flag is set before SpectateManager chooses a target.
            SpectateManager.Instance.SpectateNearestPlayer(pawn);
        }

        [Server]
        public void DisableSpectator()
        {
            SpectatorEnabled = false;
            SpectatedPlayerId = -1;

            // Without this, a pending delayed enable would turn spectating back on after the
            // disable.
            if (spectatorWaitCoroutine != null)
            {
                StopCoroutine(spectatorWaitCoroutine);
            }
        }

        [Server]
        public void WaitToSetSpectator()
        {
            // Only one delay runs at a time, and a repeated call restarts it from zero.
            if (spectatorWaitCoroutine != null)
            {
                StopCoroutine(spectatorWaitCoroutine);
            }

            spectatorWaitCoroutine = StartCoroutine(WaitToSetSpectatorCoroutine());
        }

        private IEnumerator WaitToSetSpectatorCoroutine()
        {
            yield return new WaitForSeconds(SpectateManager.Instance.onKillSpectatePlayerDelay);

            EnableSpectator();
            spectatorWaitCoroutine = null;
        }

        [TargetRpc]
        public void TargetRefreshSpectatedPlayer(NetworkConnection conn)
        {
            // Runs the hook with the same id on the target client, which resets and then reapplies
            // view authority on the current target.
            OnSpectatedPlayerIdChanged(spectatedPlayerId, spectatedPlayerId);
        }

        public void ClRefreshSpectatedPlayer()
        {
            ClSetSpectatedPlayer(spectatedPlayerId);
        }

        private void ClSetSpectatorMode(bool isEnabled)
        {
            if (isEnabled)
            {
                UIManager.Instance.uiGame.uiPlayer.Hide();
                UIManager.Instance.uiGame.uiPlayer.HideNewTaskIndicator();
                UIManager.Instance.uiGame.uiSpectate.Show();
                // Turning spectating on releases this pawn's own camera and forces third person.
                pawn.PawnCamera.ReleaseCameraTemporary();
                pawn.PawnCamera.SetThirdPersonViewMode();

                if (!_activeSnapshot.isValid())
                {
                    _activeSnapshot = RuntimeManager.CreateInstance(SpectateManager.Instance.spectatorSnapshotEvent);
                    _activeSnapshot.start();
                }
            }
            else
            {
                UIManager.Instance.uiGame.uiPlayer.Show();
                UIManager.Instance.uiGame.uiSpectate.Hide();
                // Turning spectating off gives view authority back to this pawn.
                pawn.StartViewAuthority();

                if (_activeSnapshot.isValid())
                {
                    // Fades the snapshot out, then releases it.
                    _activeSnapshot.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _activeSnapshot.release();
                }
            }
        }

        private void ClResetSpectatedPlayer(int playerId)
        {
            if (playerId == -1) { return; }

            if (!GameManager.Instance.playersByPlayerId.TryGetValue(playerId, out Pawn spectatedPlayer))
            {
                Debug.LogWarning($"[PawnSpectate] ({pawn.PlayerName}) ClResetSpectatedPlayer: Player not found: {playerId}");
                return;
            }

            lastViewMode = spectatedPlayer.PawnCamera.CurrentViewMode;
            spectatedPlayer.StopViewAuthority();

            // In the hook path the field already holds its new value, so on disable the target's
            // camera is not released.
            if (spectatorEnabled)
            {
                spectatedPlayer.PawnCamera.ReleaseCameraTemporary();
            }
        }

        private void ClSetSpectatedPlayer(int playerId)
        {
            if (playerId == -1) { return; }

            // Only dead pawns may spectate.
            if (!pawn.IsDead)
            {
                Debug.LogWarning($"[PawnSpectate] ({pawn.PlayerName}) Attempting to set spectated player id while not dead: {playerId}");
                return;
            }

            if (!GameManager.Instance.playersByPlayerId.TryGetValue(playerId, out Pawn spectatedPlayer))
            {
                Debug.LogWarning($"[PawnSpectate] ({pawn.PlayerName}) ClSetSpectatedPlayer: Player not found: {playerId}");
                Debug.Log($"[PawnSpectate] Starting RetrySetMissingPlayer coroutine for missing player id {playerId}");
                // The target may not have spawned on this client yet.
                StartCoroutine(RetrySetMissingPlayer(playerId));
                return;
            }

            UIManager.Instance.uiGame.uiSpectate.OnSpectatedPlayer(spectatedPlayer);

            UIManager.Instance.uiGame.uiPlayer.Show();
            spectatedPlayer.StartViewAuthority();

            if (lastViewMode == PawnCamera.ViewMode.ThirdPerson)
            {
                spectatedPlayer.PawnCamera.SetThirdPersonViewMode();
            }
            else
            {
                spectatedPlayer.PawnCamera.SetFirstPersonViewMode();
            }
        }

        private IEnumerator RetrySetMissingPlayer(int playerId)
        {
            // Waits 0.1 s, then polls every 0.1 s until 10 s later; for example, a start at t=5.0
            // gives up at t=15.1.
            yield return new WaitForSeconds(0.1f);

            float startRetryTime = Time.time + 10.0f;
            while (!GameManager.Instance.playersByPlayerId.ContainsKey(playerId) && Time.time < startRetryTime)
            {
                yield return new WaitForSeconds(0.1f);
            }

            // Gives up quietly if spectating stopped, the target changed or the pawn revived
            // during the wait.
            if (!spectatorEnabled || spectatedPlayerId != playerId || !pawn.IsDead)
            {
                yield break;
            }

            if (GameManager.Instance.playersByPlayerId.ContainsKey(playerId))
            {
                ClSetSpectatedPlayer(playerId);
            }
            else
            {
                // The player did not show up in time, so move on to the next one
                SpectateManager.Instance.CmdSpectatePlayer(pawn, SpectateManager.CycleAction.Next);
            }
        }

        private void OnSpectatorEnabledChanged(bool oldValue, bool newValue)
        {
            Debug.Log($"[PawnSpectate] playerId {pawn.netId} ({pawn.PlayerName}) localPlayer: {pawn.isLocalPlayer} Spectator enabled changed from {oldValue} to {newValue}");
            // Raised for every pawn on every client, before the local-player check.
            GameManager.ClOnPlayerSpectatorChanged?.Invoke(newValue, (int)pawn.netId);

            if (!isLocalPlayer) { return; }

            // Releases the current target before the mode switch.
            ClResetSpectatedPlayer(spectatedPlayerId);
            ClSetSpectatorMode(newValue);
        }

        private void OnSpectatedPlayerIdChanged(int oldValue, int newValue)
        {
            Debug.Log($"[PawnSpectate] playerId {pawn.netId} ({pawn.PlayerName}) localPlayer: {pawn.isLocalPlayer} Spectated player id changed from {oldValue} to {newValue}");

            if (!isLocalPlayer) { return; }
            // Id changes outside spectating are ignored; for example, DisableSpectator's reset to
            // -1 arrives after the flag is false.
            if (!spectatorEnabled) { return; }

            ClResetSpectatedPlayer(oldValue);
            ClSetSpectatedPlayer(newValue);
        }
    }
}
