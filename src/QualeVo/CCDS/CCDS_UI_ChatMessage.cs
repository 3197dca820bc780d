using System.Collections;
using UnityEngine;
using TMPro;

namespace QualeVo.CCDS
{

    /// <summary>
    /// Represents a single chat message display instance.
    /// Handles the display of a complete message with automatic fade and lifecycle management.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS UI Chat Message")]
    public class CCDS_UI_ChatMessage : MonoBehaviour
    {

        /// <summary>
        /// Reference to the message text component.
        /// </summary>
        [Tooltip("TextMeshPro component displaying the full message.")]
        public TextMeshProUGUI messageText;

        /// <summary>
        /// CanvasGroup for controlling message visibility and fade.
        /// </summary>
        [Tooltip("CanvasGroup for controlling message opacity.")]
        public CanvasGroup canvasGroup;
        private float creationTime;
        private float lifetime;
        /// <summary>
        /// The fade is part of the lifetime, not added to it.
        /// </summary>
        private float fadeDuration = 1f;

        /// <summary>
        /// Called when the instance is being loaded.
        /// </summary>
        private void Awake()
        {

            // Ensure CanvasGroup exists
            if (!canvasGroup)
            {
                // Prefers the Inspector reference, then a group already on this object, then adds
                // one, so Initialize can always set alpha.
                canvasGroup = GetComponent<CanvasGroup>();

                if (!canvasGroup)
                {
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }

        }

        /// <summary>
        /// Initializes the chat message with player information.
        /// </summary>
        /// <param name="playerName">Name of the player who sent the message.</param>
        /// <param name="message">The message text.</param>
        /// <param name="playerColor">Player's color for the name display.</param>
        /// <param name="messageLifetime">Lifetime of the message in seconds.</param>
        public void Initialize(string playerName, string message, Color playerColor, float messageLifetime)
        {

            // Convert color to hex
            string colorHex = ColorUtility.ToHtmlStringRGB(playerColor);

            // Set text with colored player name
            messageText.text = $"<color=#{colorHex}>{playerName}:</color> {message}";
            // Lifetime includes the fade. A 5 s lifetime shows fully for 4 s and fades over the
            // last 1 s. Below 1 s the wait is negative and fading begins almost at once.
            lifetime = messageLifetime;
            // Uses scaled time, like the wait and the fade below, so a timeScale of 0 holds
            // messages on screen.
            creationTime = Time.time;

            // Full opacity for new messages
            canvasGroup.alpha = 1f;

            // Start auto-fade coroutine
            StartCoroutine(FadeOutAfterDelay());

        }

        /// <summary>
        /// Coroutine that waits then fades out and destroys the message.
        /// </summary>
        private IEnumerator FadeOutAfterDelay()
        {

            // Wait until near end of lifetime
            yield return new WaitForSeconds(lifetime - fadeDuration);

            float elapsed = 0f;

            // Fade out smoothly
            while (elapsed < fadeDuration)
            {

                elapsed += Time.deltaTime;
                // Lerp clamps t, so a last frame that overshoots fadeDuration still yields 0.
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / fadeDuration);
                yield return null;

            }

            // Ensure fully transparent
            canvasGroup.alpha = 0f;

            // Small delay to ensure layout updates before destroying
            yield return null;

            // Destroy the message object
            Destroy(gameObject);

        }

    }

}
