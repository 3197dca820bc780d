using UnityEngine;
using QualeVo.CCDS;
using Photon.Pun;
using Photon.Realtime;

namespace QualeVo.CCDS
{
    // FreeRoam mission objective (multiplayer).

    [AddComponentMenu("ValvoLor Games/CCDS/Missions/Multiplayer/CCDS MissionObjective FreeRoam MP")]
    public class CCDS_MissionObjective_FreeRoam_MP : ACCDS_Mission
    {

    }

}
