using UnityEngine;

/// <summary>
/// Photo mode: time stands still while it is on. Runs after every other script each frame, so no easing of
/// time by another script can move it while photo mode is on.
/// </summary>
[DefaultExecutionOrder(10000)]
public class RCCP_PhotoMode : RCCP_Singleton<RCCP_PhotoMode> {

    /// <summary>
    /// True while photo mode is on.
    /// </summary>
    public static bool IsActive { get; private set; }

    private float resumeTimeScale = 1f;

    /// <summary>
    /// Stops time. If the crash camera owns time, the time it will restore is the one to come back to.
    /// </summary>
    public void Enter() {

        if (IsActive)
            return;

        resumeTimeScale = RCCP_CrashCamera.OwnsTimeNow ? RCCP_CrashCamera.Instance.CapturedTimeScale : Time.timeScale;
        IsActive = true;
        Time.timeScale = 0f;

    }

    /// <summary>
    /// Starts time again at the scale it had before photo mode.
    /// </summary>
    public void Exit() {

        if (!IsActive)
            return;

        IsActive = false;
        Time.timeScale = resumeTimeScale;

    }

    private void LateUpdate() {

        if (IsActive)
            Time.timeScale = 0f;

    }

    private void OnDisable() {

        Exit();

    }

}
