/*
 * Trigger volume at a multiplayer race's finish line that reports crossings to the parent
 * CCDS_MissionObjective_Race_MP. When the local player's vehicle enters while online, it stores
 * finished and finishTime in the local player's custom properties and calls PlayerFinished with
 * its actor number; offline it calls PlayerFinished(0, 0). AI racers that enter are passed to
 * AIRacerFinished, or are only marked finished locally if there is no mission.
 * CheckIfPlayerCanWinTheRace reports whether the player is still ahead of every active racer.
 */
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using QualeVo.CCDS;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Finish trigger for multiplayer race mission
    /// </summary>
    [AddComponentMenu("BoneCracker Games/CCDS/Missions/Multiplayer/CCDS MissionObjective Race Finisher MP")]
    public class CCDS_MissionObjective_Race_Finisher_MP : ACCDS_Component
    {
        /// <summary>
        /// Found among the parents in Awake; without it the component disables itself.
        /// </summary>
        private CCDS_MissionObjective_Race_MP raceMission;

        private void Awake()
        {
            //Auto-assign layer if enabled in settings
            if (CCDS_Settings.Instance != null && CCDS_Settings.Instance.enableAutoLayerManagement)
            {
                // Layer assignment happens only when the settings enable automatic layer
                // management.
                CCDS.EnsureLayer(gameObject, CCDS_Settings.Instance.layerCCDSCheckpoint, true);
            }
            raceMission = GetComponentInParent<CCDS_MissionObjective_Race_MP>();
            if (raceMission == null)
            {
                CCDS.DebugLogError("CCDS_MissionObjective_Race_Finisher_MP: Could not find CCDS_MissionObjective_Race_MP in parent! This finisher will not work properly.");
                enabled = false;
                return;
            }
        }
        private void OnTriggerEnter(Collider other)
        {
            bool isOnline = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;

            // Check if it's a player
            CCDS_Player player = other.GetComponentInParent<CCDS_Player>();
            // Only the vehicle matching the GameplayManager's player counts, so other players'
            // vehicles crossing on this client are not reported here.
            if (player && CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player != null && player.gameObject.Equals(CCDS_GameplayManager.Instance.player.gameObject))
            {
                if (isOnline)
                {
                    // PhotonNetwork.Time is the room's shared clock, so finish times from
                    // different clients can be compared.
                    double finishTime = PhotonNetwork.Time;
                    CCDS.DebugLog("Local player crossed finish line at time " + finishTime.ToString());

                    // Set player finished in custom properties
                    Hashtable props = new Hashtable();
                    props["finished"] = true;
                    props["finishTime"] = finishTime;
                    PhotonNetwork.LocalPlayer.SetCustomProperties(props);

                    if (raceMission != null)
                    {
                        int actor = PhotonNetwork.LocalPlayer.ActorNumber;
                        raceMission.PlayerFinished(actor, finishTime);
                    }
                }
                else
                {
                    if (raceMission != null)
                    {
                        raceMission.PlayerFinished(0, 0);
                    }
                    else
                    {
                        CCDS.DebugLogError("Race finisher triggered but raceMission is not configured. Please assign the raceMission in the inspector.");
                    }
                }
            }

            // Check if it's an AI racer in multiplayer
            CCDS_MissionObjective_Race_Vehicle_MP aiRacer = other.GetComponentInParent<CCDS_MissionObjective_Race_Vehicle_MP>();
            // AI racers are checked separately from the player branch.
            if (aiRacer)
            {
                if (raceMission != null)
                {
                    raceMission.AIRacerFinished(aiRacer);
                    CCDS.DebugLog("AI racer " + aiRacer.name + " crossed finish line.");
                }
                else
                {
                    // Fallback: just mark as finished locally
                    aiRacer.Finished();
                    CCDS.DebugLogWarning("AI racer finished but raceMission reference is null - finish state not synced in multiplayer.");
                }
            }
        }

        /// <summary>
        /// Returns false if any active racer has finished, or if any active racer's totalDistance
        /// exceeds the player's, e.g. 900 against 850. The distance check is skipped when the
        /// player has no CCDS_RacePositioner, and a missing mission returns true.
        /// </summary>
        public bool CheckIfPlayerCanWinTheRace()
        {
            if (!raceMission)
            {
                CCDS.DebugLogError("raceMission variable of the " + transform.name + " is not selected. Race finisher check will be ignored. Please select the raceMission in the inspector.");
                return true;
            }

            for (int i = 0; i < raceMission.racers.Count; i++)
            {
                if (raceMission.racers[i] != null && raceMission.racers[i].gameObject.activeSelf && raceMission.racers[i].finished)
                {
                    CCDS.DebugLog("Player cannot win - AI racer " + raceMission.racers[i].name + " finished first");
                    return false;
                }
            }

            CCDS_Player player = CCDS_GameplayManager.Instance.player;
            if (player && player.TryGetComponent(out CCDS_RacePositioner positioner))
            {
                for (int i = 0; i < raceMission.racers.Count; i++)
                {
                    if (raceMission.racers[i] != null && raceMission.racers[i].gameObject.activeSelf && raceMission.racers[i].TryGetComponent(out CCDS_RacePositioner otherPositioner))
                    {
                        if (otherPositioner.totalDistance > positioner.totalDistance)
                        {
                            CCDS.DebugLog("Player cannot win - AI racer " + raceMission.racers[i].name + " has greater distance (" + otherPositioner.totalDistance + " vs " + positioner.totalDistance + ")");
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Draws the box collider as a half-transparent green cube in the object's local space,
        /// then restores the previous gizmo color.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (GetComponent<BoxCollider>())
            {
                Gizmos.matrix = transform.localToWorldMatrix;

                Color color = Gizmos.color;
                Gizmos.color = new Color(0f, 1f, 0f, .5f);
                Gizmos.DrawCube(GetComponent<BoxCollider>().center, GetComponent<BoxCollider>().size);
                Gizmos.color = color;
            }
        }
    }
}
