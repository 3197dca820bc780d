using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps track of the vehicles in the scene, the player's vehicle and the player's camera.
/// </summary>
public class RCCP_SceneManager : RCCP_Singleton<RCCP_SceneManager> {

    /// <summary>
    /// The vehicle the player drives.
    /// </summary>
    public RCCP_CarController activePlayerVehicle;

    /// <summary>
    /// The player's camera.
    /// </summary>
    public RCCP_Camera activePlayerCamera;

    /// <summary>
    /// The camera that renders the scene now: the player camera's, else the main camera.
    /// </summary>
    public Camera activeMainCamera;

    /// <summary>
    /// Every vehicle in the scene.
    /// </summary>
    public List<RCCP_CarController> allVehicles = new List<RCCP_CarController>();

    [Tooltip("Hide the vehicle UI while there is no player vehicle.")]
    public bool disableUIWhenNoPlayerVehicle = false;

    private void Update() {

        activeMainCamera = activePlayerCamera != null && activePlayerCamera.actualCamera != null && activePlayerCamera.actualCamera.isActiveAndEnabled ? activePlayerCamera.actualCamera : Camera.main;

    }

    /// <summary>
    /// Adds a vehicle to the list of vehicles in the scene.
    /// </summary>
    public void RegisterVehicle(RCCP_CarController vehicle) {

        if (!allVehicles.Contains(vehicle))
            allVehicles.Add(vehicle);

    }

    /// <summary>
    /// Removes a vehicle from the list of vehicles in the scene.
    /// </summary>
    public void DeRegisterVehicle(RCCP_CarController vehicle) {

        allVehicles.Remove(vehicle);

        if (activePlayerVehicle == vehicle)
            activePlayerVehicle = null;

    }

    /// <summary>
    /// Makes a vehicle the player's and points the player camera at it.
    /// </summary>
    public void RegisterPlayer(RCCP_CarController vehicle) {

        activePlayerVehicle = vehicle;

        if (activePlayerCamera)
            activePlayerCamera.SetTarget(vehicle);

    }

    /// <summary>
    /// Leaves the scene without a player vehicle.
    /// </summary>
    public void DeRegisterPlayer() {

        activePlayerVehicle = null;

        if (activePlayerCamera)
            activePlayerCamera.SetTarget(null);

    }

}
