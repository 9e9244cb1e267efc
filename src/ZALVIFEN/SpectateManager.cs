/*
 * Picks which living player a spectating pawn watches, on the server. Each request first rebuilds
 * a shared buffer of pawns that are neither dead nor extracted, taken from GameManager's player
 * map. It then either takes the pawn nearest the spectator or steps forward or back through the
 * buffer, wrapping at the ends. The choice is written to the spectator's
 * Spectate.SpectatedPlayerId. ResetSpectatorsOfPlayer makes everyone watching a given player wait
 * to choose again.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class SpectateManager : NetworkBehaviour
    {
        public enum CycleAction
        {
            None,
            Prev,
            Next,
        }
        
        /// <summary>
        /// Set in Awake. A later instance replaces an earlier one.
        /// </summary>
        public static SpectateManager Instance { get; private set; }

        [Header("Settings")]
        [SerializeField] public float onKillSpectatePlayerDelay = 1.0f;
        [SerializeField] public EventReference spectatorSnapshotEvent;

        /// <summary>
        /// Pairs of player id and pawn, reused across calls and cleared at the start of each
        /// rebuild.
        /// </summary>
        private readonly List<KeyValuePair<int, Pawn>> _validSpectateBuffer = new();

        private void Awake()
        {
            Instance = this;
        }
        
        /// <summary>
        /// Runs on the server when a client calls it, even if that client does not own this object.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdSpectatePlayer(Pawn spectatorPawn, CycleAction cycleAction)
        {
            SpectatePlayer(spectatorPawn, cycleAction);
        }
        
        [Server]
        public void SpectateNearestPlayer(Pawn spectatorPawn)
        {
            if (spectatorPawn == null)
                return;
            
            Debug.Log($"[SpectateManager] Spectate nearest player for pawn {spectatorPawn.PlayerName}");
            
            // The buffer is rebuilt before each choice, so deaths and extractions since the last
            // call are taken into account.
            RebuildValidSpectateBuffer();
            
            if (_validSpectateBuffer.Count == 0)
            {
                Debug.Log("[SpectateManager] No valid players to spectate");
                return;
            }

            int spectatePlayerId = _validSpectateBuffer[0].Key;
            float distance = float.MaxValue;
            Vector3 spectatorPosition = spectatorPawn.transform.position;
            for (int i = 0; i < _validSpectateBuffer.Count; i++)
            {
                var playerPawn = _validSpectateBuffer[i].Value;
                if (playerPawn == null)
                    continue;

                // Squared distance orders the pawns the same way as true distance, without a
                // square root. Ties keep the earlier entry, because only strictly smaller
                // distances replace it.
                float d = (spectatorPosition - playerPawn.transform.position).sqrMagnitude;
                if (d >= distance)
                    continue;
                
                distance = d;
                spectatePlayerId = _validSpectateBuffer[i].Key;
            }
            
            spectatorPawn.Spectate.SpectatedPlayerId = spectatePlayerId;
        }

        /// <summary>
        /// Steps from the currently watched player. If that player is no longer in the buffer, the
        /// search falls back to index 0. Then Next picks index 1, Prev wraps to the last entry, and
        /// None stays on 0.
        /// </summary>
        [Server]
        public void SpectatePlayer(Pawn spectatorPawn, CycleAction cycleAction)
        {
            Debug.Log($"[SpectateManager] CyclePlayer for pawn {spectatorPawn.PlayerName}, cycleAction {cycleAction}");

            RebuildValidSpectateBuffer();

            int validPlayersCount = _validSpectateBuffer.Count;
            if (validPlayersCount == 0)
            {
                Debug.Log("[SpectateManager] No valid players to spectate");
                return;
            }

            int currentPlayerId = spectatorPawn.Spectate.SpectatedPlayerId;
            int foundValidPlayerIndex = 0;
            
            // Get current player index in the valid set
            for (int i = 0; i < validPlayersCount; i++)
            {
                if (_validSpectateBuffer[i].Key != currentPlayerId)
                    continue;
                foundValidPlayerIndex = i;
                break;
            }

            // Do cycle action
            int nextValidPlayerIndex = foundValidPlayerIndex;
            if (cycleAction == CycleAction.Prev)
                nextValidPlayerIndex -= 1;
            else if (cycleAction == CycleAction.Next)
                nextValidPlayerIndex += 1;

            // Wrap around
            if (nextValidPlayerIndex < 0)
                nextValidPlayerIndex = validPlayersCount - 1;
            else if (nextValidPlayerIndex >= validPlayersCount)
                nextValidPlayerIndex = 0;

            KeyValuePair<int, Pawn> nextPlayer = _validSpectateBuffer[nextValidPlayerIndex];
            
            // Is on the same player already, client state is wrong
            if (spectatorPawn.Spectate.SpectatedPlayerId == nextPlayer.Key)
            {
                spectatorPawn.Spectate.TargetRefreshSpectatedPlayer(spectatorPawn.connectionToClient);
                return;
            }
            
            spectatorPawn.Spectate.SpectatedPlayerId = nextPlayer.Key;
        }

        private void RebuildValidSpectateBuffer()
        {
            _validSpectateBuffer.Clear();
            
            // The buffer follows the enumeration order of playersByPlayerId, so the order of Prev
            // and Next depends on that collection.
            foreach (var kv in GameManager.Instance.playersByPlayerId)
            {
                Pawn playerPawn = kv.Value;
                if (playerPawn == null)
                    continue;
                if (playerPawn.IsDead || playerPawn.IsExtracted)
                    continue;
                
                _validSpectateBuffer.Add(kv);
            }
        }

        /// <summary>
        /// Applies to every pawn whose SpectatedPlayerId matches playerId. It sets the id to -1
        /// first when asked, then calls WaitToSetSpectator.
        /// </summary>
        [Server]
        public void ResetSpectatorsOfPlayer(int playerId, bool removeCurrentSpectator = false)
        {
            foreach (var kv in GameManager.Instance.playersByPlayerId)
            {
                Pawn pawn = kv.Value;
                if (pawn == null)
                    continue;
                
                // Is spectating player
                if (pawn.Spectate.SpectatedPlayerId != playerId)
                    continue;
                
                if (removeCurrentSpectator)
                    pawn.Spectate.SpectatedPlayerId = -1;
                
                pawn.Spectate.WaitToSetSpectator();
            }
        }
    }
}
