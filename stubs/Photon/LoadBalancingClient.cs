// Stand-in for Photon Realtime's client (LoadBalancingClient, Photon.Realtime).
// No voice server is reached: connecting and matchmaking are answered by the in-process LocalVoiceServer.
// Operations are queued and their callbacks fire from Service(), as the real client does on a later frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Photon.Realtime
{
    public class LoadBalancingClient
    {
        private readonly List<object> _callbackTargets = new List<object>();
        private readonly List<Action> _pending = new List<Action>();
        private AppSettings _settings;

        public LoadBalancingClient()
        {
            LocalPlayer = new Player(-1, null);
        }

        public ClientState State { get; private set; } = ClientState.PeerCreated;
        public bool IsConnected => State != ClientState.PeerCreated && State != ClientState.Disconnected;
        public bool InRoom => State == ClientState.Joined && CurrentRoom != null;
        public string UserId { get; set; }
        public AuthenticationValues AuthValues { get; set; }
        public string CloudRegion { get; private set; }
        public Player LocalPlayer { get; private set; }
        public Room CurrentRoom { get; private set; }

        public void AddCallbackTarget(object target)
        {
            if (target != null && !_callbackTargets.Contains(target))
            {
                _callbackTargets.Add(target);
            }
        }

        public void RemoveCallbackTarget(object target)
        {
            _callbackTargets.Remove(target);
        }

        public bool ConnectUsingSettings(AppSettings appSettings)
        {
            if (appSettings == null || IsConnected)
            {
                return false;
            }

            _settings = new AppSettings();
            appSettings.CopyTo(_settings);
            State = ClientState.ConnectingToNameServer;
            _pending.Add(CompleteConnect);
            return true;
        }

        public bool OpJoinOrCreateRoom(EnterRoomParams enterRoomParams)
        {
            if (State != ClientState.ConnectedToMasterServer || enterRoomParams == null)
            {
                return false;
            }

            string roomName = string.IsNullOrEmpty(enterRoomParams.RoomName) ? Guid.NewGuid().ToString() : enterRoomParams.RoomName;
            RoomOptions options = enterRoomParams.RoomOptions;
            State = ClientState.Joining;
            _pending.Add(() => CompleteJoin(roomName, options, true));
            return true;
        }

        public bool OpRejoinRoom(string roomName)
        {
            if (State != ClientState.ConnectedToMasterServer || string.IsNullOrEmpty(roomName))
            {
                return false;
            }

            State = ClientState.Joining;
            _pending.Add(() => CompleteJoin(roomName, null, false));
            return true;
        }

        /// <summary>
        /// becomeInactive is ignored and the player is always removed. Photon, by contrast, can
        /// keep them as an inactive actor when the room's player time-to-live allows it.
        /// </summary>
        public bool OpLeaveRoom(bool becomeInactive)
        {
            if (!InRoom)
            {
                return false;
            }

            State = ClientState.Leaving;
            _pending.Add(CompleteLeave);
            return true;
        }

        public void Disconnect()
        {
            if (!IsConnected || State == ClientState.Disconnecting)
            {
                return;
            }

            State = ClientState.Disconnecting;
            _pending.Clear();
            _pending.Add(() => CompleteDisconnect(DisconnectCause.DisconnectByClientLogic));
        }

        // The connection is gone at once (its owner is destroyed): the server drops the player, and no callbacks follow.
        internal void DropConnection()
        {
            _pending.Clear();
            LeaveCurrentRoom();
            State = ClientState.Disconnected;
        }

        public void Service()
        {
            // Operations that callbacks queue during a round run in the next round of the same
            // call, up to 16 rounds. Anything queued after the last round waits for the next
            // Service call.
            for (int round = 0; round < 16 && _pending.Count > 0; round++)
            {
                Action[] operations = _pending.ToArray();
                _pending.Clear();
                foreach (Action operation in operations)
                {
                    operation();
                }
            }
        }

        private void CompleteConnect()
        {
            State = ClientState.ConnectedToNameServer;
            ForEach<IConnectionCallbacks>(c => c.OnConnected());

            string region = _settings.FixedRegion;
            if (string.IsNullOrEmpty(region))
            {
                RegionHandler regionHandler = new RegionHandler(LocalVoiceServer.Regions);
                ForEach<IConnectionCallbacks>(c => c.OnRegionListReceived(regionHandler));
                region = regionHandler.BestRegionCode;
            }

            if (State != ClientState.ConnectedToNameServer)
            {
                return;
            }

            CloudRegion = region;
            if (string.IsNullOrEmpty(UserId))
            {
                UserId = !string.IsNullOrEmpty(AuthValues?.UserId) ? AuthValues.UserId : Guid.NewGuid().ToString();
            }

            LocalPlayer.UserId = UserId;
            State = ClientState.ConnectedToMasterServer;
            ForEach<IConnectionCallbacks>(c => c.OnConnectedToMaster());
        }

        private void CompleteJoin(string roomName, RoomOptions options, bool createIfMissing)
        {
            Room room = LocalVoiceServer.Find(CloudRegion, roomName);
            bool created = false;

            if (room == null && !createIfMissing)
            {
                FailJoin(ErrorCode.GameDoesNotExist, "Game does not exist");
                return;
            }

            if (!createIfMissing)
            {
                // Players who leave are not kept as inactive, so there is nobody to rejoin as.
                FailJoin(ErrorCode.JoinFailedWithRejoinerNotFound, "Rejoin failed: no inactive actor with this user id");
                return;
            }

            // No player limit and no open or visible flag is checked. Photon's server, by
            // contrast, refuses a join into a full or closed room.
            if (room != null && room.Players.Values.Any(p => p.UserId == UserId))
            {
                FailJoin(ErrorCode.JoinFailedPeerAlreadyJoined, "Peer with this user id already joined");
                return;
            }

            if (room == null)
            {
                room = LocalVoiceServer.Create(CloudRegion, roomName, options);
                created = true;
            }

            LocalPlayer = new Player(room.NextActorNumber++, UserId) { NickName = LocalPlayer.NickName };
            room.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            if (room.Players.Count == 1)
            {
                room.MasterClientId = LocalPlayer.ActorNumber;
            }

            List<LoadBalancingClient> others = room.Clients.ToList();
            room.Clients.Add(this);
            CurrentRoom = room;
            State = ClientState.Joined;

            if (created)
            {
                ForEach<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            }

            ForEach<IMatchmakingCallbacks>(c => c.OnJoinedRoom());

            Player joined = LocalPlayer;
            foreach (LoadBalancingClient other in others)
            {
                other.ForEach<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(joined));
            }
        }

        private void FailJoin(short returnCode, string message)
        {
            State = ClientState.ConnectedToMasterServer;
            ForEach<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(returnCode, message));
        }

        private void CompleteLeave()
        {
            LeaveCurrentRoom();
            State = ClientState.ConnectingToMasterServer;
            ForEach<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            State = ClientState.ConnectedToMasterServer;
            ForEach<IConnectionCallbacks>(c => c.OnConnectedToMaster());
        }

        private void CompleteDisconnect(DisconnectCause cause)
        {
            bool wasInRoom = CurrentRoom != null;
            LeaveCurrentRoom();
            State = ClientState.Disconnected;

            if (wasInRoom)
            {
                ForEach<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            }

            ForEach<IConnectionCallbacks>(c => c.OnDisconnected(cause));
        }

        private void LeaveCurrentRoom()
        {
            Room room = CurrentRoom;
            if (room == null)
            {
                return;
            }

            Player leaving = LocalPlayer;
            room.Players.Remove(leaving.ActorNumber);
            room.Clients.Remove(this);
            CurrentRoom = null;

            Player newMaster = null;
            if (room.MasterClientId == leaving.ActorNumber && room.Players.Count > 0)
            {
                room.MasterClientId = room.Players.Keys.Min();
                newMaster = room.Players[room.MasterClientId];
            }

            foreach (LoadBalancingClient other in room.Clients.ToList())
            {
                other.ForEach<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(leaving));
                if (newMaster != null)
                {
                    other.ForEach<IInRoomCallbacks>(c => c.OnMasterClientSwitched(newMaster));
                }
            }

            LocalVoiceServer.RemoveIfEmpty(room);
        }

        private void ForEach<T>(Action<T> callback) where T : class
        {
            foreach (object target in _callbackTargets.ToArray())
            {
                if (target is T typed)
                {
                    callback(typed);
                }
            }
        }
    }
}
