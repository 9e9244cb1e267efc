/*
 * Wraps a Steam manager behind a small controller and runs the game's top-level flow as a
 * byte-keyed state machine built from a ScriptableObject asset. FsmBootstrap keeps one live
 * instance, initialises the asset once and ticks it every frame. YapFsm registers the
 * SteamController as a service, then moves from init through menu or lobby join/creation into game
 * setup, then host or client start, active play, and back through game over or teardown. The
 * states communicate through the asset's runtime flags (_pendingJoin, _isClient, _lobbyId,
 * _steamError), which are written in Steam callbacks and read by later states, so the order in
 * which states run matters.
 */
using System;
using System.Linq;
using BAP.HFSM;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Owns one Steam manager and forwards to it. It adds a few conversions on top: the Steam ID as
    /// a string, lobby metadata written on creation, and a raw lobby type of -1 mapped to Private.
    /// </summary>
    public class SteamController
    {
        public SteamLobbyType DefaultLobbyType { get; set; } = SteamLobbyType.FriendsOnly;
        /// <summary>
        /// Created together with the controller, so every call on one controller goes to the same
        /// manager instance and its lobby and auth state.
        /// </summary>
        private readonly BAP.Steam.SteamManager _manager = new();

        /// <summary>
        /// YapFsm.Tick calls this once per frame through the registered service.
        /// </summary>
        public void Tick() => _manager.Service();
        /// <summary>
        /// Only leaves the lobby. DisposeSteam is the separate call that releases the auth ticket
        /// and the manager.
        /// </summary>
        public void Dispose() => _manager.LeaveLobby();

        public bool IntialiseSteam() => _manager.Initialise();
        public void DisposeSteam()
        {
            // The auth ticket is released before the manager is disposed, while the manager still
            // exists to release it.
            _manager.DisposeAuthTicket();
            _manager.Dispose();
        }

        public string GetSteamName() => _manager.GetSteamName();
        public bool TryGetSteamId(out ulong steamId) => _manager.TryGetSteamId(out steamId);
        /// <summary>
        /// On failure the out value is string.Empty rather than null, so callers that ignore the
        /// return value still get a usable string.
        /// </summary>
        public bool TryGetSteamIdString(out string steamId)
        {
            if (_manager.TryGetSteamId(out var id))
            {
                steamId = id.ToString();
                return true;
            }

            steamId = string.Empty;
            return false;
        }
        public void SetJoinLobbyAction(Action<ulong> action) => _manager.SetJoinLobbyAction(action);
        public void ClearJoinLobbyAction() => _manager.ClearJoinLobbyAction();
        public void SetStatusMenu() => _manager.SetStatus("string_menu");
        public void SetStatusGame() => _manager.SetStatus("string_game");
        /// <summary>
        /// A null or empty launch command counts as no command.
        /// </summary>
        public bool TryGetLaunchCommand(out string command)
        {
            command = _manager.LaunchCommand;
            return !string.IsNullOrEmpty(command);
        }
        public void OpenFriendsOverlay() => _manager.OpenFriendsOverlay();
        
        /// <summary>
        /// If the host Steam ID can't be read, nothing is created and no callback runs. The ID is
        /// captured first so the creation callback can write it into the lobby. For example, an ID
        /// of 42 is stored under "connect" as "42", and clients later read that value in
        /// STATE_GAME_CLIENT.
        /// </summary>
        public void CreateLobby(int maxPlayers, SteamLobbyType lobbyType = SteamLobbyType.FriendsOnly)
        {
            if (_manager.TryGetSteamId(out var hostId)) // Capture host Steam ID
            {
                _manager.CreateLobby(maxPlayers, (int)lobbyType, lobbyId =>
                {
                    _manager.SetLobbyData(lobbyId, "name", _manager.GetSteamName() + "'s Lobby");
                    _manager.SetLobbyData(lobbyId, "status", "YAPPING");
                    _manager.SetLobbyData(lobbyId, "connect", hostId.ToString()); // Set Steam ID correctly
                    // The lobby type is stored as its integer value in text form, read back
                    // through the same cast used on the way in.
                    _manager.SetLobbyData(lobbyId, "lobby_type", ((int)lobbyType).ToString()); // Store lobby type
                });
            }
        }

        public void JoinLobby(ulong lobbyId, Action<ulong> action) => _manager.JoinLobby(lobbyId, action);
        public void LeaveLobby() => _manager.LeaveLobby();
        public void OpenInviteOverlay() => _manager.OpenInviteOverlay();
        public void SetLobbyData(ulong lobbyId, string key, string value) => _manager.SetLobbyData(lobbyId, key, value);
        public void RequestLobbyData() => _manager.RequestLobbyData();
        public bool TryGetLobbyData(string key, out string value) => _manager.TryGetLobbyData(key, out value);
        public bool TryGetLobbyConnectPayload(out string payload) => _manager.TryGetLobbyData("connect", out payload);
        public bool InviteFriendToLobby(ulong steamId) => _manager.InviteFriendToLobby(steamId);
        public int GetLobbyMemberCount() => _manager.GetLobbyMemberCount();
        /// <summary>
        /// This overload uses DefaultLobbyType, which starts as FriendsOnly. YapFsm creates lobbies
        /// through this one.
        /// </summary>
        public void CreateLobby(int maxPlayers) => CreateLobby(maxPlayers, DefaultLobbyType);
        public bool IsUserInLobby(ulong steamId) => _manager.IsUserInLobby(steamId);
        public bool IsLobbyOwner() => _manager.IsLobbyOwner();
        public void RequestKickFromSteamLobby(ulong steamIdToKick) => _manager.RequestKickFromSteamLobby(steamIdToKick);

        public SteamLobbyType GetLobbyType()
        {
            int rawType = _manager.GetLobbyType();
            // Only -1 is special-cased. Any other integer is cast directly with no range check.
            return rawType == -1 ? SteamLobbyType.Private : (SteamLobbyType)rawType;
        }

        public bool IsFriend(ulong steamId) => _manager.IsFriend(steamId);
        public void GetAuthTicket(Action<string> success, Action failure) => _manager.GetAuthTicket(success, failure);
        public async System.Threading.Tasks.Task<byte[]> GetAuthTicket() => await _manager.GetAuthTicket();
        public void BeginAuthSession(byte[] ticketData, ulong steamId, Action<int> callback) => 
            _manager.BeginAuthSession(ticketData, steamId, callback);
        public void EndAuthSession(ulong steamId) => _manager.EndAuthSession(steamId);
        public void DisposeAuthTicket() => _manager.DisposeAuthTicket();

        public bool TryGetConnectLobbyLaunchCommand(out ulong lobbyId)
        {
            return _manager.TryGetConnectLobbyLaunchCommand(out lobbyId);
        }
    }
    
    
    /// <summary>
    /// Keeps one bootstrap alive and drives the assigned state machine asset from Unity's Awake,
    /// Update and quit callbacks.
    /// </summary>
    public class FsmBootstrap : MonoBehaviour
    {
        [SerializeField] StateMachineAsset _fsm;

        void Awake()
        {
            // The search includes inactive objects. An instance whose Awake finds another one
            // removes itself, together with its whole GameObject when it is the only MonoBehaviour
            // there, so the bootstrap that already exists keeps running.
            if (FindObjectsByType<FsmBootstrap>(FindObjectsInactive.Include, FindObjectsSortMode.None).Any(x => x != this))
            {
                DestroyImmediate(GetComponents<MonoBehaviour>().Length == 1 ? gameObject : this);
                return;
            }

            if (!_fsm)
            {
                Debug.LogError("[CoreBootstrap] FSM not assigned");
                // Removing the component stops Update from ticking a null asset.
                DestroyImmediate(this);
                return;
            }

            _fsm.Initialise();
        }

        void Update() => _fsm.Tick();
        void OnApplicationQuit() => _fsm?.Dispose();
    }

    [CreateAssetMenu(menuName = "YAP/FSM", fileName = "YapFsm")]
    public class YapFsm : StateMachineAsset
    {
        [SerializeField] string _bootstrapScene;
        [SerializeField] string _menuScene;
        [SerializeField] string _gameScene;
        [SerializeField] int _maxPlayers;

        /// <summary>
        /// These flags are not saved into the asset. Initialise sets three of them, and the state
        /// behaviours in Build read and write the rest as the machine moves between states.
        /// </summary>
        [NonSerialized] bool _initSteam;
        [NonSerialized] bool _showMenu;
        [NonSerialized] bool _startHost;
        [NonSerialized] bool _pendingJoin;
        [NonSerialized] bool _isClient;
        [NonSerialized] ulong _lobbyId;
        [NonSerialized] bool _steamError;

        /// <summary>
        /// The flags are set and the SteamController is registered before base.Initialise runs, so
        /// Service already holds the controller by then. With all three flags true, the menu is
        /// shown, Play goes through lobby creation, and the host path starts a networked host.
        /// </summary>
        public override void Initialise()
        {
            _initSteam = true;
            _startHost = true;
            _showMenu = true;

            if (_initSteam)
            {
                Service.Register(new SteamController());
            }

            base.Initialise();
        }

        /// <summary>
        /// Ticks only the registered Steam controller, and only when Steam is enabled.
        /// </summary>
        public override void Tick()
        {
            if (_initSteam && Service.Get(out SteamController steam))
            {
                steam.Tick();
            }
        }

        protected override StateMachine Build()
        {
            // State and trigger ids are consecutive bytes starting at 0: STATE_INIT is 0 and
            // STATE_QUIT is 10, while the triggers run from 0 to 8. The two sets overlap
            // numerically but are used in separate roles, and inserting a name shifts every value
            // after it.
            byte STATE_INIT = default;
            byte STATE_MENU = (byte)(STATE_INIT + 1);
            byte STATE_JOIN_LOBBY = (byte)(STATE_MENU + 1);
            byte STATE_CREATE_LOBBY = (byte)(STATE_JOIN_LOBBY + 1);
            byte STATE_GAME_INIT = (byte)(STATE_CREATE_LOBBY + 1);
            byte STATE_GAME_HOST = (byte)(STATE_GAME_INIT + 1);
            byte STATE_GAME_CLIENT = (byte)(STATE_GAME_HOST + 1);
            byte STATE_GAME_ACTIVE = (byte)(STATE_GAME_CLIENT + 1);
            byte STATE_GAME_OVER = (byte)(STATE_GAME_ACTIVE + 1);
            byte STATE_TEARDOWN = (byte)(STATE_GAME_OVER + 1);
            byte STATE_QUIT = (byte)(STATE_TEARDOWN + 1);

            byte TRIGGER_DONE = default;
            byte TRIGGER_JOIN_LOBBY = (byte)(TRIGGER_DONE + 1);
            byte TRIGGER_CREATE_LOBBY = (byte)(TRIGGER_JOIN_LOBBY + 1);
            byte TRIGGER_START_GAME = (byte)(TRIGGER_CREATE_LOBBY + 1);
            byte TRIGGER_START_HOST = (byte)(TRIGGER_START_GAME + 1);
            byte TRIGGER_START_CLIENT = (byte)(TRIGGER_START_HOST + 1);
            byte TRIGGER_GAME_OVER = (byte)(TRIGGER_START_CLIENT + 1);
            byte TRIGGER_END_GAME = (byte)(TRIGGER_GAME_OVER + 1);
            byte TRIGGER_QUIT = (byte)(TRIGGER_END_GAME + 1);

            // Each State call is followed by its behaviours, in the order they are added, and then
            // by the triggers it accepts with their target states.
            return new StateMachine.Builder()
                .State(STATE_INIT)
                .Behaviour(new LogOnEnter(">STATE_INIT"))
                .Behaviour(new ActionOnEnter(() => Debug.Log("[SYSTEM] Shader level: " + SystemInfo.graphicsShaderLevel)))
                .Behaviour(new ComponentActionOnEnter<SceneServiceInstaller>(i => i.InstallServices()))
                .Behaviour(new LoadBanksOnEnter())
                .Behaviour(new InitialiseLocalisationOnEnter())
                .Behaviour(new ActionOnEnter(stateTrigger =>
                {
                    // A failed Steam start is recorded in _steamError for the menu to report. A
                    // launch command that names a lobby stores its id and goes straight to
                    // STATE_JOIN_LOBBY. No controller, a failure, or no command all fire DONE to
                    // the menu.
                    if (Service.Get(out SteamController steam))
                    {
                        _steamError = !steam.IntialiseSteam();
                        if (!_steamError && steam.TryGetConnectLobbyLaunchCommand(out var lobbyId))
                        {
                            _lobbyId = lobbyId;
                            stateTrigger.Fire(TRIGGER_JOIN_LOBBY);
                            return;
                        }
                    }
                    stateTrigger.Fire(TRIGGER_DONE);
                }))
                .Transition(TRIGGER_DONE, STATE_MENU)
                .Transition(TRIGGER_JOIN_LOBBY, STATE_JOIN_LOBBY)
            
                .State(STATE_MENU)
                .Behaviour(new LogOnEnter(">STATE_MENU"))
                .Behaviour(new InitialiseSaveManagerOnEnter())
                .Behaviour(new TransitionOnEnterIf(TRIGGER_START_GAME, () => !_showMenu || _pendingJoin)) // Bypass menu if joining lobby
                .Behaviour(new Prototype.SceneLoadAdditive(_menuScene))
                .Behaviour(new ComponentActionOnEnter<MenuController>((stateTrigger, menu) =>
                {
                    // On a Steam error the method returns before menu.Initialise, so the Play and
                    // Quit callbacks are not set up.
                    if (_steamError)
                    {
                        menu.ShowSteamInitError();
                        return;
                    }

                    if (Service.Get<SteamController>(out var steam))
                    {
                        steam.SetStatusMenu();
                        // Accepting an invite from the menu records the lobby, marks the join as
                        // pending and goes directly to STATE_GAME_INIT, where the pending flag
                        // turns this player into a client.
                        steam.SetJoinLobbyAction(lobbyId =>
                        {
                            _lobbyId = lobbyId;
                            _pendingJoin = true;
                            stateTrigger.Fire(TRIGGER_START_GAME);
                        });
                    }

                    menu.Initialise(new MenuController.Triggers
                    {
                        Play = () => stateTrigger.Fire(_initSteam ? TRIGGER_CREATE_LOBBY : TRIGGER_START_GAME),
                        Quit = () => stateTrigger.Fire(TRIGGER_QUIT),
                    });
                }))
                .Behaviour(new ComponentActionOnExit<MenuController>((stateTrigger, menu) =>
                {
                    menu.Teardown();
                    if (Service.Get<VoiceManager>(out var vm))
                    {
                        // Adds a condition to leaving the menu that holds only once the voice
                        // client is no longer connected.
                        stateTrigger.AddExitInterceptor(() => !vm.Client.IsConnected);
                    }
                }))
                .Transition(TRIGGER_CREATE_LOBBY, STATE_CREATE_LOBBY)
                .Transition(TRIGGER_START_GAME, STATE_GAME_INIT) // Proceed to game state
                .Transition(TRIGGER_QUIT, STATE_QUIT)
            
                .State(STATE_JOIN_LOBBY)
                .Behaviour(new LogOnEnter(">STATE_JOIN_LOBBY"))
                .Behaviour(new InitialiseSaveManagerOnEnter())
                .Behaviour(new ActionOnEnter(stateTrigger =>
                {
                    if (Service.Get<SteamController>(out var steam))
                    {
                        // The joined lobby id passed to the callback is ignored, because _lobbyId
                        // is already set. If no controller is registered, nothing fires and the
                        // machine stays in this state.
                        steam.JoinLobby(_lobbyId, _ =>
                        {
                            _pendingJoin = true;
                            stateTrigger.Fire(TRIGGER_DONE);
                        });
                    }
                }))
                .Transition(TRIGGER_DONE, STATE_GAME_INIT) // Ensure STATE_GAME_INIT for clients
                
                .State(STATE_CREATE_LOBBY)
                .Behaviour(new LogOnEnter(">STATE_CREATE_LOBBY"))
                .Behaviour(new ActionOnEnter(stateTrigger =>
                {
                    // The lobby's creator is always the host. Unlike the menu and in-game
                    // handlers, this join action does not set _pendingJoin, so STATE_GAME_INIT
                    // takes the host path.
                    _isClient = false;
                    
                    if (Service.Get<SteamController>(out var steam))
                    {
                        steam.SetJoinLobbyAction(lobbyId =>
                        {
                            _lobbyId = lobbyId;
                            stateTrigger.Fire(TRIGGER_START_GAME);
                        });
                        
                        steam.CreateLobby(_maxPlayers);
                    }
                }))
                .Transition(TRIGGER_START_GAME, STATE_GAME_INIT)
                
                .State(STATE_GAME_INIT)
                .Behaviour(new LogOnEnter(">STATE_GAME_INIT"))
                .Behaviour(new ActionOnEnter(() =>
                {
                    // A pending join becomes _isClient and is cleared here, so one join leads to
                    // one client start.
                    if (_pendingJoin)
                    {
                        _isClient = true;
                        _pendingJoin = false;
                    }
                    
                    // When the menu is skipped, slot 0 is deleted and then loaded, which gives
                    // every such run a fresh save.
                    if (!_showMenu && Service.Get<SaveManager>(out var saveManager))
                    {
                        saveManager.DeleteSlot(0);
                        saveManager.LoadSlot(0);
                    }
                }))
                .Behaviour(new Prototype.SceneLoadAdditive(_gameScene).SetMode(Prototype.SceneLoadAdditive.Mode.Single))
                .Behaviour(new ComponentActionOnEnter<SceneServiceInstaller>(i => i.InstallServices()))
                .Behaviour(new ComponentActionOnEnter<GameController>((_, game) =>
                {
                    game.InitialiseSettings();
                    // With Steam, the player is named and identified by Steam and uses the Steam
                    // transport. Without it, the device's unique identifier becomes the player id
                    // and TCP is used.
                    if (Service.Get(out SteamController steam))
                    {
                        game.SetPlayerName(steam.GetSteamName());
                        if (steam.TryGetSteamIdString(out var playerId))
                        {
                            game.SetPlayerId(playerId);
                        }
                        
                        game.SetupSteamTransport();
                    }
                    else
                    {
                        var playerId = SystemInfo.deviceUniqueIdentifier;
                        game.SetupTcpTransport();
                        game.SetPlayerId(playerId);
                    }
                }))
                .Behaviour(new TransitionOnEnterIf(TRIGGER_START_CLIENT, () => _isClient))
                .Behaviour(new TransitionOnEnter(TRIGGER_START_HOST))
                .Transition(TRIGGER_START_CLIENT, STATE_GAME_CLIENT)
                .Transition(TRIGGER_START_HOST, STATE_GAME_HOST)
            
                .State(STATE_GAME_HOST)
                .Behaviour(new LogOnEnter(">STATE_GAME_HOST"))
                .Behaviour(new ComponentActionOnEnter<GameController>((_, game) =>
                {
                    // _startHost selects a networked host. When it is false, the game starts
                    // locally instead.
                    if (_startHost)
                    {
                        game.StartHost();
                    }
                    else
                    {
                        game.StartLocal();
                    }
                }))
                .Behaviour(new TransitionOnEnter(TRIGGER_START_GAME))
                .Transition(TRIGGER_START_GAME, STATE_GAME_ACTIVE)
                
                .State(STATE_GAME_CLIENT)
                .Behaviour(new LogOnEnter(">STATE_GAME_CLIENT"))
                .Behaviour(new ComponentActionOnEnter<GameController>((_, game) =>
                {
                    // The payload is the lobby's "connect" value written by CreateLobby, which is
                    // the host's Steam ID. If it can't be read, no client is started, but the
                    // machine still moves to STATE_GAME_ACTIVE.
                    if (Service.Get(out SteamController steam) && steam.TryGetLobbyConnectPayload(out var payload))
                    {
                        game.StartClient(payload);
                    }
                }))
                .Behaviour(new TransitionOnEnter(TRIGGER_START_GAME))
                .Transition(TRIGGER_START_GAME, STATE_GAME_ACTIVE)

                .State(STATE_GAME_ACTIVE)
                .Behaviour(new LogOnEnter(">STATE_GAME_ACTIVE"))
                .Behaviour(new ComponentActionOnEnter<GameController>((stateTrigger, game) =>
                {
                    if (Service.Get(out SteamController steam))
                    {
                        steam.SetStatusGame();
                        // Accepting an invite during play records the lobby and marks the join as
                        // pending, then ends the game. Teardown then keeps the lobby, and
                        // re-entering the menu forwards straight to STATE_GAME_INIT as a client.
                        steam.SetJoinLobbyAction(lobbyId =>
                        {
                            _lobbyId = lobbyId;
                            _pendingJoin = true;
                            stateTrigger.Fire(TRIGGER_END_GAME);
                        });
                        
                        game.SetInviteAction(() => steam.OpenInviteOverlay());
                    }
                    // Disconnect shares the EndGame trigger, so a dropped connection takes the
                    // same path to teardown and back to the menu as quitting the game.
                    game.SetTriggers(stateTrigger, new GameController.Triggers
                    {
                        GameOver = TRIGGER_GAME_OVER,
                        EndGame = TRIGGER_END_GAME,
                        Disconnect = TRIGGER_END_GAME,
                    });
                }))
                .Transition(TRIGGER_GAME_OVER, STATE_GAME_OVER)
                .Transition(TRIGGER_END_GAME, STATE_TEARDOWN)
                

                .State(STATE_GAME_OVER)
                .Behaviour(new LogOnEnter(">STATE_GAME_OVER"))
                .Behaviour(new ComponentActionOnEnter<GameController>(game =>
                {
                    // Game over tears down and unloads the game scene, then returns to
                    // STATE_GAME_INIT, which reloads it. _isClient is not reset on this path, so a
                    // client restarts as a client.
                    game.Teardown();
                }))
                .Behaviour(new Prototype.SceneLoadAdditive(_gameScene).SetMode(Prototype.SceneLoadAdditive.Mode.Unload))
                .Behaviour(new TransitionOnEnter(TRIGGER_DONE))
                .Transition(TRIGGER_DONE, STATE_GAME_INIT)
                
                .State(STATE_TEARDOWN)
                .Behaviour(new LogOnEnter(">STATE_TEARDOWN"))
                .Behaviour(new ComponentActionOnEnter<GameController>(game =>
                {
                    // Clearing the join action first stops a late invite from firing END_GAME in a
                    // state that doesn't handle it. The lobby is kept only when a join is pending,
                    // so that the pending join can continue.
                    if (Service.Get(out SteamController steam))
                    {
                        steam.ClearJoinLobbyAction();
                        if (!_pendingJoin)
                        {
                            steam.LeaveLobby();
                        }
                    }
                    
                    // Resetting this flag makes the next game from the menu start as host unless a
                    // new join is pending.
                    _isClient = false;
                    
                    game.Teardown();
                }))
                .Behaviour(new Prototype.SceneLoadAdditive(_gameScene).SetMode(Prototype.SceneLoadAdditive.Mode.Unload))
                .Behaviour(new TransitionOnEnter(TRIGGER_DONE))
                .Transition(TRIGGER_DONE, STATE_MENU)
                
                .State(STATE_QUIT)
                .Behaviour(new LogOnEnter(">STATE_QUIT"))
                .Behaviour(new ActionOnEnter(Application.Quit))
                .Build();
        }
    }
}
