/*
 * Drives the debug panel's screen: it builds one tab button per entry in debugPanel.debugModules,
 * wires the close and quick-action buttons, and refreshes the FPS, memory, network and game-state
 * texts four times a second while the panel is visible. Start wires the buttons once and starts
 * InitializeTabsDelayed. OnEnable starts it again only when ShouldRecreateTabButtons reports
 * empty, destroyed or miscounted buttons. Each build destroys the previous buttons first, so a
 * second pass replaces the tabs rather than adding to them. A tab click calls debugPanel.SwitchTab
 * with that module's index, and UpdateTabDisplay recolours buttons and shows only the matching
 * module's contentPanel.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Handles UI updates for the debug panel and creates dynamic tabs.
    /// Attach this to the main Panel GameObject.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Debug/CCDS Debug Panel UI")]
    public class CCDS_DebugPanelUI : MonoBehaviour
    {
        [Tooltip("Reference to the main debug panel controller.")]
        public CCDS_DebugPanel debugPanel;

        [Tooltip("Title text displaying CCDS Debug Panel.")]
        public TextMeshProUGUI titleText;

        [Tooltip("Text showing version information.")]
        public TextMeshProUGUI versionText;

        [Tooltip("Button to close the debug panel.")]
        public Button closeButton;

        [Tooltip("Container holding all tab buttons.")]
        public Transform tabButtonContainer;

        [Tooltip("Prefab for creating tab buttons.")]
        public GameObject tabButtonPrefab;

        [Tooltip("Container holding all tab content panels.")]
        public Transform tabContentContainer;

        [Tooltip("Text showing current FPS.")]
        public TextMeshProUGUI fpsText;

        [Tooltip("Text showing memory usage.")]
        public TextMeshProUGUI memoryText;

        [Tooltip("Text showing network connection status.")]
        public TextMeshProUGUI networkStatusText;

        [Tooltip("Text showing current game state.")]
        public TextMeshProUGUI gameStateText;

        [Tooltip("Container for quick action buttons.")]
        public Transform quickActionsContainer;

        [Tooltip("Button to pause/resume the game.")]
        public Button pauseButton;

        [Tooltip("Button to restart the current scene.")]
        public Button restartButton;

        [Tooltip("Button to return to main menu.")]
        public Button mainMenuButton;

        [Tooltip("Button to take a screenshot.")]
        public Button screenshotButton;

        [Tooltip("Button to toggle the debug console.")]
        public Button consoleToggleButton;

        /// <summary>
        /// Buttons in creation order. A list position equals the module index only when no module
        /// before it was null, because null modules get no button.
        /// </summary>
        private List<Button> tabButtons = new List<Button>();
        /// <summary>
        /// Accumulates unscaled seconds between status refreshes and is reset to zero at each
        /// refresh.
        /// </summary>
        private float updateTimer = 0f;
        private Coroutine notificationRoutine;
        /// <summary>
        /// Title text saved before the first of a run of notifications, so overlapping
        /// notifications still restore the real title.
        /// </summary>
        private string notificationOriginalText;
        private const float updateInterval = 0.25f; // Update 4 times per second

        private void OnEnable()
        {
            // Re-initialize tabs when panel becomes visible (but only if needed)
            if (ShouldRecreateTabButtons())
            {
                StartCoroutine(InitializeTabsDelayed());
            }
        }

        private void Start()
        {
            // Setup close button
            if (closeButton != null)
            {
                // The lambda reads debugPanel when clicked, so it uses a panel reference that
                // InitializeTabsDelayed finds later.
                closeButton.onClick.AddListener(() => debugPanel.SetVisibility(false));
            }

            // Setup quick action buttons
            SetupQuickActions();

            // Delay tab initialization to ensure CCDS_DebugPanel modules are loaded
            StartCoroutine(InitializeTabsDelayed());

            // Update version text
            UpdateVersionText();

            CCDS.DebugLog("Debug Panel UI initialized");
        }

        /// <summary>
        /// Checks if tab buttons need to be recreated.
        /// </summary>
        private bool ShouldRecreateTabButtons()
        {
            // If we have no tab buttons, we need to create them
            if (tabButtons == null || tabButtons.Count == 0)
                return true;

            // If any button is null (destroyed), recreate
            foreach (Button btn in tabButtons)
            {
                // Unity's overloaded == treats destroyed buttons as null, so a button removed from
                // the hierarchy forces a rebuild.
                if (btn == null)
                    return true;
            }

            // If debugModules count doesn't match, recreate
            if (debugPanel == null || debugPanel.debugModules == null)
                return false; // Can't determine, don't recreate

            // For example, two buttons for three modules triggers a rebuild. With a null module
            // the counts never match, so every enable rebuilds.
            if (tabButtons.Count != debugPanel.debugModules.Count)
                return true;

            return false;
        }

        /// <summary>
        /// Initializes tabs after a short delay to ensure modules are loaded.
        /// </summary>
        private IEnumerator InitializeTabsDelayed()
        {
            // Wait one frame for CCDS_DebugPanel to initialize
            yield return new WaitForEndOfFrame();

            // Double-check debugPanel reference
            if (debugPanel == null)
            {
                CCDS.DebugLogWarning("CCDS_DebugPanelUI: debugPanel reference is null. Attempting to find it...");
                // Fallback when the inspector field is empty. The found panel is stored for Update
                // and all later calls.
                debugPanel = FindAnyObjectByType<CCDS_DebugPanel>();

                if (debugPanel == null)
                {
                    CCDS.DebugLogError("CCDS_DebugPanelUI: Could not find CCDS_DebugPanel in scene!");
                    yield break;
                }
            }

            // Wait a bit more to ensure all modules are registered
            int retryCount = 0;
            // Polls at most 10 times, 0.1 seconds apart in scaled game time, so about one second.
            // Buttons are then built with whatever modules exist by that point.
            while ((debugPanel.debugModules == null || debugPanel.debugModules.Count == 0) && retryCount < 10)
            {
                yield return new WaitForSeconds(0.1f);
                retryCount++;
            }

            CreateTabButtons();

            // Switch to first tab after creating buttons
            if (debugPanel != null && debugPanel.debugModules.Count > 0)
            {
                // Selects the first tab so a content panel is shown right after the buttons are
                // built.
                debugPanel.SwitchTab(0);
            }
        }

        /// <summary>
        /// Sets up quick action button listeners.
        /// </summary>
        private void SetupQuickActions()
        {
            if (pauseButton != null)
            {
                pauseButton.onClick.AddListener(() =>
                {
                    // A nonzero timeScale counts as running, so the click pauses. A timeScale of 0
                    // resumes.
                    if (Time.timeScale > 0)
                        CCDS.PauseGame();
                    else
                        CCDS.ResumeGame();

                    // Relabels right away instead of waiting up to 0.25 seconds for the next
                    // Update refresh.
                    UpdatePauseButton();
                });
            }

            if (restartButton != null)
            {
                restartButton.onClick.AddListener(() =>
                {
                    CCDS.RestartGame();
                });
            }

            if (mainMenuButton != null)
            {
                mainMenuButton.onClick.AddListener(() =>
                {
                    CCDS.MainMenu();
                });
            }

            if (screenshotButton != null)
            {
                screenshotButton.onClick.AddListener(() =>
                {
                    TakeScreenshot();
                });
            }

            if (consoleToggleButton != null)
            {
                consoleToggleButton.onClick.AddListener(() =>
                {
                    debugPanel.ToggleConsole();
                });
            }
        }

        /// <summary>
        /// Creates tab buttons for all registered modules.
        /// </summary>
        private void CreateTabButtons()
        {
            // Without these references nothing can be built, and the existing buttons are left
            // untouched.
            if (debugPanel == null || tabButtonContainer == null || tabButtonPrefab == null)
            {
                CCDS.DebugLogWarning("CCDS_DebugPanelUI: Cannot create tab buttons - missing references");
                return;
            }

            // Ensure container is active
            if (!tabButtonContainer.gameObject.activeInHierarchy)
            {
                CCDS.DebugLogWarning("CCDS_DebugPanelUI: tabButtonContainer is inactive. Activating it...");
                tabButtonContainer.gameObject.SetActive(true);
            }

            // Clear existing tab buttons (if any)
            foreach (Button btn in tabButtons)
            {
                // Destroy takes effect at the end of the frame, but the list is cleared at once,
                // so the old objects are no longer tracked.
                if (btn != null)
                    Destroy(btn.gameObject);
            }
            tabButtons.Clear();

            // Create new tab buttons for each module
            for (int i = 0; i < debugPanel.debugModules.Count; i++)
            {
                CCDS_DebugModule module = debugPanel.debugModules[i];

                // Null modules are skipped, so the button count can be lower than the module
                // count.
                if (module == null)
                    continue;

                // Instantiate tab button
                GameObject buttonObj = Instantiate(tabButtonPrefab, tabButtonContainer);

                if (buttonObj != null)
                {
                    // IMPORTANT: Activate the button object (prefab might have it inactive)
                    buttonObj.SetActive(true);

                    Button button;
                    if (buttonObj.TryGetComponent(out button))
                    {
                        // Capture index for lambda (fixes closure issue)
                        int tabIndex = i;
                        // The listener keeps its own module index. With three modules the buttons
                        // call SwitchTab with 0, 1 and 2.
                        button.onClick.AddListener(() =>
                        {
                            debugPanel.SwitchTab(tabIndex);
                        });

                        // Set button text
                        TextMeshProUGUI buttonText = button.GetComponentInChildren<TextMeshProUGUI>();
                        if (buttonText != null)
                        {
                            // The label comes from the module's moduleName, and the first
                            // TextMeshProUGUI under the button receives it.
                            buttonText.text = module.moduleName;
                        }

                        tabButtons.Add(button);

                        CCDS.DebugLog("Created tab button for module: " + module.moduleName);
                    }
                    else
                    {
                        CCDS.DebugLogWarning("CCDS_DebugPanelUI: Instantiated button has no Button component");
                        // A prefab instance without a Button is removed and not added to the list.
                        Destroy(buttonObj);
                    }
                }
                else
                {
                    CCDS.DebugLogError("CCDS_DebugPanelUI: Failed to instantiate tab button");
                }
            }

            // For example, four modules with one null logs "Created 3 tab buttons for 4 modules".
            CCDS.DebugLog("Created " + tabButtons.Count.ToString() + " tab buttons for " + debugPanel.debugModules.Count.ToString() + " modules");
        }

        /// <summary>
        /// Manually refreshes the tab buttons (useful if modules are registered after Start).
        /// </summary>
        public void RefreshTabs()
        {
            // Rebuilds every button from the current module list, then returns the selection to
            // the first tab.
            CreateTabButtons();

            if (debugPanel != null && debugPanel.debugModules.Count > 0)
            {
                debugPanel.SwitchTab(0);
            }
        }

        private void Update()
        {
            // Update at regular intervals instead of every frame
            if (debugPanel == null || !debugPanel.isVisible)
                return;

            // Unscaled time keeps the refresh running while the game is paused with timeScale 0.
            updateTimer += Time.unscaledDeltaTime;
            if (updateTimer >= updateInterval)
            {
                UpdateStatusBar();
                UpdatePauseButton();
                // Resetting to zero discards any time past the interval. An accumulated 0.27
                // seconds becomes 0, not 0.02.
                updateTimer = 0f;
            }
        }

        /// <summary>
        /// Updates the status bar text elements.
        /// </summary>
        private void UpdateStatusBar()
        {
            // Update FPS
            if (fpsText != null)
            {
                float currentFPS = debugPanel.CurrentFPS;
                Color fpsColor = Color.green;

                // Thresholds: 29.9 FPS shows red, 45 shows yellow, and 60 or more stays green.
                if (currentFPS < 30)
                    fpsColor = Color.red;
                else if (currentFPS < 60)
                    fpsColor = Color.yellow;

                // ToHtmlStringRGB returns hex digits without '#', so the rich-text tag adds it. F1
                // keeps one decimal place.
                fpsText.text = $"FPS: <color=#{ColorUtility.ToHtmlStringRGB(fpsColor)}>{currentFPS:F1}</color> (Min: {debugPanel.LowestFPS:F1}, Max: {debugPanel.HighestFPS:F1})";
            }

            // Update Memory
            if (memoryText != null)
            {
                // Reads the managed heap size without forcing a collection, then converts bytes to
                // mebibytes. For example, 52428800 bytes shows as 50.0 MB.
                float memoryMB = System.GC.GetTotalMemory(false) / 1048576f;
                memoryText.text = $"Memory: {memoryMB:F1} MB";
            }

            // Update Network Status
            if (networkStatusText != null)
            {
                // The ping is shown only when CCDS.IsMultiplayer() is true. Otherwise the text
                // reads Offline.
                if (CCDS.IsMultiplayer())
                {
                    networkStatusText.text = $"Network: <color=green>Connected</color> | Ping: {debugPanel.CurrentPing}ms";
                }
                else
                {
                    networkStatusText.text = "Network: <color=yellow>Offline</color>";
                }
            }

            // Update Game State - using GameplayManager field, NOT FindObjectOfType!
            if (gameStateText != null && debugPanel.GameplayManager != null)
            {
                CCDS_GameStates.GameState state = debugPanel.GameplayManager.gameState;
                Color stateColor = Color.white;

                // States not listed here, such as Countdown, keep the default white colour.
                switch (state)
                {
                    case CCDS_GameStates.GameState.Started:
                        stateColor = Color.green;
                        break;
                    case CCDS_GameStates.GameState.Paused:
                        stateColor = Color.yellow;
                        break;
                    case CCDS_GameStates.GameState.Stopped:
                        stateColor = Color.red;
                        break;
                }

                gameStateText.text = $"State: <color=#{ColorUtility.ToHtmlStringRGB(stateColor)}>{state.ToString()}</color>";
            }
        }

        /// <summary>
        /// Updates the pause button text.
        /// </summary>
        private void UpdatePauseButton()
        {
            if (pauseButton != null)
            {
                TextMeshProUGUI buttonText = pauseButton.GetComponentInChildren<TextMeshProUGUI>();
                if (buttonText != null)
                {
                    // In multiplayer the label stays "Pause (Local)" whatever the timeScale is.
                    if (CCDS.IsMultiplayer())
                    {
                        buttonText.text = "Pause (Local)";
                    }
                    else
                    {
                        buttonText.text = Time.timeScale > 0 ? "Pause" : "Resume";
                    }
                }
            }
        }

        /// <summary>
        /// Updates the version text display.
        /// </summary>
        private void UpdateVersionText()
        {
            if (versionText != null)
            {
                string unityVersion = Application.unityVersion;
                string platform = Application.platform.ToString();
                // Debug.isDebugBuild is true in the editor and in development builds.
                string buildType = Debug.isDebugBuild ? "Debug" : "Release";

                versionText.text = $"Unity {unityVersion} | {platform} | {buildType}";
            }
        }

        /// <summary>
        /// Updates tab button visuals based on active state.
        /// </summary>
        /// <param name="selectedTabIndex">The index of the selected tab.</param>
        public void UpdateTabDisplay(int selectedTabIndex)
        {
            // Compares each button's list position with selectedTabIndex. An index outside the
            // range leaves every button in the normal colours.
            for (int i = 0; i < tabButtons.Count; i++)
            {
                if (tabButtons[i] != null)
                {
                    // Update button colors
                    ColorBlock colors = tabButtons[i].colors;

                    // ColorBlock is a struct, so the changes affect only this copy until it is
                    // assigned back to the button below.
                    if (i == selectedTabIndex)
                    {
                        colors.normalColor = new Color(0.3f, 0.6f, 1f, 1f); // Highlighted
                        colors.highlightedColor = new Color(0.4f, 0.7f, 1f, 1f);
                    }
                    else
                    {
                        colors.normalColor = new Color(0.2f, 0.2f, 0.2f, 1f); // Normal
                        colors.highlightedColor = new Color(0.3f, 0.3f, 0.3f, 1f);
                    }

                    // Without this assignment the colour changes above would be lost.
                    tabButtons[i].colors = colors;
                }
            }

            // Show/hide content panels
            for (int i = 0; i < debugPanel.debugModules.Count; i++)
            {
                CCDS_DebugModule module = debugPanel.debugModules[i];
                if (module != null && module.contentPanel != null)
                {
                    module.contentPanel.SetActive(i == selectedTabIndex);
                }
            }
        }

        /// <summary>
        /// Takes a screenshot and saves it to the persistent data path.
        /// </summary>
        private void TakeScreenshot()
        {
            // The timestamp has one-second resolution, so two captures within the same second
            // share a name and the later one replaces the earlier.
            string filename = $"CCDS_Screenshot_{System.DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png";
            string path = System.IO.Path.Combine(Application.persistentDataPath, filename);

            // Unity captures at the end of the current frame, so the file may not exist yet when
            // the log line below runs.
            ScreenCapture.CaptureScreenshot(path);

            CCDS.DebugLog("Screenshot saved: " + path);

            // Show temporary notification
            if (titleText != null)
            {
                // Stops any running notification so only one coroutine changes the title at a
                // time.
                if (notificationRoutine != null)
                    StopCoroutine(notificationRoutine);
                notificationRoutine = StartCoroutine(ShowNotification("Screenshot saved!"));
            }
        }

        /// <summary>
        /// Shows a temporary notification message.
        /// </summary>
        private IEnumerator ShowNotification(string message)
        {
            if (titleText != null)
            {
                // Saved only when no notification is in progress. If a second notification
                // interrupts the first, the field still holds the real title, not "Screenshot
                // saved!".
                if (notificationOriginalText == null)
                    notificationOriginalText = titleText.text;
                string originalText = notificationOriginalText;
                titleText.text = message;
                titleText.color = Color.green;

                // Realtime wait, so the notification still clears while timeScale is 0.
                yield return new WaitForSecondsRealtime(2f);

                titleText.text = originalText;
                titleText.color = Color.white;
                // Cleared so the next notification saves the title as it is then.
                notificationOriginalText = null;
                notificationRoutine = null;
            }
        }
    }
}
