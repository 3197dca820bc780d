using UnityEngine;

/// <summary>
/// Aerodynamics of a vehicle: air drag and downforce growing with the square of the speed, and the
/// inertia recomputation after the vehicle's shape changes.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_AeroDynamics : RCCP_Component {

    [Tooltip("Downforce in newtons per (m/s) squared of speed.")]
    [SerializeField] private float downForce = 0.6f;

    [Tooltip("Air drag in newtons per (m/s) squared of speed.")]
    [SerializeField] private float airDrag = 0.4f;

    /// <summary>
    /// Recomputes the vehicle's inertia from its current colliders (after a part or wheel came off).
    /// </summary>
    public void RecomputeInertia() {

        if (CarController != null && CarController.Rigid != null)
            CarController.Rigid.ResetInertiaTensor();

    }

    private void FixedUpdate() {

        RCCP_CarController car = CarController;

        if (car == null || car.Rigid == null)
            return;

        Vector3 velocity = car.Rigid.linearVelocity;
        float speed = velocity.magnitude;

        car.Rigid.AddForce(-velocity * airDrag * speed);

        if (car.IsGrounded)
            car.Rigid.AddForce(-car.transform.up * downForce * speed * speed);

    }

}
