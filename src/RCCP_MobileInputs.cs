using UnityEngine;

/// <summary>
/// The on-screen controls' input. While the mobile controller is enabled in the settings it shows the
/// mobile canvas and reads its controls every frame: gas, brake, handbrake and nitrous buttons, and the
/// steering of the chosen scheme (left/right buttons, device tilt, steering wheel or joystick; only that
/// scheme's controls are shown). The player's vehicle reads the results from here. While the mobile
/// controller is disabled the canvas is hidden and every input is zero.
/// </summary>
public class RCCP_MobileInputs : RCCP_UIComponent {

    private static RCCP_MobileInputs instance;

    /// <summary>
    /// The mobile inputs in the scene, or null when there are none.
    /// </summary>
    public static RCCP_MobileInputs Instance {

        get {

            if (instance == null)
                instance = FindAnyObjectByType<RCCP_MobileInputs>(FindObjectsInactive.Include);

            return instance;

        }

    }

    [Tooltip("The canvas holding the on-screen controls, shown only while the mobile controller is enabled. Not the object carrying this component.")]
    public GameObject mobileCanvas;

    [Tooltip("Gas pedal button.")]
    public RCCP_UIController gas;

    [Tooltip("Brake pedal button.")]
    public RCCP_UIController brake;

    [Tooltip("Steer left button (touch screen scheme).")]
    public RCCP_UIController left;

    [Tooltip("Steer right button (touch screen scheme).")]
    public RCCP_UIController right;

    [Tooltip("Handbrake button.")]
    public RCCP_UIController handbrake;

    [Tooltip("Nitrous button.")]
    public RCCP_UIController nos;

    [Tooltip("Steering wheel (steering wheel scheme).")]
    public RCCP_UI_SteeringWheelController steeringWheel;

    [Tooltip("Joystick (joystick scheme): sideways steers, up adds gas, down adds brake.")]
    public RCCP_UI_Joystick joystick;

    [Tooltip("Steering per g of sideways device tilt (tilt scheme).")]
    [Min(0f)] public float gyroSensitivity = 2f;

    /// <summary>
    /// Throttle, 0 to 1.
    /// </summary>
    public float throttleInput;

    /// <summary>
    /// Steering, -1 (left) to 1 (right).
    /// </summary>
    public float steerInput;

    /// <summary>
    /// Brake, 0 to 1.
    /// </summary>
    public float brakeInput;

    /// <summary>
    /// Handbrake, 0 to 1.
    /// </summary>
    public float ebrakeInput;

    /// <summary>
    /// Nitrous, 0 to 1.
    /// </summary>
    public float nosInput;

    private void Update() {

        bool enabledInSettings = RCCPSettings && RCCPSettings.mobileControllerEnabled;

        if (mobileCanvas && mobileCanvas.activeSelf != enabledInSettings)
            mobileCanvas.SetActive(enabledInSettings);

        if (!enabledInSettings) {

            ResetInputs();
            return;

        }

        RCCP_Settings.MobileController scheme = RCCPSettings.mobileController;

        // Only the steering controls of the chosen scheme are shown; the layout editor shows the same ones.
        SetShown(left, scheme == RCCP_Settings.MobileController.TouchScreen);
        SetShown(right, scheme == RCCP_Settings.MobileController.TouchScreen);
        SetShown(steeringWheel, scheme == RCCP_Settings.MobileController.SteeringWheel);
        SetShown(joystick, scheme == RCCP_Settings.MobileController.Joystick);

        throttleInput = Read(gas);
        brakeInput = Read(brake);
        ebrakeInput = Read(handbrake);
        nosInput = Read(nos);

        switch (scheme) {

            case RCCP_Settings.MobileController.TouchScreen:
                steerInput = Read(right) - Read(left);
                break;

            case RCCP_Settings.MobileController.Gyro:
                steerInput = Mathf.Clamp(Input.acceleration.x * gyroSensitivity, -1f, 1f);
                break;

            case RCCP_Settings.MobileController.SteeringWheel:
                steerInput = steeringWheel && steeringWheel.isActiveAndEnabled ? steeringWheel.input : 0f;
                break;

            case RCCP_Settings.MobileController.Joystick:

                if (joystick && joystick.isActiveAndEnabled) {

                    steerInput = joystick.inputHorizontal;
                    throttleInput = Mathf.Max(throttleInput, joystick.inputVertical);
                    brakeInput = Mathf.Max(brakeInput, -joystick.inputVertical);

                } else {

                    steerInput = 0f;

                }

                break;

        }

    }

    private void OnDisable() {

        ResetInputs();

    }

    private void ResetInputs() {

        throttleInput = 0f;
        steerInput = 0f;
        brakeInput = 0f;
        ebrakeInput = 0f;
        nosInput = 0f;

    }

    private static float Read(RCCP_UIController button) {

        return button && button.isActiveAndEnabled ? button.input : 0f;

    }

    private static void SetShown(Component control, bool shown) {

        if (control && control.gameObject.activeSelf != shown)
            control.gameObject.SetActive(shown);

    }

}
