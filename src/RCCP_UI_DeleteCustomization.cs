/*
 * Clears the active player vehicle's customization through its customizer when clicked, and does
 * nothing if there is no player vehicle or it has no customizer.
 */
using UnityEngine;

[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Modification/RCCP UI Delete Customization Button")]
public class RCCP_UI_DeleteCustomization : RCCP_UIComponent
{
    public void OnClick()
    {
        RCCP_CarController carController = RCCPSceneManager.activePlayerVehicle;

        if (!carController)
            return;

        if (!carController.Customizer)
            return;

        carController.Customizer.Delete();
    }
}
