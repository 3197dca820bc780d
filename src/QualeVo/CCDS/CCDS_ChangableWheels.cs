using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Changable wheel list container: List + scriptable object. Wheel index N corresponds to save-data index N.
    /// </summary>
    [System.Serializable]
    public class CCDS_ChangableWheels : ScriptableObject
    {
        /// <summary>
        /// Cached after the first Resources load; stays null and logs again on each access when the
        /// asset is missing.
        /// </summary>
        private static CCDS_ChangableWheels instance;

        /// <summary>
        /// Every selectable wheel set. List index is the persistent wheel ID stored in the save file,
        /// so new entries must only be appended at the end to keep old saves valid.
        /// </summary>
        [Tooltip("Ordered list of every selectable wheel set. Index in this array is the persistent wheel ID stored in the save file.")]
        public ChangableWheels[] wheels;

        public static CCDS_ChangableWheels Instance
        {
            get
            {
                if (instance == null)
                {
                    // Loaded by name from a Resources folder, so renaming or moving the asset
                    // breaks this lookup.
                    instance = Resources.Load("CCDS_ChangableWheels") as CCDS_ChangableWheels;
                    if (instance == null)
                    {
                        CCDS.DebugLogError("CCDS_ChangableWheels asset not found in Resources folder! Please ensure CCDS_ChangableWheels.asset exists at Resources/CCDS_ChangableWheels.asset");
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// One entry per wheel set; the array index, not this object, is what saves refer to.
        /// </summary>
        [System.Serializable]
        public class ChangableWheels
        {
            [Tooltip("Wheel prefab swapped in at runtime by RCCP_Customizer. Must be a complete wheel mesh + collider prefab.")]
            public GameObject wheel;
        }
    }
}
