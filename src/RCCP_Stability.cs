using UnityEngine;

/// <summary>
/// Driving aids: ABS eases the brake on a locking wheel, TCS eases the drive on a spinning wheel,
/// ESP watches the sideways slide and the traction helper damps the yaw while the car slides.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Stability : RCCP_Component {

    [Tooltip("Anti-lock brakes.")]
    [SerializeField] private bool ABS = true;

    [Tooltip("Traction control.")]
    [SerializeField] private bool TCS = true;

    [Tooltip("Stability control (slide detection for the traction helper).")]
    [SerializeField] private bool ESP = true;

    [Tooltip("Damps the yaw while the car slides sideways.")]
    [SerializeField] private bool tractionHelper = true;

    /// <summary>
    /// Strength of the traction helper, 0 to 1.
    /// </summary>
    [Tooltip("Strength of the traction helper, 0 to 1.")]
    [Range(0f, 1f)] public float tractionHelperStrength = 0.5f;

    [Tooltip("Forward slip above which ABS eases the brake.")]
    [SerializeField] private float absThreshold = 0.4f;

    [Tooltip("Forward slip above which TCS eases the drive.")]
    [SerializeField] private float tcsThreshold = 0.4f;

    [Tooltip("Sideways slip above which ESP counts the car as sliding.")]
    [SerializeField] private float espThreshold = 0.3f;

    /// <summary>
    /// Did ABS act in the last physics step?
    /// </summary>
    public bool ABSEngaged { get; private set; }

    /// <summary>
    /// Did TCS act in the last physics step?
    /// </summary>
    public bool TCSEngaged { get; private set; }

    /// <summary>
    /// Is the car sliding sideways with ESP on?
    /// </summary>
    public bool ESPIndicatorEngaged { get; private set; }

    private bool absThisStep;
    private bool tcsThisStep;

    /// <summary>
    /// ABS: the brake of a wheel that locks is eased back toward what the tyre can hold.
    /// </summary>
    public float LimitBrakeTorque(RCCP_WheelCollider wheel, float brakeTorque) {

        if (!ABS || !enabled || brakeTorque <= 0f || !wheel.IsGrounded)
            return brakeTorque;

        float slip = Mathf.Abs(wheel.ForwardSlip);

        if (slip < absThreshold || CarController.absoluteSpeed < 10f)
            return brakeTorque;

        absThisStep = true;

        return brakeTorque * Mathf.Clamp(1f / (1f + slip), 0.2f, 1f);

    }

    /// <summary>
    /// TCS: the drive of a wheel that spins is cut back toward what the tyre can hold.
    /// </summary>
    public float LimitMotorTorque(RCCP_WheelCollider wheel, float motorTorque) {

        if (!TCS || !enabled || motorTorque == 0f || !wheel.IsGrounded)
            return motorTorque;

        float slip = Mathf.Abs(wheel.ForwardSlip);

        if (slip < tcsThreshold)
            return motorTorque;

        tcsThisStep = true;

        return motorTorque * Mathf.Clamp(1f / (1f + slip), 0.2f, 1f);

    }

    /// <summary>
    /// Publishes the aids' state of the step that ended and runs the slide watch. Called by the car
    /// controller once per physics step, after the wheels took their torques.
    /// </summary>
    public void Step() {

        ABSEngaged = absThisStep;
        TCSEngaged = tcsThisStep;
        absThisStep = false;
        tcsThisStep = false;

        RCCP_CarController car = CarController;
        bool sliding = false;

        if (ESP && enabled && car != null && car.absoluteSpeed > 10f) {

            RCCP_WheelCollider[] wheels = car.AllWheelColliders;

            for (int i = 0; i < wheels.Length; i++) {

                if (wheels[i] != null && wheels[i].IsGrounded && Mathf.Abs(wheels[i].SidewaysSlip) > espThreshold)
                    sliding = true;

            }

        }

        ESPIndicatorEngaged = sliding;

        if (sliding && tractionHelper && car.Rigid != null) {

            float yawRate = Vector3.Dot(car.Rigid.angularVelocity, car.transform.up);
            car.Rigid.AddTorque(car.transform.up * (-yawRate * tractionHelperStrength * 2f), ForceMode.Acceleration);

        }

    }

}
