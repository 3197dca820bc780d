using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Main chat panel UI controller that handles message display and input.
    /// Attach to a panel in your UI that contains the chat interface.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS UI Chat Panel")]
    public class CCDS_UI_ChatPanel : MonoBehaviour
    {
        [Tooltip("Transform that holds all chat message UI elements.")]
        public Transform messageContainer;

        [Tooltip("Input field where players type their messages.")]
        public TMP_InputField inputField;

        [Tooltip("Button to send the message.")]
        public Button sendButton;

        [Tooltip("Prefab for individual chat message UI elements.")]
        public GameObject chatMessagePrefab;

        [Tooltip("Panel that contains the input field and send button.")]
        public GameObject inputPanel;

        [Tooltip("CanvasGroup for controlling panel visibility without disabling the component.")]
        public CanvasGroup canvasGroup;

        [Tooltip("Reference to the main chat panel GameObject for external access.")]
        public GameObject chatPanel;

        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        [Tooltip("Controls when the chat panel is visible:\n" +
            "- Always Visible: Chat is always shown\n" +
            "- Show On New Messages: Chat appears when new messages arrive and fades after a delay\n" +
            "- Hidden: Chat is completely hidden")]
        public ChatVisibilityMode visibilityMode = ChatVisibilityMode.AlwaysVisible;

        [Tooltip("Maximum number of characters allowed in a message."), Range(10, 200)]
        public int maxMessageLength = 100;

        [Tooltip("Show input panel by default or only when activated.")]
        public bool showInputByDefault = true;

        [Tooltip("Time in seconds before the chat panel fades out after showing a new message (ShowOnNewMessages mode only).")]
        [Range(3f, 30f)]
        public float autoHideDelay = 5f;

        [Tooltip("Is the chat panel currently visible?")]
        public bool isChatVisible = true;

        private System.Collections.Generic.List<GameObject> activeMessages = new System.Collections.Generic.List<GameObject>();
        private bool isChatActive = false;
        private Coroutine autoHideCoroutine;
        private int lastEnterFrame = -1;

        /// <summary>
        /// A CanvasGroup is found or added so that hiding only changes alpha and raycasts. The
        /// GameObject stays active, so Update, the event handler and the auto-hide coroutine keep
        /// running while the chat is invisible.
        /// </summary>
        private void Awake()
        {
            // Get or add CanvasGroup component
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }

            // Set up input field limits
            if (inputField != null)
            {
                // The limit is copied once here, so changing maxMessageLength after Awake does not
                // affect the field.
                inputField.characterLimit = maxMessageLength;
            }

            // Set up button listeners
            if (sendButton != null)
            {
                sendButton.onClick.AddListener(SendMessage);
            }

            if (inputField != null)
            {
                inputField.onSubmit.AddListener(OnInputSubmit);
            }

            // Set initial input panel state
            if (inputPanel != null)
            {
                inputPanel.SetActive(showInputByDefault);
            }

            // Apply initial visibility mode
            UpdateVisibilityForMode();
        }

        /// <summary>
        /// Subscription happens only if the manager already exists when this component is enabled.
        /// If the manager appears later, this panel receives no messages until it is disabled and
        /// enabled again.
        /// </summary>
        private void OnEnable()
        {
            // Subscribe to chat manager events
            if (CCDS_ChatManager.Instance != null)
            {
                CCDS_ChatManager.Instance.OnChatMessageReceived += OnChatMessageReceived;
            }
            CCDS_Events.OnNetworkRoomJoined += OnNetworkRoomJoined;
        }

        private void OnDisable()
        {
            // Unsubscribe from chat manager events
            if (CCDS_ChatManager.Instance != null)
            {
                CCDS_ChatManager.Instance.OnChatMessageReceived -= OnChatMessageReceived;
            }
            CCDS_Events.OnNetworkRoomJoined -= OnNetworkRoomJoined;
        }

        /// <summary>
        /// The visibility first set in Awake hides the chat in single player; joining a room is
        /// when multiplayer starts, so it is set again for the mode.
        /// </summary>
        private void OnNetworkRoomJoined(string roomName)
        {
            UpdateVisibilityForMode();
        }

        /// <summary>
        /// Enter acts as a toggle: the first press opens input and the next press sends. Empty or
        /// whitespace-only text just closes input. Keys are read even while the chat is hidden.
        /// </summary>
        private void Update()
        {
            // Handle chat input activation
            if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && Time.frameCount != lastEnterFrame)
            {
                lastEnterFrame = Time.frameCount;
                if (!isChatActive)
                {
                    ActivateChatInput();
                }
                else
                {
                    SendMessage();
                }
            }

            // Handle escape to close chat
            if (Input.GetKeyDown(KeyCode.Escape) && isChatActive)
            {
                DeactivateChatInput();
            }
        }

        /// <summary>
        /// Open the chat input field
        /// </summary>
        public void ActivateChatInput()
        {
            if (inputPanel != null)
            {
                inputPanel.SetActive(true);
            }

            if (inputField != null)
            {
                inputField.Select();
                inputField.ActivateInputField();
            }

            isChatActive = true;
        }

        /// <summary>
        /// Close the chat input field
        /// </summary>
        public void DeactivateChatInput()
        {
            // Only hide input panel if showInputByDefault is false
            if (!showInputByDefault && inputPanel != null)
            {
                inputPanel.SetActive(false);
            }

            if (inputField != null)
            {
                inputField.text = "";
                inputField.DeactivateInputField(false); // Don't select the field afterwards
            }

            isChatActive = false;
        }

        /// <summary>
        /// Handle input field submission (Enter key)
        /// </summary>
        private void OnInputSubmit(string text)
        {
            lastEnterFrame = Time.frameCount;
            SendMessage();
        }

        /// <summary>
        /// Send the current message in the input field
        /// </summary>
        public void SendMessage()
        {
            if (inputField == null)
            {
                CCDS.DebugLogWarning("CCDS UI Chat Panel: Input field is null");
                return;
            }

            // Leading and trailing spaces are trimmed before sending, so "  hi " goes out as "hi".
            string messageText = inputField.text.Trim();

            if (string.IsNullOrWhiteSpace(messageText))
            {
                // Empty message, just close the input
                DeactivateChatInput();
                return;
            }

            // Send the message through the chat manager
            if (CCDS_ChatManager.Instance != null)
            {
                // Without a manager the text is dropped, but the field is still cleared and input
                // is closed below.
                CCDS_ChatManager.Instance.SendMessage(messageText);
            }

            // Clear input and close
            inputField.text = "";
            DeactivateChatInput();

            // Re-activate input field for quick consecutive messages
            if (isChatActive && inputField != null)
            {
                inputField.Select();
                inputField.ActivateInputField();
            }
        }

        /// <summary>
        /// Handle receiving a chat message from the manager
        /// </summary>
        private void OnChatMessageReceived(string playerName, string message, Color playerColor)
        {
            if (messageContainer == null || chatMessagePrefab == null)
            {
                CCDS.DebugLogError("CCDS UI Chat Panel: Message container or prefab is null");
                return;
            }

            // Instantiate a new chat message
            GameObject msgObj = Instantiate(chatMessagePrefab, messageContainer);
            CCDS_UI_ChatMessage chatMessage;

            // A prefab without CCDS_UI_ChatMessage is still added and counted toward the limit,
            // but it is left uninitialized.
            if (msgObj.TryGetComponent<CCDS_UI_ChatMessage>(out chatMessage))
            {
                // Pass fade time from manager to each message (dynamic, not captured at spawn)
                float fadeTime = CCDS_ChatManager.Instance != null
                    ? CCDS_ChatManager.Instance.messageFadeTime
                    : 10f;
                chatMessage.Initialize(playerName, message, playerColor, fadeTime);
            }

            activeMessages.Add(msgObj);

            // Remove oldest message if we have too many (use manager's limit dynamically)
            int maxDisplayed = CCDS_ChatManager.Instance != null
                ? CCDS_ChatManager.Instance.maxMessagesDisplayed
                : 8;
            // The limit is read from the manager on every message, with a fallback of 8, so
            // lowering it at runtime trims the excess here. With a limit of 8, a ninth message
            // destroys index 0, the oldest.
            while (activeMessages.Count > maxDisplayed)
            {
                GameObject oldestMessage = activeMessages[0];
                activeMessages.RemoveAt(0);
                if (oldestMessage != null)
                {
                    Destroy(oldestMessage);
                }
            }

            // Clean up null references (for messages that destroyed themselves after fade)
            activeMessages.RemoveAll(msg => msg == null);

            // If in ShowOnNewMessages mode, temporarily show chat
            if (visibilityMode == ChatVisibilityMode.ShowOnNewMessages)
            {
                ShowChatTemporarily();
            }
        }

        /// <summary>
        /// Set chat visibility mode at runtime
        /// </summary>
        public void SetVisibilityMode(ChatVisibilityMode mode)
        {
            visibilityMode = mode;
            UpdateVisibilityForMode();
        }

        /// <summary>
        /// Update chat visibility based on current mode
        /// </summary>
        private void UpdateVisibilityForMode()
        {
            // Check if chat should be visible based on manager settings
            bool shouldHideChat = false;

            if (CCDS_ChatManager.Instance != null)
            {
                if (!CCDS_ChatManager.Instance.enableInSinglePlayer)
                {
                    // Check if we're in multiplayer
                    if (CCDS_NetworkManager.Instance == null || !CCDS_NetworkManager.Instance.IsMultiplayer)
                    {
                        shouldHideChat = true;
                    }
                }
            }

            // If chat shouldn't be visible, hide it and return
            if (shouldHideChat)
            {
                isChatVisible = false;
                UpdateChatVisibility();
                return;
            }

            // ShowOnNewMessages and Hidden both start hidden. They differ only in that new
            // messages briefly show the chat in the former.
            switch (visibilityMode)
            {
                case ChatVisibilityMode.AlwaysVisible:
                    isChatVisible = true;
                    UpdateChatVisibility();
                    break;

                case ChatVisibilityMode.ShowOnNewMessages:
                    // Start hidden, will show when messages arrive
                    isChatVisible = false;
                    UpdateChatVisibility();
                    break;

                case ChatVisibilityMode.Hidden:
                    isChatVisible = false;
                    UpdateChatVisibility();
                    break;
            }
        }

        /// <summary>
        /// Show chat temporarily and auto-hide after delay
        /// </summary>
        private void ShowChatTemporarily()
        {
            // Cancel existing auto-hide coroutine
            if (autoHideCoroutine != null)
            {
                // Stopping the previous timer means the chat hides autoHideDelay seconds after the
                // last message, not the first. With 5 s and messages at 0 s and 3 s, it hides at 8
                // s.
                StopCoroutine(autoHideCoroutine);
                autoHideCoroutine = null;
            }

            // Show chat
            isChatVisible = true;
            UpdateChatVisibility();

            // Start auto-hide timer
            autoHideCoroutine = StartCoroutine(AutoHideCoroutine());
        }

        /// <summary>
        /// Coroutine that hides chat after delay
        /// </summary>
        private System.Collections.IEnumerator AutoHideCoroutine()
        {
            // The mode is checked again after the wait because SetVisibilityMode may have changed
            // it meanwhile. In any other mode the chat is left as it is.
            yield return new WaitForSeconds(autoHideDelay);

            // Check if mode is still ShowOnNewMessages before hiding
            if (visibilityMode == ChatVisibilityMode.ShowOnNewMessages)
            {
                isChatVisible = false;
                UpdateChatVisibility();
            }

            // Clearing the handle lets ShowChatTemporarily tell that no timer is pending.
            autoHideCoroutine = null;
        }

        /// <summary>
        /// Show the chat panel
        /// </summary>
        public void ShowChat()
        {
            isChatVisible = true;
            UpdateChatVisibility();
        }

        /// <summary>
        /// Hide the chat panel
        /// </summary>
        public void HideChat()
        {
            isChatVisible = false;
            UpdateChatVisibility();
            // Input is closed when hiding so typing does not go into a field that cannot be seen.
            if (isChatActive)
            {
                DeactivateChatInput();
            }
        }

        /// <summary>
        /// Toggle chat visibility
        /// </summary>
        public void ToggleChatVisibility()
        {
            isChatVisible = !isChatVisible;
            UpdateChatVisibility();
            // Deactivate input if hiding chat
            if (!isChatVisible && isChatActive)
            {
                DeactivateChatInput();
            }
        }

        /// <summary>
        /// Hidden means transparent, non-interactive and click-through. The GameObject and its
        /// children remain active.
        /// </summary>
        private void UpdateChatVisibility()
        {
            // Without a CanvasGroup the visibility flag still changes, but nothing on screen does.
            if (canvasGroup == null) return;

            if (isChatVisible)
            {
                canvasGroup.alpha = 1f;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }
            else
            {
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }
        }
    }
}
