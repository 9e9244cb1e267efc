/*
 * Spawns a networked prefab at a set transform when interacted with, and can turn itself off after
 * spawning until a round-finish or game-restart event turns it back on. The active flag is a
 * SyncVar. The server applies it directly in SetSpawnerActive and clients apply it through the
 * hook, so on each side the holder objects and the component's enabled state follow the same
 * value.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class InteractableSpawnItem : Interactable
    {
        [Header("References")]
        [SerializeField] NetworkIdentity networkPrefab;
        [SerializeField] Transform spawnTransform;
        [SerializeField] GameObject activeHolderObj;
        [SerializeField] GameObject deactiveHolderObj;

        [Header("Settings")]
        [Tooltip("Is the spawner currently active and able to spawn the prefab?")]
        [SyncVar(hook = nameof(OnSpawnerActiveChanged))]
        [SerializeField] private bool spawnerActive = true;

        [Tooltip("If true, the spawner will deactivate itself after spawning the prefab.")]
        [SerializeField] private bool deactivateOnSpawn = true;

        [Tooltip("If true, the spawner will activate on the round finish event if it is inactive.")]
        [SerializeField] bool tryActivateOnRoundFinish;

        [Tooltip("If true, the spawner will activate on the game restart event if it is inactive.")]
        [SerializeField] bool tryActivateOnGameRestart;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // CanInteract is not overridden, so an inactive spawner still passes the command's
            // check; the spawnerActive test in the handler is what stops a spawn.
            SvOnInteractAction += SvOnInteract;

            if (tryActivateOnRoundFinish)
            {
                GameManager.OnRoundFinishedAction += TryRespawn;
            }

            if (tryActivateOnGameRestart)
            {
                GameManager.OnGameRestarted += TryRespawn;
            }
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            // These conditions mirror OnStartServer, so each handler added there is removed here.
            if (tryActivateOnRoundFinish)
            {
                GameManager.OnRoundFinishedAction -= TryRespawn;
            }

            if (tryActivateOnGameRestart)
            {
                GameManager.OnGameRestarted -= TryRespawn;
            }
        }

        [ServerCallback]
        void TryRespawn()
        {
            if (!spawnerActive)
            {
                SetSpawnerActive(true);
            }
        }

        [ServerCallback]
        void SvOnInteract(Interactable interactable, NetworkIdentity identity)
        {
            if (!spawnerActive) { return; }
            if (identity == null) { return; }

            // The prefab appears at spawnTransform, not at the interacting pawn; the identity is
            // only checked for null.
            GameManager.SpawnNetworkPrefab(networkPrefab, spawnTransform.position, spawnTransform.rotation);

            if (deactivateOnSpawn)
            {
                SetSpawnerActive(false);
            }
        }

        void SetSpawnerActive(bool value)
        {
            // server
            spawnerActive = value;

            // client
            if (activeHolderObj != null)
            {
                activeHolderObj.SetActive(value);
            }
            if (deactiveHolderObj != null)
            {
                deactiveHolderObj.SetActive(!value);
            }

            // ALL
            enabled = value;
        }

        // Authority: All Clients
        void OnSpawnerActiveChanged(bool oldValue, bool newValue)
        {
            if (isServer) { return; } // server does this in SetSpawnerActive already
            SetSpawnerActive(newValue);
        }

    }

}
