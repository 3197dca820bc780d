using UnityEngine;

/// <summary>
/// Orbits a slow cinematic camera around the currently selected vehicle in the showroom.
/// Attach to a camera. The target is the vehicle to orbit.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/Camera/RCCP Camera Car Selection")]
public class RCCP_CameraCarSelection : RCCP_GenericComponent {

    /// <summary>
    /// Target vehicle to orbit around.
    /// </summary>
    [Tooltip("The vehicle or object the showroom camera orbits around.")]
    public Transform target;

    /// <summary>
    /// Orbit radius from the target in world units.
    /// </summary>
    [Min(0f)]
    [Tooltip("Orbit radius from the target in world units.")]
    public float distance = 5f;

    /// <summary>
    /// Horizontal orbit speed in degrees per second.
    /// </summary>
    [Min(0f)]
    [Tooltip("Horizontal orbit speed in degrees per second.")]
    public float speed = 25f;

    /// <summary>
    /// Vertical pitch angle of the camera in degrees (elevation above the target).
    /// </summary>
    [Min(0f)]
    [Tooltip("Fixed vertical pitch angle of the camera in degrees (elevation above the target).")]
    public float angle = 10f;

    /// <summary>
    /// Orbit yaw (x) and pitch (y) in degrees, applied as Quaternion.Euler(y, x, 0).
    /// </summary>
    private float x;
    private float y;

    /// <summary>
    /// Snaps the camera next to the target, then seeds the orbit angles from its rotation.
    /// </summary>
    private void OnEnable() {

        if (target) {

            // The offsets use the camera's current axes. With distance 5, the camera lands 5 units
            // ahead of the target along its own forward and 2.5 to its right, then turns to face
            // it.
            transform.position = target.position;
            transform.position += transform.forward * distance;
            transform.position += transform.right * distance / 2f;
            transform.LookAt(target);

        }

        // Seeding the yaw from the facing set above lets the orbit start without a jump. The pitch
        // seed is replaced by angle on the first LateUpdate.
        x = transform.eulerAngles.y;
        y = transform.eulerAngles.x;

    }

    /// <summary>
    /// Late update -> smoothly orbits the camera around the target every frame.
    /// </summary>
	private void LateUpdate() {
		
		if (!target)
            return;

        // The yaw advances at half of speed, so 25 gives 12.5 degrees per second.
        x += (speed / 2f * Time.deltaTime);
        y = angle;

        Quaternion rotation = Quaternion.Euler(y, x, 0);
        // Rotating (0, 0, -distance) puts the camera distance units back along its own forward, so
        // it always faces the target.
        Vector3 position = rotation * new Vector3(0.0f, 0.0f, -distance) + target.position;

        transform.SetPositionAndRotation(position, rotation);

    }

}
