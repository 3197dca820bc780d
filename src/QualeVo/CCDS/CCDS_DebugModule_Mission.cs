using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Photon.Pun;

namespace QualeVo.CCDS
{
    [AddComponentMenu("BoneCracker Games/CCDS/Debug/CCDS Debug Module - Mission")]
    public class CCDS_DebugModule_Mission : CCDS_DebugModule
    {
        [Tooltip("Text displaying current mission details.")]
        public TextMeshProUGUI currentMissionText;
        [Tooltip("Dropdown to select a mission to start.")]
        public TMP_Dropdown missionDropdown;

        [Tooltip("Button to start the selected mission.")]
        public Button startMissionButton;
        [Tooltip("Button to instantly complete the mission.")]
        public Button completeMissionButton;
        [Tooltip("Button to instantly fail the mission.")]
        public Button failMissionButton;
        [Tooltip("Button to cancel the current mission.")]
        public Button cancelMissionButton;
        [Tooltip("Button to skip to next checkpoint.")]
        public Button skipCheckpointButton;
        [Tooltip("Text component to display button label.")]
        public TextMeshProUGUI skipCheckpointButtonText;

        [Tooltip("Slider to adjust mission timer.")]
        public Slider timerSlider;
        [Tooltip("Text displaying timer value.")]
        public TextMeshProUGUI timerText;
        [Tooltip("Toggle to disable mission timer.")]
        public Toggle infiniteTimerToggle;

        [Tooltip("Text displaying current objectives.")]
        public TextMeshProUGUI objectivesText;
        [Tooltip("Input field to override mission reward.")]
        public TMP_InputField rewardOverrideInput;
        [Tooltip("Button to apply custom reward amount.")]
        public Button applyRewardButton;

        [Tooltip("Toggle to automatically complete objectives.")]
        public Toggle autoCompleteToggle;
        [Tooltip("Button to teleport to current objective.")]
        public Button teleportToObjectiveButton;
        [Tooltip("Number of waypoints to skip ahead when teleporting in race missions.")]
        [Range(1, 20)]
        public int raceWaypointsToSkip = 8;

        [Tooltip("Text displaying mission completion stats.")]
        public TextMeshProUGUI missionStatsText;

        private CCDS_MissionObjectiveManager missionManager;
        private CCDS_GameplayManager gameplayManager;
        private ACCDS_Mission currentMission;
        private int missionsStarted = 0;
        private int missionsCompleted = 0;
        private int totalRewardsEarned = 0;
        private float updateTimer;
        private Coroutine autoCompleteRoutine;

        protected override void OnInitialize()
        {
            moduleName = "Missions";

            missionManager = CCDS_MissionObjectiveManager.Instance;
            gameplayManager = CCDS_GameplayManager.Instance;

            SetupMissionDropdown();
            SetupButtons();
            SetupSliders();
            SetupToggles();
        }

        private void SetupMissionDropdown()
        {
            if (missionDropdown == null || missionManager == null)
                return;

            missionDropdown.ClearOptions();
            List<string> missionNames = new List<string>();

            if (missionManager.allMissions != null)
            {
                foreach (var mission in missionManager.allMissions)
                {
                    // Null entries keep their place with an empty name, so dropdown indexes match
                    // allMissions.
                    missionNames.Add(mission != null ? mission.name : "");
                }
            }

            missionDropdown.AddOptions(missionNames);
        }

        private void SetupButtons()
        {
            if (startMissionButton != null)
            {
                startMissionButton.onClick.AddListener(() =>
                {
                    if (missionDropdown != null && missionManager != null)
                    {
                        // Use debugPanel method instead of directly calling MissionStart
                        debugPanel.StartMission(missionDropdown.value);
                    }
                });
            }

            if (completeMissionButton != null)
            {
                completeMissionButton.onClick.AddListener(() =>
                {
                    debugPanel.CompleteCurrentMission();
                });
            }

            if (failMissionButton != null)
            {
                failMissionButton.onClick.AddListener(() =>
                {
                    debugPanel.FailCurrentMission();
                });
            }

            if (cancelMissionButton != null)
            {
                cancelMissionButton.onClick.AddListener(() =>
                {
                    if (gameplayManager != null && gameplayManager.currentMission != null)
                    {
                        // Cancelling uses the same call as a failed completion, so other code
                        // cannot tell a cancel from a failure.
                        gameplayManager.MissionCompleted(false);
                        CCDS.DebugLog("Mission cancelled");
                    }
                });
            }

            if (skipCheckpointButton != null)
            {
                skipCheckpointButton.onClick.AddListener(() =>
                {
                    SkipCurrentCheckpoint();
                });
            }

            if (applyRewardButton != null)
            {
                applyRewardButton.onClick.AddListener(() =>
                {
                    if (rewardOverrideInput != null && currentMission != null)
                    {
                        // Text that is not an integer is ignored. The override changes only this
                        // mission's reward field, and negative values are accepted.
                        if (int.TryParse(rewardOverrideInput.text, out int reward))
                        {
                            currentMission.reward = reward;
                            CCDS.DebugLog("Mission reward set to: " + reward);
                        }
                    }
                });
            }

            if (teleportToObjectiveButton != null)
            {
                teleportToObjectiveButton.onClick.AddListener(() =>
                {
                    TeleportToObjective();
                });
            }
        }

        private void SetupSliders()
        {
            if (timerSlider != null)
            {
                timerSlider.minValue = 1f;
                timerSlider.maxValue = 180f;
                timerSlider.value = 90f;

                timerSlider.onValueChanged.AddListener((value) =>
                {
                    if (gameplayManager != null && currentMission != null)
                    {
                        // Slider changes only apply to time-limited missions; multiplayer missions
                        // go through their own override, single player writes timeLimit directly.
                        if (currentMission.timeLimited)
                        {
                            // For Multiplayer missions, use the proper timer override
                            if (currentMission is ACCDS_MultiplayerMissionBase mpMission)
                            {
                                mpMission.SetTimerOverride(value);
                            }
                            else
                            {
                                // For single player missions, directly set the timer
                                gameplayManager.timeLimit = value;
                            }

                            if (timerText != null)
                                timerText.text = FormatTime(value);
                        }
                    }
                });
            }
        }

        private void SetupToggles()
        {
            if (infiniteTimerToggle != null)
            {
                infiniteTimerToggle.onValueChanged.AddListener((value) =>
                {
                    if (gameplayManager != null && currentMission != null)
                    {
                        // For Multiplayer missions, use the proper infinite timer method
                        if (currentMission is ACCDS_MultiplayerMissionBase mpMission)
                        {
                            mpMission.SetInfiniteTimer(value);
                        }
                        else
                        {
                            // For single player missions, directly set the timer
                            if (value)
                            {
                                // -1 is written as the single player "no limit" marker. Turning
                                // infinite off restores the mission's original time only when it
                                // was time-limited with a positive time; otherwise the -1 stays.
                                gameplayManager.timeLimit = -1;
                                CCDS.DebugLog("Infinite timer enabled");
                            }
                            else
                            {
                                if (currentMission.timeLimited && currentMission.time > 0)
                                {
                                    gameplayManager.timeLimit = currentMission.time;
                                    CCDS.DebugLog("Infinite timer disabled - restored to: " + currentMission.time + "s");
                                }
                            }
                        }

                        // This lock is overwritten on the next refresh by UpdateButtonStates,
                        // which also takes the toggle state into account.
                        if (timerSlider != null)
                            timerSlider.interactable = !value;
                    }
                });
            }

            if (autoCompleteToggle != null)
            {
                autoCompleteToggle.onValueChanged.AddListener((value) =>
                {
                    if (value)
                    {
                        if (autoCompleteRoutine != null)
                            StopCoroutine(autoCompleteRoutine);
                        autoCompleteRoutine = StartCoroutine(AutoCompleteObjectives());
                    }
                    CCDS.DebugLog("Auto-complete mode: " + value);
                });
            }
        }

        protected override void OnModuleUpdate()
        {
            updateTimer += Time.unscaledDeltaTime;
            
            // Panel text and button states refresh at most four times a second. Unscaled time
            // keeps this running while the game is paused or time scale is zero.
            if (updateTimer >= 0.25f)
            {
                UpdateCurrentMission();
                UpdateMissionInfo();
                UpdateObjectives();
                UpdateMissionStats();
                UpdateButtonStates();
                updateTimer = 0;
            }
        }

        private void UpdateCurrentMission()
        {
            if (gameplayManager != null)
            {
                // currentMission is re-read here, so actions and event handlers use the mission as
                // of the last refresh, which can be up to 0.25 seconds old.
                currentMission = gameplayManager.currentMission;
            }
        }

        private void UpdateMissionInfo()
        {
            if (currentMissionText == null)
                return;

            if (currentMission == null)
            {
                currentMissionText.text = "No active mission";
                return;
            }

            string text = $"Mission: {currentMission.name}\n" +
                         $"Reward: ${currentMission.reward}\n" +
                         $"Time: {(currentMission.timeLimited ? FormatTime(currentMission.time) : "Unlimited")}\n" +
                         $"Progress: {(currentMission.percentage >= 0 ? currentMission.percentage : 0):F0}%";

            currentMissionText.text = text;
        }

        private void UpdateObjectives()
        {
            if (objectivesText == null || currentMission == null)
            {
                if (objectivesText != null)
                    objectivesText.text = "Objectives:\n(No active mission)";
                return;
            }

            string text = "Objectives:\n";

            // Show mission start/description
            text += $"Mission: {currentMission.missionStartInfo}\n";

            if (currentMission.percentage >= 0)
            {
                text += $"Progress: {currentMission.percentage:F0}%\n";
            }

            if (currentMission.currentTarget != Vector3.zero)
            {
                float distance = Vector3.Distance(debugPanel.LocalPlayer != null ? debugPanel.LocalPlayer.transform.position : Vector3.zero, 
                                                 currentMission.currentTarget);
                text += $"Distance to target: {distance:F0}m";
            }

            objectivesText.text = text;
        }

        private void UpdateMissionStats()
        {
            if (missionStatsText == null)
                return;

            string stats = $"Mission Stats:\n" +
                          $"Started: {missionsStarted}\n" +
                          $"Completed: {missionsCompleted}\n" +
                          $"Completion Rate: {(missionsStarted > 0 ? (missionsCompleted / (float)missionsStarted) * 100 : 0):F1}%\n" +
                          $"Total Rewards: ${totalRewardsEarned}";

            missionStatsText.text = stats;
        }

        private void UpdateButtonStates()
        {
            // Buttons are enabled from OnMission, while the actions themselves check
            // currentMission; the two can disagree for up to one refresh.
            bool hasActiveMission = gameplayManager != null && gameplayManager.OnMission;
            bool isCountingDown = gameplayManager != null && gameplayManager.gameState == CCDS_GameStates.GameState.Countdown;
            // During the countdown, mission actions are locked even though a mission is already
            // active.
            bool canInteractWithMission = hasActiveMission && !isCountingDown;

            // Check if current mission type supports checkpoint skipping
            bool isCheckpointMission = currentMission != null &&
                                       (currentMission is CCDS_MissionObjective_Checkpoint_MP ||
                                       currentMission is CCDS_MissionObjective_Trailblazer_MP ||
                                       currentMission is CCDS_MissionObjective_Pursuit_MP);

            // Disable skip checkpoint in multiplayer to prevent mission desync
            bool isMultiplayer = IsMultiplayerSessionActive();

            bool hasInfiniteTimerToggle = infiniteTimerToggle != null;
            bool infiniteTimerEnabled = hasInfiniteTimerToggle && infiniteTimerToggle.isOn;

            if (startMissionButton != null)
                startMissionButton.interactable = !hasActiveMission;

            if (completeMissionButton != null)
                completeMissionButton.interactable = canInteractWithMission;

            if (failMissionButton != null)
                failMissionButton.interactable = canInteractWithMission;

            if (cancelMissionButton != null)
                cancelMissionButton.interactable = canInteractWithMission;

            if (skipCheckpointButton != null)
                skipCheckpointButton.interactable = canInteractWithMission && isCheckpointMission && !isMultiplayer;

            // Update skip checkpoint button text based on mission type
            if (skipCheckpointButtonText != null && currentMission != null)
            {
                if (currentMission is CCDS_MissionObjective_Checkpoint_MP)
                    skipCheckpointButtonText.text = "Skip Checkpoint";
                else if (currentMission is CCDS_MissionObjective_Trailblazer_MP)
                    skipCheckpointButtonText.text = "Skip Obstacle";
                else if (currentMission is CCDS_MissionObjective_Pursuit_MP)
                    skipCheckpointButtonText.text = "Damage AI";
                else
                    skipCheckpointButtonText.text = "Skip";
            }

            if (teleportToObjectiveButton != null)
                teleportToObjectiveButton.interactable = canInteractWithMission && currentMission != null && currentMission.currentTarget != Vector3.zero;

            if (timerSlider != null)
                timerSlider.interactable = canInteractWithMission && currentMission != null && currentMission.timeLimited && !infiniteTimerEnabled;

            if (hasInfiniteTimerToggle)
                infiniteTimerToggle.interactable = canInteractWithMission;

            // Disable auto-complete toggle in multiplayer
            if (autoCompleteToggle != null)
            {
                // Turning the toggle off while in multiplayer also ends any running auto-complete
                // loop on its next poll.
                if (isMultiplayer && autoCompleteToggle.isOn)
                    autoCompleteToggle.isOn = false;
                autoCompleteToggle.interactable = canInteractWithMission && !isMultiplayer;
            }
        }

        private void SkipCurrentCheckpoint()
        {
            // Disable skip checkpoint in multiplayer - mission desyncs between host and clients
            if (IsMultiplayerSessionActive())
            {
                CCDS.DebugLogWarning("Checkpoint skipping is disabled in multiplayer to prevent mission desync.");
                return;
            }

            if (currentMission == null)
                return;

            // Handle CCDS_MissionObjective_Checkpoint_MP - mark first un-passed checkpoint as passed
            if (currentMission is CCDS_MissionObjective_Checkpoint_MP checkpointMission)
            {
                // Reflection keeps this working with the checkpoint type's public "checkpoints"
                // field; if that field is renamed or made non-public, GetField returns null and
                // the code falls through to the unsupported-type log at the end.
                FieldInfo checkpointsField = currentMission.GetType().GetField("checkpoints",
                    BindingFlags.Public | BindingFlags.Instance);
                if (checkpointsField != null)
                {
                    System.Collections.IList checkpoints = checkpointsField.GetValue(currentMission) as System.Collections.IList;
                    if (checkpoints != null && checkpoints.Count > 0)
                    {
                        // Get local player's actor number for multiplayer compatibility
                        int actorNumber = -1;
                        // The actor number is looked up only while connected and in a room; the
                        // early multiplayer return above means this normally runs offline, where
                        // the -1 default is used.
                        if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && debugPanel.LocalPlayer != null)
                        {
                            if (debugPanel.LocalPlayer.TryGetComponent<PhotonView>(out PhotonView photonView))
                            {
                                actorNumber = photonView.Owner.ActorNumber;
                            }
                        }

                        for (int i = 0; i < checkpoints.Count; i++)
                        {
                            object checkpoint = checkpoints[i];
                            if (checkpoint != null)
                            {
                                PropertyInfo passedProperty = checkpoint.GetType().GetProperty("passed");
                                // A checkpoint counts as un-passed through its "passed" property,
                                // so the skip marks the first one in list order, not the nearest
                                // or the one the player is heading for.
                                if (passedProperty != null && !(bool)passedProperty.GetValue(checkpoint))
                                {
                                    // The skip works by adding the local actor number to the
                                    // private "playersPassed" set, so "passed" is assumed to be
                                    // derived from that set; writing "passed" directly is not
                                    // attempted.
                                    FieldInfo playersPassedField = checkpoint.GetType().GetField("playersPassed",
                                        BindingFlags.NonPublic | BindingFlags.Instance);
                                    if (playersPassedField != null)
                                    {
                                        object playersPassedSet = playersPassedField.GetValue(checkpoint);
                                        if (playersPassedSet != null)
                                        {
                                            // Add is resolved on HashSet<int>, so the invoke only
                                            // works if "playersPassed" really holds a
                                            // HashSet<int>; any other collection type makes Invoke
                                            // throw.
                                            MethodInfo addMethod = typeof(HashSet<int>).GetMethod("Add");
                                            if (addMethod != null)
                                            {
                                                // Outside a Photon room actorNumber stays -1, so
                                                // offline play records -1 as the passing player.
                                                // Adding an actor that is already in the set leaves
                                                // it unchanged.
                                                addMethod.Invoke(playersPassedSet, new object[] { actorNumber });
                                                CCDS.DebugLog($"Skipped checkpoint {i + 1} of {checkpoints.Count}");
                                                return;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // This message is also reached when no entry could be marked because
                        // "passed" or "playersPassed" was not found, not only when every
                        // checkpoint is done.
                        CCDS.DebugLog("All checkpoints already passed!");
                        return;
                    }
                }
            }

            // Handle CCDS_MissionObjective_Trailblazer_MP - mark first un-collided obstacle as collided
            if (currentMission is CCDS_MissionObjective_Trailblazer_MP)
            {
                FieldInfo obstaclesField = currentMission.GetType().GetField("obstacles",
                    BindingFlags.Public | BindingFlags.Instance);
                if (obstaclesField != null)
                {
                    System.Collections.IList obstacles = obstaclesField.GetValue(currentMission) as System.Collections.IList;
                    if (obstacles != null && obstacles.Count > 0)
                    {
                        for (int i = 0; i < obstacles.Count; i++)
                        {
                            object obstacle = obstacles[i];
                            if (obstacle != null)
                            {
                                // Obstacles are skipped by setting their public "collided" field
                                // to true directly, and they are taken in list order, first
                                // un-collided first.
                                FieldInfo collidedField = obstacle.GetType().GetField("collided",
                                    BindingFlags.Public | BindingFlags.Instance);
                                if (collidedField != null && !(bool)collidedField.GetValue(obstacle))
                                {
                                    collidedField.SetValue(obstacle, true);
                                    CCDS.DebugLog($"Skipped trailblazer item {i + 1} of {obstacles.Count}");
                                    return;
                                }
                            }
                        }
                        CCDS.DebugLog("All trailblazer items already collided!");
                        return;
                    }
                }
            }

            // Handle CCDS_MissionObjective_Pursuit_MP - decrease AI vehicle health
            if (currentMission is CCDS_MissionObjective_Pursuit_MP pursuitMission)
            {
                ACCDS_Vehicle pursuitVehicle = pursuitMission.pursuitVehicle;
                if (pursuitVehicle != null)
                {
                    float oldHealth = pursuitVehicle.health;
                    // Each press takes off a fixed 20 health, clamped at zero. For example, 50
                    // becomes 30, then 10, then 0; after that, further presses stay at 0.
                    pursuitVehicle.health -= 20f;
                    if (pursuitVehicle.health < 0)
                        pursuitVehicle.health = 0;
                    CCDS.DebugLog($"Decreased AI vehicle health from {oldHealth:F1} to {pursuitVehicle.health:F1}");

                    // Reaching zero only logs here; completing the mission is left to the pursuit
                    // mission's own logic.
                    if (pursuitVehicle.health <= 0)
                    {
                        CCDS.DebugLog("AI vehicle wrecked! Mission will complete shortly.");
                    }
                }
                else
                {
                    CCDS.DebugLog("Pursuit vehicle not found in mission!");
                }
                // Pursuit returns even when no vehicle is found, so the unsupported-type message
                // below is only logged for other mission types.
                return;
            }

            CCDS.DebugLog("Skip not supported for this mission type: " + currentMission.GetType().Name);
        }

        private void TeleportToObjective()
        {
            if (currentMission == null)
                return;

            if (debugPanel.LocalPlayer == null)
                return;

            Vector3 targetPosition = Vector3.zero;
            string teleportInfo = "Teleported to objective";

            // For race missions, teleport ahead on the waypoint path
            if (currentMission is CCDS_MissionObjective_Race_MP raceMission)
            {
                RCCP_AIWaypointsContainer waypointPath = raceMission.waypointPath;
                if (waypointPath == null || waypointPath.waypoints == null || waypointPath.waypoints.Count == 0)
                {
                    CCDS.DebugLog("Race teleport: waypointPath is null or empty");
                }

                if (waypointPath != null && waypointPath.waypoints != null && waypointPath.waypoints.Count > 0)
                {
                    // Get the race positioner to know our current progress
                    CCDS_RacePositioner racePositioner;
                    debugPanel.LocalPlayer.TryGetComponent(out racePositioner);
                    if (racePositioner == null)
                    {
                        // Try to find it in children
                        racePositioner = debugPanel.LocalPlayer.GetComponentInChildren<CCDS_RacePositioner>();
                        if (racePositioner != null)
                            CCDS.DebugLog("RacePositioner found in children");
                        else
                            CCDS.DebugLog("RacePositioner NOT FOUND on player or children");
                    }

                    if (racePositioner != null)
                    {
                        int currentIndex = racePositioner.currentWaypointIndex;
                        // The target is the current waypoint index plus raceWaypointsToSkip. With
                        // index 5 and a skip of 8 the target is 13; with 30 waypoints the player
                        // lands on waypoint 14 of 30.
                        int targetIndex = currentIndex + raceWaypointsToSkip;

                        CCDS.DebugLog($"Race teleport: currentIndex={currentIndex}, targetIndex={targetIndex}, totalWaypoints={waypointPath.waypoints.Count}");

                        // Check if we've exceeded the waypoint count - go to finish instead
                        if (targetIndex >= waypointPath.waypoints.Count)
                        {
                            if (raceMission.finisher != null)
                            {
                                targetPosition = raceMission.finisher.transform.position;
                                teleportInfo = "Teleported to finish line";

                                // Update race positioner to last waypoint
                                racePositioner.currentWaypointIndex = waypointPath.waypoints.Count - 1;
                                racePositioner.currentWaypoint = waypointPath.waypoints[waypointPath.waypoints.Count - 1].transform;
                            }
                        }
                        else
                        {
                            // Get waypoint at target index
                            targetPosition = waypointPath.waypoints[targetIndex].transform.position;
                            int actualSkipped = targetIndex - currentIndex;
                            teleportInfo = $"Skipped {actualSkipped} waypoint{(actualSkipped > 1 ? "s" : "")} ({targetIndex + 1}/{waypointPath.waypoints.Count})";

                            // Update race positioner
                            racePositioner.currentWaypointIndex = targetIndex;
                            racePositioner.currentWaypoint = waypointPath.waypoints[targetIndex].transform;
                        }
                    }
                }

                // If still no target found, use the mission's current target as fallback
                if (targetPosition == Vector3.zero)
                {
                    targetPosition = currentMission.currentTarget;
                    CCDS.DebugLog("Race teleport fallback: using currentTarget (race logic failed)");
                }
            }
            else
            {
                // For non-race missions, use the standard currentTarget
                if (currentMission.currentTarget == Vector3.zero)
                    return;

                targetPosition = currentMission.currentTarget;
            }

            if (targetPosition == Vector3.zero)
            {
                CCDS.DebugLog("No valid teleport target found");
                return;
            }

            // The target is raised 2 units so the vehicle is not placed into the ground.
            targetPosition += Vector3.up * 2;

            Quaternion targetRotation = debugPanel.LocalPlayer.transform.rotation;
            // Only the horizontal direction is used, so after the teleport the vehicle faces the
            // target without pitching up or down. Under 0.1 units of planar distance the current
            // rotation is kept to avoid a degenerate look rotation.
            Vector3 planarTarget = targetPosition;
            planarTarget.y = debugPanel.LocalPlayer.transform.position.y;
            Vector3 look = planarTarget - debugPanel.LocalPlayer.transform.position;
            if (look.magnitude > 0.1f)
            {
                look.y = 0f;
                targetRotation = Quaternion.LookRotation(look);
            }

            // Transport moves the current vehicle, while distance and facing are measured from
            // LocalPlayer.
            RCCP_CarController vehicle = debugPanel.CurrentVehicle;
            if (vehicle != null)
            {
                RCCP.Transport(vehicle, targetPosition, targetRotation, true);
            }

            CCDS.DebugLog(teleportInfo);
        }

        private IEnumerator AutoCompleteObjectives()
        {
            // The loop polls every 0.5 seconds and ends as soon as the toggle is off. Turning the
            // toggle on again stops any earlier coroutine before starting another.
            while (autoCompleteToggle != null && autoCompleteToggle.isOn)
            {
                if (currentMission != null && currentMission.currentTarget != Vector3.zero)
                {
                    // Without a local player the distance is measured from the origin.
                    float distance = Vector3.Distance(debugPanel.LocalPlayer != null ? debugPanel.LocalPlayer.transform.position : Vector3.zero,
                                                     currentMission.currentTarget);
                    
                    // Within 50 units of the target this reuses the skip path, so it is blocked in
                    // multiplayer the same way, and the toggle is forced off there.
                    if (distance < 50f)
                    {
                        SkipCurrentCheckpoint();
                    }
                }

                yield return new WaitForSeconds(0.5f);
            }
        }

        private string GetMissionStatus()
        {
            if (currentMission == null)
                return "None";

            // Inactive is checked first and Completed before In Progress, because any percentage
            // of 100 or more also satisfies the >= 0 test.
            if (!currentMission.gameObject.activeInHierarchy)
                return "<color=gray>Inactive</color>";

            if (currentMission.percentage >= 100)
                return "<color=green>Completed</color>";

            if (currentMission.percentage >= 0)
                return "<color=yellow>In Progress</color>";

            return "<color=white>Active</color>";
        }

        private string FormatTime(float seconds)
        {
            // Minutes and seconds are floored. For example, 125.7 seconds shows as 02:05.
            int mins = Mathf.FloorToInt(seconds / 60f);
            int secs = Mathf.FloorToInt(seconds % 60f);
            return $"{mins:00}:{secs:00}";
        }

        private bool IsMultiplayerSessionActive()
        {
            return PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;
        }

        protected override void OnModuleActivated()
        {
            // The handlers are added on activation and removed on deactivation, so starts and
            // completions that happen while the module is inactive are not counted.
            CCDS_Events.OnMissionStarted += OnMissionStarted;
            CCDS_Events.OnMissionCompleted += OnMissionCompleted;
        }

        protected override void OnModuleDeactivated()
        {
            CCDS_Events.OnMissionStarted -= OnMissionStarted;
            CCDS_Events.OnMissionCompleted -= OnMissionCompleted;
        }

        private void OnMissionStarted()
        {
            missionsStarted++;
            CCDS.DebugLog("Mission started event detected");
        }

        private void OnMissionCompleted()
        {
            missionsCompleted++;
            // The reward is read from the cached mission, so it can be stale or null if completion
            // happens before the next refresh; rewards of zero or less are not added.
            if (currentMission != null && currentMission.reward > 0)
            {
                totalRewardsEarned += currentMission.reward;
            }
            CCDS.DebugLog("Mission completed event detected");
        }
    }
}
