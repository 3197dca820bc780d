// A stand-in for Photon: Player, one client in a room.
using ExitGames.Client.Photon;
using Photon.StandIn;

namespace Photon.Realtime
{
    /// <summary>
    /// A client in a room: the local one (PhotonNetwork.LocalPlayer, one object for the whole session) or a
    /// remote one (one object per actor, made by the loopback server), so a player works as a dictionary key.
    /// </summary>
    public class Player
    {
        private string nickName;

        /// <summary>The room this player is in, or null.</summary>
        internal Room room;

        internal Player(string nickName, int actorNumber, bool isLocal)
        {
            this.nickName = nickName ?? "";
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        /// <summary>The player's number in its room, from 1; -1 for the local player outside a room.</summary>
        public int ActorNumber { get; internal set; }

        /// <summary>Whether this is the local client's player.</summary>
        public bool IsLocal { get; }

        /// <summary>The name shown to others; set it through PhotonNetwork.NickName for the local player.</summary>
        public string NickName
        {
            get { return nickName; }
            set { nickName = value ?? ""; }
        }

        /// <summary>Whether this player is the master client of its room.</summary>
        public bool IsMasterClient { get { return room != null && room.masterClientId == ActorNumber; } }

        /// <summary>
        /// Whether the player left but may come back. The loopback keeps no inactive players (a player who
        /// leaves is gone at once), so this is false.
        /// </summary>
        public bool IsInactive { get { return false; } }

        /// <summary>The player's custom properties as this client knows them.</summary>
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// Changes some of the player's custom properties (a null value removes the key). Outside a room the
        /// local player's are set at once. In a room the change goes through the server: next frame every
        /// client, this one too, has it and gets OnPlayerPropertiesUpdate. False when it cannot be sent.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0)
                return false;
            if (IsLocal && room == null) {
                LoopbackServer.Merge(CustomProperties, (Hashtable)PhotonPeer.CopyForWire(propertiesToSet));
                return true;
            }
            return LoopbackServer.SendPlayerProperties(this, propertiesToSet);
        }
    }
}
