// A stand-in for Photon: RoomOptions and TypedLobby, the arguments of room creation.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>The settings of a room to create.</summary>
    public class RoomOptions
    {
        /// <summary>The most players the room takes; 0 for no limit.</summary>
        public int MaxPlayers { get; set; }

        /// <summary>Whether the room is listed in the lobby and found by random join.</summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>Whether players may join.</summary>
        public bool IsOpen { get; set; } = true;

        /// <summary>Whether a leaving player's objects are removed; the loopback always removes them.</summary>
        public bool CleanupCacheOnLeave { get; set; } = true;

        /// <summary>Whether players' user ids are shown to others; held only.</summary>
        public bool PublishUserId { get; set; }

        /// <summary>The room's first custom properties.</summary>
        public Hashtable CustomRoomProperties { get; set; }

        /// <summary>The keys of the custom properties that the lobby lists and random join filters on.</summary>
        public string[] CustomRoomPropertiesForLobby { get; set; } = new string[0];
    }

    /// <summary>A lobby; the loopback has only the default one.</summary>
    public class TypedLobby
    {
        /// <summary>The default lobby.</summary>
        public static readonly TypedLobby Default = new TypedLobby();
    }
}
