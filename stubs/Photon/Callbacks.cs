// A stand-in for Photon: the callback interfaces that PhotonNetwork.AddCallbackTarget registers.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>Callbacks about the connection.</summary>
    public interface IConnectionCallbacks
    {
        /// <summary>The client reached the master server and may use lobbies and rooms.</summary>
        void OnConnectedToMaster();

        /// <summary>The client was disconnected, with the cause.</summary>
        void OnDisconnected(DisconnectCause cause);
    }

    /// <summary>Callbacks about the lobby.</summary>
    public interface ILobbyCallbacks
    {
        /// <summary>The client is in the lobby; the room list follows.</summary>
        void OnJoinedLobby();

        /// <summary>The rooms in the lobby. The loopback sends the whole list each time.</summary>
        void OnRoomListUpdate(List<RoomInfo> roomList);
    }

    /// <summary>Callbacks about creating, joining and leaving rooms.</summary>
    public interface IMatchmakingCallbacks
    {
        /// <summary>This client created the room (OnJoinedRoom follows).</summary>
        void OnCreatedRoom();

        /// <summary>Creating a room failed (e.g. the name is taken).</summary>
        void OnCreateRoomFailed(short returnCode, string message);

        /// <summary>The client entered a room.</summary>
        void OnJoinedRoom();

        /// <summary>Joining a named room failed (missing, closed or full).</summary>
        void OnJoinRoomFailed(short returnCode, string message);

        /// <summary>Random join found no room that matches.</summary>
        void OnJoinRandomFailed(short returnCode, string message);

        /// <summary>The client left its room (OnConnectedToMaster follows when it stays connected).</summary>
        void OnLeftRoom();
    }

    /// <summary>Callbacks about the room the client is in.</summary>
    public interface IInRoomCallbacks
    {
        /// <summary>Another player entered the room.</summary>
        void OnPlayerEnteredRoom(Player newPlayer);

        /// <summary>Another player left the room.</summary>
        void OnPlayerLeftRoom(Player otherPlayer);

        /// <summary>Room properties changed (only the changed keys).</summary>
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);

        /// <summary>A player's properties changed (only the changed keys), the local player's too.</summary>
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);

        /// <summary>The master client changed (the old one left).</summary>
        void OnMasterClientSwitched(Player newMasterClient);
    }
}
