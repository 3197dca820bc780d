// A stand-in for Photon: the client states, disconnect causes and server kinds of Photon.Realtime.
namespace Photon.Realtime
{
    /// <summary>Where the client is in its connect / lobby / room cycle.</summary>
    public enum ClientState
    {
        /// <summary>Not connected yet.</summary>
        PeerCreated,
        /// <summary>Connecting to the master server (after a connect call, or on the way back from a room).</summary>
        ConnectingToMasterServer,
        /// <summary>On the master server: ready to join a lobby or a room.</summary>
        ConnectedToMasterServer,
        /// <summary>A lobby join was asked for.</summary>
        JoiningLobby,
        /// <summary>In the lobby, receiving room lists.</summary>
        JoinedLobby,
        /// <summary>A room create or join was asked for.</summary>
        Joining,
        /// <summary>In a room.</summary>
        Joined,
        /// <summary>Leaving a room was asked for.</summary>
        Leaving,
        /// <summary>A disconnect was asked for.</summary>
        Disconnecting,
        /// <summary>Disconnected.</summary>
        Disconnected
    }

    /// <summary>Why the client was disconnected (the argument of OnDisconnected).</summary>
    public enum DisconnectCause
    {
        /// <summary>No error.</summary>
        None,
        /// <summary>The server could not be reached.</summary>
        ExceptionOnConnect,
        /// <summary>An exception on the connection.</summary>
        Exception,
        /// <summary>The server stopped answering.</summary>
        ServerTimeout,
        /// <summary>The client stopped answering.</summary>
        ClientTimeout,
        /// <summary>The server's logic closed the connection.</summary>
        DisconnectByServerLogic,
        /// <summary>The server closed the connection for an unknown reason.</summary>
        DisconnectByServerReasonUnknown,
        /// <summary>The app id or authentication was refused.</summary>
        InvalidAuthentication,
        /// <summary>The subscription's concurrent user limit was reached.</summary>
        MaxCcuReached,
        /// <summary>The region is not available for the app.</summary>
        InvalidRegion,
        /// <summary>An operation was called in a state that does not allow it.</summary>
        OperationNotAllowedInCurrentState,
        /// <summary>The server sent a disconnect message.</summary>
        DisconnectByDisconnectMessage,
        /// <summary>The client called Disconnect.</summary>
        DisconnectByClientLogic,
        /// <summary>The authentication ticket ran out; a new connection authenticates again.</summary>
        AuthenticationTicketExpired
    }

    /// <summary>The kind of server the client talks to.</summary>
    public enum ServerConnection
    {
        /// <summary>The master server: lobbies and matchmaking.</summary>
        MasterServer,
        /// <summary>A game server: rooms.</summary>
        GameServer,
        /// <summary>The name server: region lookup and authentication.</summary>
        NameServer
    }
}
