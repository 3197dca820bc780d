using UnityEngine;
using Photon.Pun;

/// <summary>
/// Spawns the player's networked demo vehicle: the vehicle chosen with SelectVehicle from
/// RCCP_DemoVehicles_Photon, instantiated over the network by its prefab's name while in a room.
/// The old player vehicle is destroyed (over the network when it is networked); the new one spawns where the old one was,
/// else at this object.
/// </summary>
public class RCCP_PhotonDemo : RCCP_GenericComponent {

    private int selectedVehicleIndex = 0;

    /// <summary>
    /// Chooses the vehicle, by its index in RCCP_DemoVehicles_Photon, that the next Spawn spawns.
    /// </summary>
    public void SelectVehicle(int index) {

        selectedVehicleIndex = index;

    }

    /// <summary>
    /// Spawns the chosen vehicle over the network as the player's vehicle. Only in a room.
    /// </summary>
    public void Spawn() {

        if (!PhotonNetwork.InRoom) {

            Debug.LogWarning("RCCP_PhotonDemo: not in a room, no vehicle spawned.");
            return;

        }

        RCCP_DemoVehicles_Photon demoVehicles = RCCP_DemoVehicles_Photon.Instance;

        if (demoVehicles == null || demoVehicles.vehicles == null || demoVehicles.vehicles.Length == 0) {

            Debug.LogError("RCCP_PhotonDemo: the networked vehicle registry RCCP_DemoVehicles_Photon is missing or empty.");
            return;

        }

        selectedVehicleIndex = Mathf.Clamp(selectedVehicleIndex, 0, demoVehicles.vehicles.Length - 1);

        Vector3 position = transform.position;
        Quaternion rotation = transform.rotation;

        RCCP_CarController currentVehicle = RCCPSceneManager.activePlayerVehicle;

        if (currentVehicle) {

            position = currentVehicle.transform.position + Vector3.up * 0.5f;
            rotation = Quaternion.Euler(0f, currentVehicle.transform.eulerAngles.y, 0f);

            RCCP.DeRegisterPlayerVehicle();

            // A vehicle that was not spawned over the network is destroyed locally.
            if (currentVehicle.GetComponent<PhotonView>())
                PhotonNetwork.Destroy(currentVehicle.gameObject);
            else
                Destroy(currentVehicle.gameObject);

        }

        GameObject spawned = PhotonNetwork.Instantiate(demoVehicles.vehicles[selectedVehicleIndex].transform.name, position, rotation);
        RCCP_CarController spawnedVehicle = spawned ? spawned.GetComponent<RCCP_CarController>() : null;

        if (spawnedVehicle)
            RCCP.RegisterPlayerVehicle(spawnedVehicle, true, true);

    }

}
