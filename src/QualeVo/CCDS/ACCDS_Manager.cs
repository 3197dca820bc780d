using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Base of the game's scene managers.
    /// </summary>
    public abstract class ACCDS_Manager : MonoBehaviour
    {
    }
}
