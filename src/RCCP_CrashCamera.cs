using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Crash cinematic camera.
///
/// On a qualifying impact on the player's own vehicle, briefly takes over the player camera, slows time
/// and lowers the global audio pitch, and orbits a shot around the impact point. The sequence ends when
/// the deformation solver has settled, the player cancels it with input, the player vehicle changes or the
/// maximum duration elapses. The camera mode is then handed back and time eases back to its captured value.
///
/// The trigger is mass-independent: the collision impulse is divided by the rigidbody's mass to get an
/// instantaneous delta-v. Time.timeScale and Time.fixedDeltaTime are captured before they are touched and
/// the captured values are restored on every exit path.
/// </summary>
public class RCCP_CrashCamera : RCCP_Singleton<RCCP_CrashCamera> {

    #region Inspector

    [Header("Trigger")]

    /// <summary>
    /// Automatically start the cinematic on a qualifying impact. Turn off to trigger it only from script via RCCP.TriggerCrashCam().
    /// </summary>
    [Tooltip("Automatically start the cinematic on a qualifying impact. Turn off to trigger it only from script via RCCP.TriggerCrashCam().")]
    public bool autoTrigger = true;

    /// <summary>
    /// Minimum speed the car must instantly lose in a single impact, in m/s, before the cinematic fires. 12 is about 43 km/h of speed killed. Mass-independent, so one value works for every vehicle.
    /// </summary>
    [Min(0f)]
    [Tooltip("Minimum speed the car must instantly lose in a single impact, in m/s, before the cinematic fires. " +
        "12 is about 43 km/h of speed killed. Mass-independent, so one value works for every vehicle.")]
    public float minimumDeltaV = 12f;

    /// <summary>
    /// Minimum real seconds between two cinematics. Stops a tumbling wreck from firing the sequence over and over.
    /// </summary>
    [Min(0f)]
    [Tooltip("Minimum real seconds between two cinematics. Stops a tumbling wreck from firing the sequence over and over.")]
    public float retriggerCooldown = 5f;

    [Header("Time")]

    /// <summary>
    /// How far time slows during the cinematic. 0.25 is about a 4x slowdown; 1 disables the slow motion entirely.
    /// </summary>
    [Range(0.05f, 1f)]
    [Tooltip("How far time slows during the cinematic. 0.25 is about a 4x slowdown; 1 disables the slow motion entirely.")]
    public float slowMotionScale = 0.25f;

    /// <summary>
    /// Minimum real seconds the shot is held, even if the crumple settles sooner. Guarantees the shot is long enough to read.
    /// </summary>
    [Min(0f)]
    [Tooltip("Minimum real seconds the shot is held, even if the crumple settles sooner. Guarantees the shot is long enough to read.")]
    public float minimumDuration = 1f;

    /// <summary>
    /// Maximum real seconds the cinematic runs. On a vehicle without the soft-body solver this is the only natural exit.
    /// </summary>
    [Min(0.1f)]
    [Tooltip("Maximum real seconds the cinematic runs. On a vehicle without the soft-body solver this is the only natural exit.")]
    public float maximumDuration = 3f;

    /// <summary>
    /// Real seconds spent easing time back to normal speed when the cinematic ends. 0 snaps back instantly.
    /// </summary>
    [Min(0f)]
    [Tooltip("Real seconds spent easing time back to normal speed when the cinematic ends. 0 snaps back instantly.")]
    public float recoverDuration = 0.75f;

    [Header("Shot")]

    /// <summary>
    /// How far from the impact point the camera sits, in meters. The shot pushes in to 75% of this over the sequence.
    /// </summary>
    [Min(1f)]
    [Tooltip("How far from the impact point the camera sits, in meters. The shot pushes in to 75% of this over the sequence.")]
    public float shotDistance = 5f;

    /// <summary>
    /// How fast the camera orbits around the impact point during the cinematic, in degrees per second. 0 holds a locked-off shot.
    /// </summary>
    [Tooltip("How fast the camera orbits around the impact point during the cinematic, in degrees per second. 0 holds a locked-off shot.")]
    public float orbitSpeed = 7f;

    /// <summary>
    /// Layers that block the camera's view. A camera position with any of these between it and the impact point is rejected, so the shot never ends up inside a wall.
    /// </summary>
    [Tooltip("Layers that block the camera's view. A camera position with any of these between it and the impact point is rejected, so the shot never ends up inside a wall.")]
    public LayerMask occlusionMask = ~0;

    /// <summary>
    /// Field of view the crash camera eases to, in degrees. Lower is tighter and more dramatic.
    /// </summary>
    [Range(10f, 120f)]
    [Tooltip("Field of view the crash camera eases to, in degrees. Lower is tighter and more dramatic.")]
    public float crashFOV = 21f;

    [Header("Exit")]

    /// <summary>
    /// End the cinematic as soon as the player touches throttle, brake, steering or handbrake.
    /// </summary>
    [Tooltip("End the cinematic as soon as the player touches throttle, brake, steering or handbrake. Leave on so the player is never held in a shot they want out of.")]
    public bool cancelOnInput = true;

    [Header("Audio")]

    /// <summary>
    /// How far global audio pitch drops during the cinematic, for the classic slow-motion effect. 1 leaves audio untouched.
    /// </summary>
    [Range(0.1f, 1f)]
    [Tooltip("How far global audio pitch drops during the cinematic, for the classic slow-motion effect. 1 leaves audio untouched.")]
    public float crashPitch = 0.65f;

    #endregion

    #region Captured time state

    // Captured before time is touched and restored verbatim on every exit path.
    private float capturedTimeScale = 1f;
    private float capturedFixedDeltaTime = 0.02f;

    #endregion

    #region State

    /// <summary>
    /// True while the crash sequence is playing.
    /// </summary>
    public bool InSequence { get; private set; }

    /// <summary>
    /// True while any RCCP_CrashCamera instance is playing its cinematic. Static mirror of InSequence, so other components can check it without a reference to this instance.
    /// </summary>
    public static bool IsActive { get; private set; }

    /// <summary>
    /// True while a crash camera owns the time scale: during the sequence and while time is still easing back afterwards.
    /// </summary>
    public static bool OwnsTimeNow { get; private set; }

    /// <summary>
    /// Clears the static flags on play mode start, since statics can survive between play sessions when domain reload is disabled.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() {
        IsActive = false;
        OwnsTimeNow = false;
    }

    /// <summary>
    /// The world timeScale captured at sequence start, restored verbatim by RestoreTime.
    /// </summary>
    public float CapturedTimeScale { get { return capturedTimeScale; } }

    /// <summary>
    /// The world fixedDeltaTime captured at sequence start, restored verbatim by RestoreTime.
    /// </summary>
    public float CapturedFixedDeltaTime { get { return capturedFixedDeltaTime; } }

    /// <summary>
    /// True while time is easing back to the captured scale after a sequence.
    /// </summary>
    public bool IsRecoveringTime { get { return recovering; } }

    /// <summary>
    /// The reason the last sequence ended.
    /// </summary>
    public string LastExitReason { get { return lastExitReason; } }

    /// <summary>
    /// World-space impact point, following the subject as it moves. Falls back to this camera's position when there is no subject.
    /// </summary>
    public Vector3 AnchorPoint {
        get {
            if (subject == null)
                return transform.position;

            // The anchor is stored in the subject's local space, so the shot tracks the impact
            // point as the car moves and rotates.
            return subject.transform.TransformPoint(localAnchorPoint);
        }
    }

    /// <summary>
    /// World-space impact normal, following the subject as it rotates. Falls back to forward when there is no subject.
    /// </summary>
    public Vector3 AnchorNormal {
        get {
            if (subject == null)
                return Vector3.forward;

            return subject.transform.TransformDirection(localAnchorNormal);
        }
    }

    private RCCP_CarController subject;
    private Vector3 localAnchorPoint;
    private Vector3 localAnchorNormal;

    // Orbit angles and starting distance of the shot, set when the sequence starts.
    private float shotAzimuth;
    private float shotElevation;
    private float shotStartDistance;
    private float sequenceStartUnscaled;

    private RCCP_Camera.CameraMode previousCameraMode;
    private bool cameraModePushed;

    private bool timeCaptured;
    private bool recovering;
    private float recoverStartUnscaled;
    private float recoverFromScale;

    // The reason the last sequence ended, for tests and QA. One of "duration", "input", "settled", "vehicle-changed", "preempted".
    private string lastExitReason = "";

    // A raycast can report several hits, and a result buffer that fills is treated as blocked.
    private readonly RaycastHit[] sightlineBuffer = new RaycastHit[32];

    // Time.unscaledTime of the last impact that was allowed to start a sequence. -9999 leaves the first impact free of cooldown.
    private float lastTriggerUnscaled = -9999f;

    /// <summary>
    /// Speed-equivalent of the last impact the camera evaluated, in m/s: the collision impulse divided by the rigidbody's mass.
    /// </summary>
    public float LastDeltaV { get { return lastDeltaV; } }

    /// <summary>
    /// The last computed delta-v; assigned by the single trigger path in EvaluateImpact.
    /// </summary>
    private float lastDeltaV;

    #endregion

    #region Subscriptions

    /// <summary>
    /// Subscribes to vehicle collisions.
    /// </summary>
    private void OnEnable() {
        // This is paired with the removal in OnDisable, so re-enabling never adds a second
        // handler.
        RCCP_Events.OnRCCPCollision += OnCollision;
    }

    /// <summary>
    /// Forwards the first contact of a vehicle collision to EvaluateImpact.
    /// </summary>
    private void OnCollision(RCCP_CarController rccp, Collision collision) {
        if (!autoTrigger)
            return;

        if (collision == null || collision.contactCount == 0)
            return;

        // Only the first contact's point and normal are used, while the impulse is the collision's
        // total.
        ContactPoint contact = collision.GetContact(0);

        EvaluateImpact(rccp, collision.impulse.magnitude, contact.point, contact.normal);
    }

    #endregion

    #region Public API

    /// <summary>
    /// The single trigger decision path for an impact on rccp, with the impulse magnitude and contact supplied by the caller. Delta-v is the impulse magnitude over the rigidbody's own mass.
    /// </summary>
    public bool EvaluateImpact(RCCP_CarController rccp, float impulseMagnitude, Vector3 worldPoint, Vector3 worldNormal) {
        if (rccp == null)
            return false;

        RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;

        // Impacts on any vehicle other than the active player vehicle are ignored.
        if (sceneManager == null || rccp != sceneManager.activePlayerVehicle)
            return false;

        if (InSequence)
            return false;

        if (RCCP_PhotoMode.IsActive)
            return false;

        // A missing or massless rigidbody returns before LastDeltaV is written, so LastDeltaV
        // keeps its previous value.
        if (rccp.Rigid == null || rccp.Rigid.mass <= 0f)
            return false;

        // An impulse of 18000 N·s on a 1500 kg car gives 12 m/s. That passes the default
        // threshold, because the test below is strict.
        lastDeltaV = impulseMagnitude / rccp.Rigid.mass;

        if (lastDeltaV < minimumDeltaV)
            return false;

        // The cooldown is measured in unscaled time so slow motion cannot stretch it.
        if (Time.unscaledTime - lastTriggerUnscaled < retriggerCooldown)
            return false;

        if (!BeginSequence(rccp, worldPoint, worldNormal))
            return false;

        // Only a successfully-started sequence consumes the cooldown.
        lastTriggerUnscaled = Time.unscaledTime;

        return true;
    }

    /// <summary>
    /// Drops the retrigger cooldown so the next impact may fire immediately.
    /// </summary>
    public void ResetCooldownForTesting() {
        lastTriggerUnscaled = -9999f;
    }

    #endregion

    #region Update loop

    /// <summary>
    /// Eases time back after a sequence, checks the exit conditions and drives the shot while the sequence is playing.
    /// </summary>
    private void LateUpdate() {
        // Recovery runs before the sequence check because it continues after the sequence has
        // ended.
        if (recovering)
            UpdateTimeRecovery();

        if (!InSequence)
            return;

        EvaluateExit();

        // EvaluateExit may have ended the sequence and handed the camera back; the shot must not
        // move the camera after that.
        if (!InSequence)
            return;

        UpdateShot();
    }

    private void UpdateShot() {
        Vector3 anchor = AnchorPoint;

        // The orbit uses unscaled time, so at 7 degrees per second the camera turns 7 degrees per
        // real second, whatever the slow-motion scale.
        shotAzimuth += orbitSpeed * Time.unscaledDeltaTime;

        // Keyed to real elapsed time so the push-in holds the same rate regardless of the slow-motion scale.
        float normalized = Mathf.Clamp01((Time.unscaledTime - sequenceStartUnscaled) / Mathf.Max(maximumDuration, 0.001f));
        // This is a quadratic ease-out. Halfway through, eased is 0.75, so a 5 m start distance
        // has pushed in to about 4.06 m.
        float eased = 1f - (1f - normalized) * (1f - normalized);
        float distance = Mathf.Lerp(shotStartDistance, shotStartDistance * 0.75f, eased);

        // Negative pitch raises the camera above the anchor. This matches the angles derived in
        // BeginSequence and the ones used by CandidatePosition.
        Vector3 candidate = anchor + Quaternion.Euler(-shotElevation, shotAzimuth, 0f) * Vector3.forward * distance;

        // A blocked candidate keeps the previous position; the camera still looks at the anchor.
        if (!IsSightlineBlocked(candidate, anchor))
            transform.position = candidate;

        transform.LookAt(anchor);
    }

    private void UpdateTimeRecovery() {
        float elapsed = Time.unscaledTime - recoverStartUnscaled;

        // When recoverDuration is 0 this branch always runs, so the division below never sees a
        // zero divisor.
        if (elapsed >= recoverDuration) {
            Time.timeScale = capturedTimeScale;
            recovering = false;
            OwnsTimeNow = false;
            return;
        }

        // fixedDeltaTime is already back at its captured value here. While the scale is still low,
        // fewer physics steps run per real second.
        Time.timeScale = Mathf.Lerp(recoverFromScale, capturedTimeScale, elapsed / recoverDuration);
    }

    /// <summary>
    /// Unsubscribes, ends a live sequence and restores time at once.
    /// </summary>
    private void OnDisable() {
        RCCP_Events.OnRCCPCollision -= OnCollision;
        // EndSequence only starts the easing, and a disabled component's LateUpdate would never
        // finish it, so time is snapped back right after.
        EndSequence();
        ForceRestoreTimeImmediate();
    }

    /// <summary>
    /// Restores the captured time when the application quits.
    /// </summary>
    private void OnApplicationQuit() {
        ForceRestoreTimeImmediate();
    }

    /// <summary>
    /// Restores the captured time at once, without easing, and clears the audio pitch.
    /// </summary>
    private void ForceRestoreTimeImmediate() {
        if (timeCaptured) {
            Time.timeScale = capturedTimeScale;
            Time.fixedDeltaTime = capturedFixedDeltaTime;
            timeCaptured = false;
        } else if (recovering) {
            Time.timeScale = capturedTimeScale;
        }

        recovering = false;
        OwnsTimeNow = false;
        ClearAudioPitch();
    }

    #endregion

    #region Sequence

    /// <summary>
    /// Starts the sequence for crashSubject at the given world-space impact point. Returns false without touching the camera or time when already sequencing, when no camera is active, when the active camera does not allow the crash camera mode, or when no valid shot can be selected.
    /// </summary>
    public bool BeginSequence(RCCP_CarController crashSubject, Vector3 worldPoint, Vector3 worldNormal) {
        if (InSequence)
            return false;

        if (crashSubject == null)
            return false;

        RCCP_Camera activeCamera = RCCP_Singleton<RCCP_SceneManager>.Instance != null
            ? RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera
            : null;

        if (activeCamera == null)
            return false;

        // Only cameras that allow the crash camera mode can be taken over.
        if (!activeCamera.useCrashCameraMode)
            return false;

        // The subject is set before SelectShot because the sightline test ignores the subject's
        // own colliders.
        subject = crashSubject;
        localAnchorPoint = subject.transform.InverseTransformPoint(worldPoint);
        localAnchorNormal = subject.transform.InverseTransformDirection(worldNormal);

        if (!SelectShot(worldPoint, worldNormal, out Vector3 startPosition)) {
            // The subject is cleared on failure so no half-started state remains and AnchorPoint
            // falls back to the camera.
            subject = null;
            return false;
        }

        transform.position = startPosition;

        Vector3 offset = startPosition - worldPoint;
        shotStartDistance = offset.magnitude;
        // This is yaw about Y, with +Z as zero. An offset of (5, 0, 0) gives 90 degrees.
        shotAzimuth = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
        // Elevation comes from the vertical share of the offset: a height of 2.5 over a distance
        // of 5 gives 30 degrees. The clamp keeps rounding inside Asin's domain. With these angles,
        // the first UpdateShot reproduces the start position.
        shotElevation = Mathf.Asin(Mathf.Clamp(offset.y / Mathf.Max(shotStartDistance, 0.001f), -1f, 1f)) * Mathf.Rad2Deg;
        sequenceStartUnscaled = Time.unscaledTime;

        transform.LookAt(worldPoint);

        // The previous mode is saved before it is overwritten so EndSequence can hand it back;
        // cameraModePushed gates that hand-back.
        previousCameraMode = activeCamera.cameraMode;
        cameraModePushed = true;
        activeCamera.cameraMode = RCCP_Camera.CameraMode.CRASH;
        activeCamera.ResetCamera();

        CaptureAndSlowTime();
        // The baseline is taken at start so inputs already held at the crash do not cancel the
        // shot at once.
        CaptureInputBaseline();
        ApplyAudioPitch();

        InSequence = true;
        IsActive = true;

        RCCP_Events.Event_OnRCCPCrashCamStarted(subject, worldPoint);
        return true;
    }

    /// <summary>
    /// The single exit path for the sequence: gives the camera its previous mode back, clears the subject, eases time back and clears the audio pitch.
    /// </summary>
    public void EndSequence() {
        if (!InSequence)
            return;

        // The subject is kept here, before it is cleared, so the ended event still receives the
        // vehicle.
        RCCP_CarController endedSubject = subject;
        RCCP_Camera activeCamera = RCCP_Singleton<RCCP_SceneManager>.Instance != null
            ? RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera
            : null;

        // The mode is given back to whichever camera is active at exit.
        if (cameraModePushed && activeCamera != null) {
            activeCamera.cameraMode = previousCameraMode;
            activeCamera.ResetCamera();
        }

        cameraModePushed = false;
        subject = null;

        RestoreTime();
        ClearAudioPitch();
        InSequence = false;
        IsActive = false;

        RCCP_Events.Event_OnRCCPCrashCamEnded(endedSubject);
    }

    /// <summary>
    /// Ends the sequence and snaps time back to its captured values without easing.
    /// </summary>
    public void EndSequenceImmediate() {
        EndSequence();
        ForceRestoreTimeImmediate();
    }

    /// <summary>
    /// Ends the sequence when the subject is gone or photo mode starts, the player vehicle changes, the maximum duration elapses, input cancels it, or, after the minimum duration, the deformation solver has fully settled.
    /// </summary>
    private void EvaluateExit() {
        // Durations are counted in real seconds, so slow motion does not stretch the minimum or
        // maximum.
        float elapsed = Time.unscaledTime - sequenceStartUnscaled;

        // This is checked first so the checks below never read a missing subject.
        if (subject == null || RCCP_PhotoMode.IsActive) {
            lastExitReason = "preempted";
            EndSequence();
            return;
        }

        RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;

        // A missing scene manager does not end the sequence.
        if (sceneManager != null && sceneManager.activePlayerVehicle != subject) {
            lastExitReason = "vehicle-changed";
            EndSequence();
            return;
        }

        // This is checked before input and settling, so if maximumDuration is below
        // minimumDuration, the maximum wins.
        if (elapsed >= maximumDuration) {
            lastExitReason = "duration";
            EndSequence();
            return;
        }

        // Input can cancel before minimumDuration, because this check comes before the minimum
        // hold.
        if (cancelOnInput && subject.Inputs != null && EvaluateInputRisingEdge()) {
            lastExitReason = "input";
            EndSequence();
            return;
        }

        if (elapsed < minimumDuration)
            return;

        RCCP_DeformationSolver solver = subject.DeformationSolver;
        // Without a deformation solver, or before its islands are built, the sequence can only end
        // by duration, input, vehicle change or preemption.
        // Settled means the crumple has come to rest (no island awake); IsFullySettled means
        // undamaged, which a dented car never is again.
        bool solverSettled = solver != null && solver.IslandsBuilt && !solver.HasLiveIslands;
        if (solverSettled) {
            lastExitReason = "settled";
            EndSequence();
        }
    }

    #endregion

    #region Input cancel

    /// <summary>
    /// Inputs at or below 0.1 count as released. Steering is compared by magnitude, so either
    /// direction counts.
    /// </summary>
    private const float INPUT_CANCEL_THRESHOLD = 0.1f;

    private bool throttleHeldAtStart;
    private bool brakeHeldAtStart;
    private bool steerHeldAtStart;
    private bool handbrakeHeldAtStart;

    private void CaptureInputBaseline() {
        // Inputs already held when the sequence starts only cancel it once they are released and pressed again.
        throttleHeldAtStart = false;
        brakeHeldAtStart = false;
        steerHeldAtStart = false;
        handbrakeHeldAtStart = false;

        if (subject == null || subject.Inputs == null)
            return;

        RCCP_Input inputs = subject.Inputs;

        throttleHeldAtStart = inputs.throttleInput > INPUT_CANCEL_THRESHOLD;
        brakeHeldAtStart = inputs.brakeInput > INPUT_CANCEL_THRESHOLD;
        steerHeldAtStart = Mathf.Abs(inputs.steerInput) > INPUT_CANCEL_THRESHOLD;
        handbrakeHeldAtStart = inputs.handbrakeInput > INPUT_CANCEL_THRESHOLD;
    }

    private bool EvaluateInputRisingEdge() {
        RCCP_Input inputs = subject.Inputs;

        bool throttleNow = inputs.throttleInput > INPUT_CANCEL_THRESHOLD;
        bool brakeNow = inputs.brakeInput > INPUT_CANCEL_THRESHOLD;
        bool steerNow = Mathf.Abs(inputs.steerInput) > INPUT_CANCEL_THRESHOLD;
        bool handbrakeNow = inputs.handbrakeInput > INPUT_CANCEL_THRESHOLD;

        // Releasing an input clears its held-at-start flag, so the next press cancels. For
        // example, throttle held through the crash does nothing until it drops to 0.1 or below and
        // is pressed again.
        if (!throttleNow)
            throttleHeldAtStart = false;
        if (!brakeNow)
            brakeHeldAtStart = false;
        if (!steerNow)
            steerHeldAtStart = false;
        if (!handbrakeNow)
            handbrakeHeldAtStart = false;

        return (throttleNow && !throttleHeldAtStart)
            || (brakeNow && !brakeHeldAtStart)
            || (steerNow && !steerHeldAtStart)
            || (handbrakeNow && !handbrakeHeldAtStart);
    }

    #endregion

    #region Time override: capture before touch, restore verbatim on every exit path

    private void CaptureAndSlowTime() {
        // A second capture while time is slowed would record the slowed values as normal.
        if (timeCaptured)
            return;

        if (recovering) {
            // A new sequence fired while the previous one was still easing back: restore the previous capture first so this capture starts from the true time scale.
            Time.timeScale = capturedTimeScale;
            recovering = false;
        }

        capturedTimeScale = Time.timeScale;
        capturedFixedDeltaTime = Time.fixedDeltaTime;
        timeCaptured = true;

        // Both values are scaled by the same factor, so physics steps per real second stay the
        // same. At 0.25, a scale of 1 and a step of 0.02 become 0.25 and 0.005, still 50 steps
        // each real second.
        Time.timeScale = capturedTimeScale * slowMotionScale;
        Time.fixedDeltaTime = capturedFixedDeltaTime * slowMotionScale;

        OwnsTimeNow = true;
    }

    private void RestoreTime() {
        // Time is restored only once per capture; later calls do nothing.
        if (!timeCaptured)
            return;

        // fixedDeltaTime snaps back at once; timeScale eases back over recoverDuration when it is above zero.
        Time.fixedDeltaTime = capturedFixedDeltaTime;
        timeCaptured = false;

        if (recoverDuration > 0f) {
            recovering = true;
            recoverStartUnscaled = Time.unscaledTime;
            // Easing starts from the scale in effect at exit, even if something else changed it
            // during the sequence.
            recoverFromScale = Time.timeScale;
        } else {
            Time.timeScale = capturedTimeScale;
            OwnsTimeNow = false;
        }
    }

    #endregion

    #region Audio pitch: drop global pitch during the sequence, restore it on every exit

    // Exposed pitch parameter on the RCCP audio mixer.
    private const string MIXER_PITCH_PARAM = "RCCP_Pitch";

    // True only when SetFloat reported success; a missing mixer or an unexposed parameter leave this false, so ClearAudioPitch is a silent no-op.
    private bool audioApplied;

    private AudioMixer ResolveMixer() {
        RCCP_Settings settings = RCCP_Settings.Instance;

        if (settings == null || settings.audioMixer == null)
            return null;

        return settings.audioMixer.audioMixer;
    }

    private void ApplyAudioPitch() {
        // At a pitch of 1 the mixer is never touched and audioApplied stays false.
        if (Mathf.Approximately(crashPitch, 1f))
            return;

        AudioMixer mixer = ResolveMixer();

        if (mixer == null)
            return;

        audioApplied = mixer.SetFloat(MIXER_PITCH_PARAM, crashPitch);
    }

    /// <summary>
    /// Clears the exposed parameter so the mixer returns to its authored default.
    /// </summary>
    private void ClearAudioPitch() {
        if (!audioApplied)
            return;

        AudioMixer mixer = ResolveMixer();

        if (mixer != null)
            mixer.ClearFloat(MIXER_PITCH_PARAM);

        // The flag is cleared even when the mixer is gone, so a later exit does not try again.
        audioApplied = false;
    }

    #endregion

    #region Shot selection

    /// <summary>
    /// Twelve azimuths 30 degrees apart cover the full circle. With 2 elevations and 2 distances,
    /// at most 48 positions are tested.
    /// </summary>
    private const int CANDIDATE_AZIMUTHS = 12;
    private static readonly float[] CANDIDATE_ELEVATIONS = new float[] { 8f, 28f };
    private const float SELF_OCCLUSION_PENALTY = 10f;

    /// <summary>
    /// Tests whether the straight line from..to is blocked by anything other than the subject itself.
    /// </summary>
    private bool IsSightlineBlocked(Vector3 from, Vector3 to) {
        return IsSightlineBlocked(from, to, out _);
    }

    /// <summary>
    /// Same blocking test as the 2-argument overload, but also reports whether the line crosses the subject's own colliders. Hits on the subject do not count as blocking; a full result buffer does.
    /// </summary>
    private bool IsSightlineBlocked(Vector3 from, Vector3 to, out bool subjectCrossesLine) {
        subjectCrossesLine = false;

        Vector3 direction = to - from;
        float length = direction.magnitude;

        // A zero-length line has no direction to cast along and counts as clear.
        if (length <= Mathf.Epsilon)
            return false;

        int hitCount = Physics.RaycastNonAlloc(from, direction / length, sightlineBuffer, length, occlusionMask, QueryTriggerInteraction.Ignore);

        // A full buffer may have dropped hits, so the line cannot be shown clear.
        if (hitCount >= sightlineBuffer.Length)
            return true;

        Transform subjectRoot = subject != null ? subject.transform : null;
        bool blocked = false;

        for (int i = 0; i < hitCount; i++) {
            // IsChildOf is also true for the subject root itself.
            if (subjectRoot != null && sightlineBuffer[i].collider.transform.IsChildOf(subjectRoot))
                subjectCrossesLine = true;
            else
                blocked = true;
        }

        return blocked;
    }

    /// <summary>
    /// Picks a starting camera position around the anchor with a clear sightline, preferring positions that face the impact normal and look towards the vehicle. The full shot distance is tried first; half the distance only when no position at full distance is clear.
    /// </summary>
    public bool SelectShot(Vector3 anchor, Vector3 normal, out Vector3 position) {
        position = Vector3.zero;

        // Half distance is a fallback: with shotDistance 5, the search tries 5 m, then 2.5 m.
        float[] distances = new float[] { shotDistance, shotDistance * 0.5f };
        Vector3 subjectCenter = subject != null ? subject.transform.position : anchor;

        float bestScore = float.NegativeInfinity;
        bool found = false;

        for (int distanceIndex = 0; distanceIndex < distances.Length; distanceIndex++) {

            for (int azimuthIndex = 0; azimuthIndex < CANDIDATE_AZIMUTHS; azimuthIndex++) {

                float azimuth = 30f * azimuthIndex;

                for (int elevationIndex = 0; elevationIndex < CANDIDATE_ELEVATIONS.Length; elevationIndex++) {

                    Vector3 candidate = CandidatePosition(anchor, azimuth, CANDIDATE_ELEVATIONS[elevationIndex], distances[distanceIndex]);

                    if (candidate.y < anchor.y - 0.5f)
                        continue;

                    if (IsSightlineBlocked(candidate, anchor, out bool crossesSubject))
                        continue;

                    Vector3 toAnchor = (anchor - candidate).normalized;
                    // This is 1 when the camera sits straight out along the impact normal and -1
                    // when it is behind the surface.
                    float facing = Vector3.Dot(-toAnchor, normal.normalized);
                    // This is 1 when the anchor and the subject's centre lie in the same direction
                    // from the camera.
                    float towardSubject = Vector3.Dot(toAnchor, (subjectCenter - candidate).normalized);
                    float distancePenalty = distanceIndex * 0.5f;
                    // The other terms span at most 3.2 together, so a penalty of 10 puts every
                    // view that crosses the subject below every clear one. Such views are still
                    // used when nothing else is clear.
                    float occlusionPenalty = crossesSubject ? SELF_OCCLUSION_PENALTY : 0f;

                    float score = facing + towardSubject * 0.6f - distancePenalty - occlusionPenalty;

                    // The strict comparison keeps the earlier candidate on a tie.
                    if (score > bestScore) {
                        bestScore = score;
                        position = candidate;
                        found = true;
                    }

                }

            }

            if (found)
                break;

        }

        return found;
    }

    private Vector3 CandidatePosition(Vector3 anchor, float azimuthDegrees, float elevationDegrees, float distance) {
        Quaternion rotation = Quaternion.Euler(-elevationDegrees, azimuthDegrees, 0f);

        return anchor + rotation * Vector3.forward * distance;
    }

    #endregion
}
