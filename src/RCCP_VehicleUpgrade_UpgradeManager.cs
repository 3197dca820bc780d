using UnityEngine;

/// <summary>
/// Upgrades of a vehicle's engine torque, handling (traction helper), brake torque and top speed, each
/// in levels 0 to 5. Level L sets a stat to Lerp(default, default × efficiency, L / 5), with the default
/// and efficiency from the upgrade parts beside this manager. The levels are kept in the vehicle's
/// <see cref="RCCP_Customizer"/> loadout, which is saved after each upgrade.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_UpgradeManager : RCCP_Component {

    /// <summary>
    /// The highest level of each upgrade.
    /// </summary>
    private const int maximumLevel = 5;

    private RCCP_VehicleUpgrade_Engine engine;
    private RCCP_VehicleUpgrade_Handling handling;
    private RCCP_VehicleUpgrade_Brake brake;
    private RCCP_VehicleUpgrade_Speed speed;

    /// <summary>
    /// Authored brake torque of each axle, indexed like the vehicle's axles; read on first use.
    /// </summary>
    private float[] authoredBrakeTorques;

    /// <summary>
    /// The engine upgrade, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_Engine Engine { get { if (engine == null) engine = GetComponentInChildren<RCCP_VehicleUpgrade_Engine>(true); return engine; } }

    /// <summary>
    /// The handling upgrade, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_Handling Handling { get { if (handling == null) handling = GetComponentInChildren<RCCP_VehicleUpgrade_Handling>(true); return handling; } }

    /// <summary>
    /// The brake upgrade, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_Brake Brake { get { if (brake == null) brake = GetComponentInChildren<RCCP_VehicleUpgrade_Brake>(true); return brake; } }

    /// <summary>
    /// The top speed upgrade, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_Speed Speed { get { if (speed == null) speed = GetComponentInChildren<RCCP_VehicleUpgrade_Speed>(true); return speed; } }

    /// <summary>
    /// Engine level, 0 to 5.
    /// </summary>
    public int EngineLevel { get { return Loadout.engineLevel; } }

    /// <summary>
    /// Handling level, 0 to 5.
    /// </summary>
    public int HandlingLevel { get { return Loadout.handlingLevel; } }

    /// <summary>
    /// Brake level, 0 to 5.
    /// </summary>
    public int BrakeLevel { get { return Loadout.brakeLevel; } }

    /// <summary>
    /// Top speed level, 0 to 5.
    /// </summary>
    public int SpeedLevel { get { return Loadout.speedLevel; } }

    private RCCP_Customizer.Loadout Loadout { get { return CarController.Customizer.loadout; } }

    /// <summary>
    /// Raises the engine level by one, up to 5, applies it and saves.
    /// </summary>
    public void UpgradeEngine() {

        if (Loadout.engineLevel >= maximumLevel)
            return;

        Loadout.engineLevel++;
        Changed();

    }

    /// <summary>
    /// Raises the handling level by one, up to 5, applies it and saves.
    /// </summary>
    public void UpgradeHandling() {

        if (Loadout.handlingLevel >= maximumLevel)
            return;

        Loadout.handlingLevel++;
        Changed();

    }

    /// <summary>
    /// Raises the brake level by one, up to 5, applies it and saves.
    /// </summary>
    public void UpgradeBrake() {

        if (Loadout.brakeLevel >= maximumLevel)
            return;

        Loadout.brakeLevel++;
        Changed();

    }

    /// <summary>
    /// Raises the top speed level by one, up to 5, applies it and saves.
    /// </summary>
    public void UpgradeSpeed() {

        if (Loadout.speedLevel >= maximumLevel)
            return;

        Loadout.speedLevel++;
        Changed();

    }

    /// <summary>
    /// Sets the vehicle's stats from the current levels. A default left at 0 or less is first read from
    /// the vehicle, so it must still have its authored stats then.
    /// </summary>
    public void Initialize() {

        RCCP_CarController car = CarController;

        if (car.Engine && Engine) {

            if (Engine.defEngine <= 0f)
                Engine.defEngine = car.Engine.maximumTorqueAsNM;

            car.Engine.maximumTorqueAsNM = Upgraded(Engine.defEngine, Engine.efficiency, EngineLevel);

        }

        if (car.Stability && Handling) {

            if (Handling.defHandling <= 0f)
                Handling.defHandling = car.Stability.tractionHelperStrength;

            car.Stability.tractionHelperStrength = Upgraded(Handling.defHandling, Handling.efficiency, HandlingLevel);

        }

        if (car.Engine && Speed) {

            if (Speed.defMaxSpeed <= 0f)
                Speed.defMaxSpeed = car.Engine.maximumSpeed;

            car.Engine.maximumSpeed = Upgraded(Speed.defMaxSpeed, Speed.efficiency, SpeedLevel);

        }

        if (car.Axles && car.FrontAxle && Brake)
            ApplyBrake(car.Axles.Axles, car.FrontAxle);

    }

    /// <summary>
    /// Sets the front axle's brake torque from the brake level; the other axles keep their authored
    /// ratio to the front.
    /// </summary>
    private void ApplyBrake(RCCP_Axle[] axles, RCCP_Axle frontAxle) {

        if (authoredBrakeTorques == null || authoredBrakeTorques.Length != axles.Length) {

            authoredBrakeTorques = new float[axles.Length];

            for (int i = 0; i < axles.Length; i++)
                authoredBrakeTorques[i] = axles[i] != null ? axles[i].maxBrakeTorque : 0f;

        }

        int front = System.Array.IndexOf(axles, frontAxle);
        float authoredFront = authoredBrakeTorques[front];

        if (Brake.defBrake <= 0f)
            Brake.defBrake = authoredFront;

        float frontTorque = Upgraded(Brake.defBrake, Brake.efficiency, BrakeLevel);

        for (int i = 0; i < axles.Length; i++) {

            if (axles[i] == null)
                continue;

            axles[i].maxBrakeTorque = i == front || authoredFront <= 0f ? frontTorque : frontTorque * authoredBrakeTorques[i] / authoredFront;

        }

    }

    /// <summary>
    /// The stat at a level: Lerp(default, default × efficiency, level / 5).
    /// </summary>
    private float Upgraded(float defaultValue, float efficiency, int level) {

        return Mathf.Lerp(defaultValue, defaultValue * efficiency, (float)level / maximumLevel);

    }

    private void Changed() {

        Initialize();
        CarController.Customizer.Save();

    }

}
