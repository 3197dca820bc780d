using UnityEngine;
using Photon.Pun;

/// <summary>
/// Spawns the player's networked demo vehicle: the vehicle chosen with SelectVehicle from
/// RCCP_DemoVehicles_Photon, instantiated over the network by its prefab's name while in a room.
/// The old player vehicle is destroyed (over the network when it is networked); the new one spawns where the old one was,
/// else at this object. On start it connects and joins a room, creating one when none is open.
/// </summary>
public class RCCP_PhotonDemo : MonoBehaviourPunCallbacks {

    private int selectedVehicleIndex = 0;

    /// <summary>
    /// Connects; the callbacks below then join or create a room.
    /// </summary>
    private void Start() {

        PhotonNetwork.ConnectUsingSettings();

    }

    /// <summary>
    /// Connected: joins any open room.
    /// </summary>
    public override void OnConnectedToMaster() {

        PhotonNetwork.JoinRandomRoom();

    }

    /// <summary>
    /// No room is open: creates one.
    /// </summary>
    public override void OnJoinRandomFailed(short returnCode, string message) {

        PhotonNetwork.CreateRoom(null);

    }

    /// <summary>
    /// In the room: vehicles can be spawned over the network from now on.
    /// </summary>
    public override void OnJoinedRoom() {

        Debug.Log("RCCP_PhotonDemo: joined room '" + PhotonNetwork.CurrentRoom.Name + "' as actor " + PhotonNetwork.LocalPlayer.ActorNumber + ".");

    }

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

        RCCP_CarController currentVehicle = RCCP_SceneManager.Instance.activePlayerVehicle;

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

        if (!spawnedVehicle)
            return;

        RCCP.RegisterPlayerVehicle(spawnedVehicle, true, true);

        PhotonView view = spawned.GetComponent<PhotonView>();
        Debug.Log("RCCP_PhotonDemo: spawned " + spawned.name + " over the network, view " + view.ViewID + " owned by actor " + view.Owner.ActorNumber + ".");

    }

}
