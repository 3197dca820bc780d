using Photon.Pun;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Base of the game's components that take Photon callbacks (registered while enabled).
    /// </summary>
    public abstract class ACCDS_PunComponent : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// The PhotonView on this GameObject, or null when it has none.
        /// </summary>
        public PhotonView PhotonViewComp
        {
            get
            {
                return photonView;
            }
        }
    }
}
