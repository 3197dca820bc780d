using UnityEngine;

/// <summary>
/// The registry of the demo vehicles that the demo scenes spawn, an asset loaded from Resources/RCCP_DemoVehicles.
/// </summary>
public class RCCP_DemoVehicles : ScriptableObject {

    /// <summary>
    /// The registry asset in Resources, or null when there is none.
    /// </summary>
    public static RCCP_DemoVehicles Instance {

        get {

            return Resources.Load<RCCP_DemoVehicles>("RCCP_DemoVehicles");

        }

    }

    [Tooltip("The vehicle prefabs, in the order the demo selects them.")]
    public RCCP_CarController[] vehicles;

}
