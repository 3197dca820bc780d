using UnityEngine;

/// <summary>
/// Cinematic camera -> follows the player vehicle from behind, with a pivot child for animated camera movements.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/Camera/RCCP Cinematic Camera")]
public class RCCP_CinematicCamera : RCCP_Singleton<RCCP_CinematicCamera> {

    /// <summary>
    /// Pivot object to turn the camera.
    /// </summary>
    [Tooltip("Child object used as the animation pivot for cinematic camera movements.")]
    public GameObject pivot;

    /// <summary>
    /// Target field of view used when the cinematic mode is active.
    /// </summary>
    [Min(0f)]
    [Tooltip("Field of view used when the cinematic camera mode is active.")]
    public float targetFOV = 60f;

    private Vector3 targetPosition;

    /// <summary>
    /// Assign the pivot child at runtime, creating one under this camera if it was not set in the inspector.
    /// </summary>
    private void Start() {

        // The pivot is created at zero local offset and rotation, so it moves with the camera
        // until something animates it.
        if (!pivot) {
            pivot = new GameObject("Pivot");
            pivot.transform.SetParent(transform, false);
            pivot.transform.localPosition = Vector3.zero;
            pivot.transform.localRotation = Quaternion.identity;
        }

    }

    /// <summary>
    /// Update -> positions the cinematic camera behind the active player vehicle; does nothing when there is no vehicle to follow.
    /// </summary>
    private void Update() {

        if (!RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera)
            return;

        if (!RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera.cameraTarget.playerVehicle)
            return;

        Transform player = RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera.cameraTarget.playerVehicle.transform;

        if (player == null)
            return;

        // Only the yaw eases, toward the vehicle's heading plus 180 degrees; the current pitch and
        // roll are kept. The blend factor of 3 per second depends on frame time.
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(transform.eulerAngles.x, player.eulerAngles.y + 180f, transform.eulerAngles.z), Time.deltaTime * 3f);

        targetPosition = player.position;
        // The yaw is turned around, so stepping 10 m back along the camera's forward puts it about
        // 10 m ahead of the vehicle, looking back at it. Any pitch adds a vertical offset.
        targetPosition -= transform.rotation * Vector3.forward * 10f;

        // Position is not smoothed; only the rotation eases.
        transform.position = targetPosition;

    }

}
