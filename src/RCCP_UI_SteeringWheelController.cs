using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// On-screen steering wheel. Dragging the pointer around the wheel's centre turns the wheel (up to
/// maximumSteeringAngle each way); the turn gives input from -1 (left) to 1 (right). Released, the
/// wheel springs back to the centre at returnSpeed. The wheel image is this object, rotated with the turn.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class RCCP_UI_SteeringWheelController : RCCP_UIComponent, IPointerDownHandler, IDragHandler, IPointerUpHandler {

    [Tooltip("How far the wheel turns each way, in degrees.")]
    [Min(1f)] public float maximumSteeringAngle = 270f;

    [Tooltip("How fast the released wheel turns back to the centre, in degrees per second.")]
    [Min(0f)] public float returnSpeed = 540f;

    /// <summary>
    /// Steering from the wheel, -1 (left) to 1 (right).
    /// </summary>
    public float input;

    private float wheelAngle;
    private float lastPointerAngle;
    private bool pressed;

    /// <summary>
    /// The wheel is grabbed where the pointer went down.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData) {

        pressed = true;
        lastPointerAngle = PointerAngle(eventData);

    }

    /// <summary>
    /// The wheel turns by as much as the pointer went round its centre; clockwise turns right.
    /// </summary>
    public void OnDrag(PointerEventData eventData) {

        if (!pressed)
            return;

        float pointerAngle = PointerAngle(eventData);
        // Pointer angles run counter-clockwise; the turn since the last drag is taken the short way round.
        float delta = (lastPointerAngle - pointerAngle) % 360f;

        if (delta > 180f)
            delta -= 360f;
        else if (delta < -180f)
            delta += 360f;

        lastPointerAngle = pointerAngle;

        SetAngle(wheelAngle + delta);

    }

    /// <summary>
    /// The wheel is let go and springs back.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData) {

        pressed = false;

    }

    private void Update() {

        if (!pressed && wheelAngle != 0f)
            SetAngle(Mathf.MoveTowards(wheelAngle, 0f, returnSpeed * Time.deltaTime));

    }

    private void OnDisable() {

        pressed = false;
        SetAngle(0f);

    }

    /// <summary>
    /// Turns the wheel to the angle (positive is clockwise), within the limits, and sets the input.
    /// </summary>
    private void SetAngle(float angle) {

        wheelAngle = Mathf.Clamp(angle, -maximumSteeringAngle, maximumSteeringAngle);
        input = wheelAngle / maximumSteeringAngle;
        transform.localEulerAngles = new Vector3(0f, 0f, -wheelAngle);

    }

    /// <summary>
    /// The pointer's angle around the wheel's centre on the screen, counter-clockwise, in degrees.
    /// </summary>
    private float PointerAngle(PointerEventData eventData) {

        RectTransform rect = (RectTransform)transform;
        Rect r = rect.rect;
        Vector3 centre = rect.TransformPoint(new Vector3(r.x + r.width * 0.5f, r.y + r.height * 0.5f, 0f));
        Vector2 screenCentre = eventData.pressEventCamera ? (Vector2)eventData.pressEventCamera.WorldToScreenPoint(centre) : (Vector2)centre;
        Vector2 offset = eventData.position - screenCentre;

        return Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;

    }

}
