using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// RCCP UI Mobile Drag.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Mobile/RCCP UI Mobile Drag")]
public class RCCP_UI_MobileDrag : RCCP_UIComponent, IDragHandler, IEndDragHandler {

    /// <summary>
    /// Stays null when the scene has no showroom camera, inactive ones included, and drags are then
    /// ignored.
    /// </summary>
    RCCP_ShowroomCamera showroomCamera;

    /// <summary>
    /// On awake.
    /// </summary>
    private void Awake() {

        // Finds showroom camera.
        showroomCamera = FindAnyObjectByType<RCCP_ShowroomCamera>(FindObjectsInactive.Include);

    }

    /// <summary>
    /// While draggging.
    /// </summary>
    /// <param name="data"></param>
    public void OnDrag(PointerEventData data) {

        if (showroomCamera)
            showroomCamera.OnDrag(data);

    }

    /// <summary>
    /// When the drag is ended.
    /// </summary>
    /// <param name="data"></param>
    public void OnEndDrag(PointerEventData data) {

    }

}
