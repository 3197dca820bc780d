using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

/// <summary>
/// Keeps up to maximumActiveVehicles traffic cars active around the player, under its container. Cars that fall
/// too far behind are disabled and come back ahead. In a room, only the master client spawns, as room objects,
/// and tells the other players through the spawner's photon sync; the other players take the master's cars.
/// Entering or leaving a room, the cars of the other kind are dropped and the traffic comes back as the new kind.
/// </summary>
public class RTC_TrafficSpawner : MonoBehaviour {

    /// <summary>
    /// Raised when a spawner has spawned its traffic.
    /// </summary>
    public static event Action<RTC_TrafficSpawner> OnSpawnerSpawned;

    [Tooltip("Traffic car prefabs, registered in Resources under their names for rooms.")]
    public RTC_CarController[] trafficVehicles;

    [Tooltip("How many traffic cars are active at once.")]
    public int maximumActiveVehicles = 26;

    [Tooltip("Traffic cars come in at up to this distance from the player, in meters.")]
    public float spawnRadius = 150f;

    [Tooltip("Traffic cars come in at least this far from the player, in meters.")]
    public float minimumSpawnDistance = 40f;

    [Tooltip("Traffic cars farther than this from the player are disabled, in meters.")]
    public float despawnRadius = 250f;

    /// <summary>
    /// Every traffic car this spawner made, active or not.
    /// </summary>
    public List<RTC_CarController> spawnedTrafficVehicles = new List<RTC_CarController>();

    private Transform container;
    private RTC_TrafficSpawnerPhotonSync photonSync;
    private int nextPrefab;
    private bool roomTraffic;

    /// <summary>
    /// The parent of the traffic cars.
    /// </summary>
    public Transform Container {

        get {

            if (container == null) {

                container = new GameObject("RTC_TrafficContainer").transform;
                container.SetParent(transform, false);

            }

            return container;

        }

    }

    private void Start() {

        photonSync = GetComponent<RTC_TrafficSpawnerPhotonSync>();
        OnSpawnerSpawned?.Invoke(this);

    }

    private void Update() {

        if (trafficVehicles == null || trafficVehicles.Length == 0)
            return;

        bool inRoom = PhotonNetwork.InRoom;

        if (inRoom != roomTraffic)
            DropTraffic(inRoom);

        if (inRoom && !PhotonNetwork.IsMasterClient) {

            TakeRoomTraffic();
            return;

        }

        Vector3 center = Center();
        int active = 0;

        foreach (RTC_CarController vehicle in spawnedTrafficVehicles) {

            if (vehicle == null || !vehicle.gameObject.activeSelf)
                continue;

            if (active >= maximumActiveVehicles || (vehicle.transform.position - center).magnitude > despawnRadius)
                Disable(vehicle, inRoom);
            else
                active++;

        }

        if (active < maximumActiveVehicles)
            Spawn(center, inRoom);

    }

    /// <summary>
    /// Brings one car in around the center: an inactive one again, or a new one from the next prefab.
    /// </summary>
    private void Spawn(Vector3 center, bool inRoom) {

        float angle = UnityEngine.Random.Range(0f, 360f);
        float distance = UnityEngine.Random.Range(minimumSpawnDistance, spawnRadius);
        Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        Vector3 position = center + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;

        if (Physics.Raycast(position + Vector3.up * 100f, Vector3.down, out RaycastHit hit, 200f, -1, QueryTriggerInteraction.Ignore))
            position = hit.point + Vector3.up * 0.5f;

        RTC_CarController vehicle = spawnedTrafficVehicles.Find(v => v != null && !v.gameObject.activeSelf);

        if (vehicle == null) {

            RTC_CarController prefab = trafficVehicles[nextPrefab++ % trafficVehicles.Length];
            GameObject spawned = inRoom ? PhotonNetwork.InstantiateRoomObject(prefab.name, position, rotation) : Instantiate(prefab.gameObject, position, rotation);
            spawned.transform.SetParent(Container, true);
            vehicle = spawned.GetComponent<RTC_CarController>();
            spawnedTrafficVehicles.Add(vehicle);

            if (inRoom && photonSync != null)
                photonSync.TrackInitialVehicleState(vehicle);

            return;

        }

        if (inRoom && photonSync != null) {

            photonSync.OnVehicleEnable(vehicle, position, rotation);
            return;

        }

        vehicle.transform.SetPositionAndRotation(position, rotation);
        vehicle.gameObject.SetActive(true);

    }

    private void Disable(RTC_CarController vehicle, bool inRoom) {

        if (inRoom && photonSync != null)
            photonSync.OnVehicleDisable(vehicle);
        else
            vehicle.gameObject.SetActive(false);

    }

    /// <summary>
    /// Entering a room, destroys the single-player cars, which the other players do not have; leaving it, forgets
    /// the room's cars, which Photon removed with the room.
    /// </summary>
    private void DropTraffic(bool inRoom) {

        foreach (RTC_CarController vehicle in spawnedTrafficVehicles) {

            if (vehicle != null && inRoom)
                Destroy(vehicle.gameObject);

        }

        spawnedTrafficVehicles.Clear();
        roomTraffic = inRoom;

    }

    /// <summary>
    /// As another player in a room: the cars are the master client's room objects, which their photon sync puts
    /// under the container as they arrive.
    /// </summary>
    private void TakeRoomTraffic() {

        spawnedTrafficVehicles.RemoveAll(vehicle => vehicle == null);

        foreach (RTC_CarController vehicle in Container.GetComponentsInChildren<RTC_CarController>(true)) {

            if (!spawnedTrafficVehicles.Contains(vehicle))
                spawnedTrafficVehicles.Add(vehicle);

        }

    }

    /// <summary>
    /// The player's vehicle, else the spawner itself.
    /// </summary>
    private Vector3 Center() {

        RCCP_CarController player = RCCP_SceneManager.Instance.activePlayerVehicle;
        return player != null ? player.transform.position : transform.position;

    }

}
