using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The player's camera. Follows the target vehicle in one of several modes: behind and above it,
/// from its hood, from a wheel, from high above, or from the crash camera's shot. The rig (this
/// object) is placed by the mode; its <see cref="pivot"/> child carries the actual camera and is
/// reset every frame from the mode, so effects added to it never build up.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Camera : MonoBehaviour {

    /// <summary>
    /// Where the camera looks from.
    /// </summary>
    public enum CameraMode {

        /// <summary>Third person: behind and above the vehicle.</summary>
        TPS,

        /// <summary>First person: at the vehicle's hood camera.</summary>
        FPS,

        /// <summary>At the vehicle's wheel camera.</summary>
        WHEEL,

        /// <summary>High above the vehicle, looking down.</summary>
        TOP,

        /// <summary>The crash camera's slow-motion shot.</summary>
        CRASH,

        /// <summary>Third person for a truck with a trailer.</summary>
        TRUCKTRAILER

    }

    /// <summary>
    /// The vehicle the camera follows and its camera points.
    /// </summary>
    [Serializable]
    public class CameraTarget {

        /// <summary>
        /// The vehicle the camera follows.
        /// </summary>
        public RCCP_CarController playerVehicle;

        /// <summary>
        /// The vehicle's hood camera point (a child named "HoodCamera"), or null.
        /// </summary>
        public Transform HoodCamera;

        /// <summary>
        /// The vehicle's wheel camera point (a child named "WheelCamera"), or null.
        /// </summary>
        public Transform WheelCamera;

    }

    /// <summary>
    /// The vehicle the camera follows and its camera points.
    /// </summary>
    public CameraTarget cameraTarget = new CameraTarget();

    /// <summary>
    /// The current mode.
    /// </summary>
    [Tooltip("The current mode.")]
    public CameraMode cameraMode = CameraMode.TPS;

    /// <summary>
    /// The child that carries the actual camera.
    /// </summary>
    [Tooltip("The child that carries the actual camera.")]
    public GameObject pivot;

    /// <summary>
    /// The camera that renders.
    /// </summary>
    [Tooltip("The camera that renders.")]
    public Camera actualCamera;

    /// <summary>
    /// Shake the camera when the target vehicle hits something.
    /// </summary>
    [Tooltip("Shake the camera when the target vehicle hits something.")]
    public bool enableCollisionEffects = true;

    /// <summary>
    /// Height of the top camera above the vehicle, in meters.
    /// </summary>
    [Tooltip("Height of the top camera above the vehicle, in meters.")]
    public float topCameraDistance = 25f;

    /// <summary>
    /// Let the crash camera take over on hard impacts.
    /// </summary>
    [Tooltip("Let the crash camera take over on hard impacts.")]
    public bool useCrashCameraMode = true;

    /// <summary>
    /// True while the player holds an orbit drag; the orbit eases back once released.
    /// </summary>
    [HideInInspector]
    public bool orbitHolding = false;

    [Tooltip("Distance behind the vehicle in third person, in meters.")]
    [SerializeField] private float tpsDistance = 6f;

    [Tooltip("Height of the point looked at above the vehicle in third person, in meters.")]
    [SerializeField] private float tpsHeight = 1.5f;

    [Tooltip("Downward tilt in third person, in degrees.")]
    [SerializeField] private float tpsPitch = 10f;

    [Tooltip("Field of view in third person and from the top, in degrees.")]
    [SerializeField] private float tpsFieldOfView = 55f;

    [Tooltip("Field of view from the hood and the wheel, in degrees.")]
    [SerializeField] private float hoodFieldOfView = 65f;

    [Tooltip("Degrees of orbit per pixel dragged.")]
    [SerializeField] private float orbitSensitivity = 0.25f;

    /// <summary>Greatest pivot offset of a full-strength shake, in meters.</summary>
    private const float ShakeAmplitude = 0.3f;

    /// <summary>Rate at which a shake dies out, per second.</summary>
    private const float ShakeDecay = 3f;

    private Vector3 pivotBase;
    private Quaternion followRotation = Quaternion.identity;
    private float shakeStrength;
    private float orbitX;
    private float orbitY;

    /// <summary>
    /// The field of view the camera eases to. Set back to the mode's own each frame after it is
    /// applied, so additions made to it last one frame.
    /// </summary>
    public float targetFieldOfView { get; set; } = 55f;

    private void Awake() {

        if (pivot == null) {

            Transform found = transform.Find("Pivot");
            pivot = found != null ? found.gameObject : new GameObject("Pivot");
            pivot.transform.SetParent(transform, false);

        }

        if (actualCamera == null)
            actualCamera = GetComponentInChildren<Camera>(true);

        if (actualCamera == null)
            actualCamera = pivot.AddComponent<Camera>();

        targetFieldOfView = BaseFieldOfView();

    }

    private void OnEnable() {

        RCCP_SceneManager.Instance.activePlayerCamera = this;
        RCCP_Events.OnRCCPCollision += OnVehicleCollision;

    }

    private void OnDisable() {

        RCCP_Events.OnRCCPCollision -= OnVehicleCollision;

    }

    private void Start() {

        if (cameraTarget.playerVehicle == null && RCCP_SceneManager.Instance.activePlayerVehicle != null)
            SetTarget(RCCP_SceneManager.Instance.activePlayerVehicle);
        else
            ResetCamera();

    }

    private void LateUpdate() {

        float dt = Time.unscaledDeltaTime;

        // What was asked for this frame, effects included, is eased to; then the mode's own
        // value is set again for the next frame.
        if (actualCamera != null)
            actualCamera.fieldOfView = Mathf.Lerp(actualCamera.fieldOfView, targetFieldOfView, 1f - Mathf.Exp(-8f * dt));

        if (!orbitHolding) {

            float back = 1f - Mathf.Exp(-2f * dt);
            orbitX = Mathf.Lerp(orbitX, 0f, back);
            orbitY = Mathf.Lerp(orbitY, 0f, back);

        }

        PlaceRig(1f - Mathf.Exp(-5f * dt));

        pivotBase = Vector3.Lerp(pivotBase, PivotGoal(), 1f - Mathf.Exp(-6f * dt));

        shakeStrength *= Mathf.Exp(-ShakeDecay * dt);

        if (shakeStrength < 0.001f)
            shakeStrength = 0f;

        if (pivot != null) {

            pivot.transform.localPosition = pivotBase + (shakeStrength > 0f ? UnityEngine.Random.insideUnitSphere * (ShakeAmplitude * shakeStrength) : Vector3.zero);
            pivot.transform.localRotation = Quaternion.identity;

        }

        targetFieldOfView = BaseFieldOfView();

    }

    /// <summary>
    /// Follows this vehicle (null for none) and finds its hood and wheel camera points.
    /// </summary>
    public void SetTarget(RCCP_CarController vehicle) {

        cameraTarget.playerVehicle = vehicle;
        cameraTarget.HoodCamera = vehicle != null ? FindChild(vehicle.transform, "HoodCamera") : null;
        cameraTarget.WheelCamera = vehicle != null ? FindChild(vehicle.transform, "WheelCamera") : null;

        ResetCamera();

    }

    /// <summary>
    /// Switches to a mode; the camera eases to it.
    /// </summary>
    public void ChangeCamera(CameraMode mode) {

        cameraMode = mode;

    }

    /// <summary>
    /// Puts the camera where its mode wants it at once: no easing, no shake, no orbit.
    /// </summary>
    public void ResetCamera() {

        shakeStrength = 0f;
        orbitX = 0f;
        orbitY = 0f;

        PlaceRig(1f);

        pivotBase = PivotGoal();
        targetFieldOfView = BaseFieldOfView();

        if (pivot != null) {

            pivot.transform.localPosition = pivotBase;
            pivot.transform.localRotation = Quaternion.identity;

        }

        if (actualCamera != null)
            actualCamera.fieldOfView = targetFieldOfView;

    }

    /// <summary>
    /// Orbits the third-person camera around the vehicle by a pointer drag.
    /// </summary>
    public void OnDrag(PointerEventData data) {

        orbitX += data.delta.x * orbitSensitivity;
        orbitY = Mathf.Clamp(orbitY - data.delta.y * orbitSensitivity, -tpsPitch, 60f);

    }

    /// <summary>
    /// Shakes the camera; 1 is a hard hit. The shake dies out within a few seconds.
    /// </summary>
    public void TriggerCollisionShake(float strength) {

        if (!enableCollisionEffects)
            return;

        shakeStrength = Mathf.Max(shakeStrength, Mathf.Clamp01(strength));

    }

    private void OnVehicleCollision(RCCP_CarController vehicle, Collision collision) {

        if (!enableCollisionEffects || vehicle == null || vehicle != cameraTarget.playerVehicle || collision == null)
            return;

        // 20 m/s or more is a full shake.
        TriggerCollisionShake(collision.relativeVelocity.magnitude / 20f);

    }

    /// <summary>
    /// Places the rig for the mode. The third-person heading eases by the given share (1 = at once).
    /// </summary>
    private void PlaceRig(float ease) {

        if (cameraMode == CameraMode.CRASH) {

            RCCP_CrashCamera crashCamera = RCCP_CrashCamera.Instance;
            transform.SetPositionAndRotation(crashCamera.transform.position, crashCamera.transform.rotation);
            return;

        }

        RCCP_CarController vehicle = cameraTarget.playerVehicle;

        if (vehicle == null)
            return;

        Transform target = vehicle.transform;

        if (cameraMode == CameraMode.FPS && cameraTarget.HoodCamera != null) {

            transform.SetPositionAndRotation(cameraTarget.HoodCamera.position, cameraTarget.HoodCamera.rotation);
            return;

        }

        if (cameraMode == CameraMode.WHEEL && cameraTarget.WheelCamera != null) {

            transform.SetPositionAndRotation(cameraTarget.WheelCamera.position, cameraTarget.WheelCamera.rotation);
            return;

        }

        if (cameraMode == CameraMode.TOP) {

            // Looking straight down; the pivot backs off along -Z, which is up.
            transform.SetPositionAndRotation(target.position, Quaternion.Euler(90f, target.eulerAngles.y, 0f));
            return;

        }

        Quaternion goal = Quaternion.Euler(tpsPitch + orbitY, target.eulerAngles.y + orbitX, 0f);
        followRotation = Quaternion.Slerp(followRotation, goal, ease);

        Vector3 lookPoint = target.position + Vector3.up * tpsHeight;
        transform.SetPositionAndRotation(lookPoint - followRotation * Vector3.forward * tpsDistance, followRotation);

    }

    private Vector3 PivotGoal() {

        return cameraMode == CameraMode.TOP ? new Vector3(0f, 0f, -topCameraDistance) : Vector3.zero;

    }

    private float BaseFieldOfView() {

        switch (cameraMode) {

            case CameraMode.FPS:
            case CameraMode.WHEEL:
                return hoodFieldOfView;

            case CameraMode.CRASH:
                return RCCP_CrashCamera.Instance.crashFOV;

            default:
                return tpsFieldOfView;

        }

    }

    private static Transform FindChild(Transform root, string childName) {

        Transform[] all = root.GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < all.Length; i++) {

            if (all[i].name == childName)
                return all[i];

        }

        return null;

    }

}
