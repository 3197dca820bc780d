/*
 * RunAll starts a coroutine that builds a list of camera modes and runs each one twice, first with
 * collision effects on and then off. It drives RunCase by stepping its enumerator by hand, so the
 * cases run one after another and all share the cam field. Each case returns one CaseResult into a
 * ProbeReport. After the loop it restores the camera's original mode and effects flag, computes
 * allPass, and saves the report as JSON in a file named by local time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Read-only probe: for every available camera mode, re-asserts the mode through ChangeCamera and
/// verifies the pivot actually settles where that mode puts it — and does it again after a
/// forced collision shake. Writes a JSON report to Application.persistentDataPath/RCCP_CameraModeProbe.
/// Trigger with probe.RunAll() from Play mode.
/// </summary>
public class RCCP_CameraModeProbe : MonoBehaviour {

	/// <summary>
	/// The two waits use WaitForSecondsRealtime, so they ignore Time.timeScale; the tolerance is a
	/// distance in the pivot's local space.
	/// </summary>
	public float settleSeconds = 2f;
	public float shakeDecaySeconds = 4f;
	public float positionTolerance = 0.25f;

	[Serializable]
	public class CaseResult {
		public string cameraMode;
		public bool collisionEffects;
		public Vector3 expectedBase;
		public Vector3 settledPivotLocalPos;
		public float settledError;
		public bool pass;
		public string note;
		/// <summary>
		/// Stays -1 when the case ran with collision effects off, because no shake is triggered
		/// then.
		/// </summary>
		public float postShakeError = -1f;
	}

	[Serializable]
	public class ProbeReport {
		public string vehicleName;
		public bool allPass;
		public List<CaseResult> cases = new List<CaseResult>();
	}

	/// <summary>
	/// Set at the start of each run and read by RunCase and ExpectedBase.
	/// </summary>
	private RCCP_Camera cam;

	public void RunAll() {
		StartCoroutine(RunAllRoutine());
	}

	private IEnumerator RunAllRoutine() {
		cam = FindAnyObjectByType<RCCP_Camera>();
		if (!cam || !cam.pivot) {
			Debug.LogError("RCCP_CameraModeProbe: no RCCP_Camera (with pivot) in the scene.");
			yield break;
		}
		if (!cam.cameraTarget.playerVehicle) {
			Debug.LogError("RCCP_CameraModeProbe: RCCP_Camera has no player vehicle.");
			yield break;
		}

		ProbeReport report = new ProbeReport();
		report.vehicleName = cam.cameraTarget.playerVehicle.name;

		bool originalEffects = cam.enableCollisionEffects;
		RCCP_Camera.CameraMode originalMode = cam.cameraMode;

		List<RCCP_Camera.CameraMode> modes = new List<RCCP_Camera.CameraMode>();
		modes.Add(RCCP_Camera.CameraMode.TPS);
		modes.Add(RCCP_Camera.CameraMode.TOP);
		// TPS and TOP are always tested, while FPS and WHEEL are tested only when the target has a
		// hood or wheel camera, so a run has between 4 and 8 cases.
		if (cam.cameraTarget.HoodCamera) modes.Add(RCCP_Camera.CameraMode.FPS);
		if (cam.cameraTarget.WheelCamera) modes.Add(RCCP_Camera.CameraMode.WHEEL);

		foreach (RCCP_Camera.CameraMode mode in modes) {
			foreach (bool effects in new bool[] { true, false }) {
				CaseResult r = null;
				// The callback hands the result back because an iterator cannot return a value,
				// and yielding runner.Current passes each wait on to Unity.
				IEnumerator runner = RunCase(mode, effects, delegate (CaseResult res) { r = res; });
				while (runner.MoveNext()) yield return runner.Current;
				report.cases.Add(r);
			}
		}

		// Leave the camera exactly the way the player had it.
		cam.enableCollisionEffects = originalEffects;
		cam.ChangeCamera(originalMode);

		report.allPass = true;
		for (int i = 0; i < report.cases.Count; i++) {
			if (!report.cases[i].pass) report.allPass = false;
		}

		string folder = Path.Combine(Application.persistentDataPath, "RCCP_CameraModeProbe");
		if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
		string file = Path.Combine(folder, "CameraModeProbe_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
		File.WriteAllText(file, JsonUtility.ToJson(report, true));

		Debug.Log("RCCP_CameraModeProbe: " + (report.allPass ? "ALL PASS" : "FAILURES") + " (" + report.cases.Count + " cases). Report: " + file);
	}

	private IEnumerator RunCase(RCCP_Camera.CameraMode mode, bool effects, Action<CaseResult> done) {
		CaseResult r = new CaseResult();
		r.cameraMode = mode.ToString();
		r.collisionEffects = effects;

		cam.enableCollisionEffects = effects;
		cam.ChangeCamera(mode);
		yield return new WaitForSecondsRealtime(settleSeconds);

		r.expectedBase = ExpectedBase(mode);
		r.settledPivotLocalPos = cam.pivot.transform.localPosition;
		r.settledError = Vector3.Distance(r.settledPivotLocalPos, r.expectedBase);
		// For example, with a tolerance of 0.25, a pivot at (0, 0.1, -0.2) against a zero base is
		// about 0.224 away and passes.
		bool settledOk = r.settledError <= positionTolerance;

		bool postShakeOk = true;
		if (effects) {
			// Waits shakeDecaySeconds after the shake, then measures again against the same mode
			// base.
			cam.TriggerCollisionShake(1f);
			yield return new WaitForSecondsRealtime(shakeDecaySeconds);

			r.postShakeError = Vector3.Distance(cam.pivot.transform.localPosition, ExpectedBase(mode));
			postShakeOk = r.postShakeError <= positionTolerance;
		}

		r.pass = settledOk && postShakeOk;
		// When both checks fail, the note reports only the settle failure.
		if (!settledOk) {
			r.note = "Pivot settled " + r.settledError.ToString("F3") + " away from the expected base — collision system is stomping the mode-authored pivot offset.";
		} else if (!postShakeOk) {
			r.note = "Pivot did not return to the mode base after a collision shake (error " + r.postShakeError.ToString("F3") + ").";
		} else {
			r.note = "OK";
		}
		done(r);
	}

	private Vector3 ExpectedBase(RCCP_Camera.CameraMode mode) {
		// TOP expects the pivot pulled back along local z by topCameraDistance, so a distance of
		// 10 gives (0, 0, -10). Every other mode expects the pivot at its parent's origin.
		if (mode == RCCP_Camera.CameraMode.TOP) return new Vector3(0f, 0f, -cam.topCameraDistance);
		return Vector3.zero;
	}

}
