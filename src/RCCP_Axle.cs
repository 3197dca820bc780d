using UnityEngine;

/// <summary>
/// An axle: a left and a right wheel that may be driven, steered, braked and handbraked.
/// </summary>
public class RCCP_Axle : RCCP_Component {

    /// <summary>
    /// Left wheel. When empty, the wheel under this axle on the left side is used.
    /// </summary>
    [Tooltip("Left wheel. When empty, the wheel under this axle on the left side is used.")]
    public RCCP_WheelCollider leftWheelCollider;

    /// <summary>
    /// Right wheel. When empty, the wheel under this axle on the right side is used.
    /// </summary>
    [Tooltip("Right wheel. When empty, the wheel under this axle on the right side is used.")]
    public RCCP_WheelCollider rightWheelCollider;

    /// <summary>
    /// Does the engine drive this axle?
    /// </summary>
    [Tooltip("Does the engine drive this axle?")]
    public bool isPower = false;

    /// <summary>
    /// Does this axle steer?
    /// </summary>
    [Tooltip("Does this axle steer?")]
    public bool isSteer = false;

    /// <summary>
    /// Does the brake act on this axle?
    /// </summary>
    [Tooltip("Does the brake act on this axle?")]
    public bool isBrake = true;

    /// <summary>
    /// Does the handbrake act on this axle?
    /// </summary>
    [Tooltip("Does the handbrake act on this axle?")]
    public bool isHandbrake = false;

    /// <summary>
    /// Steering angle at full lock, in degrees.
    /// </summary>
    [Tooltip("Steering angle at full lock, in degrees.")]
    public float maxSteerAngle = 40f;

    /// <summary>
    /// Brake torque per wheel at full brake, in Nm.
    /// </summary>
    [Tooltip("Brake torque per wheel at full brake, in Nm.")]
    public float maxBrakeTorque = 3000f;

    /// <summary>
    /// Handbrake torque per wheel at full handbrake, in Nm.
    /// </summary>
    [Tooltip("Handbrake torque per wheel at full handbrake, in Nm.")]
    public float maxHandbrakeTorque = 6000f;

    [Tooltip("Share of the steering angle kept at 200 km/h; less lock at speed keeps the car stable.")]
    [SerializeField, Range(0f, 1f)] private float steerAtHighSpeed = 0.35f;

    public override void Awake() {

        base.Awake();
        FindWheels();

    }

    /// <summary>
    /// Position of the axle along the vehicle's forward axis, in the vehicle's space.
    /// </summary>
    public float LocalZ {

        get {

            FindWheels();

            Transform root = CarController != null ? CarController.transform : transform.root;
            Vector3 sum = Vector3.zero;
            int count = 0;

            if (leftWheelCollider != null) {

                sum += leftWheelCollider.transform.position;
                count++;

            }

            if (rightWheelCollider != null) {

                sum += rightWheelCollider.transform.position;
                count++;

            }

            Vector3 center = count > 0 ? sum / count : transform.position;

            return root.InverseTransformPoint(center).z;

        }

    }

    /// <summary>
    /// Average RPM of the axle's wheels.
    /// </summary>
    public float AverageRPM {

        get {

            FindWheels();

            float sum = 0f;
            int count = 0;

            if (leftWheelCollider != null) {

                sum += leftWheelCollider.RPM;
                count++;

            }

            if (rightWheelCollider != null) {

                sum += rightWheelCollider.RPM;
                count++;

            }

            return count > 0 ? sum / count : 0f;

        }

    }

    /// <summary>
    /// Number of wheels on this axle.
    /// </summary>
    public int WheelCount {

        get {

            FindWheels();
            return (leftWheelCollider != null ? 1 : 0) + (rightWheelCollider != null ? 1 : 0);

        }

    }

    /// <summary>
    /// Hands this step's drive torque (per wheel), brake, handbrake and steering to the wheels.
    /// </summary>
    /// <param name="motorTorquePerWheel">Drive torque per wheel in Nm (used when the axle is driven).</param>
    /// <param name="brake">Brake, 0 to 1.</param>
    /// <param name="handbrake">Handbrake, 0 to 1.</param>
    /// <param name="steer">Steering, -1 to 1.</param>
    /// <param name="extraBrakeTorque">Extra brake torque per wheel in Nm (engine braking on a driven axle).</param>
    /// <param name="absoluteSpeed">Vehicle speed in km/h.</param>
    public void Apply(float motorTorquePerWheel, float brake, float handbrake, float steer, float extraBrakeTorque, float absoluteSpeed) {

        FindWheels();

        float motor = isPower ? motorTorquePerWheel : 0f;
        float brakeTorque = (isBrake ? brake * maxBrakeTorque : 0f) + (isPower ? extraBrakeTorque : 0f);

        if (isHandbrake)
            brakeTorque = Mathf.Max(brakeTorque, handbrake * maxHandbrakeTorque);

        float angle = 0f;

        if (isSteer)
            angle = steer * maxSteerAngle * Mathf.Lerp(1f, steerAtHighSpeed, absoluteSpeed / 200f);

        ApplyTo(leftWheelCollider, motor, brakeTorque, angle);
        ApplyTo(rightWheelCollider, motor, brakeTorque, angle);

    }

    private void ApplyTo(RCCP_WheelCollider wheel, float motor, float brake, float angle) {

        if (wheel == null)
            return;

        wheel.ApplyMotorTorque(motor);
        wheel.ApplyBrakeTorque(brake);
        wheel.ApplySteering(angle);

    }

    /// <summary>
    /// Fills empty wheel slots from the wheels under this axle, by their side.
    /// </summary>
    private void FindWheels() {

        if (leftWheelCollider != null && rightWheelCollider != null)
            return;

        RCCP_WheelCollider[] wheels = GetComponentsInChildren<RCCP_WheelCollider>(true);

        for (int i = 0; i < wheels.Length; i++) {

            float x = transform.InverseTransformPoint(wheels[i].transform.position).x;

            if (x < 0f && leftWheelCollider == null)
                leftWheelCollider = wheels[i];
            else if (x >= 0f && rightWheelCollider == null && wheels[i] != leftWheelCollider)
                rightWheelCollider = wheels[i];

        }

    }

}
