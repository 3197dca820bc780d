using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// A mission played by several players, each on their own spawn slot.
    /// </summary>
    public interface ICCDS_MultiplayerMission
    {
        /// <summary>
        /// Gives a player (by actor number) a spawn slot before the mission starts.
        /// </summary>
        void PreAssignSpawnIndex(int actorNumber, int spawnIndex);

        /// <summary>
        /// The spawn pose of a player; false when the player has none.
        /// </summary>
        bool GetPlayerSpawnPosition(int actorNumber, out Vector3 position, out Quaternion rotation);
    }
}
