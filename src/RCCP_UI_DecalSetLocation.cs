/*
 * Sets the placement index of every RCCP_UI_Decal found in the scene to this component's own
 * index, so whichever decal button is pressed next applies at that location.
 */
using UnityEngine;

[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Modification/RCCP UI Decal Set LocationButton")]
public class RCCP_UI_DecalSetLocation : RCCP_UIComponent
{
    [Tooltip("Location where the decal is applied: 0 = front, 1 = back, 2 = left, 3 = right.")]
    [Min(0)] public int location = 0;

    public void Upgrade()
    {
        // Inactive objects are included, so buttons on hidden panels update too.
        RCCP_UI_Decal[] decals = FindObjectsByType<RCCP_UI_Decal>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        if (decals == null)
            return;

        if (decals.Length < 1)
            return;

        for (int i = 0; i < decals.Length; i++)
        {
            decals[i].SetLocation(location);
        }
    }

    public void SetLocation(int _location)
    {
        location = _location;
    }
}
