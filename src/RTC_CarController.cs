using UnityEngine;
using Photon.Pun;

/// <summary>
/// A traffic car. It drives on along its heading at its cruise speed, braking for anything ahead; a copy that
/// another player owns takes its inputs from the network instead.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class RTC_CarController : MonoBehaviour {

    /// <summary>
    /// One wheel of the car.
    /// </summary>
    [System.Serializable]
    public class Wheel {

        [Tooltip("The wheel's collider.")]
        public WheelCollider wheelCollider;

        [Tooltip("The wheel's model, posed from the collider.")]
        public Transform wheelModel;

        [Tooltip("The engine drives this wheel.")]
        public bool isTraction = false;

        [Tooltip("This wheel steers.")]
        public bool isSteering = false;

    }

    [Tooltip("The wheels of the car.")]
    public Wheel[] wheels;

    [Tooltip("Speed the car keeps, in km/h.")]
    public float cruiseSpeed = 50f;

    [Tooltip("Torque at each driven wheel at full throttle, in Nm.")]
    public float maximumMotorTorque = 800f;

    [Tooltip("Torque at each wheel at full brake, in Nm.")]
    public float maximumBrakeTorque = 3000f;

    [Tooltip("Steer angle at full steer, in degrees.")]
    public float maximumSteerAngle = 35f;

    [Tooltip("Brake when something is this close ahead, in meters.")]
    public float brakeDistance = 15f;

    [Tooltip("The body renderer that shows the body color.")]
    public Renderer bodyRenderer;

    [Tooltip("Body colors to pick from.")]
    public Color[] bodyColors = new Color[] { Color.white, Color.red, new Color(0.1f, 0.1f, 0.1f, 1f), new Color(0.2f, 0.3f, 0.8f, 1f), new Color(0.5f, 0.5f, 0.5f, 1f) };

    [Tooltip("The headlights, on at night.")]
    public Light[] headlights;

    /// <summary>
    /// Night: the headlights are on.
    /// </summary>
    public bool isNight = false;

    /// <summary>
    /// The body color that the network sends to other players.
    /// </summary>
    public Color syncedBodyColor = Color.white;

    public float throttleInput { get; set; }

    public float brakeInput { get; set; }

    public float steerInput { get; set; }

    private Rigidbody rigid;

    /// <summary>
    /// The car's rigidbody.
    /// </summary>
    public Rigidbody Rigid {

        get {

            if (rigid == null)
                rigid = GetComponent<Rigidbody>();

            return rigid;

        }

    }

    /// <summary>
    /// Speed along the car's forward axis, in km/h.
    /// </summary>
    public float speed {

        get {

            return Vector3.Dot(Rigid.linearVelocity, transform.forward) * 3.6f;

        }

    }

    private void Awake() {

        if (bodyColors != null && bodyColors.Length > 0)
            ApplyReceivedColor(bodyColors[Random.Range(0, bodyColors.Length)]);

    }

    private void FixedUpdate() {

        if (!IsRemoteCopy())
            DriveOn();

        foreach (Wheel wheel in wheels) {

            if (wheel.wheelCollider == null)
                continue;

            wheel.wheelCollider.motorTorque = wheel.isTraction ? throttleInput * maximumMotorTorque : 0f;
            wheel.wheelCollider.brakeTorque = brakeInput * maximumBrakeTorque;
            wheel.wheelCollider.steerAngle = wheel.isSteering ? steerInput * maximumSteerAngle : 0f;

        }

    }

    private void Update() {

        foreach (Wheel wheel in wheels) {

            if (wheel.wheelCollider == null || wheel.wheelModel == null)
                continue;

            wheel.wheelCollider.GetWorldPose(out Vector3 position, out Quaternion rotation);
            wheel.wheelModel.SetPositionAndRotation(position, rotation);

        }

        if (headlights != null) {

            foreach (Light headlight in headlights)
                headlight.intensity = isNight ? 1f : 0f;

        }

    }

    /// <summary>
    /// Throttle up to the cruise speed, brake for an obstacle ahead, keep the heading.
    /// </summary>
    private void DriveOn() {

        bool blocked = Physics.Raycast(transform.position + transform.up + transform.forward * 2.5f, transform.forward, brakeDistance, -1, QueryTriggerInteraction.Ignore);

        throttleInput = !blocked && speed < cruiseSpeed ? 1f : 0f;
        brakeInput = blocked ? 1f : 0f;
        steerInput = 0f;

    }

    /// <summary>
    /// True for the copy of a car that another player owns in a room.
    /// </summary>
    private bool IsRemoteCopy() {

        return PhotonNetwork.InRoom && TryGetComponent(out PhotonView view) && !view.IsMine;

    }

    /// <summary>
    /// Paints the body with a color, as the owner picked it.
    /// </summary>
    public void ApplyReceivedColor(Color color) {

        syncedBodyColor = color;

        if (bodyRenderer != null)
            bodyRenderer.material.color = color;

    }

}
