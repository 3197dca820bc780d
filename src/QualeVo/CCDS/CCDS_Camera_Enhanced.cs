/*
 * Adds camera effects driven by gameplay on top of an RCCP_Camera in third-person and
 * truck-trailer modes, without replacing the camera's own motion. Each Update reads the player
 * vehicle through the RCCP camera's target to smooth its speed, detect landings, measure
 * rear-wheel drift and spot hard braking. Collision and mission events arrive through static event
 * subscriptions made in OnEnable. Short shakes and FOV pulses run as at most one shake coroutine
 * and one FOV coroutine, and a new trigger replaces the running one. All of these paths write
 * shared additive fields for offset, rotation and FOV, which LateUpdate applies to the pivot and
 * to RCCP's target FOV and then decays toward zero.
 */
using System.Collections;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// RequireComponent keeps an RCCP_Camera on the same GameObject, which the accessors below
    /// resolve with GetComponent.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Cameras/CCDS Camera Enhanced")]
    [RequireComponent(typeof(RCCP_Camera))]
    public class CCDS_Camera_Enhanced : ACCDS_Component
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        [Header("Landing Impact Settings")]
        [Tooltip("Enable landing impact camera shake when vehicle lands from air.")]
        public bool enableLandingImpact = true;
        [Tooltip("Minimum fall height in meters to trigger landing impact effect.")]
        [Range(0.5f, 5f)] public float minimumLandingHeight = 1f;
        [Tooltip("Maximum shake intensity for landing impacts.")]
        [Range(0f, 1f)] public float landingShakeIntensity = 0.5f;
        [Tooltip("Duration of landing shake effect in seconds.")]
        [Range(0.1f, 1f)] public float landingShakeDuration = 0.3f;
        [Tooltip("Shake frequency for landing impacts. Higher = faster/sharper shake.")]
        [Range(5f, 50f)] public float landingShakeFrequency = 25f;
        [Tooltip("Positional shake magnitude multiplier for landings.")]
        [Range(0f, 3f)] public float landingShakeMagnitude = 1f;

        // State tracking for landing impact
        private bool wasGrounded = true;

        [Header("Enhanced Collision Settings")]
        [Tooltip("Enable enhanced collision response effects.")]
        public bool enableEnhancedCollision = true;
        [Tooltip("Collision impulse threshold to trigger camera shake. Higher values filter out minor bumps.")]
        [Range(0f, 500f)] public float collisionThreshold = 50f;
        [Tooltip("Impulse value at which maximum shake intensity is reached.")]
        [Range(100f, 2000f)] public float collisionMaxImpulse = 800f;
        [Tooltip("Multiplier for collision shake intensity.")]
        [Range(0f, 3f)] public float collisionShakeMultiplier = 1f;
        [Tooltip("Duration of collision shake effect in seconds.")]
        [Range(0.1f, 1f)] public float collisionShakeDuration = 0.4f;
        [Tooltip("Enable temporary FOV kick on heavy collisions.")]
        public bool enableCollisionFOVKick = true;
        [Tooltip("FOV reduction amount on collision.")]
        [Range(0f, 20f)] public float collisionFOVKick = 5f;
        [Tooltip("Shake frequency for collisions. Higher = faster/sharper shake.")]
        [Range(5f, 50f)] public float collisionShakeFrequency = 20f;
        [Tooltip("Positional shake magnitude multiplier for collisions.")]
        [Range(0f, 3f)] public float collisionShakeMagnitude = 1f;

        /// <summary>
        /// OnRCCPCollision writes this before its threshold test, so bumps too weak to shake the
        /// camera still update it and lastCollisionTime.
        /// </summary>
        [Tooltip("Magnitude of the most recent collision impulse received from RCCP. Updated each collision; read-only at runtime.")]
        [Min(0f)] public float lastCollisionImpulse = 0f;
        [Tooltip("Time.time stamp of the most recent collision. Used by external systems to react to fresh impacts.")]
        [Min(0f)] public float lastCollisionTime = 0f;

        [Header("Drift Enhancement Settings")]
        [Tooltip("Enable enhanced camera behavior during drifts.")]
        public bool enableDriftEnhancement = true;
        [Tooltip("Additional distance added to camera during drift.")]
        [Range(0f, 3f)] public float driftDistanceBoost = 1f;
        [Tooltip("Additional tilt angle during drift.")]
        [Range(0f, 10f)] public float driftTiltBoost = 3f;
        [Tooltip("Additional FOV during drift.")]
        [Range(0f, 15f)] public float driftFOVBoost = 8f;
        [Tooltip("Speed of drift effect transitions.")]
        [Range(1f, 10f)] public float driftTransitionSpeed = 3f;

        /// <summary>
        /// Ranges from zero to one. It is recomputed every DRIFT_CHECK_INTERVAL seconds from
        /// rear-wheel slip and eased toward zero between checks, and it drives the pull-back, tilt
        /// and FOV boosts in ApplyAdditiveEffects.
        /// </summary>
        private float currentDriftIntensity = 0f;
        /// <summary>
        /// Seconds since the last drift check. It is reset to zero rather than reduced, so any time
        /// past 0.1 s is dropped.
        /// </summary>
        private float driftCheckTimer = 0f;
        /// <summary>
        /// Also used as a scale factor in the emergency brake push.
        /// </summary>
        private const float DRIFT_CHECK_INTERVAL = 0.1f; // Check drift every 100ms instead of every frame

        [Header("Speed Effects Settings")]
        [Tooltip("Enable extreme speed camera effects.")]
        public bool enableSpeedEffects = true;
        [Tooltip("Speed in km/h to start extreme speed effects.")]
        [Range(80f, 250f)] public float extremeSpeedThreshold = 150f;
        [Tooltip("Additional FOV at extreme speeds.")]
        [Range(0f, 30f)] public float extremeSpeedFOVBoost = 15f;
        [Tooltip("Camera shake at extreme speeds.")]
        [Range(0f, 2f)] public float extremeSpeedShakeAmount = 0.5f;
        [Tooltip("Speed at which maximum effects are reached.")]
        [Range(150f, 350f)] public float maximumSpeedEffectThreshold = 250f;
        [Tooltip("Speed smoothing rate. Higher = more responsive but jittery, Lower = smoother but delayed.")]
        [Range(1f, 20f)] public float speedSmoothingRate = 8f;

        [Header("Mission Event Settings")]
        [Tooltip("Enable camera effects on mission events.")]
        public bool enableMissionEvents = true;
        [Tooltip("FOV punch effect on mission start.")]
        [Range(0f, 20f)] public float missionStartFOVPunch = 8f;
        [Tooltip("Duration of mission start effect.")]
        [Range(0.2f, 2f)] public float missionStartEffectDuration = 0.8f;
        [Tooltip("FOV pull effect on mission complete.")]
        [Range(0f, 20f)] public float missionCompleteFOVPull = 10f;
        [Tooltip("Duration of mission complete effect.")]
        [Range(0.5f, 3f)] public float missionCompleteEffectDuration = 1.5f;

        [Header("Emergency Brake Settings")]
        [Tooltip("Enable camera effect during emergency braking.")]
        public bool enableEmergencyBrakeEffect = true;
        [Tooltip("Speed threshold to consider braking as emergency.")]
        [Range(50f, 150f)] public float emergencyBrakeSpeedThreshold = 80f;
        [Tooltip("Brake input threshold to trigger effect.")]
        [Range(0.5f, 1f)] public float emergencyBrakeInputThreshold = 0.9f;
        [Tooltip("FOV reduction during emergency brake.")]
        [Range(0f, 15f)] public float emergencyBrakeFOVEffect = 8f;
        [Tooltip("Forward push amount during emergency brake.")]
        [Range(0f, 1f)] public float emergencyBrakePushAmount = 0.3f;

        // Component cache
        private RCCP_Camera _rccpCamera;
        private CCDS_Camera _ccdsCamera;
        private Transform _cameraPivot;
        private Camera _actualCamera;

        // Cached references
        public RCCP_Camera RCCPCamera
        {
            get
            {
                // Re-fetches when the reference is unset or the component was destroyed; the
                // second test uses Unity's overloaded bool check for destroyed objects. The
                // properties below follow the same pattern.
                if (_rccpCamera == null || !_rccpCamera)
                    _rccpCamera = GetComponent<RCCP_Camera>();
                return _rccpCamera;
            }
        }

        public CCDS_Camera CCDSCamera
        {
            get
            {
                if (_ccdsCamera == null || !_ccdsCamera)
                    _ccdsCamera = GetComponent<CCDS_Camera>();
                return _ccdsCamera;
            }
        }

        private Transform CameraPivot
        {
            get
            {
                if (_cameraPivot == null || !_cameraPivot)
                {
                    // Stays null until RCCP_Camera exposes a pivot, and is retried on each access
                    // until then.
                    if (RCCPCamera != null && RCCPCamera.pivot != null)
                        _cameraPivot = RCCPCamera.pivot.transform;
                }

                return _cameraPivot;
            }
        }

        private Camera ActualCamera
        {
            get
            {
                if (_actualCamera == null || !_actualCamera)
                {
                    if (RCCPCamera != null)
                        _actualCamera = RCCPCamera.actualCamera;
                }

                return _actualCamera;
            }
        }

        /// <summary>
        /// Not cached: it is read from the camera target on each access, so it follows whichever
        /// vehicle the RCCP camera currently targets. It is null when there is no camera or no
        /// target.
        /// </summary>
        private RCCP_CarController PlayerVehicle
        {
            get
            {
                // Get vehicle from RCCP_Camera's cameraTarget.playerVehicle
                if (RCCPCamera != null && RCCPCamera.cameraTarget != null)
                    return RCCPCamera.cameraTarget.playerVehicle;
                return null;
            }
        }

        // State tracking
        private float airborneStartHeight;
        /// <summary>
        /// Holds the previous frame's smoothedSpeed for the brake check; smoothedSpeed itself is
        /// absoluteSpeed eased over time and feeds the speed, brake and FOV effects.
        /// </summary>
        private float lastSpeed;
        private float smoothedSpeed;
        /// <summary>
        /// Time.time of the last Perlin sample. UpdateSpeedEffects reuses cachedNoiseValues until
        /// more than NOISE_CACHE_DURATION has passed.
        /// </summary>
        private float cachedNoiseTime = 0f;
        private const float NOISE_CACHE_DURATION = 0.05f; // Cache noise for 50ms
        private Vector3 cachedNoiseValues = Vector3.zero;

        // Effect constants
        private const float FALL_HEIGHT_NORMALIZER = 10f;
        /// <summary>
        /// Slip at or above this value gives full drift intensity. It is also reused as the
        /// per-frame deceleration that the emergency brake effect must exceed.
        /// </summary>
        private const float DRIFT_SLIP_THRESHOLD = 0.5f;
        /// <summary>
        /// Speed shake frequency runs from 8 at the threshold to 12 at full intensity.
        /// </summary>
        private const float SHAKE_FREQUENCY_BASE = 8f;
        private const float SHAKE_FREQUENCY_MULTIPLIER = 4f;

        // Additive effect state
        private Vector3 additiveShakeOffset = Vector3.zero;
        private Quaternion additiveShakeRotation = Quaternion.identity;
        /// <summary>
        /// Only the FOV coroutine writes this. Drift and speed FOV are added on top in
        /// ApplyAdditiveEffects without being stored.
        /// </summary>
        private float additiveFOV = 0f;

        // Coroutine references
        private Coroutine currentShakeCoroutine;
        private Coroutine currentFOVEffectCoroutine;

        private enum ShakeType
        {
            Impact,
            Collision,
            Continuous
        }

        /// <summary>
        /// Set in Awake, so with several instances the last one to wake is the one stored.
        /// OnDestroy clears it only if it still points to this instance.
        /// </summary>
        public static CCDS_Camera_Enhanced Instance { get; private set; }

        /// <summary>
        /// Public alias for PlayerVehicle, looked up again on each read.
        /// </summary>
        public RCCP_CarController currentVehicle => PlayerVehicle;

        private void Awake()
        {
            Instance = this;

            // Initialize component references
            _rccpCamera = GetComponent<RCCP_Camera>();
            _ccdsCamera = GetComponent<CCDS_Camera>();

            if (_rccpCamera != null)
            {
                if (_rccpCamera.pivot != null)
                    _cameraPivot = _rccpCamera.pivot.transform;
                _actualCamera = _rccpCamera.actualCamera;
            }

            lastSpeed = 0f;
        }

        private void OnEnable()
        {
            // Each subscription is matched by an unsubscription in OnDisable, so a disabled
            // instance stops reacting and is not held by the static event delegates.
            RCCP_Events.OnRCCPCollision += OnRCCPCollision;
            CCDS_Events.OnMissionStarted += OnMissionStarted;
            CCDS_Events.OnMissionCompleted += OnMissionCompleted;
            CCDS_Events.OnLocalPlayerSpawned += OnPlayerSpawned;
        }

        private void OnDisable()
        {
            // Stop all coroutines to prevent "Coroutine couldn't be started because the game object is inactive" error
            if (currentShakeCoroutine != null)
            {
                // Stopped before the additive fields are zeroed below, so no coroutine writes them
                // again afterwards.
                StopCoroutine(currentShakeCoroutine);
                currentShakeCoroutine = null;
            }
            if (currentFOVEffectCoroutine != null)
            {
                StopCoroutine(currentFOVEffectCoroutine);
                currentFOVEffectCoroutine = null;
            }

            // Reset effects when disabled
            additiveShakeOffset = Vector3.zero;
            additiveShakeRotation = Quaternion.identity;
            additiveFOV = 0f;

            RCCP_Events.OnRCCPCollision -= OnRCCPCollision;
            CCDS_Events.OnMissionStarted -= OnMissionStarted;
            CCDS_Events.OnMissionCompleted -= OnMissionCompleted;
            CCDS_Events.OnLocalPlayerSpawned -= OnPlayerSpawned;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Gathers per-frame state only and applies nothing to the camera. While paused, or in
        /// modes other than TPS and TRUCKTRAILER, all tracking (grounded state, smoothed speed,
        /// drift timer) is frozen rather than reset.
        /// </summary>
        private void Update()
        {
            // Skip when game is paused
            if (Time.timeScale == 0f)
                return;

            // Safe null checks
            if (!RCCPCamera || !PlayerVehicle)
                return;

            // Only apply effects in third-person camera
            if ((RCCPCamera.cameraMode != RCCP_Camera.CameraMode.TPS) && (RCCPCamera.cameraMode != RCCP_Camera.CameraMode.TRUCKTRAILER))
                return;

            // Runs first because the speed step, the brake step and the FOV step in LateUpdate all
            // read smoothedSpeed.
            UpdateSmoothedSpeed();

            DetectLandingImpact();

            UpdateDriftEnhancement();
            UpdateSpeedEffects();
            UpdateEmergencyBrakeEffect();
        }

        private void UpdateSmoothedSpeed()
        {
            if (!PlayerVehicle)
                return;

            float currentSpeedKmh = PlayerVehicle.absoluteSpeed;
            // At 60 fps with a rate of 8, the gap closes by about 13% per frame. If deltaTime
            // times the rate reaches 1, Lerp clamps and the value snaps to the raw speed.
            smoothedSpeed = Mathf.Lerp(smoothedSpeed, currentSpeedKmh, Time.deltaTime * speedSmoothingRate);
        }

        /// <summary>
        /// Runs after Update and after coroutines resumed by yield return null, so it sees this
        /// frame's final additive values before applying them. It uses the same guards as Update.
        /// </summary>
        private void LateUpdate()
        {
            // Skip when game is paused
            if (Time.timeScale == 0f)
                return;

            // Safe null checks for all components
            if (!RCCPCamera || !PlayerVehicle)
                return;

            // Only apply effects in third-person camera
            if ((RCCPCamera.cameraMode != RCCP_Camera.CameraMode.TPS) && (RCCPCamera.cameraMode != RCCP_Camera.CameraMode.TRUCKTRAILER))
                return;

            ApplyAdditiveEffects();
        }

        /// <summary>
        /// Tracks the highest point reached while airborne and, on the frame the vehicle touches
        /// down, shakes by how far it fell from that peak.
        /// </summary>
        private void DetectLandingImpact()
        {
            if (!enableLandingImpact)
                return;

            bool isGrounded = PlayerVehicle.IsGrounded;

            // Detect landing (transition from airborne to grounded)
            if (!wasGrounded && isGrounded)
            {
                // Calculate fall height
                float fallHeight = airborneStartHeight - PlayerVehicle.transform.position.y;

                // Trigger landing impact if fell from sufficient height
                if (fallHeight >= minimumLandingHeight)
                {
                    // Example: a peak of 12 m and a landing at 8 m give a 4 m fall, and 4 / 10 =
                    // 0.4 times the default 0.5 gives an intensity of 0.2. Falls of 10 m or more
                    // clamp to the full landingShakeIntensity.
                    float impactIntensity = Mathf.Clamp01(fallHeight / FALL_HEIGHT_NORMALIZER) * landingShakeIntensity;
                    TriggerShake(impactIntensity, landingShakeDuration, landingShakeFrequency, landingShakeMagnitude, ShakeType.Impact);
                }
            }

            // Track airborne state
            if (!isGrounded && wasGrounded)
            {
                // On the take-off frame, the peak starts at the current height.
                airborneStartHeight = PlayerVehicle.transform.position.y;
            }
            else if (!isGrounded && !wasGrounded)
            {
                // Continue tracking peak height during airborne
                airborneStartHeight = Mathf.Max(airborneStartHeight, PlayerVehicle.transform.position.y);
            }

            // Stored last so that the next call compares against this frame.
            wasGrounded = isGrounded;
        }

        /// <summary>
        /// Called for every vehicle's collisions; only those of the current player vehicle are
        /// used.
        /// </summary>
        private void OnRCCPCollision(RCCP_CarController carController, Collision collision)
        {
            if (!enableEnhancedCollision)
                return;

            if (!PlayerVehicle || carController != PlayerVehicle)
                return;

            // Calculate impulse magnitude
            float impulseMagnitude = collision.impulse.magnitude;

            // Store for external systems
            lastCollisionImpulse = impulseMagnitude;
            lastCollisionTime = Time.time;

            // Check threshold
            if (impulseMagnitude < collisionThreshold)
                return;

            // Calculate normalized intensity (0-1)
            float maxRange = collisionMaxImpulse - collisionThreshold;
            // Maps the impulse between the threshold and collisionMaxImpulse onto 0–1. With
            // defaults, an impulse of 425 gives (425 − 50) / 750 = 0.5, which means a shake
            // intensity of 0.5 times the multiplier and an FOV kick of −2.5 over 0.2 s. Impulses
            // of 800 or more clamp to 1.
            float normalizedImpulse = Mathf.Clamp01((impulseMagnitude - collisionThreshold) / maxRange);

            // Apply collision shake
            float shakeIntensity = normalizedImpulse * collisionShakeMultiplier;
            TriggerShake(shakeIntensity, collisionShakeDuration, collisionShakeFrequency, collisionShakeMagnitude, ShakeType.Collision);

            if (enableCollisionFOVKick)
            {
                float fovIntensity = collisionFOVKick * normalizedImpulse;
                // Negated so the view narrows. It runs on its own coroutine for half the shake
                // duration, alongside the shake.
                TriggerFOVEffect(-fovIntensity, collisionShakeDuration * 0.5f);
            }
        }

        /// <summary>
        /// Samples rear-wheel drift ten times a second and lets the intensity ease toward zero on
        /// the frames in between. A steady drift therefore shows as a value that jumps up at each
        /// check and sags slightly until the next one.
        /// </summary>
        private void UpdateDriftEnhancement()
        {
            if (!enableDriftEnhancement)
                return;

            // Throttle drift checks to reduce CPU overhead
            driftCheckTimer += Time.deltaTime;
            if (driftCheckTimer >= DRIFT_CHECK_INTERVAL)
            {
                driftCheckTimer = 0f;

                // Calculate drift intensity from rear wheels
                bool isDrifting = false;
                float maxDriftSlip = 0f;

                if (PlayerVehicle.AllWheelColliders != null)
                {
                    // Safe clamping for rear wheels
                    int rearWheelStart = Mathf.Min(2, PlayerVehicle.AllWheelColliders.Length - 1);
                    for (int i = rearWheelStart; i < Mathf.Min(4, PlayerVehicle.AllWheelColliders.Length); i++)
                    {
                        if (PlayerVehicle.AllWheelColliders[i] != null && PlayerVehicle.AllWheelColliders[i].driftMode)
                        {
                            isDrifting = true;
                            // Keeps the largest absolute sideways slip among wheels in drift mode.
                            // Wheels not in drift mode are ignored even if they slip.
                            maxDriftSlip = Mathf.Max(maxDriftSlip, Mathf.Abs(PlayerVehicle.AllWheelColliders[i].SidewaysSlip));
                        }
                    }
                }

                // Example: a slip of 0.25 gives 0.25 / 0.5 = 0.5, and a slip of 0.5 or more gives
                // 1. The value is assigned directly, so a check can raise the intensity at once.
                float targetDriftIntensity = isDrifting ? Mathf.Clamp01(maxDriftSlip / DRIFT_SLIP_THRESHOLD) : 0f;
                currentDriftIntensity = targetDriftIntensity;
            }
            else
            {
                // Decay drift intensity between checks
                currentDriftIntensity = Mathf.Lerp(currentDriftIntensity, 0f, Time.deltaTime * driftTransitionSpeed * 0.5f);
            }
        }

        /// <summary>
        /// Adds a small noisy drift to the shared offset and roll each frame above
        /// extremeSpeedThreshold. ApplyAdditiveEffects applies the matching FOV boost and
        /// recomputes the same intensity formula, so the two must change together.
        /// </summary>
        private void UpdateSpeedEffects()
        {
            if (!enableSpeedEffects)
                return;

            float speedEffectRange = maximumSpeedEffectThreshold - extremeSpeedThreshold;
            // With defaults, a smoothed speed of 200 gives (200 − 150) / 100 = 0.5, which means a
            // shake amount of 0.25 and a shake frequency of 8 + 0.5 × 4 = 10.
            float speedEffectIntensity = Mathf.Clamp01((smoothedSpeed - extremeSpeedThreshold) / speedEffectRange);

            if (speedEffectIntensity > 0f)
            {
                float shakeAmount = extremeSpeedShakeAmount * speedEffectIntensity;
                // Perlin samples refresh only after 50 ms; between refreshes the same values keep
                // pushing the offset in one direction.
                if (Time.time - cachedNoiseTime > NOISE_CACHE_DURATION)
                {
                    cachedNoiseTime = Time.time;
                    float shakeFrequency = SHAKE_FREQUENCY_BASE + speedEffectIntensity * SHAKE_FREQUENCY_MULTIPLIER;
                    // Three different lines through the noise field give separate x, y and roll
                    // values. (n − 0.5) × 2 maps the roughly 0–1 noise onto about −1 to 1.
                    cachedNoiseValues.x = (Mathf.PerlinNoise(Time.time * shakeFrequency, 0f) - 0.5f) * 2f;
                    cachedNoiseValues.y = (Mathf.PerlinNoise(0f, Time.time * shakeFrequency) - 0.5f) * 2f;
                    cachedNoiseValues.z = (Mathf.PerlinNoise(Time.time * shakeFrequency, Time.time * shakeFrequency) - 0.5f) * 2f;
                }
                // deltaTime × 60 is 1 at 60 fps. It scales the per-frame additions so the amount
                // added per second stays about the same at other frame rates.
                float frameMultiplier = Time.deltaTime * 60f;
                // Accumulates rather than assigns, and LateUpdate's decay pulls it back each
                // frame. Example: an amount of 0.25, a noise value of 1 and 60 fps add 0.25 × 0.05
                // = 0.0125 per frame.
                additiveShakeOffset += new Vector3(cachedNoiseValues.x, cachedNoiseValues.y, 0f) * shakeAmount * NOISE_CACHE_DURATION * frameMultiplier;
                float rollAmount = cachedNoiseValues.z * shakeAmount * 0.3f * frameMultiplier;
                // Roll in degrees, for example 0.25 × 0.3 = 0.075° per frame at full noise,
                // multiplied onto the existing rotation.
                additiveShakeRotation *= Quaternion.Euler(0f, 0f, rollAmount);
            }
        }

        /// <summary>
        /// Pushes the camera forward when the vehicle is fast, the brake is nearly fully pressed,
        /// and smoothed speed is dropping by more than 0.5 per frame.
        /// </summary>
        private void UpdateEmergencyBrakeEffect()
        {
            if (!enableEmergencyBrakeEffect)
                return;

            // Safe null check for braking input
            if (PlayerVehicle.Inputs == null)
                return;

            float brakingInput = Mathf.Abs(PlayerVehicle.Inputs.brakeInput);

            if (smoothedSpeed >= emergencyBrakeSpeedThreshold && brakingInput >= emergencyBrakeInputThreshold)
            {
                // The drop in smoothedSpeed since the last call, measured per frame rather than
                // per second.
                float speedDecelerationRate = (lastSpeed - smoothedSpeed);
                if (speedDecelerationRate > DRIFT_SLIP_THRESHOLD)
                {
                    float emergencyFactor = Mathf.Clamp01(speedDecelerationRate / 2f);
                    float emergencyMultiplier = Time.deltaTime * 60f;
                    // Example: a drop of 1 per frame gives a factor of 0.5, so at 60 fps with a
                    // push of 0.3 this adds 0.3 × 0.5 × 0.1 = 0.015 along local forward each
                    // frame.
                    Vector3 brakePush = Vector3.forward * emergencyBrakePushAmount * emergencyFactor * DRIFT_CHECK_INTERVAL * emergencyMultiplier;
                    additiveShakeOffset += brakePush;
                }
            }

            // Stored only past the guards above, so when the effect is disabled or Inputs is null,
            // lastSpeed keeps its old value.
            lastSpeed = smoothedSpeed;
        }

        private void OnMissionStarted()
        {
            if (!enableMissionEvents)
                return;

            // A positive change widens the view. The fixed-strength shake lasts half as long as
            // the FOV pulse.
            TriggerFOVEffect(missionStartFOVPunch, missionStartEffectDuration);
            TriggerShake(0.3f, missionStartEffectDuration * 0.5f, 15f, 0.8f, ShakeType.Impact);
        }

        private void OnMissionCompleted()
        {
            if (!enableMissionEvents)
                return;

            // Negated so that completion narrows the view, the opposite of the start punch.
            TriggerFOVEffect(-missionCompleteFOVPull, missionCompleteEffectDuration);
        }

        /// <summary>
        /// Clears tracked state for a fresh vehicle. wasGrounded becomes true so the spawn is not
        /// treated as a landing, and smoothedSpeed becomes zero so speed effects ramp in again.
        /// </summary>
        private void OnPlayerSpawned(CCDS_Player player)
        {
            if (!RCCPCamera)
                return;

            // Reset all state
            wasGrounded = true;
            airborneStartHeight = 0f;
            currentDriftIntensity = 0f;
            smoothedSpeed = 0f;
            lastSpeed = 0f;

            // Reset ALL additive effects to prevent leakage
            additiveShakeOffset = Vector3.zero;
            additiveShakeRotation = Quaternion.identity;
            additiveFOV = 0f;
        }

        // ==================== EFFECT COROUTINES ====================

        private void TriggerShake(float intensity, float duration, float frequency, float magnitude, ShakeType type)
        {
            // Only one shake runs at a time. A new trigger replaces the old one outright instead
            // of blending, because the new coroutine assigns the shared fields from its own first
            // frame.
            if (currentShakeCoroutine != null)
                StopCoroutine(currentShakeCoroutine);

            currentShakeCoroutine = StartCoroutine(ShakeCoroutine(intensity, duration, frequency, magnitude, type));
        }

        /// <summary>
        /// Each frame this assigns, rather than adds to, the shared offset and rotation. That
        /// replaces anything UpdateSpeedEffects or the brake effect added earlier in the frame,
        /// since coroutines resumed with yield return null run after Update.
        /// </summary>
        private IEnumerator ShakeCoroutine(float intensity, float duration, float frequency, float magnitude, ShakeType type)
        {
            float elapsed = 0f;

            while (elapsed < duration)
            {
                // Safety check - stop if this object or component is destroyed/disabled
                if (this == null || !gameObject.activeInHierarchy)
                    yield break;

                // Skip during pause
                if (Time.timeScale == 0f)
                {
                    yield return null;
                    continue;
                }

                elapsed += Time.deltaTime;
                float normalizedTime = elapsed / duration;
                // Linear fade: intensity is halved at half the duration and reaches zero at the
                // end. Example: intensity 0.5 and magnitude 1 give at most 0.5 × 0.15 = 0.075
                // units of offset at the start.
                float damping = 1f - normalizedTime;
                float currentIntensity = intensity * damping;

                // Generate smooth sinusoidal noise for the shake
                float noiseTime = Time.time * frequency;
                // Products of sine and cosine at unequal rates stay within −1 to 1 but repeat
                // slowly, which gives an irregular wobble.
                float noiseX = Mathf.Sin(noiseTime) * Mathf.Cos(noiseTime * 1.3f);
                float noiseY = Mathf.Cos(noiseTime * 0.8f) * Mathf.Sin(noiseTime * 1.1f);
                float noiseZ = Mathf.Sin(noiseTime * 1.2f) * Mathf.Cos(noiseTime * 0.9f);

                // Apply to additive offsets only
                additiveShakeOffset = new Vector3(noiseX, noiseY, 0f) * currentIntensity * 0.15f * magnitude;
                // Rotation in degrees: pitch and yaw reach up to 1.5 × intensity, and roll up to 2
                // × intensity.
                additiveShakeRotation = Quaternion.Euler(
                    noiseY * currentIntensity * 1.5f,
                    noiseX * currentIntensity * 1.5f,
                    noiseZ * currentIntensity * 2f
                );

                yield return null;
            }

            // Only reset if object still exists
            if (this != null)
            {
                // Cleared on normal completion. A shake stopped by a new trigger skips this step,
                // and the next coroutine overwrites the values instead.
                additiveShakeOffset = Vector3.zero;
                additiveShakeRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// One FOV pulse at a time. The replacement starts again from zero, so the running pulse's
        /// current value is dropped.
        /// </summary>
        private void TriggerFOVEffect(float fovChange, float duration)
        {
            if (currentFOVEffectCoroutine != null)
                StopCoroutine(currentFOVEffectCoroutine);

            currentFOVEffectCoroutine = StartCoroutine(FOVEffectCoroutine(fovChange, duration));
        }

        /// <summary>
        /// Makes a triangle-shaped pulse that ramps linearly from 0 to fovChange over the first
        /// half and back to 0 over the second. Example: fovChange −5 over 0.2 s gives −2.5 at 0.05
        /// s, −5 at 0.1 s and −2.5 at 0.15 s.
        /// </summary>
        private IEnumerator FOVEffectCoroutine(float fovChange, float duration)
        {
            float elapsed = 0f;
            float halfDuration = duration * 0.5f;

            while (elapsed < duration)
            {
                // Safety check - stop if this object or component is destroyed/disabled
                if (this == null || !gameObject.activeInHierarchy)
                    yield break;

                // Skip during pause
                if (Time.timeScale == 0f)
                {
                    yield return null;
                    continue;
                }

                elapsed += Time.deltaTime;

                // Add to additive FOV only - use dedicated additiveFOV variable
                if (elapsed < halfDuration)
                {
                    float t = elapsed / halfDuration;
                    additiveFOV = Mathf.Lerp(0f, fovChange, t);
                }
                else
                {
                    // On the last frame t can exceed 1, but Lerp clamps it, so the value never
                    // passes zero.
                    float t = (elapsed - halfDuration) / halfDuration;
                    additiveFOV = Mathf.Lerp(fovChange, 0f, t);
                }

                yield return null;
            }

            // Only reset if object still exists
            if (this != null)
            {
                additiveFOV = 0f;
            }
        }

        /// <summary>
        /// Apply all additive effects to the camera - preserves RCCP's base behavior
        /// </summary>
        private void ApplyAdditiveEffects()
        {
            // Applies position (shake, then drift pull-back), then rotation (shake, then drift
            // roll), then FOV. Position and rotation are composed onto the pivot's current local
            // transform rather than set outright.
            if (!CameraPivot || !ActualCamera || !RCCPCamera)
                return;

            // Apply additive shake offset to position
            CameraPivot.localPosition += additiveShakeOffset;

            // Apply drift position enhancement (additive)
            if (enableDriftEnhancement && currentDriftIntensity > 0f)
            {
                // Moves along local −Z, away from the car: a boost of 1 times an intensity of 0.5
                // gives 0.5 units back.
                Vector3 driftPosition = Vector3.back * (driftDistanceBoost * currentDriftIntensity);
                CameraPivot.localPosition += driftPosition;
            }

            // Apply additive shake rotation
            CameraPivot.localRotation *= additiveShakeRotation;

            // Apply drift tilt enhancement (additive)
            if (enableDriftEnhancement && currentDriftIntensity > 0f)
            {
                float steeringInput = (PlayerVehicle != null && PlayerVehicle.Inputs != null)
                    ? PlayerVehicle.Inputs.steerInput
                    : 0f;
                // Rolls opposite to the steering: full right steer with a tilt of 3 and an
                // intensity of 1 gives −3° about Z.
                Quaternion driftTilt = Quaternion.Euler(0f, 0f, -steeringInput * driftTiltBoost * currentDriftIntensity);
                CameraPivot.localRotation *= driftTilt;
            }

            // Calculate total additive FOV effects
            float totalAdditiveFOV = additiveFOV;

            // Add drift FOV boost
            if (enableDriftEnhancement && currentDriftIntensity > 0f)
            {
                // Example: a boost of 8 times an intensity of 0.5 adds 4 degrees.
                totalAdditiveFOV += driftFOVBoost * currentDriftIntensity;
            }

            // Add speed effect FOV (only if vehicle exists)
            if (enableSpeedEffects && PlayerVehicle != null)
            {
                // Same formula as in UpdateSpeedEffects. At a smoothed speed of 200 with defaults,
                // this adds 15 × 0.5 = 7.5.
                float speedEffectRange = maximumSpeedEffectThreshold - extremeSpeedThreshold;
                float speedEffectIntensity = Mathf.Clamp01((smoothedSpeed - extremeSpeedThreshold) / speedEffectRange);
                if (speedEffectIntensity > 0f)
                {
                    totalAdditiveFOV += extremeSpeedFOVBoost * speedEffectIntensity;
                }
            }

            // Apply FOV to RCCP_Camera (RCCP handles FOV lerping)
            float finalFOV = RCCPCamera.targetFieldOfView + totalAdditiveFOV;
            // The sum is added to whatever target FOV RCCP holds at this point, then clamped to
            // 30–120 degrees.
            RCCPCamera.targetFieldOfView = Mathf.Clamp(finalFOV, 30f, 120f);

            // Smoothly interpolate back to zero - frame-rate independent
            float dampFactor = 1f - Mathf.Exp(-10f * Time.deltaTime);
            additiveShakeOffset = Vector3.Lerp(additiveShakeOffset, Vector3.zero, dampFactor);
            additiveShakeRotation = Quaternion.Lerp(additiveShakeRotation, Quaternion.identity, dampFactor);
        }

        /// <summary>
        /// Public method to manually trigger shake effect
        /// </summary>
        public void ManualShake(float intensity, float duration, float frequency = 20f, float magnitude = 1f)
        {
            // Always an Impact shake, and it replaces any running shake, including one from a
            // collision or landing.
            TriggerShake(intensity, duration, frequency, magnitude, ShakeType.Impact);
        }

        /// <summary>
        /// Public method to manually trigger FOV effect
        /// </summary>
        public void ManualFOVEffect(float fovChange, float duration)
        {
            // Positive values widen the view and negative values narrow it; this replaces any
            // running pulse.
            TriggerFOVEffect(fovChange, duration);
        }

        /// <summary>
        /// Stop all active camera effects
        /// </summary>
        public void ResetAllEffects()
        {
            // Also clears drift intensity. smoothedSpeed is kept, so speed effects resume on the
            // next frame if the vehicle is still fast.
            if (currentShakeCoroutine != null)
                StopCoroutine(currentShakeCoroutine);

            if (currentFOVEffectCoroutine != null)
                StopCoroutine(currentFOVEffectCoroutine);

            additiveShakeOffset = Vector3.zero;
            additiveShakeRotation = Quaternion.identity;
            additiveFOV = 0f;

            currentDriftIntensity = 0f;
        }
    }
}
