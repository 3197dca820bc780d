/*
 * Lets a mobile control be dragged within its container while the layout manager is editing.
 * Initialize must run first, or every handler returns early. Each drag step passes the manager the
 * pointer position plus the offset recorded at drag start, and drag end asks the manager to
 * commit.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Mobile/RCCP UI Draggable Control")]
[DisallowMultipleComponent]
public class RCCP_UI_DraggableControl : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private RCCP_UI_MobileLayoutManager manager;
    private RectTransform rectTransformCached;
    private RectTransform container;
    private Vector2 grabOffset = Vector2.zero;

    public void Initialize(RCCP_UI_MobileLayoutManager owner)
    {
        manager = owner;
        rectTransformCached = transform as RectTransform;
        // Pointers are mapped into this rect's local space, which is the controls container if set
        // and otherwise the parent.
        container = owner && owner.controlsContainer ? owner.controlsContainer : transform.parent as RectTransform;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (!IsUsable())
            return;

        Vector2 pointerLocal;

        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(container, eventData.position, eventData.pressEventCamera, out pointerLocal))
            grabOffset = rectTransformCached.localPosition - (Vector3)pointerLocal;
        else
            grabOffset = Vector2.zero;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!IsUsable())
            return;

        Vector2 pointerLocal;

        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(container, eventData.position, eventData.pressEventCamera, out pointerLocal))
            manager.DragTo(rectTransformCached, pointerLocal + grabOffset);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!IsUsable())
            return;

        manager.CommitDrag(rectTransformCached);
    }

    private bool IsUsable()
    {
        return manager && manager.IsEditing && rectTransformCached && container;
    }
}
