using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// The gameplay camera rig; holds the vehicle camera.
    /// </summary>
    public class CCDS_Camera : ACCDS_Component
    {
        private RCCP_Camera rccpCamera;

        /// <summary>
        /// The vehicle camera on this object or under it.
        /// </summary>
        public RCCP_Camera RCCPCamera
        {
            get
            {
                if (rccpCamera == null)
                    rccpCamera = GetComponentInChildren<RCCP_Camera>(true);

                return rccpCamera;
            }
        }
    }
}
