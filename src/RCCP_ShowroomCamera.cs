using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Showroom camera: orbits the target at a distance, looking at it. Dragging on the screen (relayed by
/// RCCP_UI_MobileDrag) turns the orbit: sideways turns around the target, up and down changes the
/// height angle within minPitch and maxPitch. Attach to a camera. With an RCCP_CameraCarSelection on the same
/// camera, that one turns the orbit on its own (its LateUpdate runs first) and the drag turns it further.
/// </summary>
[DefaultExecutionOrder(100)]
public class RCCP_ShowroomCamera : RCCP_GenericComponent {

    [Tooltip("The vehicle or spot the camera orbits around.")]
    public Transform target;

    [Tooltip("Orbit radius from the target in world units.")]
    [Min(0f)] public float distance = 8f;

    [Tooltip("Degrees of orbit per pixel dragged.")]
    [Min(0f)] public float dragSpeed = 0.25f;

    [Tooltip("Lowest height angle of the orbit, in degrees.")]
    public float minPitch = 0f;

    [Tooltip("Highest height angle of the orbit, in degrees.")]
    public float maxPitch = 60f;

    private float yaw;
    private float pitch = 10f;

    /// <summary>
    /// The orbit camera on this object, if any.
    /// </summary>
    private RCCP_CameraCarSelection orbit;

    private void Awake() {

        orbit = GetComponent<RCCP_CameraCarSelection>();

    }

    /// <summary>
    /// Turns the orbit by the pointer's movement.
    /// </summary>
    public void OnDrag(PointerEventData data) {

        yaw += data.delta.x * dragSpeed;
        pitch = Mathf.Clamp(pitch - data.delta.y * dragSpeed, minPitch, maxPitch);

    }

    private void LateUpdate() {

        if (!target)
            return;

        // The yaw that the orbit camera gave this frame, which the drag turns on from.
        float turned = orbit && orbit.isActiveAndEnabled && orbit.target ? transform.eulerAngles.y : 0f;
        Quaternion rotation = Quaternion.Euler(pitch, yaw + turned, 0f);
        transform.SetPositionAndRotation(target.position + rotation * new Vector3(0f, 0f, -distance), rotation);

    }

}
