using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Marks a place where a player's vehicle can be spawned (its position and rotation).
    /// </summary>
    public class CCDS_SpawnPoint : ACCDS_Component
    {
    }
}
