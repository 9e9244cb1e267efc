/*
 * Runs the lifecycle of a networked session. It picks a TCP or Steam transport, starts a host,
 * server or client through the YapNetworkManager service, and tells a state machine when the game
 * ends, is lost or disconnects. SetTriggers must run before EndGame, GameOver or the Update check
 * can fire anything, and each fire clears _stateTrigger so later ones fire nothing until
 * SetTriggers runs again. A connection check hooked in Awake vets incoming clients, and Teardown
 * stops whichever network role is running and clears networked objects before the main menu.
 */
using System;
using BAP.HFSM;
using Mirror;
using Mirror.FizzySteam;
using UnityEngine;

namespace ZALVIFEN
{
    public class GameController : MonoBehaviour
    {
        [SerializeField] private TelepathyTransport _telepathyTransportPrefab;
        [SerializeField] private FizzySteamworks _steamTransportPrefab;
        [SerializeField] private GameManager _gameManager;
        [SerializeField] private UISettings _uiSettings;
        [SerializeField] private UINetwork _uiNetwork;
        [SerializeField] private Interactable[] _inviteInteractables;

        /// <summary>
        /// These byte values are the trigger ids handed to StateTrigger.Fire for each way a session
        /// can end.
        /// </summary>
        [Serializable]
        public class Triggers
        {
            public byte GameOver;
            public byte EndGame;
            public byte Disconnect;
        }

        private StateTrigger _stateTrigger;
        private Triggers _triggers;
        /// <summary>
        /// Set true only once a Start call finds the network manager, so Update can tell a dropped
        /// session from one that never started.
        /// </summary>
        private bool _gameStarted;

        private void Awake()
        {
            // The static hook is cleared in OnDestroy so the manager holds no delegate to a
            // destroyed controller.
            YapNetworkManager.ConnectionAuthCheck = OnConnectionAuthCheck;
        }

        private void OnDestroy()
        {
            YapNetworkManager.ConnectionAuthCheck = null;
        }

        private bool OnConnectionAuthCheck(NetworkConnectionToClient conn)
        {
            Debug.Log($"[GameController] Running connection auth check for client {conn.connectionId} (Address: {conn.address})");
            
            // A Steam id string is available only when the host is signed in to Steam, so this
            // decides whether the address check applies.
            if (Service.Get<SteamController>(out var steamController) && steamController.TryGetSteamIdString(out _))
            {
                // Steam is active for host
                if (conn is not LocalConnectionToClient)
                {
                    // If the connection is not local, then THE HOST IS ACTIVELY USING STEAM. 
                    // Steam transport assigns SteamID as address. Check if it's a valid UInt64 SteamID.
                    if (!ulong.TryParse(conn.address, out _))
                    {
                        Debug.LogWarning($"[GameController] Security Violation: Client address {conn.address} is not a valid SteamID. Rejecting connection.");
                        return false; // Drop the invalid connection
                    }
                }
                else
                {
                    Debug.Log($"[GameController] Local host connection bypassed address check.");
                }
            }
            else
            {
                // Local host using TCP, no Steam active. Skip checks.
                Debug.Log($"[GameController] Steam not active or local connection. Skipping Steam security checks.");
            }
            
            Debug.Log($"[GameController] Connection auth check PASSED for client {conn.connectionId}");
            return true; // Allow the connection
        }

        public void SetTriggers(StateTrigger stateTrigger, Triggers triggers)
        {
            _stateTrigger = stateTrigger;
            _triggers = triggers;
            // GameManager reports game over through this delegate, which fires the GameOver
            // trigger.
            _gameManager.OnGameOverAction = GameOver;
        }

        public void InitialiseSettings()
        {
            // The settings UI is optional, so each call is null-conditional.
            _uiSettings?.Initialise();
            _uiSettings?.SetMainMenuAction(EndGame);
            _uiSettings?.SetExitGameAction(ExitGame);
        }

        public void SetInviteAction(Action action)
        {
            // Handlers are added with +=, so calling this twice makes one interaction run the
            // action twice.
            foreach (var interactable in _inviteInteractables)
            {
                interactable.ClOnInteractAction +=
                    (_, identity) =>
                    {
                        // Only an interaction by this machine's own player runs the action.
                        // Interactions by other players are ignored.
                        if (identity.isLocalPlayer)
                        {
                            action?.Invoke();
                        }
                    };
            }
        }

        public void SetupTcpTransport()
        {
            SetupTransport(_telepathyTransportPrefab);
        }

        public void SetupSteamTransport()
        {
            SetupTransport(_steamTransportPrefab);
        }

        public void SetPlayerName(string playerName)
        {
            if (Service.Get<YapNetworkManager>(out var networkManager))
            {
                networkManager.PlayerName = playerName;
            }
        }

        public void SetPlayerId(string playerId)
        {
            if (Service.Get<YapNetworkManager>(out var networkManager))
            {
                networkManager.PlayerId = playerId;
            }
        }

        public void GenerateVoiceRoomId()
        {
            if (Service.Get<VoiceManager>(out var voiceManager))
            {
                // Each host generates a unique Photon room ID upon world creation.
                // This completely isolates voice chat between different players' concurrent match instances!
                string newVoiceRoomId = Guid.NewGuid().ToString();
                Debug.Log($"[GameController] Host generated unique voice room ID: {newVoiceRoomId}");
                _gameManager.SetVoiceRoomId(newVoiceRoomId);

                // Removing before adding keeps one subscription even though both StartServer and
                // StartHost call this method.
                voiceManager.OnRegionSelected -= OnRegionSelected;
                voiceManager.OnRegionSelected += OnRegionSelected;
            }
        }

        private void OnRegionSelected(string region)
        {
            // Only the server broadcasts the region, so a region selected on a pure client goes
            // nowhere.
            if (_gameManager != null && NetworkServer.active)
            {
                Debug.Log($"[GameController] Broadcasting Photon region {region} via GameManager");
                _gameManager.SetPhotonRegion(region);
            }
        }

        /// <summary>
        /// Reached through the UINetwork actions. The voice room id is generated even if the
        /// network manager is missing.
        /// </summary>
        private void StartServer()
        {
            if (Service.Get<YapNetworkManager>(out var networkManager))
            {
                networkManager.StartServer();
                _gameStarted = true;
            }

            GenerateVoiceRoomId();
        }

        public void StartHost()
        {
            if (Service.Get<YapNetworkManager>(out var networkManager))
            {
                networkManager.StartHost();
                _gameStarted = true;
            }

            GenerateVoiceRoomId();
        }

        public void StartClient(string address)
        {
            if (Service.Get<YapNetworkManager>(out var networkManager))
            {
                // The address must be set before StartClient, because the manager connects to
                // networkAddress.
                networkManager.networkAddress = address;
                networkManager.StartClient();
                _gameStarted = true;
            }
        }

        public void StartLocal()
        {
            // The network UI receives the three start callbacks and calls back into this
            // controller.
            _uiNetwork?.SetActions(StartHost, StartServer, StartClient);
            _uiNetwork?.Initialise();
        }

        public void EndGame()
        {
            _gameManager?.SaveGame();
            // The save runs before the trigger so the game is stored before the state changes.
            _stateTrigger?.Fire(_triggers.EndGame);
            _stateTrigger = null;
        }

        public void GameOver()
        {
            _stateTrigger.Fire(_triggers.GameOver);
            _stateTrigger = null;
        }

        public void ExitGame()
        {
            _gameManager?.SaveGame();
            // The game is saved first, because Application.Quit ends the process.
            Application.Quit();
        }

        public void Teardown()
        {
            if (Service.Get<VoiceManager>(out var voiceManager))
            {
                voiceManager.OnRegionSelected -= OnRegionSelected;
            }

            // Host mode is checked first because both flags are true there, and the server-only
            // branch would otherwise stop the server and leave the client running.
            if (NetworkServer.active && NetworkClient.isConnected)
            {
                // host mode
                // stop host if host mode
                Debug.Log("Shutting down host...");
                NetworkManager.singleton.StopHost();
            }
            else if (NetworkServer.active)
            {
                // server-only mode
                Debug.Log("Shutting down server...");
                NetworkManager.singleton.StopServer();
            }
            else if (NetworkClient.isConnected)
            {
                // client-only mode
                Debug.Log("Shutting down client...");
                NetworkManager.singleton.StopClient();
            }

            // Cleanup before moving to main menu
            NetworkIdentity[] networkIdentities = FindObjectsByType<NetworkIdentity>(FindObjectsSortMode.None);

            foreach (var networkIdentity in networkIdentities)
            {
                Destroy(networkIdentity.gameObject);
            }

            // Both sides are shut down whichever branch ran above, resetting Mirror's static
            // server and client state.
            NetworkServer.Shutdown();
            NetworkClient.Shutdown();

            // Clears the static reference to the local player's pawn so nothing points at the
            // destroyed object.
            Pawn.LocalInstance = null;
        }

        private void Update()
        {
            if (Service.Get<YapNetworkManager>(out var networkManager))
            {
                // Once a started session stops being network-active, the disconnect trigger fires
                // a single time, because clearing _stateTrigger stops it firing again on every
                // frame.
                if (_gameStarted && !networkManager.isNetworkActive)
                {
                    _stateTrigger?.Fire(_triggers.Disconnect);
                    _stateTrigger = null;
                }
            }
        }

        private void SetupTransport(Transport prefab)
        {
            if (!Service.Get<YapNetworkManager>(out var networkManager))
            {
                Debug.LogError("[GameSceneController] Network manager not found");
                return;
            }

            // The transport is created as a child of this object and handed to the manager, which
            // uses it for the next start.
            var transport = Instantiate(prefab, transform);

            networkManager.Initialise(transport);
        }
    }
}
