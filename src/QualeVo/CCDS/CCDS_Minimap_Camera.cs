using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Main system of the CCDS_Minimap_Camera for Car Controller Drift System.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/CCDS/Cameras/CCDS Minimap Camera")]
    [RequireComponent(typeof(Camera))]
    public class CCDS_Minimap_Camera : ACCDS_Component
    {
        private Camera _cam;

        /// <summary>
        /// Automatically grabs and returns the <see cref="Camera"/> attached to this GameObject.
        /// </summary>
        public Camera Cam
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed Camera as null, so a fresh
                // GetComponent runs on the next read instead of returning the dead reference.
                if (_cam == null)
                {
                    _cam = GetComponent<Camera>();
                }

                return _cam;
            }
        }

    }
}
