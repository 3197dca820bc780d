using UnityEngine;

/// <summary>
/// The top speed upgrade of a vehicle, beside its <see cref="RCCP_VehicleUpgrade_UpgradeManager"/>. At level L of 5
/// the engine's maximum speed is Lerp(defMaxSpeed, defMaxSpeed × efficiency, L / 5).
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_Speed : RCCP_Component {

    /// <summary>
    /// Maximum speed in km/h at level 0. Read from the vehicle on first use when 0 or less.
    /// </summary>
    [Tooltip("Maximum speed in km/h at level 0. Read from the vehicle on first use when 0 or less.")]
    public float defMaxSpeed = 0f;

    /// <summary>
    /// Multiplier of the default at level 5.
    /// </summary>
    [Tooltip("Multiplier of the default at level 5.")]
    public float efficiency = 1.2f;

}
