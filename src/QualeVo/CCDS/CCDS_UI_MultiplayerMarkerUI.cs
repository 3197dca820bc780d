/*
 * Holds references to a mission marker's UI elements: name, type, description, time limit, reward,
 * multiplayer player status, an interaction status image and a cooldown countdown. It has no
 * behaviour of its own, so other code must fill these text fields and set the image.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS UI Multiplayer Marker")]
    public class CCDS_UI_MultiplayerMarkerUI : ACCDS_Component
    {
        [Tooltip("TextMeshPro text for mission name (large header text)")]
        public TMP_Text missionNameText;

        [Tooltip("TextMeshPro text for mission type (small subtitle text)")]
        public TMP_Text missionTypeText;

        [Tooltip("TextMeshPro text for mission description (medium body text)")]
        public TMP_Text missionDescriptionText;

        [Tooltip("TextMeshPro text for time limit display")]
        public TMP_Text timeLimitText;

        [Tooltip("TextMeshPro text for reward display")]
        public TMP_Text rewardText;

        [Tooltip("TextMeshPro text for player count status in multiplayer")]
        public TMP_Text playerStatusText;

        [Tooltip("Image component for interaction status visual indicator")]
        public Image interactionStatusImage;

        [Tooltip("TextMeshPro text for cooldown countdown display")]
        public TMP_Text cooldownCountdownText;
    }
}
