/*
 * Runs the game's Photon connection lifecycle. It switches between offline and online modes,
 * connects to the master server or a chosen region, and creates or joins rooms that carry
 * mission-type and scene properties. Each Photon callback is reported through CCDS_Events and, for
 * errors, through on-screen info messages. After a disconnect it can load a deferred scene or, on
 * a timeout, reconnect automatically and try to rejoin the last room. Non-master clients pause the
 * message queue whenever a scene loads, and ResumeMessageQueue must be called once they are
 * initialised. Marker occupancy is shared as a comma-separated list of view IDs in each player's
 * custom properties, and every client rebuilds a per-marker set of actor numbers from those
 * updates.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace QualeVo.CCDS
{
    /// <summary>
    /// A PhotonView is required on the same GameObject. The Photon callbacks further down are
    /// overrides of members of ACCDS_PunComponent, and OnEnable/OnDisable call the base versions
    /// first.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Managers/CCDS Network Manager")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_NetworkManager : ACCDS_PunComponent
    {
        /// <summary>
        /// Cached reference behind the Instance property; it starts null and is filled on first
        /// access.
        /// </summary>
        private static CCDS_NetworkManager instance;
        /// <summary>
        /// The getter searches the loaded scenes with FindAnyObjectByType only while the cache is
        /// null. With no manager present it returns null and searches again on the next access.
        /// With several managers present, any one of them may be returned.
        /// </summary>
        public static CCDS_NetworkManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindAnyObjectByType<CCDS_NetworkManager>();
                }
                return instance;
            }
        }

        /// <summary>
        /// Unity serializes enum fields by their integer value, so renumbering these changes which
        /// mode saved scenes and prefabs select.
        /// </summary>
        public enum NetworkMode { SinglePlayer = 0, Multiplayer = 1 }

        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        [Tooltip("Current network mode. SinglePlayer runs offline, Multiplayer connects to Photon servers.")]
        public NetworkMode networkMode = NetworkMode.SinglePlayer;

        /// <summary>
        /// The 2–20 range fits in a byte, which matters because the room-creation and random-join
        /// calls cast this value to byte.
        /// </summary>
        [Tooltip("Maximum number of players allowed in a room.")]
        [Range(2, 20)] public int maxPlayersPerRoom = 8;

        [Tooltip("Player name displayed in multiplayer sessions.")]
        public string playerName = "Player";

        /// <summary>
        /// Overwritten by every create or join request before the server answers, so a failed
        /// request still leaves the attempted name here.
        /// </summary>
        [Tooltip("Name of the current or target room.")]
        public string roomName = "";

        [Tooltip("Make room visible in lobby for other players to join.")]
        public bool roomIsVisible = true;

        [Tooltip("Allow new players to join the room.")]
        public bool roomIsOpen = true;

        /// <summary>
        /// Used as the mission filter for random joins and written into new rooms.
        /// OnRoomPropertiesUpdate overwrites it with the room's value, and an empty value is
        /// replaced by defaultMissionType when a room is created.
        /// </summary>
        [Tooltip("Mission type for the current room.")]
        public string missionType = "FreeRoam";

        [Tooltip("Default mission type for new rooms.")]
        public string defaultMissionType = "FreeRoam";

        // Player marker tracking using player custom properties
        private const string PLAYER_MARKERS_PROPERTY = "m";
        /// <summary>
        /// Maps a marker view ID to the actor numbers currently inside it. A marker whose set
        /// becomes empty is removed. The whole map is cleared on joining or leaving a room and
        /// before a fallback reconnect, then rebuilt from player properties.
        /// </summary>
        private Dictionary<int, HashSet<int>> markerPlayerTracking = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Receives (markerViewID, new player count) after each single addition or removal. A count
        /// of 0 is reported before the empty entry is dropped.
        /// </summary>
        public System.Action<int, int> OnMarkerPlayerCountChanged;

        // Track network state
        int sceneToLoadAfterDisconnect = -1;
        /// <summary>
        /// Recorded in OnJoinedRoom and read by ReconnectAndJoinLastRoom when ReconnectAndRejoin
        /// cannot be started.
        /// </summary>
        string lastRoomName = "";
        /// <summary>
        /// Set true in OnJoinedRoom and adjusted in OnLeftRoom. AttemptReconnection reads it to
        /// choose between rejoining the room and a plain master-server connection.
        /// </summary>
        private bool wasInRoomBeforeDisconnect = false;

        // Network State Accessors
        public bool IsInRoomAndReady => (PhotonNetwork.IsConnectedAndReady) && (PhotonNetwork.InRoom);
        public bool InLobby => PhotonNetwork.InLobby;
        public bool InRoom => PhotonNetwork.InRoom;
        public bool IsMultiplayer => networkMode == NetworkMode.Multiplayer;
        public bool IsMasterClient => PhotonNetwork.IsMasterClient;
        /// <summary>
        /// Yields 0 when there is no current room, instead of throwing.
        /// </summary>
        public int PlayerCount => PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;

        #region Photon Custom Types

        /// <summary>
        /// Static, so a second manager created later (for example by a scene reload) skips
        /// registering the Color type again.
        /// </summary>
        private static bool customTypesRegistered = false;

        /// <summary>
        /// Called from Awake so the Color type is known before any traffic is serialized. Every
        /// client that runs this component registers the same type code, which is what lets both
        /// ends decode the payload.
        /// </summary>
        private void RegisterPhotonCustomTypes()
        {
            if (customTypesRegistered) return;

            PhotonPeer.RegisterType(typeof(Color), (byte)'C', SerializeColor, DeserializeColor);

            customTypesRegistered = true;
        }

        static byte[] SerializeColor(object obj)
        {
            Color color = (Color)obj;
            // The fixed 16-byte layout holds four 4-byte floats: r at offset 0, g at 4, b at 8 and
            // a at 12. BitConverter writes them in the machine's byte order.
            byte[] bytes = new byte[16];
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(color.r), 0, bytes, 0, 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(color.g), 0, bytes, 4, 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(color.b), 0, bytes, 8, 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(color.a), 0, bytes, 12, 4);
            return bytes;
        }

        /// <summary>
        /// Reads the same four offsets that SerializeColor writes. An array shorter than 16 bytes
        /// makes BitConverter.ToSingle throw.
        /// </summary>
        static object DeserializeColor(byte[] bytes)
        {
            return new Color
            {
                r = System.BitConverter.ToSingle(bytes, 0),
                g = System.BitConverter.ToSingle(bytes, 4),
                b = System.BitConverter.ToSingle(bytes, 8),
                a = System.BitConverter.ToSingle(bytes, 12)
            };
        }

        #endregion

        /// <summary>
        /// EnsureInitialized runs before saveData is read so the saved player name is available.
        /// The name is copied here and applied to Photon in Start.
        /// </summary>
        void Awake()
        {
            RegisterPhotonCustomTypes();
            CCDS_SaveGameManager.EnsureInitialized();
            playerName = CCDS_SaveGameManager.saveData.playerName;
        }

        void Start()
        {
            PhotonNetwork.NickName = playerName;
            // With scene sync enabled, clients load whatever scene the master client loads;
            // OnPhotonSceneLoaded then pauses their message queue.
            PhotonNetwork.AutomaticallySyncScene = true;

            // Each rate is clamped before the ordering check. For example, settings of 80 and 40
            // become 60 and 30. Settings of 10 and 20 become 10 and 20, and then the check below
            // lowers serialization to 10.
            int sendRate = Mathf.Clamp(CCDS_Settings.Instance.photonSendRate, 10, 60);
            int serializationRate = Mathf.Clamp(CCDS_Settings.Instance.photonSerializationRate, 5, 30);

            if (serializationRate > sendRate)
            {
                CCDS.DebugLogWarning($"CCDS Network Manager: SerializationRate ({serializationRate}) cannot exceed SendRate ({sendRate}). Adjusting SerializationRate to {sendRate}.");
                serializationRate = sendRate;
            }

            PhotonNetwork.SendRate = sendRate;
            PhotonNetwork.SerializationRate = serializationRate;

            CCDS.DebugLog($"CCDS Network Manager: Photon rates configured - SendRate: {sendRate} Hz, SerializationRate: {serializationRate} Hz");
        }

        public override void OnEnable()
        {
            base.OnEnable();
            // The subscription is removed in OnDisable, so a disabled manager does not react to
            // scene loads.
            SceneManager.sceneLoaded += OnPhotonSceneLoaded;
        }

        public override void OnDisable()
        {
            base.OnDisable();
            SceneManager.sceneLoaded -= OnPhotonSceneLoaded;
        }

        void OnPhotonSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Clients must wait for scene-level Photon components/scripts to be initialized
            // before processing incoming network messages.
            // Master client loads its own scene, so no pause is needed for it.
            if (IsMultiplayer && InRoom)
            {
                // Both the master and the other clients record the new build index; only the pause
                // that follows is limited to non-master clients.
                CCDS.SetScene(scene.buildIndex);

                if (!PhotonNetwork.IsMasterClient)
                {
                    PhotonNetwork.IsMessageQueueRunning = false;
                    CCDS.DebugLog("CCDS Network Manager: Message queue paused - scene loaded.");
                }
            }
        }

        #region Connection Management

        /// <summary>
        /// Connect to Photon servers
        /// </summary>
        public void ConnectToPhoton()
        {
            // The mode switches to multiplayer even when the early return below skips the
            // connection call.
            networkMode = NetworkMode.Multiplayer;

            if (PhotonNetwork.IsConnectedAndReady)
            {
                CCDS.DebugLog("CCDS Network Manager: Already connected to Photon.");
                return;
            }

            // Connecting is asynchronous. Success arrives later in OnConnectedToMaster, and
            // failure arrives in OnDisconnected with a cause.
            PhotonNetwork.ConnectUsingSettings();
            CCDS_Events.Event_OnNetworkConnectionStarted();
        }

        /// <summary>
        /// Join the lobby
        /// </summary>
        public void JoinLobby()
        {
            // The order of checks matters: a join already in progress and an existing lobby
            // membership are both reported as normal, and only a missing connection is reported as
            // an error.
            if (PhotonNetwork.NetworkClientState == ClientState.JoiningLobby)
            {
                CCDS.DebugLog("CCDS Network Manager: Already joining lobby. Waiting for response...");
                return;
            }

            if (InLobby)
            {
                CCDS.DebugLog("Already in lobby.");
                return;
            }

            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS.DebugLogError("CCDS Network Manager: Not connected to Photon. Cannot join lobby.");
                return;
            }

            PhotonNetwork.JoinLobby();
            CCDS.DebugLog("Joining lobby...");
        }

        /// <summary>
        /// Disconnect from Photon
        /// </summary>
        public void DisconnectFromPhoton()
        {
            // Without a connection this returns without raising anything. Otherwise OnDisconnected
            // fires later and handles any pending scene load.
            if (!PhotonNetwork.IsConnected)
            {
                return;
            }

            PhotonNetwork.Disconnect();
        }

        #endregion

        #region Room Management

        /// <summary>
        /// Create a room, generating a default name when none is given
        /// </summary>
        public void CreateRoom(string name = null)
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS.DebugLogError("CCDS Network Manager: Not connected to Photon. Cannot create room.");
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS.DebugLogError("CCDS Network Manager: Already in a room. Leave current room before creating a new one.");
                return;
            }

            if (string.IsNullOrEmpty(name))
            {
                // Random.Range with integer arguments excludes the upper bound, so the suffix is
                // 1000–9998. For example, playerName "Alex" could produce "Alex's Room 4821".
                name = $"{playerName}'s Room {UnityEngine.Random.Range(1000, 9999)}";
            }

            // Stored before the server responds. A failed creation is handled in
            // OnCreateRoomFailed, which falls back to single player.
            roomName = name;

            RoomOptions roomOptions = new RoomOptions();
            roomOptions.MaxPlayers = (byte)maxPlayersPerRoom;
            roomOptions.IsVisible = roomIsVisible;
            roomOptions.IsOpen = roomIsOpen;
            // CleanupCacheOnLeave drops a leaving player's cached events and networked objects.
            // PublishUserId exposes user IDs to the other players in the room.
            roomOptions.CleanupCacheOnLeave = true;
            roomOptions.PublishUserId = true;

            // Set mission type
            if (string.IsNullOrEmpty(missionType))
            {
                missionType = defaultMissionType;
            }

            // gameStarted is always true and scene is the current build index. These keys, plus
            // missionType, are listed for the lobby because random matchmaking can only filter on
            // lobby-visible properties, and JoinRandomRoom filters on gameStarted and missionType.
            Hashtable roomProperties = new Hashtable();
            roomProperties["missionType"] = missionType;
            roomProperties["gameStarted"] = true;
            roomProperties["scene"] = CCDS.GetScene();
            roomOptions.CustomRoomProperties = roomProperties;

            roomOptions.CustomRoomPropertiesForLobby = new string[] { "missionType", "gameStarted", "scene" };

            PhotonNetwork.CreateRoom(roomName, roomOptions);
        }

        /// <summary>
        /// Create a room with a specific name and custom options
        /// </summary>
        public void CreateRoomWithOptions(string name, RoomOptions roomOptions, TypedLobby typedLobby = null)
        {
            // Unlike CreateRoom, the caller's options are passed through unchanged, so
            // missionType, gameStarted and scene are added only if the caller included them. A
            // room without them is skipped by JoinRandomRoom's filter.
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS.DebugLogError("CCDS Network Manager: Not connected to Photon. Cannot create room.");
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS.DebugLogError("CCDS Network Manager: Already in a room. Leave current room before creating a new one.");
                return;
            }

            // A null lobby means the default lobby, which is the same lobby JoinOrCreateRoom uses.
            if (typedLobby == null)
            {
                typedLobby = TypedLobby.Default;
            }

            roomName = name;
            PhotonNetwork.CreateRoom(roomName, roomOptions, typedLobby);
        }

        /// <summary>
        /// Join a room by name
        /// </summary>
        public void JoinRoom(string name)
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS.DebugLogError("CCDS Network Manager: Not connected to Photon. Cannot join room.");
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS.DebugLogError("CCDS Network Manager: Already in a room. Leave current room before joining another.");
                return;
            }

            // When the join fails, OnJoinRoomFailed logs it and falls back to single player.
            roomName = name;
            PhotonNetwork.JoinRoom(roomName);
        }

        /// <summary>
        /// Join existing room or create a new one if it doesn't exist
        /// </summary>
        public void JoinOrCreateRoom(string name)
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS.DebugLogError("CCDS Network Manager: Not connected to Photon. Cannot join or create room.");
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS.DebugLogError("CCDS Network Manager: Already in a room. Leave current room before joining another.");
                return;
            }

            // Unlike CreateRoom, no name is generated, because the name is what lets different
            // clients meet in the same room.
            if (string.IsNullOrEmpty(name))
            {
                CCDS.DebugLogError("CCDS Network Manager: Room name is required for JoinOrCreateRoom.");
                return;
            }

            roomName = name;

            // These options and properties only take effect if the server has to create the room.
            // Joining an existing room keeps that room's settings.
            RoomOptions roomOptions = new RoomOptions();
            roomOptions.MaxPlayers = (byte)maxPlayersPerRoom;
            roomOptions.IsVisible = roomIsVisible;
            roomOptions.IsOpen = roomIsOpen;
            roomOptions.CleanupCacheOnLeave = true;
            roomOptions.PublishUserId = true;

            if (string.IsNullOrEmpty(missionType))
            {
                missionType = defaultMissionType;
            }

            Hashtable roomProperties = new Hashtable();
            roomProperties["missionType"] = missionType;
            roomProperties["gameStarted"] = true;
            roomProperties["scene"] = CCDS.GetScene();
            roomOptions.CustomRoomProperties = roomProperties;

            roomOptions.CustomRoomPropertiesForLobby = new string[] { "missionType", "gameStarted", "scene" };

            PhotonNetwork.JoinOrCreateRoom(roomName, roomOptions, TypedLobby.Default);
        }

        /// <summary>
        /// Join a random available room matching the current mission type
        /// </summary>
        public void JoinRandomRoom()
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS.DebugLogError("CCDS Network Manager: Not connected to Photon. Cannot join random room.");
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS.DebugLogError("CCDS Network Manager: Already in a room. Leave current room before joining another.");
                return;
            }

            // A room matches only if it has gameStarted true and, when missionType is non-empty,
            // the same mission type. The byte argument also requires the room's maximum player
            // count to equal maxPlayersPerRoom. When nothing matches, OnJoinRandomFailed creates a
            // new room.
            Hashtable expectedProperties = new Hashtable();
            expectedProperties["gameStarted"] = true;

            if (!string.IsNullOrEmpty(missionType))
            {
                expectedProperties["missionType"] = missionType;
            }

            PhotonNetwork.JoinRandomRoom(expectedProperties, (byte)maxPlayersPerRoom);
        }

        /// <summary>
        /// Leave current multiplayer room
        /// </summary>
        public void LeaveRoom()
        {
            // When the leave succeeds, OnLeftRoom clears marker tracking and updates the rejoin
            // flag.
            if (!InRoom)
            {
                CCDS.DebugLogError("CCDS Network Manager: Not in a room. Cannot leave");
                return;
            }

            PhotonNetwork.LeaveRoom();
        }

        /// <summary>
        /// Resume message queue after player has finished initializing.
        /// </summary>
        public void ResumeMessageQueue()
        {
            // Counterpart to the pause in OnPhotonSceneLoaded. The guard keeps repeated calls from
            // logging, and OnDisconnected also turns the queue back on.
            if (!PhotonNetwork.IsMessageQueueRunning)
            {
                PhotonNetwork.IsMessageQueueRunning = true;
                CCDS.DebugLog("CCDS Network Manager: Message queue resumed after player initialization.");
            }
        }

        #endregion

        #region Game Mode Management

        /// <summary>
        /// Switch to single player mode
        /// </summary>
        public void SetSinglePlayerMode()
        {
            networkMode = NetworkMode.SinglePlayer;
            // Disconnect is called without checking the connection, and the mode-changed event
            // fires immediately rather than after the disconnect completes.
            PhotonNetwork.Disconnect();
            CCDS_Events.Event_OnNetworkModeChanged(false);
        }

        /// <summary>
        /// Switch to multiplayer mode
        /// </summary>
        public void SetMultiplayerMode()
        {
            networkMode = NetworkMode.Multiplayer;
            if (!PhotonNetwork.IsConnected)
            {
                // The connection starts only when none exists, and the event below fires before
                // connecting finishes.
                ConnectToPhoton();
            }
            CCDS_Events.Event_OnNetworkModeChanged(true);
        }

        #endregion

        #region Player Management

        /// <summary>
        /// Spawn network player vehicle
        /// </summary>
        public GameObject SpawnNetworkPlayer(GameObject vehiclePrefab, Vector3 position, Quaternion rotation)
        {
            if (!IsMultiplayer || !InRoom)
            {
                CCDS.DebugLogError("CCDS Network Manager: Cannot spawn player - not in multiplayer room.");
                return null;
            }

            if (vehiclePrefab == null)
            {
                CCDS.DebugLogError("CCDS Network Manager: Cannot spawn player - vehicle prefab is null.");
                return null;
            }

            // PhotonNetwork.Instantiate loads by resource path, so the prefab must exist under a
            // Resources folder as "Player Vehicles/<prefab name>". The prefab passed in supplies
            // only its name.
            GameObject player = PhotonNetwork.Instantiate("Player Vehicles/" + vehiclePrefab.name, position, rotation);

            CCDS_Events.Event_OnNetworkPlayerSpawned(player);
            return player;
        }

        /// <summary>
        /// Signal that this player has loaded and initialized
        /// </summary>
        public void SignalPlayerReady()
        {
            if (!InRoom)
            {
                return;
            }

            // Both keys sync to every client in the room. joinTime uses PhotonNetwork.Time, the
            // shared server clock, so values from different players can be compared.
            Hashtable joinProperties = new Hashtable();
            joinProperties["playerLoaded"] = true;
            joinProperties["joinTime"] = PhotonNetwork.Time;

            PhotonNetwork.LocalPlayer.SetCustomProperties(joinProperties);
        }

        /// <summary>
        /// Check if a player has finished loading
        /// </summary>
        public bool IsPlayerLoaded(Player player)
        {
            if (player == null)
                return false;

            // The stored value is unboxed directly as bool. A player who never called
            // SignalPlayerReady has no key and counts as not loaded.
            if (player.CustomProperties.TryGetValue("playerLoaded", out object loaded))
            {
                return (bool)loaded;
            }

            return false;
        }

        #endregion

        #region Mission Management

        /// <summary>
        /// Get current room's mission type
        /// </summary>
        public string GetCurrentMissionType()
        {
            // Falls back to defaultMissionType when not in a room, when the key is absent, or when
            // its value is null. Any other stored value is returned through ToString.
            if (!InRoom || PhotonNetwork.CurrentRoom == null)
                return defaultMissionType;

            if (PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("missionType"))
            {
                object missionType = PhotonNetwork.CurrentRoom.CustomProperties["missionType"];
                if (missionType != null)
                {
                    return missionType.ToString();
                }
            }

            return defaultMissionType;
        }

        #endregion

        #region Room Scene Management

        /// <summary>
        /// Get the scene for current room
        /// </summary>
        public int GetCurrentRoomScene()
        {
            // Outside a room, or without a usable scene property, the answer is the locally
            // recorded scene from CCDS.GetScene.
            if (!InRoom || PhotonNetwork.CurrentRoom == null)
                return CCDS.GetScene();

            if (PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("scene"))
            {
                object scene = PhotonNetwork.CurrentRoom.CustomProperties["scene"];
                if (scene != null)
                {
                    return (int)scene;
                }
            }

            return CCDS.GetScene();
        }

        /// <summary>
        /// Get friendly display name for scene from build index
        /// </summary>
        public static string GetSceneDisplayName(int sceneIndex)
        {
            // An index with no scene in the build settings yields an empty path, which gives a
            // label such as "Scene 7".
            string scenePath = SceneUtility.GetScenePathByBuildIndex(sceneIndex);
            if (string.IsNullOrEmpty(scenePath))
            {
                return "Scene " + sceneIndex;
            }
            // Example: "Assets/Scenes/CCDS_City_Night.unity" becomes "CCDS_City_Night". The
            // 5-character prefix is then stripped to give "City_Night", and underscores become
            // spaces to give "City Night".
            string sceneName = System.IO.Path.GetFileNameWithoutExtension(scenePath);

            if (sceneName.StartsWith("CCDS_"))
            {
                sceneName = sceneName.Substring(5);
            }

            sceneName = sceneName.Replace("_", " ");
            return sceneName;
        }

        /// <summary>
        /// Disconnect from Photon and load scene by build index after disconnect completes
        /// </summary>
        public void DisconnectAndLoadScene(int sceneIndex)
        {
            // When connected, the scene loads in OnDisconnected rather than here, so the load waits
            // until Photon has fully disconnected.
            if (!PhotonNetwork.IsConnected)
            {
                // Clearing the pending index keeps an older request from loading again on a later
                // disconnect.
                sceneToLoadAfterDisconnect = -1;
                SceneManager.LoadScene(sceneIndex);
                return;
            }

            sceneToLoadAfterDisconnect = sceneIndex;
            PhotonNetwork.Disconnect();
        }

        #endregion

        #region Auto Start Multiplayer

        /// <summary>
        /// Auto-connect to Photon and join/create a multiplayer room.
        /// </summary>
        public void AutoStartMultiplayer()
        {
            // Returns when already connected and in a room. Otherwise the connection is started
            // and the coroutine joins once it is ready.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                return;
            }

            SetMultiplayerMode();
            StartCoroutine(AutoStartMultiplayerRoutine());
        }

        private System.Collections.IEnumerator AutoStartMultiplayerRoutine()
        {
            float timeout = 15f;
            float elapsed = 0f;

            // The 15-second limit is counted in scaled frame time, so a Time.timeScale of 0 stops
            // the countdown.
            while (!PhotonNetwork.IsConnectedAndReady && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            // On timeout the player is told and CCDS_GameplayManager, if present, switches to
            // single player. No room join is attempted.
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS.DebugLog("CCDS Network Manager: Auto-start failed - connection timeout");
                if (CCDS_UI_Informer.Instance)
                {
                    CCDS_UI_Informer.Instance.Info("Failed to connect. Starting in singleplayer mode.");
                }
                if (CCDS_GameplayManager.Instance)
                {
                    CCDS_GameplayManager.Instance.FallbackToSingleplayer();
                }
                yield break;
            }

            if (CCDS_UI_Informer.Instance)
            {
                CCDS_UI_Informer.Instance.Info("Joining multiplayer...");
            }

            // If no matching room exists, OnJoinRandomFailed calls CreateRoom, so this player
            // becomes the host of a new room.
            JoinRandomRoom();
        }

        /// <summary>
        /// Connect to Photon using specific region
        /// </summary>
        /// <param name="regionCode">Region code (e.g., "asia", "eu", "us", "jp")</param>
        public void ConnectToRegion(string regionCode)
        {
            networkMode = NetworkMode.Multiplayer;

            // The region can only change before connecting; disconnect first to switch.
            if (PhotonNetwork.IsConnected)
            {
                CCDS.DebugLogWarning("CCDS Network Manager: Already connected to Photon. Disconnect first before changing regions.");
                return;
            }

            if (!string.IsNullOrEmpty(regionCode))
            {
                // The code is lowercased before it is stored, for example "EU" becomes "eu". The
                // setting stays on the shared server settings, so later ConnectToPhoton calls also
                // use this region.
                PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = regionCode.ToLower();
                CCDS.DebugLog("CCDS Network Manager: Connecting to region: " + regionCode);
            }
            else
            {
                // An empty FixedRegion lets Photon pick the best region itself.
                PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = "";
                CCDS.DebugLog("CCDS Network Manager: Connecting to best available region");
            }

            PhotonNetwork.ConnectUsingSettings();
            CCDS_Events.Event_OnNetworkConnectionStarted();
        }

        #endregion

        #region Marker Player Tracking

        /// <summary>
        /// Register that a player is entering a marker using their custom properties
        /// </summary>
        public void RegisterPlayerInMarker(int markerViewID, int actorNumber)
        {
            // Only the local player's own entry can be changed here. Other players' markers arrive
            // through OnPlayerPropertiesUpdate once they publish their own property.
            if (!IsMultiplayer || !InRoom)
                return;

            if (actorNumber != PhotonNetwork.LocalPlayer.ActorNumber)
                return;

            // The current list is read from the local player's custom properties, not from
            // markerPlayerTracking. HashSet.Add returns false for a marker already listed, so no
            // redundant update is sent.
            HashSet<int> currentMarkers = GetPlayerMarkers(PhotonNetwork.LocalPlayer);

            if (currentMarkers.Add(markerViewID))
            {
                // Nothing changes markerPlayerTracking directly. The local set updates when the
                // property change comes back through OnPlayerPropertiesUpdate.
                UpdateLocalMarkerProperty(currentMarkers);
            }
        }

        /// <summary>
        /// Register that a player is leaving a marker
        /// </summary>
        public void UnregisterPlayerInMarker(int markerViewID, int actorNumber)
        {
            if (!IsMultiplayer || !InRoom)
                return;

            if (actorNumber != PhotonNetwork.LocalPlayer.ActorNumber)
                return;

            HashSet<int> currentMarkers = GetPlayerMarkers(PhotonNetwork.LocalPlayer);
            // Only an actual removal triggers a property update; removing a marker that was not
            // listed sends nothing.
            if (currentMarkers.Remove(markerViewID))
            {
                UpdateLocalMarkerProperty(currentMarkers);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can modify the result without touching the tracking map. An
        /// unknown marker gives an empty set.
        /// </summary>
        public HashSet<int> GetPlayersInMarker(int markerViewID)
        {
            if (markerPlayerTracking.ContainsKey(markerViewID))
            {
                return new HashSet<int>(markerPlayerTracking[markerViewID]);
            }
            return new HashSet<int>();
        }

        /// <summary>
        /// Removes only the local player from the marker; other players' entries stay until their
        /// own properties change or they leave.
        /// </summary>
        public void ClearMarkerTracking(int markerViewID)
        {
            if (!IsMultiplayer || !InRoom)
                return;
            UnregisterPlayerInMarker(markerViewID, PhotonNetwork.LocalPlayer.ActorNumber);
        }

        /// <summary>
        /// Parses the comma-separated property. For example, "12,1005" gives {12, 1005}. Pieces
        /// that fail int.TryParse are skipped, and a missing or empty value gives an empty set. The
        /// value is cast to string.
        /// </summary>
        private HashSet<int> GetPlayerMarkers(Player player)
        {
            HashSet<int> markers = new HashSet<int>();

            if (player.CustomProperties.ContainsKey(PLAYER_MARKERS_PROPERTY))
            {
                string markerList = (string)player.CustomProperties[PLAYER_MARKERS_PROPERTY];
                if (!string.IsNullOrEmpty(markerList))
                {
                    string[] markerIds = markerList.Split(',');
                    foreach (string id in markerIds)
                    {
                        if (int.TryParse(id, out int viewID))
                        {
                            markers.Add(viewID);
                        }
                    }
                }
            }

            return markers;
        }

        private void UpdateLocalMarkerProperty(HashSet<int> markers)
        {
            // Entries follow the set's enumeration order, for example {5, 9} becomes "5,9". An
            // empty set becomes "", which GetPlayerMarkers reads back as no markers.
            string markerList = string.Join(",", markers);
            Hashtable props = new Hashtable();
            props[PLAYER_MARKERS_PROPERTY] = markerList;
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        /// <summary>
        /// Makes the tracking map match one player's published list. It first removes the player
        /// from markers no longer listed, then adds them to newly listed ones, raising a count
        /// event for each change. Example: the player is tracked in 5 and 9 and the property now
        /// reads "9,12". Marker 5 loses them, and its entry is dropped if empty. Marker 9 is
        /// unchanged and raises no event. Marker 12 gains them.
        /// </summary>
        private void UpdateTrackingForPlayer(Player player)
        {
            int actorNumber = player.ActorNumber;
            HashSet<int> currentMarkers = GetPlayerMarkers(player);

            // Markers to leave are collected first because the dictionary cannot be modified while
            // it is being enumerated.
            List<int> markersToRemove = new List<int>();
            foreach (var kvp in markerPlayerTracking)
            {
                if (kvp.Value.Contains(actorNumber) && !currentMarkers.Contains(kvp.Key))
                {
                    markersToRemove.Add(kvp.Key);
                }
            }

            foreach (int markerID in markersToRemove)
            {
                if (markerPlayerTracking.ContainsKey(markerID))
                {
                    markerPlayerTracking[markerID].Remove(actorNumber);
                    OnMarkerPlayerCountChanged?.Invoke(markerID, markerPlayerTracking[markerID].Count);
                    if (markerPlayerTracking[markerID].Count == 0)
                    {
                        markerPlayerTracking.Remove(markerID);
                    }
                }
            }

            foreach (int markerID in currentMarkers)
            {
                if (!markerPlayerTracking.ContainsKey(markerID))
                {
                    markerPlayerTracking[markerID] = new HashSet<int>();
                }
                // HashSet.Add returns false for a marker the player was already in, so unchanged
                // memberships raise no event.
                if (markerPlayerTracking[markerID].Add(actorNumber))
                {
                    OnMarkerPlayerCountChanged?.Invoke(markerID, markerPlayerTracking[markerID].Count);
                }
            }
        }

        #endregion

        #region Photon Callbacks

        public override void OnConnectedToMaster()
        {
            // Only the event is raised; joining a lobby or room is left to the caller.
            CCDS_Events.Event_OnNetworkConnected();
        }

        public override void OnDisconnected(DisconnectCause cause)
        {
            // The queue is turned back on so that a client paused by a scene load is not left with
            // a stopped queue after the connection drops.
            PhotonNetwork.IsMessageQueueRunning = true;

            CCDS_Events.Event_OnNetworkDisconnected(cause.ToString());

            // The switch only chooses the log and UI message. Of all the causes, only the two
            // timeouts start an automatic reconnection.
            switch (cause)
            {
                case DisconnectCause.MaxCcuReached:
                    CCDS.DebugLogWarning("CCDS Network Manager: Server is full");
                    if (CCDS_UI_Informer.Instance)
                    {
                        CCDS_UI_Informer.Instance.Info("Server is full. Please try again later.");
                    }
                    break;

                case DisconnectCause.InvalidAuthentication:
                    CCDS.DebugLogError("CCDS Network Manager: Authentication failed");
                    if (CCDS_UI_Informer.Instance)
                    {
                        CCDS_UI_Informer.Instance.Info("Authentication failed. Please restart the game.");
                    }
                    break;

                case DisconnectCause.ServerTimeout:
                case DisconnectCause.ClientTimeout:
                    CCDS.DebugLogWarning("CCDS Network Manager: Connection timeout - attempting reconnection");
                    if (CCDS_UI_Informer.Instance)
                    {
                        CCDS_UI_Informer.Instance.Info("Connection lost. Attempting to reconnect...");
                    }
                    StartCoroutine(AttemptReconnection());
                    break;

                case DisconnectCause.DisconnectByServerLogic:
                case DisconnectCause.DisconnectByServerReasonUnknown:
                    CCDS.DebugLogWarning("CCDS Network Manager: Disconnected by server");
                    if (CCDS_UI_Informer.Instance)
                    {
                        CCDS_UI_Informer.Instance.Info("Disconnected from server.");
                    }
                    break;

                case DisconnectCause.ExceptionOnConnect:
                case DisconnectCause.Exception:
                    CCDS.DebugLogError("CCDS Network Manager: Connection exception occurred");
                    if (CCDS_UI_Informer.Instance)
                    {
                        CCDS_UI_Informer.Instance.Info("Connection error occurred.");
                    }
                    break;

                default:
                    CCDS.DebugLog($"CCDS Network Manager: Disconnected - {cause}");
                    break;
            }

            // A pending load from DisconnectAndLoadScene runs after any cause, including timeouts
            // that also started a reconnection. The index is reset before loading so that the load
            // happens once.
            if (sceneToLoadAfterDisconnect != -1)
            {
                int sceneIndex = sceneToLoadAfterDisconnect;
                sceneToLoadAfterDisconnect = -1;
                SceneManager.LoadScene(sceneIndex);
            }
        }

        private IEnumerator AttemptReconnection()
        {
            // After a one-second delay, the reconnect goes ahead only if the client is still
            // disconnected and still in multiplayer mode. Switching to single player in the
            // meantime cancels it.
            yield return new WaitForSeconds(1f);

            if (!PhotonNetwork.IsConnected && networkMode == NetworkMode.Multiplayer)
            {
                if (wasInRoomBeforeDisconnect)
                {
                    CCDS.DebugLog("CCDS Network Manager: Attempting to reconnect and rejoin room...");

                    // ReconnectAndRejoin returns false when it cannot start, for example without
                    // stored room data. In that case the slower connect-then-join path runs.
                    if (!PhotonNetwork.ReconnectAndRejoin())
                    {
                        CCDS.DebugLog("CCDS Network Manager: ReconnectAndRejoin failed, falling back to ConnectUsingSettings...");
                        StartCoroutine(ReconnectAndJoinLastRoom());
                    }
                }
                else
                {
                    CCDS.DebugLog("CCDS Network Manager: Reconnecting to master server...");
                    PhotonNetwork.ConnectUsingSettings();
                }

                // Reset after every attempt. A later timeout reconnects without rejoining unless
                // OnJoinedRoom has set the flag again.
                wasInRoomBeforeDisconnect = false;
            }
        }

        private IEnumerator ReconnectAndJoinLastRoom()
        {
            // Cleared in advance because OnJoinedRoom rebuilds the marker map from all players'
            // properties.
            markerPlayerTracking.Clear();

            PhotonNetwork.ConnectUsingSettings();

            float timeout = 15f;
            float elapsed = 0f;
            // Same 15-second scaled-time wait as the auto-start routine. On timeout it only logs;
            // it does not fall back to single player.
            while (!PhotonNetwork.IsConnectedAndReady && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS.DebugLog("CCDS Network Manager: Reconnection timeout - failed to connect to master server.");
                yield break;
            }

            if (!string.IsNullOrEmpty(lastRoomName))
            {
                CCDS.DebugLog($"CCDS Network Manager: Connected, attempting to rejoin room: {lastRoomName}");
                // If the room no longer exists, OnJoinRoomFailed falls back to single player.
                PhotonNetwork.JoinRoom(lastRoomName);
            }
            else
            {
                CCDS.DebugLog("CCDS Network Manager: Connected to master server. No room to rejoin.");
            }
        }

        public override void OnJoinedLobby()
        {
            CCDS_Events.Event_OnNetworkLobbyJoined();
        }

        public override void OnJoinedRoom()
        {
            // Rebuilt from every player's current properties, so markers that others entered
            // before this client joined are counted as well.
            markerPlayerTracking.Clear();

            foreach (Player player in PhotonNetwork.PlayerList)
            {
                UpdateTrackingForPlayer(player);
            }

            wasInRoomBeforeDisconnect = true;
            lastRoomName = PhotonNetwork.CurrentRoom.Name;
            // Runs after the rejoin state is recorded, so other clients see playerLoaded and
            // joinTime once the join completes.
            SignalPlayerReady();

            CCDS_Events.Event_OnNetworkRoomJoined(PhotonNetwork.CurrentRoom.Name);
        }

        public override void OnLeftRoom()
        {
            markerPlayerTracking.Clear();
            // A dropped connection leaves the room before OnDisconnected, which needs the flag
            // to rejoin; only a leave while still connected clears it.
            wasInRoomBeforeDisconnect = !PhotonNetwork.IsConnected;
            CCDS_Events.Event_OnNetworkRoomLeft();
        }

        public override void OnCreateRoomFailed(short returnCode, string message)
        {
            CCDS.DebugLogError($"CCDS Network Manager: Create room failed: {message}");
            CCDS_Events.Event_OnNetworkRoomCreationFailed(message);

            // Without a room the session cannot continue online, so CCDS_GameplayManager, if
            // present, switches to single player.
            if (CCDS_GameplayManager.Instance)
            {
                CCDS_GameplayManager.Instance.FallbackToSingleplayer();
            }
        }

        public override void OnJoinRoomFailed(short returnCode, string message)
        {
            CCDS.DebugLogError($"CCDS Network Manager: Join room failed: {message}");
            CCDS_Events.Event_OnNetworkRoomJoinFailed(message);

            if (CCDS_GameplayManager.Instance)
            {
                CCDS_GameplayManager.Instance.FallbackToSingleplayer();
            }
        }

        public override void OnJoinRandomFailed(short returnCode, string message)
        {
            // No matching room was found, so a new one is created with a generated name and the
            // current mission type.
            CreateRoom();
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            CCDS_Events.Event_OnNetworkPlayerJoined(newPlayer.NickName);
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            // A player who has left no longer sends property updates, so their marker memberships
            // are removed here.
            CleanupPlayerFromAllMarkers(otherPlayer.ActorNumber);
            CCDS_Events.Event_OnNetworkPlayerLeft(otherPlayer.NickName);
        }

        private void CleanupPlayerFromAllMarkers(int actorNumber)
        {
            List<int> markersToRemove = new List<int>();
            List<KeyValuePair<int, int>> changedMarkers = new List<KeyValuePair<int, int>>();

            // Removing from a set while enumerating is allowed because only the value changes.
            // Empty marker keys are removed after the loop, and count events fire only after
            // enumeration finishes.
            foreach (var kvp in markerPlayerTracking)
            {
                if (kvp.Value.Contains(actorNumber))
                {
                    kvp.Value.Remove(actorNumber);
                    changedMarkers.Add(new KeyValuePair<int, int>(kvp.Key, kvp.Value.Count));
                    if (kvp.Value.Count == 0)
                    {
                        markersToRemove.Add(kvp.Key);
                    }
                }
            }

            foreach (var change in changedMarkers)
            {
                OnMarkerPlayerCountChanged?.Invoke(change.Key, change.Value);
            }

            foreach (int markerID in markersToRemove)
            {
                markerPlayerTracking.Remove(markerID);
            }
        }

        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            CCDS_Events.Event_OnNetworkMasterClientChanged(newMasterClient.NickName);
        }

        public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
            // Only a change to the marker key rebuilds tracking; other keys such as playerLoaded
            // are ignored here.
            if (changedProps.ContainsKey(PLAYER_MARKERS_PROPERTY))
            {
                UpdateTrackingForPlayer(targetPlayer);
            }
        }

        public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            // Keeps the local missionType equal to the room's value, so later random joins and
            // room creation use it. A null value leaves the field unchanged.
            if (propertiesThatChanged.ContainsKey("missionType"))
            {
                object missionTypeObj = propertiesThatChanged["missionType"];
                if (missionTypeObj != null)
                {
                    missionType = missionTypeObj.ToString();
                }
            }
        }

        #endregion
    }
}
