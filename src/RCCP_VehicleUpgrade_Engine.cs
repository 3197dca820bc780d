using UnityEngine;

/// <summary>
/// The engine upgrade of a vehicle, beside its <see cref="RCCP_VehicleUpgrade_UpgradeManager"/>. At level L of 5
/// the engine's maximum torque is Lerp(defEngine, defEngine × efficiency, L / 5).
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_Engine : RCCP_Component {

    /// <summary>
    /// Maximum engine torque in Nm at level 0. Read from the vehicle on first use when 0 or less.
    /// </summary>
    [Tooltip("Maximum engine torque in Nm at level 0. Read from the vehicle on first use when 0 or less.")]
    public float defEngine = 0f;

    /// <summary>
    /// Multiplier of the default at level 5.
    /// </summary>
    [Tooltip("Multiplier of the default at level 5.")]
    public float efficiency = 1.5f;

}
