/*
 * Connects a set of replay controls (buttons, a seek slider, a speed dropdown, keyboard keys and
 * an optional clip list) to the CCDS_ReplayManager singleton. Awake wires the UI listeners once,
 * and OnEnable/OnDisable add and remove handlers on the manager's static events, so those handlers
 * only run while the component is enabled. Each frame, Update reads the shortcut keys and then
 * refreshes the time text and which controls are interactable. The state label and recording
 * indicator change only when the state-changed event fires. The button handlers and UpdateUI look
 * up the manager through Instance and cache it, so the manager may appear after this component
 * does.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Replay UI controller for managing all replay UI elements.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Replay/CCDS Replay UI")]
    public class CCDS_ReplayUI : MonoBehaviour
    {
        #region Inspector Variables

        /// <summary>
        /// No other method reads this panel; shortcut keys and label updates keep running whether
        /// or not it is active.
        /// </summary>
        [Header("UI References")]
        [Tooltip("Parent panel containing all replay UI.")]
        public GameObject replayPanel;

        [Header("State Display")]
        [Tooltip("Text showing current state (Recording, Playing, etc.)")]
        public TextMeshProUGUI stateText;
        [Tooltip("Text showing playback time.")]
        public TextMeshProUGUI timeText;

        [Header("Recording Controls")]
        [Tooltip("Button to start/stop recording.")]
        public Button recordButton;
        [Tooltip("Text on record button.")]
        public TextMeshProUGUI recordButtonText;
        [Tooltip("Recording indicator (red dot or similar).")]
        public GameObject recordingIndicator;

        [Header("Playback Controls")]
        [Tooltip("Button to play last recording.")]
        public Button playButton;
        [Tooltip("Button to pause/resume playback.")]
        public Button pauseButton;
        [Tooltip("Text on pause button.")]
        public TextMeshProUGUI pauseButtonText;
        [Tooltip("Button to stop playback.")]
        public Button stopButton;
        [Tooltip("Button to rewind.")]
        public Button rewindButton;

        [Header("Progress")]
        [Tooltip("Slider for seeking through playback.")]
        public Slider progressSlider;
        [Tooltip("Fill image for progress (optional coloring).")]
        public Image progressFill;

        [Header("Speed Control")]
        [Tooltip("Dropdown for playback speed.")]
        public TMP_Dropdown speedDropdown;

        [Header("Clip List (Optional)")]
        [Tooltip("Container for clip list items.")]
        public Transform clipListContainer;
        [Tooltip("Prefab for clip list item.")]
        public GameObject clipItemPrefab;

        [Header("Settings")]
        [Tooltip("Key to toggle replay panel visibility.")]
        public KeyCode togglePanelKey = KeyCode.R;
        [Tooltip("Key to toggle recording.")]
        public KeyCode recordKey = KeyCode.F5;
        [Tooltip("Key to toggle playback.")]
        public KeyCode playKey = KeyCode.F6;
        [Tooltip("Key to pause/resume.")]
        public KeyCode pauseKey = KeyCode.F7;
        [Tooltip("Whether to show keyboard shortcuts in tooltips.")]
        public bool showKeyboardShortcuts = true;

        #endregion

        #region Private Variables

        /// <summary>
        /// Cached lazily from CCDS_ReplayManager.Instance; it stays null until an instance exists.
        /// </summary>
        private CCDS_ReplayManager manager;
        /// <summary>
        /// Dropdown indices map directly onto this array, and SetupUI selects index 2 (1f) as the
        /// default, so reordering it also changes that default.
        /// </summary>
        private float[] speedOptions = { 0.25f, 0.5f, 1f, 1.5f, 2f, 4f };
        /// <summary>
        /// True only between PointerDown and PointerUp on the slider; while it is true, seeking is
        /// allowed and progress events do not move the handle.
        /// </summary>
        private bool isDraggingSlider = false;

        #endregion

        #region Unity Callbacks

        /// <summary>
        /// Listeners are added here once per instance, not in OnEnable, so toggling the component
        /// does not stack duplicate button callbacks.
        /// </summary>
        private void Awake()
        {
            SetupUI();
        }

        /// <summary>
        /// The manager events are static, so without this pairing they would keep calling a
        /// disabled or destroyed component.
        /// </summary>
        private void OnEnable()
        {
            SubscribeToEvents();
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
        }

        /// <summary>
        /// Input runs before the refresh, so an action taken with a key shows up in the button
        /// states on the same frame.
        /// </summary>
        private void Update()
        {
            HandleKeyboardInput();
            UpdateUI();
        }

        #endregion

        #region Setup

        private void SetupUI()
        {
            // Setup button listeners
            if (recordButton != null)
                recordButton.onClick.AddListener(OnRecordButtonClicked);

            if (playButton != null)
                playButton.onClick.AddListener(OnPlayButtonClicked);

            if (pauseButton != null)
                pauseButton.onClick.AddListener(OnPauseButtonClicked);

            if (stopButton != null)
                stopButton.onClick.AddListener(OnStopButtonClicked);

            if (rewindButton != null)
                rewindButton.onClick.AddListener(OnRewindButtonClicked);

            // Setup slider
            if (progressSlider != null)
            {
                // Fires for user drags and for notifying value sets alike; OnSliderValueChanged
                // filters on isDraggingSlider, and progress updates use SetValueWithoutNotify, so
                // playback progress does not feed back into seeking.
                progressSlider.onValueChanged.AddListener(OnSliderValueChanged);
                
                // Add pointer press detection
                EventTrigger trigger;
                // An existing EventTrigger is reused so these entries join it instead of adding a
                // second component.
                if (!progressSlider.gameObject.TryGetComponent<EventTrigger>(out trigger))
                {
                    trigger = progressSlider.gameObject.AddComponent<EventTrigger>();
                }

                EventTrigger.Entry beginDrag = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                // The flag is set before the forced call so it passes the drag guard. For example,
                // a click at 0.7 may have moved the slider and fired onValueChanged while the flag
                // was still false; this call then seeks to 0.7.
                beginDrag.callback.AddListener((data) =>
                {
                    isDraggingSlider = true;
                    // The slider may have already moved to the pressed point before this runs.
                    if (progressSlider.interactable)
                        OnSliderValueChanged(progressSlider.value);
                });
                trigger.triggers.Add(beginDrag);

                EventTrigger.Entry endDrag = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
                // Clearing the flag lets later progress events move the handle again and stops
                // value changes from seeking.
                endDrag.callback.AddListener((data) => { isDraggingSlider = false; });
                trigger.triggers.Add(endDrag);
            }

            // Setup speed dropdown
            if (speedDropdown != null)
            {
                // Clearing first drops any options set in the inspector, which keeps dropdown
                // indices aligned with speedOptions; labels come out as "0.25x", "1.5x" and so on.
                speedDropdown.ClearOptions();
                foreach (float speed in speedOptions)
                {
                    speedDropdown.options.Add(new TMP_Dropdown.OptionData($"{speed}x"));
                }
                // The default is set before the listener is attached, so it does not push a speed
                // to the manager; playbackSpeed is only written when the user picks an option.
                speedDropdown.value = 2; // 1x default
                speedDropdown.onValueChanged.AddListener(OnSpeedChanged);
            }

            // Hide recording indicator initially
            if (recordingIndicator != null)
                recordingIndicator.SetActive(false);
        }

        private void SubscribeToEvents()
        {
            CCDS_ReplayManager.OnReplayStateChanged += OnStateChanged;
            CCDS_ReplayManager.OnPlaybackProgress += OnPlaybackProgress;
            CCDS_ReplayManager.OnRecordingStopped += OnRecordingStopped;
        }

        private void UnsubscribeFromEvents()
        {
            CCDS_ReplayManager.OnReplayStateChanged -= OnStateChanged;
            CCDS_ReplayManager.OnPlaybackProgress -= OnPlaybackProgress;
            CCDS_ReplayManager.OnRecordingStopped -= OnRecordingStopped;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// This is the only place the state label and indicator are refreshed; buttons are also
        /// refreshed here and again every frame.
        /// </summary>
        private void OnStateChanged(CCDS_ReplayManager.ReplayState state)
        {
            UpdateStateDisplay();
            UpdateButtonStates();
            
            if (recordingIndicator != null)
                recordingIndicator.SetActive(state == CCDS_ReplayManager.ReplayState.Recording);
        }

        /// <summary>
        /// While the pointer is held on the slider, the user's handle position takes priority over
        /// reported progress.
        /// </summary>
        private void OnPlaybackProgress(float progress)
        {
            if (progressSlider != null && !isDraggingSlider)
            {
                progressSlider.SetValueWithoutNotify(progress);
            }
        }

        /// <summary>
        /// RefreshClipList does not look up the manager itself, so nothing is built while the
        /// cached reference is still null.
        /// </summary>
        private void OnRecordingStopped(CCDS_ReplayClip clip)
        {
            RefreshClipList();
        }

        #endregion

        #region Button Handlers

        private void OnRecordButtonClicked()
        {
            if (manager == null)
                manager = CCDS_ReplayManager.Instance;

            // With no manager instance the click is silently ignored.
            if (manager == null) return;

            if (manager.IsRecording)
            {
                manager.StopRecording();
            }
            else
            {
                manager.StartRecording(null);
            }
        }

        /// <summary>
        /// The button is only interactable when clips exist and nothing is recording or playing,
        /// but the play key calls this directly, so those cases are left to the manager.
        /// </summary>
        private void OnPlayButtonClicked()
        {
            if (manager == null)
                manager = CCDS_ReplayManager.Instance;

            if (manager == null) return;

            manager.PlayLastRecording();
        }

        private void OnPauseButtonClicked()
        {
            if (manager == null)
                manager = CCDS_ReplayManager.Instance;

            if (manager == null) return;

            manager.TogglePause();
        }

        private void OnStopButtonClicked()
        {
            if (manager == null)
                manager = CCDS_ReplayManager.Instance;

            if (manager == null) return;

            manager.StopPlayback();
        }

        private void OnRewindButtonClicked()
        {
            if (manager == null)
                manager = CCDS_ReplayManager.Instance;

            if (manager == null) return;

            // Toggles between starting and stopping a rewind based on the manager's current state.
            if (manager.CurrentState == CCDS_ReplayManager.ReplayState.Rewinding)
            {
                manager.StopRewind();
            }
            else
            {
                manager.StartRewind();
            }
        }

        private void OnSliderValueChanged(float value)
        {
            // Ignores value changes that do not come from a held pointer, such as a keyboard or
            // navigation change of the slider.
            if (!isDraggingSlider) return;

            if (manager == null)
                manager = CCDS_ReplayManager.Instance;

            // Seeking needs a loaded clip; without one the slider movement has no effect.
            if (manager == null || manager.CurrentClip == null) return;

            manager.SeekToNormalized(value);
        }

        private void OnSpeedChanged(int index)
        {
            if (manager == null)
                manager = CCDS_ReplayManager.Instance;

            if (manager == null) return;

            // Out-of-range indices are ignored; for example, index 4 sets playbackSpeed to 2f.
            if (index >= 0 && index < speedOptions.Length)
            {
                manager.playbackSpeed = speedOptions[index];
            }
        }

        #endregion

        #region Keyboard Input

        /// <summary>
        /// Keys bypass the buttons' interactable flags, so each manager call can be reached even
        /// when its button is disabled.
        /// </summary>
        private void HandleKeyboardInput()
        {
            if (Input.GetKeyDown(togglePanelKey))
            {
                TogglePanel();
            }

            if (Input.GetKeyDown(recordKey))
            {
                OnRecordButtonClicked();
            }

            if (Input.GetKeyDown(playKey))
            {
                OnPlayButtonClicked();
            }

            if (Input.GetKeyDown(pauseKey))
            {
                OnPauseButtonClicked();
            }
        }

        #endregion

        #region UI Updates

        /// <summary>
        /// This is the only per-frame path that fetches the manager; the time and button updates it
        /// calls just return while the cache is null.
        /// </summary>
        private void UpdateUI()
        {
            if (manager == null)
            {
                manager = CCDS_ReplayManager.Instance;
                if (manager == null) return;
            }

            UpdateTimeDisplay();
            UpdateButtonStates();
        }

        private void UpdateStateDisplay()
        {
            if (stateText == null) return;

            if (manager == null)
                manager = CCDS_ReplayManager.Instance;

            if (manager == null) return;

            string stateStr;
            // Any state without a case, including the idle one, shows as READY.
            switch (manager.CurrentState)
            {
                case CCDS_ReplayManager.ReplayState.Recording:
                    stateStr = "<color=red>RECORDING</color>";
                    break;
                case CCDS_ReplayManager.ReplayState.Playing:
                    stateStr = "<color=green>PLAYING</color>";
                    break;
                case CCDS_ReplayManager.ReplayState.Paused:
                    stateStr = "<color=yellow>PAUSED</color>";
                    break;
                case CCDS_ReplayManager.ReplayState.Rewinding:
                    stateStr = "<color=cyan>REWINDING</color>";
                    break;
                default:
                    stateStr = "READY";
                    break;
            }

            stateText.text = stateStr;
        }

        private void UpdateTimeDisplay()
        {
            if (timeText == null) return;

            if (manager == null) return;

            if (manager.IsPlaying && manager.CurrentClip != null)
            {
                var curTime = System.TimeSpan.FromSeconds(manager.CurrentPlaybackTime);
                var totalTime = System.TimeSpan.FromSeconds(manager.TotalDuration);
                // The TimeSpan format shows minutes, seconds and tenths; for example, 75.25
                // seconds is shown as "01:15.2".
                timeText.text = $"{curTime:mm\\:ss\\.f} / {totalTime:mm\\:ss\\.f}";
            }
            else if (manager.IsRecording)
            {
                // During recording this shows how many clips are already stored, not the elapsed
                // recording time.
                timeText.text = $"REC: {manager.RecordedClips.Count} clips";
            }
            else
            {
                timeText.text = manager.RecordedClips.Count > 0 
                    ? $"{manager.RecordedClips.Count} clip(s) available" 
                    : "No recordings";
            }
        }

        /// <summary>
        /// Runs every frame from UpdateUI and again on each state change.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (manager == null) return;

            // Record button
            if (recordButton != null)
            {
                // Recording is only blocked during playback; while recording, the button stays
                // active so recording can be stopped.
                recordButton.interactable = !manager.IsPlaying;
            }

            // Record button text
            if (recordButtonText != null)
            {
                recordButtonText.text = manager.IsRecording ? "Stop Rec" : "Record";
            }

            // Play button
            if (playButton != null)
            {
                // For example, with 2 stored clips, no recording and no playback, Play is enabled;
                // with 0 clips it stays disabled.
                playButton.interactable = !manager.IsRecording && 
                    manager.RecordedClips.Count > 0 && 
                    !manager.IsPlaying;
            }

            // Pause button
            if (pauseButton != null)
            {
                // Pause, stop, rewind and seeking are all enabled exactly when IsPlaying is true.
                pauseButton.interactable = manager.IsPlaying;
            }

            // Pause button text
            if (pauseButtonText != null)
            {
                pauseButtonText.text = manager.CurrentState == CCDS_ReplayManager.ReplayState.Paused 
                    ? "Resume" 
                    : "Pause";
            }

            // Stop button
            if (stopButton != null)
            {
                stopButton.interactable = manager.IsPlaying;
            }

            // Rewind button
            if (rewindButton != null)
            {
                rewindButton.interactable = manager.IsPlaying;
            }

            // Progress slider
            if (progressSlider != null)
            {
                progressSlider.interactable = manager.IsPlaying;
            }
        }

        /// <summary>
        /// Rebuilds the whole list from RecordedClips rather than appending the newest clip.
        /// </summary>
        private void RefreshClipList()
        {
            if (clipListContainer == null || clipItemPrefab == null) return;

            if (manager == null) return;

            // Clear existing items
            foreach (Transform child in clipListContainer)
            {
                // Destroy is deferred to the end of the frame, so the old items still exist while
                // the new ones are created below.
                Destroy(child.gameObject);
            }

            // Create items for each clip
            foreach (var clip in manager.RecordedClips)
            {
                var item = Instantiate(clipItemPrefab, clipListContainer);
                
                // Passing true also finds text on inactive children; the first TextMeshProUGUI
                // found gets the label.
                var text = item.GetComponentInChildren<TextMeshProUGUI>(true);
                if (text != null)
                {
                    // Duration is shown with one decimal; for example, 12.345 seconds becomes
                    // "(12.3s)".
                    text.text = $"{clip.clipName} ({clip.Duration:F1}s)";
                }

                // Add click handler to play specific clip
                Button button;
                if (item.TryGetComponent<Button>(out button))
                {
                    // Each button's lambda captures this iteration's clip.
                    CCDS_ReplayClip clipRef = clip;
                    // The click plays that clip from time 0 using the manager reference held at
                    // click time.
                    button.onClick.AddListener(() => manager.StartPlayback(clipRef, 0f));
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Toggles replay panel visibility.
        /// </summary>
        public void TogglePanel()
        {
            if (replayPanel != null)
            {
                // Flips activeSelf, so if a parent is inactive the panel's own flag toggles while
                // it stays hidden.
                replayPanel.SetActive(!replayPanel.activeSelf);
            }
        }

        /// <summary>
        /// Shows the replay panel.
        /// </summary>
        public void ShowPanel()
        {
            if (replayPanel != null)
                replayPanel.SetActive(true);
        }

        /// <summary>
        /// Hides the replay panel.
        /// </summary>
        public void HidePanel()
        {
            if (replayPanel != null)
                replayPanel.SetActive(false);
        }

        #endregion
    }
}
