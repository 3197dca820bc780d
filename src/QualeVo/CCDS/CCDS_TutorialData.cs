// Defines tutorial content and sequencing data

using UnityEngine;
using System;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Tutorial data structure for system-driven tutorials
    /// </summary>
    public class CCDS_TutorialData : ScriptableObject
    {
        /// <summary>
        /// Values are implicit integers, grouped by name prefix into four blocks of four that match
        /// TutorialCategory; Unity stores enum fields by number, so inserting or reordering an
        /// entry changes which identifier existing assets point to.
        /// </summary>
        public enum TutorialID
        {
            DrivingControls_Basic,
            DrivingControls_Camera,
            DrivingControls_Handbrake,
            DrivingControls_Damage,

            MissionSystem_Overview,
            MissionSystem_Types,
            MissionSystem_Rewards,
            MissionSystem_TimeLimit,

            Multiplayer_Overview,
            Multiplayer_CreateRoom,
            Multiplayer_JoinRoom,
            Multiplayer_Missions,

            Progression_Money,
            Progression_VehiclePurchase,
            Progression_Customization,
            Progression_SaveSystem
        }

        /// <summary>
        /// Set independently of tutorialID, so nothing here keeps an asset's category in step with
        /// its identifier's prefix.
        /// </summary>
        public enum TutorialCategory
        {
            DrivingControls,
            MissionSystem,
            Multiplayer,
            Progression
        }

        [Tooltip("Unique identifier for this tutorial.")]
        public TutorialID tutorialID;

        [Tooltip("Tutorial category.")]
        public TutorialCategory category;

        [Tooltip("Tutorial title displayed in the popup.")]
        public string tutorialTitle = "Tutorial";

        [Tooltip("Detailed description of the tutorial content.")]
        [TextArea(3, 10)]
        public string tutorialDescription = "This is a tutorial.";

        [Tooltip("Optional image or icon to display in the tutorial popup.")]
        public Sprite tutorialImage;

        /// <summary>
        /// Only the flag is held here; this class contains no code that pauses, skips or dismisses
        /// anything itself.
        /// </summary>
        [Tooltip("Should this tutorial pause the game while displayed.")]
        public bool pauseGameplay = false;

        [Tooltip("Can this tutorial be skipped by the player.")]
        public bool canSkip = true;

        /// <summary>
        /// Range limits only the Inspector slider to 3–30 seconds; values assigned from code are
        /// not clamped by it.
        /// </summary>
        [Tooltip("Display duration in seconds for auto-dismiss. Tutorial will automatically close after this time.")]
        [Range(3f, 30f)]
        public float autoDismissDelay = 8f;
    }
}
