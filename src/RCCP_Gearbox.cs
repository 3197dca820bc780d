using UnityEngine;

/// <summary>
/// The gearbox of a vehicle: forward gear ratios, a reverse gear and the final drive. The automatic
/// transmissions shift up and down by engine RPM and select reverse when the brake is held at a
/// standstill (and forward again when the throttle is). OverrideGear lets a replay or other code
/// set the gear directly.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Gearbox : RCCP_Component {

    /// <summary>
    /// Kinds of transmission.
    /// </summary>
    public enum TransmissionType { Manual, Automatic, Automatic_DNRP }

    /// <summary>
    /// The kind of transmission. Manual does not shift by itself.
    /// </summary>
    [Tooltip("The kind of transmission. Manual does not shift by itself.")]
    public TransmissionType transmissionType = TransmissionType.Automatic;

    /// <summary>
    /// Which way the gearbox is set.
    /// </summary>
    [System.Serializable]
    public class CurrentGearState {

        /// <summary>
        /// Gearbox states.
        /// </summary>
        public enum GearState { InForwardGear, InReverseGear, Neutral, Park }

        /// <summary>
        /// The current state.
        /// </summary>
        public GearState gearState = GearState.InForwardGear;

    }

    /// <summary>
    /// The current state of the gearbox.
    /// </summary>
    public CurrentGearState currentGearState = new CurrentGearState();

    /// <summary>
    /// Ratios of the forward gears, first gear first.
    /// </summary>
    [Tooltip("Ratios of the forward gears, first gear first.")]
    public float[] gearRatios = new float[] { 4.35f, 2.5f, 1.66f, 1.23f, 1.0f, 0.85f };

    /// <summary>
    /// Current forward gear, zero-based.
    /// </summary>
    public int currentGear = 0;

    /// <summary>
    /// How far the gear is engaged, 0 (shifting) to 1 (in gear).
    /// </summary>
    public float gearInput = 1f;

    /// <summary>
    /// While true, the gear is set by OverrideGear and the gearbox does not shift by itself.
    /// </summary>
    public bool overrideGear = false;

    [Tooltip("Ratio of the reverse gear.")]
    [SerializeField] private float reverseGearRatio = 3.5f;

    [Tooltip("Final drive ratio of the differential.")]
    [SerializeField] private float finalDriveRatio = 3.6f;

    [Tooltip("Seconds a shift takes; no torque reaches the wheels meanwhile.")]
    [SerializeField] private float shiftingTime = 0.25f;

    [Tooltip("Share of the RPM range (idle to maximum) above which the automatic shifts up.")]
    [SerializeField, Range(0f, 1f)] private float shiftUpAt = 0.9f;

    [Tooltip("Share of the RPM range (idle to maximum) below which the automatic shifts down.")]
    [SerializeField, Range(0f, 1f)] private float shiftDownAt = 0.3f;

    private float shiftTimer = 0f;

    /// <summary>
    /// Signed ratio from engine to wheels for the current state, final drive included (0 in neutral or park).
    /// </summary>
    public float TotalRatio {

        get {

            switch (currentGearState.gearState) {

                case CurrentGearState.GearState.InForwardGear:
                    return gearRatios[Mathf.Clamp(currentGear, 0, gearRatios.Length - 1)] * finalDriveRatio;

                case CurrentGearState.GearState.InReverseGear:
                    return -reverseGearRatio * finalDriveRatio;

                default:
                    return 0f;

            }

        }

    }

    /// <summary>
    /// Sets the gear, its engagement and the state directly, and keeps the gearbox from shifting by itself.
    /// </summary>
    public void OverrideGear(int gear, float gearInput, CurrentGearState.GearState state) {

        overrideGear = true;
        currentGear = Mathf.Clamp(gear, 0, gearRatios.Length - 1);
        this.gearInput = Mathf.Clamp01(gearInput);
        currentGearState.gearState = state;
        shiftTimer = 0f;

    }

    /// <summary>
    /// Lets the gearbox shift by itself again.
    /// </summary>
    public void DisableOverride() {

        overrideGear = false;
        shiftTimer = 0f;
        gearInput = 1f;

    }

    /// <summary>
    /// Steps the automatic shifting.
    /// </summary>
    /// <param name="engineRPM">Current engine RPM.</param>
    /// <param name="minRPM">Idle RPM.</param>
    /// <param name="maxRPM">Maximum RPM.</param>
    /// <param name="throttle">The player's throttle, 0 to 1.</param>
    /// <param name="brake">The player's brake, 0 to 1.</param>
    /// <param name="speed">Signed speed along the vehicle's forward, in km/h.</param>
    /// <param name="dt">Step length in seconds.</param>
    public void Step(float engineRPM, float minRPM, float maxRPM, float throttle, float brake, float speed, float dt) {

        if (overrideGear)
            return;

        if (shiftTimer > 0f) {

            shiftTimer -= dt;
            gearInput = shiftTimer > 0f ? 0f : 1f;
            return;

        }

        gearInput = 1f;

        if (transmissionType == TransmissionType.Manual)
            return;

        CurrentGearState.GearState state = currentGearState.gearState;
        bool standstill = Mathf.Abs(speed) < 2f;

        if (state == CurrentGearState.GearState.InForwardGear) {

            if (standstill && brake > 0.1f && throttle < 0.1f) {

                Shift(0, CurrentGearState.GearState.InReverseGear);
                return;

            }

            float range = maxRPM - minRPM;

            if (currentGear < gearRatios.Length - 1 && throttle > 0.1f && engineRPM > minRPM + range * shiftUpAt)
                Shift(currentGear + 1, state);
            else if (currentGear > 0 && engineRPM < minRPM + range * shiftDownAt)
                Shift(currentGear - 1, state);

        } else if (state == CurrentGearState.GearState.InReverseGear) {

            if (standstill && throttle > 0.1f && brake < 0.1f)
                Shift(0, CurrentGearState.GearState.InForwardGear);

        } else if (throttle > 0.1f) {

            Shift(0, CurrentGearState.GearState.InForwardGear);

        }

    }

    private void Shift(int gear, CurrentGearState.GearState state) {

        currentGear = gear;
        currentGearState.gearState = state;
        shiftTimer = shiftingTime;
        gearInput = 0f;

    }

}
