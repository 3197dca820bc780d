using UnityEngine;

/// <summary>
/// Main controller of a vehicle, on its root with the Rigidbody. Finds the vehicle's parts under it
/// (engine, gearbox, axles, wheels, inputs, lights, stability, aerodynamics, add-ons, damage) and
/// runs them every physics step: reads the inputs, shifts, steps the engine, and hands drive, brake,
/// handbrake and steering to the axles' wheels. Exposes the vehicle's telemetry and inputs.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class RCCP_CarController : MonoBehaviour {

    /// <summary>
    /// May the player drive this vehicle?
    /// </summary>
    [Tooltip("May the player drive this vehicle?")]
    public bool canControl = true;

    /// <summary>
    /// Is the vehicle driven by something other than the player (AI, replay)? The player's keys are then ignored.
    /// </summary>
    [Tooltip("Is the vehicle driven by something other than the player (AI, replay)? The player's keys are then ignored.")]
    public bool externalControl = false;

    /// <summary>
    /// The vehicle's throttle after processing, 0 to 1.
    /// </summary>
    public float throttleInput_V = 0f;

    /// <summary>
    /// The vehicle's brake after processing, 0 to 1.
    /// </summary>
    public float brakeInput_V = 0f;

    /// <summary>
    /// The vehicle's steering after processing, -1 to 1.
    /// </summary>
    public float steerInput_V = 0f;

    /// <summary>
    /// The vehicle's handbrake after processing, 0 to 1.
    /// </summary>
    public float handbrakeInput_V = 0f;

    /// <summary>
    /// The vehicle's clutch after processing, 0 (engaged) to 1.
    /// </summary>
    public float clutchInput_V = 0f;

    /// <summary>
    /// The vehicle's nitrous after processing, 0 to 1.
    /// </summary>
    public float nosInput_V = 0f;

    /// <summary>
    /// The player's throttle as read, 0 to 1.
    /// </summary>
    public float throttleInput_P = 0f;

    /// <summary>
    /// The player's brake as read, 0 to 1.
    /// </summary>
    public float brakeInput_P = 0f;

    /// <summary>
    /// The player's steering as read, -1 to 1.
    /// </summary>
    public float steerInput_P = 0f;

    /// <summary>
    /// The player's handbrake as read, 0 to 1.
    /// </summary>
    public float handbrakeInput_P = 0f;

    /// <summary>
    /// The player's clutch as read, 0 to 1.
    /// </summary>
    public float clutchInput_P = 0f;

    /// <summary>
    /// The player's nitrous as read, 0 to 1.
    /// </summary>
    public float nosInput_P = 0f;

    [Tooltip("Share of the engine's peak torque that brakes the driven wheels when coasting in gear.")]
    [SerializeField, Range(0f, 0.5f)] private float engineBraking = 0.05f;

    private Rigidbody rigid;
    private RCCP_Engine engine;
    private RCCP_Gearbox gearbox;
    private RCCP_Axles axles;
    private RCCP_WheelCollider[] allWheelColliders;
    private RCCP_Input inputs;
    private RCCP_Lights lights;
    private RCCP_Stability stability;
    private RCCP_AeroDynamics aeroDynamics;
    private RCCP_OtherAddons otherAddonsManager;
    private RCCP_Damage damage;
    private RCCP_DamageMechanics damageMechanics;
    private RCCP_DeformationSolver deformationSolver;
    private RCCP_Customizer customizer;

    /// <summary>
    /// The vehicle's Rigidbody.
    /// </summary>
    public Rigidbody Rigid { get { if (rigid == null) rigid = GetComponent<Rigidbody>(); return rigid; } }

    /// <summary>
    /// The engine, or null.
    /// </summary>
    public RCCP_Engine Engine { get { if (engine == null) engine = GetComponentInChildren<RCCP_Engine>(true); return engine; } }

    /// <summary>
    /// The gearbox, or null.
    /// </summary>
    public RCCP_Gearbox Gearbox { get { if (gearbox == null) gearbox = GetComponentInChildren<RCCP_Gearbox>(true); return gearbox; } }

    /// <summary>
    /// The axles, or null.
    /// </summary>
    public RCCP_Axles Axles { get { if (axles == null) axles = GetComponentInChildren<RCCP_Axles>(true); return axles; } }

    /// <summary>
    /// The frontmost axle, or null.
    /// </summary>
    public RCCP_Axle FrontAxle { get { return Axles != null ? Axles.FrontAxle : null; } }

    /// <summary>
    /// Every wheel of the vehicle, in hierarchy order (front left, front right, rear left, rear right as built).
    /// </summary>
    public RCCP_WheelCollider[] AllWheelColliders {

        get {

            if (allWheelColliders == null || allWheelColliders.Length == 0)
                allWheelColliders = GetComponentsInChildren<RCCP_WheelCollider>(true);

            return allWheelColliders;

        }

    }

    /// <summary>
    /// The inputs, or null.
    /// </summary>
    public RCCP_Input Inputs { get { if (inputs == null) inputs = GetComponentInChildren<RCCP_Input>(true); return inputs; } }

    /// <summary>
    /// The lights, or null.
    /// </summary>
    public RCCP_Lights Lights { get { if (lights == null) lights = GetComponentInChildren<RCCP_Lights>(true); return lights; } }

    /// <summary>
    /// The driving aids, or null.
    /// </summary>
    public RCCP_Stability Stability { get { if (stability == null) stability = GetComponentInChildren<RCCP_Stability>(true); return stability; } }

    /// <summary>
    /// The aerodynamics, or null.
    /// </summary>
    public RCCP_AeroDynamics AeroDynamics { get { if (aeroDynamics == null) aeroDynamics = GetComponentInChildren<RCCP_AeroDynamics>(true); return aeroDynamics; } }

    /// <summary>
    /// The add-ons (fuel tank, nitrous), or null.
    /// </summary>
    public RCCP_OtherAddons OtherAddonsManager { get { if (otherAddonsManager == null) otherAddonsManager = GetComponentInChildren<RCCP_OtherAddons>(true); return otherAddonsManager; } }

    /// <summary>
    /// The damage, or null.
    /// </summary>
    public RCCP_Damage Damage { get { if (damage == null) damage = GetComponentInChildren<RCCP_Damage>(true); return damage; } }

    /// <summary>
    /// The damage mechanics, or null.
    /// </summary>
    public RCCP_DamageMechanics DamageMechanics { get { if (damageMechanics == null) damageMechanics = GetComponentInChildren<RCCP_DamageMechanics>(true); return damageMechanics; } }

    /// <summary>
    /// The soft-body deformation solver, or null.
    /// </summary>
    public RCCP_DeformationSolver DeformationSolver { get { if (deformationSolver == null) deformationSolver = GetComponentInChildren<RCCP_DeformationSolver>(true); return deformationSolver; } }

    /// <summary>
    /// The customizer (upgrades, decals, neon, siren, spoiler, wheels), or null.
    /// </summary>
    public RCCP_Customizer Customizer { get { if (customizer == null) customizer = GetComponentInChildren<RCCP_Customizer>(true); return customizer; } }

    /// <summary>
    /// Signed speed along the vehicle's forward, in km/h.
    /// </summary>
    public float speed { get { return Rigid != null ? Vector3.Dot(Rigid.linearVelocity, transform.forward) * 3.6f : 0f; } }

    /// <summary>
    /// Speed in km/h.
    /// </summary>
    public float absoluteSpeed { get { return Rigid != null ? Rigid.linearVelocity.magnitude * 3.6f : 0f; } }

    /// <summary>
    /// Engine RPM.
    /// </summary>
    public float engineRPM { get { return Engine != null ? Engine.engineRPM : 0f; } }

    /// <summary>
    /// Idle RPM of the engine.
    /// </summary>
    public float minEngineRPM { get { return Engine != null ? Engine.minEngineRPM : 0f; } }

    /// <summary>
    /// Maximum RPM of the engine.
    /// </summary>
    public float maxEngineRPM { get { return Engine != null ? Engine.maxEngineRPM : 0f; } }

    /// <summary>
    /// Torque the engine produced in the last physics step, in Nm.
    /// </summary>
    public float producedEngineTorque { get { return Engine != null ? Engine.producedTorqueAsNM : 0f; } }

    /// <summary>
    /// Current forward gear, zero-based.
    /// </summary>
    public int currentGear { get { return Gearbox != null ? Gearbox.currentGear : 0; } }

    /// <summary>
    /// 1 when the gearbox drives forward, -1 in reverse.
    /// </summary>
    public int direction { get { return Gearbox != null && Gearbox.currentGearState.gearState == RCCP_Gearbox.CurrentGearState.GearState.InReverseGear ? -1 : 1; } }

    /// <summary>
    /// Is the gearbox in neutral (or park)?
    /// </summary>
    public bool NGearNow {

        get {

            if (Gearbox == null)
                return false;

            RCCP_Gearbox.CurrentGearState.GearState state = Gearbox.currentGearState.gearState;

            return state == RCCP_Gearbox.CurrentGearState.GearState.Neutral || state == RCCP_Gearbox.CurrentGearState.GearState.Park;

        }

    }

    /// <summary>
    /// Is any wheel on the ground?
    /// </summary>
    public bool IsGrounded {

        get {

            RCCP_WheelCollider[] wheels = AllWheelColliders;

            for (int i = 0; i < wheels.Length; i++) {

                if (wheels[i] != null && wheels[i].IsGrounded)
                    return true;

            }

            return false;

        }

    }

    private void Awake() {

        rigid = GetComponent<Rigidbody>();
        engine = GetComponentInChildren<RCCP_Engine>(true);
        gearbox = GetComponentInChildren<RCCP_Gearbox>(true);
        axles = GetComponentInChildren<RCCP_Axles>(true);
        allWheelColliders = GetComponentsInChildren<RCCP_WheelCollider>(true);
        inputs = GetComponentInChildren<RCCP_Input>(true);
        lights = GetComponentInChildren<RCCP_Lights>(true);
        stability = GetComponentInChildren<RCCP_Stability>(true);
        aeroDynamics = GetComponentInChildren<RCCP_AeroDynamics>(true);
        otherAddonsManager = GetComponentInChildren<RCCP_OtherAddons>(true);
        damage = GetComponentInChildren<RCCP_Damage>(true);
        damageMechanics = GetComponentInChildren<RCCP_DamageMechanics>(true);
        deformationSolver = GetComponentInChildren<RCCP_DeformationSolver>(true);
        customizer = GetComponentInChildren<RCCP_Customizer>(true);

    }

    private void OnEnable() {

        RCCP_SceneManager.Instance.RegisterVehicle(this);

    }

    private void OnDisable() {

        // Found, never created: a scene being torn down must not leave a new scene manager behind.
        RCCP_SceneManager sceneManager = FindAnyObjectByType<RCCP_SceneManager>();

        if (sceneManager != null)
            sceneManager.DeRegisterVehicle(this);

    }

    /// <summary>
    /// Stops the engine.
    /// </summary>
    public void KillEngine() {

        if (Engine != null)
            Engine.engineRunning = false;

    }

    /// <summary>
    /// Starts the engine.
    /// </summary>
    public void StartEngine() {

        if (Engine != null)
            Engine.engineRunning = true;

    }

    private void FixedUpdate() {

        float dt = Time.fixedDeltaTime;

        ReadInputs();

        RCCP_Gearbox gears = Gearbox;

        if (gears != null && Engine != null)
            gears.Step(Engine.engineRPM, Engine.minEngineRPM, Engine.maxEngineRPM, throttleInput_P, brakeInput_P, speed, dt);

        ProcessInputs();

        float totalRatio = gears != null ? gears.TotalRatio : 0f;
        float gearEngagement = gears != null ? gears.gearInput : 0f;
        // The engine follows the wheels through the selected gear, also while a shift is engaging it.
        bool inGear = totalRatio != 0f && clutchInput_V < 0.5f;

        RCCP_Axle[] axleList = Axles != null ? Axles.Axles : new RCCP_Axle[0];

        float drivenRPM = 0f;
        int drivenWheels = 0;

        for (int i = 0; i < axleList.Length; i++) {

            if (axleList[i] != null && axleList[i].isPower) {

                drivenRPM += axleList[i].AverageRPM * axleList[i].WheelCount;
                drivenWheels += axleList[i].WheelCount;

            }

        }

        if (drivenWheels > 0)
            drivenRPM /= drivenWheels;

        float wheelTorque = 0f;
        float coastBrake = 0f;

        if (Engine != null) {

            float boost = OtherAddonsManager != null && OtherAddonsManager.Nos != null ? OtherAddonsManager.Nos.TorqueMultiplier : 1f;

            Engine.Step(throttleInput_V, Mathf.Abs(drivenRPM * totalRatio), inGear, absoluteSpeed, boost, dt);

            if (inGear) {

                wheelTorque = Engine.producedTorqueAsNM * totalRatio * gearEngagement * (1f - clutchInput_V);

                if (throttleInput_V < 0.05f && gearEngagement > 0f && absoluteSpeed > 3f && Engine.engineRunning)
                    coastBrake = Engine.maximumTorqueAsNM * engineBraking * Mathf.Abs(totalRatio) * Mathf.Clamp01(Engine.engineRPM / Mathf.Max(1f, Engine.maxEngineRPM));

            }

        }

        float torquePerWheel = drivenWheels > 0 ? wheelTorque / drivenWheels : 0f;
        float coastBrakePerWheel = drivenWheels > 0 ? coastBrake / drivenWheels : 0f;

        for (int i = 0; i < axleList.Length; i++) {

            if (axleList[i] != null)
                axleList[i].Apply(torquePerWheel, brakeInput_V, handbrakeInput_V, steerInput_V, coastBrakePerWheel, absoluteSpeed);

        }

        RCCP_Stability aids = Stability;
        RCCP_WheelCollider[] wheels = AllWheelColliders;

        for (int i = 0; i < wheels.Length; i++) {

            if (wheels[i] != null)
                wheels[i].ApplyToCollider(aids != null && aids.enabled ? aids : null);

        }

        if (aids != null && aids.enabled)
            aids.Step();

    }

    /// <summary>
    /// Reads the player's (or the overridden) inputs into the _P fields.
    /// </summary>
    private void ReadInputs() {

        RCCP_Input input = Inputs;

        if (input == null) {

            throttleInput_P = brakeInput_P = steerInput_P = handbrakeInput_P = clutchInput_P = nosInput_P = 0f;
            return;

        }

        throttleInput_P = Mathf.Clamp01(input.throttleInput);
        brakeInput_P = Mathf.Clamp01(input.brakeInput);
        steerInput_P = Mathf.Clamp(input.steerInput, -1f, 1f);
        handbrakeInput_P = Mathf.Clamp01(input.handbrakeInput);
        clutchInput_P = Mathf.Clamp01(input.clutchInput);
        nosInput_P = Mathf.Clamp01(input.nosInput);

    }

    /// <summary>
    /// Turns the player's inputs into the vehicle's (_V): in reverse with an automatic gearbox the brake
    /// pedal drives backward and the throttle brakes; a stopped engine takes no throttle. Overridden
    /// external inputs are taken as they are.
    /// </summary>
    private void ProcessInputs() {

        steerInput_V = steerInput_P;
        handbrakeInput_V = handbrakeInput_P;
        clutchInput_V = clutchInput_P;
        nosInput_V = nosInput_P;

        if (Inputs != null && Inputs.overridePlayerInputs && Inputs.overrideExternalInputs) {

            throttleInput_V = throttleInput_P;
            brakeInput_V = brakeInput_P;
            return;

        }

        bool automaticReverse = Gearbox != null && Gearbox.transmissionType != RCCP_Gearbox.TransmissionType.Manual && direction == -1;

        if (automaticReverse) {

            throttleInput_V = brakeInput_P;
            brakeInput_V = throttleInput_P;

        } else {

            throttleInput_V = throttleInput_P;
            brakeInput_V = brakeInput_P;

        }

        if (Engine != null && !Engine.engineRunning)
            throttleInput_V = 0f;

    }

    private void OnCollisionEnter(Collision collision) {

        RCCP_Events.Event_OnRCCPCollision(this, collision);

        if (Damage)
            Damage.OnCollision(collision);

    }

}
