using UnityEngine;

/// <summary>
/// UI button that upgrades/applies a spoiler preset on the player vehicle through its
/// <see cref="RCCP_VehicleUpgrade_SpoilerManager"/>.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Modification/RCCP UI Spoiler Button")]
public class RCCP_UI_Spoiler : RCCP_UIComponent
{

    [Tooltip("Index of the spoiler preset to equip when this button is pressed.")]
    [Min(0f)] public int index;

    /// <summary>
    /// Applies the selected spoiler preset to the player vehicle.
    /// </summary>
    public void OnClick()
    {
        // Each check below returns silently, so a press does nothing without a player vehicle,
        // customizer or spoiler manager.
        RCCP_CarController playerVehicle = RCCPSceneManager.activePlayerVehicle;

        if (!playerVehicle)
            return;

        if (!playerVehicle.Customizer)
            return;

        if (!playerVehicle.Customizer.SpoilerManager)
            return;

        // The index is not range-checked here; it is passed as is.
        playerVehicle.Customizer.SpoilerManager.Upgrade(index);
    }

}
