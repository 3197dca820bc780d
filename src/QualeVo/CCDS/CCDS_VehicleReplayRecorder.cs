/*
 * Records one vehicle's motion into a replay clip and plays a clip back onto that same vehicle,
 * all driven from FixedUpdate by a four-state machine. While recording, a frame with pose,
 * velocities, inputs, gear and lights is appended each time at least one record interval has
 * passed. While playing, a clip clock advances by the scaled physics step, and the frame at that
 * time, optionally blended with its neighbour, is written to the transform, rigidbody and RCCP
 * input, gear and light components. Starting playback backs up the vehicle's control and override
 * flags before switching overrides on. Control returns only through StopPlayback, which the end of
 * a non-looping clip, StartRecording and StartPlayback also call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Records and replays vehicle dynamics — position, rotation, velocity, inputs, gears, lights.
    /// Hooks into RCCP's existing override input system for clean playback.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Replay/CCDS Vehicle Replay Recorder")]
    [RequireComponent(typeof(RCCP_CarController))]
    public class CCDS_VehicleReplayRecorder : MonoBehaviour
    {
        #region Enums

        /// <summary>
        /// Exactly one state is current at a time. FixedUpdate acts on Recording, Playing and
        /// Paused and does nothing in Neutral.
        /// </summary>
        public enum RecorderState
        {
            Neutral,
            Recording,
            Playing,
            Paused
        }

        #endregion

        #region Settings

        /// <summary>
        /// Also copied into each new clip's frameRate field at StartRecording, while the spacing of
        /// captured frames comes from the interval fixed in Awake.
        /// </summary>
        [Header("Recording Settings")]
        [Tooltip("Recording frame rate.")]
        [Range(10, 60)]
        public int frameRate = 30;

        /// <summary>
        /// Checked against the clip's Duration before each new frame is added. At 0 the check is
        /// skipped and recording runs until stopped.
        /// </summary>
        [Tooltip("Maximum recording duration in seconds. 0 = unlimited.")]
        [Range(0f, 600f)]
        public float maxDuration = 300f;

        /// <summary>
        /// Also decides, when playback starts, whether inputs are routed through the external-input
        /// override; see EnableOverrideMode.
        /// </summary>
        [Tooltip("Which input values to record.\n" +
                 "PlayerInputs (_P): Raw player input. Playback re-applies counter-steer, limiters.\n" +
                 "VehicleInputs (_V): Processed inputs. Exact visual replay.")]
        public CCDS_ReplayManager.InputRecordMode inputRecordMode = CCDS_ReplayManager.InputRecordMode.VehicleInputs;

        /// <summary>
        /// Scales how far PlaybackTime moves per physics step without changing the step itself, so
        /// at 2x each step jumps twice as far through the clip.
        /// </summary>
        [Header("Playback Settings")]
        [Tooltip("Playback speed multiplier.")]
        [Range(0.1f, 4f)]
        public float playbackSpeed = 1f;

        /// <summary>
        /// When false, playback stops and control is handed back as soon as the clock reaches the
        /// clip's Duration.
        /// </summary>
        [Tooltip("Loop playback.")]
        public bool loop = false;

        /// <summary>
        /// When false, the vehicle snaps to whichever frame GetFrameAtTime returns, and gear and
        /// lights change at the same moments as the pose.
        /// </summary>
        [Tooltip("Interpolate between frames.")]
        public bool interpolate = true;

        #endregion

        #region State

        /// <summary>
        /// Cached in Awake. RequireComponent makes Unity add a car controller to the same
        /// GameObject when this component is added.
        /// </summary>
        private RCCP_CarController _vehicle;
        /// <summary>
        /// The clip being recorded, or the one last recorded or played. StartRecording and
        /// StartPlayback(clip) replace it, and ClearRecording clears it.
        /// </summary>
        private CCDS_ReplayClip _clip;

        public RecorderState State { get; private set; } = RecorderState.Neutral;
        /// <summary>
        /// Seconds from the start of the clip, not world time. StartPlayback resets it to 0, and
        /// UpdatePlayback and SeekTo move it.
        /// </summary>
        public float PlaybackTime { get; private set; }
        public float Duration => _clip?.Duration ?? 0f;
        /// <summary>
        /// Fraction of the clip played, 0 when there is no clip or its Duration is 0. Example: 15 s
        /// into a 60 s clip gives 0.25.
        /// </summary>
        public float Progress => Duration > 0f ? PlaybackTime / Duration : 0f;
        public int FrameCount => _clip?.FrameCount ?? 0;

        // Recording
        private float _recordInterval;
        /// <summary>
        /// World time of the last captured frame, or of the recording start until the first frame,
        /// compared against _recordInterval.
        /// </summary>
        private float _lastRecordTime;

        // Original vehicle state backup (for restoring after playback)
        private bool _originalCanControl;
        /// <summary>
        /// Filled by SaveVehicleState before overrides are switched on, and written back by
        /// RestoreVehicleState.
        /// </summary>
        private bool _originalExternalControl;
        private bool _originalOverrideInputs;
        private bool _originalOverrideExternalInputs;
        private bool _originalOverrideGear;

        #endregion

        #region Events

        /// <summary>
        /// All four events fire after State has been updated, so handlers already see the new
        /// state.
        /// </summary>
        public event System.Action OnRecordingStarted;
        public event System.Action OnRecordingStopped;
        public event System.Action OnPlaybackStarted;
        public event System.Action OnPlaybackStopped;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            _vehicle = GetComponent<RCCP_CarController>();
            // Example: frameRate 30 gives 1/30 ≈ 0.0333 s. This is computed only once here, so
            // later frameRate edits do not change frame spacing.
            _recordInterval = 1f / frameRate;
        }

        /// <summary>
        /// Recording and playback both run in the physics step, so captured and applied poses line
        /// up with Rigidbody updates rather than with rendered frames.
        /// </summary>
        private void FixedUpdate()
        {
            // Neutral falls through. A paused clip keeps its PlaybackTime, and its frame is applied
            // again each step with the vehicle at rest, so physics cannot carry it off the frame.
            switch (State)
            {
                case RecorderState.Recording:
                    UpdateRecording();
                    break;
                case RecorderState.Playing:
                    // Example: with a 0.02 s fixed step and playbackSpeed 1.5, the clip clock
                    // moves 0.03 s per call.
                    UpdatePlayback(Time.fixedDeltaTime * playbackSpeed);
                    break;
                case RecorderState.Paused:
                    ApplyFrameAtTime(PlaybackTime);
                    if (_vehicle.Rigid != null)
                    {
                        _vehicle.Rigid.linearVelocity = Vector3.zero;
                        _vehicle.Rigid.angularVelocity = Vector3.zero;
                    }
                    break;
            }
        }

        #endregion

        #region API

        /// <summary>
        /// Start recording vehicle data.
        /// </summary>
        public void StartRecording()
        {
            // A second call while recording is ignored, so the current clip is not thrown away.
            if (State == RecorderState.Recording)
                return;

            // Playback is stopped first so the vehicle's backed-up control flags are restored
            // before its driving is recorded.
            if (State == RecorderState.Playing || State == RecorderState.Paused)
                StopPlayback();

            // The new clip replaces _clip, so an earlier recording is kept only if the caller held
            // on to the clip from StopRecording or GetClip.
            _clip = new CCDS_ReplayClip
            {
                clipName = $"{gameObject.name}_{System.DateTime.Now:HHmmss}",
                frameRate = frameRate
            };
            // The first frame is captured one interval after this point, not on the next step.
            _lastRecordTime = Time.time;

            State = RecorderState.Recording;
            CCDS.DebugLog($"[VehicleRecorder] Started recording: {gameObject.name}");
            OnRecordingStarted?.Invoke();
        }

        /// <summary>
        /// Stop recording. Returns the recorded clip.
        /// </summary>
        public CCDS_ReplayClip StopRecording()
        {
            if (State != RecorderState.Recording)
                return null;

            // The clip is finalized before the state changes and before listeners run, so handlers
            // reading GetClip get a finished clip.
            _clip.FinalizeRecording();
            State = RecorderState.Neutral;
            CCDS.DebugLog($"[VehicleRecorder] Stopped recording: {_clip.FrameCount} frames, {_clip.Duration:F2}s");
            OnRecordingStopped?.Invoke();

            // The clip also stays in _clip, so StartPlayback() can replay it straight away.
            return _clip;
        }

        /// <summary>
        /// Start playback of current recording.
        /// </summary>
        public void StartPlayback()
        {
            // An empty clip is rejected here with a warning; the overload below rejects it
            // silently.
            if (_clip == null || _clip.FrameCount == 0)
            {
                CCDS.DebugLogWarning("[VehicleRecorder] No recording to play.");
                return;
            }

            StartPlayback(_clip);
        }

        /// <summary>
        /// Start playback of a specific clip.
        /// </summary>
        public void StartPlayback(CCDS_ReplayClip clip)
        {
            if (clip == null || clip.FrameCount == 0)
                return;

            // Ending a recording here finalizes it, which matters when the clip passed in is that
            // same recording. Stopping an earlier playback restores its flags before
            // SaveVehicleState runs again, so the backup always holds pre-playback values rather
            // than overridden ones.
            if (State == RecorderState.Recording)
                StopRecording();
            else if (State == RecorderState.Playing || State == RecorderState.Paused)
                StopPlayback();

            _clip = clip;
            PlaybackTime = 0f;

            // Backup original state and override
            SaveVehicleState();
            // SaveVehicleState must read the flags before EnableOverrideMode changes them; in the
            // other order, RestoreVehicleState would write the overridden values back.
            EnableOverrideMode();

            // No frame is applied here. The first one is written on the next FixedUpdate, after
            // the clock has advanced by one scaled step.
            State = RecorderState.Playing;
            OnPlaybackStarted?.Invoke();
        }

        /// <summary>
        /// Stop playback and restore vehicle control.
        /// </summary>
        public void StopPlayback()
        {
            // Stopping from Paused works the same as from Playing. The vehicle stays at the pose
            // of the last frame applied.
            if (State != RecorderState.Playing && State != RecorderState.Paused)
                return;

            RestoreVehicleState();
            State = RecorderState.Neutral;
            OnPlaybackStopped?.Invoke();
        }

        /// <summary>
        /// Pause playback.
        /// </summary>
        public void Pause()
        {
            // Only the state changes; FixedUpdate then holds the vehicle on the current frame.
            if (State == RecorderState.Playing)
                State = RecorderState.Paused;
        }

        /// <summary>
        /// Resume paused playback.
        /// </summary>
        public void Resume()
        {
            // PlaybackTime did not advance while paused, so playback continues from the same
            // point.
            if (State == RecorderState.Paused)
                State = RecorderState.Playing;
        }

        /// <summary>
        /// Seek to a specific time in the playback.
        /// </summary>
        public void SeekTo(float time)
        {
            if (_clip == null)
                return;

            // No state check is made, so the frame is applied at once in any state. Example: on a
            // 20 s clip, SeekTo(-3) goes to 0 and SeekTo(25) goes to 20.
            PlaybackTime = Mathf.Clamp(time, 0f, Duration);
            ApplyFrameAtTime(PlaybackTime);
        }

        /// <summary>
        /// Get the recorded clip for saving or inspection.
        /// </summary>
        public CCDS_ReplayClip GetClip() => _clip;

        /// <summary>
        /// Clear any recorded data.
        /// </summary>
        public void ClearRecording()
        {
            // Refused during recording or playback, because both read _clip on the next physics
            // step.
            if (State != RecorderState.Neutral)
                return;

            _clip = null;
        }

        #endregion

        #region Recording

        private void UpdateRecording()
        {
            // Inside FixedUpdate, Time.time gives the time of the current physics step.
            float currentTime = Time.time;

            // Check if we should record a new frame
            if (currentTime - _lastRecordTime < _recordInterval)
                return;

            // Frames land on whole physics steps, and the stamp is this step's time rather than
            // last plus interval. Example: with a 0.02 s step and a 0.0333 s interval, 0.02 is
            // skipped, 0.04 records, 0.06 is skipped and 0.08 records, so frames come every 0.04
            // s, about 25 per second.
            _lastRecordTime = currentTime;

            // Check max duration
            if (maxDuration > 0f && _clip.Duration >= maxDuration)
            {
                // At the limit the recording ends without this step's frame; StopRecording
                // finalizes the clip and fires OnRecordingStopped.
                StopRecording();
                return;
            }

            // Each frame holds a single vehicle entry at index 0, which is the index playback
            // reads.
            CCDS_ReplayFrame frame = new CCDS_ReplayFrame
            {
                timestamp = currentTime,
                vehicleData = new List<CCDS_VehicleFrameData> { CaptureFrame(_vehicle, inputRecordMode) }
            };
            _clip.AddFrame(frame);
        }

        /// <summary>One frame of a vehicle: pose, velocities, inputs (as the mode says), gear and lights.</summary>
        internal static CCDS_VehicleFrameData CaptureFrame(RCCP_CarController vehicle, CCDS_ReplayManager.InputRecordMode inputRecordMode)
        {
            int vehicleId = vehicle.GetEntityId().GetHashCode();

            // The pose is read from the transform, which is also what playback writes to.
            CCDS_VehicleFrameData data = new CCDS_VehicleFrameData
            {
                vehicleId = vehicleId,
                vehicleName = vehicle.name,
                position = vehicle.transform.position,
                rotation = vehicle.transform.rotation,
                direction = vehicle.direction
            };

            // Capture velocity
            if (vehicle.Rigid != null)
            {
                // Without a Rigidbody, both velocities keep their default values in the frame.
                data.velocity = vehicle.Rigid.linearVelocity;
                data.angularVelocity = vehicle.Rigid.angularVelocity;
            }

            // Capture inputs (either raw player inputs or processed vehicle inputs based on mode)
            if (inputRecordMode == CCDS_ReplayManager.InputRecordMode.PlayerInputs)
            {
                // Raw inputs from before RCCP processing. On playback they are fed back as player
                // inputs and processed again.
                data.inputs = new CCDS_InputData
                {
                    throttle = vehicle.throttleInput_P,
                    brake = vehicle.brakeInput_P,
                    steer = vehicle.steerInput_P,
                    handbrake = vehicle.handbrakeInput_P,
                    clutch = vehicle.clutchInput_P,
                    nos = vehicle.nosInput_P
                };
            }
            else // VehicleInputs
            {
                // Inputs as processed by the vehicle. On playback they go through the
                // external-input override so they are not processed a second time.
                data.inputs = new CCDS_InputData
                {
                    throttle = vehicle.throttleInput_V,
                    brake = vehicle.brakeInput_V,
                    steer = vehicle.steerInput_V,
                    handbrake = vehicle.handbrakeInput_V,
                    clutch = vehicle.clutchInput_V,
                    nos = vehicle.nosInput_V
                };
            }

            // Capture gear data
            if (vehicle.Gearbox != null)
            {
                // The gear and light blocks stay null when the component is missing, and both
                // apply methods skip null blocks.
                data.gearData = new CCDS_GearData
                {
                    currentGear = vehicle.Gearbox.currentGear,
                    gearInput = vehicle.Gearbox.gearInput,
                    gearState = vehicle.Gearbox.currentGearState.gearState
                };
            }

            // Capture lights
            if (vehicle.Lights != null)
            {
                data.lightData = new CCDS_LightData
                {
                    lowBeamOn = vehicle.Lights.lowBeamHeadlights,
                    highBeamOn = vehicle.Lights.highBeamHeadlights,
                    indicatorLeft = vehicle.Lights.indicatorsLeft,
                    indicatorRight = vehicle.Lights.indicatorsRight
                };
            }

            return data;
        }

        #endregion

        #region Playback

        private void UpdatePlayback(float deltaTime)
        {
            PlaybackTime += deltaTime;

            // Example: Duration 10, clock 9.99 and step 0.02 give 10.01. With loop, playback
            // restarts at 0 and the 0.01 overshoot is dropped. Without loop, playback stops and no
            // frame is applied this step.
            if (PlaybackTime >= Duration)
            {
                if (loop)
                {
                    PlaybackTime = 0f;
                }
                else
                {
                    StopPlayback();
                    return;
                }
            }

            ApplyFrameAtTime(PlaybackTime);
        }

        private void ApplyFrameAtTime(float time)
        {
            if (_clip == null)
                return;

            if (interpolate)
            {
                // prev and next are the frames around time, and t is the blend weight the lerps
                // below use, 0 at prev and 1 at next.
                var (prev, next, t) = _clip.GetInterpolationFrames(time);
                if (prev == null) return;

                CCDS_VehicleFrameData prevData = prev.vehicleData[0];
                // With no usable next frame, as at the end of the clip, the earlier frame is
                // applied without blending.
                if (next == null || next.vehicleData.Count == 0)
                {
                    ApplyData(prevData);
                    return;
                }

                CCDS_VehicleFrameData nextData = next.vehicleData[0];
                ApplyInterpolatedData(prevData, nextData, t);
            }
            else
            {
                CCDS_ReplayFrame frame = _clip.GetFrameAtTime(time);
                if (frame != null && frame.vehicleData.Count > 0)
                {
                    ApplyData(frame.vehicleData[0]);
                }
            }
        }

        /// <summary>
        /// Setting transform position and rotation teleports the body. The recorded velocities are
        /// then set so the physics step carries the motion on as it was when captured.
        /// </summary>
        private void ApplyData(CCDS_VehicleFrameData data)
        {
            // Apply transform
            transform.position = data.position;
            transform.rotation = data.rotation;

            // Apply velocity
            if (_vehicle.Rigid != null)
            {
                _vehicle.Rigid.linearVelocity = data.velocity;
                _vehicle.Rigid.angularVelocity = data.angularVelocity;
            }

            // Feed inputs through RCCP's override pipeline
            if (_vehicle.Inputs != null && data.inputs != null)
            {
                RCCP_Inputs rccpInputs = new RCCP_Inputs
                {
                    throttleInput = data.inputs.throttle,
                    brakeInput = data.inputs.brake,
                    steerInput = data.inputs.steer,
                    handbrakeInput = data.inputs.handbrake,
                    clutchInput = data.inputs.clutch,
                    nosInput = data.inputs.nos
                };
                // Inputs go through RCCP's override call rather than direct field writes. Whether
                // RCCP processes them again depends on the flags set in EnableOverrideMode.
                _vehicle.Inputs.OverrideInputs(rccpInputs);
            }

            // Apply gear data
            if (_vehicle.Gearbox != null && data.gearData != null)
            {
                _vehicle.Gearbox.OverrideGear(
                    data.gearData.currentGear,
                    data.gearData.gearInput,
                    data.gearData.gearState
                );
            }

            // Apply lights
            if (_vehicle.Lights != null && data.lightData != null)
            {
                _vehicle.Lights.lowBeamHeadlights = data.lightData.lowBeamOn;
                _vehicle.Lights.highBeamHeadlights = data.lightData.highBeamOn;
                _vehicle.Lights.indicatorsLeft = data.lightData.indicatorLeft;
                _vehicle.Lights.indicatorsRight = data.lightData.indicatorRight;
            }
        }

        private void ApplyInterpolatedData(CCDS_VehicleFrameData a, CCDS_VehicleFrameData b, float t)
        {
            // Interpolate transform
            transform.position = Vector3.Lerp(a.position, b.position, t);
            // Position is blended linearly and rotation spherically. Example: t = 0.25 places the
            // car a quarter of the way from a to b.
            transform.rotation = Quaternion.Slerp(a.rotation, b.rotation, t);

            // Interpolate velocity
            if (_vehicle.Rigid != null)
            {
                _vehicle.Rigid.linearVelocity = Vector3.Lerp(a.velocity, b.velocity, t);
                _vehicle.Rigid.angularVelocity = Vector3.Lerp(a.angularVelocity, b.angularVelocity, t);
            }

            // Interpolate inputs
            if (_vehicle.Inputs != null && a.inputs != null && b.inputs != null)
            {
                // Inputs are blended only when both frames carry them; otherwise no input override
                // is sent this step.
                RCCP_Inputs rccpInputs = new RCCP_Inputs
                {
                    throttleInput = Mathf.Lerp(a.inputs.throttle, b.inputs.throttle, t),
                    brakeInput = Mathf.Lerp(a.inputs.brake, b.inputs.brake, t),
                    steerInput = Mathf.Lerp(a.inputs.steer, b.inputs.steer, t),
                    handbrakeInput = Mathf.Lerp(a.inputs.handbrake, b.inputs.handbrake, t),
                    clutchInput = Mathf.Lerp(a.inputs.clutch, b.inputs.clutch, t),
                    nosInput = Mathf.Lerp(a.inputs.nos, b.inputs.nos, t)
                };
                _vehicle.Inputs.OverrideInputs(rccpInputs);
            }

            // Gear and light: use the closer frame (threshold at t=0.5)
            CCDS_GearData gear = t < 0.5f ? a.gearData : b.gearData;
            // Gear and lights are discrete, so each is taken whole from the nearer frame: t = 0.3
            // uses a, and t = 0.5 or above uses b.
            if (_vehicle.Gearbox != null && gear != null)
            {
                _vehicle.Gearbox.OverrideGear(gear.currentGear, gear.gearInput, gear.gearState);
            }

            CCDS_LightData light = t < 0.5f ? a.lightData : b.lightData;
            if (_vehicle.Lights != null && light != null)
            {
                _vehicle.Lights.lowBeamHeadlights = light.lowBeamOn;
                _vehicle.Lights.highBeamHeadlights = light.highBeamOn;
                _vehicle.Lights.indicatorsLeft = light.indicatorLeft;
                _vehicle.Lights.indicatorsRight = light.indicatorRight;
            }
        }

        #endregion

        #region Control Override

        /// <summary>
        /// If Inputs or Gearbox is missing, the matching backup fields keep their previous values,
        /// and RestoreVehicleState skips the same components.
        /// </summary>
        private void SaveVehicleState()
        {
            _originalCanControl = _vehicle.canControl;
            _originalExternalControl = _vehicle.externalControl;

            if (_vehicle.Inputs != null)
            {
                _originalOverrideInputs = _vehicle.Inputs.overridePlayerInputs;
                _originalOverrideExternalInputs = _vehicle.Inputs.overrideExternalInputs;
            }

            if (_vehicle.Gearbox != null)
            {
                _originalOverrideGear = _vehicle.Gearbox.overrideGear;
            }
        }

        private void EnableOverrideMode()
        {
            // Disable normal player control
            _vehicle.canControl = false;
            _vehicle.externalControl = true;

            // Enable input override
            if (_vehicle.Inputs != null)
            {
                // Setting overrideExternalInputs here depends on this component's inputRecordMode
                // at the moment playback starts.
                _vehicle.Inputs.overridePlayerInputs = true;
                // Processed vehicle inputs (_V) go through externalInputs so they are not
                // re-processed (counter-steer, auto-handbrake, etc.); raw player inputs (_P) are.
                _vehicle.Inputs.overrideExternalInputs = inputRecordMode == CCDS_ReplayManager.InputRecordMode.VehicleInputs;
            }

            // Enable gear override
            if (_vehicle.Gearbox != null)
            {
                // This stays set for the whole playback until RestoreVehicleState writes back the
                // backed-up value.
                _vehicle.Gearbox.overrideGear = true;
            }
        }

        /// <summary>
        /// The saved flags are written back first, and then the override calls release the input
        /// and gear overrides, for each component that exists now.
        /// </summary>
        private void RestoreVehicleState()
        {
            // Restore normal player control
            _vehicle.canControl = _originalCanControl;
            _vehicle.externalControl = _originalExternalControl;

            // Restore input override
            if (_vehicle.Inputs != null)
            {
                _vehicle.Inputs.overridePlayerInputs = _originalOverrideInputs;
                _vehicle.Inputs.overrideExternalInputs = _originalOverrideExternalInputs;
                _vehicle.Inputs.DisableOverrideInputs();
            }

            // Restore gear
            if (_vehicle.Gearbox != null)
            {
                _vehicle.Gearbox.overrideGear = _originalOverrideGear;
                _vehicle.Gearbox.DisableOverride();
            }
        }

        #endregion
    }
}
