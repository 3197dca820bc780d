using Photon.Pun;
using UnityEngine;

/// <summary>
/// Applies a corrective motor torque to a single wheel,
/// driving its Unity PhysX WheelCollider RPM toward the master's reported RPM.
/// 
/// Every FixedUpdate while in a room, this component compares the local
/// WheelCollider RPM against the target RPM from the master, and applies
/// a corrective motor torque to close the gap.
/// 
/// The correction is skipped when the wheel collider is disabled
/// or when the RPM error is below the configured tolerance.
/// </summary>
[DefaultExecutionOrder(5)]
public class RTC_WheelRPMCorrection : MonoBehaviour
{
    [Header("References (Set by RTC_CarControllerPhotonSync)")]
    [Tooltip("Index of this wheel in the vehicle's wheel array.")]
    public int wheelIndex;

    [Tooltip("Reference to the PhotonSync component on this vehicle.")]
    public RTC_CarControllerPhotonSync photonSync;

    [Header("Correction Settings")]
    [Tooltip("Torque applied per unit of RPM error. Higher = more aggressive correction.")]
    public float correctionGain = 50f;

    [Tooltip("RPM errors below this threshold are ignored to prevent jitter.")]
    public float rpmTolerance = 5f;

    [Tooltip("Maximum correction torque that can be applied.")]
    public float maxCorrectionTorque = 500f;

    private WheelCollider wheelCollider;

    void Awake()
    {
        wheelCollider = GetComponent<WheelCollider>();
    }

    void FixedUpdate()
    {
        // Skip if not in a room
        if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.InRoom)
            return;

        // Skip if no PhotonSync reference or no collider
        if (photonSync == null || wheelCollider == null || !wheelCollider.enabled)
            return;

        // Get the target RPM reported by the master client
        float targetRPM = photonSync.GetTargetWheelRPM(wheelIndex);

        // Read our local wheel's actual RPM from Unity PhysX
        float localRPM = wheelCollider.rpm;

        // Calculate error between target and actual
        float rpmError = targetRPM - localRPM;

        // Skip correction if the error is within tolerance
        if (Mathf.Abs(rpmError) < rpmTolerance)
            return;

        // Apply corrective motor torque proportional to the RPM error
        // This nudges the wheel's local RPM toward the master's reported value
        float correctionTorque = Mathf.Clamp(rpmError * correctionGain, -maxCorrectionTorque, maxCorrectionTorque);
        wheelCollider.motorTorque += correctionTorque;
    }
}
