using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Base of the game's scene components.
    /// </summary>
    public abstract class ACCDS_Component : MonoBehaviour
    {
    }
}
