using QualeVo.CCDS;
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Multiplayer-capable base class for all CCDS missions.
    /// Provides synchronized mission functionality for both single-player and multiplayer modes.
    /// </summary>
    public abstract class ACCDS_MultiplayerMissionBase : ACCDS_Mission, ICCDS_MultiplayerMission, IInRoomCallbacks
    {
        [Header("Multiplayer Configuration")]
        [Tooltip("Minimum players required to start this mission")]
        [Range(1, 10)]
        public int minPlayersForMission = 2;

        [Tooltip("Maximum players allowed for this mission")]
        [Range(1, 10)]
        public int maxPlayersForMission = 4;

        [Tooltip("Delay before initializing multiplayer components (ensures PhotonView is ready)")]
        public float multiplayerInitializationDelay = 0.15f;

        #region Multiplayer Variables
        protected Dictionary<int, int> playerSpawnAssignments = new Dictionary<int, int>();
        public List<CCDS_Player> missionPlayers = new List<CCDS_Player>();

        private PhotonView photonView;
        protected int nextSpawnIndex = 0;

        // Mission player override
        protected float localRemainingTime = -1f;
        protected float masterSwitchTime = -1f;

        // Multiplayer state tracking
        protected bool missionEnded = false;
        protected bool missionCompleted = false;
        protected bool missionStarted = false;

        // Initialization coroutines / guards
        private Coroutine initializationCoroutine;
        private Coroutine autoMultiplayerInitializationCoroutine;
        private bool multiplayerInitializedThisEnable = false;

        // Timeout duration (in seconds) before communication is considered dead
        protected const float MASTER_SWITCH_TIMEOUT = 8f;
        #endregion

        #region Properties
        public PhotonView PhotonViewComp
        {
            get
            {
                if (photonView == null)
                    photonView = GetComponent<PhotonView>();
                return photonView;
            }
        }
        #endregion

        #region Abstract Methods (must be implemented by derived classes)
        /// <summary>
        /// Called when the mission should reset itself. The derived class should restore all components to their initial state.
        /// </summary>
        protected abstract void OnMissionRestart();
        #endregion

        #region Timer Management

        /// <summary>
        /// Resets the mission timer to its configured starting value.
        /// </summary>
        protected virtual void ResetLocalTimer()
        {
            localRemainingTime = timeLimited && time > 0 ? time : -1f;
            if (CCDS_GameplayManager.Instance != null)
            {
                CCDS_GameplayManager.Instance.timeLimit = localRemainingTime;
            }
        }

        /// <summary>
        /// Manually sets the timer to a specific value.
        /// Useful for time extensions, penalties, or mission-specific modifications.
        /// </summary>
        public void SetTimerOverride(float newTime)
        {
            if (!timeLimited)
            {
                CCDS.DebugLogWarning("Cannot override timer - mission is not time-limited");
                return;
            }

            localRemainingTime = newTime;
            if (CCDS_GameplayManager.Instance != null)
            {
                CCDS_GameplayManager.Instance.timeLimit = localRemainingTime;
            }
            CCDS.DebugLog($"Timer overridden to {newTime:F1}s");
        }

        /// <summary>
        /// Enables infinite timer mode (timeLimited continues to control whether timer is used at all).
        /// </summary>
        public void SetInfiniteTimer(bool enabled)
        {
            if (enabled)
            {
                localRemainingTime = -1f;
                if (CCDS_GameplayManager.Instance != null)
                {
                    CCDS_GameplayManager.Instance.timeLimit = -1f;
                }
            }
            else
            {
                ResetLocalTimer();
            }
            CCDS.DebugLog($"Infinite timer: {enabled}");
        }
        #endregion

        #region Unity Lifecycle
        protected virtual void OnEnable()
        {
            // Register as callback target for Photon events
            PhotonNetwork.AddCallbackTarget(this);
            ScheduleMultiplayerInitialization();
        }

        public override void Initialize()
        {
            ResetLocalTimer();

            // If not in multiplayer, skip multiplayer initialization entirely
            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            {
                // Single-player restarts immediately and never uses the delayed coroutine.
                multiplayerInitializedThisEnable = false;
                RestartMission();
                return;
            }

            multiplayerInitializedThisEnable = false;

            if (!gameObject.activeInHierarchy)
            {
                CCDS.DebugLogError("Cannot initialize " + GetType().Name + " - GameObject is not active!");
                return;
            }

            // Any pending delayed initialization is stopped first so that Initialize called twice
            // leaves only one coroutine to run OnMultiplayerInitialize.
            if (initializationCoroutine != null)
            {
                StopCoroutine(initializationCoroutine);
                initializationCoroutine = null;
            }

            initializationCoroutine = StartCoroutine(DelayedMultiplayerInitialization());
        }

        /// <summary>
        /// Waits for the multiplayer delay so the PhotonView and scene are ready before initializing this mission.
        /// </summary>
        private IEnumerator DelayedMultiplayerInitialization()
        {
            CCDS.DebugLog($"Starting multiplayer initialization for {GetType().Name} with {multiplayerInitializationDelay}s delay...");
            yield return new WaitForSeconds(multiplayerInitializationDelay);

            // The object, PhotonView and room state are checked again after the wait, because any
            // of them can change during the delay.
            if (!gameObject.activeInHierarchy)
            {
                CCDS.DebugLogError("GameObject became inactive during initialization delay for " + GetType().Name + "!");
                initializationCoroutine = null;
                yield break;
            }

            if (PhotonViewComp == null)
            {
                CCDS.DebugLogError("PhotonView not ready after delay for " + GetType().Name + "!");
                initializationCoroutine = null;
                yield break;
            }

            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            {
                CCDS.DebugLogWarning("No longer in multiplayer mode during initialization for " + GetType().Name + "!");
                initializationCoroutine = null;
                yield break;
            }

            // Proceed with multiplayer initialization
            OnMultiplayerInitialize();
            // This flag is set only after a successful run; AutoInitializeMultiplayerAfterEnable
            // reads it to avoid initializing a second time.
            multiplayerInitializedThisEnable = true;

            CCDS.DebugLog(GetType().Name + " multiplayer initialization complete.");
            initializationCoroutine = null;
        }

        /// <summary>
        /// Handles multiplayer-specific initialization after the delay completes.
        /// Override this in derived classes to add custom multiplayer initialization.
        /// </summary>
        protected virtual void OnMultiplayerInitialize()
        {
            // Restart comes before populating, because a plain RestartMission would clear
            // missionPlayers and the spawn assignments that the player list is built from.
            RestartMissionWithoutClearingSpawns();
            PopulateMissionPlayers();
        }

        /// <summary>
        /// Populates the missionPlayers list with players from actors that have spawn assignments.
        /// This ensures mission score is calculated only for relevant players.
        /// </summary>
        protected virtual void PopulateMissionPlayers()
        {
            missionPlayers.Clear();

            if (CCDS_GameplayManager.Instance != null)
            {
                // Add players for actors that have spawn assignments
                foreach (int actorNum in playerSpawnAssignments.Keys)
                {
                    // Actors whose player object cannot be found yet are skipped, so
                    // missionPlayers can be shorter than the assignment count.
                    CCDS_Player player = CCDS_GameplayManager.Instance.GetPlayerByActorNumber(actorNum);
                    if (player != null)
                    {
                        missionPlayers.Add(player);
                    }
                }

                CCDS.DebugLog($"Populated mission with {missionPlayers.Count} players");
            }
        }

        /// <summary>
        /// Restarts the mission while preserving pre-assigned spawn positions.
        /// This is used during multiplayer initialization to avoid clearing pre-assigned spawns.
        /// </summary>
        protected virtual void RestartMissionWithoutClearingSpawns()
        {
            // The dictionary is copied because RestartMission clears playerSpawnAssignments;
            // restoring the copy keeps spawns pre-assigned before the delayed multiplayer
            // initialization.
            Dictionary<int, int> storedSpawns = new Dictionary<int, int>(playerSpawnAssignments);
            int storedNextIndex = nextSpawnIndex;

            RestartMission();

            playerSpawnAssignments = storedSpawns;
            nextSpawnIndex = storedNextIndex;
        }

        protected virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);

            // Stop any pending initialization coroutine
            if (autoMultiplayerInitializationCoroutine != null)
            {
                StopCoroutine(autoMultiplayerInitializationCoroutine);
                autoMultiplayerInitializationCoroutine = null;
            }

            if (initializationCoroutine != null)
            {
                StopCoroutine(initializationCoroutine);
                initializationCoroutine = null;
            }

            multiplayerInitializedThisEnable = false;

            OnMissionDisable();
        }

        /// <summary>
        /// Override this to clean up when the mission is disabled.
        /// </summary>
        protected virtual void OnMissionDisable()
        {
            percentage = -1f;
            percentageOver = 100f;
            currentTarget = Vector3.zero;
            missionEnded = false;
            missionCompleted = false;
            missionStarted = false;
            localRemainingTime = -1f;
            masterSwitchTime = -1f;

            playerSpawnAssignments.Clear();
            missionPlayers.Clear();
            nextSpawnIndex = 0;

            // Player properties are reset only while in a room, because SetCustomProperties needs
            // a LocalPlayer.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
            {
                OnResetPlayerProperties();
            }

            OnMissionRestart();
        }

        protected virtual void Update()
        {
            // This check runs every frame but returns early unless this client is the master
            // client in a room.
            CheckMissionPlayersValid();
        }

        /// <summary>
        /// Restarts the mission and resets all relevant mission-specific data and properties.
        /// </summary>
        public virtual void RestartMission()
        {
            playerSpawnAssignments.Clear();
            missionPlayers.Clear();
            nextSpawnIndex = 0;
            missionEnded = false;
            missionCompleted = false;
            missionStarted = false;
            percentage = -1f;
            percentageOver = 100f;
            currentTarget = Vector3.zero;
            masterSwitchTime = -1f;

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
            {
                OnResetPlayerProperties();
            }

            OnMissionRestart();
        }

        /// <summary>
        /// Override this to reset the local player's properties when a mission is restarted.
        /// </summary>
        protected virtual void OnResetPlayerProperties()
        {
            Hashtable props = new Hashtable();
            // Clears this client's "finished" flag so a result from the previous run does not
            // carry over.
            props["finished"] = false;
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        /// <summary>
        /// Pre-assigns a specific spawn index to a player. This must be called before spawning.
        /// Spawn index is used to determine position in transportToThisLocation children.
        /// </summary>
        /// <param name="actorNumber">The Photon actor number of the player</param>
        /// <param name="spawnIndex">The spawn position index (0-based)</param>
        public void PreAssignSpawnIndex(int actorNumber, int spawnIndex)
        {
            if (actorNumber <= 0)
            {
                CCDS.DebugLogError($"Invalid actor number {actorNumber} for spawn assignment!");
                return;
            }

            // An out-of-range index is only logged and still stored; GetPlayerSpawnPosition clamps
            // it later.
            if (spawnIndex < 0 || spawnIndex >= maxPlayersForMission)
            {
                CCDS.DebugLogWarning($"Spawn index {spawnIndex} out of range for {GetType().Name} (max: {maxPlayersForMission})");
            }

            playerSpawnAssignments[actorNumber] = spawnIndex;
            CCDS.DebugLog($"Pre-assigned spawn index {spawnIndex} to player {actorNumber}");

            // Update next spawn index if needed
            if (spawnIndex >= nextSpawnIndex)
            {
                nextSpawnIndex = spawnIndex + 1;
            }
        }

        /// <summary>
        /// Gets the spawn position for a player based on their pre-assigned spawn index.
        /// Returns position and rotation from transportToThisLocation children.
        /// </summary>
        /// <param name="actorNumber">The Photon actor number of the player</param>
        /// <param name="position">Output spawn position</param>
        /// <param name="rotation">Output spawn rotation</param>
        /// <returns>True if spawn position was found, false otherwise</returns>
        public virtual bool GetPlayerSpawnPosition(int actorNumber, out Vector3 position, out Quaternion rotation)
        {
            if (!playerSpawnAssignments.ContainsKey(actorNumber))
            {
                CCDS.DebugLogError($"Player {actorNumber} doesn't have a spawn assignment!");
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return false;
            }

            int spawnIndex = playerSpawnAssignments[actorNumber];

            if (transportToThisLocation != null && transportToThisLocation.transform != null && transportToThisLocation.transform.childCount > 0)
            {
                // Having fewer children than maxPlayersForMission counts as a setup error and
                // fails the spawn, even if this player's own index would exist.
                if (transportToThisLocation.transform.childCount < maxPlayersForMission)
                {
                    CCDS.DebugLogError($"{GetType().Name}: Not enough spawn positions! Need {maxPlayersForMission}, have {transportToThisLocation.transform.childCount}");
                    position = Vector3.zero;
                    rotation = Quaternion.identity;
                    return false;
                }

                // Use the pre-assigned spawn index directly
                int spawnPointIndex = Mathf.Clamp(spawnIndex, 0, Mathf.Min(maxPlayersForMission - 1, transportToThisLocation.transform.childCount - 1));
                Transform spawnPoint = transportToThisLocation.transform.GetChild(spawnPointIndex);

                if (spawnPoint != null)
                {
                    position = spawnPoint.position;
                    rotation = spawnPoint.rotation;

                    // Check if spawn position is blocked
                    if (IsSpawnPositionBlocked(position))
                    {
                        CCDS.DebugLogWarning($"Spawn position {spawnPointIndex} blocked for player {actorNumber}, trying alternatives...");

                        // Try to find an alternative unblocked spawn position
                        int totalSpawns = transportToThisLocation.transform.childCount;
                        bool foundAlternative = false;

                        // The fallback search scans every child, including those beyond
                        // maxPlayersForMission, and takes the first free one in child order, so
                        // two blocked players can be given the same alternative.
                        for (int i = 0; i < totalSpawns; i++)
                        {
                            if (i != spawnPointIndex)
                            {
                                Transform altSpawnPoint = transportToThisLocation.transform.GetChild(i);
                                if (altSpawnPoint != null && !IsSpawnPositionBlocked(altSpawnPoint.position))
                                {
                                    position = altSpawnPoint.position;
                                    rotation = altSpawnPoint.rotation;
                                    foundAlternative = true;
                                    CCDS.DebugLog($"Found alternative spawn position {i} for player {actorNumber}");
                                    break;
                                }
                            }
                        }

                        if (!foundAlternative)
                        {
                            CCDS.DebugLogWarning($"All spawn positions blocked for player {actorNumber}, applying offset...");
                            // Apply offset to original position
                            float minDist = CCDS_GameplayManager.Instance != null ? CCDS_GameplayManager.Instance.minSafeSpawnDistance : 5f;
                            // When every spawn point is blocked, the original point is shifted
                            // sideways by the safe distance plus 2, e.g. 5 + 2 = 7 units along its
                            // right axis.
                            position = spawnPoint.position + spawnPoint.right * (minDist + 2f);
                        }
                    }

                    CCDS.DebugLog($"Spawning player {actorNumber} at position {position}");
                    return true;
                }
            }

            // Fallback positioning
            if (transportToThisLocation != null)
            {
                position = transportToThisLocation.transform.position;
                rotation = transportToThisLocation.transform.rotation;

                // Apply fallback offset based on spawn index
                float minDist = CCDS_GameplayManager.Instance != null ? CCDS_GameplayManager.Instance.minSafeSpawnDistance : 5f;
                // Without child spawn points, players are spread along world X by index times the
                // safe distance, e.g. index 2 with distance 5 gives +10 units.
                position = position + Vector3.right * (spawnIndex * minDist);
                CCDS.DebugLogWarning($"Using fallback spawn position for player {actorNumber}");
                return true;
            }

            CCDS.DebugLogError($"No spawn position available for player {actorNumber}");
            position = Vector3.zero;
            rotation = Quaternion.identity;
            return false;
        }

        /// <summary>
        /// Checks if a spawn position is blocked by other vehicles.
        /// </summary>
        private bool IsSpawnPositionBlocked(Vector3 position)
        {
            float minDistance = CCDS_GameplayManager.Instance != null ? CCDS_GameplayManager.Instance.minSafeSpawnDistance : 5f;

            if (RCCP_Singleton<RCCP_SceneManager>.Instance == null || RCCP_Singleton<RCCP_SceneManager>.Instance.allVehicles == null)
                return false;

            CCDS_Player currentPlayer = CCDS_GameplayManager.Instance != null ? CCDS_GameplayManager.Instance.player : null;

            for (int i = 0; i < RCCP_Singleton<RCCP_SceneManager>.Instance.allVehicles.Count; i++)
            {
                var vehicle = RCCP_Singleton<RCCP_SceneManager>.Instance.allVehicles[i];
                if (vehicle == null || vehicle.transform == null) continue;

                // Check if it's the player's current vehicle
                if (currentPlayer != null && vehicle.gameObject == currentPlayer.gameObject)
                    continue;

                // Check if spawn position is too close to a vehicle
                float distance = Vector3.Distance(position, vehicle.transform.position);
                if (distance < minDistance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Override this to configure the mission for specific game modes.
        /// </summary>
        public virtual void ConfigureForGameMode()
        {
            bool isMultiplayer = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;
            CCDS.DebugLog("Configuring " + GetType().Name + " for " + (isMultiplayer ? "MULTIPLAYER" : "SINGLE-PLAYER") + " mode");

            // Validate that multiplayer missions have a PhotonView
            if (isMultiplayer && PhotonViewComp == null)
            {
                CCDS.DebugLogError(GetType().Name + " requires a PhotonView component for multiplayer! RPCs will fail.");
            }
        }

        /// <summary>
        /// Safe mission completion that works in both single and multiplayer.
        /// Completes the mission only once.
        /// </summary>
        protected virtual void CompleteMission(bool success)
        {
            // missionEnded makes completion happen only once; RestartMission and OnMissionDisable
            // clear it again.
            if (missionEnded)
                return;

            missionEnded = true;

            if (CCDS_GameplayManager.Instance != null)
            {
                CCDS_GameplayManager.Instance.MissionCompleted(success);
            }
        }

        /// <summary>
        /// Checks if any mission players have left, and cancels mission if all left.
        /// </summary>
        protected void CheckMissionPlayersValid()
        {
            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
                return;

            // Only Master Client validates mission players
            if (!PhotonNetwork.IsMasterClient)
                return;

            // Skip validation if mission is already completed/cancelled
            if (missionEnded)
                return;

            // Skip validation if mission has no players at all (not yet spawned)
            if (missionPlayers.Count == 0)
                return;

            // Remove null players (disconnected)
            missionPlayers.RemoveAll(p => p == null);

            // Cancel mission only if ALL players left
            if (missionPlayers.Count == 0)
            {
                CCDS.DebugLog("Mission cancelled - all participants disconnected");
                CompleteMission(false);
            }
        }

        /// <summary>
        /// Determines which player in the room should act as the AI/host for AI vehicles and other game-world entities,
        /// based on missionSpawnIndex assigned during spawning.
        /// Prioritizes the player with missionSpawnIndex == 0, excluding the player being transferred away.
        /// </summary>
        /// <param name="excludeActorNumber">ActorNumber to exclude from AI ownership (e.g., player leaving). Use -1 to exclude no one.</param>
        /// <returns>The Photon.Realtime.Player who should own AI entities.</returns>
        protected virtual Player GetAIOwner(int excludeActorNumber = -1)
        {
            if (PhotonNetwork.CurrentRoom == null)
                return null;

            // Handle case where playerSpawnAssignments is not initialized
            if (playerSpawnAssignments == null || playerSpawnAssignments.Count == 0)
            {
                // Fallback: If no spawn assignments, Master Client owns AI
                return PhotonNetwork.MasterClient;
            }

            // Handle case where master client is null (e.g., early in the sequence)
            if (PhotonNetwork.MasterClient == null)
                return null;

            // Look for the player with missionSpawnIndex == 0, excluding the specified actor
            foreach (var kvp in playerSpawnAssignments)
            {
                int actorNum = kvp.Key;
                int spawnIndex = kvp.Value;

                // If this player has spawn index 0 and is not the one being excluded
                if (spawnIndex == 0 && actorNum != excludeActorNumber)
                {
                    Player player = PhotonNetwork.CurrentRoom.GetPlayer(actorNum);
                    if (player != null)
                        return player; // This player will own AI and game-world entities
                }
            }

            // If no player with spawn index 0 found (or it's the excluded one),
            // prefer the Master Client if it has a spawn assignment and is not excluded
            if (PhotonNetwork.MasterClient.ActorNumber != excludeActorNumber &&
                playerSpawnAssignments.ContainsKey(PhotonNetwork.MasterClient.ActorNumber))
            {
                return PhotonNetwork.MasterClient;
            }

            // Otherwise, find the player with the lowest actor number that has a spawn assignment, excluding excluded player
            int firstSpawnedActorNum = int.MaxValue;
            foreach (var actorNum in playerSpawnAssignments.Keys)
            {
                if (actorNum != excludeActorNumber && actorNum < firstSpawnedActorNum)
                {
                    firstSpawnedActorNum = actorNum;
                }
            }

            if (firstSpawnedActorNum != int.MaxValue)
            {
                Player player = PhotonNetwork.CurrentRoom.GetPlayer(firstSpawnedActorNum);
                if (player != null)
                    return player;
            }

            // As a final fallback, return the Master Client
            return PhotonNetwork.MasterClient;
        }
        #endregion

        #region IInRoomCallbacks Implementation
        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
            if (otherPlayer == null) return;

            int actorNumber = otherPlayer.ActorNumber;

            // Clean up spawn assignment for disconnected player
            if (playerSpawnAssignments.ContainsKey(actorNumber))
            {
                // Only the spawn entry is removed here; the player object leaves missionPlayers
                // once it becomes null, through CheckMissionPlayersValid.
                playerSpawnAssignments.Remove(actorNumber);
                CCDS.DebugLog($"Cleaned up spawn assignment for disconnected player {otherPlayer.NickName} (Actor {actorNumber})");
            }

            OnPlayerDisconnected(otherPlayer);

            // Don't cancel the mission here.
            // CheckMissionPlayersValid() will handle mission cancellation if needed.
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        /// <summary>
        /// Called when room properties are updated.
        /// </summary>
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        /// <summary>
        /// Called when the master client actually switches to a new player.
        /// Records the time of the switch.
        /// The actual mission cancellation is handled by CheckMissionPlayersValid().
        /// </summary>
        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
            // Uses real time so that the recorded time ignores Time.timeScale.
            masterSwitchTime = Time.realtimeSinceStartup;
            CCDS.DebugLog("Master client switched to " + newMasterClient.NickName);
        }

        /// <summary>
        /// Override this to handle when a player disconnects from the multiplayer session.
        /// </summary>
        protected virtual void OnPlayerDisconnected(Player disconnectedPlayer)
        {
        }
        #endregion

        #region Helper Methods
        protected virtual List<string> GetBaseErrors()
        {
            List<string> errors = new List<string>();

            if (transportToThisLocation == null)
            {
                errors.Add("Transport To This Location is not assigned! Required for player spawning.");
            }
            else
            {
                // Check for child spawn positions
                int childCount = 0;
                for (int i = 0; i < transportToThisLocation.transform.childCount; i++)
                {
                    // Only children carrying CCDS_MissionObjectivePosition count here, while
                    // spawning counts all children.
                    if (transportToThisLocation.transform.GetChild(i).TryGetComponent<CCDS_MissionObjectivePosition>(out _))
                        childCount++;
                }

                if (childCount < maxPlayersForMission)
                {
                    errors.Add($"Need at least {maxPlayersForMission} child spawn positions! Found {childCount}. Use 'Create Child Positions' button.");
                }
            }

            return errors;
        }
        #endregion

        private void ScheduleMultiplayerInitialization()
        {
            multiplayerInitializedThisEnable = false;

            if (autoMultiplayerInitializationCoroutine != null)
            {
                StopCoroutine(autoMultiplayerInitializationCoroutine);
                autoMultiplayerInitializationCoroutine = null;
            }

            autoMultiplayerInitializationCoroutine = StartCoroutine(AutoInitializeMultiplayerAfterEnable());
        }

        private IEnumerator AutoInitializeMultiplayerAfterEnable()
        {
            // Wait one frame so derived classes can finish their OnEnable work (e.g., spawn registration)
            yield return null;

            autoMultiplayerInitializationCoroutine = null;

            if (!isActiveAndEnabled)
                yield break;

            // A mission that the gameplay manager already holds as current is left for it to
            // initialize.
            if (CCDS_GameplayManager.Instance != null && CCDS_GameplayManager.Instance.currentMission == this)
                yield break;

            if (initializationCoroutine != null || multiplayerInitializedThisEnable)
                yield break;

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                EnsureDefaultSpawnAssignments();
            }

            Initialize();
        }

        private void EnsureDefaultSpawnAssignments()
        {
            if (playerSpawnAssignments == null)
            {
                playerSpawnAssignments = new Dictionary<int, int>();
            }

            if (playerSpawnAssignments.Count > 0)
                return;

            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom || PhotonNetwork.PlayerList == null)
                return;

            Player[] players = PhotonNetwork.PlayerList;
            if (players.Length == 0)
                return;

            // Sorting by actor number gives every client the same order, so the lowest actor
            // number gets index 0 and owns the AI.
            System.Array.Sort(players, (a, b) => a.ActorNumber.CompareTo(b.ActorNumber));

            // At least one player is assigned even if maxPlayersForMission is below 1.
            int playersToAssign = Mathf.Min(players.Length, Mathf.Max(1, maxPlayersForMission));
            for (int i = 0; i < playersToAssign; i++)
            {
                PreAssignSpawnIndex(players[i].ActorNumber, i);
            }
        }
    }
}
