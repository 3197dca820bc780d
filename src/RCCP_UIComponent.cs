using UnityEngine;

/// <summary>
/// Base of the vehicle UI scripts: gives them the scene manager and the shared settings.
/// </summary>
public class RCCP_UIComponent : RCCP_GenericComponent {

    /// <summary>
    /// The shared settings asset.
    /// </summary>
    public RCCP_Settings RCCPSettings {

        get {

            return RCCP_Settings.Instance;

        }

    }

}
