/*
 * Repairs the player's vehicle when it drives into the station's trigger, and keeps the station's
 * prompt canvas facing the main camera. Entering with health below 100 calls CCDS.RepairVehicle
 * and shows a message. Leaving sets the vehicle's damage component to repaired and clears
 * repairNow. Both trigger handlers ignore colliders that have no CCDS_Player parent and, when a
 * gameplay manager exists, any vehicle other than that manager's player.
 */
using QualeVo.CCDS;
using UnityEngine;

/// <summary>
/// Attach this on the repair station.
/// </summary>
namespace QualeVo.CCDS
{
    [AddComponentMenu("BoneCracker Games/CCDS/Misc/CCDS Repair Station")]
    public class CCDS_RepairStation : ACCDS_Component
    {
        [Tooltip("World-space UI canvas attached to the repair station. Its rotation is matched to the main camera each frame so the prompt always faces the player.")]
        public Transform UI;

        void Update()
        {
            if (!UI)
            {
                return;
            }

            if (!Camera.main)
            {
                return;
            }

            UI.transform.rotation = Camera.main.transform.rotation;
        }

        public void OnTriggerEnter(Collider other)
        {
            var _player = other.GetComponentInParent<CCDS_Player>();

            if (!_player)
            {
                return;
            }

            // With no gameplay manager instance this check is skipped, so any CCDS_Player can be
            // repaired.
            if (CCDS_GameplayManager.Instance && !CCDS_GameplayManager.Instance.player.gameObject.Equals(_player.gameObject))
            {
                return;
            }

            // A vehicle at or above full health gets neither a repair nor a message.
            if (_player.health >= 100f)
            {
                return;
            }

            CCDS.RepairVehicle(_player);
            CCDS_UI_Informer.Instance.Info("Vehicle repaired! Health restored to 100%");
        }

        public void OnTriggerExit(Collider other)
        {
            var _player = other.GetComponentInParent<CCDS_Player>();

            if (!_player)
            {
                return;
            }

            if (CCDS_GameplayManager.Instance && !CCDS_GameplayManager.Instance.player.gameObject.Equals(_player.gameObject))
            {
                return;
            }

            if (!_player.CarController.Damage)
            {
                return;
            }

            _player.CarController.Damage.repaired = true;
            _player.CarController.Damage.repairNow = false;
        }
    }
}
