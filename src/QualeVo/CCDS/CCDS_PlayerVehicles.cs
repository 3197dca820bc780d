using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// The vehicles the player can choose, loaded from Resources/CCDS_PlayerVehicles. Vehicle index N
    /// corresponds to save-data index N.
    /// </summary>
    public class CCDS_PlayerVehicles : ScriptableObject
    {
        private static CCDS_PlayerVehicles instance;

        /// <summary>
        /// The asset in Resources, or null when it is missing.
        /// </summary>
        public static CCDS_PlayerVehicles Instance
        {
            get
            {
                if (instance == null)
                    instance = Resources.Load<CCDS_PlayerVehicles>("CCDS_PlayerVehicles");

                return instance;
            }
        }

        /// <summary>
        /// Forgets the loaded asset when play starts, since statics can survive between play sessions when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            instance = null;
        }

        [Tooltip("Every selectable vehicle. Index in this array is the vehicle index stored in the save file.")]
        public PlayerVehicle[] playerVehicles;

        /// <summary>
        /// One selectable vehicle.
        /// </summary>
        [System.Serializable]
        public class PlayerVehicle
        {
            [Tooltip("Vehicle prefab; its name is its key under Resources/Player Vehicles.")]
            public RCCP_CarController vehicle;
        }
    }
}
