using UnityEngine;

/// <summary>
/// The calls that scripts use to spawn, register, move and control vehicles, and to drive the cameras.
/// </summary>
public static class RCCP {

    /// <summary>
    /// Spawns a vehicle from a prefab, optionally as the player's vehicle.
    /// </summary>
    public static RCCP_CarController SpawnRCC(RCCP_CarController vehiclePrefab, Vector3 position, Quaternion rotation, bool registerAsPlayerVehicle, bool isControllable, bool isEngineRunning) {

        RCCP_CarController spawnedRCC = Object.Instantiate(vehiclePrefab, position, rotation);
        SetControl(spawnedRCC, isControllable);
        SetEngine(spawnedRCC, isEngineRunning);

        if (registerAsPlayerVehicle)
            RegisterPlayerVehicle(spawnedRCC);

        return spawnedRCC;

    }

    /// <summary>
    /// Makes the vehicle the player's vehicle.
    /// </summary>
    public static void RegisterPlayerVehicle(RCCP_CarController vehicle) {

        RCCP_SceneManager.Instance.RegisterPlayer(vehicle);

    }

    /// <summary>
    /// Makes the vehicle the player's vehicle, and sets whether the player can drive it.
    /// </summary>
    public static void RegisterPlayerVehicle(RCCP_CarController vehicle, bool isControllable) {

        RegisterPlayerVehicle(vehicle);
        SetControl(vehicle, isControllable);

    }

    /// <summary>
    /// Makes the vehicle the player's vehicle, sets whether the player can drive it and starts or stops its engine.
    /// </summary>
    public static void RegisterPlayerVehicle(RCCP_CarController vehicle, bool isControllable, bool engineState) {

        RegisterPlayerVehicle(vehicle, isControllable);
        SetEngine(vehicle, engineState);

    }

    /// <summary>
    /// Leaves the scene without a player vehicle.
    /// </summary>
    public static void DeRegisterPlayerVehicle() {

        RCCP_SceneManager.Instance.DeRegisterPlayer();

    }

    /// <summary>
    /// Sets whether the player can drive the vehicle.
    /// </summary>
    public static void SetControl(RCCP_CarController vehicle, bool isControllable) {

        vehicle.canControl = isControllable;

    }

    /// <summary>
    /// Starts or stops the vehicle's engine.
    /// </summary>
    public static void SetEngine(RCCP_CarController vehicle, bool engineState) {

        if (engineState)
            vehicle.StartEngine();
        else
            vehicle.KillEngine();

    }

    /// <summary>
    /// Moves the vehicle to a position and rotation, stopping it.
    /// </summary>
    public static void Transport(RCCP_CarController vehicle, Vector3 position, Quaternion rotation) {

        Transport(vehicle, position, rotation, true);

    }

    /// <summary>
    /// Moves the vehicle to a position and rotation, stopping it when resetVelocity is set.
    /// </summary>
    public static void Transport(RCCP_CarController vehicle, Vector3 position, Quaternion rotation, bool resetVelocity) {

        if (resetVelocity) {

            vehicle.Rigid.linearVelocity = Vector3.zero;
            vehicle.Rigid.angularVelocity = Vector3.zero;

        }

        vehicle.transform.SetPositionAndRotation(position, rotation);

    }

    /// <summary>
    /// Chooses the on-screen control scheme of the mobile controller.
    /// </summary>
    public static void SetMobileController(RCCP_Settings.MobileController mobileController) {

        RCCP_Settings.Instance.mobileController = mobileController;

    }

    /// <summary>
    /// Starts the crash camera on the player's vehicle, looking at a point two metres ahead of it.
    /// </summary>
    public static bool TriggerCrashCam() {

        RCCP_CarController vehicle = RCCP_SceneManager.Instance.activePlayerVehicle;

        if (vehicle == null)
            return false;

        return RCCP_CrashCamera.Instance.BeginSequence(vehicle, vehicle.transform.position + vehicle.transform.forward * 2f, -vehicle.transform.forward);

    }

    /// <summary>
    /// Turns photo mode on: time stands still.
    /// </summary>
    public static void EnterPhotoMode() {

        RCCP_PhotoMode.Instance.Enter();

    }

    /// <summary>
    /// Turns photo mode off.
    /// </summary>
    public static void ExitPhotoMode() {

        RCCP_PhotoMode.Instance.Exit();

    }

}
