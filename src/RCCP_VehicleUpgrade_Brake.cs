using UnityEngine;

/// <summary>
/// The brake upgrade of a vehicle, beside its <see cref="RCCP_VehicleUpgrade_UpgradeManager"/>. At level L of 5
/// the front axle's brake torque is Lerp(defBrake, defBrake × efficiency, L / 5); the other axles keep their
/// authored ratio to it.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_Brake : RCCP_Component {

    /// <summary>
    /// Brake torque of the front axle in Nm at level 0. Read from the vehicle on first use when 0 or less.
    /// </summary>
    [Tooltip("Brake torque of the front axle in Nm at level 0. Read from the vehicle on first use when 0 or less.")]
    public float defBrake = 0f;

    /// <summary>
    /// Multiplier of the default at level 5.
    /// </summary>
    [Tooltip("Multiplier of the default at level 5.")]
    public float efficiency = 1.5f;

}
