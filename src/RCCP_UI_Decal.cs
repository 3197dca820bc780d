/*
 * Applies the assigned decal material at the stored placement index to the active player vehicle's
 * decal manager when Upgrade is called. SetLocation lets other components change that index.
 */
using UnityEngine;

[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Modification/RCCP UI Decal Button")]
public class RCCP_UI_Decal : RCCP_UIComponent
{
    [Tooltip("Decal placement index: 0=front, 1=back, 2=left, 3=right.")]
    [Min(0)] public int location = 0;

    [Tooltip("Material containing the decal texture to apply to the vehicle.")]
    public Material material;

    public void Upgrade()
    {
        RCCP_CarController carController = RCCPSceneManager.activePlayerVehicle;

        // Any missing link in this chain ends the call silently.
        if (!carController)
            return;

        if (!carController.Customizer)
            return;

        if (!carController.Customizer.DecalManager)
            return;

        carController.Customizer.DecalManager.Upgrade(location, material);
    }

    public void SetLocation(int _location)
    {
        location = _location;
    }
}
