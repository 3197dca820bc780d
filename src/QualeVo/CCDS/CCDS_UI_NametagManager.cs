using Photon.Pun;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Manages nametags for all players in the game.
    /// Uses a managed canvas approach to display world-space objects on screen.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/CCDS/UI/CCDS UI Nametag Manager")]
    public class CCDS_UI_NametagManager : ACCDS_Component
    {
        /// <summary>
        /// Read only by editor code. It has no effect at runtime.
        /// </summary>
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        #region Singleton
        private static CCDS_UI_NametagManager instance;
        /// <summary>
        /// Falls back to a scene search when Awake has not run yet. This returns null when no
        /// manager is in the scene.
        /// </summary>
        public static CCDS_UI_NametagManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = GameObject.FindAnyObjectByType<CCDS_UI_NametagManager>();
                }
                return instance;
            }
        }
        #endregion

        #region Components
        [Header("Nametag Prefab")]
        [Tooltip("Prefab for nametag UI. Should contain a TextMeshProUGUI component and a CanvasGroup for fading.")]
        public GameObject nametagPrefab;

        [Header("UI Canvas")]
        [Tooltip("Canvas where nametags will be displayed. Should be set to Screen Space - Overlay or Screen Space - Camera.")]
        public Canvas nametagCanvas;

        [Tooltip("Parent transform for nametag UI elements.")]
        public RectTransform nametagContainer;

        [Header("Position Settings")]
        [Tooltip("Vertical offset above the vehicle in world units.")]
        public float verticalOffset = 3.0f;

        [Tooltip("Additional screen space offset in pixels (x, y).")]
        public Vector2 screenOffset = Vector2.zero;

        [Header("Distance Fade Settings")]
        [Tooltip("Distance at which nametags start to fade in.")]
        public float fadeStartDistance = 10.0f;

        [Tooltip("Distance at which nametags are fully visible.")]
        public float fadeFullVisibleDistance = 20.0f;

        [Tooltip("Distance at which nametags start to fade out.")]
        public float fadeOutStartDistance = 50.0f;

        [Tooltip("Distance at which nametags are completely invisible.")]
        public float fadeOutCompleteDistance = 80.0f;

        [Tooltip("Hide nametags when looking away from them.")]
        public bool hideWhenBehindCamera = true;

        [Header("Update Settings")]
        [Tooltip("How often to search for new players (in seconds).")]
        public float playerSearchInterval = 1.0f;
        #endregion

        #region Mission Indicator Settings
        [Header("Mission Indicator Settings")]
        [Tooltip("Color to use for highlighting players on missions. Applied to the mission indicator image if present.")]
        public Color missionIndicatorColor = new Color(1.0f, 0.5f, 0.0f, 1.0f); // Orange by default

        [Tooltip("Enable text color change for players on missions.")]
        public bool changeMissionTextColor = true;

        [Tooltip("Text color for players on missions.")]
        public Color missionTextColor = new Color(1.0f, 0.8f, 0.0f, 1.0f); // Yellow by default
        #endregion

        #region Nametag Class
        // Class to store data about each player's nametag
        private class NametagData
        {
            public GameObject nametagObject;        // The actual UI GameObject
            public RectTransform rectTransform;     // Cached RectTransform
            public TextMeshProUGUI nameText;        // Cached text component
            public CanvasGroup canvasGroup;         // For fading
            public CCDS_Player player;              // Player reference
            /// <summary>
            /// This is set only for AI tags. Player tags use player, so exactly one of the two is
            /// non-null.
            /// </summary>
            public ACCDS_Vehicle vehicle;            // Vehicle reference (for AI)

            // Mission indicator components
            public Image missionIndicator;          // Optional background/indicator image
            /// <summary>
            /// Captured once, when the tag is created, and used as the colour to return to after a
            /// mission ends.
            /// </summary>
            public Color originalTextColor;         // Store original text color
        }
        #endregion

        // Dictionary to track all active nametags
        private Dictionary<CCDS_Player, NametagData> nametags = new Dictionary<CCDS_Player, NametagData>();
        /// <summary>
        /// This map is kept apart from the player map so the two can have different search rules
        /// and different text sources.
        /// </summary>
        private Dictionary<ACCDS_Vehicle, NametagData> aiNametags = new Dictionary<ACCDS_Vehicle, NametagData>();

        // Timer for player search
        private float playerSearchTimer = 0f;

        // Local camera reference
        private Camera mainCamera;

        private void Awake()
        {
            // The assignment happens before any validation, so Instance points here even when the
            // checks below disable the component.
            instance = this;
            mainCamera = Camera.main;

            if (nametagCanvas == null)
            {
                CCDS.DebugLog("CCDS_UI_NametagManager: Nametag Canvas is not assigned. Attempting to create automatically...");
                AutoSetupNametagCanvas();

                if (nametagCanvas == null)
                {
                    CCDS.DebugLogError("CCDS_UI_NametagManager: Failed to auto-setup Nametag Canvas! Please ensure CCDS_UI_Manager exists in the scene.");
                    // Disabling stops Update and LateUpdate. Start also never runs for a component
                    // that is disabled during Awake.
                    enabled = false;
                    return;
                }
            }

            if (nametagContainer == null)
            {
                CCDS.DebugLogWarning("CCDS_UI_NametagManager: Nametag Container is not assigned. Using canvas as container.");
                // If the canvas has no RectTransform, the container stays null and CreateNametag
                // then returns without creating any tags.
                nametagCanvas.TryGetComponent(out nametagContainer);
            }

            if (nametagPrefab == null)
            {
                CCDS.DebugLogError("CCDS_UI_NametagManager: Nametag Prefab is not assigned!");
                enabled = false;
                return;
            }
        }

        /// <summary>
        /// Builds a full-stretch child panel under the UI manager's canvas and uses that panel as
        /// the container. The manager's own canvas is reused, not a new one. Each call adds another
        /// panel.
        /// </summary>
        private void AutoSetupNametagCanvas()
        {
            CCDS_UI_Manager uiManager = GameObject.FindAnyObjectByType<CCDS_UI_Manager>();
            if (uiManager == null)
            {
                CCDS.DebugLogError("CCDS_UI_NametagManager: Cannot auto-setup nametag canvas. CCDS_UI_Manager not found in scene.");
                return;
            }

            if (!uiManager.TryGetComponent(out Canvas parentCanvas))
            {
                CCDS.DebugLogError("CCDS_UI_NametagManager: CCDS_UI_Manager does not have a Canvas component.");
                return;
            }

            GameObject nametagCanvasObj = new GameObject("CCDS_NametagCanvas");
            // Passing false keeps local values, so the stretch anchors and zero offsets below fill
            // the parent exactly.
            nametagCanvasObj.transform.SetParent(parentCanvas.transform, false);

            // AddComponent on a new GameObject swaps its Transform for a RectTransform, so the
            // anchors set below apply.
            RectTransform rect = nametagCanvasObj.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;

            nametagCanvas = parentCanvas;
            nametagContainer = rect;

            CCDS.DebugLog("CCDS_UI_NametagManager: Successfully created nametag canvas panel.");
        }

        private void Start()
        {
            // Initial player search
            SearchForPlayers();

            // Initial AI search
            SearchForAIVehicles();
        }

        private void Update()
        {
            // Check if we need to refresh camera reference
            if (!mainCamera)
            {
                mainCamera = Camera.main;
            }

            // Without a camera, nothing is searched or positioned. Camera.main is looked up again
            // each frame until a camera tagged MainCamera exists.
            if (!mainCamera)
                return;

            // Periodically search for new players
            playerSearchTimer += Time.deltaTime;
            // Searches run at most once per interval. With an interval of 0 or less, they run
            // every frame. The timer resets to zero rather than subtracting, so any excess time is
            // dropped.
            if (playerSearchTimer >= playerSearchInterval)
            {
                playerSearchTimer = 0f;
                SearchForPlayers();

                // Also search for AI vehicles
                SearchForAIVehicles();
            }
        }

        /// <summary>
        /// Positioning happens after all Update calls, so the labels use this frame's final vehicle
        /// and camera positions.
        /// </summary>
        private void LateUpdate()
        {
            // Update nametag positions in LateUpdate for smoothest results
            UpdateNametags();

            // Update AI nametags
            UpdateAINametags();
        }

        private void SearchForPlayers()
        {
            // Out of a room there are no players to track, so no tags are kept
            if (!PhotonNetwork.InRoom)
                ClearAllNametags();

            // Don't proceed if we're not connected
            if (!PhotonNetwork.IsConnectedAndReady)
                return;

            // If not in a room, there shouldn't be many players to track
            if (!PhotonNetwork.InRoom)
                return;

            // Make sure GameplayManager exists
            if (CCDS_GameplayManager.Instance == null)
            {
                return;
            }

            // Get the list of all players from GameplayManager
            List<CCDS_Player> allPlayers = CCDS_GameplayManager.Instance.allPlayers;

            if (allPlayers == null || allPlayers.Count == 0)
            {
                return;
            }

            // Create nametags for players that don't have one yet
            foreach (var player in allPlayers)
            {
                // Skip null players 
                if (player == null)
                    continue;

                // The local player never gets a tag. The dictionary check keeps it to one tag per
                // player, even if allPlayers holds duplicates.
                if (!player.isLocalPlayer && !nametags.ContainsKey(player))
                {
                    CreateNametag(player);
                }
            }

            // Clean up any inactive nametags
            List<CCDS_Player> toRemove = new List<CCDS_Player>();
            foreach (var kvp in nametags)
            {
                // Unity's overloaded null check treats a destroyed player as null. Deactivated
                // players are removed as well, and will get a fresh tag if they reappear active in
                // allPlayers.
                if (kvp.Key == null || !kvp.Key.gameObject.activeInHierarchy)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (var player in toRemove)
            {
                RemoveNametag(player);
            }
        }

        private void CreateNametag(CCDS_Player player)
        {
            // Awake can leave the container null, so this check stops tags from being created with
            // no parent.
            if (nametagPrefab == null || nametagContainer == null)
                return;

            // Extra null check
            if (player == null)
                return;

            // Get initial player name
            string playerName = player.playerName;  // Use property from public API

            // Fallback if name is empty
            if (string.IsNullOrEmpty(playerName))
            {
                // Try to get from PhotonView if available
                if (player.TryGetComponent(out PhotonView photonView))
                {
                    if (photonView.Owner != null)
                    {
                        playerName = photonView.Owner.NickName;
                    }
                    else
                    {
                        // This fixed label is used when the player name is empty and there is no
                        // owner to take a nickname from.
                        playerName = "Player"; // Generic fallback
                    }
                }
                else
                {
                    playerName = "Player"; // Generic fallback
                }
            }

            // Instantiate nametag UI from prefab
            GameObject nametagObj = Instantiate(nametagPrefab, nametagContainer);
            // The object name uses the name from creation time and is not renamed later.
            nametagObj.name = "Nametag_" + playerName;

            // Cache components
            nametagObj.TryGetComponent(out RectTransform rectTransform);

            // Get text component (might be in child)
            TextMeshProUGUI nameText = nametagObj.GetComponentInChildren<TextMeshProUGUI>();

            // Get or add canvas group
            if (!nametagObj.TryGetComponent(out CanvasGroup canvasGroup))
            {
                // The CanvasGroup is added at runtime if the prefab lacks one, because all fading
                // goes through its alpha.
                canvasGroup = nametagObj.AddComponent<CanvasGroup>();
            }

            // Look for mission indicator in the prefab
            Image missionIndicator = null;
            // Transform.Find looks only at direct children by exact name, so the indicator must
            // sit directly under the prefab root and be named "MissionIndicator".
            Transform indicatorTransform = nametagObj.transform.Find("MissionIndicator");
            if (indicatorTransform != null)
            {
                indicatorTransform.TryGetComponent(out missionIndicator);
            }

            // Set initial nametag text
            if (nameText != null)
            {
                nameText.text = playerName + " - HP: " + Mathf.RoundToInt(player.health).ToString(); ;
            }

            // Store original text color
            Color originalColor = Color.white;
            if (nameText != null)
            {
                originalColor = nameText.color;
            }

            // Store in dictionary
            NametagData data = new NametagData
            {
                nametagObject = nametagObj,
                rectTransform = rectTransform,
                nameText = nameText,
                canvasGroup = canvasGroup,
                player = player,
                vehicle = null,
                missionIndicator = missionIndicator,
                originalTextColor = originalColor
            };

            // Initially hide mission indicator
            if (data.missionIndicator != null)
            {
                // The indicator starts hidden, so it never flashes before the first mission check.
                data.missionIndicator.gameObject.SetActive(false);
            }

            // The indexer overwrites any earlier entry, so a second call for the same player would
            // orphan the old UI object.
            nametags[player] = data;
        }

        private void RemoveNametag(CCDS_Player player)
        {
            if (!nametags.ContainsKey(player))
                return;

            NametagData data = nametags[player];
            if (data.nametagObject != null)
            {
                // The UI object may already have been destroyed along with the canvas, hence the
                // check. The entry is removed either way.
                Destroy(data.nametagObject);
            }

            nametags.Remove(player);
        }

        private void UpdateNametags()
        {
            if (!mainCamera)
                return;

            // Update each player's nametag position
            foreach (var kvp in nametags)
            {
                NametagData data = kvp.Value;

                // A player that is gone has its tag hidden until the next search removes it
                if (data.player == null && data.canvasGroup != null)
                    data.canvasGroup.alpha = 0f;

                // Skip if references are null
                if (data.player == null || data.rectTransform == null || data.canvasGroup == null)
                    continue;

                // Calculate world position above the player + vertical offset
                Vector3 worldPosition = data.player.transform.position + Vector3.up * verticalOffset;

                // Convert world position to screen position
                Vector3 screenPos = mainCamera.WorldToScreenPoint(worldPosition);

                // Check if object is behind camera
                bool isBehindCamera = screenPos.z < 0.0f;

                // Hide nametag if behind camera and hideWhenBehindCamera is enabled
                if (hideWhenBehindCamera && isBehindCamera)
                {
                    // Hide it
                    data.canvasGroup.alpha = 0f;
                }
                else
                {
                    // Convert to canvas position - adding the screen offset
                    data.rectTransform.position = screenPos + (Vector3)screenOffset;

                    // Update nametag text with current player name or update health data constantly
                    if (data.nameText != null)
                    {
                        // Update name text in case it changed
                        string currentName = data.player.playerName;  // Use property from public API
                        // This is the same fallback order as in CreateNametag: the player name,
                        // then the Photon owner nickname, then a fixed label. The text is rebuilt
                        // every frame so name and health changes show without an event.
                        if (string.IsNullOrEmpty(currentName))
                        {
                            // Try to get from PhotonView as fallback
                            if (data.player.TryGetComponent(out PhotonView photonView) && photonView.Owner != null)
                            {
                                currentName = photonView.Owner.NickName;
                            }
                            else
                            {
                                currentName = "Player"; // Generic fallback
                            }
                        }

                        // Health is rounded to the nearest whole number, so 72.5 shows as 72 and
                        // 72.6 shows as 73 (banker's rounding at .5).
                        data.nameText.text = currentName + " - HP: " + Mathf.RoundToInt(data.player.health).ToString();
                    }

                    // Handle distance-based fade
                    float distanceToCamera = Vector3.Distance
                        (
                            mainCamera.transform.position,
                            data.player.transform.position
                        );

                    // Calculate fade alpha
                    float alpha = 1.0f;

                    // Too close to camera
                    if (distanceToCamera < fadeStartDistance)
                    {
                        alpha = 0f;
                    }
                    // Fade in
                    else if (distanceToCamera < fadeFullVisibleDistance)
                    {
                        // Linear ramp between the two distances: with the defaults 10 and 20, a
                        // target 15 units away gives an alpha of 0.5.
                        alpha = Mathf.InverseLerp(fadeStartDistance, fadeFullVisibleDistance, distanceToCamera);
                    }
                    // Within the visible range - no fade 
                    else if (distanceToCamera <= fadeOutStartDistance)
                    {
                        alpha = 1.0f; // Fully visible
                    }
                    // Fade out
                    else if (distanceToCamera < fadeOutCompleteDistance)
                    {
                        // Mirror of the fade-in: with the defaults 50 and 80, a target 65 units
                        // away gives 1 - 0.5 = 0.5, and 80 or more falls to the branch below.
                        alpha = 1.0f - Mathf.InverseLerp(fadeOutStartDistance, fadeOutCompleteDistance, distanceToCamera);
                    }
                    // Too far away
                    else
                    {
                        alpha = 0f;
                    }

                    // Apply fade to canvas group
                    data.canvasGroup.alpha = alpha;

                    // Update mission indicator visibility and highlight
                    UpdateMissionIndicator(data);
                }
            }
        }

        /// <summary>
        /// Updates the mission indicator and text color based on player's mission status
        /// </summary>
        private void UpdateMissionIndicator(NametagData data)
        {
            if (data.player == null)
                return;

            // This runs every visible frame and sets both states, so a player leaving a mission
            // reverts on the next frame. While the tag is hidden behind the camera, it keeps
            // whatever state it last had.
            bool onMission = data.player.OnMission;

            // Update mission indicator visibility
            if (data.missionIndicator != null)
            {
                data.missionIndicator.gameObject.SetActive(onMission);

                // Set highlight color if on mission
                if (onMission)
                {
                    data.missionIndicator.color = missionIndicatorColor;
                }
            }

            // Update text color if enabled
            if (data.nameText != null && changeMissionTextColor)
            {
                if (onMission)
                {
                    data.nameText.color = missionTextColor;
                }
                else
                {
                    // The prefab colour captured at creation is the restore point. Without it, a
                    // player who had been on a mission would keep the mission colour.
                    data.nameText.color = data.originalTextColor;
                }
            }
        }

        private void SearchForAIVehicles()
        {
            // Don't proceed if we're not connected
            if (!PhotonNetwork.IsConnectedAndReady)
                return;

            // If not in a room, there shouldn't be many AI to track
            if (!PhotonNetwork.InRoom)
                return;

            // Find all AI Pursuit missions
            var aiPursuits = GameObject.FindObjectsByType<CCDS_MissionObjective_Pursuit_Vehicle_MP>();

            // Create nametags for AI vehicles that don't have one yet
            foreach (var pursuit in aiPursuits)
            {
                // A pursuit objective is used directly as the vehicle key. Each one is created
                // once and then refreshed every frame by UpdateAINametags.
                if (!aiNametags.ContainsKey(pursuit))
                {
                    CreateAINametag(pursuit);
                }
            }

            // Clean up any inactive nametags
            List<ACCDS_Vehicle> toRemove = new List<ACCDS_Vehicle>();
            foreach (var kvp in aiNametags)
            {
                if (kvp.Key == null || !kvp.Key.gameObject.activeInHierarchy)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (var vehicle in toRemove)
            {
                RemoveAINametag(vehicle);
            }
        }

        private void CreateAINametag(ACCDS_Vehicle vehicle)
        {
            if (nametagPrefab == null || nametagContainer == null)
                return;

            // Extra null check
            if (vehicle == null)
                return;

            // Get AI name - use GameObject name as fallback
            string aiName = vehicle.gameObject.name;

            // Instantiate nametag UI from prefab
            GameObject nametagObj = Instantiate(nametagPrefab, nametagContainer);
            nametagObj.name = "Nametag_" + aiName;

            // Cache components
            nametagObj.TryGetComponent(out RectTransform rectTransform);

            // Get text component (might be in child)
            TextMeshProUGUI nameText = nametagObj.GetComponentInChildren<TextMeshProUGUI>();

            // Get or add canvas group
            if (!nametagObj.TryGetComponent(out CanvasGroup canvasGroup))
            {
                canvasGroup = nametagObj.AddComponent<CanvasGroup>();
            }

            // Look for mission indicator in the prefab
            Image missionIndicator = null;
            Transform indicatorTransform = nametagObj.transform.Find("MissionIndicator");
            if (indicatorTransform != null)
            {
                indicatorTransform.TryGetComponent(out missionIndicator);
            }

            // Set initial nametag text
            if (nameText != null)
            {
                nameText.text = aiName + " - HP: " + Mathf.RoundToInt(vehicle.health).ToString(); ;
            }

            // Store original text color
            Color originalColor = Color.white;
            if (nameText != null)
            {
                originalColor = nameText.color;
            }

            // Store in dictionary
            NametagData data = new NametagData
            {
                nametagObject = nametagObj,
                rectTransform = rectTransform,
                nameText = nameText,
                canvasGroup = canvasGroup,
                player = null,
                vehicle = vehicle,
                missionIndicator = missionIndicator,
                originalTextColor = originalColor
            };

            // Initially hide mission indicator
            if (data.missionIndicator != null)
            {
                data.missionIndicator.gameObject.SetActive(false);
            }

            aiNametags[vehicle] = data;
        }

        private void RemoveAINametag(ACCDS_Vehicle vehicle)
        {
            if (!aiNametags.ContainsKey(vehicle))
                return;

            NametagData data = aiNametags[vehicle];
            if (data.nametagObject != null)
            {
                Destroy(data.nametagObject);
            }

            aiNametags.Remove(vehicle);
        }

        /// <summary>
        /// Same placement and fade rules as the player tags, but the text is refreshed even while
        /// the tag is hidden, and no mission highlight is applied.
        /// </summary>
        private void UpdateAINametags()
        {
            if (!mainCamera)
                return;

            // Update each AI's nametag position
            foreach (var kvp in aiNametags)
            {
                NametagData data = kvp.Value;

                // Skip if references are null
                if (data.vehicle == null || data.rectTransform == null || data.canvasGroup == null)
                    continue;

                // Update name text in case it changed
                if (data.nameText != null)
                {
                    // Update name text with current AI name and current health
                    string currentName = data.vehicle.gameObject.name;
                    data.nameText.text = currentName + " - HP: " + Mathf.RoundToInt(data.vehicle.health).ToString();
                }

                // Calculate world position (use GameObject position)
                Vector3 worldPosition = data.vehicle.transform.position + Vector3.up * verticalOffset;

                // Convert world position to screen position
                Vector3 screenPos = mainCamera.WorldToScreenPoint(worldPosition);

                // Check if object is behind camera
                bool isBehindCamera = screenPos.z < 0.0f;

                // Hide nametag if behind camera and hideWhenBehindCamera is enabled
                if (hideWhenBehindCamera && isBehindCamera)
                {
                    // Hide it
                    data.canvasGroup.alpha = 0f;
                }
                else
                {
                    // Convert to canvas position - adding the screen offset
                    data.rectTransform.position = screenPos + (Vector3)screenOffset;

                    // Calculate distance to camera
                    float distanceToCamera = Vector3.Distance
                    (
                        mainCamera.transform.position,
                        data.vehicle.transform.position
                    );

                    // Calculate fade alpha
                    float alpha = 1.0f;

                    // Too close to camera
                    if (distanceToCamera < fadeStartDistance)
                    {
                        alpha = 0f;
                    }
                    // Fade in
                    else if (distanceToCamera < fadeFullVisibleDistance)
                    {
                        alpha = Mathf.InverseLerp(fadeStartDistance, fadeFullVisibleDistance, distanceToCamera);
                    }
                    // Within the visible range - no fade 
                    else if (distanceToCamera <= fadeOutStartDistance)
                    {
                        alpha = 1.0f; // Fully visible
                    }
                    // Fade out
                    else if (distanceToCamera < fadeOutCompleteDistance)
                    {
                        alpha = 1.0f - Mathf.InverseLerp(fadeOutStartDistance, fadeOutCompleteDistance, distanceToCamera);
                    }
                    // Too far away
                    else
                    {
                        alpha = 0f;
                    }

                    // Apply fade to canvas group
                    data.canvasGroup.alpha = alpha;
                }
            }
        }

        /// <summary>
        /// The keys are copied first, because RemoveNametag changes the dictionaries being
        /// enumerated.
        /// </summary>
        private void ClearAllNametags()
        {
            // Clear player nametags
            List<CCDS_Player> playersList = new List<CCDS_Player>(nametags.Keys);
            foreach (var player in playersList)
            {
                RemoveNametag(player);
            }

            // Clear AI nametags
            List<ACCDS_Vehicle> vehiclesList = new List<ACCDS_Vehicle>(aiNametags.Keys);
            foreach (var vehicle in vehiclesList)
            {
                RemoveAINametag(vehicle);
            }
        }

        /// <summary>
        /// Reset runs in the editor when the component is added or reset. A panel created here is
        /// saved with the scene, so Awake skips the automatic setup later.
        /// </summary>
        private void Reset()
        {
            // Assign a prefab from settings if it's not assigned
            if (nametagPrefab == null &&
                CCDS_Settings.Instance != null && CCDS_Settings.Instance.nametagPrefab != null)
            {
                nametagPrefab = CCDS_Settings.Instance.nametagPrefab;
            }

            // Try to automatically find/setup a canvas
            if (nametagCanvas == null)
            {
                AutoSetupNametagCanvas();
            }

            // If a nametag container is still missing but we have a canvas, use the canvas
            if (nametagContainer == null && nametagCanvas != null)
            {
                nametagCanvas.TryGetComponent(out nametagContainer);
            }
        }

        /// <summary>
        /// The tag objects live under a canvas, not under this component, so they have to be
        /// destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            // Clean up any remaining nametags
            ClearAllNametags();
        }
    }
}
