/*
 * Drives an in-room Photon scoreboard panel that a key shows or hides, keeping one instantiated
 * row per room player in a dictionary keyed by Player. RefreshPlayerList builds the rows when the
 * panel opens, the enter and leave callbacks add and remove them, and each player's custom
 * properties rewrite them every second and on property updates. Every five seconds the local
 * client publishes its own ping as a "ping" custom property, which other clients read to fill
 * their ping column. Losing the room hides the panel, and leaving the room or destroying the
 * component destroys the rows.
 */
using UnityEngine;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using TMPro;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS UI Multiplayer Ingame")]
    public class CCDS_UI_MultiplayerIngame : ACCDS_PunComponent
    {
        /// <summary>
        /// When enabled, editor will always open the first tab instead of remembering last selection.
        /// Auto-resets to false after first use.
        /// </summary>
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        /// <summary>
        /// Cached singleton that Awake overwrites with the newest instance; while it is still null
        /// the getter falls back to a scene search, which yields null if no such component exists.
        /// </summary>
        private static CCDS_UI_MultiplayerIngame instance;
        public static CCDS_UI_MultiplayerIngame Instance
        {
            get
            {
                if (instance == null)
                    instance = FindAnyObjectByType<CCDS_UI_MultiplayerIngame>();

                return instance;
            }
        }

        [Tooltip("Main panel containing all multiplayer UI elements")]
        public GameObject multiplayerPanel;

        [Tooltip("Toggle key for showing/hiding the multiplayer panel")]
        public KeyCode toggleKey = KeyCode.Tab;

        [Tooltip("Show panel automatically when pressing the toggle key")]
        public bool autoShowOnKey = true;

        [Tooltip("Keep panel visible when toggle key is held down")]
        public bool holdToShow = true;

        [Tooltip("Transform parent for player list items")]
        public Transform playerListContent;

        [Tooltip("Prefab for player list item UI")]
        public GameObject playerListItemPrefab;

        [Tooltip("Room name text display")]
        public TextMeshProUGUI roomNameText;

        [Tooltip("Player count text display")]
        public TextMeshProUGUI playerCountText;

        private bool panelVisible = false;
        /// <summary>
        /// Maps each listed Player to its row object, looked up by the same Player reference in the
        /// leave and property callbacks; values can compare equal to null once Unity destroys the
        /// row, hence the null checks before use.
        /// </summary>
        private Dictionary<Player, GameObject> playerListItems = new Dictionary<Player, GameObject>();

        /// <summary>
        /// Seconds between refreshes of the row texts and room info; the timer is reset to zero
        /// rather than reduced, so leftover frame time is dropped.
        /// </summary>
        private float updateInterval = 1f;
        private float updateTimer = 0f;

        /// <summary>
        /// Seconds between publishing the local ping and refreshing the ping column, five times the
        /// row refresh interval.
        /// </summary>
        private float pingUpdateInterval = 5f;
        private float pingUpdateTimer = 0f;

        private void Awake()
        {
            // Set here so Instance returns this component without a search; the panel starts
            // inactive to match panelVisible being false.
            instance = this;

            if (multiplayerPanel)
                multiplayerPanel.SetActive(false);
        }

        // Start is called before the first frame update
        void Start()
        {
            // Check if connected to Photon
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                // Warns only when multiplayer is preferred, so single-player sessions stay quiet;
                // either way the panel is hidden and no rows are built.
                if (CCDS.GetPreferMultiplayer())
                {
                    CCDS.DebugLogWarning("CCDS_UI_MultiplayerIngame: Not connected to Photon Network!");
                }

                HidePanel();
                return;
            }

            // Rows are built at start even though the panel is hidden, so the periodic updates
            // have items to refresh.
            UpdateRoomInfo();
            RefreshPlayerList();
        }

        public override void OnEnable()
        {
            base.OnEnable();
        }

        public override void OnDisable()
        {
            base.OnDisable();
        }

        private void Update()
        {
            // Check connection
            if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            {
                // Outside a room the panel is hidden and key handling and both timers are skipped;
                // the timers resume from their current values once back in a room.
                if (panelVisible)
                    HidePanel();

                return;
            }

            // Toggle with key
            if (autoShowOnKey)
            {
                // In hold mode the panel is shown only while the key is down, and Show or Hide is
                // called only on a state change, not every frame, because ShowPanel rebuilds the
                // whole list.
                if (holdToShow)
                {
                    if (Input.GetKey(toggleKey))
                    {
                        if (!panelVisible)
                            ShowPanel();
                    }
                    else
                    {
                        if (panelVisible)
                            HidePanel();
                    }
                }
                else
                {
                    // Toggle mode reacts only on the frame the key goes down, so holding it does
                    // not flicker the panel.
                    if (Input.GetKeyDown(toggleKey))
                        TogglePanel();
                }
            }

            // Update player information periodically
            updateTimer += Time.deltaTime;
            // Runs whether or not the panel is shown, so rows stay current while hidden.
            if (updateTimer >= updateInterval)
            {
                updateTimer = 0f;
                UpdatePlayerInformation();
            }

            // Update ping periodically
            pingUpdateTimer += Time.deltaTime;
            // At 60 fps about 300 frames pass between ping passes.
            if (pingUpdateTimer >= pingUpdateInterval)
            {
                pingUpdateTimer = 0f;
                UpdatePlayerPing();
            }
        }

        #region Panel Control

        public void ShowPanel()
        {
            // Without a panel nothing happens: no rebuild and no ping publish.
            if (!multiplayerPanel)
                return;

            multiplayerPanel.SetActive(true);
            panelVisible = true;

            // Every opening rebuilds all rows from PhotonNetwork.PlayerList, then fills the room
            // text and pings, which also publishes the local ping without waiting up to five
            // seconds.
            RefreshPlayerList();
            UpdateRoomInfo();
            UpdatePlayerPing();
        }

        public void HidePanel()
        {
            // Only deactivates the panel; the rows are kept so the periodic updates continue.
            if (!multiplayerPanel)
                return;

            multiplayerPanel.SetActive(false);
            panelVisible = false;
        }

        public void TogglePanel()
        {
            if (panelVisible)
                HidePanel();
            else
                ShowPanel();
        }

        #endregion

        #region Room Info

        private void UpdateRoomInfo()
        {
            if (!PhotonNetwork.InRoom)
                return;

            if (roomNameText)
                roomNameText.text = "Room: " + PhotonNetwork.CurrentRoom.Name;

            if (playerCountText)
                playerCountText.text = PhotonNetwork.CurrentRoom.PlayerCount + " / " + PhotonNetwork.CurrentRoom.MaxPlayers + " Players";
        }

        #endregion

        #region Player List Management

        /// <summary>
        /// Destroys all rows and recreates one per player in the room, so any row state drifted
        /// from enter or leave callbacks is reset on each rebuild.
        /// </summary>
        private void RefreshPlayerList()
        {
            if (!PhotonNetwork.InRoom)
                return;

            // Clear existing items
            ClearPlayerList();

            // Populate with all players in the room
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                AddPlayerToList(player);
            }
        }

        private void ClearPlayerList()
        {
            // Remove existing UI items
            foreach (var kvp in playerListItems)
            {
                // Destroy takes effect at the end of the frame, but the dictionary is cleared at
                // once so new rows can reuse the same keys.
                if (kvp.Value != null)
                    Destroy(kvp.Value);
            }

            playerListItems.Clear();
        }

        private void AddPlayerToList(Player player)
        {
            // With no prefab or parent, no row is made and the player is not recorded, so later
            // updates skip them.
            if (!playerListItemPrefab || !playerListContent)
                return;

            GameObject newListItem = Instantiate(playerListItemPrefab, playerListContent);
            // Indexer assignment rather than Add, so adding a player already in the dictionary
            // does not throw.
            playerListItems[player] = newListItem;

            UpdatePlayerListItem(player, newListItem);
            UpdatePlayerListItemPing(player, newListItem);
        }

        /// <summary>
        /// Row layout is positional: the prefab's TextMeshProUGUI children, in hierarchy order, are
        /// name, score, ping and an optional mission status; with fewer than three texts, name and
        /// score stay unset.
        /// </summary>
        private void UpdatePlayerListItem(Player player, GameObject item)
        {
            if (item == null)
                return;

            // Get text components
            TextMeshProUGUI[] texts = item.GetComponentsInChildren<TextMeshProUGUI>();

            if (texts.Length >= 3)
            {
                // [0] Name
                string playerName = player.NickName;
                if (player.IsLocal)
                    playerName += " (You)";

                // The host prefix goes on after the local suffix, so a local host reads "[HOST]
                // Name (You)" and takes the host colour, since that check comes first.
                if (player.IsMasterClient)
                    playerName = "[HOST] " + playerName;

                texts[0].text = playerName;

                // Set color based on player type
                if (player.IsMasterClient)
                    texts[0].color = new Color(1f, 0.84f, 0f, 1f); // Gold for host
                else if (player.IsLocal)
                    texts[0].color = new Color(0.4f, 0.8f, 1f, 1f); // Light blue for local player
                else
                    texts[0].color = Color.white;

                // [1] Score
                float totalScore = 0f;
                // A "totalScore" property is read as a float and wins; otherwise "Score" is read
                // as an int; with neither, the score shows 0. A totalScore of 12.5 shows "Score:
                // 12", because RoundToInt rounds halves to even.
                if (player.CustomProperties.ContainsKey("totalScore"))
                    totalScore = (float)player.CustomProperties["totalScore"];
                else if (player.CustomProperties.ContainsKey("Score"))
                    totalScore = (int)player.CustomProperties["Score"];

                texts[1].text = "Score: " + Mathf.RoundToInt(totalScore);
            }

            // Mission status (4th text component)
            if (texts.Length >= 4)
            {
                bool onMission = false;

                // A missing "onMission" property counts as free roam.
                if (player.CustomProperties.ContainsKey("onMission"))
                    onMission = (bool)player.CustomProperties["onMission"];

                if (onMission)
                {
                    texts[3].text = "[IN MISSION]";
                    texts[3].color = new Color(0.4f, 1f, 0.4f, 1f); // Light green
                }
                else
                {
                    texts[3].text = "Free Roam";
                    texts[3].color = new Color(0.6f, 0.6f, 0.6f, 1f); // Gray
                }
            }

            // Highlight local player with background color
            Image backgroundImage;
            // Only the local row's background is recoloured; other rows keep the prefab colour,
            // which holds because each row is freshly instantiated for one player and never
            // reassigned.
            if (player.IsLocal && item.TryGetComponent(out backgroundImage))
            {
                backgroundImage.color = new Color(0.2f, 0.3f, 0.5f, 0.8f); // Dark blue highlight
            }
        }

        /// <summary>
        /// Rewrites name, score and mission texts for each tracked row plus room info; pings are
        /// left to UpdatePlayerPing on its slower timer.
        /// </summary>
        private void UpdatePlayerInformation()
        {
            if (!PhotonNetwork.InRoom)
                return;

            // Update all player items
            foreach (var kvp in playerListItems)
            {
                if (kvp.Value != null)
                    UpdatePlayerListItem(kvp.Key, kvp.Value);
            }

            // Update room info
            UpdateRoomInfo();
        }

        private void UpdatePlayerPing()
        {
            if (!PhotonNetwork.InRoom)
                return;

            // Update local player ping in custom properties
            if (PhotonNetwork.LocalPlayer != null)
            {
                // Publishes this client's round-trip time so other clients can display it in their
                // ping column.
                int currentPing = PhotonNetwork.GetPing();

                Hashtable customProps = new Hashtable
                {
                    { "ping", currentPing }
                };

                PhotonNetwork.LocalPlayer.SetCustomProperties(customProps);
            }

            // Update displayed pings for all players
            foreach (var kvp in playerListItems)
            {
                if (kvp.Value != null)
                    UpdatePlayerListItemPing(kvp.Key, kvp.Value);
            }
        }

        private void UpdatePlayerListItemPing(Player player, GameObject item)
        {
            if (item == null)
                return;

            // Get ping text component (3rd text component)
            TextMeshProUGUI[] texts = item.GetComponentsInChildren<TextMeshProUGUI>();

            // The third text child shows ping: the local row uses the live GetPing value, remote
            // rows the last "ping" property that player published, or "--" before any arrives.
            if (texts.Length >= 3)
            {
                // [2] Ping
                if (player.IsLocal)
                {
                    // For local player, get real-time ping
                    int currentPing = PhotonNetwork.GetPing();
                    texts[2].text = "Ping: " + currentPing + "ms";
                }
                else
                {
                    // For other players, get ping from custom properties
                    if (player.CustomProperties.ContainsKey("ping"))
                    {
                        int playerPing = (int)player.CustomProperties["ping"];
                        texts[2].text = "Ping: " + playerPing + "ms";
                    }
                    else
                    {
                        texts[2].text = "Ping: --ms";
                    }
                }
            }
        }

        #endregion

        #region Photon Callbacks

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            // The new row is appended as the last child of the content parent, so rows follow join
            // order rather than PlayerList order.
            AddPlayerToList(newPlayer);
            UpdateRoomInfo();
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            // Removes the row at once so the list matches the player count; a player without a row
            // only triggers the room info update.
            if (playerListItems.ContainsKey(otherPlayer))
            {
                if (playerListItems[otherPlayer] != null)
                    Destroy(playerListItems[otherPlayer]);

                playerListItems.Remove(otherPlayer);
            }

            UpdateRoomInfo();
        }

        public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
            // Only tracked rows are refreshed, and the ping text is not touched here, so a remote
            // ping change shows on the next five-second pass.
            if (playerListItems.ContainsKey(targetPlayer))
            {
                UpdatePlayerListItem(targetPlayer, playerListItems[targetPlayer]);
            }
        }

        public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            UpdateRoomInfo();
        }

        public override void OnLeftRoom()
        {
            // Rows are destroyed on leaving, so a later room starts from an empty dictionary.
            ClearPlayerList();
            HidePanel();
        }

        #endregion

        private void OnDestroy()
        {
            // Clear player list items
            ClearPlayerList();
        }
    }
}
