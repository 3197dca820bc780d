/*
 * A debug panel, enabled in development builds or when the project settings allow it, that hides
 * or shows a canvas on a key press and offers public actions for vehicles, missions, money, game
 * state, networking and a separate console. Each frame Update samples frame rate, reads Photon
 * network figures in multiplayer and lazily caches the gameplay manager, the local player and that
 * player's car, which the action methods then use. Debug modules found among the children are
 * gathered once per enable, and are told about visibility and tab changes through the shared
 * debugModules list. In a Photon room, missions start through an RPC that the master client sends
 * to every client, including itself, carrying spawn assignments.
 */
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Manages the debug panel system for CCDS, providing real-time monitoring and debugging tools
    /// for gameplay, performance, and network statistics.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Debug/CCDS Debug Panel")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_DebugPanel : CCDS_Singleton<CCDS_DebugPanel>
    {
        /// <summary>
        /// Checked with GetKeyDown in Update, so holding the key flips visibility once per press,
        /// not once per frame.
        /// </summary>
        [Tooltip("Key to toggle debug panel visibility.")]
        public KeyCode toggleKey = KeyCode.F12;
        
        /// <summary>
        /// Written by SetVisibility; ToggleVisibility inverts this value, so setting it by hand
        /// without SetVisibility makes the next toggle go out of step with the canvas.
        /// </summary>
        [Tooltip("Is the debug panel currently visible?")]
        public bool isVisible = false;
        
        [Tooltip("Main canvas group for controlling panel visibility.")]
        public CanvasGroup canvasGroup;
        
        [Tooltip("Reference to the UI controller component.")]
        public CCDS_DebugPanelUI uiController;
        
        /// <summary>
        /// Index into debugModules: tab i is module i, and SwitchTab only accepts values from 0 to
        /// debugModules.Count - 1.
        /// </summary>
        [Tooltip("Currently selected tab in the debug panel.")]
        public int activeTabIndex = 0;
        
        [Tooltip("Keep the debug panel active across scene loads.")]
        public bool persistentAcrossScenes = false;

        [Tooltip("Reference to the independent debug console.")]
        public CCDS_DebugConsole debugConsole;

        // Performance tracking
        private float fps = 0f;
        private float frameTime = 0f;
        /// <summary>
        /// Starts high so the first positive sample always replaces it; highestFps starts at 0 for
        /// the same reason in the other direction.
        /// </summary>
        private float lowestFps = 999f;
        private float highestFps = 0f;
        private float fpsUpdateTimer = 0f;
        /// <summary>
        /// Seconds of unscaled time between samples, giving roughly two readings per second.
        /// </summary>
        private const float fpsUpdateInterval = 0.5f;

        // Network tracking
        private int ping = 0;
        /// <summary>
        /// Holds PhotonNetwork.SerializationRate, while sendRate holds PhotonNetwork.SendRate.
        /// </summary>
        private int dataRate = 0;
        private int sendRate = 0;

        // References
        private CCDS_GameplayManager gameplayManager;
        /// <summary>
        /// Filled lazily by UpdateReferences and only re-fetched once it becomes null, so a new
        /// player on the gameplay manager is not seen while the old object still exists.
        /// </summary>
        private CCDS_Player localPlayer;
        private RCCP_CarController currentVehicle;

        /// <summary>
        /// Rebuilt from child components in InitializeModules on every enable, so entries assigned
        /// in the inspector are replaced.
        /// </summary>
        [Tooltip("List of all available debug modules.")]
        public List<CCDS_DebugModule> debugModules = new List<CCDS_DebugModule>();

        [Tooltip("Show console toggle button in the debug panel.")]
        public bool showConsoleToggle = true;

        private void OnEnable()
        {
            // The panel stays on in development builds; in other builds it stays on only when the
            // settings flag enableDebugPanel is set.
            bool shouldEnable = Debug.isDebugBuild;
            
            if (!shouldEnable && CCDS_Settings.Instance.enableDebugPanel)
            {
                shouldEnable = true;
            }
            
            // When disabled, the canvas is hidden and the component turns itself off, so Update,
            // the toggle key and all stat tracking stop until it is enabled again.
            if (!shouldEnable)
            {
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = 0f;
                    canvasGroup.interactable = false;
                    canvasGroup.blocksRaycasts = false;
                    canvasGroup.gameObject.SetActive(false);
                }
                
                this.enabled = false;
                return;
            }
            
            // Modules are initialized before SetVisibility(false), so each module gets its first
            // OnVisibilityChanged call after Initialize.
            InitializeModules();
            SetVisibility(false);
            CCDS.DebugLog("Debug Panel initialized");
        }

        /// <summary>
        /// Initializes all debug modules and sets up the UI
        /// </summary>
        private void InitializeModules()
        {
            // OnEnable runs each time the component is enabled, so the list is cleared first to
            // keep modules from being added and initialized twice.
            debugModules.Clear();
            // Passing true also collects modules on inactive children, so hidden tabs are still
            // registered.
            CCDS_DebugModule[] modules = GetComponentsInChildren<CCDS_DebugModule>(true);
            
            if (modules != null && modules.Length > 0)
            {
                debugModules.AddRange(modules);
                
                foreach (CCDS_DebugModule module in debugModules)
                {
                    if (module != null)
                    {
                        module.Initialize(this);
                    }
                }
            }
            
            // Refresh UI tabs after modules are initialized
            if (uiController != null)
            {
                // Tabs are refreshed only after every module has been initialized, so the UI reads
                // the final module list.
                uiController.RefreshTabs();
            }
        }

        private void Update()
        {
            if (Input.GetKeyDown(toggleKey))
            {
                ToggleVisibility();
            }
            
            UpdatePerformanceStats();
            
            // Network stats are read only in multiplayer; otherwise ping, sendRate and dataRate
            // keep their last values.
            if (CCDS.IsMultiplayer())
            {
                UpdateNetworkStats();
            }
            
            UpdateReferences();
        }

        /// <summary>
        /// Updates FPS and performance metrics
        /// </summary>
        private void UpdatePerformanceStats()
        {
            // Unscaled time keeps sampling even when Time.timeScale is 0, such as in a paused
            // game.
            fpsUpdateTimer += Time.unscaledDeltaTime;
            
            if (fpsUpdateTimer >= fpsUpdateInterval)
            {
                // Each reading is the duration of the single current frame, not an average over
                // the interval: a frame of 0.016 s gives fps = 62.5, whatever the other frames in
                // that half second took.
                frameTime = Time.unscaledDeltaTime;
                fps = 1f / frameTime;
                
                // The fps > 0 check keeps a zero or negative value from becoming the minimum.
                if (fps < lowestFps && fps > 0)
                    lowestFps = fps;
                    
                if (fps > highestFps)
                    highestFps = fps;

                // Resetting to zero discards any overshoot, so intervals drift slightly longer
                // than 0.5 s.
                fpsUpdateTimer = 0f;
            }
        }

        /// <summary>
        /// Updates network statistics
        /// </summary>
        private void UpdateNetworkStats()
        {
            if (PhotonNetwork.IsConnected)
            {
                // Outside a connection all three values are reported as 0 rather than left stale.
                ping = PhotonNetwork.GetPing();
                sendRate = PhotonNetwork.SendRate;
                dataRate = PhotonNetwork.SerializationRate;
            }
            else
            {
                ping = 0;
                sendRate = 0;
                dataRate = 0;
            }
        }

        /// <summary>
        /// Updates gameplay references
        /// </summary>
        private void UpdateReferences()
        {
            // References are resolved in a chain, each only once the previous one exists, and
            // retried every frame until found; a destroyed object compares equal to null in Unity,
            // so it is fetched again.
            if (gameplayManager == null)
            {
                gameplayManager = CCDS_GameplayManager.Instance;
            }

            if (gameplayManager != null && localPlayer == null)
            {
                localPlayer = gameplayManager.player;
            }

            if (localPlayer != null && currentVehicle == null)
            {
                // Looks only on the player's own GameObject; if no car controller is there,
                // currentVehicle stays null and the lookup repeats each frame.
                localPlayer.TryGetComponent<RCCP_CarController>(out currentVehicle);
            }
        }

        /// <summary>
        /// Toggles the debug panel visibility
        /// </summary>
        public void ToggleVisibility()
        {
            SetVisibility(!isVisible);
        }

        /// <summary>
        /// Sets the debug panel visibility with proper UI component handling
        /// </summary>
        /// <param name="visible">Should the panel be visible?</param>
        public void SetVisibility(bool visible)
        {
            // The flag is set before the canvas and modules are updated, so modules that read
            // isVisible during their callback see the new state.
            isVisible = visible;
            
            if (canvasGroup != null)
            {
                canvasGroup.alpha = visible ? 1f : 0f;
                canvasGroup.interactable = visible;
                canvasGroup.blocksRaycasts = visible;
                // Besides fading, the canvas GameObject itself is activated or deactivated, so its
                // children stop updating while hidden.
                canvasGroup.gameObject.SetActive(visible);
            }

            foreach (CCDS_DebugModule module in debugModules)
            {
                if (module != null)
                {
                    module.OnVisibilityChanged(visible);
                }
            }

            CCDS.DebugLog($"Debug Panel visibility: {visible}");
        }

        /// <summary>
        /// Switches to a specific tab
        /// </summary>
        /// <param name="tabIndex">Index of the tab to switch to</param>
        public void SwitchTab(int tabIndex)
        {
            // Indices outside the module list are ignored without changing activeTabIndex or
            // notifying anything.
            if (tabIndex < 0 || tabIndex >= debugModules.Count)
                return;

            activeTabIndex = tabIndex;
            
            if (uiController != null)
            {
                uiController.UpdateTabDisplay(tabIndex);
            }

            for (int i = 0; i < debugModules.Count; i++)
            {
                if (debugModules[i] != null)
                {
                    // Each module is told whether it is the selected one, so exactly one non-null
                    // module receives true.
                    debugModules[i].OnTabChanged(i == tabIndex);
                }
            }
        }

        /// <summary>
        /// Spawns a player vehicle at current position
        /// </summary>
        /// <param name="vehicleIndex">Index of vehicle to spawn</param>
        public void SpawnVehicle(int vehicleIndex)
        {
            if (CCDS_PlayerVehicles.Instance == null)
                return;
                
            // An index outside playerVehicles makes the call do nothing.
            if (vehicleIndex < 0 || vehicleIndex >= CCDS_PlayerVehicles.Instance.playerVehicles.Length)
                return;

            // The car appears 2 units above the local player with the player's rotation; with no
            // cached player it appears at the world origin with no rotation.
            Vector3 spawnPos = localPlayer != null ? localPlayer.transform.position + Vector3.up * 2f : Vector3.zero;
            Quaternion spawnRot = localPlayer != null ? localPlayer.transform.rotation : Quaternion.identity;

            // Multiplayer returns here after logging, so nothing is spawned in a networked
            // session.
            if (CCDS.IsMultiplayer())
            {
                // In multiplayer, vehicle spawning is not done from the debug panel
                CCDS.DebugLog("Vehicle spawning in multiplayer requires reconnection with new vehicle");
                return;
            }
            else
            {
                CCDS_PlayerVehicles.PlayerVehicle vehicle = CCDS_PlayerVehicles.Instance.playerVehicles[vehicleIndex];
                if (vehicle != null && vehicle.vehicle != null)
                {
                    // Creates a new copy of the vehicle prefab's GameObject; the player's current
                    // car is left as it is.
                    Instantiate(vehicle.vehicle.gameObject, spawnPos, spawnRot);
                    CCDS.DebugLog($"Spawned vehicle: {vehicle.vehicle.name}");
                }
            }
        }

        /// <summary>
        /// Resets the current vehicle to spawn point
        /// </summary>
        public void ResetVehiclePosition()
        {
            // Relies on currentVehicle cached by UpdateReferences, so the call does nothing before
            // a car has been found.
            if (currentVehicle == null)
                return;

            CCDS_SpawnPoint[] spawns = FindObjectsByType<CCDS_SpawnPoint>();
            if (spawns != null && spawns.Length > 0)
            {
                // Uses the first element of the returned array, whichever spawn point that is.
                CCDS_SpawnPoint spawn = spawns[0];
                RCCP.Transport(currentVehicle, spawn.transform.position, spawn.transform.rotation, true);
            }

            // Logged whether or not a spawn point was found.
            CCDS.DebugLog("Vehicle position reset");
        }

        /// <summary>
        /// Repairs the current vehicle; a health of 100 or more marks it as repaired
        /// </summary>
        public void SetVehicleHealth(float health)
        {
            if (currentVehicle == null) return;

            // The damage component is searched on the car and its children.
            RCCP_Damage damageComponent = currentVehicle.GetComponentInChildren<RCCP_Damage>();
            if (damageComponent != null)
            {
                // repairNow is set for every value; only the repaired flag depends on the
                // threshold, so 100 or 150 give repaired = true and 50 gives repaired = false plus
                // a note that RCCP needs collisions to deform.
                damageComponent.repairNow = true;
                
                if (health >= 100f)
                {
                    damageComponent.repaired = true;
                }
                else
                {
                    damageComponent.repaired = false;
                    // Damage would need to be applied through collisions/impacts in RCCP
                    CCDS.DebugLog("Note: RCCP damage system requires collisions to deform. Use repair button to restore.");
                }
            }
        }

        /// <summary>
        /// Triggers mission start
        /// </summary>
        public void StartMission(int missionIndex)
        {
            CCDS_MissionObjectiveManager missionManager = CCDS_MissionObjectiveManager.Instance;
            CCDS_GameplayManager gm = CCDS_GameplayManager.Instance;
            // The check order is: master client in a room, mission already running, mission
            // manager present, index in range, mission not null; the first failing check ends the
            // call.
            bool missionActive = gm != null && gm.OnMission;

            // In multiplayer, only master client can start missions
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                // In a room, clients other than the master get an on-screen message when an
                // informer exists and a warning log.
                if (!PhotonNetwork.IsMasterClient)
                {
                    if (CCDS_UI_Informer.Instance != null) CCDS_UI_Informer.Instance.Info("Only Master Client can start missions!", "You are not the master client.");
                    CCDS.DebugLogWarning("Debug Panel: Only the master client can start missions in multiplayer.");
                    return;
                }
            }

            if (missionActive)
            {
                CCDS.DebugLogWarning("Debug Panel: A mission is already active. Complete or cancel it before starting another.");
                return;
            }

            if (missionManager == null || missionManager.allMissions == null)
                return;

            // An index outside allMissions ends the call without a log.
            if (missionIndex >= 0 && missionIndex < missionManager.allMissions.Count)
            {
                ACCDS_Mission mission = missionManager.allMissions[missionIndex];
                if (mission == null) return;

                // Check if multiplayer is enabled
                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
                {
                    CCDS.DebugLog("Debug Panel: Starting mission in MULTIPLAYER mode");
                    
                    // Check if mission supports multiplayer by trying to cast to ICCDS_MultiplayerMission
                    if (mission is ICCDS_MultiplayerMission multiplayerMission)
                    {
                        // Send RPC to all clients to start mission with spawn assignments
                        Player[] players = PhotonNetwork.PlayerList;
                        int[] actorNumbers = new int[players.Length];
                        int[] spawnIndices = new int[players.Length];
                        // actorNumbers and spawnIndices are parallel arrays: spawn index equals
                        // the player's position in PlayerList, so actors 1, 4 and 7 listed in that
                        // order get spawns 0, 1 and 2.
                        for (int i = 0; i < players.Length; i++)
                        {
                            actorNumbers[i] = players[i].ActorNumber;
                            spawnIndices[i] = i; // First come first served: player 0 → spawn 0, player 1 → spawn 1, etc.
                        }

                        PhotonView pv = GetComponent<PhotonView>();
                        if (pv != null)
                        {
                            // RpcTarget.All also runs the RPC on the master itself, so the master
                            // starts the mission through the same path as the other clients.
                            pv.RPC("RPC_StartMissionWithSpawns", RpcTarget.All, missionIndex, actorNumbers, spawnIndices);
                            CCDS.DebugLog($"Sent RPC to start multiplayer mission with spawn assignments");
                        }
                        else
                        {
                            CCDS.DebugLogError("Debug Panel PhotonView not found! Cannot start multiplayer mission.");
                        }
                    }
                    else
                    {
                        // Mission doesn't support multiplayer
                        CCDS.DebugLogWarning("Mission does not support multiplayer. Switch to single-player before starting.");
                    }
                    // The multiplayer branch always returns here, so StartMissionLocally runs only
                    // outside a Photon room.
                    return;
                }

                CCDS.DebugLog("Debug Panel: Starting mission in SINGLE-PLAYER mode");
                StartMissionLocally(mission);
            }
        }

        /// <summary>
        /// Starts a mission locally (for single-player or local testing)
        /// </summary>
        private void StartMissionLocally(ACCDS_Mission mission)
        {
            // Assign to GameplayManager so it can track the mission
            if (CCDS_GameplayManager.Instance != null)
            {
                // The mission is assigned before it is activated so the gameplay manager already
                // tracks it when Initialize runs.
                CCDS_GameplayManager.Instance.currentMission = mission;
            }

            mission.gameObject.SetActive(true);
            // Locally the mission is initialized before the player is moved, the reverse of the
            // order used in RPC_StartMissionWithSpawns.
            mission.Initialize();

            // Teleport local player to mission location
            if (localPlayer != null && localPlayer.CarController != null && mission.transportToThisLocation != null)
            {
                Vector3 spawnPos = mission.transportToThisLocation.transform.position;
                Quaternion spawnRot = mission.transportToThisLocation.transform.rotation;
                // Teleporting needs a cached player, that player's car controller and a configured
                // location; if only the player or car is missing, nothing is logged.
                RCCP.Transport(localPlayer.CarController, spawnPos, spawnRot);
                CCDS.DebugLog($"Teleported to mission location");
            }
            else if (mission.transportToThisLocation == null)
            {
                CCDS.DebugLog("Warning: Mission has no spawn location configured");
            }

            // Start mission through GameplayManager so the full mission lifecycle works
            if (CCDS_GameplayManager.Instance != null)
            {
                // startMissionInstantly turns the countdown into 0 seconds; otherwise the
                // mission's countDown value is used.
                if (mission.startMissionInstantly)
                {
                    CCDS_GameplayManager.Instance.StartMission(0f);
                }
                else
                {
                    CCDS_GameplayManager.Instance.StartMission(mission.countDown);
                }
            }

            CCDS.DebugLog($"Started mission: {mission.name}");
        }
        
        /// <summary>
        /// RPC to start mission with spawn assignments (called by master client, executes on all clients)
        /// </summary>
        [PunRPC]
        private void RPC_StartMissionWithSpawns(int missionIndex, int[] actorNumbers, int[] spawnIndices)
        {
            // Runs on every client in the room, each checking its own state, so a client already
            // in a mission ignores the start while the others proceed.
            CCDS.DebugLog($"RPC_StartMissionWithSpawns received - Mission: {missionIndex}, Players: {actorNumbers.Length}");
            
            if (CCDS_GameplayManager.Instance != null && CCDS_GameplayManager.Instance.OnMission)
            {
                CCDS.DebugLogWarning("RPC mission start ignored because a mission is already active.");
                return;
            }

            CCDS_MissionObjectiveManager missionManager = CCDS_MissionObjectiveManager.Instance;
            
            if (missionManager == null || missionManager.allMissions == null)
            {
                CCDS.DebugLogError("Mission manager not found in RPC!");
                return;
            }
            
            // The index was validated on the master, but each client checks it again against its
            // own allMissions list.
            if (missionIndex < 0 || missionIndex >= missionManager.allMissions.Count)
            {
                CCDS.DebugLogError($"Invalid mission index in RPC: {missionIndex}");
                return;
            }
            
            ACCDS_Mission mission = missionManager.allMissions[missionIndex];
            
            if (mission == null)
            {
                CCDS.DebugLogError("Mission is null in RPC!");
                return;
            }

            // Assign to GameplayManager so it can track the mission
            if (CCDS_GameplayManager.Instance != null)
            {
                CCDS_GameplayManager.Instance.currentMission = mission;
            }

            // Activate mission GameObject
            mission.gameObject.SetActive(true);
            CCDS.DebugLog($"Activated mission GameObject: {mission.name}");
            
            // Pre-assign spawn points to all players
            ICCDS_MultiplayerMission multiplayerMission = mission as ICCDS_MultiplayerMission;
            if (multiplayerMission != null)
            {
                // Pairs are taken up to the shorter array, so mismatched lengths cannot index past
                // either array.
                for (int i = 0; i < actorNumbers.Length && i < spawnIndices.Length; i++)
                {
                    multiplayerMission.PreAssignSpawnIndex(actorNumbers[i], spawnIndices[i]);
                    CCDS.DebugLog($"Assigned spawn {spawnIndices[i]} to player {actorNumbers[i]}");
                }
                
                // Transport local player to their assigned spawn position BEFORE Initialize()
                if (CCDS_GameplayManager.Instance != null && CCDS_GameplayManager.Instance.player != null)
                {
                    // Each client moves only its own car, choosing the spawn assigned to its actor
                    // number; the other cars are moved by their own clients.
                    int localPlayerActorNum = PhotonNetwork.LocalPlayer.ActorNumber;
                    
                    if (multiplayerMission.GetPlayerSpawnPosition(localPlayerActorNum, out Vector3 spawnPosition, out Quaternion spawnRotation))
                    {
                        RCCP_CarController carController = CCDS_GameplayManager.Instance.player.CarController;
                        if (carController != null)
                        {
                            RCCP.Transport(carController, spawnPosition, spawnRotation);
                            CCDS.DebugLog($"Teleported local player (Actor {localPlayerActorNum}) to spawn position");
                        }
                    }
                    else
                    {
                        CCDS.DebugLogWarning($"Could not get spawn position for local player (Actor {localPlayerActorNum})");
                    }
                }
                
                // Initialize mission AFTER teleporting players
                mission.Initialize();
                CCDS.DebugLog($"Called Initialize() on mission");
            }
            else if (localPlayer != null && localPlayer.CarController != null && mission.transportToThisLocation != null)
            {
                // Single-player mission, use default spawn
                Vector3 spawnPos = mission.transportToThisLocation.transform.position;
                Quaternion spawnRot = mission.transportToThisLocation.transform.rotation;
                RCCP.Transport(localPlayer.CarController, spawnPos, spawnRot);
                CCDS.DebugLog($"Teleported to mission default location (non-MP mission)");
            }

            // Start mission through GameplayManager
            if (CCDS_GameplayManager.Instance != null)
            {
                // Same countdown rule as the local path: 0 when startMissionInstantly is set,
                // otherwise countDown.
                float countdownTime = mission.startMissionInstantly ? 0f : mission.countDown;
                CCDS_GameplayManager.Instance.StartMission(countdownTime);
                CCDS.DebugLog($"Started countdown: {countdownTime} seconds");
            }

            CCDS.DebugLog($"RPC mission start complete for: {mission.name}");
        }

        /// <summary>
        /// Completes the current mission
        /// </summary>
        public void CompleteCurrentMission()
        {
            // Uses the gameplayManager cached in Update, so before the first successful lookup the
            // call does nothing.
            if (gameplayManager != null && gameplayManager.currentMission != null)
            {
                gameplayManager.MissionCompleted(true);
                CCDS.DebugLog("Mission completed via debug panel");
            }
        }

        /// <summary>
        /// Fails the current mission
        /// </summary>
        public void FailCurrentMission()
        {
            if (gameplayManager != null && gameplayManager.currentMission != null)
            {
                // Passing false to MissionCompleted marks the mission as failed, the reverse of
                // CompleteCurrentMission.
                gameplayManager.MissionCompleted(false);
                CCDS.DebugLog("Mission failed via debug panel");
            }
        }

        /// <summary>
        /// Sets the game state
        /// </summary>
        public void SetGameState(CCDS_GameStates.GameState state)
        {
            if (gameplayManager != null)
            {
                // The state field is written directly on the cached manager; nothing is called on
                // it.
                gameplayManager.gameState = state;
                CCDS.DebugLog($"Game state changed to: {state}");
            }
        }

        /// <summary>
        /// Adds money to player's wallet
        /// </summary>
        public void AddMoney(int amount)
        {
            // The amount goes to ChangeMoney unchanged, so a negative value is passed through as
            // well.
            CCDS.ChangeMoney(amount);
            CCDS.DebugLog($"Added money: {amount}");
        }

        /// <summary>
        /// Unlocks all vehicles
        /// </summary>
        public void UnlockAllVehicles()
        {
            CCDS.UnlockAllVehicles();
            CCDS.DebugLog("All vehicles unlocked");
        }

        /// <summary>
        /// Joins a test room for debugging
        /// </summary>
        public void JoinDebugRoom()
        {
            if (CCDS_NetworkManager.Instance != null)
            {
                // Always joins the fixed room name "DebugRoom", so every client that presses this
                // joins the same room.
                CCDS_NetworkManager.Instance.JoinRoom("DebugRoom");
                CCDS.DebugLog("Joining debug room");
            }
        }

        /// <summary>
        /// Disconnects from network
        /// </summary>
        public void DisconnectNetwork()
        {
            if (PhotonNetwork.IsConnected)
            {
                // Disconnecting goes through the network manager rather than calling Photon
                // directly.
                CCDS_NetworkManager.Instance.DisconnectFromPhoton();
                CCDS.DebugLog("Disconnected from network");
            }
        }

        /// <summary>
        /// Toggles the debug console visibility
        /// </summary>
        public void ToggleConsole()
        {
            if (debugConsole != null)
            {
                debugConsole.ToggleVisibility();
            }
            else
            {
                // Unlike SetConsoleVisibility, toggling logs a warning when no console is
                // assigned.
                CCDS.DebugLogWarning("Debug console reference not set in debug panel!");
            }
        }

        /// <summary>
        /// Sets debug console visibility
        /// </summary>
        public void SetConsoleVisibility(bool visible)
        {
            if (debugConsole != null)
            {
                // With no console assigned this call does nothing and logs nothing.
                debugConsole.SetVisibility(visible);
            }
        }

        #region Public Properties for External Access

        /// <summary>
        /// Read-only views of the last sampled values; FPS figures change at most every half second
        /// and the references may be null until UpdateReferences finds them.
        /// </summary>
        public float CurrentFPS => fps;
        public float LowestFPS => lowestFps;
        public float HighestFPS => highestFps;
        public int CurrentPing => ping;
        public CCDS_Player LocalPlayer => localPlayer;
        public RCCP_CarController CurrentVehicle => currentVehicle;
        public CCDS_GameplayManager GameplayManager => gameplayManager;

        #endregion
    }
}
