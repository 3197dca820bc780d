using UnityEngine;

/// <summary>
/// The traffic of the scene: its spawner and every traffic vehicle.
/// </summary>
public class RTC_SceneManager : RTC_Singleton<RTC_SceneManager> {

    /// <summary>
    /// The traffic spawner of the scene, or null.
    /// </summary>
    public RTC_TrafficSpawner spawner {

        get {

            return FindAnyObjectByType<RTC_TrafficSpawner>();

        }

    }

    /// <summary>
    /// Every traffic vehicle of the scene, active or not.
    /// </summary>
    public RTC_CarController[] allVehicles {

        get {

            return FindObjectsByType<RTC_CarController>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);

        }

    }

}
