using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Handles mobile interaction button visibility and functionality.
    /// Shows only when in proximity of a mission marker.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS Mobile UI Interaction Button")]
    public class CCDS_MobileUI_InteractionButton : MonoBehaviour
    {
        [Tooltip("The actual button object (Visuals) to enable/disable based on marker status.")]
        public GameObject actualButton;

        private Button btnComponent;
        #region Unity Lifecycle

        private void Start()
        {
            if (actualButton)
            {
                // Get button component from the assigned visual object
                if (!actualButton.TryGetComponent(out btnComponent))
                {
                    // Fallback: search in children if not found on root
                    btnComponent = actualButton.GetComponentInChildren<Button>();
                }

                if (btnComponent)
                {
                    // Clears listeners added from code so OnInteract is registered once. Listeners
                    // set in the Inspector are persistent and are not removed by this call.
                    btnComponent.onClick.RemoveAllListeners();
                    btnComponent.onClick.AddListener(OnInteract);
                }
                else
                {
                    Debug.LogError("[CCDS_MobileUI] The assigned 'actualButton' does not have a Button component!");
                }

                // Hidden until Update sees both an active marker and mobile controls enabled.
                actualButton.SetActive(false);
            }
            else
            {
                Debug.LogError("[CCDS_MobileUI] 'actualButton' field is not assigned and no 'Visuals' child was found!");
            }
        }

        private void Update()
        {
            if (!actualButton)
                return;

            // Check marker status and controller settings
            if (!CCDS_MissionMarkerInputHandler.Instance)
                return;

            // Both must hold: an active marker and mobileControllerEnabled in RCCP_Settings.
            bool showButton = CCDS_MissionMarkerInputHandler.Instance.IsMarkerActive && RCCP_Settings.Instance.mobileControllerEnabled;

            // Calls SetActive only when the state changes, not every frame.
            if (actualButton.activeSelf != showButton)
            {
                actualButton.SetActive(showButton);
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Called when the mobile interaction button is pressed.
        /// </summary>
        public void OnInteract()
        {
            if (CCDS_MissionMarkerInputHandler.Instance)
            {
                CCDS_MissionMarkerInputHandler.Instance.Interact();
            }
        }

        #endregion
    }
}
