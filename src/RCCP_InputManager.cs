using System;
using UnityEngine;

/// <summary>
/// Reads the player's scene-wide keys that are not about driving: the options key (O) raises OnOptions.
/// The UI managers create it when they are enabled and there is none in the scene.
/// </summary>
public class RCCP_InputManager : RCCP_Singleton<RCCP_InputManager> {

    /// <summary>
    /// The player asked for the options (the options key went down).
    /// </summary>
    public static event Action OnOptions;

    private void Update() {

        if (Input.GetKeyDown(KeyCode.O))
            OnOptions?.Invoke();

    }

}
