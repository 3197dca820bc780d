using UnityEngine;

/// <summary>
/// One wheel of a vehicle. Wraps the WheelCollider on the same GameObject: the axles hand it motor,
/// brake and steering, it adds the damage's steering bias and extra brake torque, and it poses the
/// wheel model every frame. A deflated wheel rolls on a smaller radius, drags, and its model wobbles.
/// </summary>
[RequireComponent(typeof(WheelCollider))]
public class RCCP_WheelCollider : RCCP_Component {

    /// <summary>
    /// The wheel's visual model, posed from the collider every frame.
    /// </summary>
    [Tooltip("The wheel's visual model, posed from the collider every frame.")]
    public Transform wheelModel;

    /// <summary>
    /// Steering misalignment from damage, in degrees, added to the steering angle.
    /// </summary>
    public float damageSteerBias = 0f;

    /// <summary>
    /// Wobble of the model of a deflated wheel, in degrees per revolution.
    /// </summary>
    public float deflationWobble = 0f;

    /// <summary>
    /// Is the tyre deflated (or leaking)?
    /// </summary>
    public bool deflated = false;

    /// <summary>
    /// Deflation progress, 0 (full) to 1 (flat).
    /// </summary>
    public float deflationT = 0f;

    /// <summary>
    /// True while the wheel slides sideways past the drift slip.
    /// </summary>
    public bool driftMode = false;

    [Tooltip("Share of the radius lost when the tyre is flat.")]
    [SerializeField, Range(0f, 0.5f)] private float deflatedRadiusLoss = 0.15f;

    [Tooltip("Rolling drag of a flat tyre, in Nm.")]
    [SerializeField] private float deflatedRollingDrag = 30f;

    [Tooltip("Sideways slip above which the wheel counts as drifting.")]
    [SerializeField] private float driftSlip = 0.25f;

    private WheelCollider wheelCollider;
    private float originalRadius = -1f;
    private float deflateDuration = 0f;
    private float motorTorque = 0f;
    private float brakeTorque = 0f;
    private float steerAngle = 0f;
    private float addedBrakeTorque = 0f;
    private float wheelSpin = 0f;

    /// <summary>
    /// The engine's wheel collider on this GameObject.
    /// </summary>
    public WheelCollider WheelCollider {

        get {

            if (wheelCollider == null)
                wheelCollider = GetComponent<WheelCollider>();

            return wheelCollider;

        }

    }

    /// <summary>
    /// Sideways slip of the tyre on the ground (0 in the air).
    /// </summary>
    public float SidewaysSlip {

        get {

            WheelHit hit;

            if (WheelCollider == null || !WheelCollider.GetGroundHit(out hit))
                return 0f;

            return hit.sidewaysSlip;

        }

    }

    /// <summary>
    /// Forward slip of the tyre on the ground (0 in the air).
    /// </summary>
    public float ForwardSlip {

        get {

            WheelHit hit;

            if (WheelCollider == null || !WheelCollider.GetGroundHit(out hit))
                return 0f;

            return hit.forwardSlip;

        }

    }

    /// <summary>
    /// Is the wheel on the ground?
    /// </summary>
    public bool IsGrounded {

        get {

            return WheelCollider != null && WheelCollider.isGrounded;

        }

    }

    /// <summary>
    /// Wheel RPM.
    /// </summary>
    public float RPM {

        get {

            return WheelCollider != null ? WheelCollider.rpm : 0f;

        }

    }

    public override void Awake() {

        base.Awake();

        if (WheelCollider != null)
            originalRadius = WheelCollider.radius;

    }

    /// <summary>
    /// Starts a leak that flattens the tyre over the given seconds (at once for 0).
    /// </summary>
    public void Deflate(float seconds) {

        if (deflated)
            return;

        deflated = true;
        deflateDuration = Mathf.Max(0f, seconds);

        if (deflateDuration <= 0f)
            deflationT = 1f;

    }

    /// <summary>
    /// Adds brake torque (Nm) for the next physics step only.
    /// </summary>
    public void AddBrakeTorque(float torque) {

        addedBrakeTorque += Mathf.Max(0f, torque);

    }

    /// <summary>
    /// Sets the motor torque (Nm) the drivetrain gives this wheel.
    /// </summary>
    public void ApplyMotorTorque(float torque) {

        motorTorque = torque;

    }

    /// <summary>
    /// Sets the brake torque (Nm) the brakes give this wheel.
    /// </summary>
    public void ApplyBrakeTorque(float torque) {

        brakeTorque = Mathf.Max(0f, torque);

    }

    /// <summary>
    /// Sets the steering angle in degrees.
    /// </summary>
    public void ApplySteering(float angle) {

        steerAngle = angle;

    }

    /// <summary>
    /// Writes this step's torques and steering to the collider; the stability systems may ease them first.
    /// Called by the car controller once per physics step.
    /// </summary>
    public void ApplyToCollider(RCCP_Stability stability) {

        WheelCollider wc = WheelCollider;

        if (wc == null)
            return;

        if (originalRadius < 0f)
            originalRadius = wc.radius;

        if (deflated && deflationT < 1f)
            deflationT = deflateDuration > 0f ? Mathf.Clamp01(deflationT + Time.fixedDeltaTime / deflateDuration) : 1f;

        wc.radius = originalRadius * (1f - deflatedRadiusLoss * deflationT);

        float motor = motorTorque;
        float brake = brakeTorque;

        if (stability != null) {

            motor = stability.LimitMotorTorque(this, motor);
            brake = stability.LimitBrakeTorque(this, brake);

        }

        if (deflated && Mathf.Abs(wc.rpm) > 1f)
            brake += deflatedRollingDrag * deflationT;

        wc.motorTorque = motor;
        wc.brakeTorque = brake + addedBrakeTorque;
        wc.steerAngle = steerAngle + damageSteerBias;

        addedBrakeTorque = 0f;

        driftMode = wc.isGrounded && Mathf.Abs(SidewaysSlip) > driftSlip;

    }

    private void Update() {

        if (wheelModel == null || WheelCollider == null)
            return;

        Vector3 position;
        Quaternion rotation;

        WheelCollider.GetWorldPose(out position, out rotation);

        if (deflated && deflationWobble > 0f) {

            wheelSpin += WheelCollider.rpm * 6f * Time.deltaTime;
            float wobble = deflationWobble * deflationT * Mathf.Sin(wheelSpin * Mathf.Deg2Rad);
            rotation = rotation * Quaternion.Euler(0f, 0f, wobble);

        }

        wheelModel.SetPositionAndRotation(position, rotation);

    }

}
