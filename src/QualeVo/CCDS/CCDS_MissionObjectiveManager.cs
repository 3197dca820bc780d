using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Holds the missions of the scene.
    /// </summary>
    public class CCDS_MissionObjectiveManager : ACCDS_Manager
    {
        private static CCDS_MissionObjectiveManager instance;

        /// <summary>
        /// The mission manager in the scene, or null.
        /// </summary>
        public static CCDS_MissionObjectiveManager Instance
        {
            get
            {
                if (instance == null)
                    instance = FindAnyObjectByType<CCDS_MissionObjectiveManager>();

                return instance;
            }
        }

        [Tooltip("Every mission of the scene.")]
        public List<ACCDS_Mission> allMissions = new List<ACCDS_Mission>();
    }
}
