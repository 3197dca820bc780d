using UnityEngine;

/// <summary>
/// Reads the player's inputs for its vehicle: throttle (Up arrow or W), brake (Down arrow or S),
/// steering (Left/Right arrows or A/D, eased toward the pressed side) and handbrake (Space); or, while the
/// mobile controller is enabled in the settings and the scene has RCCP_MobileInputs, the on-screen controls.
/// Keys are read only while the vehicle is the player's, controllable and not under external control.
/// Inputs handed to OverrideInputs replace the readings until DisableOverrideInputs.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Input : RCCP_Component {

    /// <summary>
    /// While true, the readings come from the inputs given to OverrideInputs instead of the player.
    /// </summary>
    [Tooltip("Use the inputs given by OverrideInputs instead of the player's keys.")]
    public bool overridePlayerInputs = false;

    /// <summary>
    /// While true, the overridden inputs are the vehicle's final inputs and are used as they are;
    /// otherwise they are treated like the player's inputs and processed by the vehicle.
    /// </summary>
    [Tooltip("Overridden inputs are the vehicle's final inputs and skip the vehicle's input processing.")]
    public bool overrideExternalInputs = false;

    [Tooltip("How fast the steering moves toward the pressed side, in full turns (0 to 1) per second.")]
    [SerializeField] private float steeringSpeed = 3f;

    [Tooltip("How fast throttle and brake rise and fall, per second.")]
    [SerializeField] private float pedalSpeed = 10f;

    private readonly RCCP_Inputs playerInputs = new RCCP_Inputs();
    private RCCP_Inputs overriddenInputs;

    /// <summary>
    /// Throttle, 0 to 1.
    /// </summary>
    public float throttleInput { get { return Current.throttleInput; } }

    /// <summary>
    /// Brake, 0 to 1.
    /// </summary>
    public float brakeInput { get { return Current.brakeInput; } }

    /// <summary>
    /// Steering, -1 (left) to 1 (right).
    /// </summary>
    public float steerInput { get { return Current.steerInput; } }

    /// <summary>
    /// Handbrake, 0 to 1.
    /// </summary>
    public float handbrakeInput { get { return Current.handbrakeInput; } }

    /// <summary>
    /// Clutch, 0 (engaged) to 1 (pressed).
    /// </summary>
    public float clutchInput { get { return Current.clutchInput; } }

    /// <summary>
    /// Nitrous, 0 to 1.
    /// </summary>
    public float nosInput { get { return Current.nosInput; } }

    private RCCP_Inputs Current {

        get {

            if (overridePlayerInputs && overriddenInputs != null)
                return overriddenInputs;

            return playerInputs;

        }

    }

    /// <summary>
    /// Drives the vehicle with the given inputs until DisableOverrideInputs is called.
    /// </summary>
    public void OverrideInputs(RCCP_Inputs newInputs) {

        if (newInputs == null)
            return;

        if (overriddenInputs == null)
            overriddenInputs = new RCCP_Inputs();

        overriddenInputs.throttleInput = newInputs.throttleInput;
        overriddenInputs.brakeInput = newInputs.brakeInput;
        overriddenInputs.steerInput = newInputs.steerInput;
        overriddenInputs.handbrakeInput = newInputs.handbrakeInput;
        overriddenInputs.clutchInput = newInputs.clutchInput;
        overriddenInputs.nosInput = newInputs.nosInput;

        overridePlayerInputs = true;

    }

    /// <summary>
    /// Gives the vehicle back to the player's inputs.
    /// </summary>
    public void DisableOverrideInputs() {

        overridePlayerInputs = false;
        overrideExternalInputs = false;
        overriddenInputs = null;

    }

    private void Update() {

        float throttle = 0f;
        float brake = 0f;
        float steer = 0f;
        float handbrake = 0f;

        if (ReadsPlayer()) {

            throttle = Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W) ? 1f : 0f;
            brake = Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S) ? 1f : 0f;

            if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D))
                steer += 1f;

            if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A))
                steer -= 1f;

            handbrake = Input.GetKey(KeyCode.Space) ? 1f : 0f;

            // With the mobile controller enabled, the on-screen controls drive instead of the keys.
            // They ease their own values, so they are taken as they are.
            RCCP_Settings settings = RCCP_Settings.Instance;
            RCCP_MobileInputs mobileInputs = settings && settings.mobileControllerEnabled ? RCCP_MobileInputs.Instance : null;

            if (mobileInputs && mobileInputs.isActiveAndEnabled) {

                playerInputs.throttleInput = mobileInputs.throttleInput;
                playerInputs.brakeInput = mobileInputs.brakeInput;
                playerInputs.steerInput = mobileInputs.steerInput;
                playerInputs.handbrakeInput = mobileInputs.ebrakeInput;
                playerInputs.clutchInput = 0f;
                playerInputs.nosInput = mobileInputs.nosInput;
                return;

            }

        }

        float dt = Time.deltaTime;

        playerInputs.throttleInput = Mathf.MoveTowards(playerInputs.throttleInput, throttle, pedalSpeed * dt);
        playerInputs.brakeInput = Mathf.MoveTowards(playerInputs.brakeInput, brake, pedalSpeed * dt);
        playerInputs.steerInput = Mathf.MoveTowards(playerInputs.steerInput, steer, steeringSpeed * dt);
        playerInputs.handbrakeInput = handbrake;
        playerInputs.clutchInput = 0f;
        playerInputs.nosInput = 0f;

    }

    /// <summary>
    /// The keys drive this vehicle only when it is the player's, controllable and not under external control.
    /// </summary>
    private bool ReadsPlayer() {

        RCCP_CarController car = CarController;

        if (car == null || !car.canControl || car.externalControl)
            return false;

        return RCCP_SceneManager.Instance.activePlayerVehicle == car;

    }

}
