/*
 * Turns the vehicle's own damage into driving effects on every physics step: lost and overheating
 * engine torque, steering pull from bent wheels, slow tire leaks with drag, and an engine fire
 * that can stall the car. FixedUpdate fetches the damage component, warns once about settings that
 * leave features inert, and reads engine-zone health a single time. It hands that value to the
 * engine and fire updaters, while the steering and deflation updaters read per-wheel displacement.
 * The fire timers and the engine-kill flag are shared by UpdateFire, KillEngine and
 * RestartEngineIfKilled. Repair events and disabling reset them, and the engine is restarted only
 * when this component was the one that stopped it.
 */
using System;
using UnityEngine;

/// <summary>
/// Damage consequences for your own vehicle. Engine damage (heat + overheating),
/// steering misalignment from wheel collision damage, staged tire deflation, and fire
/// that can kill the engine.
/// Requires RCCP_Damage on the vehicle — trackZoneHealth decides whether you see
/// zone-driven engine heat and fire (with it off, those two stay inert) while
/// misalignment and deflation work either way. Engine state is restored when the
/// vehicle is repaired.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/Addons/RCCP Damage Mechanics")]
[DisallowMultipleComponent]
[DefaultExecutionOrder(-8)]
public class RCCP_DamageMechanics : RCCP_Component {

    #region Engine Damage
    /// <summary>
    /// When off, UpdateEngineDamage rewrites the multiplier to 1 and heat to 0 on every step, so no
    /// earlier damage value stays behind.
    /// </summary>
    [Tooltip("Reduce engine torque as the engine zone takes damage.")]
    public bool engineDamage = true;

    /// <summary>
    /// The curve reads raw zone health, and its result is scaled by the heat fade and then clamped
    /// to 0-1, so Y values above 1 cannot add torque.
    /// </summary>
    [Tooltip("Engine torque multiplier over engine-zone health. X = health (0-1), Y = multiplier. Default: full power at health 1, 40% at health 0.")]
    public AnimationCurve healthToTorqueCurve = AnimationCurve.Linear(0f, 0.4f, 1f, 1f);

    /// <summary>
    /// The comparison is a strict less-than, so at exactly this health the radiator counts as
    /// intact and heat falls.
    /// </summary>
    [Tooltip("Engine-zone health (0-1) below which the radiator is damaged and heat starts building.")]
    [Range(0f, 1f)] public float overheatHealthThreshold = 0.5f;
    /// <summary>
    /// Each step adds fixedDeltaTime * rate / buildTime. With rate 1 and 60 s, a 0.02 s step adds
    /// about 0.00033, which reaches 1 after 60 s. The Min(1) keeps the divisor nonzero.
    /// </summary>
    [Tooltip("Seconds of driving with a damaged radiator until heat reaches maximum, measured at the reference RPM (where the RPM curve below reads 1). Heat only builds while the engine is running."), Min(1f)]
    public float overheatBuildTime = 60f;
    /// <summary>
    /// Negative Y values are clamped to zero, so the curve can slow heating but never cool. At the
    /// default Y of 2 near redline, heat maxes out in 30 s instead of 60.
    /// </summary>
    [Tooltip("Heat build rate over normalized engine RPM. X = (rpm - idle) / (redline - idle), Y = multiplier on the heat RATE — so a higher Y means faster heating, i.e. LESS time to overheat than Overheat Build Time. An idling engine barely heats; a revving one heats fastest.")]
    public AnimationCurve rpmToHeatRateCurve = new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(0.5f, 1f), new Keyframe(1f, 2f));
    /// <summary>
    /// Cooling is linear and ignores RPM: full heat clears in 45 s, and a heat of 0.5 clears in
    /// 22.5 s.
    /// </summary>
    [Tooltip("Seconds to shed all radiator heat while the engine is off or the radiator is intact again."), Min(1f)]
    public float overheatCoolTime = 45f;
    /// <summary>
    /// Example: a curve value of 1 at full heat with 0.3 fade gives 1 * (1 - 0.3) = 0.7.
    /// </summary>
    [Tooltip("Additional torque fade at maximum heat (0.3 = up to 30% further power loss)."), Range(0f, 1f)]
    public float overheatTorqueFade = 0.3f;

    /// <summary>Current radiator heat (0-1).</summary>
    public float EngineHeat01 { get; private set; }
    #endregion

    #region Steering Misalignment
    [Tooltip("Bend steering alignment (toe error) as wheels take collision damage — the car pulls to one side."), Space]
    public bool steeringMisalignment = true;

    /// <summary>
    /// The final bias is the curve fraction times this value, signed by the wheel's sideways
    /// displacement.
    /// </summary>
    [Tooltip("Maximum toe error in degrees at full wheel displacement."), Range(0f, 10f)]
    public float maxToeError = 3f;

    /// <summary>
    /// X is clamped to 0-1 before evaluation, so displacement beyond maximumDamage reads as 1.
    /// </summary>
    [Tooltip("Toe error over normalized wheel displacement. X = offset / RCCP_Damage.maximumDamage (0-1), Y = fraction of Max Toe Error.")]
    public AnimationCurve offsetToToeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    #endregion

    #region Staged Deflation
    [Tooltip("Heavily damaged wheels develop a slow leak instead of staying magically inflated."), Space]
    public bool stagedDeflation = true;

    /// <summary>
    /// Triggering also requires an offset above zero, so a threshold of 0 does not leak undamaged
    /// wheels.
    /// </summary>
    [Tooltip("Wheel displacement (as a fraction of RCCP_Damage.maximumDamage) that triggers a slow leak."), Range(0f, 1f)]
    public float leakThreshold = 0.5f;

    /// <summary>
    /// This value is passed to Deflate only on the step the wheel first crosses the threshold.
    /// </summary>
    [Tooltip("Seconds for a slow leak to fully deflate the tire."), Min(0f)]
    public float slowLeakDuration = 10f;

    /// <summary>
    /// Written to every wheel on each step while deflation is on, whether or not that wheel is
    /// deflated, and zeroed when the feature is off.
    /// </summary>
    [Tooltip("Per-revolution visual wobble amplitude (degrees) on deflated wheel models."), Range(0f, 10f)]
    public float wobbleAmplitude = 1.5f;

    /// <summary>
    /// Example: deflationT 0.5 at 2.5 km/h gives a scale of 0.5, so 50 * 0.5 * 0.5 = 12.5 Nm.
    /// </summary>
    [Tooltip("Rolling drag (Nm) on a deflated wheel — pulls the car toward the flat tire. Scaled by deflation progress and faded out below ~5 km/h, so a flat never pins the car at a standstill."), Min(0f)]
    public float deflatedBrakeDrag = 50f;
    #endregion

    #region Fire
    [Tooltip("Critical engine-zone damage ignites a fire that kills the engine unless repaired."), Space]
    public bool fireDamage = true;

    /// <summary>
    /// Ignition also needs health below 1, so setting this to 1 still leaves an undamaged zone
    /// unlit.
    /// </summary>
    [Tooltip("Engine-zone health (0-1) at or below which the fire can ignite."), Range(0f, 1f)]
    public float fireHealthThreshold = 0.15f;

    /// <summary>
    /// The timer resets whenever health rises above the threshold before it elapses, so the delay
    /// must be spent continuously in critical health.
    /// </summary>
    [Tooltip("Seconds of critical damage before the fire actually ignites."), Min(0f)]
    public float fireIgnitionDelay = 3f;

    /// <summary>
    /// Divides the burn timer to give FireIntensity01. Min(1) keeps it nonzero.
    /// </summary>
    [Tooltip("Seconds of burning until the engine dies (repair extinguishes and restores)."), Min(1f)]
    public float fireToEngineDeathTime = 20f;

    /// <summary>
    /// The code extinguishes above the larger of the two thresholds, so a value below Fire Health
    /// Threshold leaves no band at all.
    /// </summary>
    [Tooltip("Engine-zone health (0-1) the fire must be pulled back above before it self-extinguishes. Must sit above Fire Health Threshold — the gap is the hysteresis band that stops a fire flickering on and off at the ignition point. A full repair always extinguishes regardless of this value."), Range(0f, 1f)]
    public float fireExtinguishHealthThreshold = 0.35f;

    /// <summary>Whether the fire is currently burning.</summary>
    public bool IsOnFire { get; private set; }
    /// <summary>Burn intensity (0-1): fire timer over the engine-death time.</summary>
    public float FireIntensity01 { get; private set; }
    #endregion

    /// <summary>
    /// Read once per physics step through GetZoneHealth, and that same value feeds both engine
    /// damage and fire.
    /// </summary>
    [Tooltip("Which damage zone hosts the engine. Front for most vehicles; Rear for rear-engine layouts.")]
    public RCCP_DamageZone engineZone;

    /// <summary>
    /// Each detach handler acts only when the event names this vehicle and an AeroDynamics
    /// component exists.
    /// </summary>
    [Tooltip("Call RCCP_AeroDynamics.RecomputeInertia() when a part or wheel detaches (V2.53 frozen-tensor contract).")]
    [Space]
    public bool recomputeInertiaOnDetach = false;

    // internal state
    private float fireIgnitionTimer, fireTimer;
    /// <summary>
    /// fireDeathApplied stops KillEngine from being called again on each later step.
    /// engineKilledByFire limits restarts to an engine this component stopped.
    /// </summary>
    private bool fireDeathApplied, engineKilledByFire;
    /// <summary>
    /// These are one-shot warning latches. warnedNoDamage clears once a damage component is found,
    /// so a component that later disappears is reported again.
    /// </summary>
    private bool warnedNoDamage, warnedNoZoneTracking, warnedNoMaximumDamage;
    /// <summary>
    /// One flag per wheel index, set while a wheel stays past the leak threshold, so each crossing
    /// calls Deflate once.
    /// </summary>
    private bool[] leakTriggered;

    /// <summary>
    /// The events are static and shared by all vehicles, so each handler first compares the vehicle
    /// argument with its own CarController.
    /// </summary>
    public override void OnEnable() {
        base.OnEnable();
        RCCP_Events.OnRCCPRepaired += OnVehicleRepaired;
        RCCP_Events.OnRCCPPartDetached += OnPartDetached;
        RCCP_Events.OnRCCPWheelDetached += OnWheelDetached;
    }

    public override void OnDisable() {
        base.OnDisable();
        RCCP_Events.OnRCCPRepaired -= OnVehicleRepaired;
        RCCP_Events.OnRCCPPartDetached -= OnPartDetached;
        RCCP_Events.OnRCCPWheelDetached -= OnWheelDetached;

        // Runs after unsubscribing, so a disabled component leaves torque, steer bias and wobble
        // neutral and undoes its own fire kill.
        NeutralizeHooks();
    }

    /// <summary>Restore the vehicle to undamaged hook values: engine torque full, wheels straight and round, no fire, engine restarted.</summary>
    private void NeutralizeHooks() {
        IsOnFire = false;
        FireIntensity01 = 0f;
        EngineHeat01 = 0f;
        fireIgnitionTimer = 0f;
        fireTimer = 0f;
        // With the flags cleared, a wheel still past the threshold gets Deflate called again once
        // updates resume.
        if (leakTriggered != null) Array.Clear(leakTriggered, 0, leakTriggered.Length);

        // Placed before the CarController check because RestartEngineIfKilled has its own null
        // guard and must always clear fireDeathApplied.
        RestartEngineIfKilled();

        if (CarController == null) return;

        if (CarController.Engine != null) CarController.Engine.damageTorqueMultiplier = 1f;

        if (CarController.AllWheelColliders != null) {
            foreach (var c in CarController.AllWheelColliders) {
                if (c != null) {
                    c.damageSteerBias = 0f;
                    c.deflationWobble = 0f;
                }
            }
        }
    }

    private void FixedUpdate() {
        if (CarController == null) return;

        var damage = CarController.Damage;
        if (damage == null) {
            if (!warnedNoDamage) {
                warnedNoDamage = true;
                Debug.LogWarning("RCCP_DamageMechanics on '" + CarController.transform.name + "' needs an RCCP_Damage component (with Track Zone Health enabled) — idling.");
                // Hooks are neutralized only on the first warned step. Later steps return early
                // while the latch stays set.
                NeutralizeHooks();
            }
            return;
        }

        warnedNoDamage = false;

        if (!damage.trackZoneHealth && (engineDamage || fireDamage) && !warnedNoZoneTracking) {
            warnedNoZoneTracking = true;
            Debug.LogWarning("RCCP_DamageMechanics on '" + CarController.transform.name + "' has engine damage and/or fire enabled, but RCCP_Damage.trackZoneHealth is off — those two read zone health and will see a fully healthy engine zone. Steering misalignment and staged deflation are unaffected.");
        }

        if (damage.maximumDamage <= 0f && (steeringMisalignment || stagedDeflation) && !warnedNoMaximumDamage) {
            warnedNoMaximumDamage = true;
            Debug.LogWarning("RCCP_DamageMechanics on '" + CarController.transform.name + "' has steering misalignment and/or staged deflation enabled, but RCCP_Damage.maximumDamage is 0 — both normalize wheel displacement against it, so both stay inert. Set a positive maximumDamage (default 0.75) to use them.");
        }

        // A single read shared by UpdateEngineDamage and UpdateFire, so both judge the same health
        // within one step.
        float engineZoneHealth = damage.GetZoneHealth(engineZone);

        UpdateEngineDamage(engineZoneHealth);
        UpdateSteeringMisalignment(damage);
        UpdateStagedDeflation(damage);
        UpdateFire(engineZoneHealth);
    }

    // ============================================================
    //  ENGINE DAMAGE + OVERHEATING
    // ============================================================
    private void UpdateEngineDamage(float health) {
        var engine = CarController.Engine;
        if (engine == null) return;

        if (!engineDamage) {
            engine.damageTorqueMultiplier = 1f;
            EngineHeat01 = 0f;
            return;
        }

        // Overheating: a damaged radiator accumulates heat while the engine runs.
        if (engine.engineRunning && health < overheatHealthThreshold) {
            // Normalizes RPM between idle and redline, e.g. 3900 rpm on an 800-7000 range gives
            // 3100 / 6200 = 0.5, for a rate of 1. A non-positive range falls back to 0, the idle
            // rate.
            float rpmRange = engine.maxEngineRPM - engine.minEngineRPM;
            float normRPM = rpmRange > 0f ? Mathf.Clamp01((engine.engineRPM - engine.minEngineRPM) / rpmRange) : 0f;
            float rate = Mathf.Max(0f, rpmToHeatRateCurve.Evaluate(normRPM));
            EngineHeat01 = Mathf.Clamp01(EngineHeat01 + Time.fixedDeltaTime * rate / overheatBuildTime);
        } else {
            // Covers both an engine that is off and a radiator whose health is back at or above
            // the threshold.
            EngineHeat01 = Mathf.Clamp01(EngineHeat01 - Time.fixedDeltaTime / overheatCoolTime);
        }

        // Example: health 0 and heat 0.5 give 0.4 * (1 - 0.5 * 0.3) = 0.34.
        float torque = healthToTorqueCurve.Evaluate(health);
        torque *= 1f - EngineHeat01 * overheatTorqueFade;
        engine.damageTorqueMultiplier = Mathf.Clamp01(torque);
    }

    // ============================================================
    //  STEERING MISALIGNMENT
    // ============================================================
    private void UpdateSteeringMisalignment(RCCP_Damage damage) {
        var allWheels = CarController.AllWheelColliders;
        if (allWheels == null) return;

        float maxDamage = damage.maximumDamage;

        for (int i = 0; i < allWheels.Length; i++) {
            if (allWheels[i] == null) continue;

            // Checked per wheel, so disabling the feature or having no maximumDamage writes a zero
            // bias to every wheel.
            if (!steeringMisalignment || maxDamage <= 0f) {
                allWheels[i].damageSteerBias = 0f;
                continue;
            }

            float deviation = damage.GetWheelDamageOffset(i);
            float normalizedOffset = Mathf.Clamp01(deviation / maxDamage);
            float toeError = offsetToToeCurve.Evaluate(normalizedOffset) * maxToeError;

            // Signed displacement along vehicle X, damaged vs original wheel position, relative to the total displacement.
            float deviationSign;
            // Both snapshot arrays must cover this index. Otherwise the X delta is 0 and the bias
            // stays zero.
            bool haveSigns = damage.originalWheelData != null && damage.damagedWheelData != null
                             && i < damage.originalWheelData.Length && i < damage.damagedWheelData.Length;
            float deviationX = haveSigns ? damage.damagedWheelData[i].wheelPosition.x - damage.originalWheelData[i].wheelPosition.x : 0f;
            // The epsilon guard prevents dividing by a zero offset.
            if (deviation > Mathf.Epsilon) {
                // Example: offset 0.2 with maximumDamage 0.75 gives 0.267 * 3 = 0.8 degrees. An X
                // shift of -0.1 gives a sign of -0.5, so the bias is -0.4 degrees. The clamp keeps
                // the ratio within -1 to 1.
                deviationSign = Mathf.Clamp(deviationX / deviation, -1f, 1f);
            } else {
                // No displacement: no bias.
                deviationSign = 0f;
            }

            allWheels[i].damageSteerBias = toeError * deviationSign;
        }
    }

    // ============================================================
    //  STAGED DEFLATION
    // ============================================================
    private void UpdateStagedDeflation(RCCP_Damage damage) {
        var allWheels = CarController.AllWheelColliders;
        if (allWheels == null) return;

        float maxDamage = damage.maximumDamage;

        // Reallocated when the wheel count changes, which drops all earlier leak flags.
        if (leakTriggered == null || leakTriggered.Length != allWheels.Length)
            leakTriggered = new bool[allWheels.Length];

        // Fade the drag out near a stop — 1 at >= 5 km/h, 0 at a standstill.
        float dragScale = Mathf.Clamp01(CarController.absoluteSpeed / 5f);

        for (int i = 0; i < allWheels.Length; i++) {
            if (allWheels[i] == null) continue;

            allWheels[i].deflationWobble = stagedDeflation ? wobbleAmplitude : 0f;

            if (!stagedDeflation) {
                leakTriggered[i] = false;
                continue;
            }

            float normalizedOffset = maxDamage > 0f ? Mathf.Clamp01(damage.GetWheelDamageOffset(i) / maxDamage) : 0f;

            // The flag clears once a wheel drops back below the threshold, so a later crossing
            // calls Deflate again.
            if (normalizedOffset > 0f && normalizedOffset >= leakThreshold) {
                if (!leakTriggered[i]) {
                    leakTriggered[i] = true;
                    allWheels[i].Deflate(slowLeakDuration);
                }
            } else {
                leakTriggered[i] = false;
            }

            // Drag is reapplied on every physics step, scaled by the wheel's own deflation
            // progress.
            if (allWheels[i].deflated && deflatedBrakeDrag > 0f && dragScale > 0f)
                allWheels[i].AddBrakeTorque(deflatedBrakeDrag * allWheels[i].deflationT * dragScale);
        }
    }

    // ============================================================
    //  FIRE (engine death)
    // ============================================================
    private void UpdateFire(float engineZoneHealth) {
        if (!fireDamage) {
            IsOnFire = false;
            FireIntensity01 = 0f;
            fireIgnitionTimer = 0f;
            fireTimer = 0f;
            RestartEngineIfKilled();
            return;
        }

        // The ignition branch returns, so the step that lights the fire does not advance
        // fireTimer.
        if (!IsOnFire) {
            if (engineZoneHealth < 1f && engineZoneHealth <= fireHealthThreshold) {
                fireIgnitionTimer += Time.fixedDeltaTime;
                if (fireIgnitionTimer >= fireIgnitionDelay) {
                    IsOnFire = true;
                    fireTimer = 0f;
                    // Raised once per ignition, because IsOnFire blocks this branch until the fire
                    // is extinguished.
                    RCCP_Events.Event_OnRCCPCaughtFire(CarController);
                }
            } else {
                fireIgnitionTimer = 0f;
            }
            return;
        }

        // Burning: extinguish only once health is back above the higher of the two thresholds, so the fire
        // doesn't flicker on and off around a single shared threshold.
        if (engineZoneHealth > Mathf.Max(fireHealthThreshold, fireExtinguishHealthThreshold)) {
            IsOnFire = false;
            FireIntensity01 = 0f;
            fireIgnitionTimer = 0f;
            fireTimer = 0f;
            RestartEngineIfKilled();
            return;
        }

        // The timer keeps counting after the engine dies, and intensity holds at 1.
        fireTimer += Time.fixedDeltaTime;
        FireIntensity01 = Mathf.Clamp01(fireTimer / fireToEngineDeathTime);
        // KillEngine returns false for an engine that is already off, so the kill is retried on
        // each step until a running engine is actually stopped.
        if (!fireDeathApplied && fireTimer >= fireToEngineDeathTime)
            fireDeathApplied = KillEngine();
    }

    /// <summary>
    /// Kill the engine once a fire has burned long enough. No-op when the engine is already off.
    /// </summary>
    private bool KillEngine() {
        if (CarController == null) return false;
        // A missing Engine does not block the kill; only an engine reported as not running does.
        if (CarController.Engine != null && !CarController.Engine.engineRunning) return false;

        engineKilledByFire = true;
        CarController.KillEngine();
        return true;
    }

    private void RestartEngineIfKilled() {
        // Cleared unconditionally so a fire that reignites later can stall the engine again.
        fireDeathApplied = false;
        if (!engineKilledByFire) return;

        engineKilledByFire = false;
        if (CarController != null) CarController.StartEngine();
    }

    /// <summary>
    /// Only engine and fire state are reset here. Steering bias and leak flags are recomputed from
    /// wheel offsets on the next step.
    /// </summary>
    private void OnVehicleRepaired(RCCP_CarController repairedVehicle) {
        if (repairedVehicle != CarController) return;

        EngineHeat01 = 0f;
        IsOnFire = false;
        FireIntensity01 = 0f;
        fireIgnitionTimer = 0f;
        fireTimer = 0f;

        if (CarController.Engine != null) CarController.Engine.damageTorqueMultiplier = 1f;
        RestartEngineIfKilled();
    }

    private void OnPartDetached(RCCP_CarController vehicle, RCCP_DetachablePart part) {
        if (vehicle != CarController || !recomputeInertiaOnDetach) return;
        if (CarController.AeroDynamics != null) CarController.AeroDynamics.RecomputeInertia();
    }

    /// <summary>
    /// Same behaviour as the part handler, but triggered by a detached wheel.
    /// </summary>
    private void OnWheelDetached(RCCP_CarController vehicle, RCCP_WheelCollider wheel) {
        if (vehicle != CarController || !recomputeInertiaOnDetach) return;
        if (CarController.AeroDynamics != null) CarController.AeroDynamics.RecomputeInertia();
    }
}
