// Stand-in for Photon Realtime's rooms and players (Room, Player, FriendInfo, RegionHandler), kept by an in-process voice server.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, string userId)
        {
            ActorNumber = actorNumber;
            UserId = userId;
        }

        public int ActorNumber { get; internal set; }
        public string UserId { get; internal set; }
        public string NickName { get; set; } = string.Empty;
    }

    public class Room
    {
        internal readonly List<LoadBalancingClient> Clients = new List<LoadBalancingClient>();
        internal int NextActorNumber = 1;
        internal int MasterClientId;

        internal Room(string region, string name, RoomOptions options)
        {
            Region = region;
            Name = name;
            Options = options ?? new RoomOptions();
        }

        internal string Region { get; }
        internal string Name { get; }
        internal RoomOptions Options { get; }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
    }

    public class FriendInfo
    {
    }

    public class RegionHandler
    {
        internal RegionHandler(IEnumerable<string> regions)
        {
            Regions = regions.ToList();
        }

        internal List<string> Regions { get; }
        /// <summary>
        /// The best region here is simply the first listed one, with no pinging, while Photon picks
        /// it from the ping times it measures to each region.
        /// </summary>
        internal string BestRegionCode => Regions.FirstOrDefault();
    }

    // The voice server's part, in this process: the rooms that clients create, join and leave.
    internal static class LocalVoiceServer
    {
        internal static readonly string[] Regions = { "local" };

        private static readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>(StringComparer.Ordinal);

        internal static Room Find(string region, string name)
        {
            _rooms.TryGetValue(Key(region, name), out Room room);
            return room;
        }

        internal static Room Create(string region, string name, RoomOptions options)
        {
            Room room = new Room(region, name, options);
            _rooms[Key(region, name)] = room;
            return room;
        }

        internal static void RemoveIfEmpty(Room room)
        {
            if (room.Players.Count == 0 && Find(room.Region, room.Name) == room)
            {
                _rooms.Remove(Key(room.Region, room.Name));
            }
        }

        // Each region is its own cluster, as on Photon's cloud.
        private static string Key(string region, string name)
        {
            return region + "/" + name;
        }
    }
}
