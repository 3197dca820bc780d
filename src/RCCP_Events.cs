using System;
using UnityEngine;

/// <summary>
/// Events of the vehicles, shared by every script that listens to them, and the calls that raise them.
/// </summary>
public static class RCCP_Events {

    /// <summary>
    /// A vehicle hit something.
    /// </summary>
    public static event Action<RCCP_CarController, Collision> OnRCCPCollision;

    /// <summary>
    /// A vehicle's damage was repaired.
    /// </summary>
    public static event Action<RCCP_CarController> OnRCCPRepaired;

    /// <summary>
    /// A part came off a vehicle.
    /// </summary>
    public static event Action<RCCP_CarController, RCCP_DetachablePart> OnRCCPPartDetached;

    /// <summary>
    /// A wheel came off a vehicle.
    /// </summary>
    public static event Action<RCCP_CarController, RCCP_WheelCollider> OnRCCPWheelDetached;

    /// <summary>
    /// The crash camera started on a vehicle, at the impact point.
    /// </summary>
    public static event Action<RCCP_CarController, Vector3> OnRCCPCrashCamStarted;

    /// <summary>
    /// The crash camera ended.
    /// </summary>
    public static event Action<RCCP_CarController> OnRCCPCrashCamEnded;

    /// <summary>
    /// A vehicle's engine caught fire.
    /// </summary>
    public static event Action<RCCP_CarController> OnRCCPCaughtFire;

    public static void Event_OnRCCPCollision(RCCP_CarController carController, Collision collision) {

        OnRCCPCollision?.Invoke(carController, collision);

    }

    public static void Event_OnRCCPRepaired(RCCP_CarController carController) {

        OnRCCPRepaired?.Invoke(carController);

    }

    public static void Event_OnRCCPPartDetached(RCCP_CarController carController, RCCP_DetachablePart part) {

        OnRCCPPartDetached?.Invoke(carController, part);

    }

    public static void Event_OnRCCPWheelDetached(RCCP_CarController carController, RCCP_WheelCollider wheel) {

        OnRCCPWheelDetached?.Invoke(carController, wheel);

    }

    public static void Event_OnRCCPCrashCamStarted(RCCP_CarController carController, Vector3 impactPoint) {

        OnRCCPCrashCamStarted?.Invoke(carController, impactPoint);

    }

    public static void Event_OnRCCPCrashCamEnded(RCCP_CarController carController) {

        OnRCCPCrashCamEnded?.Invoke(carController);

    }

    public static void Event_OnRCCPCaughtFire(RCCP_CarController carController) {

        OnRCCPCaughtFire?.Invoke(carController);

    }

}
