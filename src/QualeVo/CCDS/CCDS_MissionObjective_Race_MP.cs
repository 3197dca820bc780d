using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;
#if UNITY_EDITOR

using UnityEditor;

#endif

namespace QualeVo.CCDS
{
    /// <summary>
    /// Handles the competitive racing mission logic for multiplayer mode using Photon PUN.
    /// Tracks player progress through waypoints and determines race winners.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/CCDS/Missions/Multiplayer/CCDS MissionObjective Race MP")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_MissionObjective_Race_MP : ACCDS_MultiplayerMissionBase, ICCDS_CheckEditorError
    {
        #region Race Mission Settings

        [Header("Race Mission Settings")]
        [Tooltip("Enable AI racers in multiplayer mode (optional - disable for player-only races)")]
        public bool useAIRacersInMultiplayer = false;

        #endregion

        #region AI Racer Prefabs

        [Header("AI Racer Prefabs")]
        [Tooltip("AI racer prefabs to spawn (must be in Resources/AI Vehicles/ folder)")]
        public RCCP_CarController[] aiRacerPrefabs;

        [Tooltip("Spawn positions for AI racers. One position per AI racer prefab.")]
        public Transform[] aiSpawnPositions;

        #endregion

        #region AI Racer Holder

        private bool aiRacersSpawned = false;
        // Guard flag: prevents AI re-spawning when RestartMission is called during disable/cleanup
        private bool skipAIRespawnOnRestart = false;

        #endregion

        #region Waypoint Path

        [Tooltip("Waypoint path for the race track")]
        public RCCP_AIWaypointsContainer waypointPath;

        #endregion

        #region Finish Line

        [Tooltip("Finish line trigger (CCDS_MissionObjective_Race_Finisher_MP)")]
        public CCDS_MissionObjective_Race_Finisher_MP finisher;

        #endregion

        #region Mission Tracking

        [Tooltip("Remaining AI racers.")]
        [Min(0)]
        [Space]
        public int remainingRacers;

        [Tooltip("Total AI racers.")]
        [Min(0)]
        public int totalRacers;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the list of spawned AI racers in this mission.
        /// </summary>
        public List<ACCDS_Vehicle> racers
        {
            get
            {
                return spawnedRacers;
            }
        }

        /// <summary>
        /// Returns true when the game is running over the network.
        /// </summary>
        private bool IsMultiplayer => PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;

        /// <summary>
        /// Returns true when AI racers should be spawned.
        /// AI is always used in single-player mode.
        /// In multiplayer, AI is only used if useAIRacersInMultiplayer is enabled.
        /// </summary>
        private bool ShouldUseAIRacers => !IsMultiplayer || useAIRacersInMultiplayer;

        #endregion

        #region Private State

        // Local finish and winner state
        private bool localPlayerFinished = false;
        private bool winnerDetermined = false;

        // Timeout and retries while waiting for the master's response to finish requests
        private const float MASTER_RESPONSE_TIMEOUT = 10f;
        private const int MAX_FINISH_RETRIES = 2;
        private int finishRetryCount = 0;

        // Position sync rate limiting
        private const float POSITION_SYNC_INTERVAL = 0.5f;
        private float lastPositionSyncTime = 0f;

        // Winner determination delay
        private const float WINNER_GRACE_PERIOD = 0.5f;
        private Coroutine winnerDeterminationCoroutine = null;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            if (!PhotonViewComp)
            {
                CCDS.DebugLogError("CCDS_MissionObjective_Race_MP requires a PhotonView component! Please add it in the editor.", this);
            }
            Initialize();
            ConfigureForGameMode();
        }

        public void Initialize()
        {
            if (spawnedRacers == null)
                spawnedRacers = new List<ACCDS_Vehicle>();

            remainingRacers = 0;
            totalRacers = 0;
            percentage = -1f;
            percentageOver = 100f;
            missionCompleted = false;
            missionStarted = false;
            aiRacersSpawned = false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            CCDS_Events.OnMissionStarted += CCDS_Events_OnMissionStarted;
        }

        // Tracks whether non-owner is polling for AI
        private bool aiRaceInProgress = false;
        // Tracks whether positioners have been initialized (prevents disable in Update loop)
        private bool positionersInitialized = false;

        protected override void OnMultiplayerInitialize()
        {
            // Reset positioner state to avoid "disable in Update loop" warnings
            positionersInitialized = false;

            if (ShouldUseAIRacers)
            {
                SpawnAIRacers();
                CCDS.DebugLog("AI racer spawn complete. Count: " + spawnedRacers.Count);
            }

            bool isPolling = false;
            if (!aiRacersSpawned && ShouldUseAIRacers)
            {
                StartCoroutine(FindSpawnedAIRacers());
                isPolling = true;
            }

            // CRITICAL: If AI was already spawned (e.g., by previous multiplayer callback),
            // skip AI re-spawn during RestartMission to prevent DestroySpawnedAIRacers from
            // destroying the newly locked-positioned vehicles. RestartMission still needs to run
            // to restart non-AI mission aspects (players, positioners for existing AI, etc.)
            if (aiRacersSpawned)
            {
                skipAIRespawnOnRestart = true;
            }
            RestartMissionWithoutClearingSpawns();
            skipAIRespawnOnRestart = false;

            PopulateMissionPlayers();

            if (!isPolling)
            {
                // AI already spawned, setup positioners normally
                SetupPositioners(true);
                positionersInitialized = true;
            }
            // else: FindSpawnedAIRacers will call SetupPositioners when AI is ready

            ResetLocalTimer();
        }

        /// <summary>
        /// Spawns all configured AI racer prefabs at their spawn positions.
        /// - Owner (Master Client): Spawns AI with PhotonNetwork.Instantiate
        /// - Non-owner: Skips spawning, will receive AI via ownership transfer later
        /// </summary>
        private void SpawnAIRacers()
        {
            if (aiRacerPrefabs == null || aiRacerPrefabs.Length == 0)
            {
                return;
            }

            if (!ShouldUseAIRacers)
            {
                return;
            }

            // Clear any stale AI racers from previous mission attempts
            DestroySpawnedAIRacers();

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                // Only the AI owner should spawn AI racers
                if (GetAIOwner() == PhotonNetwork.LocalPlayer)
                {
                    for (int i = 0; i < aiRacerPrefabs.Length; i++)
                    {
                        if (aiRacerPrefabs[i] == null)
                            continue;

                        Vector3 spawnPos;
                        Quaternion spawnRot;

                        if (aiSpawnPositions != null && i < aiSpawnPositions.Length && aiSpawnPositions[i] != null)
                        {
                            spawnPos = aiSpawnPositions[i].position;
                            spawnRot = aiSpawnPositions[i].rotation;
                        }
                        else
                        {
                            CCDS.DebugLogWarning(string.Format("No AI spawn position for index {0}, using fallback", i));
                            spawnPos = transportToThisLocation != null
                                ? transportToThisLocation.transform.position + Vector3.back * (10f + i * 5f)
                                : Vector3.zero;
                            spawnRot = transportToThisLocation != null
                                ? transportToThisLocation.transform.rotation
                                : Quaternion.identity;
                        }

                        object[] initData = null;

                        GameObject aiGO = PhotonNetwork.Instantiate(
                            "AI Vehicles/" + aiRacerPrefabs[i].name,
                            spawnPos,
                            spawnRot,
                            0,
                            initData
                        );

                        if (aiGO != null)
                        {
                            if (aiGO.TryGetComponent<ACCDS_Vehicle>(out var racer) == true)
                            {
                                spawnedRacers.Add(racer);
                                racer.waypointPath = waypointPath;
                                racer.SetControlWithLock(false);
                                racer.finished = false;

                                // Set mission reference for race manager
                                if (aiGO.TryGetComponent<CCDS_MissionObjective_Race_Vehicle_MP>(out CCDS_MissionObjective_Race_Vehicle_MP aiRacerComp))
                                {
                                    aiRacerComp.SetMissionReference(this);
                                }

                                EnsurePositioner(racer.gameObject);

                                // Reset physics so the physically-placed instance settles on the grid
                                if (racer.CarController != null && racer.CarController.Rigid != null)
                                {
                                    racer.CarController.Rigid.linearVelocity = Vector3.zero;
                                    racer.CarController.Rigid.angularVelocity = Vector3.zero;
                                }
                            }
                        }
                    }

                    aiRacersSpawned = spawnedRacers.Count > 0;
                    CCDS.DebugLog(string.Format("Spawned {0} AI racers", spawnedRacers.Count));
                }
                else
                {
                    // Non-owner: Skip spawning, AI will be spawned by owner and transferred here later
                    CCDS.DebugLog("Not AI owner, waiting for spawn.");
                }
            }
            else
            {
                for (int i = 0; i < aiRacerPrefabs.Length; i++)
                {
                    if (aiRacerPrefabs[i] == null)
                        continue;

                    Vector3 spawnPos;
                    Quaternion spawnRot;

                    if (aiSpawnPositions != null && i < aiSpawnPositions.Length && aiSpawnPositions[i] != null)
                    {
                        spawnPos = aiSpawnPositions[i].position;
                        spawnRot = aiSpawnPositions[i].rotation;
                    }
                    else
                    {
                        CCDS.DebugLogWarning(string.Format("No AI spawn position for index {0}, using fallback", i));
                        spawnPos = transportToThisLocation != null
                            ? transportToThisLocation.transform.position + Vector3.back * (10f + i * 5f)
                            : Vector3.zero;
                        spawnRot = transportToThisLocation != null
                            ? transportToThisLocation.transform.rotation
                            : Quaternion.identity;
                    }

                    RCCP_CarController spawnedVehicle = RCCP.SpawnRCC(
                        aiRacerPrefabs[i],
                        spawnPos,
                        spawnRot,
                        false,
                        false,
                        true
                    );

                    if (spawnedVehicle != null && spawnedVehicle.TryGetComponent<ACCDS_Vehicle>(out var racer))
                    {
                        spawnedRacers.Add(racer);
                        racer.waypointPath = waypointPath;
                        racer.SetControlWithLock(false);
                        racer.finished = false;

                        // Set mission reference for race manager
                        if (spawnedVehicle.TryGetComponent<CCDS_MissionObjective_Race_Vehicle_MP>(out CCDS_MissionObjective_Race_Vehicle_MP singlePlayerAIRacerComp))
                        {
                            singlePlayerAIRacerComp.SetMissionReference(this);
                        }

                        EnsurePositioner(racer.gameObject);

                        // Reset physics so the physically-placed instance settles on the grid
                        if (racer.CarController != null && racer.CarController.Rigid != null)
                        {
                            racer.CarController.Rigid.linearVelocity = Vector3.zero;
                            racer.CarController.Rigid.angularVelocity = Vector3.zero;
                        }
                    }
                }
            }

            aiRacersSpawned = spawnedRacers.Count > 0;
            CCDS.DebugLog(string.Format("Spawned {0} AI racers", spawnedRacers.Count));
        }

        /// <summary>
        /// Non-owner: Find AI racers.
        /// Owner will transfer ownership within a few frames.
        /// </summary>
        private IEnumerator FindSpawnedAIRacers()
        {
            float timeout = 5f;
            float elapsed = 0f;

            while (!aiRacersSpawned && elapsed < timeout)
            {
                CCDS_MissionObjective_Race_Vehicle_MP[] foundRacers =
                    FindObjectsByType<CCDS_MissionObjective_Race_Vehicle_MP>(FindObjectsInactive.Include);

                // Wait until at least one racer is found before registering them.
                if (foundRacers != null && foundRacers.Length > 0)
                {
                    foreach (CCDS_MissionObjective_Race_Vehicle_MP racer in foundRacers)
                    {
                        if (racer == null) continue;
                        if (spawnedRacers.Contains(racer)) continue;

                        spawnedRacers.Add(racer);
                        racer.waypointPath = waypointPath;
                        racer.SetControlWithLock(false);
                        racer.finished = false;
                        racer.SetMissionReference(this);

                        // Reset physics so it settles on the grid
                        if (racer.CarController != null && racer.CarController.Rigid != null)
                        {
                            racer.CarController.Rigid.linearVelocity = Vector3.zero;
                            racer.CarController.Rigid.angularVelocity = Vector3.zero;
                        }
                    }

                    aiRacersSpawned = spawnedRacers.Count > 0;
                    SetupPositioners(true);
                    positionersInitialized = true;  // Allow Update to add positioners for late-joining players

                    TransferAIOwnership();

                    yield break;
                }

                yield return new WaitForSeconds(0.1f);
                elapsed += 0.1f;
            }

            if (!aiRacersSpawned)
            {
                CCDS.DebugLogWarning("Non-owner could not find spawned AI racers within timeout.");
            }
        }

        /// <summary>
        /// Sets up CCDS_RacePositioner components for tracking race, positions on all players and AI racers.
        /// Multiplayer: adds a positioner to every player (humans prioritized) + AI racers.
        /// Single-player: adds a positioner to the local player + AI racers.
        /// </summary>
        private void SetupPositioners(bool includePlayerFallback = true)
        {
            RemoveAllPositioners();

            if (positioners == null)
                positioners = new List<CCDS_RacePositioner>();

            // Track GameObjects already assigned a positioner to avoid duplicates
            HashSet<GameObject> addedGameObjects = new HashSet<GameObject>();

            // --- Player positioners ---
            if (IsMultiplayer && missionPlayers != null && missionPlayers.Count > 0)
            {
                // Multiplayer: add positioners for every player (humans + bots)
                foreach (CCDS_Player mp in missionPlayers)
                {
                    if (mp != null && mp.gameObject != null && addedGameObjects.Add(mp.gameObject))
                    {
                        CCDS_RacePositioner positioner = EnsurePositioner(mp.gameObject);
                        // Validate before adding - skip if configuration failed
                        if (positioner != null && positioner.IsValid)
                        {
                            positioners.Add(positioner);
                        }
                        else
                        {
                            CCDS.DebugLogWarning("SetupPositioners: Skipped invalid positioner for player " + mp.name);
                        }
                    }
                }
            }
            else if (CCDS_GameplayManager.Instance != null && CCDS_GameplayManager.Instance.player != null)
            {
                // Single-player fallback: local player
                if (addedGameObjects.Add(CCDS_GameplayManager.Instance.player.gameObject))
                {
                    CCDS_RacePositioner positioner = EnsurePositioner(CCDS_GameplayManager.Instance.player.gameObject);
                    // Validate before adding - skip if configuration failed
                    if (positioner != null && positioner.IsValid)
                    {
                        positioners.Add(positioner);
                    }
                    else
                    {
                        CCDS.DebugLogWarning("SetupPositioners: Skipped invalid positioner for local player");
                    }
                }
            }
            else if (includePlayerFallback && CCDS_GameplayManager.Instance != null && CCDS_GameplayManager.Instance.player != null
                     && addedGameObjects.Add(CCDS_GameplayManager.Instance.player.gameObject))
            {
                CCDS_RacePositioner positioner = EnsurePositioner(CCDS_GameplayManager.Instance.player.gameObject);
                // Validate before adding - skip if configuration failed
                if (positioner != null && positioner.IsValid)
                {
                    positioners.Add(positioner);
                }
                else
                {
                    CCDS.DebugLogWarning("SetupPositioners: Skipped invalid positioner for fallback player");
                }
            }

            // --- AI racer positioners ---
            if (ShouldUseAIRacers && racers != null)
            {
                foreach (ACCDS_Vehicle racer in racers)
                {
                    if (racer != null && racer.gameObject.activeSelf && addedGameObjects.Add(racer.gameObject))
                    {
                        racer.waypointPath = waypointPath;
                        CCDS_RacePositioner positioner = EnsurePositioner(racer.gameObject);
                        // Validate before adding - skip if configuration failed
                        if (positioner != null && positioner.IsValid)
                        {
                            positioners.Add(positioner);
                        }
                        else
                        {
                            CCDS.DebugLogWarning("SetupPositioners: Skipped invalid positioner for AI racer " + racer.name);
                        }
                    }
                }
            }
            // --- percentageOver ---
            // Multiplayer counts humans plus active AI; single-player counts ALL positioners (local player + AI)
            if (IsMultiplayer)
            {
                missionPlayers.RemoveAll(p => p == null);
                int totalHumanPlayers = missionPlayers.Count > 0 ? missionPlayers.Count : 1;
                int aiCount = 0;
                if (ShouldUseAIRacers && racers != null)
                {
                    foreach (ACCDS_Vehicle racer in racers)
                    {
                        if (racer != null && racer.gameObject.activeSelf)
                        {
                            aiCount++;
                        }
                    }
                }
                percentageOver = totalHumanPlayers + aiCount;
            }
            else
            {
                percentageOver = positioners.Count > 0 ? positioners.Count : 1f;
            }
        }

        /// <summary>
        /// Ensures a CCDS_RacePositioner exists on target and is configured for the current waypoint path.
        /// </summary>
        private CCDS_RacePositioner EnsurePositioner(GameObject target)
        {
            // Validate target GameObject
            if (target == null)
            {
                CCDS.DebugLogWarning("EnsurePositioner: Target GameObject is null");
                return null;
            }

            bool added = false;
            if (!target.TryGetComponent<CCDS_RacePositioner>(out var positioner))
            {
                positioner = target.AddComponent<CCDS_RacePositioner>();
                added = true;
            }

            // Validate waypoint path configuration
            if (!positioner.ConfigurePath(waypointPath))
            {
                CCDS.DebugLogWarning($"EnsurePositioner: Failed to configure positioner for {target.name}");
                if (added)
                {
                    Destroy(positioner);
                }
                return null;
            }

            positioner.currentWaypointIndex = 0;
            positioner.totalDistance = 0f;
            return positioner;
        }

        private void CCDS_Events_OnMissionStarted()
        {
            missionStarted = true;

            if (ShouldUseAIRacers)
            {
                StartCoroutine(EnableAIRacersAfterDelay());
            }
        }

        private IEnumerator EnableAIRacersAfterDelay()
        {
            yield return new WaitForSeconds(0.1f);

            if (ShouldUseAIRacers && racers != null)
            {
                foreach (ACCDS_Vehicle racer in racers)
                {
                    if (racer != null && racer.gameObject.activeSelf && racer.CarController != null)
                    {
                        racer.SetControlWithLock(true);
                    }
                }
            }
        }

        protected override void OnDisable()
        {
            // Set BEFORE base.OnDisable() so the restart it triggers skips AI re-spawn
            skipAIRespawnOnRestart = true;
            base.OnDisable(); // calls OnResetPlayerProperties + OnMissionRestart
            skipAIRespawnOnRestart = false;

            DestroySpawnedAIRacers();

            RemoveAllPositioners();

            remainingRacers = 0;
            totalRacers = 0;
            missionCompleted = false;
            ResetLocalTimer();

            // Reset race-specific tracking state
            localPlayerFinished = false;
            playerFinishTimes.Clear();

            // Reset race winner tracking (master client only concerns, but reset all for safety)
            winnerDetermined = false;
            allPlayerFinishTimes.Clear();
            firstFinishRegisteredTime = -1f;
            aiRaceInProgress = false;
            positionersInitialized = false;

            // Stop any running winner determination coroutine
            if (winnerDeterminationCoroutine != null)
            {
                StopCoroutine(winnerDeterminationCoroutine);
                winnerDeterminationCoroutine = null;
            }

            CCDS_Events.OnMissionStarted -= CCDS_Events_OnMissionStarted;
        }

        /// <summary>
        /// Destroys spawned AI racers properly in multiplayer.
        /// Only the owner of each racer destroys it over the network; others wait for network destruction.
        /// </summary>
        private void DestroySpawnedAIRacers()
        {
            if (!aiRacersSpawned || spawnedRacers == null || spawnedRacers.Count == 0)
            {
                return;
            }

            bool isNetworked = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;

            foreach (ACCDS_Vehicle racer in spawnedRacers)
            {
                if (racer != null && racer.gameObject != null)
                {
                    if (isNetworked)
                    {
                        // Only destroy if we own this AI racer
                        PhotonView racerView = racer.PhotonViewComp;
                        if (racerView != null && racerView.IsMine)
                        {
                            PhotonNetwork.Destroy(racer.gameObject);
                        }
                    }
                    else
                    {
                        Destroy(racer.gameObject);
                    }
                }
            }

            spawnedRacers.Clear();
            aiRacersSpawned = false;
        }

        /// <summary>
        /// Attempts to transfer AI ownership to the designated AI owner.
        /// If the local player is the AI owner: requests ownership of the racers.
        /// If Master Client: transfers owned racers to the AI owner.
        /// </summary>
        private void TransferAIOwnership()
        {
            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            {
                return;
            }

            if (racers == null || racers.Count == 0)
            {
                return;
            }

            Player currentAIOwner = GetAIOwner();
            if (currentAIOwner == null)
            {
                CCDS.DebugLogWarning("TransferAIOwnership: No valid owner found, AI will remain with current owner.");
                return;
            }

            if (currentAIOwner == PhotonNetwork.LocalPlayer)
            {
                // We are the new AI owner - request ownership of all AI racers
                foreach (ACCDS_Vehicle racer in racers)
                {
                    if (racer != null)
                    {
                        PhotonView racerView = racer.PhotonViewComp;
                        if (racerView != null && !racerView.IsMine)
                        {
                            racerView.RequestOwnership();
                            CCDS.DebugLog("TransferAIOwnership: Requested ownership of " + racer.name);
                        }
                        else if (racerView != null && racerView.IsMine)
                        {
                            CCDS.DebugLog("TransferAIOwnership: Already own " + racer.name);
                        }
                    }
                }
            }
            else if (PhotonNetwork.IsMasterClient)
            {
                // Master client is transferring to another player
                foreach (ACCDS_Vehicle racer in racers)
                {
                    if (racer != null)
                    {
                        PhotonView racerView = racer.PhotonViewComp;
                        if (racerView != null && racerView.IsMine && currentAIOwner != null)
                        {
                            racerView.TransferOwnership(currentAIOwner);
                            CCDS.DebugLog($"TransferAIOwnership: Transferred {racer.name} to {(currentAIOwner.NickName ?? "Unknown")} (Actor {currentAIOwner.ActorNumber})");
                        }
                    }
                }
            }
            else
            {
                CCDS.DebugLog("TransferAIOwnership: " + (currentAIOwner?.NickName ?? "Unknown") + " will take ownership of AI vehicles.");
            }
        }

        /// <summary>
        /// Removes all CCDS_RacePositioner components from tracked objects.
        /// </summary>
        private void RemoveAllPositioners()
        {
            if (positioners != null)
            {
                foreach (CCDS_RacePositioner p in positioners)
                {
                    if (p != null)
                    {
                        Destroy(p);
                    }
                }
                positioners.Clear();
            }
        }

        protected override void OnResetPlayerProperties()
        {
            base.OnResetPlayerProperties();

            Hashtable props = new Hashtable();
            props["totalDistance"] = 0f;
            props["finished"] = false;
            props["finishTime"] = 0.0;
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        protected override void OnMissionRestart()
        {
            remainingRacers = 0;
            totalRacers = 0;
            missionCompleted = false;
            missionStarted = false;
            aiRaceInProgress = false;
            positionersInitialized = false;

            // Reset race-specific state
            playerFinishTimes.Clear();
            localPlayerFinished = false;

            // Reset race winner tracking (master client only concerns, but reset all for safety)
            winnerDetermined = false;
            allPlayerFinishTimes.Clear();
            finishRequestSentTime = -1f;
            finishRetryCount = 0;
            lastPositionSyncTime = 0f;
            firstFinishRegisteredTime = -1f;
            if (winnerDeterminationCoroutine != null)
            {
                StopCoroutine(winnerDeterminationCoroutine);
                winnerDeterminationCoroutine = null;
            }

            bool isPolling = false;
            if (ShouldUseAIRacers && !skipAIRespawnOnRestart)
            {
                SpawnAIRacers();

                if (IsMultiplayer && !aiRacersSpawned)
                {
                    StartCoroutine(FindSpawnedAIRacers());  // Non-owner waits for AI, then calls SetupPositioners when found
                    isPolling = true;
                }
            }

            if (!isPolling && !skipAIRespawnOnRestart)
            {
                SetupPositioners(true);  // AI already there (or single-player), set up local player
                positionersInitialized = true;
            }

            masterSwitchTime = -1f;
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            base.OnPlayerLeftRoom(otherPlayer);

            if (!enabled || missionCompleted)
                return;

            // No special win logic needed if local player is still in room when another player leaves
        }

        /// <summary>
        /// Handles master client switching during a race.
        /// If local player had finished and requested master, resends the finish request.
        /// If local player is new master and missionCompleted is false, it handles the race locally
        /// (checking for AI racers that won while master was gone, etc.).
        /// </summary>
        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            base.OnMasterClientSwitched(newMasterClient);

            masterSwitchTime = newMasterClient.IsLocal ? Time.realtimeSinceStartup : -1f;
            finishRetryCount = 0;

            // Non-master clients: resend finish request if we had already finished
            if (!newMasterClient.IsLocal && localPlayerFinished && !missionCompleted)
            {
                CCDS.DebugLog("Race_MP: Master switched - resending finish request to new master.");
                finishRequestSentTime = Time.realtimeSinceStartup;

                if (CCDS_GameplayManager.Instance != null)
                {
                    int actor = PhotonNetwork.LocalPlayer.ActorNumber;
                    double finishTime = PhotonNetwork.Time;
                    if (PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue("finishTime", out object ft) && ft is double ftDouble)
                    {
                        finishTime = ftDouble;
                    }
                    CCDS_GameplayManager.Instance.SendMissionRPC_PlayerFinished(actor, finishTime, PhotonViewComp.ViewID);
                }
                return;
            }

            // New master taking over - handle race management here
            // Non-masters return above; here we only run for local player becoming master
            if (!newMasterClient.IsLocal || missionCompleted)
            {
                return;
            }

            CCDS.DebugLog("Race_MP: New master taking over race management.");

            // Process any player properties that have finished==true but weren't registered
            // (because finish request RPCs were lost when old master left)
            allPlayerFinishTimes.Clear();
            winnerDetermined = false;
            firstFinishRegisteredTime = -1f;
            if (winnerDeterminationCoroutine != null)
            {
                StopCoroutine(winnerDeterminationCoroutine);
                winnerDeterminationCoroutine = null;
            }

            Player[] players = PhotonNetwork.PlayerList;
            if (players == null || players.Length == 0)
            {
                CCDS.DebugLogWarning("Race_MP: No players found after master switch!");
                return;
            }

            // Check if any player properties have finished==true
            object finishedProp;
            foreach (Player player in players)
            {
                if (player != null && player.CustomProperties.TryGetValue("finished", out finishedProp) && finishedProp is bool && (bool)finishedProp == true)
                {
                    double playerFinishTime = 0;
                    if (player.CustomProperties.TryGetValue("finishTime", out object ft) && ft is double ftDouble)
                    {
                        playerFinishTime = ftDouble;
                    }
                    RegisterPlayerFinishOnMaster(player.ActorNumber, playerFinishTime);
                }
            }

            // If no players finished but AI racers won, handle race completion
            if (!winnerDetermined && missionStarted && remainingRacers == 0 && totalRacers > 0)
            {
                CCDS.DebugLog("Race_MP: New master detected AI win condition.");
                winnerDetermined = true;
                if (CCDS_GameplayManager.Instance != null)
                {
                    CCDS_GameplayManager.Instance.SendMissionRPC_RaceCompleted(-1, PhotonViewComp.ViewID);
                }
                return;
            }
        }

        /// <summary>
        /// Restarts the race mission (public wrapper).
        /// </summary>
        public void Restart()
        {
            RestartMission();
        }

        #endregion

        #region Mission Logic

        protected override void Update()
        {
            base.Update();

            if (CCDS_GameplayManager.Instance == null) return;

            CCDS_Player player = CCDS_GameplayManager.Instance.player;

            // Update AI racer counts every frame (lightweight check)
            EnsureAllPlayersHavePositioners();
            UpdateAIRacerCounts();

            // Latch aiRaceInProgress once AI racers appear
            if (ShouldUseAIRacers && remainingRacers > 0 && !aiRaceInProgress)
            {
                aiRaceInProgress = true;
            }

            percentage = UpdateRacePositions(player);
            // Count all racers: humans + AI (only visible ones)
            if (IsMultiplayer)
            {
                missionPlayers.RemoveAll(p => p == null);
                int totalHumanPlayers = missionPlayers.Count > 0 ? missionPlayers.Count : 1;
                int activeAIRacers = 0;
                if (ShouldUseAIRacers && racers != null)
                {
                    foreach (ACCDS_Vehicle racer in racers)
                    {
                        if (racer != null && racer.gameObject.activeSelf)
                        {
                            activeAIRacers++;
                        }
                    }
                }
                percentageOver = totalHumanPlayers + activeAIRacers;
            }
            else
            {
                // Single-player: count all local positioners (human + AI racers)
                percentageOver = positioners.Count;
            }

            // Sync position to Photon (rate-limited to avoid property flooding)
            if (IsMultiplayer && player != null && !localPlayerFinished)
            {
                float currentTime = Time.realtimeSinceStartup;
                if (currentTime - lastPositionSyncTime >= POSITION_SYNC_INTERVAL)
                {
                    if (player.TryGetComponent<CCDS_RacePositioner>(out var localPositioner))
                    {
                        Hashtable props = new Hashtable();
                        props["totalDistance"] = localPositioner.totalDistance;
                        PhotonNetwork.LocalPlayer.SetCustomProperties(props);
                        lastPositionSyncTime = currentTime;
                    }
                }
            }

            // Countdown timer (local only)
            if (timeLimited && time > 0 && localRemainingTime > 0 && !missionCompleted && CCDS_GameplayManager.Instance != null && CCDS_GameplayManager.Instance.gameState == CCDS_GameStates.GameState.Started)
            {
                localRemainingTime -= Time.deltaTime;
                CCDS_GameplayManager.Instance.timeLimit = localRemainingTime;

                if (localRemainingTime <= 0f)
                {
                    localRemainingTime = 0f;
                    Completed(false);
                }
            }

            // Safety: check if AI finished all racers (master client only in multiplayer)
            // NOTE: In multiplayer, non-master clients rely on the Race RPC from the master.
            // If the RPC is lost, the mission won't complete for non-master clients.
            if (!missionCompleted && missionStarted && aiRaceInProgress && remainingRacers == 0 && totalRacers > 0)
            {
                if (!IsMultiplayer)
                {
                    Completed(false);
                }
                else if (PhotonNetwork.IsMasterClient && !localPlayerFinished && !winnerDetermined && winnerDeterminationCoroutine == null)
                {
                    // Master computes winner and broadcasts
                    winnerDetermined = true;
                    CCDS_GameplayManager.Instance.SendMissionRPC_RaceCompleted(-1, PhotonViewComp.ViewID);
                }
                // Non-masters wait for RPC from master (no local action needed here)
            }

            if (!missionCompleted && localPlayerFinished && !PhotonNetwork.IsMasterClient)
            {
                // Master Client Timeout / Retry Check
                if (finishRequestSentTime > 0f && (Time.realtimeSinceStartup - finishRequestSentTime) >= MASTER_RESPONSE_TIMEOUT)
                {
                    if (finishRetryCount < MAX_FINISH_RETRIES)
                    {
                        finishRetryCount++;
                        finishRequestSentTime = Time.realtimeSinceStartup;
                        CCDS.DebugLogWarning($"Race_MP: Master response timeout - retrying ({finishRetryCount}/{MAX_FINISH_RETRIES}).");
                        if (CCDS_GameplayManager.Instance != null)
                        {
                            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
                            double finishTime = PhotonNetwork.Time;
                            if (PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue("finishTime", out object ft) && ft is double ftDouble)
                            {
                                finishTime = ftDouble;
                            }
                            CCDS_GameplayManager.Instance.SendMissionRPC_PlayerFinished(actor, finishTime, PhotonViewComp.ViewID);
                        }
                    }
                    else
                    {
                        CCDS.DebugLogWarning("Race_MP: Master response timeout - max retries reached, completing locally as fallback.");
                        finishRequestSentTime = -1f;
                        Completed(false);
                    }
                }
            }
        }

        /// <summary>
        /// Ensures all players have CCDS_RacePositioner components.
        /// Called during Update to handle late-joining players.
        /// Prevents duplicate positioners from being added.
        /// </summary>
        private void EnsureAllPlayersHavePositioners()
        {
            if (!IsMultiplayer || CCDS_GameplayManager.Instance == null) return;

            // Wait until SetupPositioners has run
            if (!positionersInitialized)
            {
                return;
            }

            // Add positioners for any missionPlayers that don't have one yet
            if (missionPlayers != null)
            {
                foreach (CCDS_Player mp in missionPlayers)
                {
                    if (mp == null) continue;

                    // Check if already has a valid positioner
                    bool hasPositioner = false;
                    foreach (CCDS_RacePositioner existing in positioners)
                    {
                        if (existing != null && existing.IsValid && existing.gameObject == mp.gameObject)
                        {
                            hasPositioner = true;
                            break;
                        }
                    }

                    if (!hasPositioner)
                    {
                        CCDS_RacePositioner positioner = EnsurePositioner(mp.gameObject);
                        // Validate before adding - skip if configuration failed
                        if (positioner != null && positioner.IsValid)
                        {
                            positioners.Add(positioner);
                            CCDS.DebugLog("Added late-join positioner for player: " + mp.name);
                        }
                        else
                        {
                            CCDS.DebugLogWarning("Failed to add positioner for late-joining player: " + mp.name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates AI racer count for progress tracking.
        /// </summary>
        private void UpdateAIRacerCounts()
        {
            if (ShouldUseAIRacers && racers != null && racers.Count > 0)
            {
                remainingRacers = 0;
                totalRacers = racers.Count;

                foreach (ACCDS_Vehicle racer in racers)
                {
                    // Only count active racers that have not finished
                    if (racer != null && racer.gameObject.activeSelf && !racer.finished)
                    {
                        remainingRacers++;
                    }
                }
            }
            else
            {
                remainingRacers = 0;
                totalRacers = 0;
            }
        }

        /// <summary>
        /// Updates race positions by sorting positioners by distance.
        /// Returns the player's position (1 = first, 2 = second, etc.), or 0 if not found.
        /// Handles potential null objects safely.
        /// </summary>
        private int UpdateRacePositions(CCDS_Player player)
        {
            if (positioners == null || positioners.Count == 0)
            {
                return 0;
            }

            // Clean null positioners and verify they're properly configured
            positioners.RemoveAll(p => p == null || !p.IsValid);

            if (positioners.Count == 0)
            {
                return 0;
            }

            positioners.Sort(SortOrder);

            if (!player)
            {
                return 0;
            }

            // Find the local player's positioner in the sorted list
            // Use null-safe currentWaypoint access to prevent NullReferenceException
            for (int i = 0; i < positioners.Count; i++)
            {
                // Skip null positioners or those with null waypoints
                if (positioners[i] == null || positioners[i].currentWaypoint == null)
                {
                    continue;
                }

                // Check if this positioner is on the local player's GameObject, its parent or its child
                bool isLocalPlayer = positioners[i].gameObject == player.gameObject ||
                    positioners[i].transform == player.transform ||
                    positioners[i].transform.parent == player.transform ||
                    positioners[i].transform == player.transform.parent;

                if (isLocalPlayer)
                {
                    currentTarget = positioners[i].currentWaypoint.position;
                    return i + 1; // 1-indexed position
                }
            }

            return 0;
        }

        /// <summary>
        /// Sorts racers by distance traveled along waypoint path (descending).
        /// Handles null positioners safely by placing them at the end.
        /// </summary>
        public int SortOrder(CCDS_RacePositioner positioner1, CCDS_RacePositioner positioner2)
        {
            // Null checks - place null positioners at the end
            if (positioner1 == null && positioner2 == null)
            {
                return 0;
            }

            if (positioner1 == null)
            {
                return 1; // positioner1 goes after positioner2
            }

            if (positioner2 == null)
            {
                return -1; // positioner1 goes before positioner2
            }

            // Sort descending by total distance (highest distance first)
            return positioner2.totalDistance.CompareTo(positioner1.totalDistance);
        }

        /// <summary>
        /// Handles a player finishing the race.
        /// First player to reach finish triggers the win.
        /// </summary>
        public void PlayerFinished(int actorNumber, double finishTime)
        {
            // In single-player mode, complete directly without RPC overhead
            if (!IsMultiplayer)
            {
                if (!playerFinishTimes.ContainsKey(actorNumber))
                {
                    playerFinishTimes[actorNumber] = finishTime;
                }
                bool playerWon = CheckIfPlayerWon(actorNumber, finishTime);
                Completed(playerWon);
                return;
            }

            // Already processed, ignore duplicates
            if (PhotonNetwork.LocalPlayer.ActorNumber == actorNumber && localPlayerFinished)
            {
                return;
            }

            // If the local player finished, set flags and properties
            if (PhotonNetwork.LocalPlayer.ActorNumber == actorNumber)
            {
                localPlayerFinished = true;
                Hashtable props = new Hashtable();
                props["finished"] = true;
                props["finishTime"] = finishTime;
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            }

            // Route through master client to prevent race conditions
            if (PhotonViewComp != null)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    // I am Master, process locally directly
                    RegisterPlayerFinishOnMaster(actorNumber, finishTime);
                }
                else
                {
                    // I am not Master, send RPC to Master 
                    CCDS_GameplayManager.Instance.SendMissionRPC_PlayerFinished(actorNumber, finishTime, PhotonViewComp.ViewID);
                    finishRequestSentTime = Time.realtimeSinceStartup;
                }
            }
        }

        /// <summary>
        /// Checks instantly if the finishing player has beaten AI and other recorded players.
        /// </summary>
        private bool CheckIfPlayerWon(int actorNumber, double finishTime)
        {
            // Check if AI racers won first
            if (ShouldUseAIRacers && racers != null)
            {
                foreach (ACCDS_Vehicle racer in racers)
                {
                    if (racer != null && racer.gameObject.activeSelf && racer.finished)
                    {
                        // AI already won, block player
                        return false;
                    }
                }
            }

            // Check if any other player has an earlier finish time
            foreach (var entry in playerFinishTimes.ToList())
            {
                if (entry.Key != actorNumber && entry.Value < finishTime)
                {
                    return false;
                }
            }

            // Fallback safety: if the local player is not leading the positioners, they didn't win
            if (positioners != null && positioners.Count > 1 && CCDS_GameplayManager.Instance.player is CCDS_Player player && player != null && player.TryGetComponent<CCDS_RacePositioner>(out var localPositioner))
            {
                positioners.Sort(SortOrder);

                if (positioners.Count > 0 && !object.Equals(positioners[0].gameObject, player.gameObject))
                {
                    return false;
                }
            }

            // Player is earliest finisher and physically leads the field
            return true;
        }



        /// <summary>
        /// Called by AI racer when it finishes.
        /// In multiplayer, syncs finish state via network so all clients see correct state.
        /// </summary>
        public void AIRacerFinished(CCDS_MissionObjective_Race_Vehicle_MP aiRacer)
        {
            if (aiRacer == null)
            {
                return;
            }

            int viewID = aiRacer.PhotonViewComp != null ? aiRacer.PhotonViewComp.ViewID : -1;

            // Single-player or already marked finished locally
            if (!IsMultiplayer || aiRacer.finished)
            {
                aiRacer.Finished();
                return;
            }

            // Multiplayer: if master client, broadcast to all other clients
            if (PhotonNetwork.IsMasterClient && viewID > 0)
            {
                aiRacer.Finished();
                PhotonViewComp.RPC("RPC_AIRacerFinished", RpcTarget.Others, viewID);
                CCDS.DebugLog(string.Format("Race_MP: AI racer {0} finished (ViewID: {1}), syncing to all clients", aiRacer.name, viewID));
                return;
            }

            // Not master - mark locally, master will sync
            aiRacer.Finished();
        }

        /// <summary>
        /// RPC receiver: Syncs AI racer finish state across all clients.
        /// Called by the master client when an AI racer finishes.
        /// </summary>
        [PunRPC]
        private void RPC_AIRacerFinished(int viewID)
        {
            if (racers == null) return;

            foreach (ACCDS_Vehicle racer in racers)
            {
                if (racer != null && racer.PhotonViewComp != null && racer.PhotonViewComp.ViewID == viewID)
                {
                    if (!racer.finished)
                    {
                        racer.Finished();
                        CCDS.DebugLog(string.Format("Race_MP: RPC - AI racer {0} marked as finished (ViewID: {1})", racer.name, viewID));
                    }
                    return;
                }
            }

            // AI racer may have been destroyed already - this is OK
            CCDS.DebugLogWarning(string.Format("Race_MP: RPC_AIRacerFinished - Could not find AI racer with ViewID {0}", viewID));
        }

        /// <summary>
        /// Master Client specific aggregation logic for race finishing.
        /// Buffers players and waits a short grace period before picking the earliest finisher.
        /// An AI racer that has already finished wins immediately.
        /// </summary>
        private void RegisterPlayerFinishOnMaster(int actorNumber, double finishTime)
        {
            if (!PhotonNetwork.IsMasterClient) return;

            lock (finishLock)
            {
                if (allPlayerFinishTimes.ContainsKey(actorNumber)) return;

                allPlayerFinishTimes[actorNumber] = finishTime;
                CCDS.DebugLog($"Race_MP: Registered finish for player {actorNumber} at time {finishTime}");

                if (winnerDetermined) return;

                // Instant check if AI already crossed the line
                bool aiWonFirst = false;
                if (ShouldUseAIRacers && racers != null)
                {
                    foreach (ACCDS_Vehicle racer in racers)
                    {
                        if (racer != null && racer.finished)
                        {
                            aiWonFirst = true;
                            break;
                        }
                    }
                }

                if (aiWonFirst)
                {
                    winnerDetermined = true;
                    CCDS_GameplayManager.Instance.SendMissionRPC_RaceCompleted(-1, PhotonViewComp.ViewID);
                    return;
                }

                // Start a brief grace window if this is the first to hit the gate
                if (firstFinishRegisteredTime < 0f)
                {
                    firstFinishRegisteredTime = Time.realtimeSinceStartup;
                    if (winnerDeterminationCoroutine != null)
                    {
                        StopCoroutine(winnerDeterminationCoroutine);
                    }
                    winnerDeterminationCoroutine = StartCoroutine(DetermineWinnerAfterGracePeriod());
                }
            }
        }

        /// <summary>
        /// Determines the winner from collected player finish times after a short delay,
        /// allowing other players to register their finish first.
        /// </summary>
        private IEnumerator DetermineWinnerAfterGracePeriod()
        {
            yield return new WaitForSeconds(WINNER_GRACE_PERIOD);

            if (!PhotonNetwork.IsMasterClient || winnerDetermined)
            {
                winnerDeterminationCoroutine = null;
                yield break;
            }

            // Find the human player with the earliest finish time
            int humanWinner = -1;
            double earliestHumanTime = double.MaxValue;
            foreach (var kvp in allPlayerFinishTimes.ToList())
            {
                if (kvp.Value < earliestHumanTime)
                {
                    earliestHumanTime = kvp.Value;
                    humanWinner = kvp.Key;
                }
            }

            if (humanWinner != -1)
            {
                winnerDetermined = true;
                CCDS.DebugLog($"Race_MP: Winner determined - player {humanWinner} with time {earliestHumanTime}");
                if (CCDS_GameplayManager.Instance != null)
                {
                    CCDS_GameplayManager.Instance.SendMissionRPC_RaceCompleted(humanWinner, PhotonViewComp.ViewID);
                }
            }

            winnerDeterminationCoroutine = null;
        }

        /// <summary>
        /// Entry point for Master Client to receive distributed requests from clients.
        /// </summary>
        public void RegisterPlayerFinishFromRPC(int actorNumber, double finishTime)
        {
            if (!PhotonNetwork.IsMasterClient) return;

            RegisterPlayerFinishOnMaster(actorNumber, finishTime);
        }


        /// <summary>
        /// Called on all clients when the master broadcasts the race result.
        /// </summary>
        public void OnRaceCompletedFromRPC(int winnerActorNumber)
        {
            finishRequestSentTime = -1f;
            if (missionCompleted) return;

            // Local player is not part of this mission: mark as completed without finishing it.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && playerSpawnAssignments != null && !playerSpawnAssignments.ContainsKey(PhotonNetwork.LocalPlayer.ActorNumber))
            {
                missionCompleted = true;
                return;
            }

            // AI win is signalled with -1
            if (winnerActorNumber == -1)
            {
                if (IsMultiplayer)
                    CCDS_UI_Informer.Instance.Info("AI won the race!", "Keep practicing to beat the AI racers.");
                Completed(false);
                return;
            }

            bool localIsWinner = IsMultiplayer && PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == winnerActorNumber;

            if (IsMultiplayer && !localIsWinner)
            {
                string winnerName = "Unknown";
                if (PhotonNetwork.CurrentRoom != null)
                {
                    Player winnerPlayer = PhotonNetwork.CurrentRoom.GetPlayer(winnerActorNumber);
                    if (winnerPlayer != null) winnerName = winnerPlayer.NickName;
                }
                CCDS_UI_Informer.Instance.Info(winnerName + " won the race!", "Keep practicing to improve your racing skills.");
            }

            Completed(localIsWinner);
        }

        /// <summary>
        /// Centralized race completion handler for all clients.
        /// Wraps the final outcome logic and base mission finish handling.
        /// </summary>
        public void Completed(bool success)
        {
            if (missionCompleted) return;

            // Players not part of this mission only mark it completed, without finishing it
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && playerSpawnAssignments != null && !playerSpawnAssignments.ContainsKey(PhotonNetwork.LocalPlayer.ActorNumber))
            {
                missionCompleted = true;
                return;
            }

            missionCompleted = true;

            // Display result notification, multiplayer only
            if (IsMultiplayer)
            {
                if (success)
                {
                    CCDS_UI_Informer.Instance.Info("You win! First to finish!", "Congratulations! You crossed the finish line first.");
                }
                else
                {
                    CCDS_UI_Informer.Instance.Info("Race finished! Better luck next time!", "Keep practicing to improve your racing skills.");
                }
            }

            CompleteMission(success);
        }

        #endregion

        #region Editor Error Checking

        /// <summary>
        /// Validates this mission component and returns any error messages.
        /// </summary>
        public string[] CheckErrors()
        {
            List<string> errors = GetBaseErrors();

            if (maxPlayersForMission < 2 || maxPlayersForMission > 4)
            {
                errors.Add("Max players for " + transform.name + " should be between 2 and 4 for optimal multiplayer race experience!");
            }

            // Waypoint path validation
            if (waypointPath == null)
            {
                errors.Add("Waypoint path is not selected for " + transform.name + ", please select it in the scene or create a new one!");
            }
            else
            {
                // Ensure waypoints are cached for validation
                waypointPath.GetAllWaypoints();
                if (waypointPath.waypoints == null || waypointPath.waypoints.Count == 0)
                {
                    errors.Add("Waypoint path for " + transform.name + " has no waypoints! Please add waypoints to the path.");
                }
            }

            // Check finisher reference
            if (finisher == null)
            {
                errors.Add("Finisher is not selected for " + transform.name + ", please select it in the scene or create a new one!");
            }

            // Verify finisher is the correct MP type
            if (finisher != null && finisher.GetType() != typeof(CCDS_MissionObjective_Race_Finisher_MP))
            {
                errors.Add("Finisher should use CCDS_MissionObjective_Race_Finisher_MP component for multiplayer support!");
            }

            // AI Racer validation
            if (useAIRacersInMultiplayer)
            {
                if (aiRacerPrefabs == null || aiRacerPrefabs.Length == 0)
                {
                    errors.Add("AI racers are enabled but no AI racer prefabs assigned! Add prefabs to 'AI Racer Prefabs' array or disable the AI option.");
                }

                if (aiSpawnPositions == null || aiSpawnPositions.Length == 0)
                {
                    errors.Add("AI racers are enabled but no spawn positions assigned! Add transforms to 'AI Spawn Positions' array.");
                }

                if (aiRacerPrefabs != null && aiSpawnPositions != null && aiRacerPrefabs.Length != aiSpawnPositions.Length)
                {
                    errors.Add("AI racer prefabs count (" + aiRacerPrefabs.Length + ") doesn't match spawn positions count (" + aiSpawnPositions.Length + ")! Each prefab needs a spawn position.");
                }
            }

            // Check for transport location and child positions
            if (transportToThisLocation == null)
            {
                errors.Add("Transport To This Location is not assigned! This is required for player spawning.");
            }
            else
            {
                int spawnPositionCount = 0;
                for (int i = 0; i < transportToThisLocation.transform.childCount; i++)
                {
                    if (transportToThisLocation.transform.GetChild(i).TryGetComponent<CCDS_MissionObjectivePosition>(out var spawnPos))
                    {
                        spawnPositionCount++;
                    }
                }

                if (spawnPositionCount < maxPlayersForMission)
                {
                    errors.Add("Need at least " + maxPlayersForMission + " child spawn positions! Found " + spawnPositionCount + ". Use 'Create Child Positions' button in the position inspector.");
                }
            }

            return errors.ToArray();
        }

        /// <summary>
        /// Resets to default values for multiplayer racing.
        /// </summary>
        public void Reset()
        {
            timeLimited = true;
            time = 90f;
        }

        #endregion

        #region UI State

        /// <summary>
        /// When enabled, editor will always open the first tab instead of remembering last selection.
        /// Auto-resets to false after first use.
        /// </summary>
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        #endregion

        #region Private Fields

        /// <summary>
        /// List of spawned AI racers in this race.
        /// </summary>
        private List<ACCDS_Vehicle> spawnedRacers = new List<ACCDS_Vehicle>();

        /// <summary>
        /// Waypoint positioners for tracking racer progress.
        /// </summary>
        private List<CCDS_RacePositioner> positioners = new List<CCDS_RacePositioner>();

        /// <summary>
        /// Tracks player finish times for determining race winner.
        /// </summary>
        private Dictionary<int, double> playerFinishTimes = new Dictionary<int, double>();

        // Master Client side registry for buffered finish validation
        private Dictionary<int, double> allPlayerFinishTimes = new Dictionary<int, double>();
        private readonly object finishLock = new object();
        private float finishRequestSentTime = -1f;
        private float firstFinishRegisteredTime = -1f;

        #endregion
    }
}
