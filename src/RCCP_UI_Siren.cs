using UnityEngine;

/// <summary>
/// UI button that upgrades/applies a siren preset on the player vehicle through its
/// <see cref="RCCP_VehicleUpgrade_SirenManager"/>.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Modification/RCCP UI Siren Button")]
public class RCCP_UI_Siren : RCCP_UIComponent
{

    [Tooltip("Index of the siren preset to equip when this button is pressed.")]
    [Min(0f)] public int index;

    /// <summary>
    /// Applies the selected siren preset to the player vehicle.
    /// </summary>
    public void Upgrade()
    {
        // Each check below returns silently, so a press does nothing without a player vehicle,
        // customizer or siren manager.
        RCCP_CarController playerVehicle = RCCPSceneManager.activePlayerVehicle;

        if (!playerVehicle)
            return;

        if (!playerVehicle.Customizer)
            return;

        if (!playerVehicle.Customizer.SirenManager)
            return;

        // The index is not range-checked here; it is passed as is.
        playerVehicle.Customizer.SirenManager.Upgrade(index);
    }

}
