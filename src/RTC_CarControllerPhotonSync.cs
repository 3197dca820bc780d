/*
 * Synchronizes one traffic vehicle over Photon. The owning client writes position, rotation,
 * velocities, inputs, body color, sync tier and one RPM value per wheel, and remote copies buffer
 * the two most recent snapshots and move their rigidbody toward them on each physics step. On the
 * owner, Update periodically picks a distance tier from the nearest player, and that tier sets how
 * often ShouldSendUpdate allows fresh values. On other serialization ticks the last cached values
 * are written again, so the stream layout never changes. Awake must find the car controller before
 * Start can allocate the wheel RPM buffer and attach RTC_WheelRPMCorrection components to remote
 * wheels.
 */
using UnityEngine;
using Photon.Pun;
using System;
using QualeVo.CCDS;

[AddComponentMenu("BoneCracker Games/Realistic Traffic Controller/RTC Car Controller Photon Sync")]
[RequireComponent(typeof(PhotonView))]
public class RTC_CarControllerPhotonSync : MonoBehaviourPunCallbacks, IPunObservable {

    #region Timing

    /// <summary>
    /// Remote render time is PhotonNetwork.Time minus the larger of this value and
    /// currentSendInterval, so at a 7 Hz tier (about 0.143 s) the delay used is 0.143 s, not 0.1 s.
    /// </summary>
    [Tooltip("Backtime in seconds to keep interpolation between two known snapshots")]
    [Range(0.01f, 0.2f)]
    public float interpolationBackTime = 0.1f;
    /// <summary>
    /// Tangents are velocity times snapshot interval. For example, 30 m/s over 0.1 s gives 3 m and
    /// stays as is, while 30 m/s over 0.5 s gives 15 m and is cut to 8 m.
    /// </summary>
    [Tooltip("Clamp for Hermite tangents (meters) to avoid overshoot and loops")]
    [Range(1f, 20f)]
    public float hermiteTangentClamp = 8f;

    #endregion

    #region Interpolation

    /// <summary>
    /// Before any snapshot this is compared against the gap from the current transform to the
    /// target. Once snapshots exist, it is compared against the gap between the two buffered
    /// snapshots.
    /// </summary>
    [Tooltip("Distance threshold beyond which remote vehicles teleport instead of interpolating")]
    [Range(2f, 10f)]
    public float teleportDistanceThreshold = 5f;
    /// <summary>
    /// This is used as a Lerp fraction per tick after multiplying by fixedDeltaTime. With a 0.02 s
    /// step and 15, each tick covers 30% of the remaining gap. It is not used on the Hermite path.
    /// </summary>
    [Tooltip("Position interpolation speed multiplier")]
    [Range(5f, 30f)]
    public float positionInterpolationSpeed = 15f;
    [Tooltip("Rotation interpolation speed multiplier")]
    [Range(5f, 30f)]
    public float rotationInterpolationSpeed = 15f;
    /// <summary>
    /// When false, remote velocities are only written in the snap and teleport branches, and the
    /// easing branches leave rigidbody velocity alone.
    /// </summary>
    [Tooltip("Enable velocity-based smoothing for more accurate physics")]
    public bool useVelocitySmoothing = true;
    /// <summary>
    /// This is the rate constant d in CalculateVelocityLerpFactor's 1 - exp(-d·dt).
    /// </summary>
    [Tooltip("Velocity interpolation damping factor")]
    [Range(0.1f, 2f)]
    public float velocityDampening = 0.8f;

    #endregion

    #region Rates

    /// <summary>
    /// Resolved in Awake. If it is missing, the component disables itself, and every later method
    /// also returns early when it is null.
    /// </summary>
    private RTC_CarController carController;
    /// <summary>
    /// Looked up lazily in Start or OnEnable. It supplies the parent container and the fallback
    /// point for distance checks.
    /// </summary>
    private RTC_TrafficSpawner cachedSpawner;

    /// <summary>
    /// A nearest-player distance strictly below this selects the Near tier.
    /// </summary>
    [Header("Distance-Based Sync Settings")]
    [Tooltip("Distance threshold for near sync tier (meters)")]
    [Range(30f, 100f)]
    public float nearDistanceThreshold = 50f;

    /// <summary>
    /// Distances below this but not below the near threshold select Medium, and anything else
    /// selects Far.
    /// </summary>
    [Tooltip("Distance threshold for medium sync tier (meters)")]
    [Range(100f, 200f)]
    public float mediumDistanceThreshold = 150f;

    /// <summary>
    /// Every tier rate is clamped to GetMaxNetworkRate before it becomes a send interval.
    /// </summary>
    [Tooltip("Sync rate for near vehicles (Hz)")]
    [Range(10, 30)]
    public int nearSyncRate = 15;

    [Tooltip("Sync rate for medium distance vehicles (Hz)")]
    [Range(5, 20)]
    public int mediumSyncRate = 10;

    [Tooltip("Sync rate for far vehicles (Hz)")]
    [Range(2, 10)]
    public int farSyncRate = 7;

    /// <summary>
    /// Accumulated from Time.deltaTime in Update, and only on the owner.
    /// </summary>
    [Tooltip("How often to update sync tier (seconds)")]
    [Range(0.5f, 3f)]
    public float syncTierUpdateInterval = 1.0f;

    // Runtime state
    private SyncRateTier currentSyncTier = SyncRateTier.Near;
    /// <summary>
    /// Seconds between fresh sends. Start replaces the initial value with
    /// ResolveSendInterval(nearSyncRate). On remote copies it is derived from the received tier and
    /// only widens the interpolation back time.
    /// </summary>
    private float currentSendInterval = 0.066f;
    private float syncTierUpdateTimer = 0f;
    /// <summary>
    /// Measured in Time.realtimeSinceStartup and reset whenever ShouldSendUpdate returns true.
    /// </summary>
    private float lastSendTimestamp = 0f;

    [Tooltip("Show sync tier debug visualization")]
    public bool showSyncTierDebug = false;

    #endregion

    /// <summary>
    /// Cast to a byte when written and cast back on receipt, so the values must fit in a byte.
    /// </summary>
    public enum SyncRateTier {
        Near = 0,
        Medium = 1,
        Far = 2,
    }

    /// <summary>
    /// One received snapshot. The time field holds the sender's server timestamp from
    /// PhotonMessageInfo.SentServerTime.
    /// </summary>
    private struct BufferedState {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public double time;
    }

    /// <summary>
    /// previousState is the older snapshot of the pair. When a new snapshot arrives, nextState
    /// shifts into it.
    /// </summary>
    private BufferedState previousState;
    private BufferedState nextState;
    /// <summary>
    /// Set by the first received snapshot, which always buffers because the unchanged-position
    /// shortcut requires this flag to already be true.
    /// </summary>
    private bool hasBufferedState;
    private bool hasLastSentState = false;
    private float lastSentThrottle = 0f;
    private float lastSentBrake = 0f;
    private float lastSentSteer = 0f;
    /// <summary>
    /// Written on receipt and pushed into the controller on every remote physics step by
    /// ApplySyncedInputs.
    /// </summary>
    private float syncedThrottleInput = 0f;
    private float syncedBrakeInput = 0f;
    private float syncedSteerInput = 0f;

    // Separate wheel RPM buffer for remote wheel visual interpolation between network updates
    private float[] syncedWheelRPMs;

    /// <summary>
    /// These targets drive movement only until the first snapshot is buffered. After that they
    /// mirror nextState.
    /// </summary>
    private Vector3 targetPosition = Vector3.zero;
    private Quaternion targetRotation = Quaternion.identity;
    private Vector3 networkVelocity = Vector3.zero;
    private Vector3 networkAngularVelocity = Vector3.zero;

    /// <summary>
    /// These values are resent on throttled ticks. Because the position repeats exactly, receivers
    /// treat those ticks as unchanged and do not add a new snapshot.
    /// </summary>
    private Vector3 lastSentPosition = Vector3.zero;
    private Quaternion lastSentRotation = Quaternion.identity;
    private Vector3 lastSentVelocity = Vector3.zero;
    private Vector3 lastSentAngularVelocity = Vector3.zero;

    /// <summary>
    /// Looks up the controller that every other method reads from.
    /// </summary>
    private void Awake() {
        carController = GetComponent<RTC_CarController>();
        if (!carController) {
            Debug.LogError("RTC_CarControllerPhotonSync requires RTC_CarController component on the same GameObject!", this);
            enabled = false;
            return;
        }
    }

    private void Start() {
        // Registering in ObservedComponents is what makes Photon call OnPhotonSerializeView for
        // this component.
        if (!photonView.ObservedComponents.Contains(this)) 
        {
            photonView.ObservedComponents.Add(this);
        }

        currentSendInterval = ResolveSendInterval(nearSyncRate);
        // Targets are seeded from the current transform so that the pre-snapshot path holds the
        // car in place rather than pulling it to the origin.
        targetPosition = transform.position;
        targetRotation = transform.rotation;
        // Seeds the cached values so a throttled write before the first fresh send still has data
        // to resend.
        CacheLastSentState();

        if (cachedSpawner == null) 
        {
            cachedSpawner = FindAnyObjectByType<RTC_TrafficSpawner>();
        }

        // Allocate synced wheel RPM buffer
        if (carController.wheels != null) 
        {
            // Wheel RPMs are written and read positionally with no count, so sender and receiver
            // must have the same wheel count or the stream goes out of step.
            syncedWheelRPMs = new float[carController.wheels.Length];
        }

        // Add RPM correction components to remote wheel colliders.
        if (!photonView.IsMine && carController.wheels != null) 
        {
            // Correction components are added only on remote copies. Each one receives its wheel
            // index and a reference to this component.
            for (int i = 0; i < carController.wheels.Length; i++) 
            {
                if (carController.wheels[i]?.wheelCollider != null) 
                {
                    var correction = carController.wheels[i].wheelCollider.gameObject.AddComponent<RTC_WheelRPMCorrection>();
                    correction.wheelIndex = i;
                    correction.photonSync = this;
                }
            }
        }
    }

    #region Setup Runtime Sync

    /// <summary>
    /// Takes the lower of Photon's SendRate and SerializationRate, each at least 1. For example,
    /// SendRate 30 and SerializationRate 10 give 10, so a Near rate of 15 is capped at 10 Hz.
    /// </summary>
    private int GetMaxNetworkRate() {
        var maxSendRate = Mathf.Max(1, PhotonNetwork.SendRate);
        var maxSerializationRate = Mathf.Max(1, PhotonNetwork.SerializationRate);
        return Mathf.Min(maxSendRate, maxSerializationRate);
    }

    /// <summary>
    /// With the example cap of 10, a desired rate of 15 clamps to 10 and returns 0.1 s. A desired
    /// rate of 0 or below clamps to 1 and returns 1 s.
    /// </summary>
    private float ResolveSendInterval(int desiredRate) {
        int clampedRate = Mathf.Clamp(desiredRate, 1, GetMaxNetworkRate());
        return 1f / clampedRate;
    }

    /// <summary>
    /// Unknown tier values fall back to the near rate.
    /// </summary>
    private int GetRateForTier(SyncRateTier tier) {
        switch (tier) {
            case SyncRateTier.Near: return nearSyncRate;
            case SyncRateTier.Medium: return mediumSyncRate;
            case SyncRateTier.Far: return farSyncRate;
            default: return nearSyncRate;
        }
    }

    public override void OnEnable() {
        base.OnEnable();

        // Reparents under the spawner's container only while connected and in a room, and only if
        // the vehicle is still at the scene root.
        if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom &&
            transform.parent == null) {
            if (cachedSpawner == null) {
                cachedSpawner = FindAnyObjectByType<RTC_TrafficSpawner>();
            }
            if (cachedSpawner != null) {
                transform.SetParent(cachedSpawner.Container);
            }
        }
    }

    public override void OnDisable() {
        base.OnDisable();
    }

    #endregion

    /// <summary>
    /// Remote movement runs in FixedUpdate because it drives the rigidbody through MovePosition and
    /// velocity writes.
    /// </summary>
    private void FixedUpdate() {
        if (!PhotonNetwork.IsConnectedAndReady)
            return;
        if (!carController)
            return;

        // Remote vehicles follow the buffered owner states.
        if (!photonView.IsMine) {
            ApplyRemoteMovement();
        }
    }

    private void Update() {
        if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            return;

        if (!photonView.IsMine) {
            return;
        }

        // Update sync tier based on distance (only needed for owned vehicles)
        syncTierUpdateTimer += Time.deltaTime;
        // Tier changes are evaluated at most once per interval rather than every frame, since each
        // check walks the full player list.
        if (syncTierUpdateTimer >= syncTierUpdateInterval) {
            syncTierUpdateTimer = 0f;
            UpdateSyncTier();
        }
    }

    /// <summary>
    /// For example, with the defaults and a nearest player at 80 m, the tier is Medium at 10 Hz
    /// (after the cap), which gives a 0.1 s send interval. The tier field is updated on every call,
    /// and the log appears only on a change when debug output is on.
    /// </summary>
    private void UpdateSyncTier() {
        float minDistance = GetMinDistanceToAllPlayers();
        int maxNetworkRate = GetMaxNetworkRate();

        // Determine new tier
        int desiredRate;
        SyncRateTier newTier;
        if (minDistance < nearDistanceThreshold) {
            newTier = SyncRateTier.Near;
            desiredRate = Mathf.Clamp(nearSyncRate, 1, maxNetworkRate);
        } else if (minDistance < mediumDistanceThreshold) {
            newTier = SyncRateTier.Medium;
            desiredRate = Mathf.Clamp(mediumSyncRate, 1, maxNetworkRate);
        } else {
            newTier = SyncRateTier.Far;
            desiredRate = Mathf.Clamp(farSyncRate, 1, maxNetworkRate);
        }

        currentSendInterval = 1f / Mathf.Max(1f, desiredRate);

        // Log tier change
        if (newTier != currentSyncTier && showSyncTierDebug) {
            Debug.Log($"[RTC Traffic Sync] {gameObject.name}: tier {currentSyncTier} -> {newTier} at {desiredRate:F0}Hz (minDistance: {minDistance:F1}m, network cap: {maxNetworkRate}Hz)");
        }

        currentSyncTier = newTier;
    }

    #region Network Optimization

    /// <summary>
    /// Returns the distance to the closest non-null player. If the player list is missing or empty,
    /// or every entry is null, it falls back to the spawner's distance, and with no spawner it
    /// returns 0, which always selects Near.
    /// </summary>
    private float GetMinDistanceToAllPlayers() {
        var gameplayManager = CCDS_GameplayManager.Instance;
        if (gameplayManager == null || gameplayManager.allPlayers == null || gameplayManager.allPlayers.Count == 0) {
            // Fallback: try using spawner position as a rough estimate
            if (showSyncTierDebug) {
                Debug.LogWarning($"[RTC Traffic Sync] {gameObject.name}: allPlayers is empty or null. GameplayManager: {(gameplayManager != null ? "OK" : "NULL")}, allPlayers: {gameplayManager?.allPlayers?.Count.ToString() ?? "NULL"}");
            }
            if (cachedSpawner != null) {
                return Vector3.Distance(transform.position, cachedSpawner.transform.position);
            }
            return 0f;
        }

        // float.MaxValue acts as a sentinel that survives only if no valid player entry was
        // measured.
        float minDistance = float.MaxValue;

        for (int i = 0; i < gameplayManager.allPlayers.Count; i++) {
            var player = gameplayManager.allPlayers[i];
            if (player != null && player.transform != null) {
                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance < minDistance)
                    minDistance = distance;
            }
        }

        if (minDistance == float.MaxValue) {
            // No valid players found, use spawner fallback
            if (cachedSpawner != null) {
                return Vector3.Distance(transform.position, cachedSpawner.transform.position);
            }
            return 0f;
        }

        return minDistance;
    }

    /// <summary>
    /// Large steering (magnitude above 0.7) or hard braking (above 0.8) bypasses the interval, so
    /// every serialization tick sends fresh data while that lasts. Otherwise a send happens once
    /// currentSendInterval has elapsed since the last one.
    /// </summary>
    private bool ShouldSendUpdate()
    {
        // Force immediate sync for drift-critical or impact-critical vehicle changes.
        if (Mathf.Abs(carController.steerInput) > 0.7f || carController.brakeInput > 0.8f) {
            lastSendTimestamp = Time.realtimeSinceStartup;
            return true;
        }

        // Regular adaptive throttling
        if (Time.realtimeSinceStartup - lastSendTimestamp >= currentSendInterval) {
            lastSendTimestamp = Time.realtimeSinceStartup;
            return true;
        }

        return false;
    }

    private void ApplyRemoteMovement() {
        var rigid = carController.Rigid;
        float fixedDelta = Time.fixedDeltaTime;

        // No snapshots yet: follow the latest target directly.
        if (!hasBufferedState) {
            // Before any snapshot this either teleports, including velocities, or eases toward the
            // target. The target stays at the Start transform until data arrives.
            if (Vector3.Distance(transform.position, targetPosition) > teleportDistanceThreshold) {
                rigid.position = targetPosition;
                rigid.rotation = targetRotation;
                rigid.linearVelocity = networkVelocity;
                rigid.angularVelocity = networkAngularVelocity;
            } else {
                rigid.MovePosition(Vector3.Lerp(transform.position, targetPosition, fixedDelta * positionInterpolationSpeed));
                rigid.MoveRotation(Quaternion.Slerp(transform.rotation, targetRotation, fixedDelta * rotationInterpolationSpeed));
                float lerpFactor = CalculateVelocityLerpFactor(fixedDelta);
                if (useVelocitySmoothing) {
                    rigid.linearVelocity = Vector3.Lerp(rigid.linearVelocity, networkVelocity, lerpFactor);
                    rigid.angularVelocity = Vector3.Lerp(rigid.angularVelocity, networkAngularVelocity, lerpFactor);
                }
            }
            ApplySyncedInputs();
            return;
        }

        // Render time runs behind network time so that, normally, it falls between the two
        // buffered snapshot times.
        double renderTime = PhotonNetwork.Time - Mathf.Max(interpolationBackTime, currentSendInterval);
        double stateInterval = nextState.time - previousState.time;
        // Uses the larger of the physics step and the snapshot spacing. For example, 0.1 s spacing
        // with dampening 0.8 gives 1 - e^-0.08, about 0.077.
        float velocityLerp = CalculateVelocityLerpFactor(Mathf.Max(fixedDelta, Mathf.Abs((float)stateInterval)));

        // Both snapshots share the same time: ease toward the newest one.
        if (stateInterval <= 0.0001f) {
            SmoothTowardNextState(nextState.position, velocityLerp);
            ApplySyncedInputs();
            return;
        }

        // Large jump between snapshots: snap to the newest one.
        if (Vector3.Distance(previousState.position, nextState.position) > teleportDistanceThreshold) {
            rigid.position = nextState.position;
            rigid.rotation = nextState.rotation;
            rigid.linearVelocity = nextState.velocity;
            rigid.angularVelocity = nextState.angularVelocity;
            ApplySyncedInputs();
            return;
        }

        // For example, with previous at 10.0 s, next at 10.1 s and render time 10.05 s, progress
        // is 0.5. Negative values are clamped to 0 below.
        float progress = (float)((renderTime - previousState.time) / stateInterval);

        // Past the newest snapshot: extrapolate a limited distance along its velocity.
        if (progress > 1f) {
            float extrapolationTime = (float)(renderTime - nextState.time);
            Vector3 extrapolatedPosition = nextState.position + nextState.velocity * extrapolationTime;
            float maxExtrapolationDistance = 3f;
            Vector3 offset = extrapolatedPosition - nextState.position;
            if (offset.magnitude > maxExtrapolationDistance) {
                extrapolatedPosition = nextState.position + offset.normalized * maxExtrapolationDistance;
            }
            SmoothTowardNextState(extrapolatedPosition, velocityLerp);
            ApplySyncedInputs();
            return;
        }

        // Cubic Hermite interpolation between the two snapshots.
        float t = Mathf.Clamp01(progress);
        float t2 = t * t;
        float t3 = t2 * t;
        Vector3 delta = nextState.position - previousState.position;
        // Multiplying velocity by the snapshot spacing turns it into a displacement over the
        // segment, which is the scale the Hermite basis expects.
        Vector3 startTangent = previousState.velocity * (float)stateInterval;
        Vector3 endTangent = nextState.velocity * (float)stateInterval;
        // A start tangent pointing away from the next snapshot is dropped so the curve does not
        // first move backward.
        if (Vector3.Dot(startTangent, delta) < 0f) {
            startTangent = Vector3.zero;
        }
        startTangent = Vector3.ClampMagnitude(startTangent, hermiteTangentClamp);
        endTangent = Vector3.ClampMagnitude(endTangent, hermiteTangentClamp);

        // These are the cubic Hermite basis functions. At t = 0 only h00 is 1, which yields the
        // previous position, and at t = 1 only h01 is 1, which yields the next position.
        float h00 = 2f * t3 - 3f * t2 + 1f;
        float h10 = t3 - 2f * t2 + t;
        float h01 = -2f * t3 + 3f * t2;
        float h11 = t3 - t2;
        Vector3 interpolatedPosition = h00 * previousState.position + h10 * startTangent + h01 * nextState.position + h11 * endTangent;

        rigid.MovePosition(interpolatedPosition);
        // Rotation uses the same clamped t as position but with a plain slerp between the two
        // snapshot rotations.
        rigid.MoveRotation(Quaternion.Slerp(previousState.rotation, nextState.rotation, t));
        if (useVelocitySmoothing) {
            rigid.linearVelocity = Vector3.Lerp(rigid.linearVelocity, nextState.velocity, velocityLerp);
            rigid.angularVelocity = Vector3.Lerp(rigid.angularVelocity, nextState.angularVelocity, velocityLerp);
        }
        ApplySyncedInputs();
    }

    /// <summary>
    /// Position eases toward the given point, while rotation and velocities always ease toward
    /// nextState, even when the position is extrapolated.
    /// </summary>
    private void SmoothTowardNextState(Vector3 position, float velocityLerp) {
        var rigid = carController.Rigid;
        rigid.MovePosition(Vector3.Lerp(transform.position, position, Time.fixedDeltaTime * positionInterpolationSpeed));
        rigid.MoveRotation(Quaternion.Slerp(transform.rotation, nextState.rotation, Time.fixedDeltaTime * rotationInterpolationSpeed));
        if (useVelocitySmoothing) {
            rigid.linearVelocity = Vector3.Lerp(rigid.linearVelocity, nextState.velocity, velocityLerp);
            rigid.angularVelocity = Vector3.Lerp(rigid.angularVelocity, nextState.angularVelocity, velocityLerp);
        }
    }

    /// <summary>
    /// Runs after every movement branch so the controller's inputs match the owner's last sent
    /// values each physics step.
    /// </summary>
    private void ApplySyncedInputs() {
        carController.throttleInput = syncedThrottleInput;
        carController.brakeInput = syncedBrakeInput;
        carController.steerInput = syncedSteerInput;
    }

    /// <summary>
    /// Serializes vehicle state.
    /// </summary>
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) {
        // Field order must match exactly between writer and reader: position, rotation, velocity,
        // angular velocity, throttle, brake, steer, body color, tier byte, then one float per
        // wheel.
        if (!carController)
            return;

        if (stream.IsWriting) 
        {
            // On throttled ticks the cached motion and input values are resent, but body color,
            // tier and wheel RPMs are read live.
            if (!ShouldSendUpdate()) {
                if (!hasLastSentState) {
                    CacheLastSentState();
                }
                stream.SendNext(lastSentPosition);
                stream.SendNext(lastSentRotation);
                stream.SendNext(lastSentVelocity);
                stream.SendNext(lastSentAngularVelocity);
                stream.SendNext(lastSentThrottle);
                stream.SendNext(lastSentBrake);
                stream.SendNext(lastSentSteer);
                stream.SendNext(carController.syncedBodyColor);
                stream.SendNext((byte)currentSyncTier);

                // Sync wheel RPMs in wheel order.
                if (syncedWheelRPMs != null) {
                    for (int i = 0; i < syncedWheelRPMs.Length; i++) {
                        if (carController.wheels[i]?.wheelCollider != null) {
                            stream.SendNext(carController.wheels[i].wheelCollider.rpm);
                        } else {
                            stream.SendNext(0f);
                        }
                    }
                }
                return;
            }

            stream.SendNext(transform.position);
            stream.SendNext(transform.rotation);
            stream.SendNext(carController.Rigid.linearVelocity);
            stream.SendNext(carController.Rigid.angularVelocity);
            stream.SendNext(carController.throttleInput);
            stream.SendNext(carController.brakeInput);
            stream.SendNext(carController.steerInput);
            stream.SendNext(carController.syncedBodyColor);
            stream.SendNext((byte)currentSyncTier);

            // Sync wheel RPMs in wheel order.
            if (syncedWheelRPMs != null) {
                for (int i = 0; i < syncedWheelRPMs.Length; i++) {
                    if (carController.wheels[i]?.wheelCollider != null) {
                        stream.SendNext(carController.wheels[i].wheelCollider.rpm);
                    } else {
                        stream.SendNext(0f);
                    }
                }
            }

            // Caches what was just sent so later throttled ticks repeat exactly these values.
            CacheLastSentState();
        }

        else
        {
            // Receiving data from the owner - buffer state for interpolation
            Vector3 receivedPosition = (Vector3)stream.ReceiveNext();
            Quaternion receivedRotation = (Quaternion)stream.ReceiveNext();
            Vector3 receivedVelocity = (Vector3)stream.ReceiveNext();
            Vector3 receivedAngularVelocity = (Vector3)stream.ReceiveNext();
            // Inputs are only stored here, and ApplySyncedInputs writes them into the controller
            // on the next physics step.
            syncedThrottleInput = (float)stream.ReceiveNext();
            syncedBrakeInput = (float)stream.ReceiveNext();
            syncedSteerInput = (float)stream.ReceiveNext();
            Color receivedColor = (Color)stream.ReceiveNext();
            // Color is applied on every received tick, including ticks that add no snapshot.
            carController.ApplyReceivedColor(receivedColor);
            var receivedTier = (SyncRateTier)(byte)stream.ReceiveNext();
            currentSyncTier = receivedTier;
            // The receiver rebuilds the interval from the received tier using its own network rate
            // cap. The interval only affects the render-time delay.
            currentSendInterval = ResolveSendInterval(GetRateForTier(receivedTier));

            // Reads one float per local wheel, relying on the sender having the same wheel count.
            if (syncedWheelRPMs != null) {
                for (int i = 0; i < syncedWheelRPMs.Length; i++) {
                    syncedWheelRPMs[i] = (float)stream.ReceiveNext();
                }
            }

            // Position unchanged: only refresh velocities.
            if (Vector3.Distance(receivedPosition, targetPosition) < 0.01f && hasBufferedState) {
                targetPosition = receivedPosition;
                targetRotation = receivedRotation;
                networkVelocity = receivedVelocity;
                networkAngularVelocity = receivedAngularVelocity;
                nextState.velocity = receivedVelocity;
                nextState.angularVelocity = receivedAngularVelocity;
                previousState.velocity = receivedVelocity;
                previousState.angularVelocity = receivedAngularVelocity;
                return;
            }

            // Server time is the same clock that PhotonNetwork.Time uses for render time, so
            // progress compares like with like.
            double sentTime = info.SentServerTime;
            // The first snapshot fills both entries, which gives zero spacing until the next one
            // arrives.
            if (!hasBufferedState) {
                previousState.position = receivedPosition;
                previousState.rotation = receivedRotation;
                previousState.velocity = receivedVelocity;
                previousState.angularVelocity = receivedAngularVelocity;
                previousState.time = sentTime;
                nextState = previousState;
                hasBufferedState = true;
            } else {
                // Shifts the pair so the buffer always holds the two most recent distinct
                // snapshots.
                previousState = nextState;
                nextState.position = receivedPosition;
                nextState.rotation = receivedRotation;
                nextState.velocity = receivedVelocity;
                nextState.angularVelocity = receivedAngularVelocity;
                nextState.time = sentTime;
            }

            // Keeps the pre-buffer targets in step with the newest snapshot.
            targetPosition = nextState.position;
            targetRotation = nextState.rotation;
            networkVelocity = nextState.velocity;
            networkAngularVelocity = nextState.angularVelocity;
        }
    }

    private void OnDrawGizmosSelected() {
        if (!showSyncTierDebug)
            return;

        var disp_Tier = currentSyncTier;
        float disp_DistanceToPlayers = 0f;

        // Calculate actual runtime tier for display
        if (Application.isPlaying) {
            disp_DistanceToPlayers = GetMinDistanceToAllPlayers();
            if (disp_DistanceToPlayers < nearDistanceThreshold) {
                disp_Tier = SyncRateTier.Near;
            }
            else if (disp_DistanceToPlayers < mediumDistanceThreshold) {
                disp_Tier = SyncRateTier.Medium;
            }
            else {
                disp_Tier = SyncRateTier.Far;
            }
        }

        // Color code based on sync tier
        Color tierColor = Color.green;
        string tierLabel = "Near";
        switch (disp_Tier) {
            case SyncRateTier.Near:
                tierColor = Color.green;
                tierLabel = $"Near ({nearSyncRate}Hz)";
                break;
            case SyncRateTier.Medium:
                tierColor = Color.yellow;
                tierLabel = $"Medium ({mediumSyncRate}Hz)";
                break;
            case SyncRateTier.Far:
                tierColor = Color.red;
                tierLabel = $"Far ({farSyncRate}Hz)";
                break;
        }

        if (Application.isPlaying) {
            tierLabel += $" {disp_DistanceToPlayers:F0}m";
        }

        Gizmos.color = tierColor;
        Gizmos.DrawWireSphere(transform.position + Vector3.up * 3f, 0.5f);

        // Draw distance threshold rings
        if (Application.isPlaying) {
            // The translucent rings mark the near and medium thresholds around the vehicle.
            Gizmos.color = Color.green * 0.3f;
            Gizmos.DrawWireSphere(transform.position, nearDistanceThreshold);
            Gizmos.color = Color.yellow * 0.3f;
            Gizmos.DrawWireSphere(transform.position, mediumDistanceThreshold);
        }
    }

    private void Reset() {
        // When the component is reset in the editor, ensures a PhotonView exists with fixed
        // ownership, unreliable synchronization, and automatic discovery of observable components.
        var photonView = GetComponent<PhotonView>();

        if (!photonView) photonView = gameObject.AddComponent<PhotonView>();

        photonView.OwnershipTransfer = OwnershipOption.Fixed;
        photonView.Synchronization = ViewSynchronization.Unreliable;
        photonView.observableSearch = PhotonView.ObservableSearch.AutoFindAll;
    }

    #endregion

    #region Remote Interpolation

    /// <summary>
    /// Calculates the velocity lerp factor based on the physics time step interval.
    /// </summary>
    /// <param name="deltaTime">Time Step</param>
    /// <returns></returns>
    private float CalculateVelocityLerpFactor(float deltaTime) {
        // Negative inputs clamp to 0 and give a factor of 0. For example, dampening 0.8 with a
        // 0.02 s step gives 1 - e^-0.016, about 0.016, so velocity closes about 1.6% of the gap
        // per tick.
        float safeDeltaTime = Mathf.Max(0f, deltaTime);
        float dampening = Mathf.Max(0f, velocityDampening);
        
        // Consistent dampening per tick regardless of tick rate for frame-rate independent
        return Mathf.Clamp01(1f - Mathf.Exp(-dampening * safeDeltaTime));
    }

    #endregion

    /// <summary>
    /// Recorded Updated Position Rotation of Vehicle.
    /// </summary>
    private void CacheLastSentState() {
        // Snapshots the current transform, rigidbody velocities and inputs as the values to repeat
        // on throttled writes, and marks the cache as filled.
        if (!carController) 
        {
            return;
        }

        lastSentPosition = transform.position;
        lastSentRotation = transform.rotation;
        lastSentVelocity = carController.Rigid.linearVelocity;
        lastSentAngularVelocity = carController.Rigid.angularVelocity;
        lastSentThrottle = carController.throttleInput;
        lastSentBrake = carController.brakeInput;
        lastSentSteer = carController.steerInput;
        hasLastSentState = true;
    }

    /// <summary>
    /// Target Wheel RPM.
    /// </summary>
    public float GetTargetWheelRPM(int index) 
    {
        // Returns 0 before the buffer is allocated or when the index is out of range, and
        // otherwise returns the last RPM received for that wheel.
        if (syncedWheelRPMs == null || index < 0 || index >= syncedWheelRPMs.Length)
        {
            return 0f;
        }
        return syncedWheelRPMs[index];
    }
}
