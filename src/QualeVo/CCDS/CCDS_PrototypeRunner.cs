using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Spawns vehicle prefabs at runtime, manages the active vehicle reference, and exposes
    /// helper methods (repair / flip / time-scale) that the prototype UI calls. Intended to
    /// sit in a prototype scene with an RCCP_Camera.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Testing/Prototype Runner")]
    public class CCDS_PrototypeRunner : MonoBehaviour
    {
        /// <summary>
        /// Fired whenever a vehicle spawn has been attempted. External systems can subscribe to learn
        /// about spawns without coupling to this script directly.
        /// </summary>
        /// <param name="newVehicle">The freshly spawned vehicle, or null if the prefab has no RCCP_CarController.</param>
        /// <param name="index">Index of the spawned vehicle in <see cref="vehiclePrefabs"/>.</param>
        public delegate void VehicleSpawnedHandler(RCCP_CarController newVehicle, int index);
        public event VehicleSpawnedHandler OnVehicleSpawned;

        /// <summary>
        /// Singleton instance of the prototype runner. Destroyed automatically if a second
        /// instance is created in the same scene.
        /// </summary>
        public static CCDS_PrototypeRunner Instance { get; private set; }


        [Header("Spawning")]
        [Tooltip("Transform whose position and rotation are used when spawning vehicles. Auto-created at the world origin if left null.")]
        public Transform spawnPoint;
        [Tooltip("If true, the runner spawns the default vehicle automatically in Start.")]
        public bool spawnOnStart = true;
        [Tooltip("Index into vehiclePrefabs that is spawned when spawnOnStart is true.")]
        [Min(0)]
        public int defaultVehicleIndex = 0;


        /// <summary>
        /// The vehicle currently spawned and managed by this runner. Replaced every time
        /// <see cref="SpawnVehicle"/> runs and previous instances are destroyed.
        /// </summary>
        public RCCP_CarController CurrentVehicle { get; private set; }
        /// <summary>
        /// Index into <see cref="vehiclePrefabs"/> for the currently spawned vehicle.
        /// Used by the UI to keep selector and spawn state in sync.
        /// </summary>
        public int CurrentIndex { get; private set; }


        [Header("Resources")]
        [Tooltip("Drag prefabs here or use the 'Load from Resources' button in context menu.")]
        public List<GameObject> vehiclePrefabs = new List<GameObject>();

        [Header("Camera")]
        [Tooltip("If true, the runner finds the first RCCP_Camera in the scene and points it at the spawned vehicle. Disable to manage the camera target manually.")]
        public bool autoFindCamera = true;


        private void Awake()
        {
            if (Instance == null)
                Instance = this;
            else
            {
                // Destroying the whole GameObject also removes any other components on the
                // duplicate. The return keeps the duplicate from creating its own spawn point.
                Destroy(gameObject);
                return;
            }

            if (spawnPoint == null)
            {
                GameObject spObj = new GameObject("SpawnPoint");
                // This places the spawn point at (0, 1, 0), one unit above the world origin.
                spObj.transform.position = Vector3.zero + Vector3.up;
                spObj.transform.rotation = Quaternion.identity;
                spawnPoint = spObj.transform;
            }
        }

        private void Start()
        {
            // If defaultVehicleIndex is out of range, SpawnVehicle logs a warning and nothing
            // spawns.
            if (spawnOnStart && vehiclePrefabs.Count > 0)
                SpawnVehicle(defaultVehicleIndex);
        }

        /// <summary>
        /// Destroys the current vehicle (if any) and spawns a fresh instance of <paramref name="index"/>.
        /// Re-points the scene RCCP_Camera and fires <see cref="OnVehicleSpawned"/>.
        /// </summary>
        /// <param name="index">Index into <see cref="vehiclePrefabs"/>. Out-of-range indices log a warning and no-op.</param>
        public void SpawnVehicle(int index)
        {
            if (vehiclePrefabs == null || vehiclePrefabs.Count == 0)
            {
                CCDS.DebugLogError("PrototypeRunner: No vehicle prefabs assigned.");
                return;
            }

            // Both checks run before the current vehicle is destroyed, so an invalid index leaves
            // the existing vehicle in place.
            if (index < 0 || index >= vehiclePrefabs.Count)
            {
                CCDS.DebugLogWarning($"PrototypeRunner: Index {index} out of range.");
                return;
            }

            // Destroy current vehicle
            if (CurrentVehicle != null)
                Destroy(CurrentVehicle.gameObject);

            // CurrentIndex is updated even when the prefab turns out to lack a controller, so
            // SpawnNext and SpawnPrevious keep cycling from this slot.
            CurrentIndex = index;
            GameObject prefab = vehiclePrefabs[CurrentIndex];

            // Spawn new vehicle
            GameObject newVehicleObj = Instantiate(prefab, spawnPoint.position, spawnPoint.rotation);

            if (!newVehicleObj.TryGetComponent(out RCCP_CarController vehicle))
            {
                CurrentVehicle = null;
                Destroy(newVehicleObj);
                CCDS.DebugLogError($"PrototypeRunner: Prefab {prefab.name} does not have an RCCP_CarController!");
            }
            else
            {
                CurrentVehicle = vehicle;
                RCCP.RegisterPlayerVehicle(CurrentVehicle);

                // Wire Camera
                if (autoFindCamera)
                {
                    // The camera is looked up on every spawn. Only the first RCCP_Camera found is
                    // retargeted.
                    RCCP_Camera cam = FindAnyObjectByType<RCCP_Camera>();
                    if (cam != null)
                    {
                        cam.SetTarget(CurrentVehicle);
                    }
                }
            }

            CCDS.DebugLog($"PrototypeRunner: Spawned {prefab.name}");

            // This fires even when CurrentVehicle is null, so subscribers must handle a null
            // vehicle.
            OnVehicleSpawned?.Invoke(CurrentVehicle, CurrentIndex);
        }

        /// <summary>
        /// Convenience cycle to the next vehicle prefab, wrapping at the end of the list.
        /// </summary>
        public void SpawnNext()
        {
            if (vehiclePrefabs == null || vehiclePrefabs.Count == 0)
            {
                // Routing through SpawnVehicle produces its "no prefabs" error. It also avoids the
                // modulo below, which would divide by zero on an empty list.
                SpawnVehicle(CurrentIndex);
                return;
            }

            // With 3 prefabs and CurrentIndex 2, next is (2 + 1) % 3 = 0.
            int next = (CurrentIndex + 1) % vehiclePrefabs.Count;
            SpawnVehicle(next);
        }

        /// <summary>
        /// Convenience cycle back to the previous vehicle prefab, wrapping at index 0.
        /// </summary>
        public void SpawnPrevious()
        {
            int prev = CurrentIndex - 1;
            // With 3 prefabs and CurrentIndex 0, prev wraps to 2. On an empty list prev is -1, and
            // SpawnVehicle rejects the call before reading the index.
            if (prev < 0) prev = vehiclePrefabs.Count - 1;
            SpawnVehicle(prev);
        }

        /// <summary>
        /// Forces the active vehicle's CCDS damage system into repair mode by setting
        /// <see cref="CCDS_Damage.repairNow"/>. Safe when no damage component is present.
        /// </summary>
        public void RepairVehicle()
        {
            if (CurrentVehicle != null && CurrentVehicle.Damage != null)
            {
                 CurrentVehicle.Damage.repairNow = true;
            }
        }

        /// <summary>
        /// Lifts the active vehicle 2 m, levels its pitch and roll while keeping heading, and
        /// zeroes its rigidbody velocities. Useful when a vehicle ends up rolled or stuck.
        /// </summary>
        public void FlipVehicle()
        {
            if (CurrentVehicle == null) return;

            // Lift up a bit
            CurrentVehicle.transform.position += Vector3.up * 2f;
            
            // Reset rotation to level (keep yaw)
            float yaw = CurrentVehicle.transform.eulerAngles.y;
            // Pitch and roll are discarded; only the current heading around the world Y axis
            // survives.
            CurrentVehicle.transform.rotation = Quaternion.Euler(0, yaw, 0);

            // Zero velocities
            if (CurrentVehicle.TryGetComponent(out Rigidbody rb))
            {
                // Clearing momentum stops the vehicle from carrying its pre-flip motion into the
                // new pose.
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Scales both <c>Time.timeScale</c> and <c>Time.fixedDeltaTime</c> by the supplied factor
        /// (clamped to [0.1, 2]) for slow-motion or fast-forward inspection.
        /// </summary>
        /// <param name="scale">Time scale multiplier. Values outside the safe range are clamped.</param>
        public void SetTimeScale(float scale)
        {
            Time.timeScale = Mathf.Clamp(scale, 0.1f, 2.0f);
            // The fixed step scales with timeScale, which keeps physics steps per real second
            // constant. At scale 0.3, fixedDeltaTime is 0.006 s, and 0.3 / 0.006 = 50 steps per
            // real second, the same as 1.0 / 0.02. This always rebases on 0.02 and overwrites any
            // other configured fixed timestep.
            Time.fixedDeltaTime = 0.02f * Time.timeScale;
        }
    }
}
