using UnityEngine;

/// <summary>
/// The engine of a vehicle. Its RPM follows the throttle when free and the driven wheels through the
/// gearbox when in gear; it produces torque from its torque curve, the throttle, the damage multiplier
/// and the nitrous boost. Above maximum RPM or maximum speed it cuts the torque.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Engine : RCCP_Component {

    /// <summary>
    /// Is the engine running? A stopped engine makes no torque and winds down to 0 RPM.
    /// </summary>
    [Tooltip("Is the engine running?")]
    public bool engineRunning = true;

    /// <summary>
    /// Current engine RPM.
    /// </summary>
    public float engineRPM = 0f;

    /// <summary>
    /// Idle RPM.
    /// </summary>
    [Tooltip("Idle RPM.")]
    public float minEngineRPM = 800f;

    /// <summary>
    /// Maximum RPM; the torque is cut at this RPM.
    /// </summary>
    [Tooltip("Maximum RPM; the torque is cut at this RPM.")]
    public float maxEngineRPM = 7000f;

    /// <summary>
    /// Peak torque of the engine in Nm.
    /// </summary>
    [Tooltip("Peak torque of the engine in Nm.")]
    public float maximumTorqueAsNM = 300f;

    /// <summary>
    /// Top speed in km/h; the torque is cut above it.
    /// </summary>
    [Tooltip("Top speed in km/h; the torque is cut above it.")]
    public float maximumSpeed = 240f;

    /// <summary>
    /// Multiplier on the produced torque set by the damage mechanics (1 = undamaged).
    /// </summary>
    public float damageTorqueMultiplier = 1f;

    /// <summary>
    /// Torque produced in the last physics step, in Nm.
    /// </summary>
    public float producedTorqueAsNM = 0f;

    [Tooltip("RPM of the peak torque.")]
    [SerializeField] private float peakTorqueRPM = 4500f;

    [Tooltip("How fast the RPM moves toward its target, in RPM per second.")]
    [SerializeField] private float rpmChangeRate = 10000f;

    [Tooltip("RPM that the slipping clutch holds while pulling away, above idle, at full throttle.")]
    [SerializeField] private float launchRPM = 1800f;

    /// <summary>
    /// Steps the engine: RPM toward its target and the torque it produces.
    /// </summary>
    /// <param name="throttle">Throttle, 0 to 1.</param>
    /// <param name="wheelDrivenRPM">RPM the driven wheels impose through the gears.</param>
    /// <param name="inGear">True when the gears connect the engine to the wheels.</param>
    /// <param name="absoluteSpeed">Vehicle speed in km/h.</param>
    /// <param name="boost">Torque multiplier from nitrous (1 = none).</param>
    /// <param name="dt">Step length in seconds.</param>
    public void Step(float throttle, float wheelDrivenRPM, bool inGear, float absoluteSpeed, float boost, float dt) {

        if (!engineRunning) {

            engineRPM = Mathf.MoveTowards(engineRPM, 0f, rpmChangeRate * 0.5f * dt);
            producedTorqueAsNM = 0f;
            return;

        }

        float targetRPM;

        if (inGear) {

            // The clutch slips while the wheels are too slow for the engine, holding the RPM up to pull away.
            float slipRPM = minEngineRPM + launchRPM * throttle;
            targetRPM = Mathf.Max(wheelDrivenRPM, slipRPM);

        } else {

            targetRPM = minEngineRPM + (maxEngineRPM - minEngineRPM) * throttle;

        }

        engineRPM = Mathf.MoveTowards(engineRPM, Mathf.Min(targetRPM, maxEngineRPM * 1.05f), rpmChangeRate * dt);

        bool limiter = engineRPM >= maxEngineRPM || absoluteSpeed >= maximumSpeed;

        if (limiter) {

            producedTorqueAsNM = 0f;
            return;

        }

        producedTorqueAsNM = TorqueCurve(engineRPM) * maximumTorqueAsNM * throttle * damageTorqueMultiplier * boost;

    }

    /// <summary>
    /// Share of the peak torque (0.3 to 1) at the given RPM: a broad hump around the peak torque RPM.
    /// </summary>
    private float TorqueCurve(float rpm) {

        float x = (rpm - peakTorqueRPM) / Mathf.Max(1f, peakTorqueRPM);

        return Mathf.Clamp(1f - 0.6f * x * x, 0.3f, 1f);

    }

}
