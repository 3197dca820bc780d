using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

namespace QualeVo.CCDS
{

    /// <summary>
    /// Main system of the CCDS_DebugConsole for Car Controller Drift System.
    /// Singleton console component for displaying logs, warnings, and errors at runtime.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/CCDS/Debug/CCDS Debug Console")]
    public class CCDS_DebugConsole : CCDS_Singleton<CCDS_DebugConsole>
    {

        /// <summary>
        /// Individual console message containing a timestamp, text content, and log severity type.
        /// </summary>
        [System.Serializable]
        public class ConsoleMessage
        {
            /// <summary>
            /// Formatted time string (HH:mm:ss) indicating when this message was created.
            /// </summary>
            public string timestamp;

            /// <summary>
            /// The actual text content displayed in the console.
            /// </summary>
            public string message;

            /// <summary>
            /// Severity level of the log entry (Log, Warning, Error, Exception, or Assert).
            /// </summary>
            public LogType logType;

            public ConsoleMessage(string message, LogType logType)
            {
                // The timestamp is fixed when the message is created, not when it is drawn, so
                // deferred refreshes still show the time the log arrived.
                this.timestamp = System.DateTime.Now.ToString("HH:mm:ss");
                this.message = message;
                this.logType = logType;
            }
        }

        /// <summary>
        /// Is the console currently visible?
        /// </summary>
        [Tooltip("Is the console currently visible?")]
        public bool isVisible;
        /// <summary>
        /// Key to toggle console visibility.
        /// </summary>
        [Tooltip("Key to toggle console visibility.")]
        public KeyCode toggleKey = KeyCode.F9;

        /// <summary>
        /// Main canvas group for controlling visibility.
        /// </summary>
        [Tooltip("Main canvas group for controlling visibility.")]
        public CanvasGroup canvasGroup;
        /// <summary>
        /// Main panel GameObject.
        /// </summary>
        [Tooltip("Main panel GameObject.")]
        public GameObject panelObject;

        /// <summary>
        /// TextMeshPro component for displaying messages.
        /// </summary>
        [Tooltip("TextMeshPro component for displaying messages.")]
        public TextMeshProUGUI consoleText;
        /// <summary>
        /// Scroll rect for scrolling through messages.
        /// </summary>
        [Tooltip("Scroll rect for scrolling through messages.")]
        public ScrollRect scrollRect;
        /// <summary>
        /// Button to clear all console messages.
        /// </summary>
        [Tooltip("Button to clear all console messages.")]
        public Button clearButton;
        /// <summary>
        /// Button to close/hide the console.
        /// </summary>
        [Tooltip("Button to close/hide the console.")]
        public Button closeButton;

        private List<ConsoleMessage> messages = new List<ConsoleMessage>();
        /// <summary>
        /// Maximum number of console messages to keep in memory.
        /// </summary>
        [Tooltip("Maximum number of console messages to keep in memory.")]
        [Min(1)]
        public int maxMessages = 100;
        /// <summary>
        /// Automatically scroll to bottom when new message arrives.
        /// </summary>
        [Tooltip("Automatically scroll to bottom when new message arrives.")]
        public bool autoScroll = true;
        private bool needsRefresh = false;

        private void Awake()
        {
            // Subscribed in Awake so logs raised while the console is hidden are still stored;
            // OnDestroy must remove the same handler or the static event keeps this instance
            // alive.
            CCDS_Events.OnDebugLog += OnDebugLogReceived;

            // Setup button listeners
            if (clearButton != null)
                clearButton.onClick.AddListener(ClearConsole);

            if (closeButton != null)
                closeButton.onClick.AddListener(() => SetVisibility(false));

            // Start hidden
            SetVisibility(false);
            // This log reaches OnDebugLogReceived through the subscription made above, so it
            // appears in the console's own history.
            CCDS.DebugLog("Debug Console initialized");
        }

        private void Update()
        {
            // Toggle visibility with key
            if (Input.GetKeyDown(toggleKey))
            {
                ToggleVisibility();
            }

            // Auto-refresh display if visible
            if (needsRefresh && isVisible)
            {
                RefreshDisplay();
                needsRefresh = false;
            }
        }

        /// <summary>
        /// Toggles the console between visible and hidden states.
        /// </summary>
        public void ToggleVisibility()
        {
            SetVisibility(!isVisible);
        }

        /// <summary>
        /// Sets console visibility and updates canvas group alpha, interactability, and raycast blocking.
        /// </summary>
        public void SetVisibility(bool visible)
        {
            // The flag is set even when canvasGroup and panelObject are unassigned, so the refresh
            // logic in Update still follows it.
            isVisible = visible;

            if (canvasGroup != null)
            {
                canvasGroup.alpha = visible ? 1f : 0f;
                canvasGroup.interactable = visible;
                canvasGroup.blocksRaycasts = visible;
            }

            if (panelObject != null)
            {
                panelObject.SetActive(visible);
            }

            // Every visibility change also logs a message, which adds an entry and sets
            // needsRefresh.
            CCDS.DebugLog($"Debug Console visibility: {visible}");
        }

        private void OnDebugLogReceived(string message, LogType logType)
        {
            messages.Add(new ConsoleMessage(message, logType));

            // Trim old messages
            if (messages.Count > maxMessages)
            {
                // RemoveAt(0) shifts every remaining entry, so each trim costs time proportional
                // to maxMessages.
                messages.RemoveAt(0);
            }

            needsRefresh = true;
        }

        /// <summary>
        /// Rebuilds the console text display from the current messages list with rich text color formatting.
        /// </summary>
        private void RefreshDisplay()
        {
            // With no text target, nothing is built and no scroll is started.
            if (consoleText == null)
                return;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (var msg in messages)
            {
                string color = GetColorForLogType(msg.logType);
                // Message text goes into TextMeshPro rich text unescaped, so tags inside a message
                // are parsed as markup.
                sb.AppendLine($"<color=grey>[{msg.timestamp}]</color> <color={color}>{msg.message}</color>");
            }

            consoleText.text = sb.ToString();

            // Auto-scroll to bottom
            if (autoScroll && scrollRect != null)
            {
                // A new coroutine starts on every refresh; an earlier one that is still waiting is
                // not stopped.
                StartCoroutine(ScrollToBottom());
            }
        }

        private string GetColorForLogType(LogType logType)
        {
            switch (logType)
            {
                case LogType.Error:
                case LogType.Exception:
                    // Exception shares the Error colour; Assert and any other type fall through to
                    // white.
                    return "#E57373";

                case LogType.Warning:
                    return "#D4A574";

                case LogType.Log:
                    return "#6B9BD1";

                default:
                    return "white";
            }
        }

        private IEnumerator ScrollToBottom()
        {
            // Waiting for end of frame lets the new text and layout settle first; setting the
            // position right after the text assignment could scroll against the old content
            // height.
            yield return new WaitForEndOfFrame();

            if (scrollRect != null)
            {
                // A vertical normalized position of 0 is the bottom of the scroll content.
                scrollRect.verticalNormalizedPosition = 0f;
            }
        }

        /// <summary>
        /// Clears all messages from the console history and refreshes the display.
        /// </summary>
        public void ClearConsole()
        {
            messages.Clear();
            // Calls RefreshDisplay directly instead of setting needsRefresh, so the empty text
            // shows at once even while the console is hidden.
            RefreshDisplay();
            // Logged after the clear, so the history that follows starts with this one entry.
            CCDS.DebugLog("Console cleared");
        }

        private void OnDestroy()
        {
            CCDS_Events.OnDebugLog -= OnDebugLogReceived;
        }
    }
}
