// A stand-in for Photon: the in-process loopback server, with the calls that the host and tests use to play the other players.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Photon.StandIn
{
    /// <summary>An RPC that the local client sent to other players (recorded, not run).</summary>
    public class SentRpc
    {
        internal SentRpc(PhotonView view, string methodName, RpcTarget? target, Player targetPlayer, object[] parameters, Player sender, double sentServerTime)
        {
            View = view;
            ViewID = view.ViewID;
            MethodName = methodName;
            Target = target;
            TargetPlayer = targetPlayer;
            Parameters = parameters;
            Sender = sender;
            SentServerTime = sentServerTime;
        }

        /// <summary>The view it was sent on.</summary>
        public PhotonView View { get; }

        /// <summary>The view's id when it was sent.</summary>
        public int ViewID { get; }

        /// <summary>The RPC method's name.</summary>
        public string MethodName { get; }

        /// <summary>The target group, or null when it was sent to one player.</summary>
        public RpcTarget? Target { get; }

        /// <summary>The player it was sent to, or null when it was sent to a target group.</summary>
        public Player TargetPlayer { get; }

        /// <summary>The arguments, as the receivers get them (copied when sent).</summary>
        public object[] Parameters { get; }

        /// <summary>The sending player (the local player).</summary>
        public Player Sender { get; }

        /// <summary>PhotonNetwork.Time when it was sent.</summary>
        public double SentServerTime { get; }
    }

    /// <summary>One serialization of a view: the values its observed components wrote, in order.</summary>
    public class SentStream
    {
        /// <summary>A stream as if the sender had written these values at that server time.</summary>
        public SentStream(int viewId, Player sender, double sentServerTime, object[] values)
        {
            ViewID = viewId;
            Sender = sender;
            SentServerTime = sentServerTime;
            Values = values ?? new object[0];
        }

        /// <summary>The view's id.</summary>
        public int ViewID { get; }

        /// <summary>The player who wrote it.</summary>
        public Player Sender { get; }

        /// <summary>PhotonNetwork.Time when it was written.</summary>
        public double SentServerTime { get; }

        /// <summary>The written values, in order.</summary>
        public object[] Values { get; }
    }

    /// <summary>
    /// The stand-in's Photon server, in the process, with one local client (PhotonNetwork). Requests and
    /// property changes are answered on the next frame (EngineHost.BeforeUpdate); owned views serialize after
    /// LateUpdate (EngineHost.AfterLateUpdate) at PhotonNetwork.SerializationRate while another player is in
    /// the room. Other players exist only here: the public calls below make them create rooms, enter, leave,
    /// set properties, instantiate objects, send RPCs and streams. Tests call Reset (after EngineHost.Reset)
    /// for a fresh server and client; the frame hooks are added again whenever they are needed.
    /// </summary>
    public static class LoopbackServer
    {
        private const int MessageHeaderBytes = 12;

        private static readonly List<Room> rooms = new List<Room>();
        private static readonly List<SentRpc> sentRpcs = new List<SentRpc>();
        private static readonly Dictionary<int, SentStream> lastStreams = new Dictionary<int, SentStream>();
        private static List<Action> queue = new List<Action>();
        private static DisconnectCause? failNextConnect;
        private static float serializationTimer;
        private static bool roomListQueued;
        private static readonly HashSet<Room> changedRooms = new HashSet<Room>();

        /// <summary>The RPCs the local client sent to other players (All, AllBuffered, Others, a remote master, a remote player), oldest first.</summary>
        public static IReadOnlyList<SentRpc> SentRpcs { get { return sentRpcs; } }

        /// <summary>Fresh server and client: no rooms, queue, records or views; PhotonNetwork back to its defaults.</summary>
        public static void Reset()
        {
            rooms.Clear();
            sentRpcs.Clear();
            lastStreams.Clear();
            queue = new List<Action>();
            failNextConnect = null;
            serializationTimer = 0f;
            roomListQueued = false;
            changedRooms.Clear();
            PhotonView.ClearRegistry();
            PhotonNetwork.ResetClient();
            EnsureHooked();
        }

        /// <summary>Makes the next ConnectUsingSettings fail: OnDisconnected with this cause on the next frame.</summary>
        public static void FailNextConnect(DisconnectCause cause)
        {
            failNextConnect = cause;
        }

        /// <summary>
        /// The server drops the local client on the next frame: OnLeftRoom (when in a room), then OnDisconnected
        /// with the cause. ReconnectAndRejoin can then take it back to the room.
        /// </summary>
        public static void DropConnection(DisconnectCause cause)
        {
            if (PhotonNetwork.connected)
                Enqueue(() => DropNow(cause));
        }

        /// <summary>
        /// A room that a remote player made (that player is its master client), open and visible, with all
        /// its properties listed in the lobby. The lobby's room list is sent again next frame.
        /// </summary>
        public static Room CreateRemoteRoom(string name, int maxPlayers, Hashtable customProperties, string creatorNickName = "Host")
        {
            if (string.IsNullOrEmpty(name) || FindRoom(name) != null)
                throw new InvalidOperationException("CreateRemoteRoom: the room name is empty or taken: " + name);
            var room = new Room(name, new RoomOptions { MaxPlayers = maxPlayers, CustomRoomProperties = customProperties });
            room.propertiesListedInLobby = null;
            room.AddPlayer(new Player(creatorNickName, 0, false), room.ReserveActorNumber());
            rooms.Add(room);
            RoomListChanged(room);
            return room;
        }

        /// <summary>
        /// A remote player who enters the local client's room: the actor number is given now, the player is in
        /// the room (and OnPlayerEnteredRoom runs) next frame.
        /// </summary>
        public static Player AddRemotePlayer(string nickName, Hashtable customProperties = null)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
                throw new InvalidOperationException("AddRemotePlayer: the local client is not in a room.");
            if (!room.CanJoin)
                throw new InvalidOperationException("AddRemotePlayer: the room is closed or full.");
            var player = new Player(nickName, room.ReserveActorNumber(), false);
            if (customProperties != null)
                Merge(player.CustomProperties, (Hashtable)PhotonPeer.CopyForWire(customProperties));
            Enqueue(() => {
                if (!rooms.Contains(room))
                    return;
                room.AddPlayer(player, player.ActorNumber);
                if (LocalClientIn(room)) {
                    CountIn(MessageHeaderBytes + PhotonPeer.WireSize(player.CustomProperties));
                    PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(player));
                }
                RoomListChanged(room);
            });
            return player;
        }

        /// <summary>
        /// A remote player leaves its room next frame: its instantiated objects are removed, the master client
        /// switches if it was the master (OnMasterClientSwitched), then OnPlayerLeftRoom.
        /// </summary>
        public static void RemoveRemotePlayer(Player player)
        {
            if (player == null || player.IsLocal)
                throw new ArgumentException("RemoveRemotePlayer: needs a remote player.");
            RemovePlayer(player);
        }

        /// <summary>A remote player sets some of its properties: applied next frame with OnPlayerPropertiesUpdate.</summary>
        public static void SetRemotePlayerProperties(Player player, Hashtable properties)
        {
            if (player == null || player.IsLocal)
                throw new ArgumentException("SetRemotePlayerProperties: needs a remote player.");
            if (properties != null && properties.Count > 0)
                ChangePlayerProperties(player, (Hashtable)PhotonPeer.CopyForWire(properties));
        }

        /// <summary>
        /// A remote player in the local client's room instantiates a prefab (registered in Resources): the copy's
        /// views are in that player's ViewID range and owned by it, so they are remote copies here. With roomObject,
        /// the remote master client instantiates a room object: ids in the scene range, no owner, the master's.
        /// </summary>
        public static GameObject InstantiateRemote(Player owner, string prefabName, Vector3 position, Quaternion rotation, bool roomObject = false)
        {
            if (owner == null || owner.IsLocal || PhotonNetwork.CurrentRoom == null || owner.room != PhotonNetwork.CurrentRoom)
                throw new InvalidOperationException("InstantiateRemote: the owner must be a remote player in the local client's room.");
            if (roomObject && !owner.IsMasterClient)
                throw new InvalidOperationException("InstantiateRemote: only the master client instantiates room objects.");
            return PhotonNetwork.InstantiateFor(owner.ActorNumber, roomObject, prefabName, position, rotation);
        }

        /// <summary>An RPC from a remote player arrives now: the view's [PunRPC] method runs with info.Sender = sender.</summary>
        public static void ReceiveRpc(Player sender, PhotonView view, string methodName, params object[] parameters)
        {
            if (!view)
                throw new ArgumentNullException(nameof(view));
            object[] received = (object[])PhotonPeer.CopyForWire(parameters ?? new object[0]);
            CountIn(MessageHeaderBytes + PhotonPeer.WireSize(received));
            view.ExecuteRpc(methodName, received, new PhotonMessageInfo(sender, PhotonNetwork.Time, view));
        }

        /// <summary>The last stream that the local client wrote for the view, or null.</summary>
        public static SentStream LastSentStream(int viewId)
        {
            return lastStreams.TryGetValue(viewId, out SentStream stream) ? stream : null;
        }

        /// <summary>
        /// A stream arrives now at a view that the local client does not control (a remote copy): its observed
        /// components read it in OnPhotonSerializeView. False (nothing read) for a view the local client controls.
        /// </summary>
        public static bool DeliverStream(PhotonView view, SentStream stream)
        {
            if (!view)
                throw new ArgumentNullException(nameof(view));
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            if (view.IsMine)
                return false;
            var reading = new PhotonStream(false, (object[])PhotonPeer.CopyForWire(stream.Values));
            var info = new PhotonMessageInfo(stream.Sender, stream.SentServerTime, view);
            CountIn(MessageHeaderBytes + PhotonPeer.WireSize(stream.Values));
            foreach (IPunObservable observable in view.Observables()) {
                try {
                    observable.OnPhotonSerializeView(reading, info);
                } catch (Exception e) {
                    Debug.LogException(e);
                }
            }
            return true;
        }

        /// <summary>Adds the frame hooks (again after EngineHost.Reset, which clears them).</summary>
        internal static void EnsureHooked()
        {
            EngineHost.BeforeUpdate -= DeliverQueued;
            EngineHost.BeforeUpdate += DeliverQueued;
            EngineHost.AfterLateUpdate -= SerializeViews;
            EngineHost.AfterLateUpdate += SerializeViews;
        }

        /// <summary>Applies property changes: a null value removes the key.</summary>
        internal static void Merge(Hashtable target, Hashtable changes)
        {
            foreach (KeyValuePair<object, object> pair in changes) {
                if (pair.Value == null)
                    target.Remove(pair.Key);
                else
                    target[pair.Key] = pair.Value;
            }
        }

        internal static void Connect()
        {
            Enqueue(() => {
                if (PhotonNetwork.state != ClientState.ConnectingToMasterServer || PhotonNetwork.connected)
                    return;
                if (failNextConnect.HasValue) {
                    DisconnectCause cause = failNextConnect.Value;
                    failNextConnect = null;
                    PhotonNetwork.state = ClientState.Disconnected;
                    PhotonNetwork.Raise<IConnectionCallbacks>(c => c.OnDisconnected(cause));
                    return;
                }
                PhotonNetwork.connected = true;
                PhotonNetwork.state = ClientState.ConnectedToMasterServer;
                PhotonNetwork.server = ServerConnection.MasterServer;
                CountIn(MessageHeaderBytes);
                PhotonNetwork.Raise<IConnectionCallbacks>(c => c.OnConnectedToMaster());
            });
        }

        internal static void Drop(DisconnectCause cause)
        {
            Enqueue(() => DropNow(cause));
        }

        internal static void JoinLobby()
        {
            Enqueue(() => {
                if (PhotonNetwork.state != ClientState.JoiningLobby)
                    return;
                PhotonNetwork.state = ClientState.JoinedLobby;
                PhotonNetwork.Raise<ILobbyCallbacks>(c => c.OnJoinedLobby());
                SendRoomList(rooms.Where(r => r.IsVisible));
            });
        }

        internal static void Create(string roomName, RoomOptions options)
        {
            var room = new Room(string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName, options);
            Enqueue(() => {
                if (PhotonNetwork.state != ClientState.Joining)
                    return;
                if (FindRoom(room.Name) != null) {
                    PhotonNetwork.state = PhotonNetwork.stateBeforeJoin;
                    PhotonNetwork.Raise<IMatchmakingCallbacks>(c => c.OnCreateRoomFailed(32766, "A game with the specified id already exists."));
                    return;
                }
                rooms.Add(room);
                Enter(room, true);
            });
        }

        internal static void Join(string roomName, RoomOptions createOptions, bool createIfMissing)
        {
            Room template = createIfMissing ? new Room(roomName, createOptions) : null;
            Enqueue(() => {
                if (PhotonNetwork.state != ClientState.Joining)
                    return;
                Room room = FindRoom(roomName);
                if (room == null && template != null) {
                    rooms.Add(template);
                    Enter(template, true);
                } else if (room == null) {
                    FailJoin(32758, "Game does not exist");
                } else if (!room.IsOpen) {
                    FailJoin(32764, "Game closed");
                } else if (!room.CanJoin) {
                    FailJoin(32765, "Game full");
                } else {
                    Enter(room, false);
                }
            });
        }

        internal static void JoinRandom(Hashtable expected, int expectedMaxPlayers)
        {
            Enqueue(() => {
                if (PhotonNetwork.state != ClientState.Joining)
                    return;
                Room room = rooms.FirstOrDefault(r => r.IsVisible && r.CanJoin && (expectedMaxPlayers <= 0 || r.MaxPlayers == expectedMaxPlayers) && r.MatchesLobbyProperties(expected));
                if (room == null) {
                    PhotonNetwork.state = PhotonNetwork.stateBeforeJoin;
                    PhotonNetwork.Raise<IMatchmakingCallbacks>(c => c.OnJoinRandomFailed(32760, "No match found"));
                    return;
                }
                Enter(room, false);
            });
        }

        internal static void Leave()
        {
            Enqueue(() => {
                if (PhotonNetwork.state != ClientState.Leaving)
                    return;
                LeaveCurrentRoom();
                PhotonNetwork.state = ClientState.ConnectingToMasterServer;
                PhotonNetwork.server = ServerConnection.MasterServer;
                PhotonNetwork.Raise<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                Enqueue(() => {
                    if (PhotonNetwork.state != ClientState.ConnectingToMasterServer || !PhotonNetwork.connected)
                        return;
                    PhotonNetwork.state = ClientState.ConnectedToMasterServer;
                    PhotonNetwork.Raise<IConnectionCallbacks>(c => c.OnConnectedToMaster());
                });
            });
        }

        /// <summary>A player leaves its room next frame (kicked by the master client, or a host call).</summary>
        internal static void RemovePlayer(Player player)
        {
            Enqueue(() => {
                Room room = player.room;
                if (room == null)
                    return;
                bool localIn = LocalClientIn(room);
                int actor = player.ActorNumber;
                bool masterSwitched = room.RemovePlayer(player);
                if (localIn) {
                    CountIn(MessageHeaderBytes);
                    PhotonNetwork.CleanUpInstantiated(creator => creator == actor);
                    if (masterSwitched) {
                        Player newMaster = room.GetPlayer(room.masterClientId);
                        PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnMasterClientSwitched(newMaster));
                    }
                    PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(player));
                }
                if (room.PlayerCount == 0)
                    rooms.Remove(room);
                RoomListChanged(room);
            });
        }

        /// <summary>The local client sets a player's properties; false when it is not in that player's room.</summary>
        internal static bool SendPlayerProperties(Player player, Hashtable properties)
        {
            if (!PhotonNetwork.InRoom || player.room != PhotonNetwork.CurrentRoom)
                return false;
            CountOut(MessageHeaderBytes + PhotonPeer.WireSize(properties));
            ChangePlayerProperties(player, (Hashtable)PhotonPeer.CopyForWire(properties));
            return true;
        }

        /// <summary>The local client sets its room's properties; false when it is not in that room.</summary>
        internal static bool SendRoomProperties(Room room, Hashtable properties)
        {
            if (!PhotonNetwork.InRoom || room != PhotonNetwork.CurrentRoom)
                return false;
            CountOut(MessageHeaderBytes + PhotonPeer.WireSize(properties));
            var changes = (Hashtable)PhotonPeer.CopyForWire(properties);
            Enqueue(() => {
                if (!rooms.Contains(room))
                    return;
                Merge(room.CustomProperties, changes);
                if (LocalClientIn(room)) {
                    CountIn(MessageHeaderBytes + PhotonPeer.WireSize(changes));
                    PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changes));
                }
                RoomListChanged(room);
            });
            return true;
        }

        /// <summary>Records an RPC that the local client sent towards other players.</summary>
        internal static void RecordRpc(PhotonView view, string methodName, RpcTarget? target, Player targetPlayer, object[] parameters)
        {
            var sent = (object[])PhotonPeer.CopyForWire(parameters);
            CountOut(MessageHeaderBytes + PhotonPeer.WireSize(sent));
            sentRpcs.Add(new SentRpc(view, methodName, target, targetPlayer, sent, PhotonNetwork.LocalPlayer, PhotonNetwork.Time));
            Debug.Log("Photon stand-in: to " + (targetPlayer != null ? targetPlayer.NickName : target.ToString()) + ": " + methodName + "(" + string.Join(", ", sent.Select(Describe)) + ") on view " + view.ViewID + ".");
        }

        /// <summary>Logs what the local client instantiated in its room, which the room keeps for the other players.</summary>
        internal static void RecordInstantiation(GameObject copy, bool roomObject)
        {
            string ids = string.Join(", ", copy.GetComponentsInChildren<PhotonView>(true).Select(v => v.ViewID));
            Debug.Log("Photon stand-in: to the room: " + (roomObject ? "room object " : "") + copy.name + " with view " + ids + ".");
        }

        /// <summary>A value as the log shows it; an array with its elements.</summary>
        private static string Describe(object value)
        {
            return value is Array array ? "[" + string.Join(", ", array.Cast<object>().Select(Describe)) + "]" : value?.ToString() ?? "null";
        }

        private static void Enqueue(Action message)
        {
            EnsureHooked();
            queue.Add(message);
        }

        /// <summary>Delivers what was queued before this frame (later messages wait for the next one); paused by IsMessageQueueRunning.</summary>
        private static void DeliverQueued()
        {
            if (queue.Count == 0 || !PhotonNetwork.IsMessageQueueRunning)
                return;
            List<Action> due = queue;
            queue = new List<Action>();
            for (int i = 0; i < due.Count; i++) {
                if (!PhotonNetwork.IsMessageQueueRunning) {
                    queue.InsertRange(0, due.GetRange(i, due.Count - i));
                    return;
                }
                due[i]();
            }
        }

        /// <summary>At the serialization rate, owned views with observed components write a stream (kept as their last sent stream).</summary>
        private static void SerializeViews()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.PlayerCount < 2) {
                serializationTimer = 0f;
                return;
            }
            serializationTimer += Time.unscaledDeltaTime;
            float interval = 1f / Mathf.Max(1, PhotonNetwork.SerializationRate);
            if (serializationTimer + 1e-4f < interval)
                return;
            serializationTimer = Mathf.Max(0f, serializationTimer - interval);
            if (serializationTimer >= interval)
                serializationTimer = 0f;
            double now = PhotonNetwork.Time;
            foreach (PhotonView view in PhotonView.All) {
                if (!view.isActiveAndEnabled || view.Synchronization == ViewSynchronization.Off || !view.IsMine)
                    continue;
                var stream = new PhotonStream(true, null);
                var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, now, view);
                foreach (IPunObservable observable in view.Observables()) {
                    try {
                        observable.OnPhotonSerializeView(stream, info);
                    } catch (Exception e) {
                        Debug.LogException(e);
                    }
                }
                object[] values = stream.ToArray();
                if (values.Length == 0)
                    continue;
                object[] sent = (object[])PhotonPeer.CopyForWire(values);
                CountOut(MessageHeaderBytes + PhotonPeer.WireSize(sent));
                lastStreams[view.ViewID] = new SentStream(view.ViewID, PhotonNetwork.LocalPlayer, now, sent);
            }
        }

        private static void Enter(Room room, bool created)
        {
            room.AddPlayer(PhotonNetwork.localPlayer, room.ReserveActorNumber());
            PhotonNetwork.currentRoom = room;
            PhotonNetwork.state = ClientState.Joined;
            PhotonNetwork.server = ServerConnection.GameServer;
            CountIn(MessageHeaderBytes + PhotonPeer.WireSize(room.CustomProperties));
            if (created)
                PhotonNetwork.Raise<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            PhotonNetwork.Raise<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
        }

        private static void FailJoin(short code, string message)
        {
            PhotonNetwork.state = PhotonNetwork.stateBeforeJoin;
            PhotonNetwork.Raise<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(code, message));
        }

        /// <summary>The local client leaves its room: PhotonNetwork's objects go, the room goes when empty.</summary>
        private static void LeaveCurrentRoom()
        {
            Room room = PhotonNetwork.currentRoom;
            if (room == null)
                return;
            PhotonNetwork.CleanUpInstantiated(creator => true);
            room.RemovePlayer(PhotonNetwork.localPlayer);
            PhotonNetwork.localPlayer.ActorNumber = -1;
            PhotonNetwork.currentRoom = null;
            foreach (PhotonView view in PhotonView.All)
                view.ownerActorNr = view.ViewID / PhotonView.MaxViewIds;
            if (room.PlayerCount == 0)
                rooms.Remove(room);
            RoomListChanged(room);
        }

        private static void DropNow(DisconnectCause cause)
        {
            if (PhotonNetwork.state == ClientState.PeerCreated || PhotonNetwork.state == ClientState.Disconnected)
                return;
            bool wasInRoom = PhotonNetwork.currentRoom != null;
            if (wasInRoom) {
                if (cause != DisconnectCause.DisconnectByClientLogic)
                    PhotonNetwork.lastRoomName = PhotonNetwork.currentRoom.Name;
                LeaveCurrentRoom();
            }
            PhotonNetwork.connected = false;
            PhotonNetwork.state = ClientState.Disconnected;
            PhotonNetwork.server = ServerConnection.NameServer;
            if (wasInRoom)
                PhotonNetwork.Raise<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            PhotonNetwork.Raise<IConnectionCallbacks>(c => c.OnDisconnected(cause));
        }

        private static void ChangePlayerProperties(Player player, Hashtable changes)
        {
            Enqueue(() => {
                Room room = player.room;
                if (room == null)
                    return;
                Merge(player.CustomProperties, changes);
                if (LocalClientIn(room)) {
                    CountIn(MessageHeaderBytes + PhotonPeer.WireSize(changes));
                    PhotonNetwork.Raise<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(player, changes));
                }
            });
        }

        /// <summary>
        /// Queues the room's listing for the next frame when the local client is in the lobby. As the lobby does
        /// after its first list, the list sent then holds only the rooms changed since the last one.
        /// </summary>
        private static void RoomListChanged(Room room)
        {
            if (PhotonNetwork.state != ClientState.JoinedLobby)
                return;
            changedRooms.Add(room);
            if (roomListQueued)
                return;
            roomListQueued = true;
            Enqueue(() => {
                roomListQueued = false;
                List<Room> changed = changedRooms.ToList();
                changedRooms.Clear();
                if (PhotonNetwork.state == ClientState.JoinedLobby)
                    SendRoomList(changed);
            });
        }

        /// <summary>Sends the rooms' listings to the lobby's callback targets; one gone or hidden is marked removed from the list.</summary>
        private static void SendRoomList(IEnumerable<Room> listed)
        {
            List<RoomInfo> list = listed.Select(r => r.ToListing(!rooms.Contains(r) || !r.IsVisible)).ToList();
            CountIn(MessageHeaderBytes + list.Sum(r => PhotonPeer.WireSize(r.Name) + PhotonPeer.WireSize(r.CustomProperties)));
            PhotonNetwork.Raise<ILobbyCallbacks>(c => c.OnRoomListUpdate(list));
        }

        private static bool LocalClientIn(Room room)
        {
            return PhotonNetwork.InRoom && PhotonNetwork.currentRoom == room;
        }

        private static Room FindRoom(string name)
        {
            return rooms.FirstOrDefault(r => r.Name == name);
        }

        private static void CountIn(int bytes)
        {
            PhotonNetwork.NetworkingClient.LoadBalancingPeer.BytesIn += bytes;
        }

        private static void CountOut(int bytes)
        {
            PhotonNetwork.NetworkingClient.LoadBalancingPeer.BytesOut += bytes;
        }
    }
}
