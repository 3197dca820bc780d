using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;

// Assertion probe for RCCP_CrashCamera. Needs an active player vehicle and player camera in the
// scene. Drives the crash camera entirely itself (autoTrigger is switched off for most sections
// and only the dedicated trigger section exercises the impact path) so nothing depends on a real
// collision actually happening.
public class RCCP_CrashCamProbe : MonoBehaviour {

    /// <summary>
    /// This is Serializable with public fields so JsonUtility writes it into the report.
    /// </summary>
    [System.Serializable]
    public class CheckResult {
        public string name;
        public bool pass;
        public string detail;
    }

    [System.Serializable]
    public class ProbeReport {
        public CheckResult[] checks;
        public bool allPass = true;
    }

    private readonly List<CheckResult> results = new List<CheckResult>();
    private RCCP_CarController car;
    private RCCP_Camera cam;
    private RCCP_CrashCamera crashCam;

    /// <summary>
    /// The coroutine runs on this component, so the probe object has to stay active for the whole
    /// run.
    /// </summary>
    public void RunAll() => StartCoroutine(RunAllRoutine());

    private void Check(string name, bool pass, string detail) {
        results.Add(new CheckResult { name = name, pass = pass, detail = detail });
        Debug.Log("RCCP_CrashCamProbe: " + (pass ? "PASS " : "FAIL ") + name + " — " + detail);
    }

    // Real-time wait — unaffected by Time.timeScale, which this probe deliberately mutates and
    // needs to keep waiting for as it recovers between sections.
    private System.Collections.IEnumerator WaitReal(float seconds) {
        float started = Time.unscaledTime;
        while (Time.unscaledTime - started < seconds) yield return null;
    }

    // A synthetic "impact point" sitting in free space just off the nose: the furthest extent of
    // the vehicle's non-trigger collider bounds along its forward direction, plus a margin.
    private Vector3 SyntheticAnchorAhead() {
        Vector3 origin = car.transform.position;
        Vector3 forward = car.transform.forward;
        float extentAlongForward = 0f;

        Collider[] colliders = car.GetComponentsInChildren<Collider>();
        for (int i = 0; i < colliders.Length; i++) {
            Collider candidate = colliders[i];
            // Trigger volumes are skipped so they cannot push the anchor out beyond the solid
            // hull.
            if (candidate.isTrigger) continue;

            Bounds worldBounds = candidate.bounds;
            Vector3 worldMin = worldBounds.min, worldMax = worldBounds.max;
            // Each bit of the corner index picks min or max on one axis, so the 8 values cover
            // every corner of the box. Corner 5 (binary 101) is max x, min y, max z.
            for (int corner = 0; corner < 8; corner++) {
                Vector3 cornerWorld = new Vector3(
                    (corner & 1) == 0 ? worldMin.x : worldMax.x,
                    (corner & 2) == 0 ? worldMin.y : worldMax.y,
                    (corner & 4) == 0 ? worldMin.z : worldMax.z);
                // This projects onto the forward axis. The extent starts at 0, so corners behind
                // the origin never lower it.
                float along = Vector3.Dot(cornerWorld - origin, forward);
                if (along > extentAlongForward) extentAlongForward = along;
            }
        }

        // The nose extent is floored at 2 m and then padded by 1 m. Bounds reaching 2.6 m ahead
        // give an anchor 3.6 m ahead. With no non-trigger collider, or none reaching past the
        // origin, the extent stays 0 and the anchor lands 3 m ahead.
        return origin + forward * (Mathf.Max(extentAlongForward, 2f) + 1f);
    }

    // Time can still be ramping back after a just-ended sequence when a later section begins —
    // wait for the crash camera to be fully idle first. Bounded, so a stuck recovery still fails
    // the section on its own checks rather than hanging the whole run.
    private System.Collections.IEnumerator WaitForTimeIdle() {
        float started = Time.unscaledTime;
        while ((crashCam.InSequence || crashCam.IsRecoveringTime) && Time.unscaledTime - started < 10f) yield return null;
        // One more frame is always yielded, even when the camera is already idle, so every call
        // costs at least a frame.
        yield return null;
    }

    private System.Collections.IEnumerator RunAllRoutine() {
        results.Clear();

        car = RCCP_SceneManager.Instance.activePlayerVehicle;
        cam = RCCP_SceneManager.Instance.activePlayerCamera;

        // A missing vehicle or camera still writes a report, holding a single failed setup check.
        if (car == null || cam == null) {
            Check("setup", false, "No active player vehicle or camera in scene.");
            WriteReport();
            yield break;
        }

        crashCam = RCCP_CrashCamera.Instance;
        // Each section drives exactly one thing at a time — a stray auto-trigger firing mid-test
        // would fight the section's own BeginSequence.
        crashCam.autoTrigger = false;

        yield return SectionCameraMode();
        yield return WaitForTimeIdle();
        yield return SectionTimeRestore();
        yield return WaitForTimeIdle();
        yield return SectionTrigger();
        yield return WaitForTimeIdle();
        yield return SectionFacade();
        yield return WaitForTimeIdle();
        yield return SectionShotSelection();
        yield return WaitForTimeIdle();
        yield return SectionCameraMotion();
        yield return WaitForTimeIdle();
        yield return SectionExit();
        yield return WaitForTimeIdle();
        yield return SectionAudio();
        yield return WaitForTimeIdle();
        yield return SectionPhotoModeInterplay();
        yield return WaitForTimeIdle();

        // Leave the scene usable afterwards — a still-running sequence or still-distorted time
        // would otherwise outlive this probe and poison anything that runs next.
        crashCam.autoTrigger = false;
        // EndSequence is only called when a sequence is still running.
        if (crashCam.InSequence) crashCam.EndSequence();
        yield return WaitForTimeIdle();

        WriteReport();
    }

    private System.Collections.IEnumerator SectionCameraMode() {
        // TPS is forced first so there is a known mode, other than CRASH, for EndSequence to
        // restore.
        cam.ChangeCamera(RCCP_Camera.CameraMode.TPS);
        yield return WaitReal(0.2f);
        RCCP_Camera.CameraMode cameraModeBefore = cam.cameraMode;

        Vector3 anchor = SyntheticAnchorAhead();
        Vector3 normal = -car.transform.forward;
        bool began = crashCam.BeginSequence(car, anchor, normal);
        yield return WaitReal(0.2f);
        Check("crashcam-enters-crash-mode", began && cam.cameraMode == RCCP_Camera.CameraMode.CRASH,
            "began=" + began + " mode=" + cam.cameraMode);

        crashCam.EndSequence();
        yield return WaitReal(0.2f);
        Check("crashcam-restores-camera-mode", cam.cameraMode == cameraModeBefore,
            "before=" + cameraModeBefore + " after=" + cam.cameraMode);

        yield return WaitForTimeIdle();
    }

    private System.Collections.IEnumerator SectionTimeRestore() {
        // A non-default fixedDeltaTime, so a leaked scaling of it is detectable exactly.
        float originalFixed = Time.fixedDeltaTime;
        // This is set before WaitForTimeIdle and the baseline is read after it, so the baseline is
        // this value and not whatever a recovery was still writing.
        Time.fixedDeltaTime = 0.0125f; // any fixed non-default value works; only that BeginSequence scales from it and EndSequence restores it matters
        yield return WaitForTimeIdle();

        float beforeTimeScale = Time.timeScale;
        float beforeFixed = Time.fixedDeltaTime;

        Vector3 anchor = SyntheticAnchorAhead();
        Vector3 normal = -car.transform.forward;
        crashCam.BeginSequence(car, anchor, normal);

        yield return WaitReal(0.3f);
        Check("crashcam-slows-time", Time.timeScale < beforeTimeScale * 0.5f,
            "timeScale during sequence = " + Time.timeScale + " (was " + beforeTimeScale + ")");
        // The tolerance is 1e-6. With a slowMotionScale of 0.2, the expected value is 0.0125 × 0.2
        // = 0.0025.
        Check("crashcam-scales-fixeddeltatime", Mathf.Abs(Time.fixedDeltaTime - beforeFixed * crashCam.slowMotionScale) < 0.000001f,
            "fixedDeltaTime during sequence = " + Time.fixedDeltaTime + " expected " + (beforeFixed * crashCam.slowMotionScale));

        crashCam.EndSequence();
        yield return WaitForTimeIdle(); // recovery ramp back to the captured baseline

        // This is exact float equality, so recovery has to land on the captured value itself, not
        // merely near it.
        Check("crashcam-restores-timescale", Time.timeScale == beforeTimeScale,
            "after = " + Time.timeScale.ToString("R") + " before = " + beforeTimeScale.ToString("R"));
        Check("crashcam-restores-fixeddeltatime", Time.fixedDeltaTime == beforeFixed,
            "after = " + Time.fixedDeltaTime.ToString("R") + " before = " + beforeFixed.ToString("R"));

        // Re-entry-during-recovery: BeginSequence while IsRecoveringTime is still true must keep
        // the ORIGINAL baseline rather than capturing the mid-ramp timeScale as the new baseline.
        float originalMaximumDuration = crashCam.maximumDuration;
        crashCam.maximumDuration = 30f; // keep the duration timeout out of the way of these short sequences

        // This is captured after the first sequence has fully recovered, so it is the value the
        // re-entry must return to.
        float baselineScale = Time.timeScale;
        crashCam.BeginSequence(car, anchor, normal);
        yield return WaitReal(0.2f);
        crashCam.EndSequence();
        // The wait is a quarter of recoverDuration, capped at 0.1 s. A 1 s ramp gives 0.1 s and a
        // 0.2 s ramp gives 0.05 s, so the second BeginSequence lands early in the ramp whatever
        // its length.
        yield return WaitReal(Mathf.Min(0.1f, crashCam.recoverDuration * 0.25f)); // land the second BeginSequence inside the recovery ramp

        crashCam.BeginSequence(car, anchor, normal);
        yield return WaitReal(0.2f);
        crashCam.EndSequence();

        yield return WaitForTimeIdle();
        Check("crashcam-retrigger-during-recovery-keeps-baseline", Time.timeScale == baselineScale,
            "after re-entry during recovery, timeScale = " + Time.timeScale.ToString("R") + " expected " + baselineScale.ToString("R"));

        crashCam.maximumDuration = originalMaximumDuration;
        // fixedDeltaTime goes back to the value from before this section's override. It is not the
        // baseline captured mid-section.
        Time.fixedDeltaTime = originalFixed;
    }

    // Every trigger check delivers its impact through RCCP_CrashCamera.EvaluateImpact. The
    // impulse each check hands it is DERIVED from the vehicle's own mass (deltaV = impulse / mass),
    // not a fixed literal, so these checks stay on the right side of the delta-V threshold
    // (minimumDeltaV, in m/s) regardless of how heavy this scene's vehicle actually is.
    private System.Collections.IEnumerator SectionTrigger() {
        crashCam.autoTrigger = true;
        // The cooldown is cleared before each trigger check. Otherwise the previous check's
        // trigger would block the next one for reasons unrelated to what is being tested.
        crashCam.ResetCooldownForTesting();

        float carMass = car.Rigid.mass;
        Vector3 point = SyntheticAnchorAhead();
        Vector3 normal = -car.transform.forward;

        // Half the threshold — well clear of it.
        float weakImpulse = crashCam.minimumDeltaV * 0.5f * carMass;
        bool weakStarted = crashCam.EvaluateImpact(car, weakImpulse, point, normal);
        Check("crashcam-ignores-scrape", !weakStarted && !crashCam.InSequence,
            "weak impulse " + weakImpulse + " (deltaV " + (weakImpulse / carMass).ToString("F2") + ") started=" + weakStarted);

        // Comfortably above it (twice the threshold).
        float strongImpulse = crashCam.minimumDeltaV * 2f * carMass;
        bool strongStarted = crashCam.EvaluateImpact(car, strongImpulse, point, normal);
        Check("crashcam-triggers-above-threshold", strongStarted && crashCam.InSequence,
            "strong impulse " + strongImpulse + " (deltaV " + (strongImpulse / carMass).ToString("F2") + ") started=" + strongStarted);

        crashCam.EndSequence();
        // The cooldown check only means something if the cooldown outlasts recoverDuration + 0.3 s
        // of real time, which is what this wait consumes.
        yield return WaitReal(crashCam.recoverDuration + 0.3f);

        bool cooledStarted = crashCam.EvaluateImpact(car, strongImpulse, point, normal);
        Check("crashcam-cooldown-blocks-retrigger", !cooledStarted && !crashCam.InSequence,
            "retrigger inside cooldown started=" + cooledStarted);

        crashCam.ResetCooldownForTesting();
        Check("crashcam-null-vehicle-rejected",
            crashCam.EvaluateImpact(null, strongImpulse, point, normal) == false,
            "null vehicle impact rejected at the top-of-method guard");

        // A real non-player vehicle needs a second RCCP_CarController in the scene, which not
        // every scene guarantees — that case is reported as skipped rather than failed.
        crashCam.ResetCooldownForTesting();
        RCCP_CarController otherVehicle = null;
        RCCP_CarController[] allVehicles = FindObjectsByType<RCCP_CarController>(FindObjectsSortMode.None);
        for (int i = 0; i < allVehicles.Length; i++) {
            if (allVehicles[i] != car) { otherVehicle = allVehicles[i]; break; }
        }

        // A skip is recorded as a pass, so it never turns allPass false.
        if (otherVehicle == null)
            Check("crashcam-ignores-non-player-vehicle", true,
                "SKIPPED - no second RCCP_CarController in this scene to act as the non-player decoy.");
        else {
            bool otherStarted = crashCam.EvaluateImpact(otherVehicle, strongImpulse, point, normal);
            Check("crashcam-ignores-non-player-vehicle", !otherStarted && !crashCam.InSequence,
                "non-player impact (" + otherVehicle.name + ") started=" + otherStarted);
        }

        // Photo mode must win over a trigger arriving while it's active.
        crashCam.ResetCooldownForTesting();
        RCCP.EnterPhotoMode();
        yield return WaitReal(0.2f);
        bool duringPhotoStarted = crashCam.EvaluateImpact(car, strongImpulse, point, normal);
        Check("crashcam-photomode-wins", !duringPhotoStarted && !crashCam.InSequence,
            "impact during photo mode started=" + duringPhotoStarted);

        RCCP.ExitPhotoMode();
        yield return WaitReal(0.2f);
        // The cooldown is cleared and autoTrigger switched off again, so nothing from this section
        // can trigger or block the next one.
        crashCam.ResetCooldownForTesting();
        crashCam.autoTrigger = false;
    }

    private System.Collections.IEnumerator SectionFacade() {
        crashCam.autoTrigger = false;
        crashCam.ResetCooldownForTesting();

        bool facadeStarted = RCCP.TriggerCrashCam();
        yield return WaitReal(0.2f);
        bool facadeInSequence = crashCam.InSequence;
        Check("crashcam-facade-trigger-works", facadeStarted && facadeInSequence,
            "RCCP.TriggerCrashCam()=" + facadeStarted + " InSequence=" + facadeInSequence +
            " (real facade anchor = player position + forward * 2, i.e. inside the hull)");

        crashCam.EndSequence();
        yield return WaitForTimeIdle();
    }

    // ---------------------------------------------------------------
    // Shot selection: open space, then an anchor fully boxed in so
    // that no candidate shot is usable.
    // ---------------------------------------------------------------
    private System.Collections.IEnumerator SectionShotSelection() {
        crashCam.ResetCooldownForTesting();
        Vector3 openAnchor = SyntheticAnchorAhead();
        Vector3 normal = -car.transform.forward;

        // Sanity: the open-space case.
        Vector3 bestPoint;
        bool found = crashCam.SelectShot(openAnchor, normal, out bestPoint);
        Check("crashcam-finds-open-shot", found, "open-space shot found=" + found + " at " + bestPoint);

        // A remote anchor enclosed on all six sides by thin boxes, sized from shotDistance.
        Vector3 remoteAnchor = car.transform.position + car.transform.right * 30f + Vector3.up * 1f;
        GameObject occluderBox = new GameObject("CrashCamProbeBox");
        occluderBox.transform.position = remoteAnchor;
        // Each face sits faceOffset from the centre and spans 4 × faceOffset, so neighbouring
        // faces overlap and close the box. With shotDistance 10, faces are 2 m out and 8 m square,
        // and any line leaving the anchor past 2 m crosses one.
        float faceOffset = crashCam.shotDistance * 0.2f;
        Vector3[] boxOffsets = {
            new Vector3( faceOffset,  0,  0), new Vector3(-faceOffset,  0,  0),
            new Vector3(0,  faceOffset,  0), new Vector3(0, -faceOffset,  0),
            new Vector3(0,  0,  faceOffset), new Vector3(0,  0, -faceOffset)
        };
        Vector3[] boxScales = {
            new Vector3(0.2f, faceOffset * 4f, faceOffset * 4f), new Vector3(0.2f, faceOffset * 4f, faceOffset * 4f),
            new Vector3(faceOffset * 4f, 0.2f, faceOffset * 4f), new Vector3(faceOffset * 4f, 0.2f, faceOffset * 4f),
            new Vector3(faceOffset * 4f, faceOffset * 4f, 0.2f), new Vector3(faceOffset * 4f, faceOffset * 4f, 0.2f)
        };
        for (int i = 0; i < boxOffsets.Length; i++) {
            GameObject face = GameObject.CreatePrimitive(PrimitiveType.Cube);
            face.transform.SetParent(occluderBox.transform);
            face.transform.localPosition = boxOffsets[i];
            face.transform.localScale = boxScales[i];
            // Only the renderer is removed. The primitive's BoxCollider stays, so the faces are
            // invisible but still block Linecasts.
            Destroy(face.GetComponent<MeshRenderer>());
        }

        yield return WaitReal(0.3f); // let the scene's collider transforms settle before Linecasts sample them

        Vector3 remoteResult;
        bool occludedFound = crashCam.SelectShot(remoteAnchor, normal, out remoteResult);
        Check("crashcam-rejects-occluded-shots", !occludedFound,
            "fully-boxed shot found=" + occludedFound);

        // BeginSequence must decline in that same situation and leave time and camera untouched.
        float preAbortTimeScale = Time.timeScale;
        RCCP_Camera.CameraMode preAbortCameraMode = cam.cameraMode;
        bool started = crashCam.BeginSequence(car, remoteAnchor, normal);
        // Declining must be side-effect free: timeScale and camera mode have to read the same as
        // just before the call.
        Check("crashcam-aborts-when-fully-occluded", !started && !crashCam.InSequence
              && Time.timeScale == preAbortTimeScale && cam.cameraMode == preAbortCameraMode,
            "started=" + started + " timeScale=" + Time.timeScale + " mode=" + cam.cameraMode);

        // Destroy takes effect at the end of the frame, and the wait below lets the box be gone
        // before the next section casts rays.
        Destroy(occluderBox);

        yield return WaitReal(0.3f);
    }

    // Camera-motion assertions, sampled every frame over one second of real time: the shot must
    // travel, push in towards the anchor and never lose line of sight to it.
    private System.Collections.IEnumerator SectionCameraMotion() {
        crashCam.ResetCooldownForTesting();
        Vector3 anchor = SyntheticAnchorAhead();
        Vector3 normal = -car.transform.forward;

        if (!crashCam.BeginSequence(car, anchor, normal)) {
            Check("crashcam-shot-moves", false, "BeginSequence declined - no viable shot in this scene.");
            Check("crashcam-shot-stays-unoccluded", false, "BeginSequence declined - no viable shot in this scene.");
            yield break;
        }

        // The start position is read right after BeginSequence returns, so movement is measured
        // from the shot's opening frame.
        Vector3 startPosition = crashCam.transform.position;
        float startDistance = Vector3.Distance(startPosition, crashCam.AnchorPoint);
        bool everOccluded = false;
        float started = Time.unscaledTime;
        // The window is 1 s of real time whatever the slow motion. A single occluded frame in it
        // fails the check.
        while (Time.unscaledTime - started < 1.0f) {
            if (Physics.Linecast(crashCam.transform.position, crashCam.AnchorPoint, crashCam.occlusionMask, QueryTriggerInteraction.Ignore))
                everOccluded = true;
            yield return null;
        }
        Vector3 endPosition = crashCam.transform.position;
        float endDistance = Vector3.Distance(endPosition, crashCam.AnchorPoint);

        Check("crashcam-shot-moves", Vector3.Distance(startPosition, endPosition) > 0.5f,
            "travelled " + Vector3.Distance(startPosition, endPosition).ToString("F2") + " m in 1 s real");
        Check("crashcam-shot-pushes-in", endDistance < startDistance, "distance " + startDistance.ToString("F2") + " -> " + endDistance.ToString("F2"));
        Check("crashcam-shot-stays-unoccluded", !everOccluded, "occluded at some point during the move = " + everOccluded);

        crashCam.EndSequence();
        yield return WaitReal(crashCam.recoverDuration + 0.3f);
    }

    // ---------------------------------------------------------------
    // The exit conditions: max duration, held-then-released input, and
    // the deformation solver settling.
    // ---------------------------------------------------------------
    private System.Collections.IEnumerator SectionExit() {
        crashCam.ResetCooldownForTesting();
        Vector3 anchor = SyntheticAnchorAhead();
        Vector3 normal = -car.transform.forward;

        float originalMax = crashCam.maximumDuration;
        float originalMin = crashCam.minimumDuration;
        bool originalCancelOnInput = crashCam.cancelOnInput;
        // The timeout is 1.2 s and the minimum 0.3 s. The check allows up to 3 s real, and the
        // loop gives up at 5 s so a sequence that never ends still fails.
        crashCam.maximumDuration = 1.2f;
        crashCam.minimumDuration = 0.3f;
        // Disable input cancellation so the maximum-duration timeout is what's actually under test.
        crashCam.cancelOnInput = false;

        if (!crashCam.BeginSequence(car, anchor, normal)) {
            Check("crashcam-exits-on-duration", false, "BeginSequence declined - no viable shot in this scene.");
        } else {
            float t0 = Time.unscaledTime;
            while (crashCam.InSequence && Time.unscaledTime - t0 < 5f) yield return null;
            float elapsed = Time.unscaledTime - t0;
            Check("crashcam-exits-on-duration", !crashCam.InSequence && elapsed < 3f,
                "auto-exited after " + elapsed.ToString("F2") + " s real, reason=" + crashCam.LastExitReason);
        }
        yield return WaitReal(crashCam.recoverDuration + 0.3f);

        // Exit on input — a throttle already held before the sequence began must not cancel it;
        // only a fresh press after a release may.
        crashCam.ResetCooldownForTesting();
        crashCam.maximumDuration = 10f; // out of the way — the input path is under test, not timeout
        crashCam.cancelOnInput = true;
        crashCam.minimumDuration = 5f;

        RCCP_Inputs heldThrottle = new RCCP_Inputs();
        heldThrottle.throttleInput = 1f;
        // The throttle is already held for 0.3 s before BeginSequence, so the sequence starts with
        // input down and must treat it as stale.
        car.Inputs.OverrideInputs(heldThrottle);

        yield return WaitReal(0.3f);
        if (!crashCam.BeginSequence(car, anchor, normal)) {
            Check("crashcam-held-input-does-not-cancel", false, "BeginSequence declined - no viable shot in this scene.");
            Check("crashcam-cancel-on-input", false, "BeginSequence declined - no viable shot in this scene.");
            // The override is dropped on both branches, so the vehicle's own input returns whether
            // or not the sequence began.
            car.Inputs.DisableOverrideInputs();
        } else {
            yield return WaitReal(1.5f);
            Check("crashcam-held-input-does-not-cancel", crashCam.InSequence, "still running with throttle held for 1.5 s real, reason=" + crashCam.LastExitReason);

            RCCP_Inputs released = new RCCP_Inputs();
            released.throttleInput = 0f;
            car.Inputs.OverrideInputs(released);
            yield return WaitReal(0.3f);
            RCCP_Inputs pressed = new RCCP_Inputs();
            pressed.throttleInput = 1f;
            car.Inputs.OverrideInputs(pressed);

            float started = Time.unscaledTime;
            while (crashCam.InSequence && Time.unscaledTime - started < 3f) yield return null;
            float cancelElapsed = Time.unscaledTime - started;
            Check("crashcam-cancel-on-input", !crashCam.InSequence, "cancelled after " + cancelElapsed.ToString("F2") + " s of a fresh press, reason=" + crashCam.LastExitReason);
            car.Inputs.DisableOverrideInputs();
        }
        yield return WaitReal(crashCam.recoverDuration + 0.3f);

        // Exit on solver settled.
        crashCam.ResetCooldownForTesting();
        crashCam.maximumDuration = 10f;
        crashCam.minimumDuration = 0.3f;
        crashCam.cancelOnInput = false;

        RCCP_DeformationSolver solver = car.DeformationSolver;
        // A missing or unbuilt solver is reported as a skipped pass rather than a failure.
        if (solver == null || !solver.IslandsBuilt) {
            Check("crashcam-exits-on-solver-settled", true, "SKIPPED - no built RCCP_DeformationSolver on this vehicle (demo damage scene required).");
        } else if (!crashCam.BeginSequence(car, anchor, normal)) {
            Check("crashcam-exits-on-solver-settled", false, "BeginSequence declined - no viable shot in this scene.");
        } else {
            float t0 = Time.unscaledTime;
            // maximumDuration is 10 s here, so an exit well before it comes from the solver
            // settling rather than the timeout.
            while (crashCam.InSequence && Time.unscaledTime - t0 < 12f) yield return null;
            float t1 = Time.unscaledTime - t0;
            // The 8 s limit is below the 10 s maximumDuration, so an exit in time cannot be the
            // timeout.
            Check("crashcam-exits-on-solver-settled", !crashCam.InSequence && t1 < 8f,
                "exited after " + t1.ToString("F2") + " s, reason=" + crashCam.LastExitReason);
        }

        crashCam.maximumDuration = originalMax;
        crashCam.minimumDuration = originalMin;
        crashCam.cancelOnInput = originalCancelOnInput;
        yield return WaitReal(crashCam.recoverDuration + 0.3f);
    }

    // ---------------------------------------------------------------
    // After EndSequence the mixer pitch parameter must be back at the
    // value it had before the sequence began.
    // ---------------------------------------------------------------
    private System.Collections.IEnumerator SectionAudio() {
        crashCam.ResetCooldownForTesting();

        RCCP_Settings settings = RCCP_Settings.Instance;
        AudioMixer mixer = settings != null && settings.audioMixer != null ? settings.audioMixer.audioMixer : null;
        if (mixer == null) {
            Check("crashcam-clears-mixer-pitch", true, "SKIPPED - no mixer assigned on RCCP_Settings.");
            yield break;
        }

        float servicePitch;
        // GetFloat returns false when the mixer does not expose the parameter. That case is
        // skipped rather than failed.
        bool hasParameter = mixer.GetFloat("RCCP_Pitch", out servicePitch);
        if (!hasParameter) {
            Check("crashcam-clears-mixer-pitch", true, "SKIPPED - RCCP_Pitch not exposed on this mixer (fail-soft path).");
            yield break;
        }

        Vector3 anchor = SyntheticAnchorAhead();
        if (!crashCam.BeginSequence(car, anchor, -car.transform.forward)) {
            Check("crashcam-clears-mixer-pitch", false, "BeginSequence declined - no viable shot in this scene.");
            yield break;
        }

        yield return WaitReal(0.3f);
        float duringPitch;
        mixer.GetFloat("RCCP_Pitch", out duringPitch);

        crashCam.EndSequence();
        yield return WaitReal(crashCam.recoverDuration + 0.3f);
        float afterPitch;
        mixer.GetFloat("RCCP_Pitch", out afterPitch);

        // The pitch is compared with its value before the sequence, using Approximately because
        // the mixer stores it as a float.
        Check("crashcam-clears-mixer-pitch", Mathf.Approximately(afterPitch, servicePitch),
            "authored=" + servicePitch + " during=" + duringPitch + " after=" + afterPitch);
    }

    // ---------------------------------------------------------------
    // Photo mode arriving mid-sequence or mid-recovery must freeze time
    // completely, and time must return to the baseline once it exits.
    // ---------------------------------------------------------------
    private System.Collections.IEnumerator SectionPhotoModeInterplay() {
        crashCam.autoTrigger = false;
        crashCam.ResetCooldownForTesting();

        float originalMax = crashCam.maximumDuration;
        float originalMin = crashCam.minimumDuration;
        bool originalCancelOnInput = crashCam.cancelOnInput;
        crashCam.maximumDuration = 30f;
        // Both limits are 30 s, far longer than this section runs, so neither can end a sequence
        // while photo mode is being tested.
        crashCam.minimumDuration = 30f; // nothing but this probe's own drive is allowed to end the sequence here
        crashCam.cancelOnInput = false; // nothing in this section should be able to end the sequence except the drive under test

        // Let any recovery still active from the previous section drain BEFORE the baseline is
        // captured, otherwise the baseline itself is mid-ramp.
        yield return WaitForTimeIdle();
        float baseline = Time.timeScale;
        Vector3 anchor = SyntheticAnchorAhead();
        Vector3 normal = -car.transform.forward;

        bool began = crashCam.BeginSequence(car, anchor, normal);
        yield return WaitReal(0.3f);
        float duringSequence = Time.timeScale;

        RCCP.EnterPhotoMode();
        yield return WaitReal(0.3f);
        float duringPhoto = Time.timeScale;

        RCCP.ExitPhotoMode();
        yield return WaitForTimeIdle();
        yield return WaitReal(0.2f);
        float afterPhoto = Time.timeScale;
        // During photo mode, timeScale must be exactly 0. Afterwards it must equal the baseline
        // exactly, not just be close.
        Check("crashcam-photomode-during-sequence-restores-timescale", began && duringPhoto == 0f && afterPhoto == baseline,
            "began=" + began + " baseline=" + baseline.ToString("R") + " duringSequence=" + duringSequence.ToString("R") + " duringPhoto=" + duringPhoto.ToString("R") + " (must be exactly 0 — the freeze has to hold) afterPhoto=" + afterPhoto.ToString("R"));

        // Same interplay, but photo mode arrives while recovery is still ramping time back up.
        crashCam.ResetCooldownForTesting();
        bool began2 = crashCam.BeginSequence(car, anchor, normal);
        yield return WaitReal(0.3f);
        crashCam.EndSequence();
        yield return WaitReal(Mathf.Min(0.1f, crashCam.recoverDuration * 0.25f)); // land inside the recovery ramp

        // This is recorded so that missing the ramp fails the check instead of passing it
        // vacuously.
        bool midRamp = crashCam.IsRecoveringTime;
        float rampScale = Time.timeScale;
        RCCP.EnterPhotoMode();
        yield return WaitReal(0.3f);
        float duringPhoto2 = Time.timeScale;
        RCCP.ExitPhotoMode();
        yield return WaitForTimeIdle();
        yield return WaitReal(0.2f);
        float afterPhoto2 = Time.timeScale;

        Check("crashcam-photomode-during-recovery-restores-timescale",
            began2 && midRamp && duringPhoto2 == 0f && afterPhoto2 == baseline,
            "began=" + began2 + " caughtMidRamp=" + midRamp + " baseline=" + baseline.ToString("R") +
            " rampScaleAtEntry=" + rampScale.ToString("R") + " duringPhoto=" + duringPhoto2.ToString("R") +
            " (must be exactly 0 — the freeze has to hold) afterPhoto=" + afterPhoto2.ToString("R"));

        crashCam.maximumDuration = originalMax;
        crashCam.minimumDuration = originalMin;
        crashCam.cancelOnInput = originalCancelOnInput;
    }

    private void WriteReport() {
        // allPass starts true and only a failing check clears it. An empty list would stay true,
        // but every path adds at least one check before writing.
        ProbeReport report = new ProbeReport { checks = results.ToArray() };
        foreach (CheckResult check in results) {
            if (!check.pass) { report.allPass = false; break; }
        }

        string dir = Path.Combine(Application.persistentDataPath, "RCCP_CrashCamProbe");
        // This does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        // The name carries a timestamp to the second. Two runs within the same second share a
        // path, and the later write replaces the earlier.
        string filePath = Path.Combine(dir, "report_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
        File.WriteAllText(filePath, JsonUtility.ToJson(report, true));
        Debug.Log("RCCP_CrashCamProbe: DONE allPass=" + report.allPass + " -> " + filePath);
    }
}
