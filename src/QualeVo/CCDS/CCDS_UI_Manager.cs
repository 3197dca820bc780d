using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// The gameplay UI: shows the busted and wrecked panels of the local player.
    /// </summary>
    public class CCDS_UI_Manager : ACCDS_Manager
    {
        private static CCDS_UI_Manager instance;

        /// <summary>
        /// The gameplay UI in the scene, or null.
        /// </summary>
        public static CCDS_UI_Manager Instance
        {
            get
            {
                if (instance == null)
                    instance = FindAnyObjectByType<CCDS_UI_Manager>();

                return instance;
            }
        }

        [Tooltip("Panel shown while the player is busted (with the fine to pay).")]
        public GameObject bustedPanel;

        [Tooltip("Panel shown when the player's vehicle is wrecked.")]
        public GameObject wreckedPanel;

        /// <summary>
        /// The player is busted: shows the busted panel.
        /// </summary>
        public void PlayerBusted(CCDS_Player player)
        {
            if (bustedPanel != null)
                bustedPanel.SetActive(true);
        }

        /// <summary>
        /// The player is released: hides the busted panel.
        /// </summary>
        public void PlayerReleased(CCDS_Player player)
        {
            if (bustedPanel != null)
                bustedPanel.SetActive(false);
        }

        /// <summary>
        /// The player's vehicle is wrecked: shows the wrecked panel.
        /// </summary>
        public void PlayerWrecked(CCDS_Player player)
        {
            if (wreckedPanel != null)
                wreckedPanel.SetActive(true);
        }
    }
}
