using UnityEngine;

/// <summary>
/// Fuel tank of a vehicle. The running engine burns fuel between the base rate (idle) and the
/// maximum rate (full throttle at maximum RPM); an empty tank stops the engine.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_FuelTank : RCCP_Component {

    /// <summary>
    /// Capacity of the tank in liters.
    /// </summary>
    [Tooltip("Capacity of the tank in liters.")]
    public float fuelTankCapacity = 60f;

    /// <summary>
    /// How full the tank is, 0 to 1.
    /// </summary>
    [Tooltip("How full the tank is, 0 to 1.")]
    [Range(0f, 1f)] public float fuelTankFillAmount = 1f;

    /// <summary>
    /// Liters per hour burned at idle.
    /// </summary>
    [Tooltip("Liters per hour burned at idle.")]
    public float baseLitersPerHour = 1f;

    /// <summary>
    /// Liters per hour burned at full throttle and maximum RPM.
    /// </summary>
    [Tooltip("Liters per hour burned at full throttle and maximum RPM.")]
    public float maxLitersPerHour = 25f;

    private void FixedUpdate() {

        RCCP_CarController car = CarController;

        if (car == null || car.Engine == null || !car.Engine.engineRunning)
            return;

        float rpmRange = car.maxEngineRPM - car.minEngineRPM;
        float load = rpmRange > 0f ? Mathf.Clamp01((car.engineRPM - car.minEngineRPM) / rpmRange) : 0f;
        float litersPerHour = Mathf.Lerp(baseLitersPerHour, maxLitersPerHour, load * car.throttleInput_V);

        if (fuelTankCapacity > 0f)
            fuelTankFillAmount = Mathf.Clamp01(fuelTankFillAmount - litersPerHour / 3600f * Time.fixedDeltaTime / fuelTankCapacity);

        if (fuelTankFillAmount <= 0f)
            car.KillEngine();

    }

}
