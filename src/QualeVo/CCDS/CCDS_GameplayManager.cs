/*
 * Runs a driving session from one scene component. It picks and validates the player's vehicle,
 * spawns it locally through RCCP or across the network through Photon, and drives the
 * countdown-then-started game state that switches vehicle control on and off. Start chooses one of
 * three paths: already in a room, auto-starting multiplayer through the multiplayer panel, or
 * plain single player. Later room join and leave events swap the vehicle through two transition
 * coroutines that save the player's state, destroy the old vehicle, spawn a new one and restore
 * that state. Spawn positions are kept apart by a per-actor reservation dictionary that buffered
 * RPCs replicate, and the spawn validation helpers read it. While a network vehicle exists, Update
 * pushes player stats into the local Photon custom properties, and the mission RPCs send finish
 * reports to the master client, which decides winners and broadcasts them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace QualeVo.CCDS
{

    /// <summary>
    /// Manages the overall gameplay logic for the CCDS system, including player spawning,
    /// mission management, and game state transitions in single-player and multiplayer modes.
    /// </summary>
    /// <remarks>This singleton component coordinates player vehicle creation, network transitions, mission
    /// progress, and player state synchronization. It supports both single-player and multiplayer modes,
    /// handling players joining or leaving rooms, spawning vehicles for network players, and managing game states such
    /// as countdowns and missions. Attach this component to a GameObject in your scene, ideally with a PhotonView for
    /// multiplayer support. Access the singleton instance via CCDS_GameplayManager.Instance. Player and mission state
    /// management supports seamless transitions and network synchronization, making this class central to both
    /// local and online gameplay experiences.</remarks>
    [AddComponentMenu("ValvoLor Games/CCDS/Managers/CCDS Gameplay Manager")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_GameplayManager : ACCDS_Manager, ICCDS_CheckEditorError
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        private static CCDS_GameplayManager instance;
    /// <summary>
    /// Only this getter assigns the static field, so the first access pays for a
    /// FindAnyObjectByType scan and later accesses reuse the result. Once the found object is
    /// destroyed, Unity's overloaded null comparison makes the field compare equal to null, so the
    /// next access searches the scene again. If no manager exists in the scene the getter returns
    /// null, and callers must handle that.
    /// </summary>
    public static CCDS_GameplayManager Instance
    {
        get
        {
            if (instance == null)
            {
                    //Attempts to find instance if it is missing for some reason.
                instance = FindAnyObjectByType<CCDS_GameplayManager>();
            }
            return instance;
            }
        }
        /// <summary>
        /// Backing cache for PhotonViewComp. It stays null until the property is first read, which
        /// happens on the first RPC send or null check.
        /// </summary>
        private PhotonView photonView;

        /// <summary>
        /// Gets the Photon view component responsible for network synchronization.
        /// </summary>
        /// <remarks>The view component is automatically found on the parent object if not already
        /// assigned. Use this property to access the PhotonView for networked objects managed by this
        /// component.</remarks>
        public PhotonView PhotonViewComp
        {
            // GetComponentInParent looks at this GameObject before its parents, and
            // RequireComponent guarantees a PhotonView on this object, so the lookup normally
            // finds the local one. Each RPC that this class sends goes through this property, and
            // the result is cached after the first successful lookup.
            get
            {
                if (photonView == null)
                {
                    photonView = GetComponentInParent<PhotonView>();
                }
                return photonView;
            }
        }

        /// <summary>
        /// Writing this field from anywhere, including the inspector or the countdown coroutine,
        /// takes effect on the next Update. Update compares it with gameState_Old, applies the
        /// matching control lock to the local vehicle and raises the game state changed event
        /// exactly once per change.
        /// </summary>
        [Tooltip("Sets controllable state of the player vehicle depending on the game state.")]
        public CCDS_GameStates.GameState gameState;
        /// <summary>
        /// The value of gameState seen on the previous Update. Awake seeds it with the serialized
        /// gameState so the initial inspector value is not reported as a change on the first frame.
        /// </summary>
        private CCDS_GameStates.GameState gameState_Old;

        // Editor prefs
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        /// <summary>
        /// Local player.
        /// </summary>
        [Tooltip("Local player vehicle.")]
        public CCDS_Player player;

        /// <summary>
        /// True after SpawnNetworkPlayer creates a Photon-instantiated vehicle. It becomes false
        /// again when SpawnPlayer runs or the single-player transition tears the network vehicle
        /// down. It gates the periodic network sync in Update, the forced syncs in the busted,
        /// released and wrecked handlers, and the sync at mission completion.
        /// </summary>
        private bool hasNetworkVehicle = false;

        /// <summary>
        /// Player spawn point.
        /// </summary>
        [Tooltip("Spawn point of the player vehicle in single player.")]
        public CCDS_SpawnPoint spawnPoint;

        /// <summary>
        /// Multiple spawn points for multiple players in multiplayer mode.
        /// </summary>
        [Tooltip("Multiple spawn points for multiplayer mode.")]
        public CCDS_SpawnPoint[] multiplayerSpawnPoints;

        /// <summary>
        /// All players in the game (for multiplayer).
        /// </summary>
        [Tooltip("All players in the current game session.")]
        public List<CCDS_Player> allPlayers = new List<CCDS_Player>();

        /// <summary>
        /// Dictionary to quickly lookup players by their Photon actor number.
        /// </summary>
        private Dictionary<int, CCDS_Player> playersByActorNumber = new Dictionary<int, CCDS_Player>();

        /// <summary>
        /// Minimum safe distance between players when spawning. If no spawn point is this far from other players,
        /// a random offset will be applied.
        /// </summary>
        [Tooltip("Minimum safe distance between players when spawning. If no spawn point is this far from other players, a random offset will be applied.")]
        [Range(1f, 20f)]
        public float minSafeSpawnDistance = 1.0f;

        /// <summary>
        /// Round-robin cursor used by GetMultiplayerSpawnPoint only when FindBestSpawnPoint returns
        /// no spawn point. It is taken modulo the array length before indexing, so it can grow
        /// without going out of range. TransitionToMultiplayer resets it to zero.
        /// </summary>
        private int nextSpawnPointIndex = 0;

        /// <summary>
        /// Flags to prevent multiple transition coroutines from running simultaneously.
        /// </summary>
        private bool isTransitioningToMultiplayer = false;
        /// <summary>
        /// The two flags are independent. A single-player transition can start while a multiplayer
        /// transition is still waiting for the room to become ready, and each flag guards only
        /// against a second copy of its own coroutine.
        /// </summary>
        private bool isTransitioningToSinglePlayer = false;

        /// <summary>
        /// Missions.
        /// </summary>
        [Tooltip("Last selected player vehicle index.")]
        public int lastSelectedVehicleIndex;

        /// <summary>
        /// OnMission compares this by reference against defaultMission, so any mission object other
        /// than the default counts as being on a mission. MissionCompleted sets it back to
        /// defaultMission as its last step, and StartModeWithCountDown reads its time limit without
        /// a null check.
        /// </summary>
        [Tooltip("Current mission.")]
        public ACCDS_Mission currentMission;
        /// <summary>
        /// Taken from CCDS_Settings in Awake and never reassigned afterwards. It serves as the idle
        /// mission that currentMission returns to after each completion.
        /// </summary>
        private ACCDS_Mission defaultMission;

        /// <summary>
        /// Time limitation in seconds for the current mission.
        /// Public read access needed by mission scripts for UI display.
        /// </summary>
        [Tooltip("Time limitation display value. Mission scripts write to this for UI display. -1 means no time limit.")]
        public float timeLimit = -1;

        /// <summary>
        /// Countdown to start the game.
        /// </summary>
        [Tooltip("Countdown to start the game.")]
        [Range(0, 10)]
        public int countdownToStart = 3;
        /// <summary>
        /// Master-client-only record of the best finish time reported for the running mission.
        /// StartModeWithCountDown resets it. Example: reports of 42.1, then 40.5, then 41.0 produce
        /// winner announcements for 42.1 and 40.5, and the 41.0 report is ignored.
        /// </summary>
        private double earliestMissionFinishTime = double.MaxValue;
        /// <summary>
        /// The actor number paired with earliestMissionFinishTime. The value -1 means no finisher
        /// has been recorded since the last mission start.
        /// </summary>
        private int missionWinnerActorNumber = -1;

        /// <summary>
        /// Total time elapsed since the game started in seconds.
        /// </summary>
        [Tooltip("Time since game start.")]
        public float timeSinceGameStart;

        /// <summary>
        /// Read as its negation for headlights. CheckIsDay, SpawnNetworkPlayer and SpawnPlayer each
        /// set low beams to the opposite of this flag, so false turns the lights on.
        /// </summary>
        [Tooltip("Time of the day.")]
        public bool isDay = true;
        [Tooltip("How often to sync player properties across network in seconds.")]
        [Range(0.1f, 2f)]
        public float networkSyncInterval = 0.5f;
        /// <summary>
        /// Seconds accumulated since the last network sync. Update resets it to zero after each
        /// sync, whether the sync came from the timer or from a threshold crossing.
        /// </summary>
        private float networkSyncTimer = 0f;
        /// <summary>
        /// The score baseline for SaveMoneyInterval. It starts at zero, so the first tick after a
        /// vehicle appears converts its whole current score into money.
        /// </summary>
        private float oldScore;
        /// <summary>
        /// Snapshot written at the end of each SyncPlayerData call, together with the next four
        /// fields. NeedsImmediateSync measures the drift of the live values against these, so the
        /// thresholds apply to the change since the last send, not since the last frame.
        /// </summary>
        private float lastSyncedScore = 0f;
        private float lastSyncedHealth = 100f;
        private float lastSyncedFelony = 0f;
        private bool lastSyncedBusted = false;
        private bool lastSyncedAlive = true;
        /// <summary>
        /// Example: when the last synced health was 100, a drop to 91 differs by 9 and waits for
        /// the timer, while a drop to 90 reaches the threshold of 10 and syncs in the same frame.
        /// </summary>
        private const float HEALTH_SYNC_THRESHOLD = 10f;
        private const float SCORE_SYNC_THRESHOLD = 100f;
        /// <summary>
        /// Felony changes of 1 or more force a sync, so each whole felony step reaches other
        /// clients immediately. Score needs a swing of 100 or more before it skips the timer.
        /// </summary>
        private const float FELONY_SYNC_THRESHOLD = 1f;

        /// <summary>
        /// Stores spawn positions for players being spawned via RPC sync (actor number -> position).
        /// Keyed by actor number to allow validation of staggered spawns.
        /// </summary>
        private Dictionary<int, Vector3> playerSpawnPositions = new Dictionary<int, Vector3>();

        /// <summary>
        /// Set by Start when the player prefers multiplayer and the panel is shown. The room joined
        /// handler reads it to spawn a network vehicle directly instead of running the
        /// single-to-multiplayer transition. That handler clears it, and so does
        /// FallbackToSingleplayer.
        /// </summary>
        private bool isAutoStartingMultiplayer = false;

        /// <summary>
        /// Lazily filled cache of every multiplayer marker in the scene, including inactive ones.
        /// OnDisable sets it back to null, so markers created after the first search are only seen
        /// after the component is disabled and enabled again.
        /// </summary>
        private CCDS_Marker_Multiplayer[] multiplayerMarkers;

        /// <summary>
        /// Stores player state data for vehicle destruction/recreation
        /// </summary>
        [System.Serializable]
        public class PlayerStateData
        {
            /// <summary>
            /// Position and rotation become the spawn pose of the replacement vehicle, and the two
            /// velocity vectors are written back to its rigidbody a short time after it spawns.
            /// </summary>
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 velocity;
            public Vector3 angularVelocity;
            
            /// <summary>
            /// These gameplay fields mirror CCDS_Player fields one to one. SavePlayerState copies
            /// each of them out and RestorePlayerState copies each of them back, so adding a field
            /// to one of the methods without the other loses that value across a transition.
            /// </summary>
            public float health;
            public float score_Speed;
            public float score_Drift;
            public float score_Stunt;
            public float felony;
            public float busting;
            public float policeFineMoney;
            public bool busted;
            public bool policeNearby;
            public bool inPursue;
            public float speedingTime;
            public float stuntingTime;
            public float driftingTime;
            public float timeForGarage;
            public string vehicleSaveName;
            public string playerName;
            public Color playerColor;
            public float scoreMultiplier;
            public float damageMP;
            public float felonyMultiplier;
            public float bustingMP;
            
            public Color bodyColor;
            public bool hasCustomColor;
            public int wheelIndex;
            public bool hasSpoiler;
            public bool hasNeon;
            public Color neonColor;
        }

        /// <summary>
        /// Stores network player statistics from custom properties.
        /// </summary>
        [System.Serializable]
        public struct CCDS_PlayerNetworkStats
        {
            /// <summary>
            /// Filled by GetPlayerStats from the custom property keys that SyncPlayerData writes.
            /// When GetPlayerStats receives a null player, the struct's own defaults apply instead
            /// of the property defaults: playerName null, health 0 and isAlive false, rather than
            /// the nickname, 100 and true.
            /// </summary>
            public string playerName;
            public float totalScore;
            public float health;
            public float felony;
            public bool isAlive;
            public bool isBusted;
            public bool onMission;
            public int vehicleIndex;
        }

        public bool OnMission
        {
            // Returns true only when both missions are assigned and currentMission is a different
            // object from defaultMission. If either is null the answer is false, even when a
            // mission object is active.
            get
            {
                if (currentMission != null && defaultMission != null)
                {
                    if (currentMission == defaultMission)
                        return false;
                    else
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Order matters here. The save system is initialized before the first-gameplay flag is
        /// read, the saved vehicle index is validated, which may persist a corrected index, and
        /// both mission fields and gameState_Old are seeded before Start or Update can read them.
        /// </summary>
        private void Awake()
        {
            CCDS.ResumeGame();

            CCDS_SaveGameManager.EnsureInitialized();

            // The player's first gameplay begins here; from now on the progress is saved.
            if (CCDS_SaveGameManager.IsFirstGameplay())
                CCDS_SaveGameManager.UpdateSaveData(data => data.firstGameplay = false);

            // Read raw from the save and then validated. An index that is out of range or points
            // to an empty slot is replaced, and the replacement is written back through
            // CCDS.SetVehicle.
            lastSelectedVehicleIndex = CCDS.GetVehicle();

            lastSelectedVehicleIndex = ValidateVehicleIndex(lastSelectedVehicleIndex);

            defaultMission = CCDS_Settings.Instance.defaultMission;
            currentMission = defaultMission;
            gameState_Old = gameState;

            //Find all multiplayer spawn points if not assigned.
            if (multiplayerSpawnPoints == null || multiplayerSpawnPoints.Length == 0)
            {
                // This search returns every CCDS_SpawnPoint in the scene, so the single-player
                // spawnPoint also joins the multiplayer pool when the array was left empty in the
                // inspector.
                multiplayerSpawnPoints = FindObjectsByType<CCDS_SpawnPoint>();
            }
        }

        private void Start()
        {
            // The scene was loaded while already inside a Photon room. The network vehicle spawns
            // after the staggered delay while the countdown starts at once, and the shared timers
            // are scheduled here before returning so that they are not scheduled a second time
            // below.
            if (PhotonNetwork.InRoom)
            {
                StartCoroutine(SpawnNetworkPlayerWithDelay());
                StartMission(countdownToStart);
                Invoke("CheckIsDay", 1.5f);
                InvokeRepeating("SaveMoneyInterval", 1f, 1f);
                InvokeRepeating("UpdateMultiplayerMarkers", 1f, 1f);
                return;
            }

            // If player prefers multiplayer and network manager exists, show multiplayer panel
            if (CCDS.GetPreferMultiplayer() && CCDS_NetworkManager.Instance != null)
            {
                if (CCDS_Settings.Instance.enableDebugMessages)
                    CCDS.DebugLog("CCDS Gameplay Manager: Player prefers multiplayer, showing multiplayer panel...");

                // Set before the panel opens so that a room join triggered from the panel takes
                // the direct-spawn branch of the room joined handler instead of the transition
                // coroutine.
                isAutoStartingMultiplayer = true;
                CCDS_UI_Informer.Instance.Info("Opening multiplayer options...");

                var multiplayerPanel = FindAnyObjectByType<CCDS_UI_MultiplayerPanel>(FindObjectsInactive.Include);
                if (multiplayerPanel != null)
                {
                    if (multiplayerPanel.multiplayerConfirmPanel != null)
                    {
                        // The cancel callback is wired before ShowPanel, so a cancellation at any
                        // point after the panel appears falls back to single player.
                        multiplayerPanel.OnAutoStartCancelled = OnMultiplayerAutoStartCancelled;
                        multiplayerPanel.ShowPanel(null);
                    }
                    else
                    {
                        CCDS.DebugLogError("CCDS Gameplay Manager: Multiplayer panel found but not properly configured! Confirmation panel missing. Falling back to singleplayer.");
                        // Without a confirmation panel the player has no way to accept or cancel,
                        // so single player starts at once and the auto-start flag is cleared by
                        // the fallback.
                        FallbackToSingleplayer();
                    }
                }
                else
                {
                    CCDS.DebugLogError("CCDS Gameplay Manager: Multiplayer panel not found in scene! Falling back to singleplayer.");
                    FallbackToSingleplayer();
                }
            }
            else
            {
                // Single-player path. The vehicle spawns synchronously at spawnPoint and the
                // countdown follows immediately.
                SpawnPlayer();
                StartMission(countdownToStart);
            }

            // Scheduled by method name. CheckIsDay runs once after 1.5 seconds, while
            // SaveMoneyInterval and UpdateMultiplayerMarkers repeat every second starting after 1
            // second. In the auto-start path no vehicle exists yet, and these methods handle a
            // missing player until the room join or the fallback spawns one.
            Invoke("CheckIsDay", 1.5f);
            InvokeRepeating("SaveMoneyInterval", 1f, 1f);
            InvokeRepeating("UpdateMultiplayerMarkers", 1f, 1f);
        }

        /// <summary>
        /// Subscribes nine handlers, and OnDisable removes the same nine. Any handler added here
        /// must also be removed there, or a disabled or destroyed manager keeps receiving events.
        /// </summary>
        private void OnEnable()
        {
            CCDS_Events.OnLocalPlayerBusted += CCDS_Events_OnLocalPlayerBusted;
            CCDS_Events.OnLocalPlayerReleased += CCDS_Events_OnLocalPlayerReleased;
            CCDS_Events.OnLocalPlayerWrecked += CCDS_Events_OnLocalPlayerWrecked;
            CCDS_Events.OnNetworkPlayerJoined += CCDS_Events_OnNetworkPlayerJoined;
            CCDS_Events.OnNetworkPlayerLeft += CCDS_Events_OnNetworkPlayerLeft;
            CCDS_Events.OnNetworkRoomJoined += CCDS_Events_OnNetworkRoomJoined;
            CCDS_Events.OnNetworkRoomLeft += CCDS_Events_OnNetworkRoomLeft;

            // Tutorial triggers
            CCDS_Events.OnMissionCompleted += CCDS_Events_OnMissionCompletedForTutorial;
            CCDS_Events.OnGameStateChanged += CCDS_Events_OnGameStateChangedForTutorial;
        }

        /// <summary>
        /// Each local player state event updates the UI first and then, when a network vehicle
        /// exists, pushes custom properties immediately so remote clients see the wreck, release or
        /// arrest without waiting for the sync timer.
        /// </summary>
        private void CCDS_Events_OnLocalPlayerWrecked(CCDS_Player player)
        {
            CCDS_UI_Manager.Instance.PlayerWrecked(player);

            if (hasNetworkVehicle)
            {
                ForceNetworkSync();
            }
        }

        private void CCDS_Events_OnLocalPlayerReleased(CCDS_Player player)
        {
            CCDS_UI_Manager.Instance.PlayerReleased(player);

            if (hasNetworkVehicle)
            {
                ForceNetworkSync();
            }
        }

        private void CCDS_Events_OnLocalPlayerBusted(CCDS_Player player)
        {
            CCDS_UI_Manager.Instance.PlayerBusted(player);

            if (hasNetworkVehicle)
            {
                ForceNetworkSync();
            }
        }

        private void CCDS_Events_OnNetworkPlayerJoined(string playerName)
        {
            if (CCDS_Settings.Instance.enableDebugMessages)
                CCDS.DebugLog("CCDS Gameplay Manager: Player joined - " + playerName);
        }

        /// <summary>
        /// Runs after a remote player leaves. It first prunes the player registries, then works out
        /// which spawn reservations belong to actors that are no longer in
        /// PhotonNetwork.PlayerList.
        /// </summary>
        private void CCDS_Events_OnNetworkPlayerLeft(string playerName)
        {
            if (CCDS_Settings.Instance.enableDebugMessages)
                CCDS.DebugLog("CCDS Gameplay Manager: Player left - " + playerName);

            CleanupDisconnectedPlayers();

            //Clean up spawn reservations for players who actually left the room
            //Build a list of actor numbers that are no longer in the room
            List<int> departedActorNumbers = new List<int>();
            // Actor numbers are collected into a separate list first because the clear RPC removes
            // entries from playerSpawnPositions, and a dictionary must not change while it is
            // being enumerated. The check costs reservations times players, which stays small for
            // room-sized player counts.
            foreach (var kvp in playerSpawnPositions)
            {
                bool stillInRoom = false;
                foreach (Player player in PhotonNetwork.PlayerList)
                {
                    if (player.ActorNumber == kvp.Key)
                    {
                        stillInRoom = true;
                        break;
                    }
                }
                if (!stillInRoom)
                {
                    departedActorNumbers.Add(kvp.Key);
                }
            }

            foreach (int actorNumber in departedActorNumbers)
            {
                if (PhotonViewComp != null)
                {
                    // Sent AllBuffered so that players who join later replay the clear and do not
                    // inherit a stale reservation for the departed actor.
                    PhotonViewComp.RPC("RPC_ClearSpawnPosition", RpcTarget.AllBuffered, actorNumber);
                }
            }
        }

        /// <summary>
        /// Fires for every room join. The auto-start flag decides between spawning a fresh network
        /// vehicle and converting an existing single-player session.
        /// </summary>
        private void CCDS_Events_OnNetworkRoomJoined(string roomName)
        {
            if (CCDS_Settings.Instance.enableDebugMessages)
                CCDS.DebugLog("CCDS Gameplay Manager: Joined room - " + roomName);

            if (isAutoStartingMultiplayer)
            {
                //Auto-start multiplayer - spawn network player directly without transition
                if (CCDS_Settings.Instance.enableDebugMessages)
                    CCDS.DebugLog("CCDS Gameplay Manager: Auto-start multiplayer successful, spawning multiplayer vehicle with delay...");
                StartCoroutine(SpawnNetworkPlayerWithDelay());
                StartMission(countdownToStart);
                isAutoStartingMultiplayer = false;
            }
            else
            {
                // Joining from a running single-player session. The transition saves the current
                // vehicle's state, destroys the vehicle and respawns it over the network at the
                // same place.
                StartCoroutine(TransitionToMultiplayer());
            }
        }

        private void CCDS_Events_OnNetworkRoomLeft()
        {
            if (CCDS_Settings.Instance.enableDebugMessages)
                CCDS.DebugLog("CCDS Gameplay Manager: Left room");

            // Clears this client's own reservation on all clients before the transition, so the
            // position it held no longer blocks other players' spawns.
            if (PhotonViewComp != null && PhotonNetwork.LocalPlayer != null)
            {
                int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
                PhotonViewComp.RPC("RPC_ClearSpawnPosition", RpcTarget.AllBuffered, actorNumber);
            }

            StartCoroutine(TransitionToSinglePlayer());
        }

        /// <summary>
        /// Saves all player state data for vehicle destruction/recreation
        /// </summary>
        private PlayerStateData SavePlayerState()
        {
            // Returns null when there is no local vehicle. Both transitions then skip the restore
            // step and spawn at their default position.
            if (player == null)
                return null;

            PlayerStateData state = new PlayerStateData();

            // Save position and rotation
            state.position = player.transform.position;
            state.rotation = player.transform.rotation;

            // Save velocity
            if (player.CarController != null && player.CarController.Rigid != null)
            {
                state.velocity = player.CarController.Rigid.linearVelocity;
                state.angularVelocity = player.CarController.Rigid.angularVelocity;
            }
            else
            {
                state.velocity = Vector3.zero;
                state.angularVelocity = Vector3.zero;
            }

            // Save player state
            state.health = player.health;
            state.score_Speed = player.score_Speed;
            state.score_Drift = player.score_Drift;
            state.score_Stunt = player.score_Stunt;
            state.felony = player.felony;
            state.busting = player.busting;
            state.policeFineMoney = player.policeFineMoney;
            state.busted = player.busted;
            state.policeNearby = player.policeNearby;
            state.inPursue = player.inPursue;
            state.speedingTime = player.speedingTime;
            state.stuntingTime = player.stuntingTime;
            state.driftingTime = player.driftingTime;
            state.timeForGarage = player.timeForGarage;
            state.vehicleSaveName = player.vehicleSaveName;
            state.playerName = player.playerName;
            state.playerColor = player.playerColor;
            state.scoreMultiplier = player.scoreMultiplier;
            state.damageMP = player.damageMP;
            state.felonyMultiplier = player.felonyMultiplier;
            state.bustingMP = player.bustingMP;

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog($"CCDS Gameplay Manager: Saved player state - Health: {state.health}, Felony: {state.felony}, Score: {(state.score_Speed + state.score_Drift + state.score_Stunt)}, Velocity: {state.velocity.magnitude:F2} m/s");
            }

            return state;
        }

        /// <summary>
        /// Restores player state data after vehicle spawn
        /// </summary>
        private void RestorePlayerState(PlayerStateData data)
        {
            // Copies every saved gameplay field back onto the current player. A null snapshot or a
            // missing player leaves everything untouched.
            if (data == null || player == null)
                return;

            // Restore player state
            player.health = data.health;
            player.score_Speed = data.score_Speed;
            player.score_Drift = data.score_Drift;
            player.score_Stunt = data.score_Stunt;
            player.felony = data.felony;
            player.busting = data.busting;
            player.policeFineMoney = data.policeFineMoney;
            player.busted = data.busted;
            player.policeNearby = data.policeNearby;
            player.inPursue = data.inPursue;
            player.speedingTime = data.speedingTime;
            player.stuntingTime = data.stuntingTime;
            player.driftingTime = data.driftingTime;
            player.timeForGarage = data.timeForGarage;
            player.vehicleSaveName = data.vehicleSaveName;
            player.playerName = data.playerName;
            player.playerColor = data.playerColor;
            player.scoreMultiplier = data.scoreMultiplier;
            player.damageMP = data.damageMP;
            player.felonyMultiplier = data.felonyMultiplier;
            player.bustingMP = data.bustingMP;

            // If player is busted, disable control
            if (data.busted)
            {
                player.busted = true;
                RCCP.SetControl(player.CarController, false);
            }

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog($"CCDS Gameplay Manager: Restored player state - Health: {player.health}, Felony: {player.felony}, Score: {player.Score}");
            }
        }

        private IEnumerator RestoreVelocityAfterDelay(PlayerStateData data, float delay)
        {
            // Checks before waiting and again after, because the vehicle can be destroyed during
            // the wait, for example by another transition.
            if (data == null || player == null || player.CarController == null || player.CarController.Rigid == null)
                yield break;

            // Waits for one physics step and then the extra delay, so the new rigidbody has been
            // simulated at least once before its velocity is overwritten.
            yield return new WaitForFixedUpdate();
            yield return new WaitForSeconds(delay);

            if (player == null || player.CarController == null || player.CarController.Rigid == null)
                yield break;

            player.CarController.Rigid.linearVelocity = data.velocity;
            player.CarController.Rigid.angularVelocity = data.angularVelocity;
            // The caller set this flag before restoring the state so that re-enabling the vehicle
            // does not zero its motion. It is cleared only here, once the saved velocity has been
            // applied.
            player.skipVelocityResetOnEnable = false;

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog($"CCDS Gameplay Manager: Restored vehicle velocity - Linear: {data.velocity.magnitude:F2} m/s, Angular: {data.angularVelocity.magnitude:F2} rad/s");
            }
        }

        /// <summary>
        /// Converts a single-player session into a networked one. It saves the state, destroys the
        /// local vehicle, waits for the room to be ready, reserves a validated position, spawns the
        /// network vehicle there and restores the saved state. The guard flag is cleared only at
        /// the end, so a second room join during the wait does nothing.
        /// </summary>
        private IEnumerator TransitionToMultiplayer()
        {
            if (isTransitioningToMultiplayer)
                yield break;

            isTransitioningToMultiplayer = true;

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog("CCDS Gameplay Manager: Transitioning to multiplayer...");
            }

            // Saved before the destroy, since the snapshot reads the live vehicle's transform and
            // rigidbody.
            PlayerStateData savedState = SavePlayerState();
            
            if (player != null)
            {
                if (CCDS_Settings.Instance.enableDebugMessages)
                {
                    CCDS.DebugLog("CCDS Gameplay Manager: Destroying single-player vehicle...");
                }
                
                if (player.CarController != null)
                {
                    // Deregistered from RCCP before the destroy, so RCCP no longer treats a
                    // destroyed vehicle as the player's vehicle.
                    RCCP.DeRegisterPlayerVehicle();
                }

                Destroy(player.gameObject);
                player = null;
            }

            // The local registries are emptied because the player list is rebuilt from
            // registration RPCs once the network vehicle exists.
            allPlayers.Clear();
            playersByActorNumber.Clear();
            nextSpawnPointIndex = 0;

            // Destroy is deferred to the end of the frame, so yielding one frame ensures the old
            // vehicle is gone before positions are checked.
            yield return null;

            // Polls every 0.1 seconds with no timeout, so the coroutine and its guard flag stay
            // active until the room is joined and the client is ready.
            while (!PhotonNetwork.InRoom || !PhotonNetwork.IsConnectedAndReady)
            {
                yield return new WaitForSeconds(0.1f);
            }

            yield return new WaitForSeconds(0.5f);

            // Without a snapshot the spawn target falls back to the world origin.
            // SpawnNetworkPlayer treats Vector3.zero as the default value and picks a spawn point
            // instead.
            Vector3 spawnPos = savedState != null ? savedState.position : Vector3.zero;
            Quaternion spawnRot = savedState != null ? savedState.rotation : Quaternion.identity;

            // The validated position excludes this client's own reservation, so a re-reservation
            // does not collide with itself.
            Vector3 validatedPos = ValidateSpawnPosition(spawnPos);

            if (PhotonViewComp != null && PhotonNetwork.IsConnectedAndReady && PhotonNetwork.LocalPlayer != null)
            {
                int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
                // The reservation is sent AllBuffered for other and future clients and is also
                // written locally at once, so the local dictionary is correct without waiting for
                // the RPC loopback.
                PhotonViewComp.RPC("RPC_ReserveSpawnPosition", RpcTarget.AllBuffered, actorNumber, validatedPos);
                playerSpawnPositions[actorNumber] = validatedPos;

                if (CCDS_Settings.Instance.enableDebugMessages)
                {
                    CCDS.DebugLog($"CCDS Gameplay Manager: Reserved validated spawn position at {validatedPos} for actor {actorNumber}");
                }
            }

            yield return new WaitForSeconds(0.1f);

            // The network spawn adds its own actor-based delay and validates the position again
            // before instantiating.
            yield return StartCoroutine(SpawnNetworkPlayerWithDelay(validatedPos, spawnRot));

            yield return null;

            // The flag is raised before the restore so that enabling the vehicle keeps its motion,
            // and the velocity is applied 0.15 seconds later by the delayed coroutine.
            if (player != null && savedState != null)
            {
                player.skipVelocityResetOnEnable = true;
                RestorePlayerState(savedState);
                StartCoroutine(RestoreVelocityAfterDelay(savedState, 0.15f));
            }

            isTransitioningToMultiplayer = false;

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog("CCDS Gameplay Manager: Transition to multiplayer complete!");
            }
        }

        /// <summary>
        /// The reverse of the multiplayer transition. It saves the state, drops reservations, tears
        /// down the network vehicle, spawns a local one at spawnPoint, then moves it to the saved
        /// pose and restores the state.
        /// </summary>
        private IEnumerator TransitionToSinglePlayer()
        {
            if (isTransitioningToSinglePlayer)
                yield break;

            isTransitioningToSinglePlayer = true;

            PlayerStateData savedState = SavePlayerState();

            // Sends a clear for this actor when still in a room and then empties the whole local
            // reservation dictionary, since reservations mean nothing outside a room.
            ClearLocalSpawnReservation(true);

            // Only a network vehicle is torn down here. A local vehicle that still exists is
            // destroyed by SpawnPlayer, which logs an error when it finds one.
            if (player != null && hasNetworkVehicle)
            {
                if (player.CarController != null)
                {
                    RCCP.DeRegisterPlayerVehicle();
                }

                // PhotonNetwork.Destroy is used only on a vehicle this client owns. Any other
                // vehicle is removed with a plain local Destroy.
                if (player.TryGetComponent<PhotonView>(out PhotonView photonView) && photonView.IsMine)
                {
                    PhotonNetwork.Destroy(player.gameObject);
                }
                else
                {
                    Destroy(player.gameObject);
                }

                player = null;
                hasNetworkVehicle = false;
            }

            allPlayers.Clear();
            playersByActorNumber.Clear();

            yield return null;

            SpawnPlayer();

            yield return null;

            if (player != null && player.CarController != null && savedState != null)
            {
                player.skipVelocityResetOnEnable = true;
                // SpawnPlayer always spawns at spawnPoint, so the new vehicle is transported to
                // the saved position and rotation before the state and velocity are restored.
                RCCP.Transport(player.CarController, savedState.position, savedState.rotation);
                RestorePlayerState(savedState);
                StartCoroutine(RestoreVelocityAfterDelay(savedState, 0.1f));
            }

            isTransitioningToSinglePlayer = false;
        }

        private IEnumerator SpawnNetworkPlayerWithDelay(Vector3 customPos = default, Quaternion customRot = default)
        {
            // Exits with an error instead of waiting when the client is not in a room, so callers
            // must reach a ready room first.
            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            {
                CCDS.DebugLogError("CCDS Gameplay Manager: Cannot spawn network player - not connected or not in a room!");
                yield break;
            }

            int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            const float baseSpawnDelay = 1.0f;
            // Falls back to a divisor of 4 when no multiplayer spawn points are set, so the
            // stagger still cycles through four slots.
            int spawnPointsCount = (multiplayerSpawnPoints != null && multiplayerSpawnPoints.Length > 0) ? multiplayerSpawnPoints.Length : 4;
            // Example: with 4 spawn points, actor 1 waits 1.0 second, actor 2 waits 1.3 seconds
            // and actor 6 gets (5 % 4) × 0.3 = 0.3, for 1.3 seconds in total. Players who join
            // together then spawn at different moments and can see each other's reservations.
            float actorBasedStagger = ((actorNumber - 1) % spawnPointsCount) * 0.3f;
            float totalDelay = baseSpawnDelay + actorBasedStagger;

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog($"CCDS Gameplay Manager: Spawning with {totalDelay}s delay (base: {baseSpawnDelay}s, stagger: {actorBasedStagger}s)");
            }

            yield return new WaitForSeconds(totalDelay);
            
            // Waits for the end of the frame after the delay, so the spawn happens after that
            // frame's rendering and updates.
            yield return new WaitForEndOfFrame();
            
            SpawnNetworkPlayer(customPos, customRot);
            
            if (CCDS_NetworkManager.Instance != null)
            {
                // The network manager's message queue is resumed only after the vehicle exists, so
                // queued messages find a spawned player.
                CCDS_NetworkManager.Instance.ResumeMessageQueue();
            }
        }

        public void SpawnNetworkPlayer(Vector3 customPos = default, Quaternion customRot = default)
        {
            // Also callable directly, so it repeats the room check instead of relying on the
            // delayed wrapper.
            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            {
                CCDS.DebugLogError("CCDS Gameplay Manager: Cannot spawn network player - not connected or not in a room!");
                return;
            }

            Vector3 pos;
            // Default values act as sentinels: an all-zero position means no requested position,
            // and a default rotation becomes identity.
            Quaternion rot = (customRot != default) ? customRot : Quaternion.identity;

            if (customPos != default)
            {
                // A requested position still goes through validation and may be moved away from
                // other players or reservations.
                pos = ValidateSpawnPosition(customPos);
            }
            else
            {
                if (multiplayerSpawnPoints != null && multiplayerSpawnPoints.Length > 0)
                {
                    // The spawn point helper also broadcasts a reservation for the chosen
                    // position, which the other branches do not.
                    pos = GetMultiplayerSpawnPoint(out rot);
                }
                else if (spawnPoint != null)
                {
                    pos = spawnPoint.transform.position;
                    rot = spawnPoint.transform.rotation;
                }
                else
                {
                    // With neither multiplayer points nor a single-player point, the vehicle
                    // appears 2 metres above the world origin.
                    pos = Vector3.up * 2f;
                }
            }

            RCCP_CarController vehiclePrefab = GetValidatedVehiclePrefab();
            
            if (vehiclePrefab == null)
            {
                CCDS.DebugLogError("CCDS Gameplay Manager: Cannot spawn network player - no valid vehicle prefab!");
                return;
            }

            // PUN loads the prefab by resource path, so a prefab must exist under a Resources
            // folder at "Player Vehicles/" followed by the vehicle prefab's name, or instantiation
            // fails.
            GameObject networkVehicle = PhotonNetwork.Instantiate("Player Vehicles/" + vehiclePrefab.name, pos, rot, 0);
            networkVehicle.TryGetComponent<CCDS_Player>(out player);
            hasNetworkVehicle = true;
            
            // Marks the vehicle as local and replaces playerName with the Photon nickname of the
            // view owner.
            SetupNetworkPlayer(player, true);

            if (player.TryGetComponent<PhotonView>(out PhotonView playerPhotonView) && PhotonViewComp != null)
            {
                // The buffered RPC makes every client, including later joiners, map this actor
                // number to the vehicle. Without a PhotonView on the vehicle, or without a view on
                // the manager, the registration stays local only.
                PhotonViewComp.RPC("RPC_RegisterPlayer", RpcTarget.AllBuffered, playerPhotonView.ViewID, PhotonNetwork.LocalPlayer.ActorNumber);
            }
            else
            {
                RegisterPlayer(player, PhotonNetwork.LocalPlayer.ActorNumber);
            }
            
            if (player.CarController != null)
            {
                // Control is granted at once, and the countdown's state change in Update takes it
                // away again while the countdown runs.
                player.SetControlWithLock(true);
                RCCP.RegisterPlayerVehicle(player.CarController, true, true);
                
                if (player.CarController.Lights != null)
                    player.CarController.Lights.lowBeamHeadlights = !isDay;
                
                if (player.CarController.Customizer != null)
                {
                    player.CarController.Customizer.Load();
                    player.CarController.Customizer.Initialize();
                }
            }
            
            // Publishes custom properties immediately, so remote scoreboards have values before
            // the first timer-driven sync.
            SyncPlayerData();
            
            CCDS_Events.Event_OnLocalPlayerSpawned(player);

            ShowDrivingControlsTutorial();
        }

        /// <summary>
        /// Picks the spawn point farthest from every occupied position. When even that point is
        /// closer than minSafeSpawnDistance to someone, it applies a random ring offset. It
        /// finishes by reserving the chosen position for this actor.
        /// </summary>
        private Vector3 GetMultiplayerSpawnPoint(out Quaternion rotation)
        {
            Vector3 spawnPos = Vector3.up * 2f;
            rotation = Quaternion.identity;

            if (multiplayerSpawnPoints != null && multiplayerSpawnPoints.Length > 0)
            {
                float maxNearestDistance;
                CCDS_SpawnPoint bestSpawn = FindBestSpawnPoint(out maxNearestDistance);
                
                if (bestSpawn != null)
                {
                    spawnPos = bestSpawn.transform.position;
                    rotation = bestSpawn.transform.rotation;
                    
                    if (maxNearestDistance < minSafeSpawnDistance)
                    {
                        // Example: with minSafeSpawnDistance 1, the vehicle lands 1 to 6 metres
                        // from the best point, in a direction whose path from the point is checked
                        // for obstacles.
                        spawnPos = GetRandomOffsetPosition(spawnPos, minSafeSpawnDistance, minSafeSpawnDistance + 5f);
                        CCDS.DebugLogWarning($"CCDS Gameplay Manager: All spawn points occupied within {minSafeSpawnDistance}m. Applying random offset to prevent player stacking. Final position: {spawnPos}");
                    }
                }
                else if (multiplayerSpawnPoints.Length > 0)
                {
                    CCDS_SpawnPoint fallbackSpawn = multiplayerSpawnPoints[nextSpawnPointIndex % multiplayerSpawnPoints.Length];
                    Vector3 fallbackPos = fallbackSpawn.transform.position;
                    Quaternion fallbackRot = fallbackSpawn.transform.rotation;
                    nextSpawnPointIndex++;
                    
                    fallbackPos = ValidateSpawnPosition(fallbackPos);
                    spawnPos = fallbackPos;
                    rotation = fallbackRot;
                }
            }
            else if (spawnPoint != null)
            {
                Vector3 defaultPos = spawnPoint.transform.position;
                rotation = spawnPoint.transform.rotation;
                // Example: actor 3 with a safe distance of 1 spawns 3 metres along world right
                // from the single-player point. Actors therefore line up without overlapping.
                float offsetDistance = PhotonNetwork.LocalPlayer.ActorNumber * minSafeSpawnDistance;
                spawnPos = defaultPos + (Vector3.right * offsetDistance);
            }

            if (PhotonViewComp != null && PhotonNetwork.IsConnectedAndReady && PhotonNetwork.LocalPlayer != null)
            {
                int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
                PhotonViewComp.RPC("RPC_ReserveSpawnPosition", RpcTarget.AllBuffered, actorNumber, spawnPos);
                playerSpawnPositions[actorNumber] = spawnPos;
            }

            return spawnPos;
        }

        /// <summary>
        /// Maximin search. For each non-null point it takes the distance to its nearest occupied
        /// position and keeps the point whose nearest distance is largest. The output parameter
        /// receives that distance, or -1 when every point is null.
        /// </summary>
        private CCDS_SpawnPoint FindBestSpawnPoint(out float distanceToNearestPlayer)
        {
            distanceToNearestPlayer = float.MaxValue;

            if (multiplayerSpawnPoints == null || multiplayerSpawnPoints.Length == 0)
                return null;

            CCDS_SpawnPoint bestSpawn = null;
            float bestDistance = -1f;

            // Occupied positions are gathered once per call, so all points are scored against the
            // same snapshot of vehicles and reservations.
            List<Vector3> occupiedPositions = GetOccupiedSpawnPositions();

            for (int i = 0; i < multiplayerSpawnPoints.Length; i++)
            {
                if (multiplayerSpawnPoints[i] == null)
                    continue;

                Vector3 spawnPos = multiplayerSpawnPoints[i].transform.position;
                float nearestPlayerDistance = float.MaxValue;

                for (int j = 0; j < occupiedPositions.Count; j++)
                {
                    float dist = Vector3.Distance(spawnPos, occupiedPositions[j]);
                    if (dist < nearestPlayerDistance)
                    {
                        nearestPlayerDistance = dist;
                    }
                }

                // The comparison is strict, so among equal scores the earliest point wins. With
                // nobody present every point scores float.MaxValue, and the first non-null point
                // is chosen.
                if (nearestPlayerDistance > bestDistance)
                {
                    bestDistance = nearestPlayerDistance;
                    bestSpawn = multiplayerSpawnPoints[i];
                }
            }

            distanceToNearestPlayer = bestDistance;
            return bestSpawn;
        }

        /// <summary>
        /// Samples points on a horizontal ring around basePosition and returns the first one whose
        /// path from the base is clear. If all attempts are blocked it returns the last point tried
        /// anyway, so the caller always gets a position. The height is never changed.
        /// </summary>
        private Vector3 GetRandomOffsetPosition(Vector3 basePosition, float minRadius, float maxRadius, int maxAttempts = 12)
        {
            Vector3 bestPosition = basePosition;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                float angle;
                // The first eight attempts fan out at 45-degree steps with up to 10 degrees of
                // jitter, so every compass direction is tried once before the remaining attempts
                // use fully random angles.
                if (attempt < 8)
                {
                    angle = (attempt * 45f) + Random.Range(-10f, 10f);
                }
                else
                {
                    angle = Random.Range(0f, 360f);
                }

                // The radius is uniform between the two bounds. Example: bounds 3 and 8 give a
                // point 3 to 8 metres out.
                float randomRadius = Random.Range(minRadius, maxRadius);

                float angleRad = angle * Mathf.Deg2Rad;
                float offsetX = Mathf.Cos(angleRad) * randomRadius;
                float offsetZ = Mathf.Sin(angleRad) * randomRadius;

                Vector3 offsetPos = basePosition + new Vector3(offsetX, 0, offsetZ);
                bestPosition = offsetPos;

                if (IsSpawnPathClear(basePosition, offsetPos))
                {
                    return offsetPos;
                }
            }

            return bestPosition;
        }

        private bool IsSpawnPathClear(Vector3 fromPos, Vector3 toPos)
        {
            Vector3 diff = toPos - fromPos;
            Vector3 horizontalDir = new Vector3(diff.x, 0, diff.z);
            float horizontalDist = horizontalDir.magnitude;

            // Targets within 0.1 metres horizontally count as clear, which also avoids normalizing
            // a near-zero vector.
            if (horizontalDist < 0.1f)
            {
                return true;
            }

            horizontalDir.Normalize();

            // The ray starts half a metre above the base and runs horizontally for exactly the
            // distance to the target, so obstacles beyond the target do not matter.
            if (Physics.Raycast(new Vector3(fromPos.x, fromPos.y + 0.5f, fromPos.z), horizontalDir, out RaycastHit hit, horizontalDist))
            {
                // Trigger colliders and colliders belonging to any player vehicle do not block.
                // Only solid scene geometry rejects the candidate.
                if (!hit.collider.isTrigger && hit.collider.GetComponentInParent<CCDS_Player>() == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Combines the positions of every CCDS_Player found in the scene with every reservation
        /// except this client's own. This lets a respawning player reuse its reserved spot while
        /// still avoiding spots that others have reserved but not yet filled.
        /// </summary>
        private List<Vector3> GetOccupiedSpawnPositions()
        {
            List<Vector3> occupied = new List<Vector3>();

            // FindObjectsByType skips inactive objects by default, so disabled vehicles do not
            // block spawns.
            CCDS_Player[] currentPlayers = FindObjectsByType<CCDS_Player>();
            for (int i = 0; i < currentPlayers.Length; i++)
            {
                if (currentPlayers[i] != null && currentPlayers[i].transform != null)
                {
                    occupied.Add(currentPlayers[i].transform.position);
                }
            }

            foreach (var kvp in playerSpawnPositions)
            {
                if (PhotonNetwork.LocalPlayer == null || kvp.Key != PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    occupied.Add(kvp.Value);
                }
            }

            return occupied;
        }

        /// <summary>
        /// Accepts desiredPos if it keeps the required distance from every occupied position, and
        /// otherwise tries three fallbacks in turn. Example: with minSafeSpawnDistance 1 and the
        /// default buffer of 2, the required distance is 3 metres.
        /// </summary>
        private Vector3 ValidateSpawnPosition(Vector3 desiredPos, float safetyBuffer = 2.0f)
        {
            float minDistance = minSafeSpawnDistance + safetyBuffer;

            List<Vector3> occupiedPositions = GetOccupiedSpawnPositions();

            bool isTooClose = false;
            float minFoundDistance = float.MaxValue;

            for (int i = 0; i < occupiedPositions.Count; i++)
            {
                float distance = Vector3.Distance(desiredPos, occupiedPositions[i]);
                if (distance < minFoundDistance)
                {
                    minFoundDistance = distance;
                }

                // Stops at the first position that is too close, so the logged nearest distance
                // only covers positions checked up to that point.
                if (distance < minDistance)
                {
                    isTooClose = true;
                    break;
                }
            }

            if (!isTooClose)
            {
                if (CCDS_Settings.Instance.enableDebugMessages)
                {
                    CCDS.DebugLog($"CCDS Gameplay Manager: Spawn position validated - distance to nearest player: {minFoundDistance:F2}m");
                }
                return desiredPos;
            }

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog($"CCDS Gameplay Manager: Desired spawn position too close to other players ({minFoundDistance:F2}m). Attempting offset...");
            }

            // Up to 10 rounds of ring sampling 3 to 8 metres out in the example. Each candidate is
            // rechecked against every occupied position, because the ring keeps distance only from
            // desiredPos and not from the other vehicles.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Vector3 offsetPos = GetRandomOffsetPosition(desiredPos, minDistance, minDistance + 5f);
                
                bool offsetValid = true;
                for (int i = 0; i < occupiedPositions.Count; i++)
                {
                    if (Vector3.Distance(offsetPos, occupiedPositions[i]) < minDistance)
                    {
                        offsetValid = false;
                        break;
                    }
                }

                if (offsetValid)
                {
                    if (CCDS_Settings.Instance.enableDebugMessages)
                    {
                        CCDS.DebugLog($"CCDS Gameplay Manager: Found safe offset position after {attempt + 1} attempts.");
                    }
                    return offsetPos;
                }
            }

            if (multiplayerSpawnPoints != null && multiplayerSpawnPoints.Length > 0)
            {
                if (CCDS_Settings.Instance.enableDebugMessages)
                {
                    CCDS.DebugLog("CCDS Gameplay Manager: Random offsets failed. Using spawn point system as fallback...");
                }

                float fallbackMaxNearestDistance;
                CCDS_SpawnPoint bestSpawn = FindBestSpawnPoint(out fallbackMaxNearestDistance);
                if (bestSpawn != null)
                {
                    Vector3 fallbackPos = bestSpawn.transform.position;

                    // The best spawn point is used as is only when it clears the full required
                    // distance. Otherwise it is offset once more, without rechecking the result.
                    if (fallbackMaxNearestDistance < minDistance)
                    {
                        fallbackPos = GetRandomOffsetPosition(fallbackPos, minDistance, minDistance + 5f);
                    }

                    return fallbackPos;
                }
            }

            CCDS.DebugLogWarning("CCDS Gameplay Manager: All spawn validation attempts failed. Using large random offset as last resort.");
            // Last resort: a ring 8 to 13 metres out in the example, returned without a distance
            // check, so the spawn always completes.
            return GetRandomOffsetPosition(desiredPos, minDistance + 5f, minDistance + 10f);
        }

        /// <summary>
        /// Returns a usable index into the player vehicle list and persists any correction.
        /// Example: with 5 vehicles, a saved index of 7 becomes 0 and is saved. A null slot is
        /// replaced by the first non-null one. With no registry, an empty list or no valid entries
        /// it returns 0 without saving.
        /// </summary>
        private int ValidateVehicleIndex(int index)
        {
            if (CCDS_PlayerVehicles.Instance == null)
            {
                CCDS.DebugLogError("CCDS Gameplay Manager: CCDS_PlayerVehicles.Instance is null! Cannot validate vehicle index.");
                return 0;
            }

            if (CCDS_PlayerVehicles.Instance.playerVehicles == null || CCDS_PlayerVehicles.Instance.playerVehicles.Length == 0)
            {
                CCDS.DebugLogError("CCDS Gameplay Manager: playerVehicles array is null or empty! Cannot spawn vehicle.");
                return 0;
            }

            int maxIndex = CCDS_PlayerVehicles.Instance.playerVehicles.Length - 1;

            if (index < 0 || index > maxIndex)
            {
                CCDS.DebugLogWarning($"CCDS Gameplay Manager: Vehicle index {index} is out of range (0-{maxIndex}). This may indicate corrupted save data or a vehicle list change. Resetting to index 0.");
                CCDS.SetVehicle(0);
                return 0;
            }

            if (CCDS_PlayerVehicles.Instance.playerVehicles[index] == null || CCDS_PlayerVehicles.Instance.playerVehicles[index].vehicle == null)
            {
                CCDS.DebugLogWarning($"CCDS Gameplay Manager: Vehicle at index {index} is null. Finding first valid vehicle...");
                for (int i = 0; i < CCDS_PlayerVehicles.Instance.playerVehicles.Length; i++)
                {
                    if (CCDS_PlayerVehicles.Instance.playerVehicles[i] != null && CCDS_PlayerVehicles.Instance.playerVehicles[i].vehicle != null)
                    {
                        CCDS.SetVehicle(i);
                        return i;
                    }
                }

                CCDS.DebugLogError("CCDS Gameplay Manager: No valid vehicles found in playerVehicles array!");
                return 0;
            }

            return index;
        }

        private RCCP_CarController GetValidatedVehiclePrefab()
        {
            // Validated again at every spawn rather than only in Awake, so a vehicle list that
            // changed or a slot that became empty is caught before instantiation.
            int validatedIndex = ValidateVehicleIndex(lastSelectedVehicleIndex);
            lastSelectedVehicleIndex = validatedIndex;

            if (CCDS_PlayerVehicles.Instance == null || 
                CCDS_PlayerVehicles.Instance.playerVehicles == null || 
                CCDS_PlayerVehicles.Instance.playerVehicles.Length == 0)
            {
                return null;
            }

            // When no entry is valid this returns the vehicle of entry 0, which can be null. Both
            // spawn methods check for null before using it.
            return CCDS_PlayerVehicles.Instance.playerVehicles[validatedIndex].vehicle;
        }

        private void SetupNetworkPlayer(CCDS_Player playerToSetup, bool isLocal)
        {
            if (playerToSetup == null)
                return;

            playerToSetup.isLocalPlayer = isLocal;

            // The Photon nickname of the view's owner overwrites playerName, so networked vehicles
            // show room nicknames instead of saved names.
            if (PhotonNetwork.IsConnectedAndReady && playerToSetup.TryGetComponent<PhotonView>(out PhotonView view))
            {
                if (view.Owner != null)
                {
                    playerToSetup.playerName = view.Owner.NickName;
                }
            }
        }

        /// <summary>
        /// Publishes the local player's state as Photon custom properties under fixed string keys.
        /// GetPlayerStats and other readers depend on these exact key names, so renaming one breaks
        /// them.
        /// </summary>
        public void SyncPlayerData()
        {
            if (!PhotonNetwork.IsConnectedAndReady || player == null)
                return;

            ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
            
            props["vehicleIndex"] = lastSelectedVehicleIndex;
            // Null names are replaced before being stored: the vehicle name with an empty string,
            // the player name with the Photon nickname. An empty, non-null player name is sent as
            // it is.
            props["vehicleName"] = player.vehicleSaveName ?? "";
            props["playerName"] = player.playerName ?? PhotonNetwork.LocalPlayer.NickName;
            // Stored as an RGB hex string without alpha, so remote readers must parse it back and
            // will always see an opaque colour.
            props["playerColor"] = ColorUtility.ToHtmlStringRGB(player.playerColor);
            
            props["score_speed"] = player.score_Speed;
            props["score_drift"] = player.score_Drift;
            props["score_stunt"] = player.score_Stunt;
            // The total is sent alongside the three parts, so readers need not add them up.
            props["totalScore"] = player.Score;
            
            props["health"] = player.health;
            props["isAlive"] = player.IsAlive;
            props["isWrecked"] = player.health <= 0f;
            
            props["felony"] = player.felony;
            props["busting"] = player.busting;
            props["isBusted"] = player.busted;
            props["policeNearby"] = player.policeNearby;
            props["inPursuit"] = player.inPursue;
            props["policeFine"] = player.policeFineMoney;
            
            props["onMission"] = player.OnMission;
            props["canControl"] = player.CanControl;
            
            props["scoreMultiplier"] = player.scoreMultiplier;
            props["damageMultiplier"] = player.damageMP;
            props["felonyMultiplier"] = player.felonyMultiplier;
            
            // These three flags are true whenever the matching activity timer is above zero, so
            // remote clients only see whether the activity is happening, not its duration.
            props["isSpeeding"] = player.speedingTime > 0;
            props["isDrifting"] = player.driftingTime > 0;
            props["isStunting"] = player.stuntingTime > 0;

            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            
            // The snapshot is taken after the send, so NeedsImmediateSync measures drift from the
            // values other clients last received.
            lastSyncedHealth = player.health;
            lastSyncedScore = player.Score;
            lastSyncedFelony = player.felony;
            lastSyncedBusted = player.busted;
            lastSyncedAlive = player.IsAlive;
        }

        /// <summary>
        /// Returns true when health, score or felony has moved by at least its threshold since the
        /// last sync, or when the busted or alive flags differ. Example: score 950 at the last sync
        /// and 1,060 now gives a difference of 110, which reaches the threshold of 100.
        /// </summary>
        private bool NeedsImmediateSync()
        {
            if (player == null)
                return false;

            float currentHealth = player.health;
            float currentScore = player.Score;
            float currentFelony = player.felony;
            bool currentBusted = player.busted;
            bool currentAlive = player.IsAlive;

            if (Mathf.Abs(currentHealth - lastSyncedHealth) >= HEALTH_SYNC_THRESHOLD)
                return true;

            if (Mathf.Abs(currentScore - lastSyncedScore) >= SCORE_SYNC_THRESHOLD)
                return true;

            if (Mathf.Abs(currentFelony - lastSyncedFelony) >= FELONY_SYNC_THRESHOLD)
                return true;

            if (currentBusted != lastSyncedBusted)
                return true;

            if (currentAlive != lastSyncedAlive)
                return true;

            return false;
        }

        /// <summary>
        /// Does nothing in single player, because there is no room to publish to.
        /// </summary>
        public void ForceNetworkSync()
        {
            if (hasNetworkVehicle)
            {
                SyncPlayerData();
            }
        }

        /// <summary>
        /// Waits, clears this actor's reservation everywhere, removes the current vehicle through
        /// Photon and then spawns a new network vehicle. The one-frame yield lets the destroy
        /// finish first, and no position is passed, so the spawn-point logic chooses the location.
        /// </summary>
        private IEnumerator RespawnPlayerAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            
            if (PhotonViewComp != null && PhotonNetwork.IsConnectedAndReady)
            {
                int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
                PhotonViewComp.RPC("RPC_ClearSpawnPosition", RpcTarget.AllBuffered, actorNumber);
            }
            
            if (player != null)
            {
                if (player.CarController != null)
                {
                    RCCP.DeRegisterPlayerVehicle();
                }

                // Uses PhotonNetwork.Destroy so the removal is replicated, which requires this
                // client to control the vehicle.
                PhotonNetwork.Destroy(player.gameObject);
                player = null;
            }

            yield return null;

            SpawnNetworkPlayer();
        }

        /// <summary>
        /// Offline, it simply empties the reservation dictionary. Online, it broadcasts a clear for
        /// this actor when sendRPC is set and the client is in a room, then empties the whole local
        /// dictionary, including other actors' reservations.
        /// </summary>
        private void ClearLocalSpawnReservation(bool sendRPC = true)
        {
            if (!PhotonNetwork.IsConnectedAndReady || PhotonNetwork.LocalPlayer == null)
            {
                playerSpawnPositions.Clear();
                if (CCDS_Settings.Instance.enableDebugMessages)
                {
                    CCDS.DebugLog("CCDS Gameplay Manager: Cleared local spawn positions (no network context)");
                }
                return;
            }

            int localActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;

            if (sendRPC && PhotonViewComp != null && PhotonNetwork.InRoom)
            {
                PhotonViewComp.RPC("RPC_ClearSpawnPosition", RpcTarget.AllBuffered, localActorNumber);
                if (CCDS_Settings.Instance.enableDebugMessages)
                {
                    CCDS.DebugLog($"CCDS Gameplay Manager: Sent RPC_ClearSpawnPosition for actor {localActorNumber}");
                }
            }

            if (playerSpawnPositions.ContainsKey(localActorNumber))
            {
                playerSpawnPositions.Remove(localActorNumber);
            }
            playerSpawnPositions.Clear();

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog("CCDS Gameplay Manager: Cleared all spawn position reservations");
            }
        }

        public void RegisterPlayer(CCDS_Player playerToRegister, int actorNumber)
        {
        // The list stays free of duplicates, while the dictionary is overwritten per actor.
        // Registering a new vehicle under the same actor number replaces the lookup but leaves the
        // old vehicle in the list until it is removed.
        if (!allPlayers.Contains(playerToRegister))
            {
                allPlayers.Add(playerToRegister);
            }

            playersByActorNumber[actorNumber] = playerToRegister;
        }

        public void UnregisterPlayer(CCDS_Player playerToUnregister, int actorNumber)
        {
        // Removes the entry from the list and from the lookup separately, so a vehicle that was
        // registered under another actor number stays in the dictionary under that number.
        if (allPlayers.Contains(playerToUnregister))
            {
                allPlayers.Remove(playerToUnregister);
            }

            if (playersByActorNumber.ContainsKey(actorNumber))
            {
                playersByActorNumber.Remove(actorNumber);
            }
        }

        public CCDS_Player GetPlayerByActorNumber(int actorNumber)
        {
            // Returns null for unknown actors. A vehicle destroyed since its registration also
            // compares equal to null through Unity's equality check.
            if (playersByActorNumber.ContainsKey(actorNumber))
            {
                return playersByActorNumber[actorNumber];
            }
            return null;
        }

        /// <summary>
        /// Prunes the registries in three passes. It drops destroyed entries from the list, drops
        /// vehicles whose PhotonView has no owner and broadcasts their unregistration, and finally
        /// drops lookup entries whose vehicle was destroyed.
        /// </summary>
        private void CleanupDisconnectedPlayers()
        {
        // The loop runs backwards so that RemoveAt does not shift entries that have not been
        // checked yet. Example: with nulls at indices 1 and 2, removing 2 first leaves index 1 in
        // place.
        for (int i = allPlayers.Count - 1; i >= 0; i--)
            {
                if (allPlayers[i] == null)
                {
                    allPlayers.RemoveAt(i);
                }
            }

            List<CCDS_Player> playersToRemove = new List<CCDS_Player>();
            
            foreach (var player in allPlayers)
            {
                // Ownerless vehicles are collected first and removed afterwards, because
                // allPlayers cannot change while the foreach is running over it.
                if (player.TryGetComponent<PhotonView>(out PhotonView photonView))
                {
                    if (photonView.Owner == null)
                    {
                        playersToRemove.Add(player);
                    }
                }
            }

            foreach (var player in playersToRemove)
            {
                allPlayers.Remove(player);
                
                int actorNumberToRemove = -1;
                // A reverse lookup from vehicle to actor number, because the dictionary is keyed
                // the other way. Only the first matching key is removed.
                foreach (var kvp in playersByActorNumber)
                {
                    if (kvp.Value == player)
                    {
                        actorNumberToRemove = kvp.Key;
                        break;
                    }
                }

                if (actorNumberToRemove != -1)
                {
                    playersByActorNumber.Remove(actorNumberToRemove);

                    if (PhotonViewComp != null && PhotonNetwork.IsConnectedAndReady)
                    {
                        // Buffered, so later joiners also apply the removal and drop the actor's
                        // spawn reservation.
                        PhotonViewComp.RPC("RPC_UnregisterPlayer", RpcTarget.AllBuffered, actorNumberToRemove);
                    }
                }
            }

            // Keys are collected before removal for the same reason, since the dictionary cannot
            // change during enumeration.
            List<int> keysToRemove = new List<int>();
            foreach (var kvp in playersByActorNumber)
            {
                if (kvp.Value == null)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                playersByActorNumber.Remove(key);
            }
        }

        /// <summary>
        /// Applies the day or night flag to every vehicle known to both the RCCP and RTC scene
        /// managers: RCCP vehicles through their low beams, RTC vehicles through isNight. Start
        /// runs it once, after 1.5 seconds.
        /// </summary>
        private void CheckIsDay()
        {
            if (RCCP_Singleton<RCCP_SceneManager>.Instance != null)
            {
                if (RCCP_Singleton<RCCP_SceneManager>.Instance.allVehicles != null)
                {
                    List<RCCP_CarController> vehicles = RCCP_Singleton<RCCP_SceneManager>.Instance.allVehicles;
                    for (int i = 0; i < vehicles.Count; i++)
                    {
                        if (vehicles[i] != null && vehicles[i].Lights != null)
                        {
                            vehicles[i].Lights.lowBeamHeadlights = !isDay;
                        }
                    }
                }
            }

            if (RTC_Singleton<RTC_SceneManager>.Instance != null)
            {
                if (RTC_Singleton<RTC_SceneManager>.Instance.allVehicles != null)
                {
                    RTC_CarController[] vehicles = RTC_Singleton<RTC_SceneManager>.Instance.allVehicles;
                    for (int i = 0; i < vehicles.Length; i++)
                    {
                        if (vehicles[i] != null)
                        {
                            vehicles[i].isNight = !isDay;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs every second and converts the score gained since the last tick into money. Example:
        /// a baseline of 250 and a score of 430.7 add 180 money and make 430.7 the new baseline. A
        /// drop in score, such as a fresh vehicle starting at zero, produces a negative change.
        /// </summary>
        private void SaveMoneyInterval()
        {
            // Unity's implicit bool check also treats a destroyed vehicle as missing, so the
            // baseline is kept until a vehicle exists again.
            if (!player)
                return;

            if (oldScore != player.Score)
                CCDS.ChangeMoney((int)(player.Score - oldScore));

            oldScore = player.Score;
        }

        /// <summary>
        /// Applies game state changes, advances the gameplay clock and runs the network sync
        /// schedule, all in one frame loop.
        /// </summary>
        private void Update()
        {
            if (gameState_Old != gameState)
            {
                // Only Started grants control, while Stopped, Countdown and Paused remove it.
                // States outside these four change nothing about control but still raise the
                // event.
                switch (gameState)
                {
                    case CCDS_GameStates.GameState.Stopped:
                        SetAllPlayersControl(false);
                        break;
                    case CCDS_GameStates.GameState.Countdown:
                        SetAllPlayersControl(false);
                        break;
                    case CCDS_GameStates.GameState.Paused:
                        SetAllPlayersControl(false);
                        break;
                    case CCDS_GameStates.GameState.Started:
                        SetAllPlayersControl(true);
                        break;
                }

                CCDS_Events.Event_GameStateChanged(gameState);

            }

            gameState_Old = gameState;

            if (gameState == CCDS_GameStates.GameState.Started)
                timeSinceGameStart += Time.deltaTime;

            // Clamps the clock so an external negative value, such as one set in the inspector,
            // starts counting from zero.
            if (timeSinceGameStart < 0)
                timeSinceGameStart = 0;

            if (hasNetworkVehicle && player != null)
            {
                // A threshold crossing syncs at once and restarts the timer. Otherwise the timer
                // adds frame time and syncs each interval. Example: with the default interval of
                // 0.5 seconds at 60 frames per second, a quiet session sends about twice a second.
                if (NeedsImmediateSync())
                {
                    SyncPlayerData();
                    if (CCDS_Settings.Instance.enableDebugMessages)
                    {
                        CCDS.DebugLog($"CCDS Network Sync: Significant change detected - Score: {player.Score}, Health: {player.health}, Felony: {player.felony}");
                    }
                    networkSyncTimer = 0f;
                }
                else
                {
                    networkSyncTimer += Time.deltaTime;
                    if (networkSyncTimer >= networkSyncInterval)
                {
                    SyncPlayerData();
                        networkSyncTimer = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Only the local player's vehicle is affected. A request to enable control is refused
        /// while the vehicle is not alive, so a wrecked car stays disabled when the countdown ends.
        /// </summary>
        private void SetAllPlayersControl(bool canControl)
        {
            if (player && player.CarController)
            {
                if (canControl && !player.IsAlive)
                {
                    CCDS.DebugLog($"CCDS Gameplay Manager: Cannot enable control - player is wrecked (health: {player.health})");
                    return;
                }
                
                player.SetControlWithLock(canControl);
            }
        }

        /// <summary>
        /// Spawns the player car indicated by CCDS_PlayerVehicles.PlayerVehicle class given by index. 
        /// </summary>
        public void SpawnPlayer()
        {
            // An existing vehicle is destroyed before the new one spawns. Since Destroy is
            // deferred, both exist until the end of the frame.
            if (player)
            {
                CCDS.DebugLogError("Scene already includes player vehicle named " + player.name + ", Destroying it!");
                Destroy(player.gameObject);
            }

            if (spawnPoint == null)
            {
                // Creates a spawn point so the spawn can continue, placed 1.5 metres up and 15
                // metres forward from the origin. Reset uses the same placement.
                CCDS.DebugLogError("Spawn point couldn't found, creating it at vector3 zero. Be sure to create a spawn point and assign it in the CCDS_GameplayManager!");
                spawnPoint = new GameObject("CCDS_SpawnPoint").AddComponent<CCDS_SpawnPoint>();
                spawnPoint.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                spawnPoint.transform.position += Vector3.up * 1.5f;
                spawnPoint.transform.position += Vector3.forward * 15f;
            }

            RCCP_CarController vehiclePrefab = GetValidatedVehiclePrefab();
            if (vehiclePrefab == null)
            {
                CCDS.DebugLogError("CCDS Gameplay Manager: Cannot spawn player - no valid vehicle prefab!");
                return;
            }

            // SpawnRCC receives the prefab, the spawn point pose, the two RCCP flags and whether
            // the engine runs at start. It returns the controller whose CCDS_Player component
            // becomes the local player.
            RCCP_CarController carController = RCCP.SpawnRCC(vehiclePrefab, spawnPoint.transform.position, spawnPoint.transform.rotation, true, true, CCDS_Settings.Instance.startEngineAtStart);
            
            carController.TryGetComponent<CCDS_Player>(out player);

            if (player.CarController.Lights)
                player.CarController.Lights.lowBeamHeadlights = !isDay;
            else
                CCDS.DebugLogWarning("Lights couldn't found on this player vehicle named " + player.transform.name + ", please add lights component through the RCCP_CarController!");

            if (player.CarController.Customizer != null)
            {
                player.CarController.Customizer.Load();
                player.CarController.Customizer.Initialize();
            }
            else
                CCDS.DebugLogWarning("Customizer couldn't found on this player vehicle named " + player.transform.name + ", please add customizer component through the RCCP_CarController!");

            // In single player the list holds only the local vehicle, and the actor lookup is left
            // untouched.
            allPlayers.Clear();
            allPlayers.Add(player);
            
            player.isLocalPlayer = true;
            // The name comes from the save data, not from Photon, and hasNetworkVehicle turns off
            // the network sync paths.
            player.playerName = CCDS_SaveGameManager.saveData.playerName;
            hasNetworkVehicle = false;
            
            CCDS_Events.Event_OnLocalPlayerSpawned(player);

            ShowDrivingControlsTutorial();
        }

        /// <summary>
        /// Fallback to single player if multiplayer auto-start fails.
        /// </summary>
        public void FallbackToSingleplayer()
        {
            // Leaves the auto-start state and switches the network manager to single-player mode
            // before anything spawns.
            isAutoStartingMultiplayer = false;

            if (CCDS_NetworkManager.Instance)
                CCDS_NetworkManager.Instance.SetSinglePlayerMode();

            // An existing vehicle means a session is already running, so neither a second spawn
            // nor a second countdown is started.
            if (player)
            {
                return;
            }

            SpawnPlayer();
            
            if (player == null)
            {
                CCDS.DebugLogError("CCDS Gameplay Manager: Failed to spawn player in fallback!");
                return;
            }

            StartMission(countdownToStart);
            CCDS_UI_Informer.Instance.Info("Starting in singleplayer mode");
        }

        private void OnMultiplayerAutoStartCancelled()
        {
            if (CCDS_Settings.Instance.enableDebugMessages)
                CCDS.DebugLog("CCDS Gameplay Manager: User cancelled multiplayer auto-start. Falling back to singleplayer.");

            CCDS_UI_Informer.Instance.Info("Multiplayer cancelled. Starting in singleplayer mode.");
            FallbackToSingleplayer();
        }

        /// <summary>
        /// Starts the given missin.
        /// </summary>
        /// <param name="countDown"></param>
        public void StartMission(float countDown)
        {
            // Each call starts its own countdown coroutine, and a running one is not stopped
            // first.
            StartCoroutine(StartModeWithCountDown(countDown));
        }

        IEnumerator StartModeWithCountDown(float countDown)
        {
            // Resets master-side winner tracking, so finish times from a previous mission cannot
            // beat reports for the new one.
            earliestMissionFinishTime = double.MaxValue;
            missionWinnerActorNumber = -1;

            // Copies the mission's limit into timeLimit, or -1 for no limit. This reads
            // currentMission without a null check.
            if (currentMission.timeLimited)
                timeLimit = currentMission.time;
            else
                timeLimit = -1;

            gameState = CCDS_GameStates.GameState.Countdown;
            CCDS_Events.Event_OnMissionCountdownStarted();
            // Measured in scaled time, so the countdown pauses while the time scale is zero.
            yield return new WaitForSeconds(countDown);
            gameState = CCDS_GameStates.GameState.Started;
            CCDS_Events.Event_OnMissionStarted();
        }

        /// <summary>
        /// Completes the current mission and triggers rewards/notifications
        /// </summary>
        /// <param name="success">Whether the mission was successful or failed</param>
        public void MissionCompleted(bool success)
        {
            // Shows the result message and pays the reward on success, hides the mission, toggles
            // its linked objects, turns traffic back on, clears the time limit, raises the
            // completion event, syncs over the network and returns to the default mission, in that
            // order.
            if (currentMission == null)
            {
                CCDS.DebugLogWarning("MissionCompleted called but currentMission is null - player may have already exited mission.");
                return;
            }

            if (success)
            {
                // Messages are shown only when the mission text is not empty. The reward text is
                // appended only when the mission pays out.
                if (currentMission.missionCompletedInfo != "")
                {
                    if (currentMission.rewardPlayer)
                        CCDS_UI_Informer.Instance.Info(currentMission.missionCompletedInfo + "\nRewarded: $ " + currentMission.reward + "!", "Keep completing missions to earn more rewards.");
                    else
                        CCDS_UI_Informer.Instance.Info(currentMission.missionCompletedInfo, "Great job! Try more challenging missions for rewards.");
                }

                if (currentMission.rewardPlayer)
                    CCDS.ChangeMoney(currentMission.reward);
            }
            else
            {
                if (currentMission.missionFailedInfo != "")
                    CCDS_UI_Informer.Instance.Info(currentMission.missionFailedInfo, "Try again! Learn from your mistakes and improve.");
            }

            // In multiplayer, wait for everyone to reach this point before hiding the mission
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                // The mission object is passed in because currentMission is reset to the default
                // at the end of this method, before the delayed shutdown runs.
                StartCoroutine(SynchronizedMissionShutdown(currentMission));
            }
            else
            {
                currentMission.gameObject.SetActive(false);
            }

            if (currentMission.gameobjectsToEnable != null && currentMission.gameobjectsToEnable.Length > 0)
            {
                for (int i = 0; i < currentMission.gameobjectsToEnable.Length; i++)
                {
                    if (currentMission.gameobjectsToEnable[i] != null)
                    {
                        currentMission.gameobjectsToEnable[i].SetActive(true);
                    }
                }
            }

            if (currentMission.gameobjectsToDisable != null && currentMission.gameobjectsToDisable.Length > 0)
            {
                for (int i = 0; i < currentMission.gameobjectsToDisable.Length; i++)
                {
                    if (currentMission.gameobjectsToDisable[i] != null)
                    {
                        currentMission.gameobjectsToDisable[i].SetActive(false);
                    }
                }
            }

            // Traffic is switched back on for every completion, successful or not.
            CCDS.ToggleTrafficPermanently(true);

            timeLimit = -1;
            CCDS_Events.Event_OnMissionCompleted();

            if (hasNetworkVehicle)
            {
                ForceNetworkSync();
            }

            // Done last so that the event handlers and the sync above still see the finished
            // mission as current.
            currentMission = defaultMission;
        }

        /// <summary>
        /// Synchronized shutdown for missions to ensure all players reach the same state before cleanup
        /// </summary>
        private IEnumerator SynchronizedMissionShutdown(ACCDS_Mission mission)
        {
            // Brief delay to allow all players to process mission completion
            // This prevents race conditions where one player hides the mission while another is still in it
            yield return new WaitForSeconds(0.3f);
            
            // Additional safety check to ensure mission is still valid
            if (mission != null && mission.gameObject != null)
            {
                // The captured mission is deactivated even if another mission has become current
                // in the meantime.
                mission.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Checks if the local player should be in the given mission.
        /// Prevents non-participants from completing missions.
        /// </summary>
        private bool IsLocalPlayerInMission(ACCDS_Mission mission)
        {
            // Returns false for a null or inactive mission, and for a multiplayer mission whose
            // roster lacks the local vehicle. Every other case, including a null local player or a
            // null roster, counts as participating.
            if (mission == null)
                return false;

            if (!mission.gameObject.activeInHierarchy)
                return false;

            ACCDS_MultiplayerMissionBase multiplayerMission = mission as ACCDS_MultiplayerMissionBase;
            if (multiplayerMission != null && player != null && multiplayerMission.missionPlayers != null && !multiplayerMission.missionPlayers.Contains(player))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if the local player should be in the current mission.
        /// </summary>
        private bool IsLocalPlayerInMission()
        {
            // A convenience wrapper that checks against currentMission.
            return IsLocalPlayerInMission(currentMission);
        }

        /// <summary>
        /// Adds or subtracts time from the current mission's time limit.
        /// Syncs in multiplayer to both players.
        /// </summary>
        /// <param name="seconds">Seconds to add (positive) or remove (negative).</param>
        public void AddTime(int seconds)
        {
            // In a room, the master applies the change and pushes the new total to the others,
            // while any other client asks the master to apply it. Example: a non-master calling
            // AddTime(10) with 60 left gets 70 back from the master instead of adding locally, so
            // all clients agree on one value.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonViewComp != null)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    timeLimit += seconds;
                    PhotonViewComp.RPC("RPC_SyncTimeLimit", RpcTarget.Others, timeLimit);
                }
                else
                {
                    PhotonViewComp.RPC("RPC_RequestAddTime", RpcTarget.MasterClient, seconds);
                }
            }
            else
            {
                timeLimit += seconds;
            }
        }

        [PunRPC]
        private void RPC_RequestAddTime(int secondsToAdd)
        {
            // Only the master applies requests. Then it broadcasts to All, so the requester and
            // the master both receive the authoritative total.
            if (!PhotonNetwork.IsMasterClient) return;
            timeLimit += secondsToAdd;
            if (PhotonViewComp != null)
            {
                PhotonViewComp.RPC("RPC_SyncTimeLimit", RpcTarget.All, timeLimit);
            }
        }

        [PunRPC]
        private void RPC_SyncTimeLimit(float syncedTimeLimit)
        {
            // Overwrites rather than adds, so a repeated or late message cannot count the same
            // change twice.
            timeLimit = syncedTimeLimit;
        }

        /// <summary>
        /// Pay the fine for the given player.
        /// </summary>
        public void PayFineToBeFree()
        {
            if (player == null)
                return;

            // The fine is truncated to whole money before it is subtracted. Example: a fine of
            // 250.9 removes 250.
            CCDS.ChangeMoney(-(int)player.policeFineMoney);
            player.ReleaseFromBusted();
        }

        /// <summary>
        /// Updates multiplayer marker GameObjects based on multiplayer status.
        /// Enables markers in singleplayer, disables them in multiplayer.
        /// </summary>
        public void UpdateMultiplayerMarkers()
        {
            // Runs every second. Markers are shown when CCDS reports single player and hidden in
            // multiplayer.
            SetMultiplayerMarkersState(!CCDS.IsMultiplayer()); // if single player set markers state
        }

        /// <summary>
        /// Manually sets the state of all multiplayer markers in the scene.
        /// </summary>
        /// <param name="state">True to enable markers, false to disable them.</param>
        public void SetMultiplayerMarkersState(bool state)
        {
            // Searches once and then reuses the cached array, inactive markers included, until
            // OnDisable clears it.
            if (multiplayerMarkers == null)
            {
                multiplayerMarkers = FindObjectsByType<CCDS_Marker_Multiplayer>(FindObjectsInactive.Include);
            }

            if (multiplayerMarkers == null || multiplayerMarkers.Length == 0)
                return;

            for (int i = 0; i < multiplayerMarkers.Length; i++)
            {
                // Only markers whose own active flag differs from the target are toggled, so the
                // debug log lists real changes only.
                if (multiplayerMarkers[i] != null && multiplayerMarkers[i].gameObject.activeSelf != state)
                {
                    multiplayerMarkers[i].gameObject.SetActive(state);
                    if (CCDS_Settings.Instance.enableDebugMessages)
                    {
                        CCDS.DebugLog($"Multiplayer marker '{multiplayerMarkers[i].name}' set to: {state}");
                    }
                }
            }
        }

        /// <summary>
        /// Gets all multiplayer markers in the scene.
        /// </summary>
        /// <returns>Array of all CCDS_Marker_Multiplayer components found in the scene.</returns>
        public CCDS_Marker_Multiplayer[] GetAllMultiplayerMarkers()
        {
            // Searches again on every call without touching the cache, so it also returns markers
            // created after the cached search.
            return FindObjectsByType<CCDS_Marker_Multiplayer>(FindObjectsInactive.Include);
        }

        /// <summary>
        /// Gets the count of currently active multiplayer markers.
        /// </summary>
        /// <returns>Number of active multiplayer markers.</returns>
        public int GetActiveMultiplayerMarkerCount()
        {
            if (multiplayerMarkers == null)
            {
                multiplayerMarkers = FindObjectsByType<CCDS_Marker_Multiplayer>(FindObjectsInactive.Include);
            }

            if (multiplayerMarkers == null || multiplayerMarkers.Length == 0)
                return 0;

            int activeCount = 0;
            for (int i = 0; i < multiplayerMarkers.Length; i++)
            {
                // Counts the markers' own active flags, so a marker under an inactive parent still
                // counts as active.
                if (multiplayerMarkers[i] != null && multiplayerMarkers[i].gameObject.activeSelf)
                {
                    activeCount++;
                }
            }
            return activeCount;
        }

        /// <summary>
        /// Safely retrieves a custom property from a Photon player with type validation.
        /// </summary>
        /// <typeparam name="T">The expected type of the property value.</typeparam>
        /// <param name="player">The Photon player to get the property from.</param>
        /// <param name="propertyKey">The custom property key.</param>
        /// <param name="defaultValue">The default value to return if property doesn't exist or type mismatch.</param>
        /// <returns>The property value if valid, otherwise the default value.</returns>
        public static T GetPlayerProperty<T>(Photon.Realtime.Player player, string propertyKey, T defaultValue = default(T))
        {
            // Returns the default for a missing player, missing properties or a missing key.
            if (player == null || player.CustomProperties == null)
                return defaultValue;

            if (player.CustomProperties.TryGetValue(propertyKey, out object value))
            {
                try
                {
                    // A direct cast from object requires the stored type to match exactly.
                    // Example: vehicleIndex is stored as an int, so asking for a float throws, and
                    // the default is returned instead.
                    return (T)value;
                }
                catch (System.InvalidCastException ex)
                {
                    if (CCDS_Settings.Instance.enableDebugMessages)
                    {
                        CCDS.DebugLogWarning($"GetPlayerProperty: Failed to cast property '{propertyKey}' to type {typeof(T).Name}. Error: {ex.Message}");
                    }
                    return defaultValue;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Gets network player stats from custom properties with safe fallbacks.
        /// </summary>
        /// <param name="player">The Photon player to get stats from.</param>
        /// <returns>Structured player stats with safe defaults.</returns>
        public static CCDS_PlayerNetworkStats GetPlayerStats(Photon.Realtime.Player player)
        {
            // Each field falls back to a neutral value when its property is missing or of another
            // type: the nickname for the name, 100 health, zero score and felony, alive, not
            // busted, not on a mission, and vehicle 0.
            CCDS_PlayerNetworkStats stats = new CCDS_PlayerNetworkStats();

            if (player == null || player.CustomProperties == null)
                return stats;

            stats.playerName = GetPlayerProperty(player, "playerName", player.NickName);
            stats.totalScore = GetPlayerProperty(player, "totalScore", 0f);
            stats.health = GetPlayerProperty(player, "health", 100f);
            stats.felony = GetPlayerProperty(player, "felony", 0f);
            stats.isAlive = GetPlayerProperty(player, "isAlive", true);
            stats.isBusted = GetPlayerProperty(player, "isBusted", false);
            stats.onMission = GetPlayerProperty(player, "onMission", false);
            stats.vehicleIndex = GetPlayerProperty(player, "vehicleIndex", 0);

            return stats;
        }

        [PunRPC]
        private void RPC_ReserveSpawnPosition(int actorNumber, Vector3 spawnPosition)
        {
            // Overwrites any earlier reservation for the same actor, so each actor holds at most
            // one reserved position.
            playerSpawnPositions[actorNumber] = spawnPosition;
            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog($"CCDS Gameplay Manager: Player {actorNumber} reserved spawn position at {spawnPosition}");
            }
        }

        [PunRPC]
        private void RPC_ClearSpawnPosition(int actorNumber)
        {
            // Clearing an actor without a reservation does nothing, so repeated or buffered clears
            // are harmless.
            if (playerSpawnPositions.ContainsKey(actorNumber))
            {
                playerSpawnPositions.Remove(actorNumber);
                if (CCDS_Settings.Instance.enableDebugMessages)
                {
                    CCDS.DebugLog($"CCDS Gameplay Manager: Cleared spawn position for player {actorNumber}");
                }
            }
        }

        [PunRPC]
        private void RPC_RegisterPlayer(int photonViewID, int actorNumber)
        {
            // Resolves the vehicle by view ID on each client. If this client has not created that
            // view yet, the registration is skipped with a warning.
            PhotonView photonView = PhotonView.Find(photonViewID);
            if (photonView == null)
            {
                CCDS.DebugLogWarning($"CCDS Gameplay Manager: RPC_RegisterPlayer failed - PhotonView not found for ID {photonViewID}");
                return;
            }

            if (!photonView.TryGetComponent<CCDS_Player>(out CCDS_Player remotePlayer))
            {
                CCDS.DebugLogWarning($"CCDS Gameplay Manager: RPC_RegisterPlayer failed - CCDS_Player component not found on PhotonView {photonViewID}");
                return;
            }

            // IsMine makes the owning client mark the vehicle as local and every other client mark
            // it as remote, from the same buffered call.
            bool isLocal = photonView.IsMine;
            SetupNetworkPlayer(remotePlayer, isLocal);

            if (!allPlayers.Contains(remotePlayer))
            {
                allPlayers.Add(remotePlayer);
            }

            playersByActorNumber[actorNumber] = remotePlayer;

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog($"CCDS Gameplay Manager: Registered player {actorNumber} via RPC (isLocal: {isLocal}, nickname: {remotePlayer.playerName})");
            }
        }

        [PunRPC]
        private void RPC_UnregisterPlayer(int actorNumber)
        {
            // Removes the vehicle that is mapped to the actor from both registries, then also
            // drops any spawn reservation the actor still held.
            if (playersByActorNumber.ContainsKey(actorNumber))
            {
                CCDS_Player playerToRemove = playersByActorNumber[actorNumber];

                if (allPlayers.Contains(playerToRemove))
                {
                    allPlayers.Remove(playerToRemove);
                }

                playersByActorNumber.Remove(actorNumber);

                if (CCDS_Settings.Instance.enableDebugMessages)
                {
                    CCDS.DebugLog($"CCDS Gameplay Manager: Unregistered player {actorNumber} via RPC");
                }
            }

            if (playerSpawnPositions.ContainsKey(actorNumber))
            {
                playerSpawnPositions.Remove(actorNumber);
            }
        }

        /// <summary>
        /// Master client calls this when a race winner has been determined.
        /// </summary>
        public void SendMissionRPC_RaceCompleted(int winnerActorNumber, int missionViewID)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            // Sent to All, so the master runs the same completion as every other client.
            PhotonViewComp.RPC("RPC_Mission_RaceCompleted", RpcTarget.All, winnerActorNumber, missionViewID);
        }

        [PunRPC]
        private void RPC_Mission_RaceCompleted(int winnerActorNumber, int missionViewID)
        {
            PhotonView view = PhotonView.Find(missionViewID);
            ACCDS_Mission mission;
            if (view == null || !view.TryGetComponent<ACCDS_Mission>(out mission))
            {
                CCDS.DebugLog("RPC_Mission_RaceCompleted: Mission not found for ViewID " + missionViewID);
                return;
            }

            // Non-participants ignore the result, so only racers see the outcome and get the
            // mission completed.
            if (!IsLocalPlayerInMission(mission))
                return;

            // A winner of -1 means an AI racer won. Participants fail the mission and the race
            // mission restarts.
            if (winnerActorNumber == -1)
            {
                CCDS_UI_Informer.Instance.Info("AI won the race!", "Keep practicing to beat the AI racers.");
                MissionCompleted(false);
                CCDS_MissionObjective_Race_MP raceMission0 = mission as CCDS_MissionObjective_Race_MP;
                if (raceMission0 != null)
                    raceMission0.RestartMission();
                return;
            }

            // The local player wins only when its actor number matches the winner. Every other
            // participant completes the mission as a failure, with the winner's nickname or a
            // generic label.
            bool localWon = PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == winnerActorNumber;
            if (localWon)
            {
                CCDS_UI_Informer.Instance.Info("You win! First to finish!", "Congratulations! You crossed the finish line first.");
            }
            else
            {
                string winnerName = "another player";
                if (PhotonNetwork.CurrentRoom != null)
                {
                    Player winner = PhotonNetwork.CurrentRoom.GetPlayer(winnerActorNumber);
                    if (winner != null)
                        winnerName = winner.NickName;
                }
                CCDS_UI_Informer.Instance.Info(winnerName + " won the race!", "Keep practicing to improve your racing skills.");
            }
            MissionCompleted(localWon);
            CCDS_MissionObjective_Race_MP raceMission = mission as CCDS_MissionObjective_Race_MP;
            if (raceMission != null)
                raceMission.RestartMission();
        }

        /// <summary>
        /// Sends a player finish notification to the master client for race missions.
        /// </summary>
        public void SendMissionRPC_PlayerFinished(int actorNumber, double finishTime, int missionViewID)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            // Sent only to the master, which owns the finish bookkeeping for the race mission.
            PhotonViewComp.RPC("RPC_Mission_PlayerFinished", RpcTarget.MasterClient, actorNumber, finishTime, missionViewID);
        }

        [PunRPC]
        private void RPC_Mission_PlayerFinished(int actorNumber, double finishTime, int missionViewID)
        {
            // The master check is repeated on arrival, because the call can reach a client that is
            // no longer the master.
            if (!PhotonNetwork.IsMasterClient) return;
            PhotonView view = PhotonView.Find(missionViewID);
            CCDS_MissionObjective_Race_MP raceMission;
            if (view != null && view.TryGetComponent<CCDS_MissionObjective_Race_MP>(out raceMission))
            {
                raceMission.RegisterPlayerFinishFromRPC(actorNumber, finishTime);
            }
            else
            {
                CCDS.DebugLogWarning("RPC_Mission_PlayerFinished: Race mission not found for ViewID " + missionViewID);
            }
        }

        /// <summary>
        /// Sends a checkpoint pass event to all clients via RPC for multiplayer checkpoint synchronization.
        /// </summary>
        public void SendMissionRPC_CheckpointPassed(int actorNumber, int checkpointIndex, int missionViewID)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            // Sent to Others only, so the sender's own checkpoint is not passed a second time
            // through this path.
            PhotonViewComp.RPC("RPC_Mission_CheckpointPassed", RpcTarget.Others, actorNumber, checkpointIndex, missionViewID);
        }

        [PunRPC]
        private void RPC_Mission_CheckpointPassed(int actorNumber, int checkpointIndex, int missionViewID)
        {
            PhotonView view = PhotonView.Find(missionViewID);
            ACCDS_Mission mission;
            if (view == null || !view.TryGetComponent<ACCDS_Mission>(out mission))
            {
                CCDS.DebugLog("RPC_Mission_CheckpointPassed: Mission not found for ViewID " + missionViewID);
                return;
            }

            CCDS_MissionObjective_Checkpoint_MP checkpointMission = mission as CCDS_MissionObjective_Checkpoint_MP;
            if (checkpointMission == null)
            {
                CCDS.DebugLogWarning("RPC_Mission_CheckpointPassed: Found mission is not a Checkpoint mission.");
                return;
            }

            // The index is bounds-checked against the receiver's checkpoint list, so an index that
            // does not exist there is ignored.
            if (checkpointMission.checkpoints != null && checkpointIndex >= 0 && checkpointIndex < checkpointMission.checkpoints.Count)
            {
                CCDS_MissionObjective_CheckpointItem_MP checkpoint = checkpointMission.checkpoints[checkpointIndex];
                if (checkpoint != null)
                {
                    checkpoint.SyncPass(actorNumber);
                }
            }
        }

        /// <summary>
        /// Master client calls this when time runs out in a multiplayer checkpoint mission.
        /// </summary>
        public void SendMissionRPC_CheckpointTimeout(int missionViewID)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            // Sent to All, and each client then applies its own participation check.
            PhotonViewComp.RPC("RPC_Mission_CheckpointTimeout", RpcTarget.All, missionViewID);
        }

        [PunRPC]
        private void RPC_Mission_CheckpointTimeout(int missionViewID)
        {
            PhotonView view = PhotonView.Find(missionViewID);
            ACCDS_Mission mission;
            if (view == null || !view.TryGetComponent<ACCDS_Mission>(out mission))
            {
                CCDS.DebugLog("RPC_Mission_CheckpointTimeout: Mission not found for ViewID " + missionViewID);
                return;
            }

            if (!IsLocalPlayerInMission(mission))
                return;

            CCDS_MissionObjective_Checkpoint_MP checkpointMission = mission as CCDS_MissionObjective_Checkpoint_MP;

            // The failure message is shown and the mission completes as a failure before the
            // checkpoint mission restarts, if the mission is of that type.
            CCDS_UI_Informer.Instance.Info("Time's up!", "You need to complete all checkpoints to win.");
            MissionCompleted(false);
            if (checkpointMission != null)
                checkpointMission.RestartMission();
        }

        /// <summary>
        /// Master client calls this to send a targeted winner announcement to all clients.
        /// </summary>
        public void SendMissionRPC_AnnounceWinner(int winnerActor, double finishTime, int missionViewID)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            // Announces the winner to every client, including the master.
            PhotonViewComp.RPC("RPC_Mission_AnnounceWinner", RpcTarget.All, winnerActor, finishTime, missionViewID);
        }

        [PunRPC]
        private void RPC_Mission_AnnounceWinner(int winnerActor, double finishTime, int missionViewID)
        {
            CCDS.DebugLog($"RPC_Mission_AnnounceWinner received - winner: {winnerActor}, missionViewID: {missionViewID}");

            PhotonView view = PhotonView.Find(missionViewID);
            ACCDS_Mission mission;
            if (view == null || !view.TryGetComponent<ACCDS_Mission>(out mission))
            {
                CCDS.DebugLogWarning($"RPC_Mission_AnnounceWinner: Mission not found for ViewID " + missionViewID);
                return;
            }

            // The announcement goes to the checkpoint mission first, then to the race mission, and
            // only to one that is active on this client. Otherwise it is ignored with a warning.
            CCDS_MissionObjective_Checkpoint_MP checkpointMission = mission as CCDS_MissionObjective_Checkpoint_MP;
            if (checkpointMission != null && checkpointMission.gameObject.activeInHierarchy)
            {
                checkpointMission.OnCheckpointWinnerAnnounced(winnerActor);
                return;
            }

            CCDS_MissionObjective_Race_MP raceMission = mission as CCDS_MissionObjective_Race_MP;
            if (raceMission != null && raceMission.gameObject.activeInHierarchy)
            {
                raceMission.OnRaceCompletedFromRPC(winnerActor);
                return;
            }

            CCDS.DebugLogWarning($"RPC_Mission_AnnounceWinner: Active mission mismatch or not active. Ignoring.");
        }

        /// <summary>
        /// Sends an obstacle hit event to all clients for multiplayer trailblazer chaser sync.
        /// </summary>
        public void SendMissionRPC_ObstacleHit(int actorNumber, int obstacleIndex, int missionViewID)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            // Sent to Others, so only remote copies of the obstacle replay the collision.
            PhotonViewComp.RPC("RPC_Mission_ObstacleHit", RpcTarget.Others, actorNumber, obstacleIndex, missionViewID);
        }

        [PunRPC]
        private void RPC_Mission_ObstacleHit(int actorNumber, int obstacleIndex, int missionViewID)
        {
            PhotonView view = PhotonView.Find(missionViewID);
            ACCDS_Mission mission;
            if (view == null || !view.TryGetComponent<ACCDS_Mission>(out mission))
            {
                CCDS.DebugLog("RPC_Mission_ObstacleHit: Mission not found for ViewID " + missionViewID);
                return;
            }

            CCDS_MissionObjective_Trailblazer_MP trailblazerMission = mission as CCDS_MissionObjective_Trailblazer_MP;
            if (trailblazerMission == null || trailblazerMission.obstacles == null) return;
            if (obstacleIndex < 0 || obstacleIndex >= trailblazerMission.obstacles.Count) return;

            CCDS_MissionObjective_TrailblazerItem_MP obstacle = trailblazerMission.obstacles[obstacleIndex];
            if (obstacle == null) return;

            // The crash point defaults to the obstacle's position and is replaced by the crashing
            // player's vehicle position when that vehicle is found among the registered players.
            Vector3 crashPos = obstacle.transform.position;
            if (PhotonNetwork.CurrentRoom != null)
            {
                Photon.Realtime.Player crasher = PhotonNetwork.CurrentRoom.GetPlayer(actorNumber);
                if (crasher != null)
                {
                    foreach (CCDS_Player p in allPlayers)
                    {
                        PhotonView pView;
                        if (p.TryGetComponent<PhotonView>(out pView) && pView.Owner != null && pView.Owner.ActorNumber == actorNumber)
                        {
                            crashPos = p.transform.position;
                            break;
                        }
                    }
                }
            }

            obstacle.SyncCollision(crashPos);
        }

        /// <summary>
        /// Master client calls this to send Trailblazer winner/completion to both clients.
        /// </summary>
        public void SendMissionRPC_TrailblazerComplete(int winnerActorNumber, int winningHits, int secondHits, bool timedOut, int missionViewID)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            // Sent to All, but the handler returns at once on the master, so only the other
            // clients act on it.
            PhotonViewComp.RPC("RPC_Mission_TrailblazerComplete", RpcTarget.All, winnerActorNumber, winningHits, secondHits, timedOut, missionViewID);
        }

        [PunRPC]
        private void RPC_Mission_TrailblazerComplete(int winnerActorNumber, int winningHits, int secondHits, bool timedOut, int missionViewID)
        {
            // The master skips its own copy of this broadcast.
            if (PhotonNetwork.IsMasterClient)
            {
                return;
            }

            PhotonView view = PhotonView.Find(missionViewID);
            ACCDS_Mission mission;
            if (view == null || !view.TryGetComponent<ACCDS_Mission>(out mission))
            {
                CCDS.DebugLog($"RPC_Mission_TrailblazerComplete: Mission not found for ViewID {missionViewID}");
                return;
            }

            if (!IsLocalPlayerInMission(mission))
            {
                CCDS.DebugLog($"RPC_Mission_TrailblazerComplete: Non-participant ignored.");
                return;
            }

            CCDS.DebugLog($"RPC_Mission_TrailblazerComplete received - winner: {winnerActorNumber}, hits: {winningHits}, missionViewID: {missionViewID}");

            CCDS_MissionObjective_Trailblazer_MP trailblazerMission = mission as CCDS_MissionObjective_Trailblazer_MP;
            // An active Trailblazer mission receives the result through its own handler. The
            // direct completion below is used only when the mission object is inactive on this
            // client.
            if (trailblazerMission != null && trailblazerMission.gameObject.activeInHierarchy)
            {
                trailblazerMission.OnTrailblazerCompleteAnnounced(winnerActorNumber, winningHits, secondHits, timedOut);
                return;
            }

            CCDS.DebugLogWarning($"RPC_Mission_TrailblazerComplete: No active trailblazer mission found, completing directly.");

            bool localWon = PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == winnerActorNumber;

            // A winner of -1 with zero hits after a timeout means nobody hit anything. Any other
            // case without a winner is reported as a draw. Both complete the mission as a failure.
            if (winnerActorNumber == -1)
            {
                if (winningHits == 0 && timedOut)
                {
                    CCDS_UI_Informer.Instance.Info("Time's up!", "No obstacles were hit. Mission failed.");
                }
                else
                {
                    CCDS_UI_Informer.Instance.Info("Trailblazer draw!", "Both players hit " + winningHits + " obstacles.");
                }
                MissionCompleted(false);
            }
            else if (localWon)
            {
                CCDS_UI_Informer.Instance.Info("You win! Most obstacles hit (" + winningHits + ").");
                MissionCompleted(true);
            }
            else
            {
                string winnerName = "another player";
                if (PhotonNetwork.CurrentRoom != null)
                {
                    Player winner = PhotonNetwork.CurrentRoom.GetPlayer(winnerActorNumber);
                    if (winner != null)
                        winnerName = winner.NickName;
                }
                string reason = timedOut ? "Time expired." : "All obstacles collected.";
                CCDS_UI_Informer.Instance.Info(winnerName + " wins! (" + winningHits + " hits).", reason);
                MissionCompleted(false);
            }
        }

        /// <summary>
        /// Sent by each client when their local Trailblazer mission completes. Master client collects results
        /// and broadcasts the definitive finalization RPC once all participants have reported.
        /// </summary>
        public void SendMissionRPC_RequestTrailblazerFinalize(int[] participantActors, int missionViewID, bool timedOut)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            PhotonViewComp.RPC("RPC_Mission_RequestTrailblazerFinalize", RpcTarget.MasterClient, participantActors, missionViewID, timedOut);
        }

        [PunRPC]
        private void RPC_Mission_RequestTrailblazerFinalize(int[] participantActors, int missionViewID, bool timedOut)
        {
            // The master collects the Trailblazer results. When the mission object is still active
            // on the master, the mission's own path is left to finish it.
            if (!PhotonNetwork.IsMasterClient) return;

            PhotonView view = PhotonView.Find(missionViewID);
            CCDS_MissionObjective_Trailblazer_MP mission;
            if (view != null && view.TryGetComponent<CCDS_MissionObjective_Trailblazer_MP>(out mission) && mission.gameObject.activeInHierarchy)
            {
                CCDS.DebugLog("RPC_Mission_RequestTrailblazerFinalize: Mission GO is active on master, letting normal path handle it.");
                return;
            }

            // On a timeout, each participant must have published a "timedOut" property equal to
            // true. If any has not, the request returns and waits for a later one.
            if (timedOut && participantActors != null)
            {
                foreach (int actor in participantActors)
                {
                    Player p = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
                    bool playerTimedOut = p != null && p.CustomProperties != null 
                        && p.CustomProperties.TryGetValue("timedOut", out object timedOutObj) 
                        && timedOutObj is bool && (bool)timedOutObj;
                    if (!playerTimedOut)
                    {
                        return;
                    }
                }
            }

            CCDS.DebugLog($"RPC_Mission_RequestTrailblazerFinalize: Processing finalization for missionViewID {missionViewID}, timedOut: {timedOut}");

            // A single pass tracks the best hit count, the runner-up and a tie flag. Example: hits
            // 2 then 7 make the second actor the winner with runnerUp 2. Hits 5, 3, 5 leave best
            // 5, runnerUp 3 and tie set. Hits 3, 3, 4 set tie and then clear it when the 4
            // arrives.
            int winner = -1;
            int best = 0;
            int runnerUp = 0;
            bool tie = false;
            bool anyFinished = false;
            if (participantActors != null)
            {
                foreach (int actor in participantActors)
                {
                    Player p = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
                    int hits = 0;
                    // Hits are read only when the stored value is an int. A missing or differently
                    // typed value counts as zero.
                    if (p != null && p.CustomProperties != null && p.CustomProperties.TryGetValue("hits", out object hitsObj) && hitsObj is int)
                    {
                        hits = (int)hitsObj;
                    }
                    if (hits > 0) anyFinished = true;
                    if (hits > best)
                    {
                        runnerUp = best;
                        best = hits;
                        winner = actor;
                        tie = false;
                    }
                    else if (hits == best && hits > 0)
                    {
                        tie = true;
                    }
                    else if (hits > runnerUp)
                    {
                        runnerUp = hits;
                    }
                }
            }

            // A timeout in which nobody scored is reported as a tie with no winner. Any remaining
            // tie also clears the winner.
            if (!anyFinished && timedOut)
            {
                winner = -1;
                tie = true;
            }
            else if (tie)
            {
                winner = -1;
            }

            // A lone participant who runs out of time is given no winner, even with hits, so the
            // mission completes as a failure.
            if (participantActors != null && participantActors.Length == 1 && timedOut && winner != -1)
            {
                winner = -1;
            }

            SendMissionRPC_TrailblazerComplete(winner, best, runnerUp, timedOut, missionViewID);
        }

        /// <summary>
        /// Sent by each client when their local Checkpoint mission times out. Master client confirms
        /// all participants timed out before broadcasting the definitive timeout.
        /// </summary>
        public void SendMissionRPC_RequestCheckpointTimeoutCheck(int[] participantActors, int missionViewID)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            PhotonViewComp.RPC("RPC_Mission_RequestCheckpointTimeoutCheck", RpcTarget.MasterClient, participantActors, missionViewID);
        }

        [PunRPC]
        private void RPC_Mission_RequestCheckpointTimeoutCheck(int[] participantActors, int missionViewID)
        {
            // The master confirms the timeout for the whole checkpoint mission before anyone fails
            // it.
            if (!PhotonNetwork.IsMasterClient) return;

            PhotonView view = PhotonView.Find(missionViewID);
            CCDS_MissionObjective_Checkpoint_MP mission;
            if (view != null && view.TryGetComponent<CCDS_MissionObjective_Checkpoint_MP>(out mission) && mission.gameObject.activeInHierarchy)
            {
                CCDS.DebugLog("RPC_Mission_RequestCheckpointTimeoutCheck: Mission GO is active on master, letting normal path handle it.");
                return;
            }

            // A null participant list skips the per-player check and broadcasts the timeout
            // immediately. Otherwise every participant must have published "timedOut" as true.
            if (participantActors != null)
            {
                foreach (int actor in participantActors)
                {
                    Player p = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
                    bool playerTimedOut = p != null && p.CustomProperties != null 
                        && p.CustomProperties.TryGetValue("timedOut", out object timedOutObj) 
                        && timedOutObj is bool && (bool)timedOutObj;
                    if (!playerTimedOut)
                    {
                        return;
                    }
                }
            }

            CCDS.DebugLog($"RPC_Mission_RequestCheckpointTimeoutCheck: All participants timed out for missionViewID {missionViewID}, broadcasting timeout.");
            SendMissionRPC_CheckpointTimeout(missionViewID);
        }

        /// <summary>
        /// Called when a player reports they finished a race (either via finish trigger or
        /// Trailblazer score). The master client determines the overall winner by the earliest finish time.
        /// </summary>
        public void SendMissionRPC_RequestWinnerAnnouncement(int finisherActor, double finishTime, int missionViewID)
        {
            if (PhotonViewComp == null || !PhotonNetwork.IsConnectedAndReady) return;
            PhotonViewComp.RPC("RPC_Mission_RequestWinnerAnnouncement", RpcTarget.MasterClient, finisherActor, finishTime, missionViewID);
        }

        [PunRPC]
        private void RPC_Mission_RequestWinnerAnnouncement(int finisherActor, double finishTime, int missionViewID)
        {
            if (!PhotonNetwork.IsMasterClient) return;

            // Only a strictly earlier time replaces the current winner, so an equal time cannot
            // take over the win. Each improvement is broadcast again.
            if (finishTime < earliestMissionFinishTime)
            {
                earliestMissionFinishTime = finishTime;
                missionWinnerActorNumber = finisherActor;

                SendMissionRPC_AnnounceWinner(missionWinnerActorNumber, earliestMissionFinishTime, missionViewID);
            }
        }

        [PunRPC]
        private void RPC_SpawnRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            // Only the master creates room objects. InstantiateRoomObject gives the object to the
            // room rather than to a player, so it remains when the requesting client leaves.
            if (!PhotonNetwork.IsMasterClient)
                return;

            if (CCDS_Settings.Instance.enableDebugMessages)
            {
                CCDS.DebugLog($"RPC_SpawnRoomObject: Spawning {prefabName} at {position}");
            }

            PhotonNetwork.InstantiateRoomObject(prefabName, position, rotation);
        }

        /// <summary>
        /// Shows the driving controls tutorial.
        /// </summary>
        private void ShowDrivingControlsTutorial()
        {
            // Both basic driving tutorials are requested at every spawn. The tutorial manager
            // decides whether they actually appear.
            if (CCDS_TutorialManager.Instance != null)
            {
                CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.DrivingControls_Basic);
                CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.DrivingControls_Camera);
            }
        }

        /// <summary>
        /// Handles mission completion for tutorial triggers.
        /// </summary>
        private void CCDS_Events_OnMissionCompletedForTutorial()
        {
            // Requested at every mission completion, whether the mission was won or lost.
            if (CCDS_TutorialManager.Instance != null)
            {
                CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.MissionSystem_Rewards);
            }
        }

        /// <summary>
        /// Handles game state changes for tutorial triggers.
        /// </summary>
        private void CCDS_Events_OnGameStateChangedForTutorial(CCDS_GameStates.GameState newGameState)
        {
            // At game start, a time-limited mission requests the time limit tutorial, and a
            // multiplayer session requests the multiplayer missions tutorial, independently of
            // each other.
            if (CCDS_TutorialManager.Instance == null)
                return;

            // Show tutorials when game starts
            if (newGameState == CCDS_GameStates.GameState.Started)
            {
                // Check if this is a time-limited mission
                if (currentMission != null && currentMission.time > 0 && currentMission.timeLimited)
                {
                    CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.MissionSystem_TimeLimit);
                }

                // Show multiplayer missions tutorial if in multiplayer
                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
                {
                    CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.Multiplayer_Missions);
                }
            }
        }

        private void OnDisable()
        {
            // Clears this actor's reservation on every client while the room is still available,
            // then removes the same nine handlers that OnEnable added.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null && PhotonViewComp != null)
            {
                int localActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
                PhotonViewComp.RPC("RPC_ClearSpawnPosition", RpcTarget.AllBuffered, localActorNumber);
                if (CCDS_Settings.Instance.enableDebugMessages)
                {
                    CCDS.DebugLog($"CCDS Gameplay Manager: OnDisable - Sent RPC_ClearSpawnPosition for actor {localActorNumber}");
                }
            }

            CCDS_Events.OnLocalPlayerBusted -= CCDS_Events_OnLocalPlayerBusted;
            CCDS_Events.OnLocalPlayerReleased -= CCDS_Events_OnLocalPlayerReleased;
            CCDS_Events.OnLocalPlayerWrecked -= CCDS_Events_OnLocalPlayerWrecked;
            CCDS_Events.OnMissionCompleted -= CCDS_Events_OnMissionCompletedForTutorial;
            CCDS_Events.OnGameStateChanged -= CCDS_Events_OnGameStateChangedForTutorial;
            CCDS_Events.OnNetworkPlayerJoined -= CCDS_Events_OnNetworkPlayerJoined;
            CCDS_Events.OnNetworkPlayerLeft -= CCDS_Events_OnNetworkPlayerLeft;
            CCDS_Events.OnNetworkRoomJoined -= CCDS_Events_OnNetworkRoomJoined;
            CCDS_Events.OnNetworkRoomLeft -= CCDS_Events_OnNetworkRoomLeft;

            // Dropping the marker cache makes the next search after re-enabling pick up markers
            // that were created since.
            multiplayerMarkers = null;
            playerSpawnPositions.Clear();
        }

        private void Reset()
        {
            // Called by the Unity editor when the component is added or reset. It creates a spawn
            // point at the same place as the runtime fallback in SpawnPlayer.
            if (spawnPoint == null)
            {
                spawnPoint = new GameObject("CCDS_SpawnPoint").AddComponent<CCDS_SpawnPoint>();
                spawnPoint.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                spawnPoint.transform.position += Vector3.up * 1.5f;
                spawnPoint.transform.position += Vector3.forward * 15f;
            }
        }

        /// <summary>
        /// Checking scene for any errors.
        /// </summary>
        /// <returns></returns>
        public string[] CheckErrors()
        {
            // Returns null rather than an empty array when nothing is wrong. A null player list
            // stops the check early, since the list check after it would fail.
            List<string> errors = new List<string>();
            
            // Check single-player spawn point
            if (spawnPoint == null)
            {
                errors.Add("Spawn Point is not assigned! Required for single-player mode.");
            }
            
            // Check multiplayer spawn points
            if (multiplayerSpawnPoints != null && multiplayerSpawnPoints.Length > 0)
            {
                bool hasMissingSpawnPoint = false;
                // One null entry is enough to report the array, so the loop stops at the first
                // one.
                for (int i = 0; i < multiplayerSpawnPoints.Length; i++)
                {
                    if (multiplayerSpawnPoints[i] == null)
                    {
                        hasMissingSpawnPoint = true;
                        break;
                    }
                }
                
                if (hasMissingSpawnPoint)
                {
                    errors.Add("Missing or null spawn point found in Multiplayer Spawn Points array!");
                }
            }
            
            // Check player list integrity
            if (allPlayers == null)
            {
                errors.Add("All Players list is null!");
                return errors.ToArray();
            }
            
            bool hasInvalidPlayer = false;
            for (int i = 0; i < allPlayers.Count; i++)
            {
                if (allPlayers[i] == null)
                {
                    hasInvalidPlayer = true;
                    break;
                }
            }
            
            if (hasInvalidPlayer)
            {
                errors.Add("Missing or null player found in All Players list! The list will be refreshed automatically.");
            }
            
            return errors.Count > 0 ? errors.ToArray() : null;
        }
    }

}
