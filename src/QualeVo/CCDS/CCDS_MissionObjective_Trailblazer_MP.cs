using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Trailblazer mission for multiplayer.
    /// Each client counts the obstacles its own player hits and syncs the count through player CustomProperties ("hits").
    /// The master client compares hit counts once all obstacles are hit or the timer runs out,
    /// decides the winner or a draw, and broadcasts the result to all clients.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Missions/Multiplayer/CCDS MissionObjective Trailblazer MP")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_MissionObjective_Trailblazer_MP : ACCDS_MultiplayerMissionBase, ICCDS_CheckEditorError
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        [Header("Trailblazer Mission Settings")]
        [Tooltip("All trailblazer obstacles in the mission")]
        public List<CCDS_MissionObjective_TrailblazerItem_MP> obstacles = new List<CCDS_MissionObjective_TrailblazerItem_MP>();
        [Tooltip("Remaining obstacles.")]
        [Min(0f)] public int remainingObstacles;
        [Tooltip("Total obstacles.")]
        [Min(0f)] public int totalObstacles;

        // Default positions for restart
        private Vector3[] defaultPositions;
        private Quaternion[] defaultRotations;

        // Local hit tracking - counted on whoever collides with the obstacle
        private int myHits = 0;

        private Coroutine finalizationCoroutine;

        // Delay before finalizing, giving player hit properties time
        // to arrive at the master client before calculating winner/draw.
        private const float PROPERTY_SYNC_DELAY = 0.3f;
        /// <summary>
        /// Set by the first result announcement; later announcements are ignored until restart.
        /// </summary>
        private bool resultReceived = false;
        private const string PLAYER_PROP_TIMED_OUT = "timedOut";

        private void Awake()
        {
            Initialize();
            ConfigureForGameMode();
        }

        /// <summary>
        /// Initializes obstacle references and default positions.
        /// </summary>
        public void Initialize()
        {
            GetAllTrailblazerObstacles();

            // Arrays are sized to the list at Awake; obstacles added later have no saved pose and
            // are not moved on restart.
            defaultPositions = new Vector3[obstacles.Count];
            defaultRotations = new Quaternion[obstacles.Count];

            remainingObstacles = 0;
            totalObstacles = 0;
            percentage = -1f;
            percentageOver = 100f;
            currentTarget = Vector3.zero;

            if (obstacles != null && obstacles.Count > 0)
            {
                for (int i = 0; i < obstacles.Count; i++)
                {
                    if (obstacles[i] != null)
                    {
                        defaultPositions[i] = obstacles[i].transform.position;
                        defaultRotations[i] = obstacles[i].transform.rotation;
                    }
                }
            }
        }

        protected override void OnMissionDisable()
        {
            base.OnMissionDisable();
            remainingObstacles = 0;
            totalObstacles = 0;
            missionCompleted = false;
        }

        protected override void OnResetPlayerProperties()
        {
            base.OnResetPlayerProperties();

            Hashtable props = new Hashtable();
            // Clears both shared keys so counts or timeouts from an earlier round are not read by
            // the master.
            props["hits"] = 0;
            props[PLAYER_PROP_TIMED_OUT] = false;
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        protected override void OnMissionRestart()
        {
            if (finalizationCoroutine != null)
            {
                // A pending finalization from the last round would otherwise finish this round
                // with stale counts.
                StopCoroutine(finalizationCoroutine);
                finalizationCoroutine = null;
            }

            remainingObstacles = 0;
            totalObstacles = 0;
            ResetLocalTimer();
            myHits = 0;
            masterSwitchTime = -1f;
            resultReceived = false;
            missionCompleted = false;

            // Reset all obstacles (visual + position)
            if (obstacles != null && obstacles.Count > 0)
            {
                for (int i = 0; i < obstacles.Count; i++)
                {
                    if (obstacles[i] != null)
                    {
                        // Restart runs before the pose is restored so the Rigidbody is kinematic
                        // again when the cone is moved.
                        obstacles[i].Restart();
                        // Restore original positions (important for knocked-over cones)
                        if (i < defaultPositions.Length && defaultPositions[i] != Vector3.zero)
                        {
                            obstacles[i].transform.position = defaultPositions[i];
                            obstacles[i].transform.rotation = defaultRotations[i];
                        }
                    }
                }
            }
        }

        public void Restart()
        {
            RestartMission();
        }

        /// <summary>
        /// Master Client: Returns true when every assigned player has reported a timeout.
        /// </summary>
        private bool AllParticipantsTimedOut()
        {
            // With no spawn assignments this never reports true, so the safety net in Update
            // cannot fire.
            if (playerSpawnAssignments == null || playerSpawnAssignments.Count == 0)
                return false;

            foreach (int actorNum in playerSpawnAssignments.Keys)
            {
                Player p = PhotonNetwork.CurrentRoom != null
                    ? PhotonNetwork.CurrentRoom.GetPlayer(actorNum)
                    : null;

                // A missing player or a missing flag counts as not timed out, so one departed
                // participant blocks this check.
                if (p == null || p.CustomProperties == null)
                    return false;

                object val;
                if (!p.CustomProperties.TryGetValue(PLAYER_PROP_TIMED_OUT, out val) || !(val is bool) || !(bool)val)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Handles master client switches.
        /// If this client becomes master while the mission hasn't ended but the end conditions are met (all hit or timer expired), it finalizes the mission.
        /// </summary>
        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            base.OnMasterClientSwitched(newMasterClient);
            // Recorded even after the mission has ended; cleared to -1 once a result is applied.
            masterSwitchTime = Time.realtimeSinceStartup;

            if (missionEnded)
                return;

            // The local client is the new master
            if (newMasterClient.IsLocal)
            {
                CCDS.DebugLog("Trailblazer_MP: New master taking over trailblazer management.");

                // Stop any finalization started before the switch
                if (finalizationCoroutine != null)
                {
                    StopCoroutine(finalizationCoroutine);
                    finalizationCoroutine = null;
                }

                // Re-checks end conditions on the new master because the old master's pending
                // finalization may never have run.
                bool allHit = (remainingObstacles == 0 && totalObstacles > 0);
                bool timedOut = (timeLimited && time > 0f && localRemainingTime <= 0f);

                if (allHit || timedOut)
                {
                    CCDS.DebugLog($"Trailblazer_MP: New master detected mission end condition (allHit={allHit}, timerExpired={timedOut}).");
                    finalizationCoroutine = StartCoroutine(DelayedMasterFinalize(timedOut));
                }
            }
        }

        protected override void Update()
        {
            base.Update();

            // Calculate remaining obstacles
            if (obstacles != null && obstacles.Count > 0)
            {
                // Recomputed each frame from the obstacles' collided flags, so remote hits applied
                // by SyncCollision also count.
                remainingObstacles = 0;
                totalObstacles = obstacles.Count;
                for (int i = 0; i < obstacles.Count; i++)
                {
                    if (obstacles[i] != null && !obstacles[i].collided)
                        remainingObstacles++;
                }
            }
            else
            {
                remainingObstacles = 0;
                totalObstacles = 0;
            }

            // Update progress percentage
            if (remainingObstacles > 0 && totalObstacles > 0)
                percentage = Mathf.Lerp(100f, 0f, (float)remainingObstacles / (float)totalObstacles);
            else
                percentage = -1f;

            // Update current target position
            if (remainingObstacles > 0 && totalObstacles > 0)
            {
                // Assumes obstacles are hit in list order; the next target is the first not yet
                // counted, e.g. index 6 of 10 with 4 left.
                currentTarget = obstacles[totalObstacles - remainingObstacles].transform.position;
            }
            else
            {
                currentTarget = Vector3.zero;
            }

            // Completion: the master client decides winner/draw once all obstacles are hit.
            // Non-master clients ask the master to finalize.
            if (!missionEnded && remainingObstacles == 0 && totalObstacles > 0)
            {
                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
                {
                    if (PhotonNetwork.IsMasterClient)
                    {
                        // The running coroutine acts as a lock so this branch starts finalization
                        // only once while it waits.
                        if (finalizationCoroutine == null)
                        {
                            missionCompleted = true;
                            // Zeroing the timer stops the countdown below from also producing a
                            // timeout.
                            localRemainingTime = 0f;
                            finalizationCoroutine = StartCoroutine(DelayedMasterFinalize(false));
                        }
                    }
                    else
                    {
                        // Non-master: request master to finalize (allHit condition)
                        // after a short delay so hit properties can arrive first.
                        if (!missionCompleted)
                        {
                            missionCompleted = true;
                            localRemainingTime = 0f;
                            CCDS.DebugLog("Trailblazer_MP: Non-master detected all obstacles hit - requesting master to finalize.");
                            if (finalizationCoroutine == null)
                            {
                                finalizationCoroutine = StartCoroutine(DelayedNonMasterRequestFinalize(false));
                            }
                        }
                    }
                }
                else
                {
                    // Single player fallback
                    Completed(true);
                }
            }

            // Timer: handle countdown for all clients (both MP and SP)
            if (timeLimited && time > 0f && localRemainingTime > 0f && !missionEnded && !missionCompleted &&
                CCDS_GameplayManager.Instance != null &&
                CCDS_GameplayManager.Instance.currentMission == this &&
                CCDS_GameplayManager.Instance.gameState == CCDS_GameStates.GameState.Started)
            {
                // Each client runs its own timer; obstacle hits can extend it, so players can
                // reach zero at different times.
                localRemainingTime -= Time.deltaTime;

                // Update GameplayManager timeLimit so existing HUD display logic works
                if (CCDS_GameplayManager.Instance != null)
                    CCDS_GameplayManager.Instance.timeLimit = localRemainingTime;

                // Local player can expire on their own timer — do not wait for any master-side check.
                // Mark timeout via CustomProperties; master uses the all-timed-out safety net + MasterFinalize.
                if (localRemainingTime <= 0f)
                {
                    localRemainingTime = 0f;

                    if (!(PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom))
                    {
                        Completed(false);
                    }
                    else
                    {
                        if (PhotonNetwork.LocalPlayer != null)
                        {
                            Hashtable timeoutProps = new Hashtable();
                            timeoutProps[PLAYER_PROP_TIMED_OUT] = true;
                            // Other clients and the master read this flag in
                            // AllParticipantsTimedOut.
                            PhotonNetwork.LocalPlayer.SetCustomProperties(timeoutProps);
                        }

                        missionCompleted = true;
                        missionStarted = false; // Stop mission on this client immediately
                        localRemainingTime = 0f;
                        CCDS_UI_Informer.Instance.Info("Time's up!", "You ran out of time. Waiting for results...");

                        CCDS.DebugLog("Trailblazer_MP: Local player timed out - requesting master to finalize.");
                        // A master that times out sends no request; it finishes through the safety
                        // net or after all obstacles are hit.
                        if (!PhotonNetwork.IsMasterClient && finalizationCoroutine == null)
                            finalizationCoroutine = StartCoroutine(DelayedNonMasterRequestFinalize(true));
                    }
                }
            }

            // Safety net: the master finalizes once all participants have timed out.
            if (!missionEnded && (!missionCompleted || localRemainingTime <= 0f) && PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                if (AllParticipantsTimedOut())
                {
                    masterSwitchTime = -1f;
                    MasterFinalizeTrailblazer(true);
                }
            }
        }

        /// <summary>
        /// Called locally when this player completes or fails the Trailblazer mission.
        /// </summary>
        public void Completed(bool state)
        {
            // Clients that aren't participants of this mission only mark it as completed.
            bool networkActive = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;
            // Spectating clients only mark the mission done and show no result.
            if (networkActive && playerSpawnAssignments != null && !playerSpawnAssignments.ContainsKey(PhotonNetwork.LocalPlayer.ActorNumber))
            {
                missionCompleted = true;
                return;
            }

            missionCompleted = true;
            localRemainingTime = 0f;

            // In multiplayer, show the local result message before completing the mission.
            if (networkActive)
            {
                if (state)
                {
                    CCDS_UI_Informer.Instance.Info("You win! All obstacles collected!");
                    CompleteMission(true);
                }
                else
                {
                    CCDS_UI_Informer.Instance.Info("Time's up! You collected " + myHits + " obstacle" + (myHits == 1 ? "" : "s") + ".");
                    CompleteMission(false);
                }
            }
            else
            {
                // Single player fallback
                CompleteMission(state);
            }
        }

        /// <summary>
        /// Called locally by CCDS_MissionObjective_TrailblazerItem_MP when the local player hits an obstacle.
        /// Stores the hit count locally and syncs it to CustomProperties so all clients
        /// (especially the master for tie-breaking) can see it.
        /// </summary>
        public void RegisterLocalPlayerHit()
        {
            myHits++;

            // Sync hit count to CustomProperties so remote clients can see it
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
            {
                Hashtable props = new Hashtable();
                props["hits"] = myHits;
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            }
        }

        /// <summary>
        /// Called by GameplayManager.ReceiveMissionRPC when master broadcasts the Trailblazer result.
        /// Shows win/lose/draw on this client and completes the mission. Only the first result is handled.
        /// </summary>
        public void OnTrailblazerCompleteAnnounced(int winnerActor, int winningHits, int secondHits, bool timedOut)
        {
            // Both flags guard against duplicate or late broadcasts, e.g. after a master switch.
            if (missionEnded || resultReceived) return;

            bool networkActive = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;
            if (networkActive && playerSpawnAssignments != null && !playerSpawnAssignments.ContainsKey(PhotonNetwork.LocalPlayer.ActorNumber))
            {
                resultReceived = true;
                missionCompleted = true;
                return;
            }

            resultReceived = true;
            masterSwitchTime = -1f;
            missionCompleted = true;
            localRemainingTime = 0f;

            CCDS.DebugLog($"Trailblazer_MP: Result announced - winner: {winnerActor}, hits: {winningHits}");

            // No winner: '0 hits + timedOut' is a failure, otherwise a draw
            bool isLocal = PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == winnerActor;
            if (winnerActor == -1)
            {
                // The master sends -1 with zero top hits only when nobody hit anything, so that
                // plus timedOut marks failure.
                if (winningHits == 0 && timedOut)
                {
                    CCDS_UI_Informer.Instance.Info("Time's up!", "No obstacles were hit. Mission failed.");
                }
                else
                {
                    CCDS_UI_Informer.Instance.Info("Trailblazer draw!", "Both players hit " + winningHits + " obstacles.");
                }
                CompleteMission(false);
            }
            else if (isLocal)
            {
                CCDS_UI_Informer.Instance.Info("You win! Most obstacles hit (" + winningHits + ").");
                CompleteMission(true);
            }
            else
            {
                // Look up remote winner's name
                string winnerName = "another player";
                if (PhotonNetwork.CurrentRoom != null)
                {
                    Player winner = PhotonNetwork.CurrentRoom.GetPlayer(winnerActor);
                    if (winner != null) winnerName = winner.NickName;
                }
                string reason = timedOut ? "Time expired." : "All obstacles collected.";
                CCDS_UI_Informer.Instance.Info(winnerName + " wins! (" + winningHits + " hits).", reason);
                CompleteMission(false);
            }
        }

        /// <summary>
        /// Add time to local player's timer from collecting a trailblazer obstacle.
        /// </summary>
        public void AddLocalTime(int secondsToAdd)
        {
            // Does nothing when the mission has no time limit.
            if (!timeLimited || time <= 0f) return;

            // Negative values can shorten the timer but it never drops below zero.
            localRemainingTime = Mathf.Max(0f, localRemainingTime + secondsToAdd);

            // Update GameplayManager timeLimit so HUD reflects it
            if (CCDS_GameplayManager.Instance != null)
                CCDS_GameplayManager.Instance.timeLimit = localRemainingTime;
        }

        /// <summary>
        /// Local master finalization after short delay for CustomProperties propagation.
        /// </summary>
        private IEnumerator DelayedMasterFinalize(bool timedOut)
        {
            yield return new WaitForSeconds(PROPERTY_SYNC_DELAY);
            MasterFinalizeTrailblazer(timedOut);
            // Cleared after finalizing so a later end condition may start a new one.
            finalizationCoroutine = null;
        }

        /// <summary>
        /// Non-master client: waits for CustomProperties to sync, then sends the participating
        /// actors and the timeout flag to the master, asking it to finalize the mission.
        /// Does nothing if a result has already arrived.
        /// </summary>
        private IEnumerator DelayedNonMasterRequestFinalize(bool timedOut)
        {
            yield return new WaitForSeconds(PROPERTY_SYNC_DELAY);

            // A result may have arrived during the delay, which makes the request unnecessary.
            if (missionEnded || resultReceived)
            {
                finalizationCoroutine = null;
                yield break;
            }

            int[] playerActors = null;
            if (playerSpawnAssignments != null && playerSpawnAssignments.Count > 0)
            {
                playerActors = new int[playerSpawnAssignments.Count];
                int i = 0;
                foreach (int actor in playerSpawnAssignments.Keys)
                {
                    playerActors[i++] = actor;
                }
            }

            if (CCDS_GameplayManager.Instance != null && PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                // The actor list is null when no spawn assignments exist.
                CCDS_GameplayManager.Instance.SendMissionRPC_RequestTrailblazerFinalize(
                    playerActors, PhotonViewComp.ViewID, timedOut);
            }

            CCDS.DebugLog($"Trailblazer_MP: Non-master sent finalization request to master (timedOut: {timedOut})");
            finalizationCoroutine = null;
        }

        /// <summary>
        /// Master Client: compare per-player hit counts and evaluate the result.
        /// Equal top hit counts give a draw; a timeout with no hits at all fails the mission.
        /// With a single player in the room, a timeout gives no winner.
        /// The result is broadcast to all clients by RPC.
        /// A master that is not a participant does not call CompleteMission() locally, but still broadcasts the result.
        /// </summary>
        private void MasterFinalizeTrailblazer(bool timedOut)
        {
            if (missionEnded) return;

            // Find the player with the most hits in the room.
            int winner = -1;
            int winningHits = 0;
            int secondHits = 0;
            bool isTie = false;
            bool hasPlayerHit = false;

            // Counts every player in the room, not only the assigned participants.
            foreach (Player p in PhotonNetwork.PlayerList)
            {
                int h = GetHitsForPlayer(p);
                if (h > 0) hasPlayerHit = true;
                // A new leader moves the previous best down to second place. Example: hits 3, 5, 4
                // end with winning 5 and second 4.
                if (h > winningHits)
                {
                    secondHits = winningHits;
                    winningHits = h;
                    winner = p.ActorNumber;
                    isTie = false;
                }
                else if (h == winningHits && h > 0)
                {
                    isTie = true;
                }
                else if (h > secondHits)
                {
                    secondHits = h;
                }
            }

            // This failure case also sets isTie, so it is reported with winner -1.
            if (!hasPlayerHit && timedOut)
            {
                // Nobody hit anything and the timer ran out.
                winner = -1;
                isTie = true;
            }
            else if (isTie)
            {
                winner = -1;
            }
            else if (PhotonNetwork.PlayerList.Length == 1 && timedOut && winner != -1)
            {
                // Only one player in the room and the timer ran out: no winner.
                winner = -1;
            }

            missionCompleted = true;
            localRemainingTime = 0f;

            // Only resolve the mission locally if this client is one of the participants.
            // Non-participant masters still broadcast the RPC so remote players receive the result.
            if (playerSpawnAssignments != null && PhotonNetwork.LocalPlayer != null && playerSpawnAssignments.ContainsKey(PhotonNetwork.LocalPlayer.ActorNumber))
            {
                bool isLocal = PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == winner;
                if (winner == -1)
                {
                    // Distinguish: draw by hits vs timedOut with nothing
                    if (!hasPlayerHit && timedOut)
                    {
                        CCDS_UI_Informer.Instance.Info("Time's up!", "No obstacles were hit. Mission failed.");
                    }
                    else
                    {
                        CCDS_UI_Informer.Instance.Info("Trailblazer draw!", "Both players hit " + winningHits + " obstacles.");
                    }
                    CompleteMission(false);
                }
                else if (isLocal)
                {
                    CCDS_UI_Informer.Instance.Info("You win! Most obstacles hit (" + winningHits + ").");
                    CompleteMission(true);
                }
                else
                {
                    string winnerName = "another player";
                    if (PhotonNetwork.CurrentRoom != null)
                    {
                        Player winnerPlayer = PhotonNetwork.CurrentRoom.GetPlayer(winner);
                        if (winnerPlayer != null) winnerName = winnerPlayer.NickName;
                    }
                    string reason = timedOut ? "Time expired." : "All obstacles collected.";
                    CCDS_UI_Informer.Instance.Info(winnerName + " wins! (" + winningHits + " hits).", reason);
                    CompleteMission(false);
                }
            }
            else
            {
                // Master is not a participant - skip local CompleteMission, only mark the mission as ended.
                missionEnded = true;
                CCDS.DebugLog("Trailblazer_MP: Master non-participant finalized mission - skipping local CompleteMission, broadcasting RPC.");
            }

            // Sent in every case, after local resolution, so participants on other clients receive
            // the same result.
            CCDS_GameplayManager.Instance.SendMissionRPC_TrailblazerComplete(
                winner, winningHits, secondHits, timedOut, PhotonViewComp.ViewID);
        }

        /// <summary>
        /// Returns the "hits" property from a player's CustomProperties, or 0 if unavailable.
        /// </summary>
        private int GetHitsForPlayer(Player player)
        {
            if (player == null || player.CustomProperties == null) return 0;
            object val;
            // Any value that is not an int is read as 0 hits.
            if (player.CustomProperties.TryGetValue("hits", out val) && val is int)
                return (int)val;
            return 0;
        }

        public void AddTrailblazerObstacle(CCDS_MissionObjective_TrailblazerItem_MP newTrailblazerObstacle)
        {
            if (obstacles.Contains(newTrailblazerObstacle)) return;
            obstacles.Add(newTrailblazerObstacle);
        }

        public void GetAllTrailblazerObstacles()
        {
            if (obstacles == null) obstacles = new List<CCDS_MissionObjective_TrailblazerItem_MP>();
            obstacles.Clear();
            // Includes inactive children; the old list is replaced, not refilled, so references
            // held elsewhere keep the old items.
            obstacles = GetComponentsInChildren<CCDS_MissionObjective_TrailblazerItem_MP>(true).ToList();
        }

        public string[] CheckErrors()
        {
            List<string> errors = GetBaseErrors();
            // Re-collects the children so the check reflects the current hierarchy.
            GetAllTrailblazerObstacles();

            if (obstacles == null) errors.Add("Missing trailblazer obstacles!");
            if (obstacles != null && obstacles.Count == 0) errors.Add("Missing trailblazer obstacles! Add cone child objects with CCDS_MissionObjective_TrailblazerItem_MP component.");

            return errors.ToArray();
        }

        public void Reset()
        {
        }
    }
}
