// A stand-in for Photon: RoomInfo (a room as the lobby lists it) and Room (the room the client is in).
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.StandIn;

namespace Photon.Realtime
{
    /// <summary>A room as the lobby's room list shows it: a snapshot with the properties listed for the lobby.</summary>
    public class RoomInfo
    {
        internal RoomInfo(string name, Hashtable customProperties)
        {
            Name = name;
            CustomProperties = customProperties ?? new Hashtable();
        }

        /// <summary>The room's unique name.</summary>
        public string Name { get; }

        /// <summary>How many players are in the room.</summary>
        public int PlayerCount { get; internal set; }

        /// <summary>The most players the room takes; 0 for no limit.</summary>
        public int MaxPlayers { get; internal set; }

        /// <summary>Whether players may join.</summary>
        public bool IsOpen { get; internal set; } = true;

        /// <summary>Whether the room is listed in the lobby and found by random join.</summary>
        public bool IsVisible { get; internal set; } = true;

        /// <summary>The room's custom properties (in a lobby listing, only those listed for the lobby).</summary>
        public Hashtable CustomProperties { get; }

        /// <summary>In a lobby listing: the room is no longer listed (gone or hidden), and is to be taken off the list.</summary>
        public bool RemovedFromList { get; internal set; }
    }

    /// <summary>A room on the loopback server, as the client in it sees it (the server and client share the object).</summary>
    public class Room : RoomInfo
    {
        /// <summary>The players in the room by actor number.</summary>
        internal readonly SortedDictionary<int, Player> players = new SortedDictionary<int, Player>();

        /// <summary>The keys of the custom properties listed in the lobby; null lists all of them.</summary>
        internal string[] propertiesListedInLobby;

        internal int masterClientId;

        internal int nextActorNumber = 1;

        internal Room(string name, RoomOptions options) : base(name, new Hashtable())
        {
            options = options ?? new RoomOptions();
            MaxPlayers = options.MaxPlayers;
            IsOpen = options.IsOpen;
            IsVisible = options.IsVisible;
            propertiesListedInLobby = options.CustomRoomPropertiesForLobby ?? new string[0];
            if (options.CustomRoomProperties != null)
                LoopbackServer.Merge(CustomProperties, (Hashtable)PhotonPeer.CopyForWire(options.CustomRoomProperties));
        }

        /// <summary>Whether another player may join now.</summary>
        internal bool CanJoin { get { return IsOpen && (MaxPlayers <= 0 || PlayerCount < MaxPlayers); } }

        /// <summary>The player with the actor number, or null.</summary>
        public Player GetPlayer(int id)
        {
            return players.TryGetValue(id, out Player player) ? player : null;
        }

        /// <summary>
        /// Changes some of the room's custom properties (a null value removes the key). The change goes
        /// through the server: next frame every client in the room, this one too, has it and gets
        /// OnRoomPropertiesUpdate. False when the client is not in this room.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0)
                return false;
            return LoopbackServer.SendRoomProperties(this, propertiesToSet);
        }

        /// <summary>The next actor number; numbers are never reused in a room.</summary>
        internal int ReserveActorNumber()
        {
            return nextActorNumber++;
        }

        /// <summary>Adds a player under an actor number from ReserveActorNumber; the first one is the master client.</summary>
        internal void AddPlayer(Player player, int actorNumber)
        {
            player.ActorNumber = actorNumber;
            player.room = this;
            players[player.ActorNumber] = player;
            if (players.Count == 1)
                masterClientId = player.ActorNumber;
            PlayerCount = players.Count;
        }

        /// <summary>Removes a player; if it was the master, the lowest actor number left becomes master (true then).</summary>
        internal bool RemovePlayer(Player player)
        {
            players.Remove(player.ActorNumber);
            player.room = null;
            PlayerCount = players.Count;
            if (masterClientId != player.ActorNumber || players.Count == 0)
                return false;
            masterClientId = players.Keys.First();
            return true;
        }

        /// <summary>A lobby listing of the room, marked removed from the list when it is.</summary>
        internal RoomInfo ToListing(bool removedFromList = false)
        {
            var listed = new Hashtable();
            foreach (KeyValuePair<object, object> pair in CustomProperties) {
                if (propertiesListedInLobby == null || propertiesListedInLobby.Contains(pair.Key as string))
                    listed[pair.Key] = PhotonPeer.CopyForWire(pair.Value);
            }
            return new RoomInfo(Name, listed) { PlayerCount = PlayerCount, MaxPlayers = MaxPlayers, IsOpen = IsOpen, IsVisible = IsVisible, RemovedFromList = removedFromList };
        }

        /// <summary>Whether every expected property matches one that the lobby lists.</summary>
        internal bool MatchesLobbyProperties(Hashtable expected)
        {
            if (expected == null)
                return true;
            Hashtable listed = ToListing().CustomProperties;
            foreach (KeyValuePair<object, object> pair in expected) {
                if (!listed.TryGetValue(pair.Key, out object value) || !Equals(value, pair.Value))
                    return false;
            }
            return true;
        }
    }
}
