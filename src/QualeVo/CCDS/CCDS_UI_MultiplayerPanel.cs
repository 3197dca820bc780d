/*
 * Drives a Photon PUN multiplayer menu. The flow starts with a confirmation panel that has a
 * region dropdown and continues to a main menu with quick join, create room, join by code and
 * browse actions. Each action goes to the marker that opened the panel when there is one, and
 * otherwise to the network manager singleton or PhotonNetwork directly. Button handlers set the
 * shared flags waitingForConnection, waitingForLobby, waitingToShowBrowse, isProcessing and
 * mainMenuShownAfterConnect before they start asynchronous network calls. The PUN callbacks read
 * and clear those flags to choose which section to show next. ShowPanel must be called first.
 * Joining a room by any path ends in OnJoinedRoom, which closes the panel after a one-second
 * delay.
 */
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Main multiplayer UI panel with room management.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS UI Multiplayer Panel")]
    public class CCDS_UI_MultiplayerPanel : ACCDS_PunComponent
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        #region Header Main Panel

        [Header("Main Panel")]
        [Tooltip("Main panel GameObject that will be shown/hidden")]
        public GameObject mainPanel;

        [Tooltip("Title text displaying 'Multiplayer'")]
        public TextMeshProUGUI titleText;

        [Tooltip("Text showing connection status")]
        public TextMeshProUGUI statusText;

        #endregion

        #region Header Confirmation Panel

        [Header("Confirmation Panel")]
        [Tooltip("Confirmation panel shown when entering marker")]
        public GameObject multiplayerConfirmPanel;

        [Tooltip("Title text for confirmation panel")]
        public TextMeshProUGUI confirmTitleText;

        [Tooltip("Message text for confirmation panel")]
        public TextMeshProUGUI confirmMessageText;

        [Tooltip("Button to confirm entering multiplayer")]
        public Button confirmEnterButton;

        [Tooltip("Button to cancel and exit marker")]
        public Button confirmCancelButton;

        [Tooltip("Dropdown for selecting Photon Cloud region")]
        public TMP_Dropdown regionDropdown;

        [Tooltip("Label text explaining region selection")]
        public TextMeshProUGUI regionInfoText;

        #endregion

        #region Header Main Menu Section

        [Header("Main Menu Section")]
        [Tooltip("Main menu panel with Quick Join, Create Room, etc.")]
        public GameObject mainMenuSection;

        [Tooltip("Button for quick joining a random room")]
        public Button quickJoinButton;

        [Tooltip("Button to show create room panel")]
        public Button createRoomButton;

        [Tooltip("Button to show room list")]
        public Button browseRoomsButton;

        [Tooltip("Button to join room by entering room name/code")]
        public Button joinByCodeButton;

        [Tooltip("Button to exit multiplayer menu")]
        public Button backButton;

        #endregion

        #region Header Create Room Section

        [Header("Create Room Section")]
        [Tooltip("Panel for creating a new room")]
        public GameObject createRoomSection;

        [Tooltip("Input field for entering room name")]
        public TMP_InputField roomNameInput;

        [Tooltip("Slider to select maximum players (2-20)")]
        public Slider maxPlayersSlider;

        [Tooltip("Text displaying selected max players")]
        public TextMeshProUGUI maxPlayersText;

        [Tooltip("Toggle to make room private (not visible in browser)")]
        public Toggle privateRoomToggle;

        [Tooltip("Button to confirm and create the room")]
        public Button confirmCreateButton;

        [Tooltip("Button to cancel room creation")]
        public Button cancelCreateButton;

        #endregion

        #region Header Join By Code Section

        [Header("Join by Code Section")]
        [Tooltip("Panel for joining room by code/name")]
        public GameObject joinByCodeSection;

        [Tooltip("Input field for entering room code")]
        public TMP_InputField roomCodeInput;

        [Tooltip("Button to confirm joining by code")]
        public Button confirmJoinButton;

        [Tooltip("Button to cancel join by code")]
        public Button cancelJoinButton;

        #endregion

        #region Header Browse Rooms Section

        [Header("Browse Rooms Section")]
        [Tooltip("Panel showing available rooms")]
        public GameObject browseRoomsSection;

        [Tooltip("Container where room items will be instantiated")]
        public Transform roomListContainer;

        [Tooltip("Prefab used for each room in the list")]
        public GameObject roomItemPrefab;

        [Tooltip("Button to refresh room list")]
        public Button refreshButton;

        [Tooltip("Button to go back from room browser")]
        public Button backFromBrowseButton;

        [Tooltip("Text displayed when no rooms found")]
        public TextMeshProUGUI noRoomsText;

        #endregion

        #region Header Loading Section

        [Header("Loading Section")]
        [Tooltip("Loading overlay panel")]
        public GameObject loadingPanel;

        [Tooltip("Text showing loading status")]
        public TextMeshProUGUI loadingText;

        #endregion

        #region Header Room Lobby Section (Unused)

        [Header("Room Lobby Section (Unused - Game Starts Immediately)")]
        [Tooltip("Legacy lobby panel - kept for compatibility but not used")]
        public GameObject roomLobbySection;
        [Tooltip("Legacy field - room name text")]
        public TextMeshProUGUI roomNameText;
        [Tooltip("Legacy field - player count text")]
        public TextMeshProUGUI playerCountText;
        [Tooltip("Legacy field - player list container")]
        public Transform playerListContainer;
        [Tooltip("Legacy field - player item prefab")]
        public GameObject playerItemPrefab;
        [Tooltip("Legacy field - mission dropdown")]
        public TMP_Dropdown missionDropdown;
        [Tooltip("Legacy field - ready toggle (removed)")]
        public Toggle readyToggle;
        [Tooltip("Legacy field - start button (removed)")]
        public Button startButton;
        [Tooltip("Legacy field - leave room button")]
        public Button leaveRoomButton;

        #endregion

        /// <summary>
        /// Rows instantiated by CreateRoomItem are kept here so ClearRoomList can destroy them
        /// before each redraw; without it, rows would pile up in the container on every refresh.
        /// </summary>
        private List<GameObject> roomItemsList = new List<GameObject>();
        /// <summary>
        /// ClearPlayerList destroys whatever this holds when HidePanel runs.
        /// </summary>
        private List<GameObject> playerItemsList = new List<GameObject>();
        /// <summary>
        /// Cleared when the lobby is joined, then updated by each OnRoomListUpdate; RefreshRoomList only
        /// reads it.
        /// </summary>
        private List<RoomInfo> cachedRoomList = new List<RoomInfo>();

        /// <summary>
        /// Set by ShowPanel and cleared by HidePanel. While it is non-null, the button handlers
        /// pass quick join, create, join and browse requests to the marker instead of calling the
        /// network manager from this class.
        /// </summary>
        private CCDS_Marker_Multiplayer currentMarker;
        /// <summary>
        /// True while a connection started from the confirmation step is pending. It makes
        /// CanUseActionButtons return false, and OnJoinedLobby, WaitForConnectionFromUI,
        /// OnLeftRoom, OnDisconnected and HidePanel clear it.
        /// </summary>
        private bool waitingForConnection = false;
        /// <summary>
        /// Set when an action needed the lobby first. While it is set, OnConnectedToMaster asks for
        /// the lobby again and CanUseActionButtons keeps the menu buttons disabled. OnJoinedLobby
        /// clears it.
        /// </summary>
        private bool waitingForLobby = false;
        /// <summary>
        /// Tells OnJoinedLobby to open the browse section rather than the main menu once the lobby
        /// join that browsing asked for has completed.
        /// </summary>
        private bool waitingToShowBrowse = false;
        /// <summary>
        /// Re-entry guard for the handlers that start network work. It is always set together with
        /// SetButtonsInteractable(false), and it is cleared when any section is shown again.
        /// </summary>
        private bool isProcessing = false;
        /// <summary>
        /// True once the main menu has been shown for this connection. ShowMainPanel returns early
        /// when it is set, and OnJoinedLobby then only refreshes the button state instead of
        /// resetting the sections and the default room settings.
        /// </summary>
        private bool mainMenuShownAfterConnect = false;
        /// <summary>
        /// Handle of the running 15-second quick join timeout. Join, leave, fail and disconnect
        /// callbacks use it to stop the timeout before it can show the main menu over a result.
        /// </summary>
        private Coroutine quickJoinTimeoutCoroutine = null;
        /// <summary>
        /// When this is non-empty, OnMasterClientSwitched uses it as the notice title and then sets
        /// it back to null.
        /// </summary>
        private string lastPlayerLeftName = null;

        /// <summary>
        /// Fallback mission type. CreateRoom uses it when the network manager has none, and
        /// StartMultiplayerGame puts it in the start notice.
        /// </summary>
        private string defaultMissionType = "FreeRoam";

        /// <summary>
        /// Event triggered when the auto-start/multiplayer prompt is cancelled by the user (Back button).
        /// </summary>
        public System.Action OnAutoStartCancelled;

        #region Unity Lifecycle

        /// <summary>
        /// Listeners are added once, in Awake, so the same handler is never registered twice. The
        /// panels start hidden so nothing shows until ShowPanel or ShowMainPanel is called.
        /// </summary>
        private void Awake()
        {
            SetupButtonListeners();

            if (mainPanel)
                mainPanel.SetActive(false);

            if (multiplayerConfirmPanel)
                multiplayerConfirmPanel.SetActive(false);

            if (roomLobbySection)
                roomLobbySection.SetActive(false);
        }

        public override void OnEnable()
        {
            base.OnEnable();
        }

        public override void OnDisable()
        {
            base.OnDisable();
        }

        /// <summary>
        /// The cancel buttons of the create and join-by-code sections and the back button of the
        /// browse section all return to ShowMainMenu. The ready toggle, the start button and the
        /// mission dropdown are hidden here and get no handlers.
        /// </summary>
        private void SetupButtonListeners()
        {
            if (confirmEnterButton)
                confirmEnterButton.onClick.AddListener(OnConfirmEnterClicked);

            if (confirmCancelButton)
                confirmCancelButton.onClick.AddListener(OnConfirmCancelClicked);

            if (quickJoinButton)
                quickJoinButton.onClick.AddListener(OnQuickJoinClicked);

            if (createRoomButton)
                createRoomButton.onClick.AddListener(OnCreateRoomClicked);

            if (browseRoomsButton)
                browseRoomsButton.onClick.AddListener(OnBrowseRoomsClicked);

            if (joinByCodeButton)
                joinByCodeButton.onClick.AddListener(OnJoinByCodeClicked);

            if (backButton)
                backButton.onClick.AddListener(OnBackClicked);

            if (confirmCreateButton)
                confirmCreateButton.onClick.AddListener(OnConfirmCreateClicked);

            if (cancelCreateButton)
                cancelCreateButton.onClick.AddListener(ShowMainMenu);

            if (confirmJoinButton)
                confirmJoinButton.onClick.AddListener(OnConfirmJoinClicked);

            if (cancelJoinButton)
                cancelJoinButton.onClick.AddListener(ShowMainMenu);

            // Refresh only redraws rows from cachedRoomList. It sends no request, because the
            // lobby pushes changes through OnRoomListUpdate.
            if (refreshButton)
                refreshButton.onClick.AddListener(RefreshRoomList);

            if (backFromBrowseButton)
                backFromBrowseButton.onClick.AddListener(ShowMainMenu);

            if (readyToggle)
                readyToggle.gameObject.SetActive(false);

            if (startButton)
                startButton.gameObject.SetActive(false);

            if (leaveRoomButton)
                leaveRoomButton.onClick.AddListener(OnLeaveRoomClicked);

            // Keeps maxPlayersText in step with the slider. Because setting the slider value from
            // code also invokes onValueChanged when the value changes, ApplyDefaultRoomSettings
            // updates the label as well.
            if (maxPlayersSlider)
                maxPlayersSlider.onValueChanged.AddListener(OnMaxPlayersChanged);

            if (missionDropdown)
                missionDropdown.gameObject.SetActive(false);
        }

        #endregion

        #region Panel Management

        /// <summary>
        /// Entry point, and it may be called with a null marker. It resets every wait flag so
        /// values left over from an earlier session cannot keep the buttons locked, then shows the
        /// overview tutorial and the confirmation step.
        /// </summary>
        public void ShowPanel(CCDS_Marker_Multiplayer marker = null)
        {
            currentMarker = marker;
            waitingForConnection = false;
            waitingToShowBrowse = false;
            waitingForLobby = false;
            mainMenuShownAfterConnect = false;
            isProcessing = false;
            // The confirmation buttons are driven by the same SetButtonsInteractable call as the
            // menu buttons, so they must be re-enabled here or Enter and Cancel could stay greyed
            // out from a previous session.
            SetButtonsInteractable(true);
            ShowMultiplayerTutorial();
            ShowConfirmationPanel();
        }

        private void ShowConfirmationPanel()
        {
            if (!multiplayerConfirmPanel)
            {
                QualeVo.CCDS.CCDS.DebugLogError("CCDS UI Multiplayer Panel: Confirmation panel is not assigned!");
                if (currentMarker)
                {
                    QualeVo.CCDS.CCDS.DebugLogWarning("CCDS UI Multiplayer Panel: No confirmation panel, letting marker handle confirmation.");
                    // With no confirmation panel, the marker is told that the player confirmed.
                    // The flag lets OnJoinedLobby hide the loading overlay and clear the wait once
                    // the connection the marker starts has completed.
                    waitingForConnection = true;
                    currentMarker.OnPlayerConfirmedMultiplayer();
                }
                else
                {
                    CCDS_UI_Informer.Instance.Info("Multiplayer confirmation UI not configured!");
                    QualeVo.CCDS.CCDS.DebugLogError("CCDS UI Multiplayer Panel: Cannot enter multiplayer without confirmation UI!");
                    HidePanel(); // Close if we can't even show error
                }
                return;
            }

            multiplayerConfirmPanel.SetActive(true);

            if (confirmTitleText)
                confirmTitleText.text = "Enter Multiplayer Mode";

            if (confirmMessageText)
                confirmMessageText.text =
                    "Join the online multiplayer experience!\n\n" +
                    "- Race against other players\n" +
                    "- Create or join rooms\n" +
                    "- Instant gameplay - no waiting!\n\n" +
                    "Do you want to enter multiplayer mode?";

            // Populate region dropdown
            if (regionDropdown)
            {
                // The options are cleared first so that opening the panel again does not append a
                // second set of thirteen entries.
                regionDropdown.ClearOptions();

                // The order of these entries is the contract with both switch statements in
                // GetSelectedRegionCode and GetRegionDropdownIndex. Inserting or moving an entry
                // means updating all three places, or the wrong region code is saved.
                List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
                options.Add(new TMP_Dropdown.OptionData("Best Region (Auto)")); // 0 = Best/default
                options.Add(new TMP_Dropdown.OptionData("US - USA East"));       // 1
                options.Add(new TMP_Dropdown.OptionData("EU - Europe"));         // 2
                options.Add(new TMP_Dropdown.OptionData("Asia"));                // 3
                options.Add(new TMP_Dropdown.OptionData("JP - Japan"));          // 4
                options.Add(new TMP_Dropdown.OptionData("AU - Australia"));      // 5
                options.Add(new TMP_Dropdown.OptionData("USW - USA West"));      // 6
                options.Add(new TMP_Dropdown.OptionData("SA - South America"));  // 7
                options.Add(new TMP_Dropdown.OptionData("CAE - Canada East"));   // 8
                options.Add(new TMP_Dropdown.OptionData("IN - India"));          // 9
                options.Add(new TMP_Dropdown.OptionData("KR - South Korea"));    // 10
                options.Add(new TMP_Dropdown.OptionData("TR - Turkey"));         // 11
                options.Add(new TMP_Dropdown.OptionData("RU - Russia"));         // 12

                regionDropdown.AddOptions(options);

                // Restore last selected region from save data
                string lastRegion = "";
                // Without save data the empty string stays in place and maps to index 0, the
                // automatic best-region entry.
                if (CCDS_SaveGameManager.saveData != null)
                    lastRegion = CCDS_SaveGameManager.saveData.preferredRegion;
                // For example, a saved "EU" is lower-cased to "eu" and maps to index 2, so "EU -
                // Europe" is preselected. An unknown code falls back to 0.
                regionDropdown.value = GetRegionDropdownIndex(lastRegion);
                // Redraws the dropdown caption so it matches the value that was just set from
                // code.
                regionDropdown.RefreshShownValue();
            }

            if (regionInfoText)
                regionInfoText.text = "Select your preferred region for optimal connection:";
        }

        /// <summary>
        /// Chooses among the states in a fixed order. If the menu is already shown and the client
        /// is connected, it returns. If the client is in a room, the game starts. If it is not
        /// connected, it waits. If it is not in the lobby, it joins the lobby and lets
        /// OnJoinedLobby finish. Otherwise it shows the menu with default room settings.
        /// </summary>
        public void ShowMainPanel()
        {
            // Hide multiplayer confirmation panel
            if (multiplayerConfirmPanel)
                multiplayerConfirmPanel.SetActive(false);

            // Show main menu panel
            if (mainPanel)
                mainPanel.SetActive(true);

            if (titleText)
                titleText.text = "Multiplayer";

            UpdateConnectionStatus();

            // Returning here keeps the current section and whatever the player typed when this is
            // called again after the menu is already up.
            if (mainMenuShownAfterConnect && PhotonNetwork.IsConnectedAndReady)
            {
                return;
            }

            // A client that is already in a room skips the menu, and StartMultiplayerGame closes
            // the panel.
            if (PhotonNetwork.InRoom)
            {
                StartMultiplayerGame(defaultMissionType);
                return;
            }

            if (!PhotonNetwork.IsConnectedAndReady)
            {
                ShowLoading("Connecting to online services...");
                QualeVo.CCDS.CCDS.DebugLogWarning("CCDS UI Multiplayer Panel: Not connected to Photon yet. Waiting for connection...");
                // Completion comes later from OnJoinedLobby or from WaitForConnectionFromUI, which
                // calls this method again once the client is connected.
                waitingForConnection = true;
                return;
            }

            if (!PhotonNetwork.InLobby)
            {
                // The buttons are locked until OnJoinedLobby runs. Because
                // mainMenuShownAfterConnect is false at this point, that callback takes its last
                // branch, which shows the menu and applies the default room settings.
                waitingForLobby = true;
                isProcessing = true;
                SetButtonsInteractable(false);
                ShowLoading("Joining lobby...");
                // The network manager's JoinLobby is preferred, with PhotonNetwork.JoinLobby as
                // the fallback. The same pattern repeats in every handler that needs the lobby.
                if (CCDS_NetworkManager.Instance != null)
                    CCDS_NetworkManager.Instance.JoinLobby();
                else
                    PhotonNetwork.JoinLobby();
                return;
            }

            // Applying the defaults each time the menu is first shown for a connection gives the
            // room name a new random number.
            ShowMainMenuAfterConnection();
            ApplyDefaultRoomSettings();
            waitingForConnection = false;
        }

        /// <summary>
        /// Full reset for closing: it clears the flags, stops the quick join timeout so it cannot
        /// reopen the main menu later, destroys the list rows and drops the marker. It leaves the
        /// Photon connection as it is.
        /// </summary>
        public void HidePanel()
        {
            waitingForConnection = false;
            waitingToShowBrowse = false;
            waitingForLobby = false;
            mainMenuShownAfterConnect = false;
            isProcessing = false;
            SetButtonsInteractable(true);

            if (quickJoinTimeoutCoroutine != null)
            {
                StopCoroutine(quickJoinTimeoutCoroutine);
                quickJoinTimeoutCoroutine = null;
            }

            if (mainPanel)
                mainPanel.SetActive(false);

            if (multiplayerConfirmPanel)
                multiplayerConfirmPanel.SetActive(false);

            ClearRoomList();
            ClearPlayerList();

            currentMarker = null;
        }

        /// <summary>
        /// The region is saved before any connection starts. There are three outcomes. A marker
        /// takes over the connection, or the network manager connects to the chosen region while a
        /// polling coroutine waits, or the panel closes with an error. A client that is already
        /// connected goes straight to ShowMainPanel.
        /// </summary>
        private void OnConfirmEnterClicked()
        {
            if (isProcessing)
                return;

            isProcessing = true;
            SetButtonsInteractable(false);

            if (multiplayerConfirmPanel)
                multiplayerConfirmPanel.SetActive(false);

            // Save selected region BEFORE connecting (so it's used during connection)
            string selectedRegion = GetSelectedRegionCode();
            if (CCDS_SaveGameManager.saveData != null)
            {
                CCDS_SaveGameManager.saveData.preferredRegion = selectedRegion;
                CCDS_SaveGameManager.MarkDirty();
            }

            if (!PhotonNetwork.IsConnectedAndReady)
            {
                if (currentMarker)
                {
                    waitingForConnection = true;
                    // For example, dropdown index 2 gives "eu" and the text "Connecting to EU...",
                    // while index 0 gives an empty code and "Connecting to best region...".
                    ShowLoading("Connecting to " + (string.IsNullOrEmpty(selectedRegion) ? "best region" : selectedRegion.ToUpper()) + "...");
                    // In the marker path no timeout coroutine is started here. The wait is ended
                    // by OnJoinedLobby clearing waitingForConnection.
                    currentMarker.OnPlayerConfirmedMultiplayer();
                }
                else if (CCDS_NetworkManager.Instance)
                {
                    waitingForConnection = true;
                    ShowLoading("Connecting to " + (string.IsNullOrEmpty(selectedRegion) ? "best region" : selectedRegion.ToUpper()) + "...");
                    CCDS_NetworkManager.Instance.ConnectToRegion(selectedRegion);

                    // Polls for up to 10 seconds. The coroutine then either shows the main panel
                    // or closes the panel and raises OnAutoStartCancelled.
                    StartCoroutine(WaitForConnectionFromUI());
                }
                else
                {
                    QualeVo.CCDS.CCDS.DebugLogError("CCDS_NetworkManager not found in scene!");
                    CCDS_UI_Informer.Instance.Info("Network manager not available!");
                    HidePanel(); // Close - can't connect without network manager
                }
            }
            else
            {
                // isProcessing is still true at this point. ShowMainPanel clears it through
                // ShowMainMenu when it reaches the menu, or leaves it set while it waits for the
                // lobby.
                ShowMainPanel();
            }
        }

        /// <summary>
        /// Cancel does not disconnect, unlike the back button. With a marker, the marker's
        /// OnBackPressed decides what happens next. Without one, the panel closes and listeners of
        /// OnAutoStartCancelled are notified.
        /// </summary>
        private void OnConfirmCancelClicked()
        {
            if (multiplayerConfirmPanel)
                multiplayerConfirmPanel.SetActive(false);

            if (currentMarker)
            {
                currentMarker.OnBackPressed();
            }
            else
            {
                HidePanel();
                if (OnAutoStartCancelled != null)
                    OnAutoStartCancelled();
            }
        }

        /// <summary>
        /// isProcessing is always cleared here, but the buttons are only re-enabled when
        /// CanUseActionButtons allows it. After an error callback they therefore stay disabled
        /// until the client is connected and in the lobby.
        /// </summary>
        private void ShowMainMenu()
        {
            HideAllSections();
            if (mainMenuSection)
                mainMenuSection.SetActive(true);
            isProcessing = false;
            SetButtonsInteractable(CanUseActionButtons());
            UpdateConnectionStatus();
        }

        private void ShowMainMenuAfterConnection()
        {
            ShowMainMenu();
            // The flag is set after ShowMainMenu so that later ShowMainPanel calls and
            // OnJoinedLobby leave this menu state alone.
            mainMenuShownAfterConnect = true;
        }

        /// <summary>
        /// The slider's default comes from the marker's defaultMaxPlayers, or 8 when there is no
        /// marker. Its range is 2 to 20, the same bounds CreateRoom clamps to.
        /// </summary>
        private void ApplyDefaultRoomSettings()
        {
            if (maxPlayersSlider)
            {
                maxPlayersSlider.value = currentMarker ? currentMarker.defaultMaxPlayers : 8;
                maxPlayersSlider.minValue = 2;
                maxPlayersSlider.maxValue = 20;
            }

            if (roomNameInput)
            {
                roomNameInput.text = GenerateRoomName();
            }
        }

        /// <summary>
        /// The private toggle is reset every time the section opens. The room name and the player
        /// count keep the values set by ApplyDefaultRoomSettings or typed earlier.
        /// </summary>
        private void ShowCreateRoom()
        {
            HideAllSections();
            if (createRoomSection)
                createRoomSection.SetActive(true);
            isProcessing = false;
            SetButtonsInteractable(CanUseActionButtons());

            if (privateRoomToggle)
                privateRoomToggle.isOn = false;
        }

        /// <summary>
        /// The code field is emptied each time, so an earlier attempt's text is never resubmitted.
        /// </summary>
        private void ShowJoinByCode()
        {
            HideAllSections();
            if (joinByCodeSection)
                joinByCodeSection.SetActive(true);
            isProcessing = false;
            SetButtonsInteractable(CanUseActionButtons());

            if (roomCodeInput)
                roomCodeInput.text = "";
        }

        /// <summary>
        /// Draws the cached list at once. While this section stays active, OnRoomListUpdate redraws
        /// it as the lobby sends changes.
        /// </summary>
        private void ShowBrowseRooms()
        {
            HideAllSections();
            if (browseRoomsSection)
                browseRoomsSection.SetActive(true);
            isProcessing = false;
            SetButtonsInteractable(CanUseActionButtons());
            RefreshRoomList();
        }

        /// <summary>
        /// The loading overlay is part of this set, so switching to any section also removes a
        /// loading message that is still showing.
        /// </summary>
        private void HideAllSections()
        {
            if (mainMenuSection) mainMenuSection.SetActive(false);
            if (createRoomSection) createRoomSection.SetActive(false);
            if (joinByCodeSection) joinByCodeSection.SetActive(false);
            if (browseRoomsSection) browseRoomsSection.SetActive(false);
            if (roomLobbySection) roomLobbySection.SetActive(false);
            if (loadingPanel) loadingPanel.SetActive(false);
        }

        /// <summary>
        /// The overlay sits on top of whichever section is active. Callers pair it with
        /// HideLoading, HideAllSections or a callback that clears it.
        /// </summary>
        private void ShowLoading(string message)
        {
            if (loadingPanel)
                loadingPanel.SetActive(true);
            if (loadingText)
                loadingText.text = message;
        }

        /// <summary>
        /// Only the overlay is hidden, and no section is shown. Callers that need a menu call
        /// ShowMainMenu as well.
        /// </summary>
        private void HideLoading()
        {
            if (loadingPanel)
                loadingPanel.SetActive(false);
        }

        /// <summary>
        /// The confirmation buttons and all menu buttons are switched together. The join buttons on
        /// room rows and the leave button are not part of this set.
        /// </summary>
        private void SetButtonsInteractable(bool interactable)
        {
            if (quickJoinButton) quickJoinButton.interactable = interactable;
            if (createRoomButton) createRoomButton.interactable = interactable;
            if (browseRoomsButton) browseRoomsButton.interactable = interactable;
            if (joinByCodeButton) joinByCodeButton.interactable = interactable;
            if (backButton) backButton.interactable = interactable;
            if (confirmEnterButton) confirmEnterButton.interactable = interactable;
            if (confirmCancelButton) confirmCancelButton.interactable = interactable;
            if (confirmCreateButton) confirmCreateButton.interactable = interactable;
            if (cancelCreateButton) cancelCreateButton.interactable = interactable;
            if (confirmJoinButton) confirmJoinButton.interactable = interactable;
            if (cancelJoinButton) cancelJoinButton.interactable = interactable;
            if (refreshButton) refreshButton.interactable = interactable;
            if (backFromBrowseButton) backFromBrowseButton.interactable = interactable;
        }

        /// <summary>
        /// All five conditions must hold. For example, a client that is connected and in the lobby
        /// but still has isProcessing set gets false.
        /// </summary>
        private bool CanUseActionButtons()
        {
            return PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InLobby && !waitingForConnection && !waitingForLobby && !isProcessing;
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// When the client is not in the lobby, this only starts the lobby join and returns. The
        /// search does not resume by itself; the buttons come back through OnJoinedLobby and the
        /// player presses again.
        /// </summary>
        private void OnQuickJoinClicked()
        {
            if (isProcessing)
                return;

            isProcessing = true;
            SetButtonsInteractable(false);
            if (!PhotonNetwork.InLobby)
            {
                waitingForLobby = true;
                ShowLoading("Joining lobby...");
                if (CCDS_NetworkManager.Instance != null)
                    CCDS_NetworkManager.Instance.JoinLobby();
                else
                    PhotonNetwork.JoinLobby();
                return;
            }
            ShowLoading("Searching for available rooms...");

            // Any earlier timeout is stopped first, so only one runs and the field always refers
            // to the live one.
            if (quickJoinTimeoutCoroutine != null)
            {
                StopCoroutine(quickJoinTimeoutCoroutine);
            }
            quickJoinTimeoutCoroutine = StartCoroutine(QuickJoinTimeoutRoutine());

            // The marker handles the search when present; otherwise QuickJoinRoom asks the network
            // manager for a random room.
            if (currentMarker)
                currentMarker.OnQuickJoinPressed();
            else
                QuickJoinRoom();
        }

        /// <summary>
        /// This handler has no isProcessing guard because it only switches sections and sends
        /// nothing to the network.
        /// </summary>
        private void OnCreateRoomClicked()
        {
            ShowCreateRoomTutorial();
            ShowCreateRoom();
        }

        private void OnBrowseRoomsClicked()
        {
            if (isProcessing)
                return;

            ShowJoinRoomTutorial();
            // A browse request left over from an earlier attempt is dropped, so a later lobby join
            // does not open the list by surprise.
            waitingToShowBrowse = false;

            // Check if actually connected before trying
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                if (CCDS_UI_Informer.Instance != null)
                    CCDS_UI_Informer.Instance.Info("Not connected to network!");
                ShowMainMenu();
                return;
            }

            isProcessing = true;
            SetButtonsInteractable(false);

            // Already in the lobby: ShowBrowseRooms clears isProcessing and redraws from the
            // cache, with no network call.
            if (PhotonNetwork.InLobby)
            {
                ShowBrowseRooms();
            }
            else
            {
                // OnJoinedLobby sees this flag, clears it and opens the browse section once the
                // lobby join triggered by the marker or BrowseRooms completes.
                waitingToShowBrowse = true;
                ShowLoading("Loading room list...");
                if (currentMarker)
                    currentMarker.OnBrowseRoomsPressed();
                else
                    BrowseRooms();
            }
        }

        private void OnJoinByCodeClicked()
        {
            ShowJoinByCode();
        }

        /// <summary>
        /// The disconnect is requested first and the panel is closed right away, without waiting
        /// for the callback. When OnDisconnected arrives later, its cause produces no notice.
        /// </summary>
        private void OnBackClicked()
        {
            PhotonNetwork.Disconnect();

            if (currentMarker)
            {
                currentMarker.OnBackPressed();
            }
            else
            {
                HidePanel();
                if (OnAutoStartCancelled != null)
                    OnAutoStartCancelled();
            }
        }

        /// <summary>
        /// The name is trimmed, so a name made only of spaces is rejected and the buttons stay
        /// enabled. The slider value is truncated to an int, with 8 when there is no slider. If the
        /// client is not in the lobby, the values read here are dropped and only the lobby join
        /// starts.
        /// </summary>
        private void OnConfirmCreateClicked()
        {
            if (isProcessing)
                return;

            string roomName = roomNameInput ? roomNameInput.text.Trim() : "";

            if (string.IsNullOrEmpty(roomName))
            {
                if (CCDS_UI_Informer.Instance != null)
                    CCDS_UI_Informer.Instance.Info("Please enter a room name!");
                return;
            }

            isProcessing = true;
            SetButtonsInteractable(false);

            int maxPlayers = maxPlayersSlider ? (int)maxPlayersSlider.value : 8;
            bool isPrivate = privateRoomToggle ? privateRoomToggle.isOn : false;

            if (!PhotonNetwork.InLobby)
            {
                waitingForLobby = true;
                ShowLoading("Joining lobby...");
                if (CCDS_NetworkManager.Instance != null)
                    CCDS_NetworkManager.Instance.JoinLobby();
                else
                    PhotonNetwork.JoinLobby();
                return;
            }
            ShowLoading("Creating room: " + roomName);

            // The marker creates the room when present; otherwise CreateRoom builds the room
            // options here.
            if (currentMarker)
                currentMarker.OnCreateRoomPressed(roomName, maxPlayers, isPrivate);
            else
                CreateRoom(roomName, maxPlayers, isPrivate);
        }

        /// <summary>
        /// The trimmed code is used as the exact room name for the join. The lobby handling matches
        /// OnConfirmCreateClicked, including dropping the entered code when a lobby join is needed
        /// first.
        /// </summary>
        private void OnConfirmJoinClicked()
        {
            if (isProcessing)
                return;

            string roomCode = roomCodeInput ? roomCodeInput.text.Trim() : "";

            if (string.IsNullOrEmpty(roomCode))
            {
                if (CCDS_UI_Informer.Instance != null)
                    CCDS_UI_Informer.Instance.Info("Please enter a room code!");
                return;
            }

            isProcessing = true;
            SetButtonsInteractable(false);
            if (!PhotonNetwork.InLobby)
            {
                waitingForLobby = true;
                ShowLoading("Joining lobby...");
                if (CCDS_NetworkManager.Instance != null)
                    CCDS_NetworkManager.Instance.JoinLobby();
                else
                    PhotonNetwork.JoinLobby();
                return;
            }
            ShowLoading("Joining room: " + roomCode);

            if (currentMarker)
                currentMarker.OnJoinRoomPressed(roomCode);
            else
                JoinRoomDirect(roomCode);
        }

        /// <summary>
        /// On success, OnLeftRoom hides the overlay and rebuilds the menu. If there is no network
        /// manager, the overlay stays up and only an error is logged.
        /// </summary>
        private void OnLeaveRoomClicked()
        {
            ShowLoading("Leaving room...");
            if (CCDS_NetworkManager.Instance != null)
            {
                CCDS_NetworkManager.Instance.LeaveRoom();
            }
            else
            {
                QualeVo.CCDS.CCDS.DebugLogError("CCDS UI Multiplayer Panel: NetworkManager instance is null!");
            }
        }
        #endregion

        #region Room Items

        /// <summary>
        /// Shows the slider value as text, for example "8" for a value of 8.
        /// </summary>
        private void OnMaxPlayersChanged(float value)
        {
            if (maxPlayersText)
                maxPlayersText.text = value.ToString();
        }

        #endregion

        #region Room List and Player List

        /// <summary>
        /// Two messages can appear. An empty cache gives "No rooms available. Create one!" A cache
        /// whose rooms are all filtered out gives "No available rooms found." For example, a cache
        /// holding one closed room, one hidden room and one room at 8/8 draws no rows and shows the
        /// second message.
        /// </summary>
        public void RefreshRoomList()
        {
            ClearRoomList();

            if (cachedRoomList == null || cachedRoomList.Count == 0)
            {
                if (noRoomsText)
                {
                    noRoomsText.gameObject.SetActive(true);
                    noRoomsText.text = "No rooms available. Create one!";
                }
                return;
            }

            if (noRoomsText)
                noRoomsText.gameObject.SetActive(false);

            foreach (var room in cachedRoomList)
            {
                // Hidden, closed and full rooms are skipped, so only rooms a player can actually
                // join get a row.
                if (!room.IsVisible || !room.IsOpen || room.PlayerCount >= room.MaxPlayers)
                    continue;

                CreateRoomItem(room);
            }

            if (roomItemsList.Count == 0 && noRoomsText)
            {
                noRoomsText.gameObject.SetActive(true);
                noRoomsText.text = "No available rooms found.";
            }
        }

        /// <summary>
        /// Fills the prefab's TextMeshPro children in hierarchy order: name, player count such as
        /// "3/8", scene name, then the button label. When the prefab has fewer texts, the later
        /// fields are skipped. Nothing is drawn without a prefab or a container.
        /// </summary>
        private void CreateRoomItem(RoomInfo roomInfo)
        {
            if (!roomItemPrefab || !roomListContainer)
                return;

            GameObject itemObj = Instantiate(roomItemPrefab, roomListContainer);
            roomItemsList.Add(itemObj);

            TextMeshProUGUI[] texts = itemObj.GetComponentsInChildren<TextMeshProUGUI>();
            if (texts.Length > 0)
                texts[0].text = roomInfo.Name;
            if (texts.Length > 1)
                texts[1].text = roomInfo.PlayerCount.ToString() + "/" + roomInfo.MaxPlayers.ToString();
            if (texts.Length > 2)
            {
                string sceneName = "Unknown";
                // The value is cast to int. Rooms made by CreateRoom store CCDS.GetScene() under
                // this key and expose it to the lobby. Rooms without the key show "Unknown".
                if (roomInfo.CustomProperties.ContainsKey("scene"))
                    sceneName = CCDS_NetworkManager.GetSceneDisplayName((int)roomInfo.CustomProperties["scene"]);
                texts[2].text = sceneName;
            }
            if (texts.Length > 3)
            {
                texts[3].text = "Join";
            }

            Button joinButton = itemObj.GetComponentInChildren<Button>();
            if (joinButton)
            {
                // The name is copied into a local so the listener captures this room's name rather
                // than the loop variable.
                string roomName = roomInfo.Name;
                // Row joins go straight to the network manager. They bypass the marker, the
                // isProcessing guard and the button lock.
                joinButton.onClick.AddListener(() => JoinRoom(roomName));
            }
        }

        /// <summary>
        /// Destroyed entries are skipped by the Unity null check, and the list is emptied either
        /// way.
        /// </summary>
        private void ClearRoomList()
        {
            foreach (var item in roomItemsList)
            {
                if (item)
                    Destroy(item);
            }
            roomItemsList.Clear();
        }

        /// <summary>
        /// A successful join ends in OnJoinedRoom and a failed one in OnJoinRoomFailed. Both hide
        /// the overlay shown here.
        /// </summary>
        private void JoinRoom(string roomName)
        {
            ShowLoading("Joining room: " + roomName);
            if (CCDS_NetworkManager.Instance != null)
            {
                CCDS_NetworkManager.Instance.JoinRoom(roomName);
            }
            else
            {
                QualeVo.CCDS.CCDS.DebugLogError("CCDS UI Multiplayer Panel: NetworkManager instance is null!");
            }
        }

        private void ClearPlayerList()
        {
            foreach (var item in playerItemsList)
            {
                if (item)
                    Destroy(item);
            }
            playerItemsList.Clear();
        }

        #endregion

        #region Game Start

        /// <summary>
        /// Closes the panel through HidePanel, which resets every flag and list, and then shows a
        /// notice such as "Starting FreeRoam...".
        /// </summary>
        private void StartMultiplayerGame(string missionType)
        {
            HidePanel();

            if (CCDS_UI_Informer.Instance != null)
                CCDS_UI_Informer.Instance.Info("Starting " + missionType + "...");

            if (currentMarker)
            {
                currentMarker.OnBackPressed();
            }
        }

        /// <summary>
        /// Started by OnJoinedRoom. It waits one second of scaled game time, so the "Joined" notice
        /// appears before the start notice.
        /// </summary>
        private IEnumerator AutoStartGameAfterDelay()
        {
            yield return new WaitForSeconds(1f);
            StartMultiplayerGame(defaultMissionType);
        }

        /// <summary>
        /// Adds Time.deltaTime each frame until the client is in a room or 15 seconds have passed.
        /// If no room was joined by then, it hides the overlay, suggests creating a room and
        /// returns to the main menu. Join, fail, leave and disconnect callbacks stop it earlier,
        /// and the field is cleared when it ends.
        /// </summary>
        private IEnumerator QuickJoinTimeoutRoutine()
        {
            float timeout = 15f;
            float elapsed = 0f;

            while (!PhotonNetwork.InRoom && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (!PhotonNetwork.InRoom)
            {
                HideLoading();
                if (CCDS_UI_Informer.Instance != null)
                    CCDS_UI_Informer.Instance.Info("No rooms found. Try creating your own room!", "Use 'Create Room' to start a new game session.");

                ShowMainMenu();
                QualeVo.CCDS.CCDS.DebugLog("Quick Join timed out after " + timeout + " seconds");
            }

            quickJoinTimeoutCoroutine = null;
        }
        #endregion

        /// <summary>
        /// Waits for connection when joining from the UI panel (not from marker).
        /// </summary>
        private IEnumerator WaitForConnectionFromUI()
        {
            // Polls each frame for up to 10 seconds of scaled time. On success it runs
            // ShowMainPanel, which carries on to the lobby or the menu. On failure it closes the
            // panel and raises OnAutoStartCancelled.
            float timeout = 10f;
            float elapsed = 0f;

            while (!PhotonNetwork.IsConnectedAndReady && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Connected successfully!", "You are now connected to Photon servers.");

                // Show the main panel
                ShowMainPanel();
            }
            else
            {
                CCDS_UI_Informer.Instance.Info("Connection failed! Please try again.", "Check your internet connection.");
                HidePanel(); // Close on connection failure
                // The start's own panel falls back to single player, as its back and cancel buttons do.
                if (OnAutoStartCancelled != null)
                    OnAutoStartCancelled();
            }
            // Cleared on both outcomes, after ShowMainPanel may already have set it again.
            waitingForConnection = false;
        }

        /// <summary>
        /// Builds a default name from the nickname, or "Player" when the nickname is empty. Unity's
        /// integer Random.Range excludes its upper bound, so the suffix is 1000 to 9998, for
        /// example "Player's Room 4821".
        /// </summary>
        private string GenerateRoomName()
        {
            string playerName = PhotonNetwork.NickName;
            if (string.IsNullOrEmpty(playerName))
                playerName = "Player";

            return playerName + "'s Room " + UnityEngine.Random.Range(1000, 9999).ToString();
        }

        /// <summary>
        /// Maps dropdown index to Photon region code.
        /// 0 = "" (Best/auto), 1 = "us", 2 = "eu", etc.
        /// </summary>
        private string GetSelectedRegionCode()
        {
            if (!regionDropdown)
                return "";

            // Any index outside 0 to 12 also returns the empty code, which means automatic
            // best-region selection.
            switch (regionDropdown.value)
            {
                case 0: return "";      // Best Region (Auto)
                case 1: return "us";    // USA East
                case 2: return "eu";    // Europe
                case 3: return "asia";  // Asia
                case 4: return "jp";    // Japan
                case 5: return "au";    // Australia
                case 6: return "usw";   // USA West
                case 7: return "sa";    // South America
                case 8: return "cae";   // Canada East
                case 9: return "in";    // India
                case 10: return "kr";   // South Korea
                case 11: return "tr";   // Turkey
                case 12: return "ru";   // Russia
                default: return "";
            }
        }

        /// <summary>
        /// Maps saved region code back to dropdown index for UI restoration.
        /// </summary>
        private int GetRegionDropdownIndex(string regionCode)
        {
            // Both null and empty input map to index 0, the best-region entry.
            if (string.IsNullOrEmpty(regionCode))
                return 0;

            // Lower-casing makes the lookup case-insensitive, so "US" and "us" both give index 1.
            // An unknown code gives 0.
            switch (regionCode.ToLower())
            {
                case "us": return 1;
                case "eu": return 2;
                case "asia": return 3;
                case "jp": return 4;
                case "au": return 5;
                case "usw": return 6;
                case "sa": return 7;
                case "cae": return 8;
                case "in": return 9;
                case "kr": return 10;
                case "tr": return 11;
                case "ru": return 12;
                default: return 0;
            }
        }

        /// <summary>
        /// The checks run in order. Offline comes first and is the only red state, and "in room" is
        /// tested before "in lobby". A client that is connected but in neither shows plain
        /// "Online".
        /// </summary>
        private void UpdateConnectionStatus()
        {
            if (!statusText)
                return;

            if (!PhotonNetwork.IsConnected)
            {
                statusText.text = "Offline";
                statusText.color = Color.red;
            }
            else if (PhotonNetwork.InRoom)
            {
                statusText.text = "In Room: " + PhotonNetwork.CurrentRoom.Name;
                statusText.color = Color.green;
            }
            else if (PhotonNetwork.InLobby)
            {
                statusText.text = "Online - In Lobby";
                statusText.color = Color.green;
            }
            else
            {
                statusText.text = "Online";
                statusText.color = Color.green;
            }
        }

        /// <summary>
        /// It returns early with a notice when the client is not connected or is already in a room.
        /// Otherwise it asks the network manager for a random room. The outcome arrives through
        /// OnJoinedRoom, or through OnJoinRandomFailed, which creates a room instead.
        /// </summary>
        private void QuickJoinRoom()
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Not connected to network!");
                HideLoading();
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS_UI_Informer.Instance.Info("Already in a room!");
                HideLoading();
                return;
            }

            if (CCDS_NetworkManager.Instance != null)
            {
                CCDS_NetworkManager.Instance.JoinRandomRoom();
            }

            CCDS_UI_Informer.Instance.Info("Searching for available rooms...");
        }

        /// <summary>
        /// Repeats the connection, room and name checks because the random-join fallback calls it
        /// directly. The player count is clamped to 2 to 20, for example 25 becomes 20 and 1
        /// becomes 2, which keeps the byte cast below in range.
        /// </summary>
        private void CreateRoom(string roomName, int maxPlayers, bool isPrivate)
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Not connected to network!");
                HideLoading();
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS_UI_Informer.Instance.Info("Already in a room!");
                HideLoading();
                return;
            }

            if (string.IsNullOrEmpty(roomName))
            {
                CCDS_UI_Informer.Instance.Info("Please enter a room name!");
                HideLoading();
                return;
            }

            maxPlayers = Mathf.Clamp(maxPlayers, 2, 20);

            RoomOptions roomOptions = new RoomOptions();
            roomOptions.MaxPlayers = (byte)maxPlayers;
            roomOptions.IsOpen = true;
            // A private room is open but not visible, so it never appears in the lobby list, and
            // RefreshRoomList filters hidden rooms as well. Players can still join it by its exact
            // name.
            roomOptions.IsVisible = !isPrivate;

            string missionType = defaultMissionType;
            // The network manager's mission type wins when it is non-empty; otherwise the class
            // default is stored.
            if (CCDS_NetworkManager.Instance != null && !string.IsNullOrEmpty(CCDS_NetworkManager.Instance.defaultMissionType))
            {
                missionType = CCDS_NetworkManager.Instance.defaultMissionType;
            }

            // Custom properties stored with the room. The creation time uses the local clock's
            // default string format.
            ExitGames.Client.Photon.Hashtable customProps = new ExitGames.Client.Photon.Hashtable();
            customProps["creatorName"] = PhotonNetwork.NickName;
            customProps["creationTime"] = System.DateTime.Now.ToString();
            customProps["version"] = "1.6";
            customProps["scene"] = CCDS.GetScene();
            customProps["gameStarted"] = true;
            customProps["missionType"] = missionType;

            roomOptions.CustomRoomProperties = customProps;
            // Only these four keys are sent to lobby listings, which is how CreateRoomItem can
            // read "scene". The creation time and version are visible only inside the room.
            roomOptions.CustomRoomPropertiesForLobby = new string[] { "creatorName", "scene", "gameStarted", "missionType" };

            if (CCDS_NetworkManager.Instance != null)
            {
                // The room is created in the default lobby, the same lobby JoinLobby uses, so it
                // appears in the browse list.
                CCDS_NetworkManager.Instance.CreateRoomWithOptions(roomName, roomOptions, TypedLobby.Default);
                CCDS_UI_Informer.Instance.Info("Creating room: " + roomName, "Other players can now find and join.");
            }
            else
            {
                QualeVo.CCDS.CCDS.DebugLogError("CCDS UI Multiplayer Panel: NetworkManager instance is null!");
                CCDS_UI_Informer.Instance.Info("Failed to create room - NetworkManager not found!", "The network manager component is missing.");
            }
        }

        /// <summary>
        /// Used for join by code when there is no marker. It applies the same connection, room and
        /// empty-name guards as CreateRoom, and each failure clears the loading overlay.
        /// </summary>
        private void JoinRoomDirect(string roomName)
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Not connected to network!");
                HideLoading();
                return;
            }

            if (PhotonNetwork.InRoom)
            {
                CCDS_UI_Informer.Instance.Info("Already in a room!");
                HideLoading();
                return;
            }

            if (string.IsNullOrEmpty(roomName))
            {
                CCDS_UI_Informer.Instance.Info("Invalid room name!");
                HideLoading();
                return;
            }

            if (CCDS_NetworkManager.Instance != null)
            {
                CCDS_NetworkManager.Instance.JoinRoom(roomName);
                CCDS_UI_Informer.Instance.Info("Joining room: " + roomName, "Syncing with room data...");
            }
            else
            {
                QualeVo.CCDS.CCDS.DebugLogError("CCDS UI Multiplayer Panel: NetworkManager instance is null!");
                CCDS_UI_Informer.Instance.Info("Failed to join room - NetworkManager not found!", "The network manager component is missing.");
            }
        }

        /// <summary>
        /// Used for browsing when there is no marker. In the lobby it simply redraws. Otherwise it
        /// sets waitingToShowBrowse and joins the lobby, so OnJoinedLobby opens the list. Without a
        /// network manager it clears the flag and returns to the menu.
        /// </summary>
        private void BrowseRooms()
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                CCDS_UI_Informer.Instance.Info("Not connected to network!");
                ShowMainMenu();
                return;
            }

            if (PhotonNetwork.InLobby)
            {
                RefreshRoomList();
            }
            else
            {
                waitingToShowBrowse = true;
                if (CCDS_NetworkManager.Instance != null)
                {
                    CCDS_NetworkManager.Instance.JoinLobby();
                    CCDS_UI_Informer.Instance.Info("Loading room list...");
                }
                else
                {
                    QualeVo.CCDS.CCDS.DebugLogError("CCDS UI Multiplayer Panel: NetworkManager instance is null!");
                    CCDS_UI_Informer.Instance.Info("Failed to load room list - NetworkManager not found!");
                    waitingToShowBrowse = false;
                    ShowMainMenu();
                }
            }
        }

        #region PUN Callbacks

        /// <summary>
        /// Runs again whenever the client reaches the master server, for example after leaving a
        /// room, when OnLeftRoom has set waitingForLobby. The client-state check avoids sending a
        /// second lobby join while one is already in progress.
        /// </summary>
        public override void OnConnectedToMaster()
        {
            if (waitingForLobby && !PhotonNetwork.InLobby && PhotonNetwork.NetworkClientState != ClientState.JoiningLobby)
            {
                if (CCDS_NetworkManager.Instance != null)
                    CCDS_NetworkManager.Instance.JoinLobby();
                else
                    PhotonNetwork.JoinLobby();
            }
        }

        /// <summary>
        /// The cache is emptied on every lobby join and rebuilt from the OnRoomListUpdate calls
        /// that follow. The flags then choose one of three branches: open the browse list, only
        /// re-enable the menu that is already shown, or show the menu for the first time with the
        /// default room settings.
        /// </summary>
        public override void OnJoinedLobby()
        {
            QualeVo.CCDS.CCDS.DebugLog("Successfully joined lobby.");
            cachedRoomList.Clear();

            if (waitingForConnection)
            {
                waitingForConnection = false;
                HideLoading();
            }

            // The main panel is reactivated here in case it was hidden while the lobby join was in
            // flight.
            if (mainPanel && !mainPanel.activeSelf)
            {
                mainPanel.SetActive(true);
            }

            if (waitingToShowBrowse)
            {
                waitingToShowBrowse = false;
                waitingForLobby = false;
                ShowBrowseRooms();
                UpdateConnectionStatus();
            }
            else if (mainMenuShownAfterConnect)
            {
                waitingForLobby = false; // Lobby joined, don't hang waiting
                // An action that had to join the lobby first is over, so it can be pressed again.
                isProcessing = false;
                HideLoading();
                UpdateConnectionStatus();
                SetButtonsInteractable(CanUseActionButtons());
            }
            else
            {
                ShowMainMenuAfterConnection();
                waitingForLobby = false;
                ApplyDefaultRoomSettings();
                UpdateConnectionStatus();
                SetButtonsInteractable(CanUseActionButtons());
            }
        }

        public override void OnRoomListUpdate(List<RoomInfo> roomList)
        {
            // The lobby sends only the rooms that changed, so each one replaces its cached entry,
            // and one removed from the list is dropped.
            foreach (RoomInfo room in roomList)
            {
                // For example, with A and B cached, an update with B removed and C new leaves A
                // and C. The RemoveAll call also keeps one entry per name when a room is updated
                // again.
                cachedRoomList.RemoveAll(cached => cached.Name == room.Name);
                if (!room.RemovedFromList)
                    cachedRoomList.Add(room);
            }

            // The redraw happens only while the browse section is visible; otherwise the cache is
            // just kept current for the next time the list opens.
            if (browseRoomsSection && browseRoomsSection.activeSelf)
            {
                RefreshRoomList();
            }
        }

        public override void OnJoinedRoom()
        {
            // The timeout is stopped first so it cannot return to the main menu after the join has
            // succeeded.
            if (quickJoinTimeoutCoroutine != null)
            {
                StopCoroutine(quickJoinTimeoutCoroutine);
                quickJoinTimeoutCoroutine = null;
            }

            HideLoading();

            // Show success which implies starting shortly
            if (CCDS_UI_Informer.Instance != null && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                CCDS_UI_Informer.Instance.Info("Joined: " + PhotonNetwork.CurrentRoom.Name, "You have successfully joined the multiplayer session.");

            // The start is delayed through AutoStartGameAfterDelay rather than called directly, so
            // the join notice shows for a second first.
            StartCoroutine(AutoStartGameAfterDelay());
        }

        public override void OnLeftRoom()
        {
            if (quickJoinTimeoutCoroutine != null)
            {
                StopCoroutine(quickJoinTimeoutCoroutine);
                quickJoinTimeoutCoroutine = null;
            }

            HideLoading();
            waitingForConnection = false;
            waitingToShowBrowse = false;
            // Setting this flag makes OnConnectedToMaster join the lobby again. It also keeps the
            // action buttons disabled until OnJoinedLobby, where mainMenuShownAfterConnect is
            // already true, re-enables them.
            waitingForLobby = true;

            if (mainPanel && !mainPanel.activeSelf)
            {
                mainPanel.SetActive(true);
            }

            // After leaving a room the client stays connected, so the main menu is shown again
            // with fresh default settings; its buttons wait for the lobby, joined again on the
            // way back to the master server.
            ShowMainMenuAfterConnection();
            ApplyDefaultRoomSettings();
            UpdateConnectionStatus();
        }

        /// <summary>
        /// The server's message is shown and the player returns to the main menu, whose buttons
        /// reopen once CanUseActionButtons allows.
        /// </summary>
        public override void OnCreateRoomFailed(short returnCode, string message)
        {
            HideLoading();
            ShowMainMenu();

            if (CCDS_UI_Informer.Instance != null)
                CCDS_UI_Informer.Instance.Info("Failed to create room: " + message, "Please try again with a different name.");
        }

        public override void OnJoinRoomFailed(short returnCode, string message)
        {
            // A failed join ends any quick join wait, so the timeout cannot later show its own "no
            // rooms" message as well.
            if (quickJoinTimeoutCoroutine != null)
            {
                StopCoroutine(quickJoinTimeoutCoroutine);
                quickJoinTimeoutCoroutine = null;
            }

            HideLoading();
            ShowMainMenu();

            if (CCDS_UI_Informer.Instance != null)
                CCDS_UI_Informer.Instance.Info("Failed to join room: " + message, "The room may be full or no longer available.");
        }

        /// <summary>
        /// A failed random join becomes a new public room with a generated name and the marker's
        /// default player count, or 8 when there is no marker. The timeout is stopped first so it
        /// cannot interrupt the creation.
        /// </summary>
        public override void OnJoinRandomFailed(short returnCode, string message)
        {
            if (quickJoinTimeoutCoroutine != null)
            {
                StopCoroutine(quickJoinTimeoutCoroutine);
                quickJoinTimeoutCoroutine = null;
            }

            HideLoading();
            if (CCDS_UI_Informer.Instance != null)
                CCDS_UI_Informer.Instance.Info("No rooms available. Creating new room...", "A new room is being automatically created.");

            string roomName = GenerateRoomName();
            // The count is later clamped to 2 to 20 in CreateRoom; the marker path receives it
            // unchanged.
            int maxPlayers = currentMarker ? currentMarker.defaultMaxPlayers : 8;

            if (currentMarker)
            {
                currentMarker.OnCreateRoomPressed(roomName, maxPlayers, false);
            }
            else
            {
                CreateRoom(roomName, maxPlayers, false);
            }
        }

        /// <summary>
        /// The count is read after Photon has added the new player, so it includes them. It falls
        /// back to 0 when there is no current room.
        /// </summary>
        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            // Always notify the user that someone joined
            if (CCDS_UI_Informer.Instance != null && newPlayer != null)
            {
                int count = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0;

                CCDS_UI_Informer.Instance.Info(newPlayer.NickName + " joined the game.", "Now " + count + " players in the room.");
            }
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public override void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
        {
        }

        public override void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
        {
        }

        /// <summary>
        /// The title names the player who left when lastPlayerLeftName is set, and "Host Changed"
        /// otherwise. The message says whether the local player or someone else is now the host.
        /// </summary>
        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            if (CCDS_UI_Informer.Instance != null && newMasterClient != null)
            {
                string hostMessage;

                if (newMasterClient.IsLocal)
                    hostMessage = "You are now the Host";
                else
                    hostMessage = newMasterClient.NickName + " is now the Host";

                string title;
                if (!string.IsNullOrEmpty(lastPlayerLeftName))
                    title = lastPlayerLeftName + " left the game.";
                else
                    title = "Host Changed";

                CCDS_UI_Informer.Instance.Info(title, hostMessage);

                // Clear the name so it doesn't trigger again oddly
                lastPlayerLeftName = null;
            }
        }

        public override void OnDisconnected(DisconnectCause cause)
        {
            // Every pending wait ends on a disconnect, so the timeout and all flags are reset
            // before the panel is closed.
            if (quickJoinTimeoutCoroutine != null)
            {
                StopCoroutine(quickJoinTimeoutCoroutine);
                quickJoinTimeoutCoroutine = null;
            }

            HideLoading();
            waitingForConnection = false;
            waitingForLobby = false;
            waitingToShowBrowse = false;
            mainMenuShownAfterConnect = false;

            // The panel is closed only if it is open, so a drop that happens outside multiplayer
            // only shows the notice. A marker that opened it is left through its back call, or it
            // would stay entered and never open the panel again.
            if (mainPanel && mainPanel.activeSelf)
            {
                if (currentMarker)
                    currentMarker.OnBackPressed();
                else
                    HidePanel();
            }

            if (CCDS_UI_Informer.Instance != null)
            {
                string message;

                switch (cause)
                {
                    // Server and client timeouts share one message.
                    case DisconnectCause.ServerTimeout:
                    case DisconnectCause.ClientTimeout:
                        message = "Connection timed out. Please check your internet connection.";
                        break;
                    // A disconnect with these causes, such as the one Back makes, shows no notice.
                    // The debug log below is also skipped because of the early return.
                    case DisconnectCause.DisconnectByClientLogic:
                    case DisconnectCause.DisconnectByDisconnectMessage:
                        return;
                    case DisconnectCause.DisconnectByServerLogic:
                    case DisconnectCause.DisconnectByServerReasonUnknown:
                        message = "Disconnected by server. The room may have been closed.";
                        break;
                    case DisconnectCause.MaxCcuReached:
                        message = "Server is full. Please try again later.";
                        break;
                    case DisconnectCause.AuthenticationTicketExpired:
                        message = "Authentication expired. Please try reconnecting.";
                        break;
                    // Any other cause shows its enum name after "Connection failed: ".
                    default:
                        message = "Connection failed: " + cause.ToString();
                        break;
                }

                CCDS_UI_Informer.Instance.Info(message);
            }

            QualeVo.CCDS.CCDS.DebugLog("Multiplayer UI: Disconnected - " + cause.ToString());
        }

        /// <summary>
        /// Nothing is shown when no tutorial manager exists. The same rule holds for the create and
        /// join tutorials below.
        /// </summary>
        private void ShowMultiplayerTutorial()
        {
            if (CCDS_TutorialManager.Instance != null)
                CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.Multiplayer_Overview);
        }

        /// <summary>
        /// Called from OnCreateRoomClicked just before the create section opens.
        /// </summary>
        private void ShowCreateRoomTutorial()
        {
            if (CCDS_TutorialManager.Instance != null)
                CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.Multiplayer_CreateRoom);
        }

        /// <summary>
        /// Called from OnBrowseRoomsClicked before the connection check, so it is shown even when
        /// browsing then fails.
        /// </summary>
        private void ShowJoinRoomTutorial()
        {
            if (CCDS_TutorialManager.Instance != null)
                CCDS_TutorialManager.Instance.ShowTutorial(CCDS_TutorialData.TutorialID.Multiplayer_JoinRoom);
        }
        #endregion
    }
}
