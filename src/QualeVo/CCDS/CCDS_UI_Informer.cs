using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Displays queued informational messages with optional title and description text,
    /// playing an animation each time a message is shown.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS UI Informer")]
    public class CCDS_UI_Informer : ACCDS_Component
    {
        // Singleton instance
        private static CCDS_UI_Informer instance;

        // Message queue
        private Queue<InfoMessage> messageQueue = new Queue<InfoMessage>();

        // State tracking
        private bool isDisplaying = false;
        /// <summary>
        /// timer counts down the on-screen time of the current message, and separationTimer counts
        /// the blank gap before the next one. Only one of them is non-zero at a time.
        /// </summary>
        private float timer = 0f;
        private float separationTimer = 0f;

        [Tooltip("Root GameObject of the informer panel. Activated while a message is on-screen and deactivated between/after messages.")]
        public GameObject content;
        [Tooltip("Label that displays the title (first line) of the current informer message.")]
        public TextMeshProUGUI infoText;
        [Tooltip("Optional label that displays the secondary description shown below the title. Hidden automatically when a message has no description.")]
        public TextMeshProUGUI infoDescriptionText;
        [Tooltip("Optional animator used to play the show/hide animation for the informer panel each time a new message appears.")]
        public Animator animator;
        [Tooltip("Duration each message will be displayed in seconds.")]
        public float displayDuration = 1.5f;
        [Tooltip("Delay between consecutive messages in seconds.")]
        public float messageSeparationDelay = 0.2f;

        // Singleton instance property
        public static CCDS_UI_Informer Instance
        {
            get
            {
                // The informer is looked up lazily. While none exists, the scene search repeats on
                // every access and null is returned.
                if (instance == null)
                {
                    instance = FindAnyObjectByType<CCDS_UI_Informer>();
                }
                return instance;
            }
        }

        // Message structure
        private struct InfoMessage
        {
            public string title;
            public string description;

            public InfoMessage(string title, string description)
            {
                this.title = title;
                this.description = description;
            }
        }

        /// <summary>
        /// Each frame, a running gap takes priority and returns early; otherwise the display timer
        /// runs. With the defaults, queued messages start about every 1.7 s (1.5 s shown plus a 0.2
        /// s gap), rounded up to frame boundaries.
        /// </summary>
        private void Update()
        {
            // Handle separation delay between messages
            if (separationTimer > 0)
            {
                separationTimer -= Time.deltaTime;

                // Keep content inactive during separation
                if (content != null && content.activeSelf)
                {
                    content.SetActive(false);
                }

                // When separation delay ends, process next message
                if (separationTimer <= 0)
                {
                    separationTimer = 0f;
                    ProcessNextMessage();
                }
                return;
            }

            // Handle message display duration
            if (timer > 0)
            {
                timer -= Time.deltaTime;

                // Ensure content is active during display
                if (content != null && !content.activeSelf)
                {
                    content.SetActive(true);
                }
            }
            else
            {
                // Timer ended, stop displaying
                timer = 0f;

                if (isDisplaying)
                {
                    isDisplaying = false;

                    // Start separation delay for next message if queue has more messages
                    if (messageQueue.Count > 0)
                    {
                        // The next message is dequeued when this gap ends, not now. Messages
                        // queued during the gap wait behind it.
                        separationTimer = messageSeparationDelay;
                    }
                    else
                    {
                        // No more messages, deactivate content
                        if (content != null && content.activeSelf)
                        {
                            content.SetActive(false);
                        }
                    }
                }
                else
                {
                    // Not displaying, ensure content is inactive
                    if (content != null && content.activeSelf)
                    {
                        content.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Check if a message already exists in the queue
        /// </summary>
        private bool IsDuplicateInQueue(string title, string description)
        {
            // Only waiting messages are compared. The message on screen has already been dequeued,
            // so the same text can be shown again right after it.
            foreach (InfoMessage msg in messageQueue)
            {
                if (msg.title == title && msg.description == description)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Process and display the next message in queue
        /// </summary>
        private void ProcessNextMessage()
        {
            if (messageQueue.Count == 0)
            {
                isDisplaying = false;
                return;
            }

            InfoMessage message = messageQueue.Dequeue();
            DisplayMessage(message.title, message.description);
        }

        /// <summary>
        /// Display a message
        /// </summary>
        private void DisplayMessage(string title, string description)
        {
            // displayDuration is read for each message, so changing it affects the next message
            // shown.
            isDisplaying = true;
            // Reset timer for this message
            timer = displayDuration;

            // Update title text
            if (infoText != null)
            {
                infoText.text = title;
            }
            else
            {
                CCDS.DebugLogWarning("infoText is null in CCDS_UI_Informer!");
            }

            // Update description text (hide if empty)
            if (infoDescriptionText)
            {
                // Info(string) passes an empty description, which hides the description label
                // instead of leaving the previous text visible.
                if (!string.IsNullOrEmpty(description))
                {
                    infoDescriptionText.text = description;
                    infoDescriptionText.gameObject.SetActive(true);
                }
                else
                {
                    infoDescriptionText.gameObject.SetActive(false);
                }
            }

            // Trigger animation
            if (animator)
            {
                animator.Play(0);
            }
        }

        /// <summary>
        /// Queue an informational message with a title only.
        /// Duplicate messages are automatically filtered.
        /// </summary>
        /// <param name="info">Main title text</param>
        public void Info(string info)
        {
            Info(info, "");
        }

        /// <summary>
        /// Queue an informational message with title and description
        /// </summary>
        /// <param name="info">Main title text</param>
        /// <param name="description">Secondary description text (optional)</param>
        public void Info(string info, string description)
        {
            // Check for duplicates
            if (IsDuplicateInQueue(info, description))
            {
                return;
            }

            // Add to queue
            messageQueue.Enqueue(new InfoMessage(info, description));

            // If not currently displaying, start displaying immediately (skip separation delay)
            if (!isDisplaying && separationTimer <= 0)
            {
                // A message starts at once only when nothing is shown and no gap is running.
                // Otherwise the Update loop picks it up.
                ProcessNextMessage();
            }
        }

        /// <summary>
        /// Clear all queued messages and stop displaying current message
        /// </summary>
        public void ClearQueue()
        {
            // All state is zeroed so the next Info call displays immediately.
            messageQueue.Clear();
            timer = 0f;
            separationTimer = 0f;
            isDisplaying = false;

            if (content != null && content.activeSelf)
            {
                content.SetActive(false);
            }
        }

        /// <summary>
        /// Get the number of messages in queue
        /// </summary>
        public int GetQueueCount()
        {
            return messageQueue.Count;
        }

        /// <summary>
        /// Check if currently displaying a message
        /// </summary>
        public bool IsDisplaying()
        {
            return isDisplaying;
        }
    }
}
