using UnityEngine;

/// <summary>
/// Drives its vehicle along the waypoints of a RCCP_AIWaypointsContainer: steers at the current
/// waypoint, keeps a speed that drops in sharp turns, and moves on to the next waypoint when near it.
/// While the vehicle can't be controlled it holds it still with the brakes.
/// </summary>
public class RCCP_AI : RCCP_Component {

    /// <summary>
    /// The path to drive along.
    /// </summary>
    [Tooltip("The path to drive along.")]
    public RCCP_AIWaypointsContainer waypointsContainer;

    /// <summary>
    /// Index of the waypoint driven at.
    /// </summary>
    [Tooltip("Index of the waypoint driven at.")]
    public int currentWaypointIndex = 0;

    /// <summary>
    /// Speed kept on a straight, in km/h.
    /// </summary>
    [Tooltip("Speed kept on a straight, in km/h.")]
    public float maximumSpeed = 100f;

    /// <summary>
    /// Within this distance of the current waypoint the next one is taken.
    /// </summary>
    [Tooltip("Within this distance of the current waypoint the next one is taken.")]
    public float nextWaypointPassDistance = 20f;

    /// <summary>
    /// Steering angle (degrees) to the waypoint that gives full steer.
    /// </summary>
    private const float FullSteerAngle = 45f;

    private readonly RCCP_Inputs inputs = new RCCP_Inputs();

    private void Update() {

        RCCP_CarController car = CarController;

        if (car == null || car.Inputs == null)
            return;

        car.externalControl = true;

        inputs.throttleInput = 0f;
        inputs.brakeInput = 1f;
        inputs.steerInput = 0f;
        inputs.handbrakeInput = 1f;
        inputs.clutchInput = 0f;
        inputs.nosInput = 0f;

        if (car.canControl && waypointsContainer != null && waypointsContainer.waypoints != null && waypointsContainer.waypoints.Count > 0)
            Drive(car);

        car.Inputs.OverrideInputs(inputs);

    }

    private void Drive(RCCP_CarController car) {

        int count = waypointsContainer.waypoints.Count;
        currentWaypointIndex = ((currentWaypointIndex % count) + count) % count;

        RCCP_Waypoint waypoint = waypointsContainer.waypoints[currentWaypointIndex];

        if (waypoint == null)
            return;

        Vector3 target = waypoint.transform.position;

        if (Vector3.Distance(car.transform.position, target) < nextWaypointPassDistance) {

            currentWaypointIndex = (currentWaypointIndex + 1) % count;
            waypoint = waypointsContainer.waypoints[currentWaypointIndex];

            if (waypoint == null)
                return;

            target = waypoint.transform.position;

        }

        Vector3 local = car.transform.InverseTransformPoint(target);
        float angle = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        float steer = Mathf.Clamp(angle / FullSteerAngle, -1f, 1f);
        float desiredSpeed = maximumSpeed * Mathf.Lerp(1f, .4f, Mathf.Abs(steer));
        float speed = car.absoluteSpeed;

        inputs.steerInput = steer;
        inputs.throttleInput = speed < desiredSpeed ? 1f : 0f;
        inputs.brakeInput = speed > desiredSpeed + 10f ? 1f : 0f;
        inputs.handbrakeInput = 0f;

    }

    public override void OnDisable() {

        RCCP_CarController car = CarController;

        if (car == null)
            return;

        car.externalControl = false;

        if (car.Inputs != null)
            car.Inputs.DisableOverrideInputs();

    }

}
