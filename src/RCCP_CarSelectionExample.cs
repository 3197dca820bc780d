using System.Collections;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Vehicle selection showroom. On Start it warms up every vehicle of RCCP_DemoVehicles: each is spawned
/// at this object, not controllable and with its engine off, waits until its deformation solver has built
/// (or warmUpTimeoutPerVehicle passes), and is hidden again; the first one is shown at the end. Progress
/// is IsWarmingUp and WarmUpProgress, and onWarmUpCompleted is invoked when all are done.
/// </summary>
public class RCCP_CarSelectionExample : RCCP_GenericComponent {

    [Tooltip("Seconds to wait for one vehicle's deformation solver before moving on.")]
    [Min(1f)] public float warmUpTimeoutPerVehicle = 10f;

    [Tooltip("Invoked once every vehicle is warmed up.")]
    public UnityEvent onWarmUpCompleted = new UnityEvent();

    private bool warmingUp;
    private int warmUpDone;
    private int warmUpTotal;

    /// <summary>
    /// The showroom vehicles are still being warmed up.
    /// </summary>
    public bool IsWarmingUp { get { return warmingUp; } }

    /// <summary>
    /// Warm-up progress, 0 to 1.
    /// </summary>
    public float WarmUpProgress { get { return warmUpTotal > 0 ? Mathf.Clamp01(warmUpDone / (float)warmUpTotal) : 1f; } }

    private void Start() {

        StartCoroutine(WarmUp());

    }

    private IEnumerator WarmUp() {

        RCCP_DemoVehicles demoVehicles = RCCP_DemoVehicles.Instance;

        if (demoVehicles == null || demoVehicles.vehicles == null || demoVehicles.vehicles.Length == 0) {

            Debug.LogWarning("RCCP_CarSelectionExample: the vehicle registry RCCP_DemoVehicles is missing or empty; nothing to show.");
            yield break;

        }

        warmingUp = true;
        warmUpDone = 0;
        warmUpTotal = demoVehicles.vehicles.Length;

        RCCP_CarController[] spawned = new RCCP_CarController[warmUpTotal];

        for (int i = 0; i < warmUpTotal; i++) {

            if (demoVehicles.vehicles[i])
                spawned[i] = RCCP.SpawnRCC(demoVehicles.vehicles[i], transform.position, transform.rotation, false, false, false);

            RCCP_DeformationSolver solver = spawned[i] ? spawned[i].GetComponentInChildren<RCCP_DeformationSolver>(true) : null;
            float deadline = Time.realtimeSinceStartup + warmUpTimeoutPerVehicle;

            while (solver != null && solver.isActiveAndEnabled && !solver.IslandsBuilt && Time.realtimeSinceStartup < deadline)
                yield return null;

            if (spawned[i])
                spawned[i].gameObject.SetActive(false);

            warmUpDone++;

            yield return null;

        }

        if (spawned[0])
            spawned[0].gameObject.SetActive(true);

        warmingUp = false;
        onWarmUpCompleted.Invoke();

    }

}
