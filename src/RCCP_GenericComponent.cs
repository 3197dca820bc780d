using UnityEngine;

/// <summary>
/// Base of the scene-level helper scripts that are not parts of a vehicle.
/// </summary>
public class RCCP_GenericComponent : MonoBehaviour {

    /// <summary>
    /// The scene manager.
    /// </summary>
    public RCCP_SceneManager RCCPSceneManager {

        get {

            return RCCP_SceneManager.Instance;

        }

    }

}
