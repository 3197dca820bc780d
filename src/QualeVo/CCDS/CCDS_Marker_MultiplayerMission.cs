/*
 * Runs a world marker that lets players standing in its trigger start a shared Photon mission,
 * then moves the marker through Starting, Running and Cooldown before it returns to Ready. On
 * trigger enter and exit, the local player's actor number is registered with or removed from the
 * network manager. The player count it reports drives the ready prompts, the floating UI panel and
 * the visual effects. A start request is checked on the master client, which sorts the
 * participants, gives each a spawn index and broadcasts one RPC. Each client uses that RPC to
 * start its own copy of the mission or to spectate. Completion goes back to the master, which
 * broadcasts the cooldown. The state and remaining cooldown are also streamed through
 * OnPhotonSerializeView, and non-master clients copy them in Update or right after joining.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Marker component that needs a PhotonView and adds itself to that view's observed list, so
    /// the state stream and the RPCs below go through the same view ID that also keys the network
    /// manager's per-marker player tracking.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Missions/CCDS Marker Multiplayer Mission")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_Marker_MultiplayerMission : ACCDS_PunComponent, IPunObservable
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        [Tooltip("Name of the mission")]
        public string missionName = "Multiplayer Challenge";

        [Tooltip("Brief description of the mission")]
        [TextArea(2, 4)]
        public string missionDescription = "Complete the mission before time runs out!";

        /// <summary>
        /// Instantiated once per marker in Awake. Without a CCDS_UI_MultiplayerMarkerUI on the
        /// prefab, the text references stay null and every UI refresh skips them, while the panel
        /// itself still turns toward the camera.
        /// </summary>
        [Tooltip("UI prefab to instantiate at runtime (shared across multiple markers)")]
        public GameObject uiPrefab;

        /// <summary>
        /// Copied into remainingCooldown each time a cooldown starts. The Range attribute only
        /// limits the inspector slider, so a value assigned from code is not clamped.
        /// </summary>
        [Space]
        [Tooltip("Cooldown time in seconds before marker can be used again")]
        [Range(5f, 60f)]
        public float markerCooldown = 15f;

        [Space]
        [Tooltip("The multiplayer mission to start (must implement ICCDS_MultiplayerMission)")]
        public ACCDS_Mission mission;

        /// <summary>
        /// True only for the local player, from EnterMarkerZone to ExitMarkerZone. Other players at
        /// the marker are counted through the network manager, not here.
        /// </summary>
        private bool playerInZone = false;

        /// <summary>
        /// Lifecycle of the marker. Values are sent over the network cast to a byte, so each value
        /// must stay stable and below 256.
        /// </summary>
        public enum MarkerLogicalState
        {
            Ready = 0,
            Starting = 1,
            Running = 2,
            Cooldown = 3
        }

        /// <summary>
        /// The master treats this as the truth. On other clients it is overwritten by
        /// ApplyNetworkState and by the start and completion RPCs.
        /// </summary>
        private MarkerLogicalState logicalState = MarkerLogicalState.Ready;

        private bool IsOnCooldown => logicalState == MarkerLogicalState.Cooldown;
        /// <summary>
        /// Starting counts as in progress, so a second confirm is refused in the short gap between
        /// the master setting Starting and the broadcast RPC setting Running.
        /// </summary>
        private bool IsMissionInProgress => logicalState == MarkerLogicalState.Running || logicalState == MarkerLogicalState.Starting;

        /// <summary>
        /// Handle to the running CooldownTimer, null when none runs. StartCooldown first stops any
        /// existing timer, so at most one timer is active.
        /// </summary>
        private Coroutine cooldownCoroutine;

        /// <summary>
        /// Set for the one frame ProcessTriggerEnter waits, so several colliders of the same
        /// vehicle entering together produce at most one zone entry.
        /// </summary>
        private bool processingTrigger = false;
        /// <summary>
        /// Handle to ShowWaitingReminder. Null means no reminder loop is running, which lets
        /// UpdateReadyStatus start exactly one.
        /// </summary>
        private Coroutine reminderCoroutine;
        /// <summary>
        /// Seconds left in the cooldown. It is counted down in Update for the on-screen countdown,
        /// used as the wait length when CooldownTimer starts, and written to the network stream.
        /// </summary>
        private float remainingCooldown;

        /// <summary>
        /// The spawned panel and the references copied from its CCDS_UI_MultiplayerMarkerUI. Any of
        /// them may be null, and each method that writes to them checks first.
        /// </summary>
        private GameObject instantiatedUI;
        /// <summary>
        /// Same transform as instantiatedUI, kept separately so Update can rotate it toward the
        /// camera each frame.
        /// </summary>
        private Transform UI;
        private TMP_Text missionNameText;
        private TMP_Text missionTypeText;
        private TMP_Text missionDescriptionText;
        private TMP_Text timeLimitText;
        private TMP_Text rewardText;
        private TMP_Text playerStatusText;
        private Image interactionStatusImage;
        private TMP_Text cooldownCountdownText;

        /// <summary>
        /// Filled lazily by GetInputHandler and fetched again while it is null or destroyed.
        /// </summary>
        private CCDS_MissionMarkerInputHandler cachedInputHandler;
        /// <summary>
        /// Camera.main is read again only while this is null or its camera has been destroyed.
        /// </summary>
        private Camera cachedMainCamera;
        /// <summary>
        /// Optional child component. Without it, UpdateVisualState does nothing and GetStatusColor
        /// falls back to its built-in colors.
        /// </summary>
        private CCDS_MarkerVisualEffects visualEffects;

        /// <summary>
        /// Latest snapshot read by OnPhotonSerializeView. networkStateReceived marks it as not yet
        /// applied. The start and completion RPCs clear that flag so an older snapshot cannot undo
        /// the state change they just made.
        /// </summary>
        private MarkerLogicalState networkLogicalState;
        private float networkRemainingCooldown;
        private bool networkStateReceived = false;

        /// <summary>
        /// Adds this component to the PhotonView's observed list so OnPhotonSerializeView gets
        /// called, and logs problems with the mission reference. It then builds the UI before
        /// filling it: UpdateMarkerUI only writes to references that InitializeUI sets.
        /// </summary>
        private void Awake()
        {
            // Puts the marker on the configured CCDS marker layer only when the settings asset
            // exists and has automatic layer management turned on.
            if (CCDS_Settings.Instance != null && CCDS_Settings.Instance.enableAutoLayerManagement)
                CCDS.EnsureLayer(gameObject, CCDS_Settings.Instance.layerCCDSMarker, true);

            if (PhotonViewComp == null)
            {
                CCDS.DebugLogError("CCDS_Marker_MultiplayerMission requires a PhotonView component! Please add it in the editor.", this);
            }
            else
            {
                // The Contains check stops this component from being observed twice when the
                // PhotonView already lists it.
                if (!PhotonViewComp.ObservedComponents.Contains(this))
                    PhotonViewComp.ObservedComponents.Add(this);
            }

            // These problems are only logged. The marker still builds its UI, and with no mission
            // the panel shows "No Mission" in the disabled color.
            if (!mission)
            {
                CCDS.DebugLogError("Mission reference is missing on " + gameObject.name + "! Please assign a multiplayer mission (e.g., CCDS_MissionObjective_Trailblazer_MP or CCDS_MissionObjective_Checkpoint_MP).");
            }
            else if (mission is not ICCDS_MultiplayerMission)
            {
                CCDS.DebugLogError("Assigned mission on " + gameObject.name + " does not implement ICCDS_MultiplayerMission! Mission type: " + mission.GetType().Name);
            }

            InitializeUI();
            UpdateMarkerUI();

            // visualEffects is looked up after UpdateMarkerUI, so the first GetStatusColor calls
            // during Awake use the fallback colors, not the ones on the effects component.
            visualEffects = GetComponentInChildren<CCDS_MarkerVisualEffects>();
        }

        private void OnDestroy()
        {
            // The panel is a child of this object, and its reference is cleared after destroying
            // it so nothing touches the destroyed instance.
            if (instantiatedUI != null)
            {
                Destroy(instantiatedUI);
                instantiatedUI = null;
            }
        }

        /// <summary>
        /// Subscribes to the player-count change, mission completion and player-left events.
        /// OnDisable undoes each subscription. The network manager handler is attached only if the
        /// manager exists at this moment.
        /// </summary>
        public override void OnEnable()
        {
            base.OnEnable();

            if (CCDS_NetworkManager.Instance)
                CCDS_NetworkManager.Instance.OnMarkerPlayerCountChanged += OnMarkerPlayerCountChanged;

            CCDS_Events.OnMissionCompleted += OnMissionCompleted;
            CCDS_Events.OnNetworkPlayerLeft += OnNetworkPlayerLeft;

            // Refreshes the effects for whatever state the marker holds when enabled. After
            // OnDisable that state is Ready.
            UpdateVisualState();
        }

        /// <summary>
        /// Each frame turns the panel toward the camera, updates the cooldown countdown text, and
        /// on non-master clients applies a pending network snapshot.
        /// </summary>
        private void Update()
        {
            if (UI)
            {
                if (!cachedMainCamera)
                {
                    cachedMainCamera = Camera.main;
                }

                if (cachedMainCamera)
                {
                    // Zeroing the vertical part keeps the panel upright, so it only turns around
                    // the vertical axis.
                    Vector3 direction = UI.position - cachedMainCamera.transform.position;
                    direction.y = 0;

                    // Skipped when the flattened direction is zero, for example with the camera
                    // straight above the panel, because LookRotation has no defined result for a
                    // zero vector.
                    if (direction != Vector3.zero)
                    {
                        Quaternion targetRotation = Quaternion.LookRotation(direction);
                        // Slerp with deltaTime × 8 eases toward the target. At 60 frames per
                        // second each frame closes about 13% of the remaining angle.
                        UI.rotation = Quaternion.Slerp(UI.rotation, targetRotation, Time.deltaTime * 8f);
                    }
                }
            }

            // The countdown runs only while in Cooldown with time left. Example: 14.2 seconds left
            // gives CeilToInt 15, shown as "Cooldown 15s". The text disappears once the value
            // reaches zero or the state changes.
            if (IsOnCooldown && remainingCooldown > 0)
            {
                remainingCooldown -= Time.deltaTime;
                if (cooldownCountdownText)
                {
                    cooldownCountdownText.gameObject.SetActive(true);
                    cooldownCountdownText.text = "Cooldown " + string.Format("{0}s", Mathf.CeilToInt(remainingCooldown));
                }
            }
            else
            {
                if (cooldownCountdownText)
                    cooldownCountdownText.gameObject.SetActive(false);
            }

            // Snapshots are applied here only on non-master clients while in a room. The flag is
            // cleared first so each snapshot is applied once. While disconnected, the flag stays
            // set until the connection returns.
            if (networkStateReceived)
            {
                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                {
                    networkStateReceived = false;
                    ApplyNetworkState();
                }
            }
        }

        /// <summary>
        /// Stops both coroutines and resets zone membership, trigger processing and state to Ready,
        /// so a re-enabled marker starts fresh. Event unsubscription mirrors OnEnable.
        /// </summary>
        public override void OnDisable()
        {
            base.OnDisable();

            if (CCDS_NetworkManager.Instance)
                CCDS_NetworkManager.Instance.OnMarkerPlayerCountChanged -= OnMarkerPlayerCountChanged;

            CCDS_Events.OnMissionCompleted -= OnMissionCompleted;
            CCDS_Events.OnNetworkPlayerLeft -= OnNetworkPlayerLeft;

            if (cooldownCoroutine != null)
            {
                StopCoroutine(cooldownCoroutine);
                cooldownCoroutine = null;
            }

            if (reminderCoroutine != null)
            {
                StopCoroutine(reminderCoroutine);
                reminderCoroutine = null;
            }

            playerInZone = false;
            processingTrigger = false;
            logicalState = MarkerLogicalState.Ready;
        }

        /// <summary>
        /// A client that becomes master keeps its own last logicalState as the truth. A client that
        /// entered Cooldown through ApplyNetworkState has no CooldownTimer running, so one is
        /// started here from the remainingCooldown synced last. Without it the marker would stay in
        /// Cooldown for good.
        /// </summary>
        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            base.OnMasterClientSwitched(newMasterClient);

            if (PhotonNetwork.IsMasterClient)
            {
                CCDS.DebugLog("Master client switched - this client is now master for marker: " + gameObject.name);

                // Discards any snapshot from the previous master that was still waiting to be
                // applied.
                networkLogicalState = logicalState;
                networkStateReceived = false;

                if (logicalState == MarkerLogicalState.Cooldown && cooldownCoroutine == null)
                    cooldownCoroutine = StartCoroutine(CooldownTimer());

                UpdateVisualState();
                UpdatePlayerStatus();
                UpdateInteractionStatus();
            }
            else
            {
                // A client that is still not master also drops its pending snapshot and waits for
                // the next one.
                networkStateReceived = false;
            }
        }

        /// <summary>
        /// A non-master joiner resets to Ready and waits for the first snapshot, so it does not act
        /// on state left over from before it joined.
        /// </summary>
        public override void OnJoinedRoom()
        {
            base.OnJoinedRoom();

            if (!PhotonNetwork.IsMasterClient)
            {
                logicalState = CCDS_Marker_MultiplayerMission.MarkerLogicalState.Ready;
                networkLogicalState = CCDS_Marker_MultiplayerMission.MarkerLogicalState.Ready;
                networkStateReceived = false;

                StartCoroutine(WaitForInitialStateSync());
            }
        }

        /// <summary>
        /// Waits up to 2 seconds of frame time for a snapshot. Update also applies snapshots and
        /// clears the flag, so the loop only sees a pending one if it arrives between the two
        /// checks. Either way every received snapshot is applied by one of them. With no snapshot,
        /// the marker stays Ready.
        /// </summary>
        private IEnumerator WaitForInitialStateSync()
        {
            float timeout = 2.0f;
            float elapsed = 0f;

            while (!networkStateReceived && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (networkStateReceived && !PhotonNetwork.IsMasterClient)
            {
                networkStateReceived = false;
                ApplyNetworkState();
                CCDS.DebugLog("Late joiner: Applied initial marker state: " + logicalState);
            }
        }

        /// <summary>
        /// The network manager raises this for every marker, so the view ID filter limits the
        /// refresh to this one. The ready prompt is refreshed only while the local player is inside
        /// the zone.
        /// </summary>
        private void OnMarkerPlayerCountChanged(int markerViewID, int playerCount)
        {
            if (PhotonViewComp.ViewID == markerViewID)
            {
                UpdatePlayerStatus();
                UpdateInteractionStatus();

                if (playerInZone)
                    UpdateReadyStatus();

                UpdateVisualState();
            }
        }

        /// <summary>
        /// The completion event is shared by all markers, so only a completion of this marker's
        /// mission counts. Online, the master broadcasts the cooldown and other clients ask the
        /// master to do it, so the cooldown starts through one RPC on every client. Offline it
        /// starts locally.
        /// </summary>
        private void OnMissionCompleted()
        {
            if (!CCDS_GameplayManager.Instance)
                return;

            if (CCDS_GameplayManager.Instance.currentMission != mission)
                return;

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonViewComp != null)
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    PhotonViewComp.RPC("RPC_HandleMissionCompleted", RpcTarget.All);
                }
                else
                {
                    PhotonViewComp.RPC("RPC_RequestMissionCompletion", RpcTarget.MasterClient);
                }
            }
            else
            {
                StartCooldown();
            }
        }

        /// <summary>
        /// Runs on the master only, while Starting or Running. It removes missionPlayers entries
        /// that compare equal to null and cancels when the list ends up empty. A mission that is
        /// not an ACCDS_MultiplayerMissionBase is never cancelled here.
        /// </summary>
        private void OnNetworkPlayerLeft(string playerName)
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            if (!IsMissionInProgress)
                return;

            if (mission != null)
            {
                var multiplayerMission = mission as ACCDS_MultiplayerMissionBase;
                if (multiplayerMission != null && multiplayerMission.missionPlayers != null)
                {
                    multiplayerMission.missionPlayers.RemoveAll(p => p == null);

                    if (multiplayerMission.missionPlayers.Count == 0)
                    {
                        CCDS.DebugLog("Mission cancelled - all participants left (last: " + playerName + ")");
                        CancelMission();
                    }
                }
            }
        }

        /// <summary>
        /// Deactivates the mission object on this client and starts the cooldown here. Other
        /// clients receive the Cooldown state through the state stream, not through an RPC.
        /// </summary>
        private void CancelMission()
        {
            if (mission != null && mission.gameObject.activeSelf)
                mission.gameObject.SetActive(false);

            StartCooldown();
        }

        /// <summary>
        /// Spawns the panel 3 units above the marker at 0.01 scale, which turns a canvas sized in
        /// pixels into world units. It then copies the element references from the prefab's
        /// CCDS_UI_MultiplayerMarkerUI.
        /// </summary>
        private void InitializeUI()
        {
            if (uiPrefab == null)
            {
                CCDS.DebugLogWarning("Marker " + gameObject.name + " has no UI prefab assigned! UI will not be displayed.");
                return;
            }

            instantiatedUI = Instantiate(uiPrefab);
            instantiatedUI.name = "CCDS_UI_MarkerCanvas (Instantiated)";
            instantiatedUI.transform.position = transform.position + Vector3.up * 3;
            instantiatedUI.transform.rotation = Quaternion.identity;
            instantiatedUI.transform.localScale = Vector3.one * 0.01f;
            // worldPositionStays true keeps the world position and 0.01 world scale just set, so
            // the marker's own scale does not resize the panel.
            instantiatedUI.transform.SetParent(transform, true);

            UI = instantiatedUI.transform;

            // Returning here leaves every text and image reference null, and each UI update then
            // skips those elements.
            if (!instantiatedUI.TryGetComponent<CCDS_UI_MultiplayerMarkerUI>(out var uiComponent))
            {
                CCDS.DebugLogError("Marker " + gameObject.name + ": UI prefab is missing CCDS_UI_MultiplayerMarkerUI component! Please recreate the prefab using the editor button.");
                return;
            }

            this.missionNameText = uiComponent.missionNameText;
            this.missionTypeText = uiComponent.missionTypeText;
            this.missionDescriptionText = uiComponent.missionDescriptionText;
            this.timeLimitText = uiComponent.timeLimitText;
            this.rewardText = uiComponent.rewardText;
            this.playerStatusText = uiComponent.playerStatusText;
            this.interactionStatusImage = uiComponent.interactionStatusImage;
            this.cooldownCountdownText = uiComponent.cooldownCountdownText;
        }

        /// <summary>
        /// Only the vehicle hierarchy of this client's own player counts. Each client registers
        /// only itself, and other players' colliders are ignored here. Entry is also blocked during
        /// cooldown, while already inside, or while an entry is being processed.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (processingTrigger || playerInZone || IsOnCooldown)
                return;

            if (!CCDS_GameplayManager.Instance)
                return;

            CCDS_Player localPlayer = CCDS_GameplayManager.Instance.player;
            if (!localPlayer)
                return;

            CCDS_Player triggerPlayer = other.GetComponentInParent<CCDS_Player>();
            if (!triggerPlayer)
                return;

            if (!localPlayer.gameObject.Equals(triggerPlayer.gameObject))
                return;

            // The tutorial is requested before the on-mission check, so it also shows for a player
            // who is turned away.
            ShowMissionTutorial();

            if (localPlayer.OnMission)
            {
                CCDS_UI_Informer.Instance.Info("Complete current mission first!", "Finish or cancel the active mission.");
                return;
            }

            // Entry is deferred by one frame through ProcessTriggerEnter, which also guards
            // against duplicate entries.
            StartCoroutine(ProcessTriggerEnter(localPlayer));
        }

        /// <summary>
        /// Checks every entry condition again after the one-frame wait, since zone membership, the
        /// player's mission or the cooldown may have changed in between.
        /// </summary>
        private IEnumerator ProcessTriggerEnter(CCDS_Player player)
        {
            processingTrigger = true;
            yield return null;

            if (player && !playerInZone && !player.OnMission && !IsOnCooldown)
            {
                EnterMarkerZone(player);
            }

            processingTrigger = false;
        }

        /// <summary>
        /// Exit fires on the first collider of the local player's hierarchy that leaves. A vehicle
        /// with several colliders can leave the zone while part of it is still inside.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            if (!playerInZone)
                return;

            CCDS_Player triggerPlayer = other.GetComponentInParent<CCDS_Player>();
            if (!triggerPlayer)
                return;

            if (CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player &&
                CCDS_GameplayManager.Instance.player.gameObject.Equals(triggerPlayer.gameObject))
            {
                ExitMarkerZone();
            }
        }

        /// <summary>
        /// Marks the local player as inside, refreshes the panel and tells the input handler.
        /// Online, it registers the owner's actor number under this marker's view ID and shows the
        /// ready prompt; offline, it shows the start prompt right away.
        /// </summary>
        private void EnterMarkerZone(CCDS_Player player)
        {
            playerInZone = true;
            UpdateMarkerUI();

            CCDS_MissionMarkerInputHandler inputHandler = GetInputHandler();
            if (inputHandler != null)
            {
                inputHandler.OnEnteredMultiplayerMarker(this);
            }

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                // Every player count in this class reads the network manager's per-marker set,
                // keyed by this view ID. Registering here is what makes the local player count
                // toward the minimum on every client.
                if (player.TryGetComponent<PhotonView>(out var localPlayerView) && localPlayerView.IsMine)
                {
                    int localPlayerActorNumber = localPlayerView.Owner.ActorNumber;
                    if (CCDS_NetworkManager.Instance)
                        CCDS_NetworkManager.Instance.RegisterPlayerInMarker(PhotonViewComp.ViewID, localPlayerActorNumber);
                    UpdateReadyStatus();
                }
                else
                {
                    CCDS.DebugLogWarning("Local player doesn't have PhotonView or is not owned by this client!");
                }
            }
            else
            {
                CCDS_UI_Informer.Instance.Info("Press " + GetConfirmKeyName() + " to start " + missionName + "!");
            }

            UpdateVisualState();
        }

        /// <summary>
        /// Reverses EnterMarkerZone: stops the reminder, refreshes the panel, tells the input
        /// handler and unregisters the local actor number. StartMissionForLocalPlayer also calls it
        /// once the mission starts.
        /// </summary>
        private void ExitMarkerZone()
        {
            playerInZone = false;

            if (reminderCoroutine != null)
            {
                StopCoroutine(reminderCoroutine);
                reminderCoroutine = null;
            }

            UpdateMarkerUI();

            CCDS_MissionMarkerInputHandler inputHandler = GetInputHandler();
            if (inputHandler != null)
            {
                inputHandler.OnExitedMultiplayerMarker(this);
            }

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom &&
                CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player &&
                CCDS_GameplayManager.Instance.player.TryGetComponent<PhotonView>(out var localPlayerView) && localPlayerView.IsMine)
            {
                int localPlayerActorNumber = localPlayerView.Owner.ActorNumber;
                if (CCDS_NetworkManager.Instance)
                    CCDS_NetworkManager.Instance.UnregisterPlayerInMarker(PhotonViewComp.ViewID, localPlayerActorNumber);
            }

            UpdateVisualState();
        }

        /// <summary>
        /// Chooses one of three prompts from the player count at this marker. A max of 0 means no
        /// upper limit. Example with min 2 and max 4: 1 player gives "Need 1 more player...", 5
        /// gives "1 player needs to leave...", 3 gives "3 players ready!".
        /// </summary>
        private void UpdateReadyStatus()
        {
            if (!playerInZone)
                return;

            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
                return;

            if (!CCDS_NetworkManager.Instance)
                return;

            int playersInMarker = CCDS_NetworkManager.Instance.GetPlayersInMarker(PhotonViewComp.ViewID).Count;
            int minPlayers = GetMinPlayersForMission(mission);
            int maxPlayers = GetMaxPlayersForMission(mission);

            if (maxPlayers > 0 && playersInMarker > maxPlayers)
            {
                int playersToRemove = playersInMarker - maxPlayers;
                string removeMessage = playersToRemove == 1 ? "1 player needs to leave..." : playersToRemove.ToString() + " players need to leave...";
                CCDS_UI_Informer.Instance.Info("Too many players! " + removeMessage, "Maximum " + maxPlayers + " players allowed.");

                // Starts the 5-second reminder loop only if none is running. The ready branch
                // below stops it.
                if (reminderCoroutine == null)
                    reminderCoroutine = StartCoroutine(ShowWaitingReminder());
                return;
            }
            else if (playersInMarker >= minPlayers)
            {
                string pluralOrSingularMessage = playersInMarker == 1 ? "Ready!" : playersInMarker + " players ready!";
                CCDS_UI_Informer.Instance.Info(pluralOrSingularMessage + " Press " + GetConfirmKeyName() + " to start " + missionName + "!");

                if (reminderCoroutine != null)
                {
                    StopCoroutine(reminderCoroutine);
                    reminderCoroutine = null;
                }
            }
            else
            {
                int needed = minPlayers - playersInMarker;
                string neededMessage = needed == 1 ? "Need 1 more player..." : "Need " + needed + " more players...";
                CCDS_UI_Informer.Instance.Info(neededMessage, "Minimum " + minPlayers + " players required.");

                if (reminderCoroutine == null)
                    reminderCoroutine = StartCoroutine(ShowWaitingReminder());
            }
        }

        /// <summary>
        /// Repeats the prompt every 5 seconds while the local player stays in the zone. It ends
        /// when the player leaves or the count is within the min and max, then clears its own
        /// handle so UpdateReadyStatus can start a new one. Offline it keeps looping without
        /// messages until the player leaves.
        /// </summary>
        private IEnumerator ShowWaitingReminder()
        {
            while (true)
            {
                yield return new WaitForSeconds(5f);

                if (!playerInZone)
                    break;

                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && CCDS_NetworkManager.Instance)
                {
                    int playersInMarker = CCDS_NetworkManager.Instance.GetPlayersInMarker(PhotonViewComp.ViewID).Count;
                    int minPlayers = GetMinPlayersForMission(mission);
                    int maxPlayers = GetMaxPlayersForMission(mission);

                    if (maxPlayers > 0 && playersInMarker > maxPlayers)
                    {
                        int playersToRemove = playersInMarker - maxPlayers;
                        string removeMessage = playersToRemove == 1 ? "1 player needs to leave..." : playersToRemove.ToString() + " players need to leave...";
                        CCDS_UI_Informer.Instance.Info("Too many players! " + removeMessage);
                        // Too many players keeps the loop going. Only a count within range or
                        // leaving the zone ends it.
                        continue;
                    }

                    if (playersInMarker >= minPlayers)
                        break;

                    int needed = minPlayers - playersInMarker;
                    string neededMessage = needed == 1 ? "Need 1 more player..." : "Need " + needed + " more players...";
                    CCDS_UI_Informer.Instance.Info(neededMessage);
                }
            }

            reminderCoroutine = null;
        }

        /// <summary>
        /// Checks zone, cooldown, progress and mission locally, then checks the player count
        /// against min and max. The master starts the mission itself; any other client sends a
        /// request to the master, which checks everything again against its own tracking. Offline
        /// it starts the mission for this player only.
        /// </summary>
        public void OnConfirmStartMission()
        {
            if (!playerInZone || IsOnCooldown)
                return;

            if (IsMissionInProgress)
            {
                CCDS_UI_Informer.Instance.Info("Mission already in progress!", "Please wait for the current mission to finish.");
                return;
            }

            ACCDS_Mission missionToStart = mission;
            if (!missionToStart)
            {
                CCDS.DebugLogError("Mission reference missing on marker " + gameObject.name + "! Please assign a mission in the inspector.");
                return;
            }

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                if (missionToStart is not ICCDS_MultiplayerMission)
                {
                    CCDS.DebugLogError("Mission on marker " + gameObject.name + " does not implement ICCDS_MultiplayerMission! Use multiplayer mission variants (e.g., _MP versions).");
                    return;
                }

                int minPlayers = GetMinPlayersForMission(missionToStart);
                int maxPlayers = GetMaxPlayersForMission(missionToStart);

                // The participant set is this client's view of who stands at the marker, keyed by
                // the marker's view ID.
                HashSet<int> participantActorNumbers = CCDS_NetworkManager.Instance.GetPlayersInMarker(PhotonViewComp.ViewID);
                int playersInMarker = participantActorNumbers.Count;

                if (maxPlayers > 0 && playersInMarker > maxPlayers)
                {
                    CCDS_UI_Informer.Instance.Info("Too many players at marker! Maximum: " + maxPlayers + ", Currently: " + playersInMarker,
                        "Some players need to leave the marker area.");
                    CCDS.DebugLogWarning("Multiplayer Mission: Too many players at marker (" + playersInMarker + "). Maximum: " + maxPlayers);
                    return;
                }

                if (playersInMarker < minPlayers)
                {
                    int needed = minPlayers - playersInMarker;
                    string neededMessage = needed == 1 ? "Need 1 more player at marker..." : "Need " + needed + " more players at marker...";
                    CCDS_UI_Informer.Instance.Info(neededMessage, "Minimum " + minPlayers + " players required to start.");
                    CCDS.DebugLogWarning("Mission start blocked: Only " + playersInMarker + "/" + minPlayers + " minimum players at marker.");
                    return;
                }

                if (playersInMarker == 1)
                    CCDS.DebugLog("Starting mission with 1 player.");
                else
                    CCDS.DebugLog("Starting mission with " + playersInMarker + " players at marker.");

                // Sorting makes the spawn assignment the same no matter how the set is ordered.
                // Example: actors {7, 3, 5} become [3, 5, 7] with spawn indices [0, 1, 2].
                List<int> sortedActorNumbers = new List<int>(participantActorNumbers);
                sortedActorNumbers.Sort();

                int[] actorNumbersArray = new int[sortedActorNumbers.Count];
                int[] spawnIndicesArray = new int[sortedActorNumbers.Count];

                for (int i = 0; i < sortedActorNumbers.Count; i++)
                {
                    actorNumbersArray[i] = sortedActorNumbers[i];
                    spawnIndicesArray[i] = i;
                }

                // The arrays are used only on the master. The request RPC carries no arguments,
                // and the master rebuilds the arrays in RPC_RequestMissionStart.
                if (PhotonNetwork.IsMasterClient)
                {
                    ExecuteMissionStart(actorNumbersArray, spawnIndicesArray);
                }
                else
                {
                    // Check network before sending RPC
                    if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonViewComp != null)
                    {
                        PhotonViewComp.RPC("RPC_RequestMissionStart", RpcTarget.MasterClient);
                    }
                    else
                    {
                        CCDS.DebugLogError("Cannot send RPC - not connected to Photon or PhotonView missing!");
                    }
                }
            }
            else
            {
                StartMissionForLocalPlayer();
            }
        }

        /// <summary>
        /// Master-side check of a start request. The sender must be registered at this marker and
        /// the count must be within min and max, using the master's tracking; otherwise the sender
        /// alone gets a reason. On success, the participants are sorted and indexed as in
        /// OnConfirmStartMission.
        /// </summary>
        [PunRPC]
        private void RPC_RequestMissionStart(PhotonMessageInfo info)
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            // The sender's actor number comes from Photon's message info, not from data sent by
            // the client.
            int requesterActorNumber = info.Sender.ActorNumber;

            if (!CCDS_NetworkManager.Instance)
            {
                CCDS.DebugLogWarning("NetworkManager not available to validate mission start request.");
                return;
            }

            HashSet<int> participantActorNumbers = CCDS_NetworkManager.Instance.GetPlayersInMarker(PhotonViewComp.ViewID);

            if (!participantActorNumbers.Contains(requesterActorNumber))
            {
                CCDS.DebugLogWarning("Player " + requesterActorNumber + " requested mission start but is not at marker.");
                NotifyMissionStartDenied(requesterActorNumber, "You left the marker before the mission could start.");
                return;
            }

            int minPlayers = GetMinPlayersForMission(mission);
            int maxPlayers = GetMaxPlayersForMission(mission);
            int playersInMarker = participantActorNumbers.Count;

            if (maxPlayers > 0 && playersInMarker > maxPlayers)
            {
                CCDS.DebugLogWarning("Mission start request denied: Too many players at marker (" + playersInMarker + "/" + maxPlayers + ").");
                NotifyMissionStartDenied(requesterActorNumber, "Too many players at the marker. Max: " + maxPlayers);
                return;
            }

            if (playersInMarker < minPlayers)
            {
                CCDS.DebugLogWarning("Mission start request denied: Only " + playersInMarker + "/" + minPlayers + " minimum players at marker.");
                NotifyMissionStartDenied(requesterActorNumber, "Not enough players at the marker. Need " + minPlayers + ".");
                return;
            }

            List<int> sortedActorNumbers = new List<int>(participantActorNumbers);
            sortedActorNumbers.Sort();

            int[] actorNumbersArray = new int[sortedActorNumbers.Count];
            int[] spawnIndicesArray = new int[sortedActorNumbers.Count];

            for (int i = 0; i < sortedActorNumbers.Count; i++)
            {
                actorNumbersArray[i] = sortedActorNumbers[i];
                spawnIndicesArray[i] = i;
            }

            ExecuteMissionStart(actorNumbersArray, spawnIndicesArray);
        }

        /// <summary>
        /// Final gate on the master: only a Ready marker may start. Setting Starting before the
        /// broadcast makes any request that arrives before Running is set fail the Ready check, so
        /// the mission cannot start twice.
        /// </summary>
        private void ExecuteMissionStart(int[] actorNumbers, int[] spawnIndices)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                CCDS.DebugLogError("ExecuteMissionStart should only be called by master client!");
                return;
            }

            if (logicalState != MarkerLogicalState.Ready)
            {
                CCDS.DebugLogWarning("Cannot start mission - marker is in " + logicalState + " state!");
                return;
            }

            // Check network before sending RPC
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonViewComp != null)
            {
                logicalState = MarkerLogicalState.Starting;
                PhotonViewComp.RPC("RPC_StartMultiplayerMission", RpcTarget.All, actorNumbers, spawnIndices);
            }
            else
            {
                CCDS.DebugLogError("Cannot send RPC - not connected to Photon or PhotonView missing!");
            }
        }

        /// <summary>
        /// Sends the reason only to the requesting player. If that player has already left the
        /// room, GetPlayer finds no one and nothing is sent.
        /// </summary>
        private void NotifyMissionStartDenied(int actorNumber, string reason)
        {
            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom || PhotonViewComp == null)
                return;

            Player playerToNotify = PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber);
            if (playerToNotify != null)
            {
                PhotonViewComp.RPC("RPC_MissionStartDenied", playerToNotify, reason);
            }
        }

        /// <summary>
        /// Runs on every client, the master included. Mismatched arrays are rejected before any
        /// state changes. Each client then sets Running, clears any pending snapshot and stops its
        /// cooldown. Only clients whose actor number is in the list start the mission; the rest get
        /// the spectate message.
        /// </summary>
        [PunRPC]
        private void RPC_StartMultiplayerMission(int[] actorNumbers, int[] spawnIndices)
        {
            if (actorNumbers.Length != spawnIndices.Length)
            {
                CCDS.DebugLogError("Spawn assignment mismatch! ActorNumbers: " + actorNumbers.Length + ", SpawnIndices: " + spawnIndices.Length);
                return;
            }

            logicalState = MarkerLogicalState.Running;
            networkLogicalState = MarkerLogicalState.Running;
            networkStateReceived = false;

            StopCooldownIfRunning();

            bool isParticipant = true;
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
            {
                int localActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
                // Offline isParticipant stays true. Online, a client not in the list sent by the
                // master is treated as a spectator, even if it is standing at the marker.
                isParticipant = System.Array.IndexOf(actorNumbers, localActorNumber) != -1;
            }

            if (!isParticipant)
            {
                HandleLateJoinerSpectate(actorNumbers);
                return;
            }

            StartMissionForLocalPlayer(actorNumbers, spawnIndices);

            string playerCountMessage = actorNumbers.Length == 1 ? "Mission starting!" : "Mission starting for all " + actorNumbers.Length + " players!";
            CCDS_UI_Informer.Instance.Info(playerCountMessage);
        }

        /// <summary>
        /// Each client starts its own cooldown timer from markerCooldown. The pending snapshot is
        /// dropped so an older Running state cannot replace Cooldown.
        /// </summary>
        [PunRPC]
        private void RPC_HandleMissionCompleted()
        {
            StartCooldown();

            networkLogicalState = MarkerLogicalState.Cooldown;
            networkStateReceived = false;
        }

        /// <summary>
        /// Relays a non-master's completion to all clients, so each client starts the cooldown from
        /// the same broadcast.
        /// </summary>
        [PunRPC]
        private void RPC_RequestMissionCompletion(PhotonMessageInfo info)
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            CCDS.DebugLog("Master received mission completion request from player " + info.Sender.NickName);

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonViewComp != null)
            {
                PhotonViewComp.RPC("RPC_HandleMissionCompleted", RpcTarget.All);
            }
        }

        [PunRPC]
        private void RPC_MissionStartDenied(string reason)
        {
            if (string.IsNullOrEmpty(reason))
                CCDS_UI_Informer.Instance.Info("Mission start denied.");
            else
                CCDS_UI_Informer.Instance.Info(reason);
        }

        /// <summary>
        /// The spectate notice appears only for a player standing at the marker. Elsewhere the
        /// broadcast changes state silently.
        /// </summary>
        private void HandleLateJoinerSpectate(int[] participantActorNumbers)
        {
            if (playerInZone)
            {
                string playerCountText = participantActorNumbers.Length == 1 ? "1 player" : participantActorNumbers.Length + " players";
                CCDS_UI_Informer.Instance.Info("Mission in Progress - Spectating (" + playerCountText + " competing)",
                    "You cannot join missions already in progress.");
            }
        }

        /// <summary>
        /// Order matters here. currentMission is set before activation. Spawn indices are assigned
        /// before Initialize and before the teleport, so GetPlayerSpawnPosition can look up this
        /// player's actor number. Then the vehicle is repaired, the mission's object lists are
        /// toggled, the mission starts and the zone is exited. Offline and single-player calls pass
        /// no arrays and skip the spawn assignment.
        /// </summary>
        private void StartMissionForLocalPlayer(int[] actorNumbers = null, int[] spawnIndices = null)
        {
            if (!CCDS_GameplayManager.Instance || !CCDS_GameplayManager.Instance.player)
            {
                CCDS.DebugLogError("Local player not found!");
                return;
            }

            CCDS_Player player = CCDS_GameplayManager.Instance.player;
            ACCDS_Mission missionToStart = mission;

            if (!missionToStart)
            {
                CCDS.DebugLogError("Mission reference missing!");
                return;
            }

            CCDS_GameplayManager.Instance.currentMission = missionToStart;
            missionToStart.gameObject.SetActive(true);

            // Unity's overloaded null check catches the mission object having been destroyed by
            // code that ran while it was being activated.
            if (!missionToStart)
            {
                CCDS.DebugLogError("Mission was destroyed during SetActive!");
                return;
            }

            bool isMultiplayer = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;
            // Spawn indices are assigned only online and with matching arrays. Otherwise the
            // mission relies on its own spawn logic.
            if (isMultiplayer && actorNumbers != null && spawnIndices != null && actorNumbers.Length == spawnIndices.Length)
            {
                if (missionToStart is ICCDS_MultiplayerMission multiplayerMission)
                {
                    for (int i = 0; i < actorNumbers.Length; i++)
                    {
                        multiplayerMission.PreAssignSpawnIndex(actorNumbers[i], spawnIndices[i]);
                    }
                }
            }

            missionToStart.Initialize();

            if (isMultiplayer)
            {
                TeleportToMultiplayerSpawn(player);
            }
            else
            {
                TeleportToSinglePlayerSpawn(player);
            }

            CCDS.RepairVehicle(player);

            if (mission.gameobjectsToEnable != null)
            {
                foreach (var obj in mission.gameobjectsToEnable)
                {
                    if (obj)
                        obj.SetActive(true);
                }
            }

            if (mission.gameobjectsToDisable != null)
            {
                foreach (var obj in mission.gameobjectsToDisable)
                {
                    if (obj)
                        obj.SetActive(false);
                }
            }

            // startMissionInstantly starts with a countdown of 0; otherwise the mission's own
            // countDown value is passed.
            if (mission.startMissionInstantly)
                CCDS_GameplayManager.Instance.StartMission(0);
            else
                CCDS_GameplayManager.Instance.StartMission(mission.countDown);

            if (!string.IsNullOrEmpty(mission.missionStartInfo))
                CCDS_UI_Informer.Instance.Info(missionName, mission.missionStartInfo);
            else
                CCDS_UI_Informer.Instance.Info(missionName);

            // A mission with traffic only pauses it for a while. Without traffic it is turned off
            // outright.
            if (mission.traffic)
                CCDS.DisableTrafficForAWhile();
            else
                CCDS.ToggleTrafficPermanently(false);

            // Clears this marker's whole tracking set once the mission starts. ExitMarkerZone then
            // unregisters the local actor from a set that is already cleared.
            if (CCDS_NetworkManager.Instance && isMultiplayer)
                CCDS_NetworkManager.Instance.ClearMarkerTracking(PhotonViewComp.ViewID);

            ExitMarkerZone();
        }

        /// <summary>
        /// Asks the mission for a spawn point by the owner's actor number and falls back to the
        /// single-player spawn when the view, the interface or the spawn lookup fails. A successful
        /// lookup with no car controller returns without moving anyone and without the fallback.
        /// </summary>
        private void TeleportToMultiplayerSpawn(CCDS_Player player)
        {
            if (!player.TryGetComponent<PhotonView>(out var playerView))
            {
                CCDS.DebugLogWarning("Player doesn't have PhotonView! Using single-player spawn.");
                TeleportToSinglePlayerSpawn(player);
                return;
            }

            int ownerActorNumber = playerView.Owner.ActorNumber;

            ICCDS_MultiplayerMission multiplayerMission = mission as ICCDS_MultiplayerMission;

            if (multiplayerMission == null)
            {
                CCDS.DebugLogWarning("Mission doesn't implement ICCDS_MultiplayerMission! Using single-player spawn.");
                TeleportToSinglePlayerSpawn(player);
                return;
            }

            if (multiplayerMission.GetPlayerSpawnPosition(ownerActorNumber, out Vector3 spawnPos, out Quaternion spawnRot))
            {
                if (player != null && player.CarController != null)
                {
                    RCCP.Transport(player.CarController, spawnPos, spawnRot);
                    return;
                }
                else
                {
                    return;
                }
            }

            CCDS.DebugLogWarning("Failed to get multiplayer spawn position! Using fallback.");
            TeleportToSinglePlayerSpawn(player);
        }

        /// <summary>
        /// Moves the vehicle to the mission's transportToThisLocation. With no location or no car
        /// controller, only a warning is logged and the player stays where they are.
        /// </summary>
        private void TeleportToSinglePlayerSpawn(CCDS_Player player)
        {
            if (mission.transportToThisLocation && player != null && player.CarController != null)
            {
                Vector3 pos = mission.transportToThisLocation.transform.position;
                Quaternion rot = mission.transportToThisLocation.transform.rotation;
                RCCP.Transport(player.CarController, pos, rot);
            }
            else
            {
                CCDS.DebugLogWarning("No spawn position configured!");
            }
        }

        /// <summary>
        /// Reads the public int field maxPlayersForMission by reflection. Every caller treats the
        /// result 0 as "no upper limit", which is also what a missing field, a null mission or a
        /// failed lookup return. A missing field logs a warning on each call, and the status
        /// refreshes call this often.
        /// </summary>
        private int GetMaxPlayersForMission(ACCDS_Mission missionObj)
        {
            if (missionObj == null) return 0;

            try
            {
                System.Type missionType = missionObj.GetType();

                System.Reflection.FieldInfo fieldInfo = missionType.GetField("maxPlayersForMission",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (fieldInfo != null && fieldInfo.FieldType == typeof(int))
                {
                    return (int)fieldInfo.GetValue(missionObj);
                }

                CCDS.DebugLogWarning("Mission " + missionType.Name + " does not have a public int field 'maxPlayersForMission'!");
                return 0;
            }
            catch (System.Exception ex)
            {
                CCDS.DebugLogError("Reflection failed when accessing maxPlayersForMission field: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Same reflection lookup for minPlayersForMission, defaulting to 1 without a warning. A
        /// mission without the field can start with a single player.
        /// </summary>
        private int GetMinPlayersForMission(ACCDS_Mission missionObj)
        {
            if (missionObj == null) return 1;

            try
            {
                System.Type missionType = missionObj.GetType();

                System.Reflection.FieldInfo fieldInfo = missionType.GetField("minPlayersForMission",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (fieldInfo != null && fieldInfo.FieldType == typeof(int))
                {
                    return (int)fieldInfo.GetValue(missionObj);
                }

                return 1;
            }
            catch (System.Exception ex)
            {
                CCDS.DebugLogError("Reflection failed when accessing minPlayersForMission field: " + ex.Message);
                return 1;
            }
        }

        private CCDS_MissionMarkerInputHandler GetInputHandler()
        {
            if (cachedInputHandler != null)
                return cachedInputHandler;

            cachedInputHandler = CCDS_MissionMarkerInputHandler.Instance;
            return cachedInputHandler;
        }

        /// <summary>
        /// Wraps the key name in TextMeshPro rich-text bold and color tags. "Y" is used when no
        /// settings asset exists.
        /// </summary>
        private string GetConfirmKeyName()
        {
            string keyName = CCDS_Settings.Instance ? CCDS_Settings.Instance.missionConfirmKey.ToString() : "Y";
            return "<b><color=#FFA500>" + keyName + "</color></b>";
        }

        /// <summary>
        /// Picks the color for a state from the effects component, or a built-in fallback when
        /// there is none. The alpha is always forced to 0.5, so even configured colors show half
        /// transparent on the status image.
        /// </summary>
        private Color GetStatusColor(CCDS_MarkerVisualEffects.MarkerState state)
        {
            Color color;

            switch (state)
            {
                case CCDS_MarkerVisualEffects.MarkerState.Available:
                    color = visualEffects != null ? visualEffects.colorAvailable : new Color(0f, 1f, 1f, 1f);
                    break;
                case CCDS_MarkerVisualEffects.MarkerState.Cooldown:
                    color = visualEffects != null ? visualEffects.colorCooldown : new Color(1f, 0f, 0f, 1f);
                    break;
                case CCDS_MarkerVisualEffects.MarkerState.WaitingPlayers:
                    color = visualEffects != null ? visualEffects.colorWaiting : new Color(1f, 0.67f, 0f, 1f);
                    break;
                case CCDS_MarkerVisualEffects.MarkerState.InProgress:
                    color = visualEffects != null ? visualEffects.colorInProgress : new Color(0.6f, 0.2f, 0.8f, 1f);
                    break;
                case CCDS_MarkerVisualEffects.MarkerState.Disabled:
                    color = visualEffects != null ? visualEffects.colorDisabled : new Color(0.5f, 0.5f, 0.5f, 1f);
                    break;
                default:
                    color = visualEffects != null ? visualEffects.colorAvailable : new Color(0f, 1f, 1f, 1f);
                    break;
            }

            color.a = 0.5f;
            return color;
        }

        /// <summary>
        /// Stops the timer and zeroes the countdown without touching logicalState. Callers set the
        /// state themselves.
        /// </summary>
        private void StopCooldownIfRunning()
        {
            if (cooldownCoroutine != null)
            {
                StopCoroutine(cooldownCoroutine);
                cooldownCoroutine = null;
            }

            remainingCooldown = 0;
        }

        /// <summary>
        /// Does nothing when the marker is already in Cooldown, so a repeated completion or cancel
        /// does not restart the timer. Otherwise it resets any timer, sets Cooldown and starts a
        /// fresh markerCooldown wait (15 seconds by default), then refreshes the status text, image
        /// and effects.
        /// </summary>
        private void StartCooldown()
        {
            if (logicalState == MarkerLogicalState.Cooldown)
                return;

            StopCooldownIfRunning();

            logicalState = MarkerLogicalState.Cooldown;
            remainingCooldown = markerCooldown;
            cooldownCoroutine = StartCoroutine(CooldownTimer());

            UpdatePlayerStatus();
            UpdateInteractionStatus();
            UpdateVisualState();
        }

        /// <summary>
        /// Waits for the remainingCooldown value read when the timer starts, in scaled time. It
        /// then returns to Ready, announces availability and raises the cooldown-ended event. A
        /// changed remainingCooldown does not shorten or lengthen a wait already running.
        /// </summary>
        private IEnumerator CooldownTimer()
        {
            yield return new WaitForSeconds(remainingCooldown);

            logicalState = MarkerLogicalState.Ready;
            remainingCooldown = 0;
            cooldownCoroutine = null;

            // Disabling the collider for one frame and enabling it again makes Unity raise
            // OnTriggerEnter again for a player already inside, whose earlier entry was ignored
            // during the cooldown.
            Collider markerCollider = GetComponent<Collider>();
            if (markerCollider != null)
            {
                markerCollider.enabled = false;
                yield return null;
                markerCollider.enabled = true;
            }

            CCDS_UI_Informer.Instance.Info(missionName + " marker is available again!");

            UpdateInteractionStatus();
            UpdateVisualState();

            CCDS_Events.Event_OnMarkerCooldownEnded(this);
        }

        /// <summary>
        /// Fills the panel from the mission settings, then refreshes the player status and
        /// interaction color. With no mission, everything is blanked or hidden and the image gets
        /// the disabled color.
        /// </summary>
        private void UpdateMarkerUI()
        {
            if (!mission)
            {
                if (missionNameText) missionNameText.text = "No Mission";
                if (missionTypeText) missionTypeText.text = "";
                if (missionDescriptionText) missionDescriptionText.text = "";
                if (timeLimitText) timeLimitText.gameObject.SetActive(false);
                if (rewardText) rewardText.gameObject.SetActive(false);
                if (playerStatusText) playerStatusText.gameObject.SetActive(false);
                if (interactionStatusImage) interactionStatusImage.color = GetStatusColor(CCDS_MarkerVisualEffects.MarkerState.Disabled);
                if (cooldownCountdownText) cooldownCountdownText.gameObject.SetActive(false);
                return;
            }

            if (missionNameText)
                missionNameText.text = missionName;

            if (missionTypeText)
            {
                missionTypeText.text = FormatMissionType(mission.GetType().Name);
            }

            if (missionDescriptionText)
                missionDescriptionText.text = missionDescription;

            if (timeLimitText)
            {
                if (mission.timeLimited)
                {
                    timeLimitText.gameObject.SetActive(true);
                    // Splits the time limit into minutes and seconds. Example: 95 shows "Time:
                    // 1:35" with zero-padded seconds, and 45 shows "Time: 45s".
                    int minutes = Mathf.FloorToInt(mission.time / 60);
                    int seconds = Mathf.FloorToInt(mission.time % 60);
                    if (minutes > 0)
                        timeLimitText.text = string.Format("Time: {0}:{1:00}", minutes, seconds);
                    else
                        timeLimitText.text = string.Format("Time: {0}s", seconds);
                }
                else
                {
                    timeLimitText.gameObject.SetActive(false);
                }
            }

            if (rewardText)
            {
                // The reward is shown only when rewards are on and the amount is positive. N0 adds
                // the current culture's digit grouping with no decimals, e.g. "$12,500".
                if (mission.rewardPlayer && mission.reward > 0)
                {
                    rewardText.gameObject.SetActive(true);
                    rewardText.text = string.Format("${0:N0}", mission.reward);
                }
                else
                {
                    rewardText.gameObject.SetActive(false);
                }
            }

            UpdatePlayerStatus();
            UpdateInteractionStatus();
        }

        /// <summary>
        /// Hidden when not in a room. An active mission overrides the count. Otherwise, with min 2
        /// and max 4: 5 players show "5/4 Max Players", 3 show "3 Players Ready" and 1 shows "1/2
        /// Min Players".
        /// </summary>
        private void UpdatePlayerStatus()
        {
            if (!playerStatusText)
                return;

            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            {
                playerStatusText.gameObject.SetActive(false);
                return;
            }

            playerStatusText.gameObject.SetActive(true);

            if (IsMissionInProgress)
            {
                playerStatusText.text = "Mission In Progress";
            }
            else if (CCDS_NetworkManager.Instance)
            {
                int playersInMarker = CCDS_NetworkManager.Instance.GetPlayersInMarker(PhotonViewComp.ViewID).Count;
                int minPlayers = GetMinPlayersForMission(mission);
                int maxPlayers = GetMaxPlayersForMission(mission);

                if (maxPlayers > 0 && playersInMarker > maxPlayers)
                {
                    playerStatusText.text = playersInMarker + "/" + maxPlayers + " Max Players";
                }
                else if (playersInMarker >= minPlayers)
                {
                    playerStatusText.text = playersInMarker + " Players Ready";
                }
                else
                {
                    playerStatusText.text = playersInMarker + "/" + minPlayers + " Min Players";
                }
            }
            else
            {
                playerStatusText.text = "Network Error";
            }
        }

        /// <summary>
        /// Colors the status image in priority order: cooldown, mission in progress, local player
        /// busy on another mission, then the player count while inside the zone. The cooldown color
        /// also marks too many players and a busy player. Outside the zone or offline the marker
        /// shows Available.
        /// </summary>
        private void UpdateInteractionStatus()
        {
            if (!interactionStatusImage)
                return;

            if (IsOnCooldown)
            {
                interactionStatusImage.color = GetStatusColor(CCDS_MarkerVisualEffects.MarkerState.Cooldown);
                return;
            }

            if (IsMissionInProgress)
            {
                interactionStatusImage.color = GetStatusColor(CCDS_MarkerVisualEffects.MarkerState.InProgress);
                return;
            }

            if (CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player && CCDS_GameplayManager.Instance.player.OnMission)
            {
                interactionStatusImage.color = GetStatusColor(CCDS_MarkerVisualEffects.MarkerState.Cooldown);
                return;
            }

            if (playerInZone)
            {
                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && CCDS_NetworkManager.Instance)
                {
                    int playersInMarker = CCDS_NetworkManager.Instance.GetPlayersInMarker(PhotonViewComp.ViewID).Count;
                    int minPlayers = GetMinPlayersForMission(mission);
                    int maxPlayers = GetMaxPlayersForMission(mission);

                    if (maxPlayers > 0 && playersInMarker > maxPlayers)
                    {
                        interactionStatusImage.color = GetStatusColor(CCDS_MarkerVisualEffects.MarkerState.Cooldown);
                    }
                    else if (playersInMarker >= minPlayers)
                    {
                        interactionStatusImage.color = GetStatusColor(CCDS_MarkerVisualEffects.MarkerState.Available);
                    }
                    else
                    {
                        interactionStatusImage.color = GetStatusColor(CCDS_MarkerVisualEffects.MarkerState.WaitingPlayers);
                    }
                }
                else
                {
                    interactionStatusImage.color = GetStatusColor(CCDS_MarkerVisualEffects.MarkerState.Available);
                }
            }
            else
            {
                interactionStatusImage.color = GetStatusColor(CCDS_MarkerVisualEffects.MarkerState.Available);
            }
        }

        /// <summary>
        /// Turns a type name into a label by removing the known prefix and the "_MP" suffix, then
        /// spacing lowercase-to-uppercase boundaries. Example:
        /// "CCDS_MissionObjective_Trailblazer_MP" becomes "Trailblazer", and "CCDS_TimeTrial"
        /// becomes "Time Trial".
        /// </summary>
        private string FormatMissionType(string typeName)
        {
            if (typeName.StartsWith("CCDS_MissionObjective_"))
                typeName = typeName.Substring("CCDS_MissionObjective_".Length);
            else if (typeName.StartsWith("CCDS_"))
                typeName = typeName.Substring("CCDS_".Length);

            if (typeName.EndsWith("_MP"))
                typeName = typeName.Substring(0, typeName.Length - 3);

            System.Text.StringBuilder result = new System.Text.StringBuilder();

            for (int i = 0; i < typeName.Length; i++)
            {
                // A space goes only before an uppercase letter that follows a non-uppercase one,
                // so a run of capitals stays together as one word.
                if (i > 0 && char.IsUpper(typeName[i]) && !char.IsUpper(typeName[i - 1]))
                    result.Append(' ');

                result.Append(typeName[i]);
            }

            return result.ToString();
        }

        private void ShowMissionTutorial()
        {
            if (CCDS_TutorialManager.Instance != null)
            {
                CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.MissionSystem_Overview);
                CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.MissionSystem_Types);
            }
        }

        /// <summary>
        /// Same priority order as UpdateInteractionStatus, except a local player busy on another
        /// mission shows Disabled here. Too many players borrows the Cooldown state, too few shows
        /// WaitingPlayers, and everything else shows Available.
        /// </summary>
        private void UpdateVisualState()
        {
            if (!visualEffects)
                return;

            if (IsOnCooldown)
            {
                visualEffects.SetMarkerState(CCDS_MarkerVisualEffects.MarkerState.Cooldown);
            }
            else if (IsMissionInProgress)
            {
                visualEffects.SetMarkerState(CCDS_MarkerVisualEffects.MarkerState.InProgress);
            }
            else if (CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player && CCDS_GameplayManager.Instance.player.OnMission)
            {
                visualEffects.SetMarkerState(CCDS_MarkerVisualEffects.MarkerState.Disabled);
            }
            else if (playerInZone)
            {
                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && CCDS_NetworkManager.Instance)
                {
                    int playersInMarker = CCDS_NetworkManager.Instance.GetPlayersInMarker(PhotonViewComp.ViewID).Count;
                    int minPlayers = GetMinPlayersForMission(mission);
                    int maxPlayers = GetMaxPlayersForMission(mission);

                    if (maxPlayers > 0 && playersInMarker > maxPlayers)
                    {
                        visualEffects.SetMarkerState(CCDS_MarkerVisualEffects.MarkerState.Cooldown);
                        return;
                    }
                    else if (playersInMarker < minPlayers)
                    {
                        visualEffects.SetMarkerState(CCDS_MarkerVisualEffects.MarkerState.WaitingPlayers);
                        return;
                    }
                }
                visualEffects.SetMarkerState(CCDS_MarkerVisualEffects.MarkerState.Available);
            }
            else
            {
                visualEffects.SetMarkerState(CCDS_MarkerVisualEffects.MarkerState.Available);
            }
        }

        private void OnDrawGizmos()
        {
        }

        /// <summary>
        /// The writing side sends logicalState as one byte followed by remainingCooldown as a
        /// float. Readers take them in the same order and only store them and set the flag, leaving
        /// Update or WaitForInitialStateSync to apply them.
        /// </summary>
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                stream.SendNext((byte)logicalState);
                stream.SendNext(remainingCooldown);
            }
            else
            {
                networkLogicalState = (MarkerLogicalState)(byte)stream.ReceiveNext();
                networkRemainingCooldown = (float)stream.ReceiveNext();
                networkStateReceived = true;
            }
        }

        /// <summary>
        /// Maps the logical state onto an effects state. Starting and Running both show InProgress,
        /// and any value outside the enum shows Available.
        /// </summary>
        private CCDS_MarkerVisualEffects.MarkerState GetCurrentMarkerStateForNetwork()
        {
            switch (logicalState)
            {
                case MarkerLogicalState.Cooldown:
                    return CCDS_MarkerVisualEffects.MarkerState.Cooldown;
                case MarkerLogicalState.Starting:
                case MarkerLogicalState.Running:
                    return CCDS_MarkerVisualEffects.MarkerState.InProgress;
                case MarkerLogicalState.Ready:
                default:
                    return CCDS_MarkerVisualEffects.MarkerState.Available;
            }
        }

        /// <summary>
        /// Copies the stored snapshot into local state on a non-master client. Leaving Cooldown
        /// stops the local timer; being in Cooldown takes the remaining seconds from the snapshot.
        /// The status displays refresh only when the state changed.
        /// </summary>
        private void ApplyNetworkState()
        {
            if (PhotonNetwork.IsMasterClient)
                return;

            bool stateChanged = false;

            if (logicalState != networkLogicalState)
            {
                MarkerLogicalState wasState = logicalState;
                logicalState = networkLogicalState;
                stateChanged = true;

                if (wasState == MarkerLogicalState.Cooldown && logicalState != MarkerLogicalState.Cooldown)
                {
                    StopCooldownIfRunning();
                }
                else if (logicalState == MarkerLogicalState.Cooldown && cooldownCoroutine == null)
                {
                    remainingCooldown = networkRemainingCooldown;
                }
            }

            // Resyncing the seconds on every snapshot while in Cooldown keeps the local countdown
            // in Update close to the writer's value.
            if (logicalState == MarkerLogicalState.Cooldown)
            {
                remainingCooldown = networkRemainingCooldown;
            }

            if (stateChanged)
            {
                UpdateVisualState();
                UpdateInteractionStatus();
                UpdatePlayerStatus();
            }

            // Cooldown, Starting and Running are pushed to the effects on every applied snapshot,
            // even without a change. Ready is left to UpdateVisualState, so the zone and
            // player-count states it sets are not overwritten.
            if (visualEffects != null)
            {
                if (logicalState == MarkerLogicalState.Cooldown ||
                    logicalState == MarkerLogicalState.Running ||
                    logicalState == MarkerLogicalState.Starting)
                {
                    visualEffects.SetMarkerState(GetCurrentMarkerStateForNetwork());
                }
            }
        }
    }
}
