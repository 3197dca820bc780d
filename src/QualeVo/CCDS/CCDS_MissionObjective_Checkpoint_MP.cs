/*
 * Runs a multiplayer checkpoint race in which the first player through every child checkpoint
 * wins. Each frame Update counts unpassed gates, derives the progress percentage and the next
 * target, and runs a local countdown. When the local player passes the last gate, it publishes
 * finished and finishTime as Photon player properties and asks the gameplay manager to send a
 * winner request tagged with this object's view ID, retrying on silence. The master client settles
 * the race: it replays stored finishes when it takes over, and it sends a shared timeout once
 * every participant has flagged timedOut. A winner announcement feeds into Completed, which shows
 * one outcome message and calls CompleteMission.
 */
using QualeVo.CCDS;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QualeVo.CCDS
{
    // Checkpoint mission objective (multiplayer).
    // First to complete all checkpoints wins, other players lose.

    [AddComponentMenu("ValvoLor Games/CCDS/Missions/Multiplayer/CCDS MissionObjective Checkpoint MP")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_MissionObjective_Checkpoint_MP : ACCDS_MultiplayerMissionBase, ICCDS_CheckEditorError
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        /// <summary>
        /// Snapshots taken in Initialize, index-aligned with checkpoints at that moment;
        /// OnMissionRestart moves each gate back to them.
        /// </summary>
        private Vector3[] defaultPositions;
        private Quaternion[] defaultRotations;

        [Header("Checkpoint Mission Settings")]

        [Tooltip("All checkpoints in the mission")]
        public List<CCDS_MissionObjective_CheckpointItem_MP> checkpoints = new List<CCDS_MissionObjective_CheckpointItem_MP>();

        /// <summary>
        /// Recomputed from the gates' passed flags every Update, so values set in the inspector are
        /// overwritten on the first frame.
        /// </summary>
        [Tooltip("Remaining checkpoints.")]
        [Min(0)] public int remainingCheckpoints = 0;

        [Tooltip("Total checkpoints.")]
        [Min(0)] public int totalCheckpoints = 0;

        /// <summary>
        /// Counts RegisterLocalPlayerCheckpoint calls; mirrored to the checkpoints player property
        /// and shown in the loss and timeout messages.
        /// </summary>
        private int myCheckpoints;
        /// <summary>
        /// Set together with winnerInfoReceived by OnCheckpointWinnerAnnounced; Completed needs
        /// both to name the winner.
        /// </summary>
        private int winnerActorNumber;
        private bool winnerInfoReceived;
        /// <summary>
        /// Guards the finish request so it is sent once per race; finishRequestSentTime stays -1
        /// unless a non-master is waiting for a reply.
        /// </summary>
        private bool finishRequestSent;
        private float finishRequestSentTime = -1f;
        /// <summary>
        /// With a 10 second timeout and 2 retries, a non-master that sends at t retries at t+10 and
        /// t+20, then completes locally at t+30.
        /// </summary>
        private const float MASTER_RESPONSE_TIMEOUT = 10f;
        private const int MAX_FINISH_RETRIES = 2;
        private int finishRetryCount;
        /// <summary>
        /// Property key that the master reads for every participant in AllParticipantsTimedOut.
        /// </summary>
        private const string PLAYER_PROP_TIMED_OUT = "timedOut";
        /// <summary>
        /// Lets the master's shared timeout check run even though a local timeout has already set
        /// missionCompleted.
        /// </summary>
        private bool localTimedOut;
        /// <summary>
        /// Pause before a non-master asks for a timeout check, so its timedOut property has time to
        /// reach the other clients.
        /// </summary>
        private const float PROPERTY_SYNC_DELAY = 0.3f;
        /// <summary>
        /// Non-null while the delayed timeout request is pending, which stops Update from starting
        /// a second one.
        /// </summary>
        private Coroutine timeoutCheckCoroutine;

        // Place this to Awake or Start method.
        private void Awake()
        {
            // Initialize collects the gates and clears state before ConfigureForGameMode runs.
            Initialize();
            ConfigureForGameMode();
        }

        /// <summary>
        /// Rebuilds the checkpoint list from children, snapshots each gate's transform and clears
        /// counters and winner state. A percentage of -1 is the same "no progress" value that
        /// Update uses.
        /// </summary>
        public void Initialize()
        {
            GetAllCheckpoints();

            // Arrays match the list length; null slots keep default values and are never restored.
            defaultPositions = new Vector3[checkpoints.Count];
            defaultRotations = new Quaternion[checkpoints.Count];

            if (checkpoints != null && checkpoints.Count > 0)
            {

                for (int i = 0; i < checkpoints.Count; i++)
                {

                    if (checkpoints[i] != null)
                    {
                        defaultPositions[i] = checkpoints[i].transform.position;
                        defaultRotations[i] = checkpoints[i].transform.rotation;
                    }

                }

            }

            remainingCheckpoints = 0;
            totalCheckpoints = 0;
            percentage = -1f;
            percentageOver = 100f;
            currentTarget = Vector3.zero;
            missionCompleted = false;
            winnerActorNumber = 0;
            winnerInfoReceived = false;
            ResetLocalTimer();

        }

        /// <summary>
        /// Clears counters and the completion flag but keeps winner and finish-request state.
        /// </summary>
        protected override void OnMissionDisable()
        {
            base.OnMissionDisable();

            remainingCheckpoints = 0;
            totalCheckpoints = 0;
            missionCompleted = false;
            ResetLocalTimer();
        }

        /// <summary>
        /// Writes every key this class reads back. A finishTime of 0.0 is skipped by the new-master
        /// recovery, which accepts only positive times.
        /// </summary>
        protected override void OnResetPlayerProperties()
        {
            base.OnResetPlayerProperties();

            var props = new ExitGames.Client.Photon.Hashtable();
            props["checkpoints"] = 0;
            props["finished"] = false;
            props["finishTime"] = 0.0;
            props[PLAYER_PROP_TIMED_OUT] = false;
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);

        }

        /// <summary>
        /// Clears all race, retry and timeout bookkeeping, then restarts each gate and puts it back
        /// at its snapshot.
        /// </summary>
        protected override void OnMissionRestart()
        {
            remainingCheckpoints = 0;
            totalCheckpoints = 0;
            missionCompleted = false;
            winnerActorNumber = 0;
            winnerInfoReceived = false;
            finishRequestSent = false;
            finishRequestSentTime = -1f;
            finishRetryCount = 0;
            ResetLocalTimer();
            localTimedOut = false;
            timeoutCheckCoroutine = null;
            myCheckpoints = 0;
            masterSwitchTime = -1f;

            if (checkpoints != null && checkpoints.Count > 0)
            {

                for (int i = 0; i < checkpoints.Count; i++)
                {

                    if (checkpoints[i] != null)
                    {

                        checkpoints[i].Restart();

                        // Gates added after Initialize have no snapshot and keep their current
                        // transform.
                        if (i < defaultPositions.Length)
                        {
                            checkpoints[i].transform.position = defaultPositions[i];
                            checkpoints[i].transform.rotation = defaultRotations[i];
                        }

                    }

                }

            }

        }

        /// <summary>
        /// Takes one of two paths. If another client became master while this client's finish
        /// request is pending, it resends that request. If this client became master, it replays
        /// the finish of every player whose finished property is true.
        /// </summary>
        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            base.OnMasterClientSwitched(newMasterClient);

            masterSwitchTime = Time.realtimeSinceStartup;
            // Gives the new master the full retry budget.
            finishRetryCount = 0;

            if (!newMasterClient.IsLocal && finishRequestSent && !missionCompleted)
            {
                CCDS.DebugLog("Checkpoint_MP: Master switched - resending finish request to new master.");
                finishRequestSentTime = Time.realtimeSinceStartup;

                if (CCDS_GameplayManager.Instance != null && PhotonNetwork.LocalPlayer != null)
                {
                    int actorNum = PhotonNetwork.LocalPlayer.ActorNumber;
                    double finishTime = PhotonNetwork.Time;
                    // Prefers the stored finish time, so the new master compares the moment the
                    // player actually finished, not the moment of resend.
                    if (PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue("finishTime", out object ft) && ft is double fd)
                        finishTime = fd;
                    CCDS_GameplayManager.Instance.SendMissionRPC_RequestWinnerAnnouncement(actorNum, finishTime, PhotonViewComp.ViewID);
                }

                // A client that handled its resend here skips the takeover logic below.
                return;
            }

            if (!newMasterClient.IsLocal || missionCompleted) return;

            CCDS.DebugLog("Checkpoint_MP: New master taking over checkpoint management.");
            // The master never runs the reply-timeout branch in Update, so its own pending timer
            // is cleared.
            finishRequestSentTime = -1f;

            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player.CustomProperties.TryGetValue("finished", out object finishedObj) &&
                    finishedObj is bool finished && finished)
                {

                    double finishTimeToRestore = PhotonNetwork.Time;
                    if (player.CustomProperties.TryGetValue("finishTime", out object ftObj) && ftObj is double ft)
                    {
                        // Zero is the reset value, so only a real recorded time replaces the
                        // current network time.
                        if (ft > 0)
                        {
                            finishTimeToRestore = ft;
                            CCDS.DebugLog($"Checkpoint_MP: Recovered finishTime = {ft} for player {player.ActorNumber}");
                        }
                    }

                    CCDS_GameplayManager.Instance.SendMissionRPC_RequestWinnerAnnouncement(player.ActorNumber, finishTimeToRestore, PhotonViewComp.ViewID);
                }
            }

            // Covers the case where the new master finished its own gates but never sent a request
            // of its own.
            if (remainingCheckpoints == 0 && totalCheckpoints > 0 && !missionCompleted)
            {
                CCDS.DebugLog("Checkpoint_MP: New master detected all checkpoints passed.");
                if (!finishRequestSent && PhotonNetwork.LocalPlayer != null)
                {
                    finishRequestSent = true;
                    CCDS_GameplayManager.Instance.SendMissionRPC_RequestWinnerAnnouncement(PhotonNetwork.LocalPlayer.ActorNumber, PhotonNetwork.Time, PhotonViewComp.ViewID);
                }
            }

        }

        // Call here to restart mission.
        public void Restart()
        {
            RestartMission();
        }

        /// <summary>
        /// Returns true only when every actor in playerSpawnAssignments has a room player whose
        /// timedOut property is the boolean true. A missing player, a missing key, a non-bool value
        /// or an empty assignment table gives false. For example, with actors 1 and 2 assigned and
        /// only actor 1 flagged, the result is false.
        /// </summary>
        private bool AllParticipantsTimedOut()
        {
            if (playerSpawnAssignments == null || playerSpawnAssignments.Count == 0) return false;

            foreach (int actorNum in playerSpawnAssignments.Keys)
            {
                Photon.Realtime.Player p = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actorNum) : null;
                if (p == null || p.CustomProperties == null ||
                    !p.CustomProperties.TryGetValue(PLAYER_PROP_TIMED_OUT, out object timedOutObj) ||
                    !(timedOutObj is bool) || !(bool)timedOutObj)
                {
                    return false;
                }
            }

            return true;
        }

        // This section was created to handle all of the process taking place in the mission.
        protected override void Update()
        {
            base.Update();

            // Update checkpoint count
            if (checkpoints != null && checkpoints.Count > 0)
            {
                // A null entry counts toward the total but never as remaining, so it cannot hold
                // up a finish.
                remainingCheckpoints = 0;
                totalCheckpoints = checkpoints.Count;
                for (int i = 0; i < checkpoints.Count; i++)
                {
                    if (checkpoints[i] != null && !checkpoints[i].passed)
                        remainingCheckpoints++;
                }
            }
            else
            {
                remainingCheckpoints = 0;
                totalCheckpoints = 0;
            }

            // Update percentage
            if (remainingCheckpoints > 0 && totalCheckpoints > 0)
            {
                // For example, 5 gates with 3 remaining gives t = 0.6 and a percentage of 40. With
                // none remaining, the else branch reports -1.
                percentage = Mathf.Lerp(100, 0, (float)remainingCheckpoints / totalCheckpoints);
            }
            else
            {
                percentage = -1f;
            }

            // Update target
            if (remainingCheckpoints > 0 && totalCheckpoints > 0)
            {
                // Picks the gate by how many are passed: 5 total with 3 remaining targets
                // checkpoints[2]. This is the next gate only when gates are passed in list order.
                int currentIndex = totalCheckpoints - remainingCheckpoints;
                currentTarget = checkpoints[currentIndex].transform.position;
            }
            else
            {
                currentTarget = Vector3.zero;
            }

            // Time limit check — each client counts down independently from the same saved timeLimit.
            // When a client's local timer hits 0 it marks itself as timed out and asks the master to check for a timeout.
            if (timeLimited && time > 0f && localRemainingTime > 0f && !missionCompleted)
            {
                // Only run the timer while the game is actively being driven
                if (CCDS_GameplayManager.Instance != null &&
                    CCDS_GameplayManager.Instance.gameState == CCDS_GameStates.GameState.Started)
                {
                    // The countdown runs only while the manager reports GameState.Started, so
                    // pauses and other states freeze it.
                    localRemainingTime -= Time.deltaTime;

                    // Sync the remaining time to CCDS_GameplayManager for the HUD
                    if (CCDS_GameplayManager.Instance != null)
                        CCDS_GameplayManager.Instance.timeLimit = localRemainingTime;

                    if (localRemainingTime <= 0f)
                    {
                        localRemainingTime = 0f;

                        // Offline there is no master to decide, so a timeout ends the mission as a
                        // loss right away.
                        if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
                        {
                            Completed(false);
                            return;
                        }

                        // Mark that this local player has timed out
                        localTimedOut = true;

                        if (PhotonNetwork.LocalPlayer != null)
                        {
                            var timeoutProps = new ExitGames.Client.Photon.Hashtable();
                            timeoutProps[PLAYER_PROP_TIMED_OUT] = true;
                            PhotonNetwork.LocalPlayer.SetCustomProperties(timeoutProps);
                        }

                        // Freeze mission checks and show local timeout UI; wait for winner outcome.
                        missionCompleted = true;
                        missionStarted = false;
                        localRemainingTime = 0f;

                        CCDS_UI_Informer.Instance.Info("Time's up!", "You ran out of time. Waiting for results...");

                        CCDS.DebugLog("Checkpoint_MP: Local player timed out - waiting for master to finalize.");

                        // The master needs no request, because its own check at the end of Update
                        // runs every frame.
                        if (!PhotonNetwork.IsMasterClient && timeoutCheckCoroutine == null)
                            timeoutCheckCoroutine = StartCoroutine(DelayedNonMasterRequestTimeoutCheck());
                        return;
                    }
                }
            }

            // Checking for local player completion - submit finish request to master for authoritative timing.
            if (!missionCompleted && !localTimedOut && remainingCheckpoints == 0 && totalCheckpoints > 0)
            {
                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
                {
                    // Send finish request to master once
                    if (!finishRequestSent && PhotonNetwork.LocalPlayer != null)
                    {
                        // Set before sending, so a failing send is never repeated by later frames;
                        // only the retry branch resends.
                        finishRequestSent = true;
                        int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
                        double finishTime = PhotonNetwork.Time;

                        var props = new ExitGames.Client.Photon.Hashtable();
                        props["finished"] = true;
                        props["finishTime"] = finishTime;
                        PhotonNetwork.LocalPlayer.SetCustomProperties(props);

                        CCDS_GameplayManager.Instance.SendMissionRPC_RequestWinnerAnnouncement(actorNumber, finishTime, PhotonViewComp.ViewID);

                        // Track when we sent finish request for timeout handling
                        if (!PhotonNetwork.IsMasterClient)
                        {
                            // Only non-masters start the reply timer, because the master handles
                            // its own request.
                            finishRequestSentTime = Time.realtimeSinceStartup;
                        }
                    }
                }
                else
                {
                    // Offline, finishing every gate counts as a win at once.
                    Completed(true);
                }
            }

            // Non-master has sent finish request but isn't local master client
            // Wait for master response with timeout protection
            if (!missionCompleted && finishRequestSent && !PhotonNetwork.IsMasterClient)
            {
                // A value of -1 (no pending request, or cleared by a winner announcement or a
                // master switch) disables this branch.
                if (finishRequestSentTime > 0 && Time.realtimeSinceStartup - finishRequestSentTime >= MASTER_RESPONSE_TIMEOUT)
                {
                    if (finishRetryCount < MAX_FINISH_RETRIES)
                    {
                        // Retry the finish request
                        finishRetryCount++;
                        finishRequestSentTime = Time.realtimeSinceStartup;
                        CCDS.DebugLogWarning($"Checkpoint_MP: Master response timeout - retrying ({finishRetryCount}/{MAX_FINISH_RETRIES}).");
                        if (CCDS_GameplayManager.Instance != null && PhotonNetwork.LocalPlayer != null)
                        {
                            int actorNum = PhotonNetwork.LocalPlayer.ActorNumber;
                            // Each retry reuses the stored finishTime when one exists, so the
                            // original finish moment is what gets compared.
                            double finishTime = PhotonNetwork.Time;
                            if (PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue("finishTime", out object ft) && ft is double fd)
                                finishTime = fd;
                            CCDS_GameplayManager.Instance.SendMissionRPC_RequestWinnerAnnouncement(actorNum, finishTime, PhotonViewComp.ViewID);
                        }
                    }
                    else
                    {
                        // All retries exhausted - complete locally as fallback
                        CCDS.DebugLogWarning("Checkpoint_MP: Master response timeout - max retries reached, completing locally as fallback.");
                        // Clearing the timer stops this branch from firing again before Completed
                        // runs.
                        finishRequestSentTime = -1f;
                        Completed(false);
                    }
                }
            }

            // Only the master decides a shared timeout, and only once every spawned participant
            // has set the timed-out flag, its own time-out included. Setting missionCompleted and
            // clearing localTimedOut before the send keeps later frames from sending it again.
            if ((!missionCompleted || localTimedOut) && PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && AllParticipantsTimedOut())
            {
                // Prevent repeated sends and complete mission once we've informed all clients.
                missionCompleted = true;
                // Clearing localTimedOut makes the condition above false on later frames, since
                // missionCompleted is now true.
                localTimedOut = false;
                if (CCDS_GameplayManager.Instance != null)
                    CCDS_GameplayManager.Instance.SendMissionRPC_CheckpointTimeout(PhotonViewComp.ViewID);
                else
                    CompleteMission(false);

                return;
            }


        }

        // Call here to complete mission.
        public void Completed(bool success)
        {
            if (missionCompleted)
                return;

            // Safety guard for spectators/non-participants.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom &&
                playerSpawnAssignments != null &&
                !playerSpawnAssignments.ContainsKey(PhotonNetwork.LocalPlayer.ActorNumber))
            {

                // A spectator still gets missionCompleted set, so Update stops checking for a
                // finish or a timeout.
                missionCompleted = true;
                return;

            }

            missionCompleted = true;

            // Save total before zeroing - needed for display
            int totalCheckpointsForDisplay = totalCheckpoints;

            // Reset counters to prevent negative display
            remainingCheckpoints = 0;
            totalCheckpoints = 0;

            // MULTIPLAYER MESSAGE LOGIC
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {

                if (success)
                {
                    CCDS_UI_Informer.Instance.Info(
                        "You win! All checkpoints passed!",
                        "Great driving! You finished first."
                    );
                    CompleteMission(true);
                }
                else if (winnerInfoReceived && winnerActorNumber > 0)
                {
                    // We know who beat us
                    string winnerName = "another player";

                    if (PhotonNetwork.CurrentRoom != null)
                    {
                        Player winnerPlayer = PhotonNetwork.CurrentRoom.GetPlayer(winnerActorNumber);
                        if (winnerPlayer != null)
                            winnerName = winnerPlayer.NickName;
                    }

                    // For example, with myCheckpoints 1 and 5 gates the message reads "passed 1/5
                    // checkpoint.", singular because the count is 1.
                    CCDS_UI_Informer.Instance.Info(
                        winnerName + " wins! You passed " + myCheckpoints + "/" + totalCheckpointsForDisplay + " checkpoint" + (myCheckpoints == 1 ? "" : "s") + ".",
                        "Another player finished first."
                    );
                    CompleteMission(false);
                }
                else
                {
                    // Timeout with no known winner
                    CCDS_UI_Informer.Instance.Info(
                        "Time's up! You passed " + myCheckpoints + "/" + totalCheckpointsForDisplay + " checkpoint" + (myCheckpoints == 1 ? "" : "s") + ".",
                        "You need to complete all checkpoints to win."
                    );
                    CompleteMission(false);
                }

            }
            else
            {
                // SINGLEPLAYER: Complete normally
                CompleteMission(success);
            }

        }

        /// <summary>
        /// Waits PROPERTY_SYNC_DELAY, gathers the participant actor numbers (null when there are
        /// none) and, if still in a room, asks the manager to send a timeout check to the master.
        /// It then clears the handle so a later timeout can start a new request.
        /// </summary>
        private IEnumerator DelayedNonMasterRequestTimeoutCheck()
        {
            yield return new WaitForSeconds(PROPERTY_SYNC_DELAY);

            int[] participantActorNumbers = null;
            if (playerSpawnAssignments != null && playerSpawnAssignments.Count > 0)
            {
                participantActorNumbers = new int[playerSpawnAssignments.Count];
                int idx = 0;
                foreach (int actorNum in playerSpawnAssignments.Keys)
                    participantActorNumbers[idx++] = actorNum;
            }

            if (CCDS_GameplayManager.Instance != null && PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
                CCDS_GameplayManager.Instance.SendMissionRPC_RequestCheckpointTimeoutCheck(participantActorNumbers, PhotonViewComp.ViewID);

            CCDS.DebugLog("Checkpoint_MP: Non-master sent timeout check request to master.");
            timeoutCheckCoroutine = null;
        }
        /// <summary>
        /// Increments the local count and, when in a room, publishes it as the checkpoints player
        /// property; offline only the local count changes.
        /// </summary>
        public void RegisterLocalPlayerCheckpoint()
        {
            myCheckpoints++;

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
            {
                // Add 'checkpoints' to this mode's LocalPlayer custom properties.
                var props = new ExitGames.Client.Photon.Hashtable();
                props["checkpoints"] = myCheckpoints;

                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            }
        }

        /// <summary>
        /// Ignored once the race is over. Otherwise it stores the winner, clears both timers so the
        /// retry branch stops, and passes whether the local actor is the winner to Completed.
        /// </summary>
        public void OnCheckpointWinnerAnnounced(int winnerActor)
        {
            if (missionCompleted)
                return;

            winnerInfoReceived = true;
            winnerActorNumber = winnerActor;

            finishRequestSentTime = -1f;
            masterSwitchTime = -1f;

            bool localWon = PhotonNetwork.LocalPlayer != null &&
                            PhotonNetwork.LocalPlayer.ActorNumber == winnerActor;

            CCDS.DebugLog($"Checkpoint_MP: Winner announced - Actor {winnerActor}, local won: {localWon}");

            Completed(localWon);
        }

        /// <summary>
        /// Does nothing without a time limit. The result is clamped at zero, so 5 seconds left plus
        /// -10 gives 0, and the HUD value is updated to match.
        /// </summary>
        public void AddLocalTime(int secondsToAdd)
        {
            if (!timeLimited || time <= 0f) return;
            localRemainingTime = Mathf.Max(0f, localRemainingTime + secondsToAdd);
            if (CCDS_GameplayManager.Instance != null)
                CCDS_GameplayManager.Instance.timeLimit = localRemainingTime;
        }

        #region Checker Methods

        /// <summary>
        /// Replaces the list with every child item, including inactive ones, in hierarchy order;
        /// that order is the gate order used by Update.
        /// </summary>
        public void GetAllCheckpoints()
        {
            if (checkpoints == null)
            {
                checkpoints = new List<CCDS_MissionObjective_CheckpointItem_MP>();
            }

            checkpoints.Clear();

            checkpoints = GetComponentsInChildren<CCDS_MissionObjective_CheckpointItem_MP>(true).ToList<CCDS_MissionObjective_CheckpointItem_MP>();
        }

        /// <summary>
        /// Skips duplicates. The next GetAllCheckpoints call rebuilds the list from children, so an
        /// entry added here that is not a child is dropped then.
        /// </summary>
        public void AddCheckpoint(CCDS_MissionObjective_CheckpointItem_MP newCheckpoint)
        {
            if (checkpoints.Contains(newCheckpoint))
                return;

            checkpoints.Add(newCheckpoint);
        }

        /// <summary>
        /// Refreshes the list from the hierarchy first, so the report matches the current children,
        /// then adds checks for missing gates and a missing PhotonView to the base errors.
        /// </summary>
        public string[] CheckErrors()
        {
            List<string> errors = GetBaseErrors();

            GetAllCheckpoints();

            if (checkpoints == null)
                errors.Add("Missing checkpoints!");

            if (checkpoints != null && checkpoints.Count == 0)
                errors.Add("Missing checkpoint gates! Add child objects with CCDS_MissionObjective_CheckpointItem_MP component.");

            if (GetComponent<PhotonView>() == null)
                errors.Add("Missing PhotonView component! Required for multiplayer winner announcement.");

            return errors.ToArray();
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor; it enables the
        /// time limit with a 12 second default.
        /// </summary>
        public void Reset()
        {
            timeLimited = true;
            time = 12f;
        }

        #endregion

    }
}
