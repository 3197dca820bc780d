/*
 * Opens the multiplayer menu when the local player's vehicle drives into this marker while no
 * mission is active, and sends Photon connect, lobby and room requests through
 * CCDS_NetworkManager. A trigger entry waits one frame in a coroutine, then EnterMarkerZone resets
 * the network flags and shows the panel, which calls back into the public On...Pressed methods.
 * Back, a failed connection or a missing panel all run ExitMarkerZone. It hides the panel,
 * disconnects if this marker opened the connection and no room was joined, and starts a cooldown.
 * The cooldown lasts for a timer and then until the player is far enough away, while Update clears
 * the pending join flags by polling Photon's client state.
 */
using QualeVo.CCDS;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System.Collections;
using ExitGames.Client.Photon;
using System;

namespace QualeVo.CCDS
{
    [AddComponentMenu("ValvoLor Games/CCDS/Missions/CCDS Marker Multiplayer")]
    public class CCDS_Marker_Multiplayer : ACCDS_Component
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        [Space]
        [Tooltip("Default maximum players for rooms created from this marker")]
        [Range(2, 20)] public int defaultMaxPlayers = 8;

        [Space]
        [Tooltip("Cooldown time in seconds before marker can be used again")]
        [Range(5f, 30f)] public float markerCooldown = 10.0f;
        [Tooltip("Minimum distance from marker required to re-enable after cooldown")]
        [Range(5f, 20f)] public float minimumReactivationDistance = 10.0f;

        [Space]
        [Tooltip("UI marker element that rotates to face the camera")]
        public Transform UI;

        // Private references and state tracking
        private CCDS_UI_MultiplayerPanel multiplayerPanel;
        /// <summary>
        /// True from EnterMarkerZone until ExitMarkerZone; it blocks new trigger entries and lets
        /// WaitForConnection notice that the visit was abandoned.
        /// </summary>
        private bool playerInZone = false;
        private CCDS_Player currentPlayer;

        // State management flags
        private bool processingTrigger = false;
        /// <summary>
        /// Kept so that OnTriggerEnter can restart a pending deferred entry and OnDisable can stop
        /// it.
        /// </summary>
        private Coroutine processingCoroutine;
        /// <summary>
        /// Set by StartMarkerCooldown and cleared only when MarkerCooldownTimer finishes or
        /// OnDisable runs; while true, trigger entries are ignored.
        /// </summary>
        private bool markerOnCooldown = false;
        private Coroutine cooldownCoroutine;

        // Network state tracking flags
        private bool playerConfirmed = false; // True when player clicked "Online" and is in the menu
        /// <summary>
        /// Cleared by DisconnectFromPhoton and by every room request, so a player who asked for a
        /// room stays connected on exit.
        /// </summary>
        private bool shouldDisconnectOnBack = false; // True if we auto-connected and should disconnect when going back
        /// <summary>
        /// Set by OnBrowseRoomsPressed to reject repeat presses; Update clears it by polling rather
        /// than through a callback.
        /// </summary>
        private bool isJoiningLobby = false;
        /// <summary>
        /// Set by the three room request handlers; it blocks a second request until Update sees the
        /// attempt end.
        /// </summary>
        private bool isJoiningRoom = false;

        #region MonoBehaviour Callbacks

        void Update()
        {
            // Always face the camera
            Camera camera = Camera.main;
            if (UI && camera)
            {
                UI.rotation = camera.transform.rotation;
            }

            // Clear pending flags once the lobby / room attempts have finished
            if (isJoiningLobby)
            {
                // The lobby attempt counts as finished once the client is in the lobby or has left
                // the JoiningLobby state for any reason, including failure.
                if (PhotonNetwork.InLobby || (PhotonNetwork.NetworkClientState != ClientState.JoiningLobby))
                {
                    isJoiningLobby = false;
                }
            }

            if (isJoiningRoom)
            {
                // JoiningLobby is still treated as pending here, so a room request stays flagged
                // while the client is in either joining state.
                if (PhotonNetwork.InRoom || (PhotonNetwork.NetworkClientState != ClientState.Joining && PhotonNetwork.NetworkClientState != ClientState.JoiningLobby))
                {
                    isJoiningRoom = false;
                }
            }
        }

        /// <summary>
        /// Resets every flag before calling ExitMarkerZone, so a disabled marker comes back clean
        /// with no cooldown running.
        /// </summary>
        void OnDisable()
        {
            // Cleanup on disable
            if (processingCoroutine != null)
            {
                StopCoroutine(processingCoroutine);
                processingCoroutine = null;
            }
            if (cooldownCoroutine != null)
            {
                StopCoroutine(cooldownCoroutine);
                cooldownCoroutine = null;
            }

            processingTrigger = false;
            markerOnCooldown = false;
            playerConfirmed = false;
            isJoiningLobby = false;
            isJoiningRoom = false;

            // If player was in zone when disabled, clean up
            if (playerInZone)
            {
                // Passing false skips the cooldown; a disabled object also could not start the
                // cooldown coroutine.
                ExitMarkerZone(false);
            }
            // Cleared only after ExitMarkerZone, so that the exit can still see the flag and
            // disconnect an auto-connected session.
            shouldDisconnectOnBack = false;
        }

        #endregion

        #region Trigger Detection

        /// <summary>
        /// Runs for any collider; the guards below narrow entry to the local player's vehicle, with
        /// the marker idle and no mission active.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            // State guards: must not be processing, already in zone, or on cooldown
            if (processingTrigger || playerInZone || markerOnCooldown)
                return;

            // Verify required manager
            if (!CCDS_GameplayManager.Instance)
            {
                CCDS.DebugLogError("CCDS_GameplayManager not found in scene!");
                return;
            }

            CCDS_Player player = CCDS_GameplayManager.Instance.player;
            if (!player)
            {
                CCDS.DebugLogError("Local player vehicle not found!");
                return;
            }

            // The parent lookup lets colliders on child objects of the vehicle count as the
            // vehicle.
            CCDS_Player playerComp = other.GetComponentInParent<CCDS_Player>();
            if (!playerComp)
                return;

            // Compares the collider's owner with the gameplay manager's player, so other vehicles
            // carrying CCDS_Player are ignored.
            if (!object.Equals(player.gameObject, playerComp.gameObject))
                return;

            // Check if player is already on a mission
            if (player.OnMission)
            {
                CCDS_UI_Informer.Instance.Info("Complete or cancel current mission first!", "Finish or cancel the active mission.");
                return;
            }

            // Restarts the deferred entry instead of running two of them side by side.
            if (processingCoroutine != null)
                StopCoroutine(processingCoroutine);

            processingCoroutine = StartCoroutine(ProcessTriggerEnter(player));
        }

        /// <summary>
        /// Sets processingTrigger for one frame so further trigger calls are ignored, then checks
        /// again before entering. The player, mission state or cooldown may have changed in the
        /// meantime.
        /// </summary>
        private IEnumerator ProcessTriggerEnter(CCDS_Player player)
        {
            processingTrigger = true;

            yield return null;

            // The player check relies on Unity's overloaded bool, which is false for a destroyed
            // object.
            if (player && !playerInZone && !player.OnMission && !markerOnCooldown)
            {
                EnterMarkerZone(player);
            }

            processingTrigger = false;
            processingCoroutine = null;
        }

        /// <summary>
        /// Clears the confirmation and join flags so nothing from an earlier visit carries over. It
        /// then fires the entered event before showing the panel.
        /// </summary>
        private void EnterMarkerZone(CCDS_Player player)
        {
            playerInZone = true;
            currentPlayer = player;
            playerConfirmed = false;
            shouldDisconnectOnBack = false;
            isJoiningLobby = false;
            isJoiningRoom = false;

            // Fire event
            CCDS_Events.Event_OnMultiplayerMarkerEntered(this);

            // Show multiplayer menu
            ShowMultiplayerPanel();
        }

        /// <summary>
        /// Order matters: flags and panel are cleared first, the auto-disconnect check runs next,
        /// then the cooldown, and the exited event fires last, after currentPlayer is cleared.
        /// </summary>
        private void ExitMarkerZone(bool startCooldown = true)
        {
            playerInZone = false;
            playerConfirmed = false;
            isJoiningLobby = false;
            isJoiningRoom = false;
            HideMultiplayerPanel();

            // If we auto-connected and player is leaving without joining a room, disconnect
            if (shouldDisconnectOnBack && PhotonNetwork.IsConnected && !PhotonNetwork.InRoom)
            {
                DisconnectFromPhoton();
            }

            // Start cooldown only when player actually left, not when disabled
            if (startCooldown && gameObject.activeInHierarchy)
            {
                StartMarkerCooldown();
            }

            currentPlayer = null;

            // Fire event
            CCDS_Events.Event_OnMultiplayerMarkerExited(this);
        }

        #endregion

        #region Cooldown System

        /// <summary>
        /// Does nothing if a cooldown is already running, so repeated exits do not stack or reset
        /// the timer.
        /// </summary>
        private void StartMarkerCooldown()
        {
            if (markerOnCooldown)
                return;

            if (!gameObject.activeInHierarchy)
            {
                CCDS.DebugLogWarning("Cannot start cooldown on inactive GameObject!");
                return;
            }

            markerOnCooldown = true;

            if (cooldownCoroutine != null)
                StopCoroutine(cooldownCoroutine);

            cooldownCoroutine = StartCoroutine(MarkerCooldownTimer());
        }

        /// <summary>
        /// For example, with markerCooldown 10 and minimumReactivationDistance 10, it waits 10 s.
        /// If the player is then 6 units away, it checks every 0.5 s until the distance reaches 10.
        /// If the manager or player is missing, the marker reactivates at once.
        /// </summary>
        private IEnumerator MarkerCooldownTimer()
        {
            yield return new WaitForSeconds(markerCooldown);

            bool canReactivate = false;
            while (!canReactivate)
            {
                if (CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player)
                {
                    float distance = Vector3.Distance(transform.position,
                        CCDS_GameplayManager.Instance.player.transform.position);

                    if (distance >= minimumReactivationDistance)
                    {
                        canReactivate = true;
                    }
                }
                else
                {
                    canReactivate = true;
                }

                if (!canReactivate)
                    yield return new WaitForSeconds(0.5f);
            }

            markerOnCooldown = false;
            cooldownCoroutine = null;

            // Tells the player by message rather than through an event.
            CCDS_UI_Informer.Instance.Info("Multiplayer marker is available again.");
        }

        #endregion

        #region Multiplayer Menu Management

        /// <summary>
        /// Called when the player confirms in the menu. It either connects automatically to the
        /// saved preferred region and waits, or goes straight to OnConnectionReady. A missing
        /// network manager ends the visit with a cooldown.
        /// </summary>
        public void OnPlayerConfirmedMultiplayer()
        {
            // Player clicked on marker and entered the menu
            playerConfirmed = true;

            // Ensure NetworkManager exists
            if (!CCDS_NetworkManager.Instance)
            {
                CCDS.DebugLogError("CCDS_NetworkManager not found in scene!");
                CCDS_UI_Informer.Instance.Info("Network manager not available!", "The network manager is missing from the scene.");
                ExitMarkerZone(true);
                return;
            }

            // If not connected to Photon, connect automatically
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                shouldDisconnectOnBack = true; // Mark that we auto-connected, so we should disconnect when they go back

                CCDS_UI_Informer.Instance.Info("Connecting to online services...");
                // The region comes from the saved game data, so the connection follows the
                // player's stored preference.
                CCDS_NetworkManager.Instance.ConnectToRegion(CCDS_SaveGameManager.saveData.preferredRegion);

                // Wait for connection
                StartCoroutine(WaitForConnection());
            }
            else
            {
                // Already connected, show full menu
                shouldDisconnectOnBack = false;
                OnConnectionReady();
            }
        }

        /// <summary>
        /// Counts Time.deltaTime once per frame up to 10 s, so the timeout is scaled time and
        /// stretches with Time.timeScale.
        /// </summary>
        private IEnumerator WaitForConnection()
        {
            float timeout = 10f;
            float elapsed = 0f;

            while (!PhotonNetwork.IsConnectedAndReady && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Exit if player left zone
            if (!playerInZone || !playerConfirmed)
                yield break;

            if (PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Connected successfully!", "You are now connected to Photon servers.");
                OnConnectionReady();
            }
            else
            {
                CCDS_UI_Informer.Instance.Info("Connection failed! Please try again.", "Check your internet connection.");
                // A timeout goes through the normal exit, so it can still disconnect and it starts
                // the cooldown.
                ExitMarkerZone(true); // Start cooldown on failure
            }
        }

        /// <summary>
        /// Does nothing if the panel was never found; ShowMultiplayerPanel handles the
        /// missing-panel case.
        /// </summary>
        private void OnConnectionReady()
        {
            // Show initial menu (Connect/Disconnect + back only)
            if (multiplayerPanel)
            {
                multiplayerPanel.ShowMainPanel();
            }
        }

        /// <summary>
        /// Clears shouldDisconnectOnBack whether or not a disconnect happened, so a later exit will
        /// not try again.
        /// </summary>
        private void DisconnectFromPhoton()
        {
            // Only disconnect if we're connected and not in a room
            if (PhotonNetwork.IsConnected && !PhotonNetwork.InRoom)
            {
                CCDS_UI_Informer.Instance.Info("Disconnecting from online services...");

                // Check if NetworkManager exists before trying to disconnect
                if (CCDS_NetworkManager.Instance != null)
                {
                    CCDS_NetworkManager.Instance.DisconnectFromPhoton();
                }
                else
                {
                    CCDS.DebugLogError("CCDS Marker Multiplayer: NetworkManager instance is null!");
                }
            }

            shouldDisconnectOnBack = false;
        }

        /// <summary>
        /// Finds the panel lazily and caches it; inactive panels are excluded from the search.
        /// Without a panel the visit ends with a cooldown.
        /// </summary>
        private void ShowMultiplayerPanel()
        {
            // Find multiplayer panel if not already referenced
            if (!multiplayerPanel)
                multiplayerPanel = GameObject.FindAnyObjectByType<CCDS_UI_MultiplayerPanel>(FindObjectsInactive.Exclude);

            if (multiplayerPanel)
            {
                multiplayerPanel.ShowPanel(this);
            }
            else
            {
                CCDS.DebugLogError("CCDS_UI_MultiplayerPanel not found in scene!");
                CCDS_UI_Informer.Instance.Info("Multiplayer UI not available!");
                ExitMarkerZone(true);
            }
        }

        private void HideMultiplayerPanel()
        {
            if (multiplayerPanel)
            {
                multiplayerPanel.HidePanel();
            }
        }

        #endregion

        #region UI Event Handling

        // Called by multiplayer panel when quick join button is pressed
        public void OnQuickJoinPressed()
        {
            // Checks run in a fixed order: connected, no join pending, not in a room, then a
            // client state that accepts room calls.
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Not connected to network!", "Please ensure you have internet connectivity.");
                return;
            }

            if (isJoiningRoom)
            {
                CCDS.DebugLogWarning("Already attempting to join a room!");
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS_UI_Informer.Instance.Info("Already in a room!", "Leave the current room first.");
                return;
            }

            if (!CanAttemptRoomOperation())
            {
                CCDS_UI_Informer.Instance.Info("Please wait, network operation in progress...");
                return;
            }

            // The pending flag is set before the request, so a quick second press is rejected.
            isJoiningRoom = true;
            if (CCDS_NetworkManager.Instance != null)
            {
                CCDS_NetworkManager.Instance.JoinRandomRoom();
            }
            shouldDisconnectOnBack = false; // Don't disconnect when going back - we're joining a room

            CCDS_UI_Informer.Instance.Info("Searching for available rooms...");
        }

        // Called by multiplayer panel when create room button is pressed
        public void OnCreateRoomPressed(string roomName, int maxPlayers, bool isPrivate)
        {
            // Same pattern as OnQuickJoinPressed
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Not connected to network!", "Please ensure you have internet connectivity.");
                return;
            }

            if (isJoiningRoom)
            {
                CCDS.DebugLogWarning("Already attempting to join a room!");
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS_UI_Informer.Instance.Info("Already in a room!", "Leave the current room first.");
                return;
            }

            if (!CanAttemptRoomOperation())
            {
                CCDS_UI_Informer.Instance.Info("Please wait, network operation in progress...");
                return;
            }

            // Validated after the network checks, so an empty name gets its own message only when
            // the client could have created the room.
            if (string.IsNullOrEmpty(roomName))
            {
                CCDS_UI_Informer.Instance.Info("Please enter a room name!");
                return;
            }

            isJoiningRoom = true;
            // For example, a request for 25 becomes 20 and one for 1 becomes 2, so the value
            // always fits in the byte cast below.
            maxPlayers = Mathf.Clamp(maxPlayers, 2, 20);

            // Create room options
            RoomOptions options = new RoomOptions();
            options.MaxPlayers = (byte)maxPlayers;
            options.IsOpen = true;
            // A private room can still be joined by name but is left out of the lobby room list.
            options.IsVisible = !isPrivate; // Private = not visible in room list

            // Get the configured mission type with safety check
            string missionType = "FreeRoam"; // Default fallback
            // An empty or missing mission type from the network manager falls back to FreeRoam.
            if (CCDS_NetworkManager.Instance != null && !string.IsNullOrEmpty(CCDS_NetworkManager.Instance.defaultMissionType))
            {
                missionType = CCDS_NetworkManager.Instance.defaultMissionType;
            }

            // Set default custom properties (same as hosting from Network Manager)
            ExitGames.Client.Photon.Hashtable customProps = new ExitGames.Client.Photon.Hashtable();
            customProps["creatorName"] = PhotonNetwork.NickName;
            // Written with the local culture's default date format.
            customProps["creationTime"] = System.DateTime.Now.ToString();
            customProps["version"] = "1.6";
            customProps["gameStarted"] = true; // Same as hosting - immediately starts
            customProps["scene"] = CCDS.GetScene();
            customProps["missionType"] = missionType; // Store mission type at creation
            options.CustomRoomProperties = customProps;
            // Only these keys are sent with the lobby room list for the browser; creationTime and
            // version can be read only inside the room.
            options.CustomRoomPropertiesForLobby = new string[] { "creatorName", "missionType", "gameStarted", "scene" };

            // Safety check for network manager
            if (CCDS_NetworkManager.Instance != null)
            {
                CCDS_NetworkManager.Instance.CreateRoomWithOptions(roomName, options, TypedLobby.Default);
                CCDS_UI_Informer.Instance.Info("Creating room: " + roomName, "Other players can now find and join.");
            }
            else
            {
                CCDS.DebugLogError("CCDS Marker Multiplayer: NetworkManager instance is null!");
                CCDS_UI_Informer.Instance.Info("Failed to create room - NetworkManager not found!", "The network manager component is missing.");
            }

            // Cleared even when the manager is missing and no room was requested.
            shouldDisconnectOnBack = false; // Don't disconnect when going back - we're joining/creating a room
        }

        // Called by multiplayer panel when a room is selected from browser
        public void OnJoinRoomPressed(string roomName)
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Not connected to network!", "Please ensure you have internet connectivity.");
                return;
            }

            if (isJoiningRoom)
            {
                CCDS.DebugLogWarning("Already attempting to join a room!");
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS_UI_Informer.Instance.Info("Already in a room!", "Leave the current room first.");
                return;
            }

            if (!CanAttemptRoomOperation())
            {
                CCDS_UI_Informer.Instance.Info("Please wait, network operation in progress...");
                return;
            }

            if (string.IsNullOrEmpty(roomName))
            {
                CCDS_UI_Informer.Instance.Info("Invalid room name!");
                return;
            }

            isJoiningRoom = true;

            // Safety check for network manager
            if (CCDS_NetworkManager.Instance != null)
            {
                // Joins by exact room name, as passed from the browser selection.
                CCDS_NetworkManager.Instance.JoinRoom(roomName);
                CCDS_UI_Informer.Instance.Info("Joining room: " + roomName, "Syncing with room data...");
            }
            else
            {
                CCDS.DebugLogError("CCDS Marker Multiplayer: NetworkManager instance is null!");
                CCDS_UI_Informer.Instance.Info("Failed to join room - NetworkManager not found!", "The network manager component is missing.");
                // Clears the pending flag at once when no request went out, so the player can
                // retry.
                isJoiningRoom = false;
            }

            shouldDisconnectOnBack = false; // Don't disconnect when going back - we're joining/creating a room
        }

        // Called by multiplayer panel when browse button is pressed
        public void OnBrowseRoomsPressed()
        {
            // Unlike room requests, browsing is allowed while already in the lobby; in that case
            // it only refreshes the panel's list.
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Not connected to network!", "Please ensure you have internet connectivity.");
                return;
            }

            if (isJoiningLobby)
            {
                CCDS.DebugLogWarning("Already attempting to join lobby!");
                return;
            }

            // Already in lobby - just refresh instead of joining again
            if (PhotonNetwork.InLobby)
            {
                if (multiplayerPanel)
                {
                    multiplayerPanel.RefreshRoomList();
                }
                return;
            }

            // Validate network state before attempting room operations
            ClientState state = PhotonNetwork.NetworkClientState;
            // Same state check as CanAttemptRoomOperation, inline here; other states just ask the
            // player to wait.
            if (state != ClientState.ConnectedToMasterServer && state != ClientState.JoinedLobby)
            {
                CCDS_UI_Informer.Instance.Info("Please wait, connecting...");
                return;
            }

            isJoiningLobby = true;

            // Safety check for network manager
            if (CCDS_NetworkManager.Instance != null)
            {
                CCDS_NetworkManager.Instance.JoinLobby();
                CCDS_UI_Informer.Instance.Info("Loading room list...");
            }
            else
            {
                CCDS.DebugLogError("CCDS Marker Multiplayer: NetworkManager instance is null!");
                CCDS_UI_Informer.Instance.Info("Failed to load room list - NetworkManager not found!");
                isJoiningLobby = false;
            }
        }

        // Called by multiplayer panel when back button is pressed
        public void OnBackPressed()
        {
            // Leaving by choice always starts the cooldown and may auto-disconnect.
            ExitMarkerZone(true); // Start cooldown - player chose not to join
        }

        // Helper: Check if we can attempt a room operation
        private bool CanAttemptRoomOperation()
        {
            // Room calls are attempted only on the master server or in the lobby; states such as
            // Joining or ConnectingToGameServer return false.
            ClientState state = PhotonNetwork.NetworkClientState;
            return state == ClientState.ConnectedToMasterServer || state == ClientState.JoinedLobby;
        }

        #endregion

        #region Visual Debug

        /// <summary>
        /// A small sphere shows the marker, red while on cooldown and green otherwise; a yellow
        /// sphere shows the reactivation radius.
        /// </summary>
        private void OnDrawGizmos()
        {
            Gizmos.color = markerOnCooldown ? Color.red : Color.green;
            Gizmos.DrawWireSphere(transform.position, 2.5f);

            Gizmos.color = new Color(1f, 1f, 0f, 0.3f);
            Gizmos.DrawWireSphere(transform.position, minimumReactivationDistance);
        }

        #endregion
    }
}
