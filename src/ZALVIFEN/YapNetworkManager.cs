/*
 * Extends Mirror's NetworkManager with a Steam ticket handshake, a version check and static
 * lifecycle events. On the server, each remote Steam connection is timestamped on connect, and
 * Update drops it if no auth request arrives in time. The request handler checks the kick
 * blacklist, a one-time local host bypass, the Steam ticket, lobby membership and friendship, then
 * replies. Over Steam, the client sends its ticket on connect and only readies and adds a player
 * after a success reply. OnServerAddPlayer ignores unauthenticated Steam connections. Initialise
 * must run before use, because Awake is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using Mirror.FizzySteam;
using UnityEngine;

namespace ZALVIFEN
{
    public class YapNetworkManager : NetworkManager
    {
        /// <summary>
        /// All events are static, so subscribers attach without a manager reference and must detach
        /// themselves. Each is raised with ?.Invoke, so having no subscriber is fine.
        /// </summary>
        public static event Action OnClientStartedAction;
        public static event Action OnClientStoppedAction;
        public static event Action<NetworkConnectionToClient> OnClientConnectedOnServerAction;
        public static event Action<NetworkConnectionToClient> OnClientDisconnectedFromServerAction;
        public static event Action<NetworkConnectionToServer> OnClientConnectedToServerAction;
        public static event Action<NetworkConnectionToServer> OnClientDisconnectedAction;
        public static event Action OnServerStartedAction;
        public static event Action OnServerStoppedAction;
        public static event Action OnHostStartedAction;
        public static event Action OnHostStoppedAction;
        /// <summary>
        /// Raised on the client by HandleVersionMismatch, before the coroutine that disconnects
        /// starts.
        /// </summary>
        public static event Action OnVersionMismatchAction;
        // Custom authentication check that can be set by plugins to reject connections before the game processes them
        // Function receives NetworkConnectionToClient, returns true to allow connection, false to reject
        public static Func<NetworkConnectionToClient, bool> ConnectionAuthCheck;

        [Header("Config")]
        [SerializeField] public string[] defaultPlayerNames;
        [NonSerialized] public string PlayerId;
        [NonSerialized] public string playerName;
        /// <summary>
        /// Holds Steam IDs kicked by the host and is checked first on every auth request. Nothing
        /// in this class removes entries, so a kick lasts for the life of this manager instance.
        /// </summary>
        private readonly HashSet<ulong> _kickBlacklist = new();
        /// <summary>
        /// Maps connection id to the Time.time when a remote Steam connection arrived. An entry
        /// leaves on an auth request, a disconnect or a timeout sweep.
        /// </summary>
        private readonly Dictionary<int, float> _authConnectionTimes = new();
        /// <summary>
        /// Seconds a connection may stay in _authConnectionTimes before CheckAuthTimeouts
        /// disconnects it.
        /// </summary>
        private const float AUTH_TIMEOUT = 10f;

        // Version mismatch tracking
        private static bool _hasVersionMismatch;
        /// <summary>
        /// Static and cleared only by CheckAndClearWasKickedFromLobby, so it outlives the
        /// disconnect that follows the rejection.
        /// </summary>
        private static bool _wasKickedFromLobby;
        
        // Host security check: only one local host connection may authenticate
        private bool _localHostAuthenticated;
        
        // Asset ID to prefab lookup, eg for spawning props on the server
        private readonly Dictionary<uint, NetworkIdentity> _prefabByAssetId = new();

        /// <summary>
        /// Sets physics defaults and installs the given transport as both this manager's and
        /// Mirror's active transport before running the base Awake. It then indexes spawnPrefabs by
        /// asset id. Prefabs without a NetworkIdentity are skipped, and when two share an asset id
        /// TryAdd keeps the first.
        /// </summary>
        public void Initialise(Transport t)
        {
            // These change the project-wide solver defaults, so they apply to every rigidbody
            // created after this call, not only networked ones.
            Physics.defaultSolverIterations = 40;
            Physics.defaultSolverVelocityIterations = 40;

            transport = t;
            Transport.active = t;

            // The override of Awake below is empty, so the base initialisation runs only here,
            // after the transport is set.
            base.Awake();
            
            // Prefab lookup so the server can spawn props by asset id.
            for (int i = 0; i < spawnPrefabs.Count; i++)
            {
                if (spawnPrefabs[i].TryGetComponent(out NetworkIdentity prefabIdentity))
                {
                    _prefabByAssetId.TryAdd(prefabIdentity.assetId, prefabIdentity);
                }
            }
        }

        /// <summary>
        /// Reads the lookup filled by Initialise. Returns false for an unknown id, or for any id
        /// before Initialise has run.
        /// </summary>
        public bool TryGetPrefabByAssetId(uint assetId, out NetworkIdentity prefab)
        {
            return _prefabByAssetId.TryGetValue(assetId, out prefab);
        }

        /// <summary>
        /// Picks and stores a random name the first time it is read while empty, so later reads on
        /// this instance return the same name. Assigning null or an empty string makes the next
        /// read pick again.
        /// </summary>
        public string PlayerName
        {
            get
            {
                // Generate random name if empty (consistent across client/server)
                if (string.IsNullOrEmpty(playerName))
                {
                    playerName = GetRandomPlayerName();
                }
                return playerName;
            }
            set => playerName = value;
        }

        public string GetRandomPlayerName()
        {
            if (defaultPlayerNames.Length > 0)
            {
                // The int overload of Random.Range excludes its maximum, so any index from 0 to
                // Length-1 can be chosen.
                return defaultPlayerNames[UnityEngine.Random.Range(0, defaultPlayerNames.Length)];
            }
            
            // The upper bound is exclusive, so this yields 1000 to 9998, for example
            // "Player_4821".
            int randomNumber = UnityEngine.Random.Range(1000, 9999);
            return "Player_" + randomNumber;
        }

        /// <summary>
        /// Left empty so the base setup does not run on Unity's Awake. Initialise calls it once the
        /// transport is chosen.
        /// </summary>
        public override void Awake()
        {
        }

        /// <summary>
        /// Registers the auth request handler with requireAuthentication set to false. Without
        /// that, Mirror would drop the message, because connections send it before they are marked
        /// authenticated.
        /// </summary>
        public override void OnStartServer()
        {
            Debug.Log("[YapNetworkManager] Server started");
            base.OnStartServer();

            // Always register SteamAuthRequestMessage handler on server so we can securely reject
            // invalid/forged clients even when the transport is NOT Steam.
            NetworkServer.RegisterHandler<SteamAuthRequestMessage>(OnSteamAuthRequestMessage, false);

            OnServerStartedAction?.Invoke();
        }

        public override void Update()
        {
            // The base Update runs first. The timeout sweep runs only while this process is an
            // active server.
            base.Update();

            if (NetworkServer.active)
            {
                CheckAuthTimeouts();
            }
        }

        private void CheckAuthTimeouts()
        {
            // Returns early when no handshakes are pending, which avoids enumerating an empty
            // dictionary every frame.
            if (_authConnectionTimes.Count == 0) return;

            float now = Time.time;
            // Expired ids are collected and removed after the loop, because removing from a
            // Dictionary while enumerating it throws. The list is only allocated once something
            // has expired.
            List<int> toRemove = null;

            foreach (var kvp in _authConnectionTimes)
            {
                // Example: an entry stored at Time.time 100 is swept on the first frame after 110.
                // The comparison is strictly greater than AUTH_TIMEOUT.
                if (now - kvp.Value > AUTH_TIMEOUT)
                {
                    // If the id is no longer among the server's connections, the entry is still
                    // dropped, so stale ids do not linger.
                    if (NetworkServer.connections.TryGetValue(kvp.Key, out var conn))
                    {
                        Debug.LogWarning($"[YapNetworkManager] Security Violation: Authentication timeout for connection {kvp.Key}. No auth message received within {AUTH_TIMEOUT}s.");
                        conn.Disconnect();
                    }
                    toRemove ??= new List<int>();
                    toRemove.Add(kvp.Key);
                }
            }

            if (toRemove != null)
            {
                foreach (int id in toRemove)
                {
                    _authConnectionTimes.Remove(id);
                }
            }
        }

        public override void OnStopServer()
        {
            // Pairs with the registration in OnStartServer and runs before the stop event and the
            // base shutdown.
            NetworkServer.UnregisterHandler<SteamAuthRequestMessage>();

            OnServerStoppedAction?.Invoke();
            
            base.OnStopServer();
        }

        /// <summary>
        /// Registers client handlers for the server version message and the auth reply. The auth
        /// reply handler passes requireAuthentication false because it arrives before
        /// authentication completes.
        /// </summary>
        public override void OnStartClient()
        {
            Debug.Log("[YapNetworkManager] Client started");
            base.OnStartClient();

            // Register the ServerVersionMessage handler on the client
            NetworkClient.RegisterHandler<ServerVersionMessage>(OnServerVersionReceived);

            // Always register SteamAuthResponseMessage handler on client
            NetworkClient.RegisterHandler<SteamAuthResponseMessage>(OnSteamAuthResponseMessage, false);

            OnClientStartedAction?.Invoke();
        }

        /// <summary>
        /// Disposes the Steam auth ticket only when a SteamController service exists. It then
        /// removes both handlers registered in OnStartClient before subscribers and the base stop
        /// run.
        /// </summary>
        public override void OnStopClient()
        {
            // Dispose of Steam authentication ticket when disconnecting from lobby/server
            if (Service.Get(out SteamController steamController))
            {
                steamController.DisposeAuthTicket();
            }

            // Unregister the handler to prevent registration errors
            NetworkClient.UnregisterHandler<ServerVersionMessage>();
            NetworkClient.UnregisterHandler<SteamAuthResponseMessage>();

            OnClientStoppedAction?.Invoke();

            base.OnStopClient();
            Debug.Log("[YapNetworkManager] Client stopped");
        }

        /// <summary>
        /// The transport type decides the path. Over FizzySteamworks the client stays not-ready
        /// until OnSteamAuthResponseMessage reports success. Any other transport readies and adds a
        /// player at once. In both cases the connected event fires immediately, before
        /// authentication finishes.
        /// </summary>
        public override void OnClientConnect()
        {
            if (transport is FizzySteamworks)
            {
                // Steam connection is pending/active, so we should NOT call Ready() or AddPlayer() yet.
                // Instead, send Steam authentication message. We will become ready after server accepts.
                Debug.Log("[YapNetworkManager] Client connected to server via Steam, starting Steam auth handshake");
                // SendSteamAuthTicket is async void, so this call returns before the ticket has
                // been obtained or sent.
                SendSteamAuthTicket();
            }
            else
            {
                // Bypass Steam auth for non-Steam transports
                Debug.Log($"[YapNetworkManager] Client connected to server via non-Steam transport ({transport.GetType().Name}). Bypassing Steam auth.");
                NetworkClient.Ready();
                // Adds a player only when autoCreatePlayer is set and no local player exists yet,
                // so a second AddPlayer is avoided.
                if (autoCreatePlayer && NetworkClient.localPlayer == null)
                {
                    NetworkClient.AddPlayer();
                }
            }

            OnClientConnectedToServerAction?.Invoke(NetworkClient.connection);
        }

        /// <summary>
        /// Every path except a successful send ends in NetworkClient.Disconnect. That covers a
        /// missing SteamController, a null ticket, a failed id lookup, or an id string that does
        /// not parse as a ulong.
        /// </summary>
        private async void SendSteamAuthTicket()
        {
            if (Service.Get(out SteamController steamController))
            {
                Debug.Log("[YapNetworkManager] Requesting Steam auth ticket from SteamController...");
                byte[] ticket = await steamController.GetAuthTicket();
                string steamIdStr = string.Empty;
                bool tryGetIdSuccess = steamController.TryGetSteamIdString(out steamIdStr);

                if (ticket != null && tryGetIdSuccess)
                {
                    // The message carries the Steam id as a ulong. If the string does not parse,
                    // control falls through to the warning and disconnect at the end.
                    if (ulong.TryParse(steamIdStr, out ulong steamIdValue))
                    {
                        Debug.Log($"[YapNetworkManager] Sending SteamAuthRequestMessage to server (SteamID: {steamIdValue}, Ticket Size: {ticket.Length} bytes)");
                        NetworkClient.Send(new SteamAuthRequestMessage
                        {
                            ticketData = ticket,
                            steamId = steamIdValue
                        });
                        return; // Await server response
                    }
                }
                else
                {
                    Debug.LogError($"[YapNetworkManager] Failed to get Steam auth ticket or SteamID. Ticket: {(ticket != null ? "Valid" : "Null")}, ID: {steamIdStr}");
                }
            }
            else
            {
                Debug.LogError("[YapNetworkManager] SteamController not found during SendSteamAuthTicket");
            }

            // Failed to initiate Auth, disconnect client
            Debug.LogWarning("[YapNetworkManager] Failed to initiate Steam auth, disconnecting");
            NetworkClient.Disconnect();
        }

        /// <summary>
        /// On success, the client calls Ready only if it is not already ready, then adds a player
        /// when autoCreatePlayer is set and none exists. On rejection, it may record a kick and
        /// then disconnects.
        /// </summary>
        private void OnSteamAuthResponseMessage(SteamAuthResponseMessage msg)
        {
            if (msg.success)
            {
                Debug.Log("[YapNetworkManager] Steam authentication confirmed by server. Becoming READY.");
                
                // Mark as ready to receive objects/spawn
                if (!NetworkClient.ready)
                {
                    NetworkClient.Ready();
                }

                // Now that we are authenticated, spawn the player instance
                if (autoCreatePlayer && NetworkClient.localPlayer == null)
                {
                    NetworkClient.AddPlayer();
                    return;
                }
            }
            else
            {
                Debug.LogError($"[YapNetworkManager] Steam authentication rejected by server: {msg.message}");
                // The match ignores case. Example: the blacklist rejection text contains "kicked",
                // so it sets the flag, while the lobby-membership rejection text does not.
                if (!string.IsNullOrEmpty(msg.message) && msg.message.IndexOf("kicked", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _wasKickedFromLobby = true;
                }
                NetworkClient.Disconnect();
            }
        }

        /// <summary>
        /// Runs checks in a fixed order and answers each path with a SteamAuthResponseMessage. The
        /// order is blacklist, local host bypass, then asynchronous ticket validation whose
        /// callback checks lobby membership and, for non-public lobbies, friendship. Only the
        /// local-host path and the fully passed callback set isAuthenticated, which
        /// OnServerAddPlayer requires over Steam. Each rejection sends its reason and disconnects
        /// one second later through DelayedDisconnect, leaving time for the reply to go out.
        /// </summary>
        private void OnSteamAuthRequestMessage(NetworkConnectionToClient conn, SteamAuthRequestMessage msg)
        {
            Debug.Log($"[YapNetworkManager] Received Steam auth request from client. Claimed SteamID: {msg.steamId}, Connection Address: {conn.address}");

            // Received auth request from client. Remove connection from pending enforcement timeout list.
            _authConnectionTimes.Remove(conn.connectionId);

            if (Service.Get(out SteamController steamController))
            {
                // 0. Check Kick Blacklist
                if (IsKickBlacklisted(msg.steamId))
                {
                    // Rejects on the claimed id alone, before any ticket validation.
                    Debug.LogWarning($"[YapNetworkManager] Rejecting blacklisted Steam ID {msg.steamId} (was kicked from this lobby).");
                    conn.Send(new SteamAuthResponseMessage
                    {
                        success = false,
                        message = "You were kicked from this lobby and cannot rejoin."
                    });
                    StartCoroutine(DelayedDisconnect(conn, 1.0f));
                    return;
                }

                // 1. Check and authenticate Steam connection
                // Allow Local Host Connection automatically (Host might not be in Steam matchmaking lobby)
                // Secure the local host check to prevent forged connections claiming to be local host
                if (conn is LocalConnectionToClient)
                {
                    // Only the first local connection is accepted. OnServerDisconnect resets the
                    // flag when that local connection leaves, so a later local connection can
                    // authenticate again.
                    if (!_localHostAuthenticated)
                    {
                        Debug.Log("[YapNetworkManager] Local host connection bypassed secondary security checks.");
                        _localHostAuthenticated = true;

                        // Mark connection as fully authenticated locally
                        conn.isAuthenticated = true;

                        conn.Send(new SteamAuthResponseMessage
                        {
                            success = true
                        });
                        return;
                    }
                    else
                    {
                        Debug.LogWarning("[YapNetworkManager] Security Violation: Multiple local host connections detected! Rejecting.");
                        conn.Send(new SteamAuthResponseMessage
                        {
                            success = false,
                            message = "Multiple local connections not allowed."
                        });
                        StartCoroutine(DelayedDisconnect(conn, 1.0f));
                        return;
                    }
                }

                Debug.Log($"[YapNetworkManager] Beginning Steam auth session for {msg.steamId}...");
                // The callback runs when Steam reports the validation result. Until then the
                // connection is neither authenticated nor on the timeout list.
                steamController.BeginAuthSession(msg.ticketData, msg.steamId, response =>
                {
                    // Response 0 counts as success. Any other code rejects the client, and the
                    // code is included in the message text.
                    if (response == 0) // OK
                    {
                        // Steam authentication passed, now refresh Steam lobby data and check lobby membership
                        Debug.Log($"[YapNetworkManager] Steam session ticket SUCCESSFULLY verified for {msg.steamId}. Proceeding to secondary checks.");

                        // Refresh lobby data from Steam servers to ensure we are not working with stale members list
                        steamController.RequestLobbyData();

                        // 2. Check if user is in the Steam Lobby
                        if (!steamController.IsUserInLobby(msg.steamId))
                        {
                            Debug.LogWarning($"[YapNetworkManager] Security Violation: Client {msg.steamId} is NOT in the Steam lobby. Rejecting connection.");
                            conn.Send(new SteamAuthResponseMessage
                            {
                                success = false,
                                message = "You must be in the Steam lobby to join this game."
                            });
                            StartCoroutine(DelayedDisconnect(conn, 1.0f));
                            return;
                        }
                        
                        Debug.Log($"[YapNetworkManager] Lobby membership check for {msg.steamId}: PASSED");

                        // 3. Public vs Friends Only Filter
                        var lobbyType = steamController.GetLobbyType();
                        // Any lobby type other than Public, not only a friends-only one, requires
                        // the client to be on the host's friends list.
                        if (lobbyType != SteamLobbyType.Public)
                        {
                            // Verify friendship status
                            if (!steamController.IsFriend(msg.steamId))
                            {
                                Debug.LogWarning($"[YapNetworkManager] Security Violation: Client {msg.steamId} is NOT a friend of the host and the lobby is {lobbyType}. Rejecting connection.");
                                conn.Send(new SteamAuthResponseMessage
                                {
                                    success = false,
                                    message = $"This lobby is {lobbyType} and you are not on the host's friends list."
                                });
                                StartCoroutine(DelayedDisconnect(conn, 1.0f));
                                return;
                            }
                            
                            Debug.Log($"[YapNetworkManager] Friendship check for {msg.steamId}: PASSED");
                        }

                        // 4. All checks passed!
                        Debug.Log($"[YapNetworkManager] All security checks PASSED for {msg.steamId}. Access GRANTED.");

                        // Mark connection as fully authenticated
                        conn.isAuthenticated = true;

                        // Send success back to client
                        conn.Send(new SteamAuthResponseMessage
                        {
                            success = true
                        });
                    }
                    else
                    {
                        Debug.LogWarning($"[YapNetworkManager] Steam session ticket verification FAILED for {msg.steamId}. Response code: {response}. Disconnecting client.");
                        conn.Send(new SteamAuthResponseMessage
                        {
                            success = false,
                            message = $"Steam authentication failed: {response}"
                        });
                        StartCoroutine(DelayedDisconnect(conn, 1.0f));
                    }
                });
            }
            else
            {
                // Without a SteamController every request is rejected, including the local host's,
                // because the bypass sits inside the branch above.
                Debug.LogError("[YapNetworkManager] SteamController missing on server during auth request!");
                conn.Send(new SteamAuthResponseMessage
                {
                    success = false,
                    message = "Server internal error (SteamController missing)"
                });
                StartCoroutine(DelayedDisconnect(conn, 1.0f));
            }
        }

        /// <summary>
        /// Runs as a coroutine on this manager, so it stops without disconnecting if the manager is
        /// disabled or destroyed before the delay ends.
        /// </summary>
        private System.Collections.IEnumerator DelayedDisconnect(NetworkConnectionToClient conn, float delay)
        {
            yield return new WaitForSeconds(delay);
            conn.Disconnect();
        }

        /// <summary>
        /// Adding an id twice has no effect because the set ignores duplicates. Clients already
        /// connected are not disconnected here; the set is only consulted on the next auth request.
        /// </summary>
        [Server]
        public void AddToKickBlacklist(ulong steamId)
        {
            _kickBlacklist.Add(steamId);
            Debug.Log($"[YapNetworkManager] Added Steam ID {steamId} to kick blacklist.");
        }

        [Server]
        public bool IsKickBlacklisted(ulong steamId)
        {
            return _kickBlacklist.Contains(steamId);
        }

        /// <summary>
        /// Raises the event while NetworkClient.connection is still set, before the base handler
        /// runs.
        /// </summary>
        public override void OnClientDisconnect()
        {
            Debug.Log("[YapNetworkManager] Client disconnected from server");
            OnClientDisconnectedAction?.Invoke(NetworkClient.connection);
            
            base.OnClientDisconnect();
        }

        /// <summary>
        /// Over Steam, an AddPlayer from an unauthenticated connection is ignored without a reply
        /// or disconnect, and GameManager is not notified. Otherwise GameManager hears of the
        /// connection even when autoCreatePlayer is off and no pawn is spawned.
        /// </summary>
        public override void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            // Enforce authentication gate when using Steam transport
            if (transport is FizzySteamworks && !conn.isAuthenticated)
            {
                Debug.LogWarning($"[YapNetworkManager] Client {conn.connectionId} attempted to AddPlayer before Steam authentication was complete! Rejecting request.");
                return;
            }

            if (autoCreatePlayer)
            {
                SpawnPlayerPrefab(conn);
            }

            GameManager.Instance.NotifyPlayerConnected(conn);
        }

        /// <summary>
        /// Uses the manager's start position when one exists, else the prefab's own transform. The
        /// name gains the connection id, for example "Player [connId=3]". GameManager is told of
        /// the spawn only if the prefab root has a Pawn component.
        /// </summary>
        public void SpawnPlayerPrefab(NetworkConnectionToClient conn)
        {
            Transform startPos = GetStartPosition();
            GameObject player = startPos != null
                ? Instantiate(playerPrefab, startPos.position, startPos.rotation)
                : Instantiate(playerPrefab);

            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            // Makes the object this connection's player and spawns it for clients before
            // GameManager is notified.
            NetworkServer.AddPlayerForConnection(conn, player);

            Pawn playerPawn = player.GetComponent<Pawn>();
            if (playerPawn != null)
            {
                GameManager.Instance.NotifyPlayerSpawned(playerPawn);
            }
        }

        /// <summary>
        /// Clears the local-host flag and any pending timeout entry for this connection before
        /// notifying listeners and running the base handler.
        /// </summary>
        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            // Reset LocalHost authentication flag if our local loopback client disconnects
            if (conn is LocalConnectionToClient)
            {
                _localHostAuthenticated = false;
            }

            // Remove connection from any pending enforcement timeout list
            _authConnectionTimes.Remove(conn.connectionId);

            // End the Steam auth session for this connection
            if (Service.Get(out SteamController steamController) && ulong.TryParse(conn.address, out ulong steamIdProxy))
            {
                // The connection address is treated as a Steam id. An address that does not parse
                // as a ulong skips ending an auth session.
                steamController.EndAuthSession(steamIdProxy);
            }

            // GameManager and subscribers are notified on every disconnect, including connections
            // that never authenticated.
            GameManager.Instance.NotifyPlayerDisconnected(conn);
            OnClientDisconnectedFromServerAction?.Invoke(conn);

            base.OnServerDisconnect(conn);
        }

        /// <summary>
        /// The order matters. The optional plugin check can disconnect before anything is recorded.
        /// Remote Steam connections then get a timeout entry, and every accepted connection
        /// receives the server version.
        /// </summary>
        public override void OnServerConnect(NetworkConnectionToClient conn)
        {
            base.OnServerConnect(conn);

            // Check for custom authentication
            if (ConnectionAuthCheck != null)
            {
                bool authenticated = ConnectionAuthCheck(conn);
                if (!authenticated)
                {
                    Debug.LogWarning($"[YapNetworkManager] Connection rejected by AuthCheck for connection {conn.connectionId}.");
                    conn.Disconnect();
                    return;
                }
            }

            // Legitimate connections trigger asynchronous auth requests within ~1-2 seconds.
            // Enforce a 10s handshake timeout for Steam/Remote clients to kill ghost connections.
            if (transport is FizzySteamworks && !(conn is LocalConnectionToClient))
            {
                // Local connections get no timeout entry. They still authenticate through the
                // local host bypass in the request handler.
                _authConnectionTimes[conn.connectionId] = Time.time;
            }

            Debug.Log($"[YapNetworkManager] Client connected on server: {conn.address}, ID: {conn.connectionId}");
            
            // Send version message to client
            var versionMessage = new ServerVersionMessage { serverVersion = Application.version };
            // Sent to each accepted connection before authentication. The client compares it in
            // OnServerVersionReceived.
            conn.Send(versionMessage);

            OnClientConnectedOnServerAction?.Invoke(conn);
        }

        public override void OnStartHost()
        {
            base.OnStartHost();
            Debug.Log("[YapNetworkManager] Host started");
            OnHostStartedAction?.Invoke();
        }

        public override void OnStopHost()
        {
            Debug.Log("[YapNetworkManager] Host stopped");
            OnHostStoppedAction?.Invoke();
            
            base.OnStopHost();
        }

        public override void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling)
        {
            base.OnClientChangeScene(newSceneName, sceneOperation, customHandling);
        }

        /// <summary>
        /// This overload sets localScale to one, replacing any scale on the prefab's root.
        /// </summary>
        [Server]
        public NetworkIdentity SpawnNetworkPrefab(NetworkIdentity prefab, Vector3 position, Quaternion rotation, bool trackSpawnedObject = true)
        {
            return SpawnNetworkPrefab(prefab, position, rotation, Vector3.one, trackSpawnedObject);
        }

        /// <summary>
        /// Returns null without spawning when the prefab is null or no server is active. Scale is
        /// applied after instantiation. If the clone has no NetworkIdentity, it is destroyed and
        /// null is returned.
        /// </summary>
        [Server]
        public NetworkIdentity SpawnNetworkPrefab(NetworkIdentity prefab, Vector3 position, Quaternion rotation, Vector3 scale, bool trackSpawnedObject = true)
        {
            if (prefab == null || !NetworkServer.active)
            {
                return null;
            }

            GameObject spawnedObject = Instantiate(prefab.gameObject, position, rotation);
            spawnedObject.transform.localScale = scale;
            
            NetworkIdentity spawnedIdentity = spawnedObject.GetComponent<NetworkIdentity>();
            // serverOnly is forced off before Spawn, so the object is sent to clients even if the
            // prefab had the flag set.
            if (spawnedIdentity != null)
            {
                // Make sure the object isn't server-only
                spawnedIdentity.serverOnly = false;
                NetworkServer.Spawn(spawnedObject);

                if (trackSpawnedObject)
                {
                    // Registered only after Spawn. Passing trackSpawnedObject as false leaves it
                    // out of SpawnedObjectTracker.
                    SpawnedObjectTracker.RegisterObject(spawnedObject);
                }
                return spawnedIdentity;
            }
            
            Destroy(spawnedObject);
            return null;
        }

        /// <summary>
        /// Compares only the text after the last '-'. Example: "1.2-b47" and "1.3-b47" both yield
        /// "b47" and count as matching. A version with no '-' is compared whole.
        /// </summary>
        private void OnServerVersionReceived(ServerVersionMessage message)
        {
            string clientLabel = Application.version.Split('-')[^1];
            string serverLabel = message.serverVersion.Split('-')[^1];

            Debug.Log($"[YapNetworkManager] Version check - Client: {clientLabel}, Server: {serverLabel}");
            
            if (clientLabel != serverLabel)
            {
                Debug.LogWarning($"[YapNetworkManager] Version mismatch detected! Client: {clientLabel}, Server: {serverLabel}");
                HandleVersionMismatch();
            }
        }

        /// <summary>
        /// Sets the static flag first, so it survives the disconnect, then raises the event and
        /// starts the coroutine that ends the connection.
        /// </summary>
        private void HandleVersionMismatch()
        {
            _hasVersionMismatch = true;
            
            Debug.Log("[YapNetworkManager] Triggering version mismatch event");
            
            // Event to trigger player removal and notification
            OnVersionMismatchAction?.Invoke();
            
            // Wait for player to be removed and then send message
            StartCoroutine(HandleVersionMismatchCoroutine());
        }

        /// <summary>
        /// Waits up to 5 seconds of frame time for a local pawn, which is about 300 frames at 60
        /// fps. If a pawn exists and the client is still connected, it asks UIManager to send the
        /// mismatch message and waits 1 second. It then disconnects if still connected.
        /// </summary>
        private IEnumerator HandleVersionMismatchCoroutine()
        {
            float timeout = 5.0f;
            float elapsed = 0f;
            
            while (Pawn.LocalInstance == null && elapsed < timeout)
            {
                yield return null;
                elapsed += Time.deltaTime;
            }
            
            // If we have a local pawn, send the version mismatch message
            if (Pawn.LocalInstance != null && NetworkClient.isConnected)
            {
                // Send version mismatch message to lobby for this player
                if (UIManager.Instance != null)
                {
                    UIManager.Instance.SendVersionMismatchMessage(Pawn.LocalInstance.PlayerNetId);
                }
                
                // Wait for message to be processed
                yield return new WaitForSeconds(1f);
            }
            
            // Disconnect the client
            if (NetworkClient.isConnected)
            {
                NetworkClient.Disconnect();
            }
        }

        /// <summary>
        /// Read-and-reset: the first call after a mismatch returns true, and later calls return
        /// false until another mismatch.
        /// </summary>
        public static bool CheckAndClearVersionMismatch()
        {
            bool hadMismatch = _hasVersionMismatch;
            _hasVersionMismatch = false;
            return hadMismatch;
        }

        /// <summary>
        /// Uses the same read-and-reset pattern for the kick flag set in
        /// OnSteamAuthResponseMessage.
        /// </summary>
        public static bool CheckAndClearWasKickedFromLobby()
        {
            bool wasKicked = _wasKickedFromLobby;
            _wasKickedFromLobby = false;
            return wasKicked;
        }
    }
}
