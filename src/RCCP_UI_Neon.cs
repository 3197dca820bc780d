/*
 * Applies the neon underglow material to the active player vehicle through its customizer's neon
 * manager, and returns without any change when the vehicle, customizer or neon manager is missing.
 */
using UnityEngine;

[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/UI/Modification/RCCP UI Neon Button")]
public class RCCP_UI_Neon : RCCP_UIComponent {

    [Tooltip("Material used for the neon underglow effect on the vehicle.")]
    public Material material;

    public void Upgrade() {

        RCCP_CarController playerCar = RCCPSceneManager.activePlayerVehicle;

        if (!playerCar) {

            return;

        }

        if (!playerCar.Customizer) {

            return;

        }

        if (!playerCar.Customizer.NeonManager) {

            return;

        }

        playerCar.Customizer.NeonManager.Upgrade(material);

    }

}
