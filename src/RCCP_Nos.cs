using UnityEngine;

/// <summary>
/// Nitrous of a vehicle. While the nitrous input and the throttle are held and the timer lasts,
/// the engine's torque is boosted and the timer runs down; after a pause it refills.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Nos : RCCP_Component {

    /// <summary>
    /// Seconds of nitrous left.
    /// </summary>
    [Tooltip("Seconds of nitrous left.")]
    public float timer = 3f;

    /// <summary>
    /// Seconds of nitrous in a full bottle.
    /// </summary>
    [Tooltip("Seconds of nitrous in a full bottle.")]
    public float durationTime = 3f;

    /// <summary>
    /// Seconds after use before the bottle starts to refill.
    /// </summary>
    [Tooltip("Seconds after use before the bottle starts to refill.")]
    public float regenerateTime = 2f;

    /// <summary>
    /// Seconds of nitrous refilled per second.
    /// </summary>
    [Tooltip("Seconds of nitrous refilled per second.")]
    public float regenerateRate = 1f;

    [Tooltip("Torque multiplier while the nitrous is in use.")]
    [SerializeField] private float torqueMultiplier = 1.5f;

    private float regenerateTimer = 0f;

    /// <summary>
    /// How full the bottle is, 0 to 1.
    /// </summary>
    public float amount {

        get {

            return durationTime > 0f ? Mathf.Clamp01(timer / durationTime) : 0f;

        }

    }

    /// <summary>
    /// Is the nitrous in use in this physics step?
    /// </summary>
    public bool NosInUse { get; private set; }

    /// <summary>
    /// Torque multiplier for the engine: boosted while in use, else 1.
    /// </summary>
    public float TorqueMultiplier {

        get {

            return NosInUse ? torqueMultiplier : 1f;

        }

    }

    private void FixedUpdate() {

        RCCP_CarController car = CarController;
        float dt = Time.fixedDeltaTime;

        NosInUse = car != null && car.nosInput_V > 0.5f && car.throttleInput_V > 0.5f && timer > 0f && car.Engine != null && car.Engine.engineRunning;

        if (NosInUse) {

            timer = Mathf.Max(0f, timer - dt);
            regenerateTimer = 0f;

        } else {

            regenerateTimer += dt;

            if (regenerateTimer >= regenerateTime)
                timer = Mathf.Min(durationTime, timer + regenerateRate * dt);

        }

    }

}
