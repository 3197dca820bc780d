using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Records every active vehicle of the scene into replay clips and plays a clip back on the same vehicles,
    /// taking their control away while it plays. Playback can be paused, resumed, sought, rewound and sped up
    /// or slowed down; state, progress and the end of a recording are raised as static events.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Replay/CCDS Replay Manager")]
    public class CCDS_ReplayManager : CCDS_Singleton<CCDS_ReplayManager>
    {
        #region Enums

        public enum ReplayState
        {
            Neutral,
            Recording,
            Playing,
            Paused,
            Rewinding
        }

        /// <summary>
        /// PlayerInputs records the raw player inputs (_P); VehicleInputs the processed inputs the vehicle used (_V).
        /// </summary>
        public enum InputRecordMode
        {
            PlayerInputs,
            VehicleInputs
        }

        #endregion

        #region Settings

        [Tooltip("Recorded frames per second.")]
        [Range(10, 60)]
        public int frameRate = 30;

        [Tooltip("Which input values are recorded and fed back on playback.")]
        public InputRecordMode inputRecordMode = InputRecordMode.VehicleInputs;

        [Tooltip("Playback speed multiplier; rewinding runs back at the same speed.")]
        [Range(0.1f, 4f)]
        public float playbackSpeed = 1f;

        #endregion

        #region Events

        /// <summary>Raised with the new state each time it changes.</summary>
        public static event System.Action<ReplayState> OnReplayStateChanged;

        /// <summary>Raised with the playback position, 0 to 1, as playback moves.</summary>
        public static event System.Action<float> OnPlaybackProgress;

        /// <summary>Raised with the finished clip when a recording stops.</summary>
        public static event System.Action<CCDS_ReplayClip> OnRecordingStopped;

        #endregion

        #region State

        private readonly List<CCDS_ReplayClip> recordedClips = new List<CCDS_ReplayClip>();
        private CCDS_ReplayClip recordingClip;
        private float recordingTime;
        private float nextFrameTime;
        private ReplayState stateBeforeRewind = ReplayState.Playing;

        /// <summary>The vehicles a clip plays on, by recorded id, with the control flags they had before.</summary>
        private readonly Dictionary<int, PlaybackVehicle> playbackVehicles = new Dictionary<int, PlaybackVehicle>();

        private class PlaybackVehicle
        {
            public RCCP_CarController vehicle;
            public bool canControl;
            public bool externalControl;
            public bool overridePlayerInputs;
            public bool overrideExternalInputs;
            public bool overrideGear;
        }

        public ReplayState CurrentState { get; private set; } = ReplayState.Neutral;

        public bool IsRecording => CurrentState == ReplayState.Recording;

        /// <summary>True while a clip is loaded for playback: playing, paused or rewinding.</summary>
        public bool IsPlaying => CurrentState == ReplayState.Playing || CurrentState == ReplayState.Paused || CurrentState == ReplayState.Rewinding;

        /// <summary>The clip being played, or null.</summary>
        public CCDS_ReplayClip CurrentClip { get; private set; }

        /// <summary>Seconds from the start of the clip being played.</summary>
        public float CurrentPlaybackTime { get; private set; }

        public float TotalDuration => CurrentClip != null ? CurrentClip.Duration : 0f;

        /// <summary>The finished clips, oldest first.</summary>
        public IReadOnlyList<CCDS_ReplayClip> RecordedClips => recordedClips;

        #endregion

        #region Unity Callbacks

        private void FixedUpdate()
        {
            float step = Time.fixedDeltaTime;

            switch (CurrentState)
            {
                case ReplayState.Recording:
                    recordingTime += step;
                    if (recordingTime >= nextFrameTime)
                    {
                        CaptureFrame();
                    }
                    break;

                case ReplayState.Playing:
                    CurrentPlaybackTime += step * playbackSpeed;
                    if (CurrentPlaybackTime >= TotalDuration)
                    {
                        // The last frame is shown before control goes back.
                        CurrentPlaybackTime = TotalDuration;
                        ApplyFrameAtTime(CurrentPlaybackTime, true);
                        RaiseProgress();
                        StopPlayback();
                        return;
                    }
                    ApplyFrameAtTime(CurrentPlaybackTime, true);
                    RaiseProgress();
                    break;

                case ReplayState.Rewinding:
                    CurrentPlaybackTime = Mathf.Max(0f, CurrentPlaybackTime - step * playbackSpeed);
                    ApplyFrameAtTime(CurrentPlaybackTime, false);
                    RaiseProgress();
                    if (CurrentPlaybackTime <= 0f)
                    {
                        // Rewinding stops at the start and waits there.
                        SetState(ReplayState.Paused);
                    }
                    break;

                case ReplayState.Paused:
                    // The vehicles are held on the shown frame.
                    ApplyFrameAtTime(CurrentPlaybackTime, false);
                    break;
            }
        }

        #endregion

        #region Recording

        /// <summary>
        /// Starts recording every active vehicle; a playback in progress is stopped first. A null name gives
        /// "Replay N".
        /// </summary>
        public void StartRecording(string clipName)
        {
            if (IsRecording)
            {
                return;
            }

            if (IsPlaying)
            {
                StopPlayback();
            }

            recordingClip = new CCDS_ReplayClip
            {
                clipName = string.IsNullOrEmpty(clipName) ? "Replay " + (recordedClips.Count + 1) : clipName,
                frameRate = frameRate,
                recordedTime = System.DateTime.Now
            };
            recordingTime = 0f;
            nextFrameTime = 0f;

            // The first frame is taken at once, so the clip starts where the vehicles are now.
            CaptureFrame();
            SetState(ReplayState.Recording);
            CCDS.DebugLog("[Replay] Recording started: " + recordingClip.clipName);
        }

        /// <summary>
        /// Stops recording, keeps the clip in <see cref="RecordedClips"/> and returns it; null when not recording.
        /// </summary>
        public CCDS_ReplayClip StopRecording()
        {
            if (!IsRecording)
            {
                return null;
            }

            // A closing frame marks where the vehicles were when recording stopped.
            if (recordingTime > nextFrameTime - 1f / frameRate)
            {
                CaptureFrame();
            }

            CCDS_ReplayClip clip = recordingClip;
            recordingClip = null;
            clip.FinalizeRecording();
            recordedClips.Add(clip);

            SetState(ReplayState.Neutral);
            CCDS.DebugLog("[Replay] Recording stopped: " + clip.clipName + ", " + clip.FrameCount + " frames, " + clip.Duration.ToString("F2") + " s");
            OnRecordingStopped?.Invoke(clip);
            return clip;
        }

        /// <summary>Stops a recording and returns its clip, or starts one and returns null.</summary>
        public CCDS_ReplayClip ToggleRecording(string clipName)
        {
            if (IsRecording)
            {
                return StopRecording();
            }

            StartRecording(clipName);
            return null;
        }

        private void CaptureFrame()
        {
            var frame = new CCDS_ReplayFrame { timestamp = recordingTime };

            foreach (RCCP_CarController vehicle in FindObjectsByType<RCCP_CarController>(FindObjectsSortMode.None))
            {
                frame.vehicleData.Add(CCDS_VehicleReplayRecorder.CaptureFrame(vehicle, inputRecordMode));
            }

            recordingClip.AddFrame(frame);
            nextFrameTime = recordingTime + 1f / frameRate;
        }

        #endregion

        #region Playback

        /// <summary>Plays the newest recorded clip from its start.</summary>
        public void PlayLastRecording()
        {
            if (recordedClips.Count == 0)
            {
                CCDS.DebugLogWarning("[Replay] No recording to play.");
                return;
            }

            StartPlayback(recordedClips[recordedClips.Count - 1], 0f);
        }

        /// <summary>
        /// Plays the clip from startTime (clamped to the clip) on the vehicles it recorded that are still in the
        /// scene, taking their control away until playback stops. A recording is stopped first, and so is a
        /// playback in progress, so the control flags saved are always the vehicles' own.
        /// </summary>
        public void StartPlayback(CCDS_ReplayClip clip, float startTime)
        {
            if (clip == null || clip.FrameCount == 0)
            {
                return;
            }

            if (IsRecording)
            {
                StopRecording();
            }

            if (IsPlaying)
            {
                StopPlayback();
            }

            var recorded = clip.GetRecordedVehicleIds();
            foreach (RCCP_CarController vehicle in FindObjectsByType<RCCP_CarController>(FindObjectsSortMode.None))
            {
                int id = vehicle.GetEntityId().GetHashCode();
                if (recorded.Contains(id))
                {
                    playbackVehicles[id] = TakeControl(vehicle);
                }
            }

            CurrentClip = clip;
            CurrentPlaybackTime = Mathf.Clamp(startTime, 0f, clip.Duration);
            ApplyFrameAtTime(CurrentPlaybackTime, true);
            SetState(ReplayState.Playing);
            RaiseProgress();
            CCDS.DebugLog("[Replay] Playing " + clip.clipName + " on " + playbackVehicles.Count + " vehicle(s).");
        }

        /// <summary>Stops playback and gives every vehicle its control back.</summary>
        public void StopPlayback()
        {
            if (!IsPlaying)
            {
                return;
            }

            foreach (PlaybackVehicle played in playbackVehicles.Values)
            {
                GiveControlBack(played);
            }

            playbackVehicles.Clear();
            CurrentClip = null;
            CurrentPlaybackTime = 0f;
            SetState(ReplayState.Neutral);
            CCDS.DebugLog("[Replay] Playback stopped.");
        }

        /// <summary>Pauses playing or rewinding; the vehicles hold the shown frame.</summary>
        public void PausePlayback()
        {
            if (CurrentState == ReplayState.Playing || CurrentState == ReplayState.Rewinding)
            {
                SetState(ReplayState.Paused);
            }
        }

        /// <summary>Plays on from a pause.</summary>
        public void ResumePlayback()
        {
            if (CurrentState == ReplayState.Paused)
            {
                SetState(ReplayState.Playing);
            }
        }

        /// <summary>Pauses a running playback or resumes a paused one.</summary>
        public void TogglePause()
        {
            if (CurrentState == ReplayState.Paused)
            {
                ResumePlayback();
            }
            else
            {
                PausePlayback();
            }
        }

        /// <summary>Runs playback time backwards until <see cref="StopRewind"/> or the start of the clip.</summary>
        public void StartRewind()
        {
            if (CurrentState != ReplayState.Playing && CurrentState != ReplayState.Paused)
            {
                return;
            }

            stateBeforeRewind = CurrentState;
            SetState(ReplayState.Rewinding);
        }

        /// <summary>Ends a rewind, going back to playing or paused as before it.</summary>
        public void StopRewind()
        {
            if (CurrentState == ReplayState.Rewinding)
            {
                SetState(stateBeforeRewind);
            }
        }

        /// <summary>Moves playback to the time, clamped to the clip, and shows that frame at once.</summary>
        public void SeekTo(float time)
        {
            if (!IsPlaying)
            {
                return;
            }

            CurrentPlaybackTime = Mathf.Clamp(time, 0f, TotalDuration);
            ApplyFrameAtTime(CurrentPlaybackTime, CurrentState == ReplayState.Playing);
            RaiseProgress();
        }

        /// <summary>Seeks to a fraction, 0 to 1, of the clip.</summary>
        public void SeekToNormalized(float normalizedTime)
        {
            SeekTo(Mathf.Clamp01(normalizedTime) * TotalDuration);
        }

        private PlaybackVehicle TakeControl(RCCP_CarController vehicle)
        {
            var played = new PlaybackVehicle
            {
                vehicle = vehicle,
                canControl = vehicle.canControl,
                externalControl = vehicle.externalControl
            };

            vehicle.canControl = false;
            vehicle.externalControl = true;

            if (vehicle.Inputs != null)
            {
                played.overridePlayerInputs = vehicle.Inputs.overridePlayerInputs;
                played.overrideExternalInputs = vehicle.Inputs.overrideExternalInputs;
                vehicle.Inputs.overridePlayerInputs = true;
                // Processed inputs are fed as external inputs, so they are not processed a second time.
                vehicle.Inputs.overrideExternalInputs = inputRecordMode == InputRecordMode.VehicleInputs;
            }

            if (vehicle.Gearbox != null)
            {
                played.overrideGear = vehicle.Gearbox.overrideGear;
                vehicle.Gearbox.overrideGear = true;
            }

            return played;
        }

        private static void GiveControlBack(PlaybackVehicle played)
        {
            RCCP_CarController vehicle = played.vehicle;
            if (vehicle == null)
            {
                return;
            }

            if (vehicle.Inputs != null)
            {
                vehicle.Inputs.DisableOverrideInputs();
                vehicle.Inputs.overridePlayerInputs = played.overridePlayerInputs;
                vehicle.Inputs.overrideExternalInputs = played.overrideExternalInputs;
            }

            if (vehicle.Gearbox != null)
            {
                vehicle.Gearbox.DisableOverride();
                vehicle.Gearbox.overrideGear = played.overrideGear;
            }

            vehicle.canControl = played.canControl;
            vehicle.externalControl = played.externalControl;
        }

        /// <summary>
        /// Puts each played vehicle where the clip has it at the time, between the two frames around it.
        /// Moving keeps the recorded velocities, so physics carries the vehicles smoothly; otherwise they are
        /// held still.
        /// </summary>
        private void ApplyFrameAtTime(float time, bool moving)
        {
            if (CurrentClip == null)
            {
                return;
            }

            var (from, to, t) = CurrentClip.GetInterpolationFrames(time);
            if (from == null)
            {
                return;
            }

            foreach (CCDS_VehicleFrameData a in from.vehicleData)
            {
                PlaybackVehicle played;
                if (!playbackVehicles.TryGetValue(a.vehicleId, out played) || played.vehicle == null)
                {
                    continue;
                }

                CCDS_VehicleFrameData b = to != null ? to.vehicleData.Find(d => d.vehicleId == a.vehicleId) : null;
                ApplyVehicle(played.vehicle, a, b ?? a, b != null ? t : 0f, moving);
            }
        }

        private static void ApplyVehicle(RCCP_CarController vehicle, CCDS_VehicleFrameData a, CCDS_VehicleFrameData b, float t, bool moving)
        {
            vehicle.transform.position = Vector3.Lerp(a.position, b.position, t);
            vehicle.transform.rotation = Quaternion.Slerp(a.rotation, b.rotation, t);

            if (vehicle.Rigid != null)
            {
                vehicle.Rigid.linearVelocity = moving ? Vector3.Lerp(a.velocity, b.velocity, t) : Vector3.zero;
                vehicle.Rigid.angularVelocity = moving ? Vector3.Lerp(a.angularVelocity, b.angularVelocity, t) : Vector3.zero;
            }

            if (vehicle.Inputs != null && a.inputs != null && b.inputs != null)
            {
                vehicle.Inputs.OverrideInputs(new RCCP_Inputs
                {
                    throttleInput = Mathf.Lerp(a.inputs.throttle, b.inputs.throttle, t),
                    brakeInput = Mathf.Lerp(a.inputs.brake, b.inputs.brake, t),
                    steerInput = Mathf.Lerp(a.inputs.steer, b.inputs.steer, t),
                    handbrakeInput = Mathf.Lerp(a.inputs.handbrake, b.inputs.handbrake, t),
                    clutchInput = Mathf.Lerp(a.inputs.clutch, b.inputs.clutch, t),
                    nosInput = Mathf.Lerp(a.inputs.nos, b.inputs.nos, t)
                });
            }

            // Gears and lights do not blend: the nearer frame's are shown.
            CCDS_VehicleFrameData nearer = t < 0.5f ? a : b;

            if (vehicle.Gearbox != null && nearer.gearData != null)
            {
                vehicle.Gearbox.OverrideGear(nearer.gearData.currentGear, nearer.gearData.gearInput, nearer.gearData.gearState);
            }

            if (vehicle.Lights != null && nearer.lightData != null)
            {
                vehicle.Lights.lowBeamHeadlights = nearer.lightData.lowBeamOn;
                vehicle.Lights.highBeamHeadlights = nearer.lightData.highBeamOn;
                vehicle.Lights.indicatorsLeft = nearer.lightData.indicatorLeft;
                vehicle.Lights.indicatorsRight = nearer.lightData.indicatorRight;
            }
        }

        #endregion

        #region Clips

        /// <summary>The recorded clip at the index, or null.</summary>
        public CCDS_ReplayClip GetClip(int index)
        {
            return index >= 0 && index < recordedClips.Count ? recordedClips[index] : null;
        }

        /// <summary>The first recorded clip with the name, or null.</summary>
        public CCDS_ReplayClip GetClip(string clipName)
        {
            return recordedClips.Find(c => c.clipName == clipName);
        }

        /// <summary>Forgets every recorded clip; a clip being played plays on.</summary>
        public void ClearAllClips()
        {
            recordedClips.Clear();
        }

        #endregion

        private void SetState(ReplayState state)
        {
            if (CurrentState == state)
            {
                return;
            }

            CurrentState = state;
            OnReplayStateChanged?.Invoke(state);
        }

        private void RaiseProgress()
        {
            OnPlaybackProgress?.Invoke(TotalDuration > 0f ? CurrentPlaybackTime / TotalDuration : 0f);
        }
    }
}
