using UnityEngine;

/// <summary>
/// The registry of the networked demo vehicles, an asset loaded from Resources/RCCP_DemoVehicles_Photon.
/// Each vehicle is instantiated over the network by its prefab's name, so each prefab must also be in Resources under that name.
/// </summary>
public class RCCP_DemoVehicles_Photon : ScriptableObject {

    /// <summary>
    /// The registry asset in Resources, or null when there is none.
    /// </summary>
    public static RCCP_DemoVehicles_Photon Instance {

        get {

            return Resources.Load<RCCP_DemoVehicles_Photon>("RCCP_DemoVehicles_Photon");

        }

    }

    [Tooltip("The networked vehicle prefabs, in the order the demo selects them.")]
    public RCCP_CarController[] vehicles;

}
