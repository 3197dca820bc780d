/*
 * Forwards drag events from a UI area to the active player camera, setting its orbitHolding flag
 * on each drag step and clearing it when the drag ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Mobile/RCCP UI Drag")]
public class RCCP_UI_Drag : RCCP_UIComponent, IDragHandler, IEndDragHandler
{
    public void OnDrag(PointerEventData data)
    {
        RCCP_Camera cam = RCCPSceneManager.activePlayerCamera;

        if (cam)
        {
            cam.OnDrag(data);
            cam.orbitHolding = true;
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        RCCP_Camera cam = RCCPSceneManager.activePlayerCamera;

        if (cam)
            cam.orbitHolding = false;
    }
}
