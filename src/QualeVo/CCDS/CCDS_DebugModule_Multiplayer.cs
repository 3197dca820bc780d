/*
 * Drives a debug panel for Photon multiplayer: a tester can connect, move between lobby and rooms,
 * change room settings, simulate lag and packet loss, and spawn a networked test vehicle.
 * OnInitialize wires the buttons, sliders and toggles, mostly to calls on
 * CCDS_NetworkManager.Instance or PhotonNetwork. It also subscribes to the connected event so the
 * client goes on into the lobby. While the module is active, OnModuleUpdate refreshes the status,
 * room, player and stats texts and the interactable state of the controls about every half second
 * of unscaled time. Per-second traffic rates come from byte totals kept between those refreshes,
 * so the refresh timer and the stored totals are shared state.
 */
using Photon.Pun;
using Photon.Realtime;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Debug module for testing network multiplayer functionality.
    /// Allows testing connection, room management, player spawning, and network stats.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Debug/CCDS Debug Module - Multiplayer")]
    public class CCDS_DebugModule_Multiplayer : CCDS_DebugModule
    {

        [Tooltip("Text displaying current connection status.")]
        public TextMeshProUGUI connectionStatusText;

        [Tooltip("Button to connect to Photon servers.")]
        public Button connectButton;

        [Tooltip("Button to disconnect from Photon servers.")]
        public Button disconnectButton;

        [Tooltip("Toggle between SinglePlayer and Multiplayer modes.")]
        public Toggle networkModeToggle;

        [Tooltip("Text displaying current network mode.")]
        public TextMeshProUGUI networkModeText;

        [Tooltip("Input field for entering room name.")]
        public TMP_InputField roomNameInput;

        [Tooltip("Button to create a new room.")]
        public Button createRoomButton;

        [Tooltip("Button to join a specific room by name.")]
        public Button joinRoomButton;

        [Tooltip("Button to join any available random room.")]
        public Button joinRandomButton;

        [Tooltip("Button to leave the current room.")]
        public Button leaveRoomButton;

        [Tooltip("Button to quickly join a debug test room.")]
        public Button debugRoomButton;

        [Tooltip("Slider to set maximum players per room.")]
        public Slider maxPlayersSlider;

        [Tooltip("Text displaying max players value.")]
        public TextMeshProUGUI maxPlayersText;

        [Tooltip("Toggle to make room visible in lobby.")]
        public Toggle roomVisibleToggle;

        [Tooltip("Toggle to allow new players to join room.")]
        public Toggle roomOpenToggle;

        [Tooltip("Text displaying current room details.")]
        public TextMeshProUGUI roomInfoText;

        [Tooltip("Text displaying list of players in room.")]
        public TextMeshProUGUI playerListText;

        [Tooltip("Text displaying detailed network stats.")]
        public TextMeshProUGUI networkStatsText;

        [Tooltip("Slider to simulate network latency.")]
        public Slider latencySlider;

        [Tooltip("Text displaying simulated latency value.")]
        public TextMeshProUGUI latencyText;

        [Tooltip("Toggle to simulate packet loss.")]
        public Toggle packetLossToggle;

        [Tooltip("Slider to set packet loss percentage.")]
        public Slider packetLossSlider;

        [Tooltip("Text displaying packet loss percentage.")]
        public TextMeshProUGUI packetLossText;

        [Tooltip("Button to spawn test AI players.")]
        public Button spawnAIButton;

        [Tooltip("Button to kick all other players (master only).")]
        public Button kickAllButton;

        [Tooltip("Toggle for automatic reconnection on disconnect.")]
        public Toggle autoReconnectToggle;

        /// <summary>
        /// Seconds of unscaled time since the last refresh; UpdateNetworkStats reads it as the
        /// elapsed interval before OnModuleUpdate resets it.
        /// </summary>
        private float statsUpdateTimer = 0f;
        /// <summary>
        /// Shown as the per-second "Out" rate in the stats text; it is worked out from the change
        /// in the peer's total bytes between two stats refreshes.
        /// </summary>
        private long bytesSent = 0;
        /// <summary>
        /// Per-second "In" rate, found the same way as bytesSent but from the change in the peer's
        /// BytesIn total.
        /// </summary>
        private long bytesReceived = 0;
        /// <summary>
        /// Peer byte totals seen at the previous stats refresh. Both start at 0, so the first
        /// refresh counts every byte moved so far as if it all arrived within that one interval.
        /// </summary>
        private long lastTotalBytesOut = 0;
        private long lastTotalBytesIn = 0;

        /// <summary>
        /// Initializes the multiplayer debug panel.
        /// </summary>
        protected override void OnInitialize()
        {
            moduleName = "Multiplayer";

            // Controls are wired before the room name is set and before the event subscription,
            // and each Setup method skips any reference left unassigned in the inspector. The
            // default room name gets a suffix from the int overload of Random.Range(1000, 9999),
            // which excludes its upper bound, so the suffix runs from 1000 to 9998.
            SetupButtons();
            SetupSliders();
            SetupToggles();

            // Set initial room name
            if (roomNameInput != null)
                roomNameInput.text = "DebugRoom_" + UnityEngine.Random.Range(1000, 9999);

            // Subscribe to network events
            CCDS_Events.OnNetworkConnected += OnNetworkConnected;
        }

        /// <summary>
        /// Removes the handler from the static CCDS_Events event so that event no longer holds this
        /// destroyed component or calls into it.
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribe from events
            CCDS_Events.OnNetworkConnected -= OnNetworkConnected;
        }

        /// <summary>
        /// Asks the manager to join the lobby once a connection is reported. The create, join and
        /// debug room buttons only become interactable when PhotonNetwork.InLobby is true, as set
        /// in UpdateButtonStates.
        /// </summary>
        private void OnNetworkConnected()
        {
            if (CCDS_NetworkManager.Instance != null)
                CCDS_NetworkManager.Instance.JoinLobby();
        }

        private void SetupButtons()
        {
            if (connectButton != null)
            {
                // Each listener looks up the manager singleton at click time, not at setup, so a
                // manager created after this panel still receives the call.
                connectButton.onClick.AddListener(() => {
                    if (CCDS_NetworkManager.Instance != null)
                    {
                        CCDS_NetworkManager.Instance.ConnectToPhoton();
                        CCDS.DebugLog("Connecting to Photon servers...");
                    }
                });
            }

            if (disconnectButton != null)
            {
                disconnectButton.onClick.AddListener(() => {
                    if (CCDS_NetworkManager.Instance != null)
                    {
                        CCDS_NetworkManager.Instance.DisconnectFromPhoton();
                        CCDS.DebugLog("Disconnecting from Photon...");
                    }
                });
            }

            if (createRoomButton != null)
            {
                createRoomButton.onClick.AddListener(() => {
                    if (CCDS_NetworkManager.Instance != null)
                    {
                        string roomName = (roomNameInput != null && !string.IsNullOrEmpty(roomNameInput.text)) ? roomNameInput.text : null;
                        CCDS_NetworkManager.Instance.CreateRoom(roomName);
                        CCDS.DebugLog("Creating room: " + (roomName ?? "Auto-generated name"));
                    }
                });
            }

            if (joinRoomButton != null)
            {
                joinRoomButton.onClick.AddListener(() => {
                    // Unlike create, joining needs a non-empty name. With an empty field the click
                    // does nothing, and UpdateButtonStates also keeps this button
                    // non-interactable.
                    if (roomNameInput != null && !string.IsNullOrEmpty(roomNameInput.text) && CCDS_NetworkManager.Instance != null)
                    {
                        CCDS_NetworkManager.Instance.JoinOrCreateRoom(roomNameInput.text);
                        CCDS.DebugLog("Joining or creating room: " + roomNameInput.text);
                    }
                });
            }

            if (joinRandomButton != null)
            {
                joinRandomButton.onClick.AddListener(() => {
                    if (CCDS_NetworkManager.Instance != null)
                    {
                        CCDS_NetworkManager.Instance.JoinRandomRoom();
                        CCDS.DebugLog("Joining random room...");
                    }
                });
            }

            if (leaveRoomButton != null)
            {
                leaveRoomButton.onClick.AddListener(() => {
                    // Acts only while PhotonNetwork reports being in a room; UpdateButtonStates
                    // enables the leave button only in that state.
                    if (PhotonNetwork.InRoom)
                    {
                        CCDS_NetworkManager.Instance.LeaveRoom();
                        CCDS.DebugLog("Leaving room...");
                    }
                });
            }

            if (debugRoomButton != null)
            {
                debugRoomButton.onClick.AddListener(() => {
                    debugPanel.JoinDebugRoom();
                });
            }

            if (spawnAIButton != null)
            {
                spawnAIButton.onClick.AddListener(() => {
                    SpawnTestAI();
                });
            }

            if (kickAllButton != null)
            {
                kickAllButton.onClick.AddListener(() => {
                    // Only the master client may close other connections. PlayerListOthers
                    // excludes the local player, so the master keeps its own connection; in a room
                    // with nobody else the loop runs zero times but the message is still logged.
                    if (PhotonNetwork.IsMasterClient)
                    {
                        foreach (var player in PhotonNetwork.PlayerListOthers)
                        {
                            PhotonNetwork.CloseConnection(player);
                        }
                        CCDS.DebugLog("Kicked all players");
                    }
                });
            }
        }

        private void SetupSliders()
        {
            if (maxPlayersSlider != null)
            {
                // The range is set before the value, so the starting value is clamped into 2 to
                // 20. A manager setting of 30 would show as 20, while the manager's own field
                // stays unchanged until the slider is moved.
                maxPlayersSlider.minValue = 2;
                maxPlayersSlider.maxValue = 20;

                // The value is assigned before the listener is added, so this sync does not call
                // back into the manager. The value 8 is used when no manager exists yet.
                if (CCDS_NetworkManager.Instance != null)
                    maxPlayersSlider.value = CCDS_NetworkManager.Instance.maxPlayersPerRoom;
                else
                    maxPlayersSlider.value = 8;

                maxPlayersSlider.onValueChanged.AddListener((float value) =>
                {
                    // The float is truncated, not rounded: with whole numbers off, 7.9 becomes 7
                    // in both the manager and the label.
                    int intValue = (int)value;

                    if (CCDS_NetworkManager.Instance != null)
                        CCDS_NetworkManager.Instance.maxPlayersPerRoom = intValue;

                    if (maxPlayersText != null)
                        maxPlayersText.text = string.Format("Max Players: {0}", intValue);
                });

                // Sets the label once for the starting value, because no change event fired during
                // setup.
                if (maxPlayersText != null)
                    maxPlayersText.text = string.Format("Max Players: {0}", (int)maxPlayersSlider.value);
            }

            if (latencySlider != null)
            {
                // Lag runs from 0 to 500 ms and starts at 0; its label is only written once the
                // slider moves.
                latencySlider.minValue = 0;
                latencySlider.maxValue = 500;
                latencySlider.value = 0;

                // SetSimulatedLatency applies one value to both incoming and outgoing lag, so 100
                // on the slider adds 100 ms in each direction.
                latencySlider.onValueChanged.AddListener((float value) =>
                {
                    SetSimulatedLatency((int)value);

                    if (latencyText != null)
                        latencyText.text = string.Format("Latency: {0}ms", (int)value);
                });
            }

            if (packetLossSlider != null)
            {
                // Loss is capped at 50 percent and, like lag, is applied to both directions.
                packetLossSlider.minValue = 0;
                packetLossSlider.maxValue = 50;
                packetLossSlider.value = 0;

                packetLossSlider.onValueChanged.AddListener((float value) =>
                {
                    SetPacketLoss((int)value);

                    if (packetLossText != null)
                        packetLossText.text = string.Format("Loss: {0}%", (int)value);
                });
            }
        }

        private void SetupToggles()
        {
            if (networkModeToggle != null)
            {
                // Reads the current mode before adding the listener, so setting isOn does not
                // trigger a mode switch. With no manager, the toggle keeps its inspector state.
                if (CCDS_NetworkManager.Instance != null)
                    networkModeToggle.isOn = CCDS_NetworkManager.Instance.IsMultiplayer;

                // The label updates even when no manager exists, and then reflects only the
                // toggle.
                networkModeToggle.onValueChanged.AddListener((bool isMultiplayer) =>
                {
                    if (CCDS_NetworkManager.Instance != null)
                    {
                        if (isMultiplayer)
                        {
                            CCDS_NetworkManager.Instance.SetMultiplayerMode();
                            CCDS.DebugLog("Switched to Multiplayer mode");
                        }
                        else
                        {
                            CCDS_NetworkManager.Instance.SetSinglePlayerMode();
                            CCDS.DebugLog("Switched to SinglePlayer mode");
                        }
                    }

                    UpdateNetworkModeText(isMultiplayer);
                });

                UpdateNetworkModeText(networkModeToggle.isOn);
            }

            if (roomVisibleToggle != null)
            {
                if (CCDS_NetworkManager.Instance != null)
                    roomVisibleToggle.isOn = CCDS_NetworkManager.Instance.roomIsVisible;

                // Only the manager's field is written here; nothing in this listener changes the
                // current room, and UpdateButtonStates locks the toggle while in a room.
                roomVisibleToggle.onValueChanged.AddListener((bool value) =>
                {
                    if (CCDS_NetworkManager.Instance != null)
                    {
                        CCDS_NetworkManager.Instance.roomIsVisible = value;
                        CCDS.DebugLog("Room visible in lobby: " + value);
                    }
                });
            }

            if (roomOpenToggle != null)
            {
                if (CCDS_NetworkManager.Instance != null)
                    roomOpenToggle.isOn = CCDS_NetworkManager.Instance.roomIsOpen;

                roomOpenToggle.onValueChanged.AddListener((bool value) =>
                {
                    if (CCDS_NetworkManager.Instance != null)
                    {
                        CCDS_NetworkManager.Instance.roomIsOpen = value;
                        CCDS.DebugLog("Room open for joining: " + value);
                    }
                });
            }

            if (packetLossToggle != null)
            {
                // Turning the toggle off disables the slider and writes 0 loss to the peer, but
                // the slider keeps its position. Turning the toggle back on does not reapply that
                // value until the slider moves again.
                packetLossToggle.onValueChanged.AddListener((bool value) =>
                {
                    if (packetLossSlider != null)
                        packetLossSlider.interactable = value;

                    if (!value)
                        SetPacketLoss(0);
                });
            }

            if (autoReconnectToggle != null)
            {
                // Only logs the new state; nothing else in this module reads this toggle.
                autoReconnectToggle.onValueChanged.AddListener((bool value) =>
                {
                    CCDS.DebugLog("Auto-reconnect: " + value);
                });
            }
        }

        private void UpdateNetworkModeText(bool isMultiplayer)
        {
            if (networkModeText != null)
                networkModeText.text = isMultiplayer ? "Mode: Multiplayer" : "Mode: SinglePlayer";
        }

        /// <summary>
        /// Called every frame while the module is active.
        /// </summary>
        protected override void OnModuleUpdate()
        {

            // Update network stats every 0.5 seconds
            statsUpdateTimer += Time.unscaledDeltaTime;
            // The check uses unscaled time, so the panel keeps refreshing when Time.timeScale is
            // 0.
            if (statsUpdateTimer >= 0.5f)
            {
                UpdateConnectionStatus();
                UpdateRoomInfo();
                UpdatePlayerList();
                // UpdateNetworkStats must run before the reset below, because it divides by
                // statsUpdateTimer. After a reset the timer is 0, and the rate update would be
                // skipped.
                UpdateNetworkStats();
                UpdateButtonStates();
                // The timer is set to 0 rather than reduced by 0.5, so time past the threshold is
                // not carried over. The interval measured by UpdateNetworkStats therefore matches
                // the real time since the previous refresh.
                statsUpdateTimer = 0f;
            }

        }

        private void UpdateConnectionStatus()
        {
            if (connectionStatusText == null) return;

            string statusStr = "Connection: ";
            string colorTag = "";
            string statusText = "";

            // Maps the client state to a colored label: red when there is no connection, yellow
            // for transitional states, green in the lobby or a room, and white with the enum name
            // for any state not listed.
            ClientState state = PhotonNetwork.NetworkClientState;

            switch (state)
            {
                case ClientState.PeerCreated:
                case ClientState.Disconnected:
                    colorTag = "red";
                    statusText = "Disconnected";
                    break;

                case ClientState.ConnectingToMasterServer:
                    colorTag = "yellow";
                    statusText = "Connecting to Master...";
                    break;

                case ClientState.ConnectedToMasterServer:
                    colorTag = "yellow";
                    statusText = "Connected to Master";
                    break;

                case ClientState.JoiningLobby:
                    colorTag = "yellow";
                    statusText = "Joining Lobby...";
                    break;

                case ClientState.JoinedLobby:
                    colorTag = "green";
                    statusText = "In Lobby (Ready)";
                    break;

                case ClientState.Joining:
                    colorTag = "yellow";
                    statusText = "Joining/Creating Room...";
                    break;

                case ClientState.Joined:
                    colorTag = "green";
                    statusText = "In Room";
                    break;

                case ClientState.Leaving:
                    colorTag = "yellow";
                    statusText = "Leaving Room...";
                    break;

                case ClientState.Disconnecting:
                    colorTag = "yellow";
                    statusText = "Disconnecting...";
                    break;

                default:
                    colorTag = "white";
                    statusText = state.ToString();
                    break;
            }

            // The color name goes inside a TextMeshPro rich-text tag, for example "Connection:
            // <color=green>In Room</color>", so the text component needs rich text enabled.
            statusStr += $"<color={colorTag}>{statusText}</color>";

            if (PhotonNetwork.IsConnected && !string.IsNullOrEmpty(PhotonNetwork.CloudRegion))
                statusStr += $"\nRegion: {PhotonNetwork.CloudRegion}";

            // The server line is left out while connected to the name server; on any other server
            // the enum name is shown.
            if (PhotonNetwork.IsConnected && PhotonNetwork.Server != ServerConnection.NameServer)
                statusStr += $"\nServer: {PhotonNetwork.Server}";

            connectionStatusText.text = statusStr;
        }

        private void UpdateRoomInfo()
        {
            if (roomInfoText == null) return;

            if (!PhotonNetwork.InRoom)
            {
                roomInfoText.text = "Not in room";
                return;
            }

            Room room = PhotonNetwork.CurrentRoom;
            // Shows "You" when the local client is master, otherwise the master's nickname, or
            // "None" when no master client is known.
            string masterStatus = PhotonNetwork.IsMasterClient ? "You" : (PhotonNetwork.MasterClient?.NickName ?? "None");

            string roomText = $"Room: {room.Name}\n" +
                             $"Players: {room.PlayerCount}/{room.MaxPlayers}\n" +
                             $"Master: {masterStatus}\n" +
                             $"Open: {room.IsOpen} | Visible: {room.IsVisible}";

            roomInfoText.text = roomText;
        }

        private void UpdatePlayerList()
        {
            if (playerListText == null) return;

            if (!PhotonNetwork.InRoom)
            {
                playerListText.text = "Players:\n(Not in room)";
                return;
            }

            string playerListStr = "Players:\n";

            // Writes one line per player in PhotonNetwork.PlayerList order, for example "- Driver
            // (Master) (You) [ID: 1]"; both tags can appear on the same line.
            foreach (var player in PhotonNetwork.PlayerList)
            {
                string playerInfo = $"- {player.NickName}";

                if (player.IsMasterClient)
                    playerInfo += " (Master)";

                if (player.IsLocal)
                    playerInfo += " (You)";

                playerInfo += $" [ID: {player.ActorNumber}]";

                playerListStr += playerInfo + "\n";
            }

            playerListText.text = playerListStr;
        }

        private void UpdateNetworkStats()
        {
            if (networkStatsText == null) return;

            if (!PhotonNetwork.IsConnected)
            {
                networkStatsText.text = "Network Stats:\n(Not connected)";
                return;
            }

            // Totals are read from the load-balancing peer, and the per-second rates come from how
            // much they changed since the last refresh.
            long totalOut = PhotonNetwork.NetworkingClient.LoadBalancingPeer.BytesOut;
            long totalIn = PhotonNetwork.NetworkingClient.LoadBalancingPeer.BytesIn;
            // A zero interval would divide by zero, so in that case the previous rates are kept.
            if (statsUpdateTimer > 0f)
            {
                // For example, BytesOut rising from 10,240 to 11,264 over 0.5 s gives 1,024 / 0.5
                // = 2,048 bytes per second, shown as 2.0 KB/s. A total lower than the stored one
                // gives a rate of 0 instead of a negative value.
                bytesSent = (long)(Math.Max(0L, totalOut - lastTotalBytesOut) / statsUpdateTimer);
                bytesReceived = (long)(Math.Max(0L, totalIn - lastTotalBytesIn) / statsUpdateTimer);
            }
            // The totals are stored even when no rate was computed, so the next interval starts
            // from them.
            lastTotalBytesOut = totalOut;
            lastTotalBytesIn = totalIn;

            // Kilobytes here are 1024 bytes. The total lines read the peer counters again rather
            // than using the locals above.
            string stats = $"Network Stats:\n" +
                          $"Ping: {PhotonNetwork.GetPing()}ms\n" +
                          $"Send Rate: {PhotonNetwork.SendRate}/s\n" +
                          $"Serialize Rate: {PhotonNetwork.SerializationRate}/s\n" +
                          $"In: {bytesReceived / 1024f:F1} KB/s\n" +
                          $"Out: {bytesSent / 1024f:F1} KB/s\n" +
                          $"Total Sent: {PhotonNetwork.NetworkingClient.LoadBalancingPeer.BytesOut / 1024f:F1} KB\n" +
                          $"Total Received: {PhotonNetwork.NetworkingClient.LoadBalancingPeer.BytesIn / 1024f:F1} KB";

            networkStatsText.text = stats;
        }

        private void UpdateButtonStates()
        {
            // The states are read once, so every control below is judged against the same
            // snapshot. Because this runs only at each refresh, interactability can lag a real
            // change by up to half a second.
            bool isConnected = PhotonNetwork.IsConnected;
            bool inLobby = PhotonNetwork.InLobby;
            bool inRoom = PhotonNetwork.InRoom;
            bool isMaster = PhotonNetwork.IsMasterClient;
            bool hasRoomName = roomNameInput != null && !string.IsNullOrEmpty(roomNameInput.text);

            if (connectButton != null)
                connectButton.interactable = !isConnected;

            if (disconnectButton != null)
                disconnectButton.interactable = isConnected;

            // Create, join, random and debug room all need the lobby and no current room; join
            // also needs a typed room name.
            if (createRoomButton != null)
                createRoomButton.interactable = inLobby && !inRoom;

            if (joinRoomButton != null)
                joinRoomButton.interactable = inLobby && !inRoom && hasRoomName;

            if (joinRandomButton != null)
                joinRandomButton.interactable = inLobby && !inRoom;

            if (leaveRoomButton != null)
                leaveRoomButton.interactable = inRoom;

            if (debugRoomButton != null)
                debugRoomButton.interactable = inLobby && !inRoom;

            // Spawning and kicking are enabled only for the master client inside a room, matching
            // the checks in SpawnTestAI and in the kick listener.
            if (spawnAIButton != null)
                spawnAIButton.interactable = inRoom && isMaster;

            if (kickAllButton != null)
                kickAllButton.interactable = inRoom && isMaster;

            // Max players, visibility and open state are locked while in a room.
            if (maxPlayersSlider != null)
                maxPlayersSlider.interactable = !inRoom;

            if (roomVisibleToggle != null)
                roomVisibleToggle.interactable = !inRoom;

            if (roomOpenToggle != null)
                roomOpenToggle.interactable = !inRoom;
        }

        private void SetSimulatedLatency(int latencyMs)
        {
            // While disconnected, this returns before writing anything, so lag chosen then has no
            // effect on the peer until the slider is moved again after connecting.
            if (!PhotonNetwork.IsConnected) return;

            PhotonNetwork.NetworkingClient.LoadBalancingPeer.NetworkSimulationSettings.IncomingLag = latencyMs;
            PhotonNetwork.NetworkingClient.LoadBalancingPeer.NetworkSimulationSettings.OutgoingLag = latencyMs;

            CCDS.DebugLog($"Simulated latency set to: {latencyMs}ms");
        }

        private void SetPacketLoss(int lossPercentage)
        {
            // Same rule as latency: a loss value chosen while disconnected is not written to the
            // peer.
            if (!PhotonNetwork.IsConnected) return;

            PhotonNetwork.NetworkingClient.LoadBalancingPeer.NetworkSimulationSettings.IncomingLossPercentage = lossPercentage;
            PhotonNetwork.NetworkingClient.LoadBalancingPeer.NetworkSimulationSettings.OutgoingLossPercentage = lossPercentage;

            CCDS.DebugLog($"Packet loss set to: {lossPercentage}%");
        }

        private void SpawnTestAI()
        {
            // The master check is repeated here because the button's interactable state is only
            // refreshed every half second and may be out of date at the moment of the click.
            if (!PhotonNetwork.IsMasterClient)
            {
                CCDS.DebugLog("Only master client can spawn AI");
                return;
            }

            // Find spawn points
            CCDS_SpawnPoint[] spawnPoints = FindObjectsByType<CCDS_SpawnPoint>();
            // With no spawn points, the method logs and stops before any vehicle is picked.
            if (spawnPoints == null || spawnPoints.Length == 0)
            {
                CCDS.DebugLog("No spawn points found");
                return;
            }

            // Use a random spawn point
            CCDS_SpawnPoint spawnPoint = spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];

            // Get a random vehicle
            if (CCDS_PlayerVehicles.Instance != null && CCDS_PlayerVehicles.Instance.playerVehicles.Length > 0)
            {
                // The int overload of Random.Range excludes the upper bound, so both this index
                // and the spawn point index stay inside their arrays. A missing registry or an
                // empty vehicle list makes the method return without any log.
                int randomIndex = UnityEngine.Random.Range(0, CCDS_PlayerVehicles.Instance.playerVehicles.Length);
                var vehicleToSpawn = CCDS_PlayerVehicles.Instance.playerVehicles[randomIndex];

                if (vehicleToSpawn != null && vehicleToSpawn.vehicle != null)
                {
                    // The prefab is requested by the path "Player Vehicles/" plus the vehicle
                    // object's name, so a prefab with exactly that name must be loadable by Photon
                    // under that path. InstantiateRoomObject makes the object belong to the room
                    // rather than to this client. An RCCP_AI component is then added only if the
                    // spawned object has none.
                    GameObject vehicle = vehicleToSpawn.vehicle.gameObject;

                    // Instantiate AI vehicle
                    GameObject aiObj = PhotonNetwork.InstantiateRoomObject(
                        "Player Vehicles/" + vehicle.name,
                        spawnPoint.transform.position,
                        spawnPoint.transform.rotation
                    );

                    // Make sure the vehicle has an AI component
                    if (!aiObj.TryGetComponent(out RCCP_AI ai))
                        ai = aiObj.AddComponent<RCCP_AI>();

                    CCDS.DebugLog("Spawned test AI vehicle");
                }
            }
        }
    }
}
