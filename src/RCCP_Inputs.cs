/// <summary>
/// A set of vehicle inputs, handed to RCCP_Input.OverrideInputs to drive a vehicle from code.
/// </summary>
[System.Serializable]
public class RCCP_Inputs {

    /// <summary>
    /// Throttle, 0 to 1.
    /// </summary>
    public float throttleInput = 0f;

    /// <summary>
    /// Brake, 0 to 1.
    /// </summary>
    public float brakeInput = 0f;

    /// <summary>
    /// Steering, -1 (left) to 1 (right).
    /// </summary>
    public float steerInput = 0f;

    /// <summary>
    /// Handbrake, 0 to 1.
    /// </summary>
    public float handbrakeInput = 0f;

    /// <summary>
    /// Clutch, 0 (engaged) to 1 (pressed).
    /// </summary>
    public float clutchInput = 0f;

    /// <summary>
    /// Nitrous, 0 to 1.
    /// </summary>
    public float nosInput = 0f;

}
