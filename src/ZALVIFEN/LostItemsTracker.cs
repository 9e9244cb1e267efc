/*
 * On the server, remembers the props a pawn is carrying when SvTrackDroppedProps is called. When
 * SvRecoverDroppedItemsToLobby runs, it brings a random share of them back to a lobby spawn point
 * and then forgets the whole list. Each entry holds the live prop and its prefab asset id. A
 * fall-zone destruction clears the instance but keeps the id, so recovery either moves the
 * surviving instance or spawns a fresh copy from the network manager's prefab registry. The
 * fall-zone subscription is only made if the server is active at enable time.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class LostItemsTracker : MonoBehaviour
    {
        [System.Serializable]
        private struct DroppedItemEntry
        {
            public NetworkPuppetProp PropInstance;
            public uint PrefabAssetId;
        }

        [Header("References")]
        [Tooltip("Position to spawn dropped items when the game is over.")]
        [SerializeField] private Transform droppedItemsSpawnPosition;

        [Header("Settings")]
        [Tooltip("Chance for each dropped item to be recovered when the game is over.")]
        [SerializeField, Range(0, 1)] float droppedItemsRecoveryChance = 0.5f;
        [Tooltip("Out of all dropped items, only a maximum number of this percentage will try to be recovered.")]
        [SerializeField, Range(0, 1)] float maxItemsRecoveryPercentage = 0.5f;
        [Tooltip("Overall maximum number of dropped items to try to recover by non-extracted player in lobby. 2 players in lobby = x2 times this value.")]
        [SerializeField, Min(0)] int maxItemsToRecoveryPerNonExtractedPlayer = 1;
        [SerializeField] NetworkIdentity[] blacklistedProps;

        private List<DroppedItemEntry> _entries = new();

        private void OnEnable()
        {
            if (!NetworkServer.active) return;

            NetworkPhysicsPropDestroy.OnFallZoneDestroyed += OnFallZoneDestroyed;
        }

        private void OnDisable()
        {
            NetworkPhysicsPropDestroy.OnFallZoneDestroyed -= OnFallZoneDestroyed;
        }

        [Server]
        public void SvTrackDroppedProps(Pawn pawn)
        {
            if (pawn == null) return;

            List<NetworkPuppetProp> carryingItems = pawn.GetAllCarryingItems();
            if (carryingItems == null || carryingItems.Count == 0) return;

            foreach (NetworkPuppetProp prop in carryingItems)
            {
                if (prop == null || prop.gameObject == null) continue;

                // Blacklisting compares prefab asset ids, so every instance of a listed prefab is
                // skipped; props without a NetworkIdentity are never tracked.
                if (prop.TryGetComponent<NetworkIdentity>(out var netIdentity)
                    && !blacklistedProps.Any((bp) => bp.assetId == netIdentity.assetId))
                {
                    _entries.Add(new DroppedItemEntry
                    {
                        PropInstance = prop,
                        PrefabAssetId = netIdentity.assetId,
                    });
                }
            }
        }

        private void OnFallZoneDestroyed(NetworkPhysicsPropDestroy destroyed)
        {
            if (destroyed == null) return;
            // Check if the destroyed Physics Prop is a NetworkPuppetProp
            NetworkPuppetProp prop = destroyed.GetComponent<NetworkPuppetProp>();
            if (prop == null)
                return;
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].PropInstance == prop)
                {
                    // DroppedItemEntry is a struct, so the copy is edited and then written back,
                    // since assigning a field through the list indexer would not compile. Only the
                    // first matching entry is cleared.
                    var entry = _entries[i];
                    entry.PropInstance = null;
                    _entries[i] = entry;
                    return;
                }
            }
        }

        [Server]
        public void SvRecoverDroppedItemsToLobby()
        {
            Debug.Log($"[DeathDroppedItemsTracker] SvRecoverDroppedItemsToLobby | Entries: {_entries.Count}");

            // Without a dungeon manager or a network manager, nothing is recovered and the tracked
            // list is simply dropped.
            if (DungeonManager.Instance == null || !Service.Get<YapNetworkManager>(out var netManager))
            {
                // cleanup not recovered items
                _entries.Clear();
                return;
            }

            // Shuffling first makes the cap below keep a random subset rather than the earliest
            // tracked items.
            _entries.Shuffle();
            int itemsSpawned = 0;
            int nonExtractedPlayers = 0;
            foreach (Pawn pawn in GameManager.Instance.playersByPlayerId.Values)
            {
                if (pawn == null) continue;
                // Dead pawns count even if they extracted; null pawns are ignored.
                if (!pawn.IsExtracted || pawn.IsDead)
                {
                    nonExtractedPlayers++;
                }
            }
            // Compute maximum items to spawn
            int maxItemsToSpawn = Mathf.Min(maxItemsToRecoveryPerNonExtractedPlayer * nonExtractedPlayers,
                Mathf.RoundToInt(_entries.Count * maxItemsRecoveryPercentage));

            // The cap is the smaller of the per-player allowance and the rounded share. With 2
            // non-extracted players, an allowance of 1 and 7 entries at 0.5, it is min(2,
            // RoundToInt(3.5)) = min(2, 4) = 2. With no non-extracted players the cap is 0 and
            // nothing comes back.
            foreach (var entry in _entries)
            {
                if (itemsSpawned >= maxItemsToSpawn) break;
                // Every entry reached is rolled, including one later passed over for not being
                // Idle, so the chance is applied before any state check.
                if (Random.value > droppedItemsRecoveryChance) continue;

                // Try to use the existing instance first
                if (entry.PropInstance != null && entry.PropInstance.gameObject != null)
                {
                    // Only an Idle prop is moved; a live prop in any other state stays where it is
                    // and does not count towards the cap.
                    if (entry.PropInstance.CurrentState.state == PropState.Idle)
                    {
                        Vector3 spawnPosition = droppedItemsSpawnPosition.position;
                        SvMovePropToLobby(entry.PropInstance, spawnPosition);
                        itemsSpawned++;
                    }
                }
                else if (entry.PrefabAssetId != 0 && netManager.TryGetPrefabByAssetId(entry.PrefabAssetId, out var prefabId))
                {
                    // The instance was destroyed — re-spawn from prefab registry
                    Vector3 spawnPosition = droppedItemsSpawnPosition.position;
                    // A destroyed instance is replaced by a new spawn of its prefab at the lobby
                    // point; entries with asset id 0 or no registered prefab are skipped.
                    GameManager.SpawnNetworkPrefab(prefabId, spawnPosition, Quaternion.identity);
                    itemsSpawned++;
                }
            }

            Debug.Log($"[DeathDroppedItemsTracker] SvRecoverDroppedItemsToLobby | Items recovered: {itemsSpawned}");

            // cleanup not recovered items
            _entries.Clear();
        }

        /// <summary>Server-only: move a prop to the lobby spawn and reset its velocities.</summary>
        [Server]
        private static void SvMovePropToLobby(NetworkPuppetProp prop, Vector3 lobbyPosition)
        {
            if (prop == null) return;
            var rb = prop.Rigidbody;
            if (rb != null)
            {
                // Velocities are cleared before the move so the prop does not keep falling or
                // spinning once it arrives.
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            prop.transform.SetPositionAndRotation(lobbyPosition, Quaternion.identity);

            if (rb != null)
            {
                // Setting the Rigidbody position as well keeps the physics body in step with the
                // transform.
                rb.position = lobbyPosition;
            }
        }
    }
}
