using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// This class handles the CCDS Garage Marker, which interact with the local player and opens the garage.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/CCDS/Missions/CCDS Marker Garage")]
    public class CCDS_Marker_Garage : ACCDS_Component
    {
        private CCDS_Player targetPlayer;         // The player component.

        [Tooltip("World-space UI canvas attached to the marker. Its rotation is matched to the main camera each frame so the prompt always faces the player.")]
        [Space]
        public Transform UI;                      //  Garage UI.


        /// <summary>
        /// We're waiting player to garage in the garage for X seconds, if true, we're opening the garage menu.
        /// </summary>
        void Update()
        {
            // The garage opens after timeForGarage reaches 3 seconds; the marker then destroys
            // itself so it fires only once.
            if (targetPlayer != null && targetPlayer.timeForGarage >= 3f)
            {
                CCDS.MainMenu();
                Destroy(gameObject);
                return;
            }

            // Make the UI always face the main camera so the prompt reads correctly from any angle.
            if (UI && Camera.main)
            {
                UI.rotation = Camera.main.transform.rotation;
            }
        }

        /// <summary>
        /// If the colliding current player vehicle, set it to garaging.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (!CCDS_GameplayManager.Instance)
            {
                CCDS.DebugLogError("CCDS_GameplayManager couldn't found, can't start the mission! Create CCDS_SceneManager and check the scene setup. Tools --> DORVANEX --> CCDS --> Create --> Scene Managers --> Gameplay --> CCDS Scene Manager.");
                return;
            }
            if (!CCDS_GameplayManager.Instance.player)
                return;

            CCDS_Player enteringPlayer = other.GetComponentInParent<CCDS_Player>();

            if (!enteringPlayer)
                return;

            // Only the local gameplay player's vehicle can start garaging; other vehicles that
            // enter are ignored.
            if (!enteringPlayer.gameObject.Equals(CCDS_GameplayManager.Instance.player.gameObject))
                return;

            targetPlayer = enteringPlayer;
            targetPlayer.garaging = true;
        }

        /// <summary>
        /// If the exiting player vehicle, reset its garaging state.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            // Only the player that is garaging can leave; other vehicles that exit are ignored.
            if (other.GetComponentInParent<CCDS_Player>() != targetPlayer)
                return;

            // targetPlayer is only assigned on enter, so an exit with no matching enter has
            // nothing to reset.
            if (targetPlayer == null)
                return;

            targetPlayer.garaging = false;
        }

    }

}
