// A stand-in for Photon: PhotonNetwork, the client API, answered by the in-process loopback server.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Photon.StandIn;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// The local client. Requests (connect, lobby, rooms, leave, disconnect) change the state at once and are
    /// answered by the loopback server on the next frame, through the registered callback targets.
    /// </summary>
    public static class PhotonNetwork
    {
        private static readonly List<object> callbackTargets = new List<object>();
        private static readonly List<(GameObject root, int creator)> instantiated = new List<(GameObject, int)>();

        internal static ClientState state = ClientState.PeerCreated;
        internal static ClientState stateBeforeJoin = ClientState.ConnectedToMasterServer;
        internal static bool connected;
        internal static Room currentRoom;
        internal static Player localPlayer = new Player("", -1, true);
        internal static ServerConnection server = ServerConnection.NameServer;

        /// <summary>The room the client was in when the connection dropped (for ReconnectAndRejoin).</summary>
        internal static string lastRoomName;

        /// <summary>The PUN settings; only AppSettings.FixedRegion is used.</summary>
        public static ServerSettings PhotonServerSettings { get; private set; } = new ServerSettings();

        /// <summary>The networking client, for its peer (traffic counters, network simulation settings).</summary>
        public static LoadBalancingClient NetworkingClient { get; private set; } = new LoadBalancingClient();

        /// <summary>Whether the master's scene loads are followed by the others; held only (no script loads through PUN).</summary>
        public static bool AutomaticallySyncScene { get; set; }

        /// <summary>While false, nothing that arrives is dispatched (answers and callbacks wait in the queue).</summary>
        public static bool IsMessageQueueRunning { get; set; } = true;

        /// <summary>Messages sent per second (default 30); held only.</summary>
        public static int SendRate { get; set; } = 30;

        /// <summary>How often per second owned views serialize their observed components (default 10).</summary>
        public static int SerializationRate { get; set; } = 10;

        /// <summary>Where the client is in its connect / lobby / room cycle.</summary>
        public static ClientState NetworkClientState { get { return state; } }

        /// <summary>Whether the client is connected (from the answered connect until the disconnect is done).</summary>
        public static bool IsConnected { get { return connected; } }

        /// <summary>Connected and not in the middle of a request: on the master server, in the lobby or in a room.</summary>
        public static bool IsConnectedAndReady
        {
            get { return connected && (state == ClientState.ConnectedToMasterServer || state == ClientState.JoinedLobby || state == ClientState.Joined); }
        }

        /// <summary>Whether the client is in the lobby.</summary>
        public static bool InLobby { get { return state == ClientState.JoinedLobby; } }

        /// <summary>Whether the client is in a room.</summary>
        public static bool InRoom { get { return state == ClientState.Joined && currentRoom != null; } }

        /// <summary>The kind of server the client talks to.</summary>
        public static ServerConnection Server { get { return server; } }

        /// <summary>The region connected to: the fixed region, else "local"; null when not connected.</summary>
        public static string CloudRegion
        {
            get
            {
                if (!connected)
                    return null;
                string fixedRegion = PhotonServerSettings.AppSettings.FixedRegion;
                return string.IsNullOrEmpty(fixedRegion) ? "local" : fixedRegion;
            }
        }

        /// <summary>The room the client is in, or null.</summary>
        public static Room CurrentRoom { get { return InRoom ? currentRoom : null; } }

        /// <summary>The local player: one object for the whole session (its ActorNumber changes per room).</summary>
        public static Player LocalPlayer { get { return localPlayer; } }

        /// <summary>The local player's name.</summary>
        public static string NickName
        {
            get { return localPlayer.NickName; }
            set { localPlayer.NickName = value; }
        }

        /// <summary>The room's master client, or null outside a room.</summary>
        public static Player MasterClient { get { return CurrentRoom?.GetPlayer(currentRoom.masterClientId); } }

        /// <summary>Whether the local client is the master client of its room.</summary>
        public static bool IsMasterClient { get { return InRoom && currentRoom.masterClientId == localPlayer.ActorNumber; } }

        /// <summary>The players in the room, by actor number; empty outside a room.</summary>
        public static Player[] PlayerList { get { return InRoom ? currentRoom.players.Values.ToArray() : new Player[0]; } }

        /// <summary>The other players in the room, by actor number.</summary>
        public static Player[] PlayerListOthers { get { return PlayerList.Where(p => !p.IsLocal).ToArray(); } }

        /// <summary>The server time in seconds: in the loopback, the engine's unscaled time.</summary>
        public static double Time { get { return UnityEngine.Time.unscaledTime; } }

        /// <summary>The round trip time in milliseconds: 0, as the loopback answers within the process.</summary>
        public static int GetPing()
        {
            return 0;
        }

        /// <summary>Connects to the master server; OnConnectedToMaster (or OnDisconnected) comes next frame.</summary>
        public static bool ConnectUsingSettings()
        {
            if (state != ClientState.PeerCreated && state != ClientState.Disconnected) {
                Debug.LogWarning("ConnectUsingSettings() failed: can only connect while disconnected. Current state: " + state);
                return false;
            }
            state = ClientState.ConnectingToMasterServer;
            server = ServerConnection.NameServer;
            LoopbackServer.Connect();
            return true;
        }

        /// <summary>Goes back into the room the client was in when its connection dropped; false when there is none.</summary>
        public static bool ReconnectAndRejoin()
        {
            if (state != ClientState.Disconnected || string.IsNullOrEmpty(lastRoomName))
                return false;
            string roomName = lastRoomName;
            lastRoomName = null;
            stateBeforeJoin = ClientState.ConnectedToMasterServer;
            state = ClientState.Joining;
            server = ServerConnection.GameServer;
            connected = true;
            LoopbackServer.Join(roomName, null, false);
            return true;
        }

        /// <summary>Disconnects; OnLeftRoom (when in a room) and OnDisconnected come next frame.</summary>
        public static void Disconnect()
        {
            if (state == ClientState.PeerCreated || state == ClientState.Disconnected)
                return;
            state = ClientState.Disconnecting;
            LoopbackServer.Drop(DisconnectCause.DisconnectByClientLogic);
        }

        /// <summary>Joins the lobby; OnJoinedLobby and OnRoomListUpdate come next frame.</summary>
        public static bool JoinLobby()
        {
            if (state != ClientState.ConnectedToMasterServer || !connected) {
                Debug.LogWarning("JoinLobby() failed: can only join the lobby on the master server. Current state: " + state);
                return false;
            }
            state = ClientState.JoiningLobby;
            LoopbackServer.JoinLobby();
            return true;
        }

        /// <summary>
        /// Creates a room (a null name gets a generated one); OnCreatedRoom and OnJoinedRoom, or OnCreateRoomFailed,
        /// next frame. The loopback has one lobby, so the lobby argument is not used.
        /// </summary>
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null)
        {
            if (!StartMatchmaking("CreateRoom"))
                return false;
            LoopbackServer.Create(roomName, roomOptions);
            return true;
        }

        /// <summary>Joins a room by name; OnJoinedRoom or OnJoinRoomFailed next frame.</summary>
        public static bool JoinRoom(string roomName)
        {
            if (string.IsNullOrEmpty(roomName)) {
                Debug.LogError("JoinRoom() failed: a room name is needed.");
                return false;
            }
            if (!StartMatchmaking("JoinRoom"))
                return false;
            LoopbackServer.Join(roomName, null, false);
            return true;
        }

        /// <summary>Joins the room, or creates it when it does not exist.</summary>
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
        {
            if (string.IsNullOrEmpty(roomName)) {
                Debug.LogError("JoinOrCreateRoom() failed: a room name is needed.");
                return false;
            }
            if (!StartMatchmaking("JoinOrCreateRoom"))
                return false;
            LoopbackServer.Join(roomName, roomOptions, true);
            return true;
        }

        /// <summary>
        /// Joins the oldest open, visible, not full room whose lobby-listed properties match the expected ones
        /// and whose MaxPlayers matches (0: any); OnJoinRandomFailed next frame when none does.
        /// </summary>
        public static bool JoinRandomRoom(Hashtable expectedCustomRoomProperties = null, int expectedMaxPlayers = 0)
        {
            if (!StartMatchmaking("JoinRandomRoom"))
                return false;
            LoopbackServer.JoinRandom((Hashtable)PhotonPeer.CopyForWire(expectedCustomRoomProperties), expectedMaxPlayers);
            return true;
        }

        /// <summary>Leaves the room; OnLeftRoom next frame, then OnConnectedToMaster the frame after.</summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (state != ClientState.Joined) {
                Debug.LogWarning("LeaveRoom() failed: not in a room. Current state: " + state);
                return false;
            }
            state = ClientState.Leaving;
            LoopbackServer.Leave();
            return true;
        }

        /// <summary>The master client removes another player from the room (OnPlayerLeftRoom next frame).</summary>
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient) {
                Debug.LogError("CloseConnection: only the master client may remove a player.");
                return false;
            }
            if (kickPlayer == null || kickPlayer.IsLocal || kickPlayer.room != currentRoom)
                return false;
            LoopbackServer.RemovePlayer(kickPlayer);
            return true;
        }

        /// <summary>Registers an object for the callback interfaces it implements (IConnectionCallbacks and the others).</summary>
        public static void AddCallbackTarget(object target)
        {
            if (target != null && !callbackTargets.Contains(target))
                callbackTargets.Add(target);
        }

        /// <summary>Unregisters a callback target.</summary>
        public static void RemoveCallbackTarget(object target)
        {
            callbackTargets.Remove(target);
        }

        /// <summary>
        /// Copies the prefab at the Resources path into the room, owned by the local player, giving every
        /// PhotonView in it a ViewID before it wakes. Null (and an error) outside a room or for a missing prefab.
        /// The interest group and instantiation data are accepted and not used (no script reads them).
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom) {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects in a room. Current state: " + state);
                return null;
            }
            GameObject copy = InstantiateFor(localPlayer.ActorNumber, false, prefabName, position, rotation);
            if (copy)
                LoopbackServer.RecordInstantiation(copy, false);
            return copy;
        }

        /// <summary>Copies the prefab as a room object (no owner, controlled by the master client); master client only.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (!IsMasterClient) {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject() can only be called by the master client.");
                return null;
            }
            GameObject copy = InstantiateFor(0, true, prefabName, position, rotation);
            if (copy)
                LoopbackServer.RecordInstantiation(copy, true);
            return copy;
        }

        /// <summary>Destroys a networked GameObject: in a room only its controller or the master client may.</summary>
        public static void Destroy(GameObject targetGo)
        {
            if (!targetGo) {
                Debug.LogError("PhotonNetwork.Destroy: the GameObject is null.");
                return;
            }
            PhotonView view = targetGo.GetComponent<PhotonView>();
            if (!view) {
                Debug.LogError("PhotonNetwork.Destroy: " + targetGo.name + " has no PhotonView.");
                return;
            }
            if (InRoom && !view.IsMine && !IsMasterClient) {
                Debug.LogError("PhotonNetwork.Destroy: " + targetGo.name + " is neither the local client's nor may the master client remove it.");
                return;
            }
            RemoveNetworkObject(targetGo);
        }

        /// <summary>Copies a prefab and sets up its views for an actor (0 for a room object).</summary>
        internal static GameObject InstantiateFor(int actorNumber, bool roomObject, string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (!prefab) {
                Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". It must be registered in Resources under that path.");
                return null;
            }
            if (prefab.GetComponentsInChildren<PhotonView>(true).Length == 0) {
                Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". It has no PhotonView.");
                return null;
            }
            bool prefabActive = prefab.activeSelf;
            GameObject copy;
            prefab.SetActive(false);
            try {
                copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
            } finally {
                prefab.SetActive(prefabActive);
            }
            int owner = roomObject ? 0 : actorNumber;
            PhotonView[] copyViews = copy.GetComponentsInChildren<PhotonView>(true);
            foreach (PhotonView view in copyViews)
                view.SetUpInstantiated(PhotonView.AllocateViewId(owner), owner);
            instantiated.Add((copy, owner));
            copy.SetActive(true);
            return copy;
        }

        /// <summary>Forgets a networked object's views at once and destroys it at the end of the frame.</summary>
        internal static void RemoveNetworkObject(GameObject go)
        {
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
                view.Unregister();
            instantiated.RemoveAll(entry => !entry.root || entry.root == go);
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Removes the objects that PhotonNetwork instantiated whose creator (actor number, 0 for room objects)
        /// passes the test: all of them on leaving a room, a leaving player's own ones otherwise.
        /// </summary>
        internal static void CleanUpInstantiated(Func<int, bool> byCreator)
        {
            foreach ((GameObject root, int creator) in instantiated.ToArray()) {
                if (root && byCreator(creator))
                    RemoveNetworkObject(root);
            }
            instantiated.RemoveAll(entry => !entry.root);
        }

        /// <summary>Sends an RPC: runs it locally when the target includes this client, records what goes to others.</summary>
        internal static void SendRpc(PhotonView view, string methodName, RpcTarget? target, Player targetPlayer, object[] parameters)
        {
            if (view.ViewID == 0) {
                Debug.LogError("Illegal view ID 0 for RPC " + methodName + " on " + view.name + ".");
                return;
            }
            parameters = parameters ?? new object[0];
            bool runLocally;
            bool toServer;
            if (targetPlayer != null) {
                runLocally = targetPlayer.IsLocal;
                toServer = !runLocally;
            } else if (target == RpcTarget.MasterClient) {
                runLocally = IsMasterClient;
                toServer = !runLocally;
            } else {
                runLocally = target != RpcTarget.Others;
                toServer = true;
            }
            if (!InRoom) {
                Debug.LogWarning("RPCs can only be sent in rooms; " + methodName + " runs locally only, if at all.");
                toServer = false;
                runLocally = runLocally && targetPlayer == null && target != RpcTarget.MasterClient;
            }
            if (toServer)
                LoopbackServer.RecordRpc(view, methodName, target, targetPlayer, parameters);
            if (runLocally)
                view.ExecuteRpc(methodName, parameters, new PhotonMessageInfo(localPlayer, Time, view));
        }

        /// <summary>Calls every registered target that implements T (a snapshot; exceptions are logged).</summary>
        internal static void Raise<T>(Action<T> call) where T : class
        {
            foreach (object target in callbackTargets.ToArray()) {
                if (!(target is T typed) || !callbackTargets.Contains(target))
                    continue;
                if (target is UnityEngine.Object unityObject && !unityObject)
                    continue;
                try {
                    call(typed);
                } catch (Exception e) {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>Puts the client back to its first state (LoopbackServer.Reset).</summary>
        internal static void ResetClient()
        {
            callbackTargets.Clear();
            instantiated.Clear();
            state = ClientState.PeerCreated;
            stateBeforeJoin = ClientState.ConnectedToMasterServer;
            connected = false;
            currentRoom = null;
            localPlayer = new Player("", -1, true);
            server = ServerConnection.NameServer;
            lastRoomName = null;
            PhotonServerSettings = new ServerSettings();
            NetworkingClient = new LoadBalancingClient();
            AutomaticallySyncScene = false;
            IsMessageQueueRunning = true;
            SendRate = 30;
            SerializationRate = 10;
        }

        private static bool StartMatchmaking(string operation)
        {
            if (!connected || (state != ClientState.ConnectedToMasterServer && state != ClientState.JoinedLobby)) {
                Debug.LogError(operation + "() failed: the client must be on the master server (connected, not in a room). Current state: " + state);
                return false;
            }
            stateBeforeJoin = state;
            state = ClientState.Joining;
            return true;
        }
    }
}
