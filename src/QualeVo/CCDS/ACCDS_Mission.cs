using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Base of the missions: what the gameplay manager needs to start, time, reward and end one.
    /// </summary>
    public abstract class ACCDS_Mission : ACCDS_Component
    {
        [Header("Timing")]
        [Tooltip("Does the mission have a time limit?")]
        public bool timeLimited = false;

        [Tooltip("Time limit of the mission in seconds, when it is time limited.")]
        public float time = 60f;

        [Tooltip("Start the mission at once, without a countdown.")]
        public bool startMissionInstantly = false;

        [Tooltip("Countdown before the mission starts, in seconds.")]
        public float countDown = 3f;

        [Header("Reward")]
        [Tooltip("Give the player money when the mission is completed.")]
        public bool rewardPlayer = true;

        [Tooltip("Money given when the mission is completed.")]
        public int reward = 1000;

        [Header("Texts")]
        [Tooltip("Shown when the mission starts.")]
        public string missionStartInfo = "";

        [Tooltip("Shown when the mission is completed.")]
        public string missionCompletedInfo = "Mission Completed";

        [Tooltip("Shown when the mission is failed.")]
        public string missionFailedInfo = "Mission Failed";

        [Header("Scene")]
        [Tooltip("Where the players are transported when the mission starts; its child positions are the spawn slots.")]
        public CCDS_MissionObjectivePosition transportToThisLocation;

        [Tooltip("Keep the traffic running during the mission.")]
        public bool traffic = true;

        [Tooltip("GameObjects enabled when the mission ends.")]
        public GameObject[] gameobjectsToEnable;

        [Tooltip("GameObjects disabled when the mission ends.")]
        public GameObject[] gameobjectsToDisable;

        /// <summary>
        /// Progress of the mission in percent; below zero when not started, 100 when complete.
        /// </summary>
        [HideInInspector]
        public float percentage = -1f;

        /// <summary>
        /// The percentage at which the mission is over.
        /// </summary>
        [HideInInspector]
        public float percentageOver = 100f;

        /// <summary>
        /// Position of the current objective; zero when there is none.
        /// </summary>
        [HideInInspector]
        public Vector3 currentTarget = Vector3.zero;

        /// <summary>
        /// Prepares the mission for a new run.
        /// </summary>
        public virtual void Initialize()
        {
            percentage = 0f;
        }
    }
}
