using UnityEngine;

/// <summary>
/// The handling upgrade of a vehicle, beside its <see cref="RCCP_VehicleUpgrade_UpgradeManager"/>. At level L of 5
/// the stability's traction helper strength is Lerp(defHandling, defHandling × efficiency, L / 5).
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_Handling : RCCP_Component {

    /// <summary>
    /// Traction helper strength at level 0. Read from the vehicle on first use when 0 or less.
    /// </summary>
    [Tooltip("Traction helper strength at level 0. Read from the vehicle on first use when 0 or less.")]
    public float defHandling = 0f;

    /// <summary>
    /// Multiplier of the default at level 5.
    /// </summary>
    [Tooltip("Multiplier of the default at level 5.")]
    public float efficiency = 1.5f;

}
