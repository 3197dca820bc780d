using UnityEngine;

/// <summary>
/// Teleports the involved RCCP vehicle to the configured destination when it enters this trigger.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/Misc/RCCP Teleporter")]
public class RCCP_Teleporter : RCCP_GenericComponent {

    /// <summary>
    /// Solid colliders only: trigger colliders entering this zone are ignored before any vehicle
    /// lookup.
    /// </summary>
    [Tooltip("Destination where the vehicle will be teleported on trigger entry.")]
    public Transform spawnPoint;

    void OnTriggerEnter(Collider col) {

        if (col.isTrigger)
            return;

        // Searching upward lets any child collider of a car, not just its root, trigger the
        // teleport.
        RCCP_CarController carController = col.gameObject.GetComponentInParent<RCCP_CarController>();

        if (!carController)
            return;

        RCCP.Transport(carController, spawnPoint.position, spawnPoint.rotation);

    }

}
