using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// On-screen joystick. This object is the joystick's round base; dragging inside it moves the handle
/// (a child) up to the base's edge and gives inputs from -1 to 1 on each axis (right and up positive).
/// Released, the handle springs back to the centre at returnSpeed.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class RCCP_UI_Joystick : RCCP_UIComponent, IPointerDownHandler, IDragHandler, IPointerUpHandler {

    [Tooltip("The handle that follows the pointer, a child of the base with its pivot and anchors at the base's centre.")]
    public RectTransform handle;

    [Tooltip("How fast the released handle goes back to the centre, in full deflections per second.")]
    [Min(0f)] public float returnSpeed = 10f;

    /// <summary>
    /// Horizontal input, -1 (left) to 1 (right).
    /// </summary>
    public float inputHorizontal;

    /// <summary>
    /// Vertical input, -1 (down) to 1 (up).
    /// </summary>
    public float inputVertical;

    private bool pressed;

    /// <summary>
    /// The handle jumps to the pointer.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData) {

        pressed = true;
        OnDrag(eventData);

    }

    /// <summary>
    /// The handle follows the pointer, kept inside the base.
    /// </summary>
    public void OnDrag(PointerEventData eventData) {

        if (!pressed)
            return;

        RectTransform rect = (RectTransform)transform;

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position, eventData.pressEventCamera, out Vector2 local))
            return;

        Rect r = rect.rect;
        Vector2 offset = local - new Vector2(r.x + r.width * 0.5f, r.y + r.height * 0.5f);
        float radius = Mathf.Max(1f, Mathf.Min(r.width, r.height) * 0.5f);

        Vector2 deflection = offset / radius;

        if (deflection.magnitude > 1f)
            deflection /= deflection.magnitude;

        SetInput(deflection);

    }

    /// <summary>
    /// The handle is let go and springs back.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData) {

        pressed = false;

    }

    private void Update() {

        if (pressed || (inputHorizontal == 0f && inputVertical == 0f))
            return;

        Vector2 deflection = new Vector2(inputHorizontal, inputVertical);
        float length = deflection.magnitude;

        SetInput(deflection * (Mathf.MoveTowards(length, 0f, returnSpeed * Time.deltaTime) / length));

    }

    private void OnDisable() {

        pressed = false;
        SetInput(Vector2.zero);

    }

    private void SetInput(Vector2 value) {

        inputHorizontal = value.x;
        inputVertical = value.y;

        if (!handle)
            return;

        Rect r = ((RectTransform)transform).rect;
        handle.anchoredPosition = value * (Mathf.Min(r.width, r.height) * 0.5f);

    }

}
