using UnityEngine;

/// <summary>
/// Defines Field Of View (FOV) if the cinematic camera is being used.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/Camera/RCCP FOV For Cinematic Camera")]
public class RCCP_FOVForCinematicCamera : RCCP_GenericComponent {

    /// <summary>
    /// Target field of view (degrees) driven by the animation clip on this cinematic camera shot.
    /// </summary>
    [Min(0f)]
    [Tooltip("Target field of view (degrees) driven by the animation clip on this cinematic camera shot.")]
    public float FOV = 30f;

    private RCCP_CinematicCamera cinematicCamera;

    /// <summary>
    /// Awake -> locates the parent cinematic camera.
    /// </summary>
    private void Awake() {
        // The lookup includes inactive parents and this object itself, so it works while the
        // cinematic camera is disabled.
        cinematicCamera = GetComponentInParent<RCCP_CinematicCamera>(true);
    }

    /// <summary>
    /// Update -> records the animation-driven FOV on the parent cinematic camera each frame.
    /// </summary>
    private void Update() {

        if (!cinematicCamera)
            return;

        // The value is written every frame so targetFOV follows the animation clip driving FOV.
        cinematicCamera.targetFOV = FOV;

    }

}
