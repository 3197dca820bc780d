/*
 * Shows one tutorial entry as a UI popup and reports back to CCDS_TutorialManager when it closes.
 * The manager instantiates the popup and calls SetupTutorial. SetupTutorial fills the texts, image
 * and buttons, then starts an auto-dismiss timer that runs in real time. The timer and both
 * buttons all end in ClosePopup. ClosePopup first tells the manager through OnPopupDismissed and
 * then destroys the popup, and the manager's queue waits on that reference before it shows the
 * next tutorial.
 */
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.CCDS
{

    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS Tutorial Popup")]
    public class CCDS_TutorialPopup : MonoBehaviour
    {
        /// <summary>
        /// These headers and the tooltip attach to popupPanel and only change how the inspector
        /// shows it; at runtime the only related check is Awake's Canvas warning.
        /// </summary>
        [Header("--- IMPORTANT SETUP INSTRUCTIONS ---")]
        [Tooltip("IMPORTANT: This popup must be placed as a child of a Canvas with CCDS_TutorialPopupParent component attached. Make sure your Canvas (MainMenu or Gameplay) has this marker component.")]
        [Header("--- END SETUP INSTRUCTIONS ---")]

        [Header("Tutorial Popup References")]
        [Tooltip("Panel container for the popup.")]
        public GameObject popupPanel;

        [Tooltip("Background overlay that darkens the screen behind the popup.")]
        public Image backgroundOverlay;

        [Tooltip("Tutorial title text.")]
        public TextMeshProUGUI titleText;

        [Tooltip("Tutorial description text.")]
        public TextMeshProUGUI descriptionText;

        [Tooltip("Optional image display for visual aids.")]
        public Image tutorialImage;

        [Header("Action Buttons")]
        [Tooltip("Skip button to skip all remaining tutorials permanently.")]
        public Button skipAllButton;

        [Tooltip("Button to skip only the current tutorial message and proceed to the next one.")]
        public Button skipMessageButton;

        // Internal
        private Coroutine autoDismissCoroutine;

        /// <summary>
        /// Listeners are added once here and removed in OnDestroy; a button left unassigned is
        /// simply not wired.
        /// </summary>
        private void Awake()
        {
            if (skipAllButton != null)
            {
                skipAllButton.onClick.AddListener(OnSkipAllButtonClicked);
            }
            if (skipMessageButton != null)
            {
                skipMessageButton.onClick.AddListener(OnSkipMessageButtonClicked);
            }

            // Warn if popup is not under a Canvas
            if (GetComponentInParent<Canvas>() == null)
            {
                // This only logs, and the popup carries on; an instance created under the
                // manager's chosen parent already has a Canvas above it when Awake runs.
                CCDS.DebugLogError("CCDS Tutorial Popup: Popup is not under a Canvas! It will not display correctly.");
            }
        }

        /// <summary>
        /// Initialize the popup with tutorial data.
        /// </summary>
        public void SetupTutorial(CCDS_TutorialData tutorialData)
        {
            // Returning early starts no auto-dismiss timer, so the popup then closes only through
            // a button or by being destroyed.
            if (tutorialData == null)
            {
                CCDS.DebugLogError("CCDS Tutorial Popup: Cannot setup with null tutorial data!");
                return;
            }

            // Set title
            if (titleText != null)
            {
                titleText.text = tutorialData.tutorialTitle;
            }

            // Set description
            if (descriptionText != null)
            {
                descriptionText.text = tutorialData.tutorialDescription;
            }

            // Set image
            if (tutorialImage != null)
            {
                // With no sprite in the data, the image object is hidden rather than left showing
                // whatever sprite it held before.
                if (tutorialData.tutorialImage != null)
                {
                    tutorialImage.sprite = tutorialData.tutorialImage;
                    tutorialImage.gameObject.SetActive(true);
                }
                else
                {
                    tutorialImage.gameObject.SetActive(false);
                }
            }

            // Configure buttons
            if (skipAllButton != null)
                skipAllButton.gameObject.SetActive(tutorialData.canSkip);

            // The skip-all button follows the data's canSkip flag, while the skip-message button,
            // whenever it is assigned, is always shown so each tutorial can be dismissed by hand.
            if (skipMessageButton != null)
                skipMessageButton.gameObject.SetActive(true);

            // Start auto-dismiss timer
            if (autoDismissCoroutine != null)
                StopCoroutine(autoDismissCoroutine);

            // The stop just above keeps a second SetupTutorial call from leaving two timers that
            // would each close the popup.
            autoDismissCoroutine = StartCoroutine(AutoDismissRoutine(tutorialData.autoDismissDelay));

            CCDS.DebugLog("CCDS Tutorial Popup: Tutorial setup complete - " + tutorialData.tutorialTitle);
        }

        /// <summary>
        /// Close the popup.
        /// </summary>
        public void ClosePopup()
        {
            // Notify manager that popup has been dismissed
            if (CCDS_TutorialManager.Instance != null)
            {
                // The manager clears its current popup only when it is this one, which lets its
                // queue coroutine move on; the destroy comes after, so the reference is released
                // first.
                CCDS_TutorialManager.Instance.OnPopupDismissed(this);
            }

            Destroy(gameObject);
        }

        private void OnSkipAllButtonClicked()
        {
            CCDS.DebugLog("CCDS Tutorial Popup: Skip all button clicked.");

            if (CCDS_TutorialManager.Instance != null)
            {
                // SkipAllTutorials clears the queue, drops the manager's reference and destroys
                // this popup's object itself; ClosePopup then still runs and requests the same
                // destroy.
                CCDS_TutorialManager.Instance.SkipAllTutorials();
            }

            ClosePopup();
        }

        private void OnSkipMessageButtonClicked()
        {
            CCDS.DebugLog("CCDS Tutorial Popup: Skip message button clicked.");

            // Stopping the timer here means it cannot call ClosePopup a second time before the
            // destroy takes effect.
            if (autoDismissCoroutine != null)
                StopCoroutine(autoDismissCoroutine);

            ClosePopup();
        }

        private System.Collections.IEnumerator AutoDismissRoutine(float delay)
        {
            // Ensure minimum 3 second delay to allow reading
            float actualDelay = Mathf.Max(delay, 3f);
            
            // Delays under 3 seconds are raised to 3. An autoDismissDelay of 1 waits 3s and logs a
            // warning, while 5 waits the full 5s with no warning.
            if (actualDelay != delay)
            {
                CCDS.DebugLogWarning("CCDS Tutorial Popup: Auto-dismiss delay was too short (" + delay + "s). Using minimum of " + actualDelay + "s instead.");
            }
            
            // A realtime wait keeps counting while Time.timeScale is 0, so the popup still
            // auto-dismisses in a paused game.
            yield return new WaitForSecondsRealtime(actualDelay);

            CCDS.DebugLog("CCDS Tutorial Popup: Auto-dismissing after " + actualDelay + " seconds.");
            ClosePopup();
        }

        /// <summary>
        /// Undoes the listeners added in Awake and stops the timer, which also covers popups
        /// destroyed by the manager rather than through ClosePopup.
        /// </summary>
        private void OnDestroy()
        {
            if (skipAllButton != null)
            {
                skipAllButton.onClick.RemoveListener(OnSkipAllButtonClicked);
            }
            if (skipMessageButton != null)
            {
                skipMessageButton.onClick.RemoveListener(OnSkipMessageButtonClicked);
            }

            if (autoDismissCoroutine != null)
                StopCoroutine(autoDismissCoroutine);
        }

        [Header("--- DO NOT TOUCH THIS! ---")]
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;
    }
}
