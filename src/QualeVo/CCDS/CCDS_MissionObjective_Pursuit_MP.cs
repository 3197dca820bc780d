/*
 * Runs a pursuit objective: one AI vehicle is spawned at a set point and sent along a waypoint
 * path once the mission starts, and the mission ends when that vehicle is wrecked or a countdown
 * runs out. In a Photon room only the client returned by GetAIOwner network-instantiates the
 * vehicle, while other clients poll the scene for it and give it this mission as a reference.
 * Update derives progress from the vehicle's health and flags local hits in player properties.
 * When the vehicle dies, Update waits for killer information from OnAIWrecked or, after a grace
 * period, reads it from room properties. Completed then turns the killer's actor number into a
 * win, loss or no-winner result on each client; single player passes success straight through.
 * Restart, disable and master-switch handlers reset the shared tracking fields so a stale killer
 * or timer does not carry over.
 */
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace QualeVo.CCDS
{

    /// <summary>
    /// Multiplayer pursuit mission: Spawn AI pursuit vehicle and work with all players.
    /// Player who wrecks the AI wins, players who lose against them get notified.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/CCDS/Missions/Multiplayer/CCDS MissionObjective Pursuit MP")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_MissionObjective_Pursuit_MP : ACCDS_MultiplayerMissionBase, ICCDS_CheckEditorError
    {
        /// <summary>
        /// In a room only the prefab's name is used, joined to "AI Vehicles/" as the Photon
        /// resource path, so the asset must load by that path; offline the prefab itself is passed
        /// to RCCP.SpawnRCC.
        /// </summary>
        [Header("AI Pursuit Prefab")]
        [Tooltip("AI pursuit vehicle prefab to spawn (must be in Resources/AI Vehicles/ folder)")]
        public RCCP_CarController aiPursuitPrefab;

        /// <summary>
        /// When null, SpawnAIPursuitVehicle falls back to a point behind transportToThisLocation,
        /// or to the world origin if that is also null, and CheckErrors reports it.
        /// </summary>
        [Tooltip("Spawn position for AI pursuit vehicle")]
        public Transform aiSpawnPosition;

        // Public property for UI
        public ACCDS_Vehicle pursuitVehicle { get { return spawnedPursuitVehicle; } }

        /// <summary>
        /// Set by spawning on the owning or offline client, or by FindSpawnedAIVehicle on other
        /// clients; while null, Update runs only the timer.
        /// </summary>
        private ACCDS_Vehicle spawnedPursuitVehicle;
        /// <summary>
        /// True only on the client that created the vehicle through SpawnAIPursuitVehicle, so
        /// DestroySpawnedAIPursuitVehicle does nothing on clients that merely found it.
        /// </summary>
        private bool aiSpawned = false;
        /// <summary>
        /// True only while base.OnDisable runs, which lets OnMissionRestart skip spawning during
        /// shutdown.
        /// </summary>
        private bool skipAIRespawnOnRestart = false;

        /// <summary>
        /// Copied onto the vehicle during setup, and by non-owners when the found vehicle has no
        /// path yet.
        /// </summary>
        [Tooltip("Waypoint path for AI to follow")]
        public RCCP_AIWaypointsContainer waypointPath;

        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        // Last known health of the AI vehicle, used to detect new hits
        private float lastHealthValue = 100f;

        // Track who wrecked the AI (actor number)
        private int aiKillerActorNumber = 0;

        // Nickname of the player who wrecked the AI
        private string aiKillerNickName = "";

        // Track whether killer info has been received
        private bool killerInfoReceived = false;

        // Time at which the AI was found dead without killer info, -1 when not waiting
        private float aiDeadWithoutInfoTime = -1f;

        // Room property key — holds the actor number of the last player who hit the AI
        private const string ROOM_PROP_LAST_HIT = "pursuitLastHit";

        // Grace window: how long to wait for the killer actorNumber before firing Completed()
        private const float KILLER_INFO_TIMEOUT = 5f;

        // Room property key — holds the AI health
        private const string ROOM_PROP_AI_HEALTH = "pursuitAIHealth";

        // Room property key — holds the killer's nickname so new masters can recover it during migration
        private const string ROOM_PROP_LAST_HIT_NAME = "pursuitLastHitName";

        /// <summary>
        /// Sets up the instance and preps game mode-specific logic.
        /// </summary>
        void Awake()
        {
            // Local state is cleared first, then the base class configures the mission for the
            // current game mode.
            Initialize();
            ConfigureForGameMode();
        }

        /// <summary>
        /// Only clears references and flags; it destroys no spawned vehicle, and once it has run
        /// DestroySpawnedAIPursuitVehicle has nothing left to act on.
        /// </summary>
        public void Initialize()
        {
            spawnedPursuitVehicle = null;
            // -1 stays until Update first computes progress from the vehicle's health.
            percentage = -1f;
            percentageOver = 100f;
            missionCompleted = false;
            missionStarted = false;
            aiSpawned = false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Paired with the unsubscribe in OnDisable, so each enable cycle adds exactly one
            // handler.
            CCDS_Events.OnMissionStarted += CCDS_Events_OnMissionStarted;
        }

        protected override void OnMultiplayerInitialize()
        {
            // Spawning comes first so the restart below can reuse a vehicle this client owns; a
            // non-owner leaves the reference null here.
            SpawnAIPursuitVehicle();

            CCDS.DebugLog($"AI pursuit vehicle spawn complete. Spawned: {spawnedPursuitVehicle != null}");

            if (spawnedPursuitVehicle == null)
            {
                // A non-owner has no vehicle yet because the owner's network instantiation arrives
                // later, so the scene is polled for it.
                StartCoroutine(FindSpawnedAIVehicle());
            }

            RestartMissionWithoutClearingSpawns();
            PopulateMissionPlayers();

            ResetLocalTimer();
        }

        /// <summary>
        /// Polls every 0.1 s for at most 5 s, about 50 attempts, and takes whichever
        /// pursuit-vehicle component FindAnyObjectByType returns first.
        /// </summary>
        private System.Collections.IEnumerator FindSpawnedAIVehicle()
        {
            float timeout = 5f;
            float elapsed = 0f;

            while (spawnedPursuitVehicle == null && elapsed < timeout)
            {
                CCDS_MissionObjective_Pursuit_Vehicle_MP pursuitScript = FindAnyObjectByType<CCDS_MissionObjective_Pursuit_Vehicle_MP>();
                // The out parameter writes spawnedPursuitVehicle even when the component is
                // missing, leaving it null so the loop keeps going.
                if (pursuitScript != null && pursuitScript.TryGetComponent<ACCDS_Vehicle>(out spawnedPursuitVehicle))
                {
                    CCDS.DebugLog($"Non-owner found spawned AI pursuit vehicle: {spawnedPursuitVehicle.name}");

                    // The path is filled in only when the vehicle has none, then
                    // InitializeWaypointPath re-reads it.
                    if (spawnedPursuitVehicle.waypointPath == null && waypointPath != null)
                    {
                        spawnedPursuitVehicle.waypointPath = waypointPath;
                        pursuitScript.InitializeWaypointPath();
                    }

                    // If the mission-started handler ran before the vehicle was found, it had
                    // nothing to enable, so control is switched on here.
                    if (missionStarted)
                    {
                        CCDS.DebugLog("Non-owner: Mission already started, enabling AI control now.");
                        spawnedPursuitVehicle.SetControlWithLock(true);
                    }


                    pursuitScript.SetMissionReference(this);

                    // Asks for ownership only if this client is the one GetAIOwner expects to own
                    // the AI.
                    TransferAIOwnership();

                    break;
                }

                // elapsed adds the nominal 0.1 per step rather than measured time, and
                // WaitForSeconds uses scaled time, so a zero time scale stalls the search.
                yield return new WaitForSeconds(0.1f);
                elapsed += 0.1f;
            }

            // No further retry follows the warning; the vehicle stays unknown on this client.
            if (spawnedPursuitVehicle == null)
            {
                CCDS.DebugLogWarning($"Non-owner could not find AI pursuit vehicle after {timeout} seconds!");
            }
        }

        /// <summary>
        /// Spawns the AI pursuit vehicle
        /// </summary>
        private void SpawnAIPursuitVehicle()
        {
            // Without a prefab nothing is destroyed or spawned, and aiSpawned keeps its previous
            // value.
            if (aiPursuitPrefab == null)
            {
                CCDS.DebugLogError($"AI pursuit prefab not assigned to mission {transform.name}!");
                return;
            }

            // Destroy existing before spawning to avoid duplicates on restart
            DestroySpawnedAIPursuitVehicle();

            // Both conditions are needed; a client connected to Photon but outside a room takes
            // the offline path.
            bool isMultiplayer = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;

            // Determine spawn position - use designated AI spawn position or position behind transport
            Vector3 spawnPosition;
            Quaternion spawnRotation;

            if (aiSpawnPosition != null)
            {
                spawnPosition = aiSpawnPosition.position;
                spawnRotation = aiSpawnPosition.rotation;
            }
            else
            {
                // Fallback: spawn behind transport vehicle
                CCDS.DebugLogWarning($"No AI spawn position assigned, using fallback");
                // Vector3.back is world -Z and ignores the transport's facing, e.g. a transport at
                // (10, 0, 20) gives a spawn point of (10, 0, 5).
                spawnPosition = transportToThisLocation != null
                    ? transportToThisLocation.transform.position + (Vector3.back * 15f)
                    : Vector3.zero;
                spawnRotation = transportToThisLocation != null
                    ? transportToThisLocation.transform.rotation
                    : Quaternion.identity;
            }

            GameObject spawnedObject = null;

            if (isMultiplayer)
            {
                // Only the expected owner instantiates; PhotonNetwork.Instantiate loads the
                // resource by path and creates it on the other clients too.
                if (GetAIOwner() == PhotonNetwork.LocalPlayer)
                {
                    spawnedObject = PhotonNetwork.Instantiate("AI Vehicles/" + aiPursuitPrefab.name, spawnPosition, spawnRotation);
                    if (spawnedObject != null && spawnedObject.TryGetComponent<ACCDS_Vehicle>(out spawnedPursuitVehicle))
                    {
                        SetupSpawnedPursuitVehicle();
                    }
                    // aiSpawned is set only when the spawned object carries an ACCDS_Vehicle, so a
                    // failed lookup counts as a failed spawn.
                    aiSpawned = spawnedPursuitVehicle != null;
                    CCDS.DebugLog($"Spawned AI pursuit vehicle: {(aiSpawned ? spawnedPursuitVehicle.name : "FAILED")}");
                }
                else
                {
                    CCDS.DebugLog("Not AI owner, waiting for spawn.");
                }
            }
            else
            {
                RCCP_CarController spawnedCar = RCCP.SpawnRCC(aiPursuitPrefab, spawnPosition, spawnRotation, false, false, true);
                if (spawnedCar != null && spawnedCar.TryGetComponent<ACCDS_Vehicle>(out spawnedPursuitVehicle))
                {
                    SetupSpawnedPursuitVehicle();
                }
                aiSpawned = spawnedPursuitVehicle != null;
                CCDS.DebugLog($"Spawned AI pursuit vehicle: {(aiSpawned ? spawnedPursuitVehicle.name : "FAILED")}");
            }
        }

        /// <summary>
        /// Setup the spawned pursuit vehicle with AI settings
        /// </summary>
        private void SetupSpawnedPursuitVehicle()
        {
            // Guards the calls from spawning and restart when no vehicle is known.
            if (spawnedPursuitVehicle == null)
                return;

            spawnedPursuitVehicle.waypointPath = waypointPath;
            // Control stays locked off until the mission-started handler enables it, so the AI
            // does not drive before the start.
            spawnedPursuitVehicle.SetControlWithLock(false);
            // 100 matches the lastHealthValue reset and the base of the progress formula in
            // Update.
            spawnedPursuitVehicle.health = 100f;

            if (spawnedPursuitVehicle.TryGetComponent<CCDS_MissionObjective_Pursuit_Vehicle_MP>(out var pursuitScript))
            {
                // The pursuit script is reset and given this mission before the path it reads is
                // initialized; the path was assigned to the vehicle just above.
                pursuitScript.ResetVehicleState();
                pursuitScript.SetMissionReference(this);
                pursuitScript.InitializeWaypointPath();
            }

            if (spawnedPursuitVehicle.CarController != null && spawnedPursuitVehicle.CarController.Rigid != null)
            {
                // Zeroing both velocities keeps a vehicle reused on restart from carrying its old
                // momentum.
                spawnedPursuitVehicle.CarController.Rigid.linearVelocity = Vector3.zero;
                spawnedPursuitVehicle.CarController.Rigid.angularVelocity = Vector3.zero;
            }

            if (spawnedPursuitVehicle.CarController != null && spawnedPursuitVehicle.CarController.OtherAddonsManager != null && spawnedPursuitVehicle.CarController.OtherAddonsManager.AI != null)
            {
                // The AI restarts its route from the first waypoint.
                spawnedPursuitVehicle.CarController.OtherAddonsManager.AI.currentWaypointIndex = 0;
            }
        }

        /// <summary>
        /// Destroys the spawned AI pursuit vehicle if it was created by this mission
        /// </summary>
        private void DestroySpawnedAIPursuitVehicle()
        {
            // Clients that only found the vehicle never reach the destroy calls.
            if (!aiSpawned || spawnedPursuitVehicle == null)
                return;

            bool isMultiplayer = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;

            if (spawnedPursuitVehicle.gameObject != null)
            {
                if (isMultiplayer)
                {
                    
                    PhotonView pursuitVehiclePhotonView = spawnedPursuitVehicle.PhotonViewComp;
                    // Photon lets only the owning view destroy a networked object; otherwise the
                    // object stays in the scene and only the local reference is dropped below.
                    if (pursuitVehiclePhotonView != null && pursuitVehiclePhotonView.IsMine)
                    {
                        PhotonNetwork.Destroy(spawnedPursuitVehicle.gameObject);
                    }
                }
                else
                {
                    Destroy(spawnedPursuitVehicle.gameObject);
                }
            }

            // The reference is cleared whether or not the object was destroyed.
            spawnedPursuitVehicle = null;
            aiSpawned = false;
        }

        /// <summary>
        /// Does nothing offline, without a vehicle, or without a valid expected owner; it only ever
        /// requests ownership for the local player and never hands it away.
        /// </summary>
        private void TransferAIOwnership()
        {
            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
                return;

            if (pursuitVehicle == null)
                return;

            Player expectedOwner = GetAIOwner();

            if (expectedOwner == null)
            {
                CCDS.DebugLogWarning($"TransferAIOwnership: No valid owner found, AI will remain with current owner.");
                return;
            }

            if (expectedOwner == PhotonNetwork.LocalPlayer)
            {
                PhotonView pursuitVehiclePhotonView = pursuitVehicle.PhotonViewComp;
                if (pursuitVehiclePhotonView != null && !pursuitVehiclePhotonView.IsMine)
                {
                    pursuitVehiclePhotonView.RequestOwnership();
                    CCDS.DebugLog($"TransferAIOwnership: Requested ownership of {pursuitVehicle.name}");
                }
            }
        }

        private void CCDS_Events_OnMissionStarted()
        {
            // Set at once so Update starts tracking, while vehicle control is enabled after the
            // delay.
            missionStarted = true;
            StartCoroutine(EnablePursuitVehicleAfterDelay());
        }

        private System.Collections.IEnumerator EnablePursuitVehicleAfterDelay()
        {
            // Control is enabled one tenth of a second after the event; if the vehicle is still
            // unknown here, FindSpawnedAIVehicle enables it when found.
            yield return new WaitForSeconds(0.1f);

            if (pursuitVehicle != null && pursuitVehicle.CarController != null)
            {
                pursuitVehicle.SetControlWithLock(true);
            }
            missionStarted = true;
        }

        /// <summary>
        /// Releases referenced instances and events.
        /// </summary>
        protected override void OnDisable()
        {
            // Suppress AI respawn while the base class disables the mission. OnMissionRestart()
            // may still fire, but it returns early without spawning a new AI.
            skipAIRespawnOnRestart = true;
            base.OnDisable();
            skipAIRespawnOnRestart = false;
            // Destroy the spawned AI vehicle before resetting state
            DestroySpawnedAIPursuitVehicle();

            // These flags are reset after the AI is destroyed, so the next enable starts from a
            // not-started, not-completed state.
            missionCompleted = false;
            missionStarted = false;
            aiSpawned = false;
            ResetLocalTimer();
            // Matches the subscription in OnEnable.
            CCDS_Events.OnMissionStarted -= CCDS_Events_OnMissionStarted;
        }

        /// <summary>
        /// Clears both per-player flags; Update sets hitAI and Completed sets wreckedAI.
        /// </summary>
        protected override void OnResetPlayerProperties()
        {
            base.OnResetPlayerProperties();
            Hashtable props = new Hashtable
            {
                { "hitAI", false },
                { "wreckedAI", false }
            };
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        /// <summary>
        /// Killer tracking and the grace timer are reset before the skip check, so even a mission
        /// that is shutting down is left clean.
        /// </summary>
        protected override void OnMissionRestart()
        {
            missionCompleted = false;
            missionStarted = false;
            // Matches the health value SetupSpawnedPursuitVehicle restores.
            lastHealthValue = 100f;
            aiKillerActorNumber = 0;
            aiKillerNickName = "";
            killerInfoReceived = false;
            masterSwitchTime = -1f;
            aiDeadWithoutInfoTime = -1f;

            // skipAIRespawnOnRestart - set while the mission is being disabled.
            // Don't spawn a new AI for a mission that won't run.
            if (skipAIRespawnOnRestart) return;

            // In a room a known vehicle is reset in place, keeping the same network object; with
            // none known SpawnAIPursuitVehicle runs, which instantiates only on the expected
            // owner.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                if (spawnedPursuitVehicle != null)
                {
                    SetupSpawnedPursuitVehicle();
                }
                else
                {
                    SpawnAIPursuitVehicle();
                }
            }
            else
            {
                // Offline the vehicle is always replaced by a fresh one.
                DestroySpawnedAIPursuitVehicle();
                SpawnAIPursuitVehicle();
            }
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            base.OnPlayerLeftRoom(otherPlayer);

            if (!enabled || missionCompleted)
                return;
        }

        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            base.OnMasterClientSwitched(newMasterClient);
            // masterSwitchTime holds the real time at which this client became master, or -1 on
            // every other client.
            masterSwitchTime = newMasterClient.IsLocal ? Time.realtimeSinceStartup : -1f;

            if (!newMasterClient.IsLocal || missionCompleted)
                return;

            CCDS.DebugLog("Pursuit_MP: New master taking over pursuit management.");

            if (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null)
            {
                // Only an int value is accepted; any other value leaves the current killer number
                // unchanged.
                if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ROOM_PROP_LAST_HIT, out object lastHitObj) && lastHitObj is int hitActor)
                {
                    aiKillerActorNumber = hitActor;
                    CCDS.DebugLog($"Pursuit_MP: Recovered lastPlayerHit = {hitActor}");
                }
                // Only a non-empty string replaces the stored nickname.
                if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ROOM_PROP_LAST_HIT_NAME, out object lastHitNameObj) && lastHitNameObj is string hitNickname && !string.IsNullOrEmpty(hitNickname))
                {
                    aiKillerNickName = hitNickname;
                    CCDS.DebugLog("Pursuit_MP: Recovered lastPlayerHitName = " + hitNickname);
                }
                if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ROOM_PROP_AI_HEALTH, out object aiHpObj) && aiHpObj is float aiHp)
                {
                    CCDS.DebugLog($"Pursuit_MP: Recovered AI health = {aiHp}");
                }
            }

            // A new master that finds the AI already dead completes at once; if no killer number
            // was recovered, aiKillerActorNumber stays 0 and Completed reports a crash with no
            // winner.
            if (pursuitVehicle != null && !pursuitVehicle.IsAlive && !missionCompleted)
            {
                CCDS.DebugLog("Pursuit_MP: New master detected AI already wrecked - completing mission.");
                killerInfoReceived = true;
                Completed(true);
            }
        }

        /// <summary>
        /// Restarts this mission instance.
        /// </summary>
        public void Restart()
        {
            RestartMission();
        }

        /// <summary>
        /// Counts the time and checks objectives per-frame.
        /// </summary>
        protected override void Update()
        {
            // Base per-frame work runs before the timer and the objective checks.
            base.Update();
            // The countdown runs only when all of these hold and also mirrors the remaining time
            // into the gameplay manager, e.g. with 90 s at 60 fps about 0.0167 s is removed per
            // frame.
            if (timeLimited && time > 0f && localRemainingTime > 0f && !missionCompleted && CCDS_GameplayManager.Instance != null && CCDS_GameplayManager.Instance.gameState == CCDS_GameStates.GameState.Started)
            {
                localRemainingTime -= Time.deltaTime;
                CCDS_GameplayManager.Instance.timeLimit = localRemainingTime;
                // Clamping to 0 makes the condition fail on later frames, so the timeout calls
                // Completed(false) once.
                if (localRemainingTime <= 0f)
                {
                    localRemainingTime = 0f;
                    Completed(false);
                    return;
                }
            }

            // Unity's null check also treats a destroyed vehicle as missing.
            if (!pursuitVehicle)
                return;

            if (!missionStarted)
                return;

            currentTarget = pursuitVehicle.transform.position;
            // Health 100 gives 0 %, health 40 gives 60 % and health 0 gives 100 %; Mathf.Lerp
            // clamps its factor, so health above 100 reads 0 and below 0 reads 100.
            percentage = Mathf.Lerp(0f, 100f, (100f - pursuitVehicle.health) / 100f);

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                // Any drop in health seen while the local player is within 10 units sets hitAI, so
                // proximity alone decides the hit.
                if (pursuitVehicle.health < lastHealthValue)
                {
                    if (CCDS_GameplayManager.Instance != null && CCDS_GameplayManager.Instance.player != null && Vector3.Distance(CCDS_GameplayManager.Instance.player.transform.position, pursuitVehicle.transform.position) < 10f)
                    {
                        Hashtable props = new Hashtable { { "hitAI", true } };
                        PhotonNetwork.LocalPlayer.SetCustomProperties(props);
                    }
                }
                // Updated every frame in a room, so each drop is compared only with the previous
                // frame's value.
                lastHealthValue = pursuitVehicle.health;
            }

            if (!missionCompleted && !pursuitVehicle.IsAlive)
            {
                bool isMultiplayer = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;
                // Offline there is no killer to wait for; in a room, OnAIWrecked having already
                // supplied the killer allows immediate completion.
                if (!isMultiplayer || killerInfoReceived)
                {
                    // SP, or MP with killer info already arrived - complete immediately.
                    // Reset so a stale timer cannot fire on the next restart.
                    aiDeadWithoutInfoTime = -1f;
                    Completed(true);
                    return;
                }

                // MP only: AI is dead but the killer info hasn't arrived yet.
                // Start a short grace timer so OnAIWrecked() can preempt it.
                if (aiDeadWithoutInfoTime < 0f) aiDeadWithoutInfoTime = Time.realtimeSinceStartup;
                // The wait uses unscaled real time, e.g. a death first seen at 100 s falls back at
                // 105 s or later if OnAIWrecked has not arrived.
                if (Time.realtimeSinceStartup - aiDeadWithoutInfoTime >= KILLER_INFO_TIMEOUT)
                {
                    // Grace expired - attempt to recover the killer from the Room properties.
                    CCDS.DebugLogWarning("Pursuit_MP: AI dead but killer info not received - completing locally as fallback.");
                    aiDeadWithoutInfoTime = -1f;

                    if (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null)
                    {
                        // Only a positive actor number is accepted; otherwise the killer stays 0
                        // and Completed reports a crash with no winner.
                        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ROOM_PROP_LAST_HIT, out object lastHitObj)
                            && lastHitObj is int roomLastHit && roomLastHit > 0)
                        {
                            aiKillerActorNumber = roomLastHit;
                            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(ROOM_PROP_LAST_HIT_NAME, out object lastHitNameObj)
                                && lastHitNameObj is string hitName && !string.IsNullOrEmpty(hitName))
                            {
                                aiKillerNickName = hitName;
                            }
                            killerInfoReceived = true;
                        }
                    }

                    // Completion goes ahead whether or not the room properties held a killer.
                    Completed(true);
                    return;
                }
            }
        }

        /// <summary>
        /// Notifies the mission that the AI was wrecked and by whom.
        /// </summary>
        public void OnAIWrecked(int killerActorNumber)
        {
            // May arrive before or after Update notices the death; after completion it still
            // updates the killer fields but produces no new result.
            aiKillerActorNumber = killerActorNumber;
            killerInfoReceived = true;

            // Look up the killer's current nickname.
            // Falls back to "another player" if the player is no longer in the room.
            if (killerActorNumber > 0 && PhotonNetwork.CurrentRoom != null)
            {
                Player killer = PhotonNetwork.CurrentRoom.GetPlayer(killerActorNumber);
                aiKillerNickName = killer != null ? killer.NickName : "another player";
            }
            else
            {
                aiKillerNickName = "";
            }

            if (!missionCompleted)
                Completed(true);
        }

        /// <summary>
        /// Notifies the mission about the status relative to your current position.
        /// 
        /// Since missions are working threaded to Player Controller & Gameplay Manager itself,
        /// you can notify them from Waypoints, Triggers or anywhere else.
        /// </summary>
        public void Completed(bool success)
        {
            // The first call decides the result; later calls from the timer, Update or OnAIWrecked
            // return here.
            if (missionCompleted)
                return;

            // Exclude players whose mission was never initialized (mid-race joiners
            // who have no playerSpawnAssignments entry). They must not claim an outcome.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom &&
                playerSpawnAssignments != null &&
                !playerSpawnAssignments.ContainsKey(PhotonNetwork.LocalPlayer.ActorNumber))
            {
                // The mission is marked completed without UI or CompleteMission, so such a player
                // ends with no outcome.
                missionCompleted = true;
                return;
            }

            missionCompleted = true;

            // The per-player split runs only with more than one player in the room; a player alone
            // in a room takes the single-player branch.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount > 1)
            {
                if (success)
                {
                    int localActorNum = PhotonNetwork.LocalPlayer.ActorNumber;

                    // E.g. with local actor 3, a killer of 3 wins, a killer of 0 means the AI
                    // crashed, and a killer of 5 loses with that player's nickname.
                    if (aiKillerActorNumber == localActorNum)
                    {
                        // LOCAL player wrecked the AI - they win
                        CCDS_UI_Informer.Instance.Info("You win! AI vehicle wrecked!", "You successfully caught the suspect.");
                        // wreckedAI is set only for the winner and cleared again by
                        // OnResetPlayerProperties.
                        Hashtable props = new Hashtable { { "wreckedAI", true } };
                        PhotonNetwork.LocalPlayer.SetCustomProperties(props);
                        CompleteMission(true);
                    }
                    else if (aiKillerActorNumber == 0)
                    {
                        // AI crashed on its own (wall/obstacle) - nobody won.
                        CCDS_UI_Informer.Instance.Info("AI crashed! Mission failed.", "The suspect cannot be apprehended.");
                        CompleteMission(false);
                    }
                    else
                    {
                        // SOMEONE ELSE wrecked the AI - local player loses
                        string killerName = !string.IsNullOrEmpty(aiKillerNickName) ? aiKillerNickName : "another player";
                        CCDS_UI_Informer.Instance.Info($"AI wrecked by {killerName}! You lose.", "Another player caught the suspect.");
                        CompleteMission(false);
                    }
                }
                else
                {
                    // Timer expired - AI escaped
                    CCDS_UI_Informer.Instance.Info("Time's up! AI escaped.", "The suspect escaped the area.");
                    CompleteMission(false);
                }
            }
            else
            {
                // Single player behavior
                CompleteMission(success);
            }

            return;
        }

        /// <summary>
        /// [MULTIPLAYER] Reset mission with new transport location and reconfigure settings.
        /// </summary>
        public override void ConfigureForGameMode()
        {
            base.ConfigureForGameMode();
        }

        /// <summary>
        /// Method inherited from ICCDS_CheckEditorError
        /// </summary>
        /// <returns></returns>
        public string[] CheckErrors()
        {
            // Mission-specific problems are added after the base class errors.
            List<string> errors = GetBaseErrors();

            if (aiPursuitPrefab == null)
            {
                errors.Add("AI pursuit prefab is not assigned! Add a prefab to 'AI Pursuit Prefab' field (must be in Resources/AI Vehicles/ folder).");
            }

            if (aiSpawnPosition == null)
            {
                errors.Add("AI spawn position is not assigned! Add a transform to 'AI Spawn Position' field.");
            }

            if (waypointPath == null)
            {
                errors.Add($"Waypoint path is not selected for {transform.name}, please select it in the scene or create a new one!");
            }

            if (transportToThisLocation == null)
            {
                errors.Add("Transport To This Location is not assigned! This is required for player spawning.");
            }
            else
            {
                // Counts only direct children that have CCDS_MissionObjectivePosition, e.g. three
                // such children with maxPlayersForMission at 4 produces an error.
                int childPositionCount = 0;
                for (int i = 0; i < transportToThisLocation.transform.childCount; i++)
                {
                    if (transportToThisLocation.transform.GetChild(i).TryGetComponent<CCDS_MissionObjectivePosition>(out var pos))
                    {
                        childPositionCount++;
                    }
                }

                if (childPositionCount < maxPlayersForMission)
                {
                    errors.Add($"Need at least {maxPlayersForMission} child spawn positions! Found {childPositionCount}. Use 'Create Child Positions' button in the position inspector.");
                }
            }

            return errors.ToArray();
        }

        /// <summary>
        /// Unity calls Reset in the editor when the component is added or reset, so new instances
        /// default to a 90 second time limit.
        /// </summary>
        public void Reset()
        {
            timeLimited = true;
            time = 90f;
        }
    }
}
