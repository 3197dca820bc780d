using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;

/// <summary>
/// Photon Network Sync script for RTC_TrafficSpawner
/// This script syncs traffic spawner vehicles across the network
/// </summary>

[RequireComponent(typeof(PhotonView))]
[AddComponentMenu("ValvoLor Games/Realistic Traffic Controller/RTC Traffic Spawner Photon Sync")]
public class RTC_TrafficSpawnerPhotonSync : MonoBehaviourPunCallbacks
{
    private RTC_TrafficSpawner trafficSpawner;
    
    // Cache vehicle states for new players
    private Dictionary<int, VehicleStateData> vehicleStates = new Dictionary<int, VehicleStateData>();
    
    private struct VehicleStateData
    {
        public bool isEnabled;
        public Vector3 position;
        public Quaternion rotation;
    }

    void Awake()
    {
        trafficSpawner = GetComponent<RTC_TrafficSpawner>();
        if (trafficSpawner == null)
        {
            Debug.LogError("RTC_TrafficSpawnerPhotonSync requires RTC_TrafficSpawner component on the same GameObject!", this);
            enabled = false;
            return;
        }
    }

    public override void OnEnable()
    {
        base.OnEnable();
    }

    public override void OnDisable()
    {
        base.OnDisable();
    }

    /// <summary>
    /// Track a vehicle's initial state so new players get the full picture.
    /// </summary>
    public void TrackInitialVehicleState(RTC_CarController vehicle)
    {
        if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.IsMasterClient)
            return;

        if (vehicle == null)
            return;

        PhotonView vehiclePhotonView = vehicle.GetComponent<PhotonView>();
        if (vehiclePhotonView == null)
            return;

        // Store initial state so newly joining players know every vehicle's state
        vehicleStates[vehiclePhotonView.ViewID] = new VehicleStateData
        {
            isEnabled = vehicle.gameObject.activeSelf,
            position = vehicle.transform.position,
            rotation = vehicle.transform.rotation
        };
    }

    /// <summary>
    /// Called when a vehicle is enabled - sync to all clients
    /// with the vehicle's position
    /// </summary>
    public void OnVehicleEnable(RTC_CarController vehicle, Vector3 position, Quaternion rotation)
    {
        // Only master client can trigger spawns for all clients
        if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.IsMasterClient)
            return;

        PhotonView vehiclePhotonView = vehicle.GetComponent<PhotonView>();
        if (vehiclePhotonView == null)
            return;

        // Update cached state for late joiners with the provided transform values
        vehicleStates[vehiclePhotonView.ViewID] = new VehicleStateData
        {
            isEnabled = true,
            position = position,
            rotation = rotation
        };

        // Sync enable action with explicit transform values
        RPC_EnableVehicle(vehiclePhotonView.ViewID, position, rotation);
        photonView.RPC("RPC_EnableVehicle", RpcTarget.Others, vehiclePhotonView.ViewID, position, rotation);
    }

    /// <summary>
    /// Called when a vehicle is disabled - sync to all clients
    /// </summary>
    public void OnVehicleDisable(RTC_CarController vehicle)
    {
        // Only master client can trigger despawns for all clients
        if (!PhotonNetwork.IsConnectedAndReady || !PhotonNetwork.IsMasterClient)
            return;

        PhotonView vehiclePhotonView = vehicle.GetComponent<PhotonView>();
        if (vehiclePhotonView == null)
            return;

        // Update cached state for late joiners
        vehicleStates[vehiclePhotonView.ViewID] = new VehicleStateData
        {
            isEnabled = false,
            position = vehicle.transform.position,
            rotation = vehicle.transform.rotation
        };

        // Sync disable action
        RPC_DisableVehicle(vehiclePhotonView.ViewID);
        photonView.RPC("RPC_DisableVehicle", RpcTarget.Others, vehiclePhotonView.ViewID);
    }

    [PunRPC]
    void RPC_EnableVehicle(int viewID, Vector3 position, Quaternion rotation)
    {
        // Find the vehicle by its PhotonView ID
        PhotonView vehiclePhotonView = PhotonView.Find(viewID);
        if (vehiclePhotonView == null)
            return;

        GameObject vehicle = vehiclePhotonView.gameObject;
        
        // Set the vehicle position and rotation FIRST before enabling
        // This ensures the vehicle appears at the correct location when enabled
        vehicle.transform.SetPositionAndRotation(position, rotation);
        
        // Now enable the vehicle
        if (!vehicle.activeSelf)
        {
            vehicle.SetActive(true);
        }

        // Add a small initial push
        RTC_CarController carController = vehicle.GetComponent<RTC_CarController>();
        if (carController != null && carController.Rigid != null)
        {
            carController.Rigid.AddRelativeForce(Vector3.forward * 5f, ForceMode.VelocityChange);
        }
    }

    [PunRPC]
    void RPC_DisableVehicle(int viewID)
    {
        // Find the vehicle by its PhotonView ID
        PhotonView vehiclePhotonView = PhotonView.Find(viewID);
        if (vehiclePhotonView == null)
            return;

        GameObject vehicle = vehiclePhotonView.gameObject;
        
        if (vehicle.activeSelf)
        {
            vehicle.SetActive(false);
        }
    }

    /// <summary>
    /// RPC to receive traffic state from master client for late-joining players.
    /// Applies full transform (position AND rotation) for every enabled vehicle.
    /// </summary>
    [PunRPC]
    void RPC_ReceiveTrafficState(int[] viewIDs, bool[] enabledStates, float[] positionsX, float[] positionsY, float[] positionsZ, float[] rotationsX, float[] rotationsY, float[] rotationsZ, float[] rotationsW)
    {
        if (viewIDs == null || enabledStates == null)
            return;

        if (positionsX == null || positionsY == null || positionsZ == null ||
            rotationsX == null || rotationsY == null || rotationsZ == null || rotationsW == null)
            return;

        int count = viewIDs.Length;
        if (enabledStates.Length < count ||
            positionsX.Length < count || positionsY.Length < count || positionsZ.Length < count ||
            rotationsX.Length < count || rotationsY.Length < count || rotationsZ.Length < count || rotationsW.Length < count)
            return;

        for (int i = 0; i < count; i++)
        {
            PhotonView vehiclePhotonView = PhotonView.Find(viewIDs[i]);
            if (vehiclePhotonView == null)
                continue;

            GameObject vehicle = vehiclePhotonView.gameObject;
            Vector3 pos = new Vector3(positionsX[i], positionsY[i], positionsZ[i]);
            Quaternion rot = new Quaternion(rotationsX[i], rotationsY[i], rotationsZ[i], rotationsW[i]);

            if (enabledStates[i])
            {
                // Set transform first, then ensure enabled
                vehicle.transform.SetPositionAndRotation(pos, rot);
                if (!vehicle.activeSelf)
                {
                    vehicle.SetActive(true);
                }
            }
            else
            {
                if (vehicle.activeSelf)
                {
                    vehicle.SetActive(false);
                }
            }
        }

        Debug.Log("[RTC Traffic] Received traffic state for " + viewIDs.Length + " vehicles.");
    }

    /// <summary>
    /// When a new player joins, send them the current state of all traffic vehicles.
    /// </summary>
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        base.OnPlayerEnteredRoom(newPlayer);

        if (!PhotonNetwork.IsMasterClient)
            return;

        StartCoroutine(SendTrafficStateToPlayer(newPlayer));
    }

    /// <summary>
    /// Sends the current traffic state to a late-joining player after a short delay,
    /// because the new player's PhotonViews may not be instantiated yet when
    /// OnPlayerEnteredRoom fires on the master client.
    /// </summary>
    System.Collections.IEnumerator SendTrafficStateToPlayer(Player targetPlayer)
    {
        // Wait for the new player's scene objects to be ready
        yield return new WaitForSeconds(3f);

        // Refresh our cached states from the actual scene
        RefreshVehicleStateSnapshots();

        if (targetPlayer == null || targetPlayer.IsInactive)
            yield break;

        int count = vehicleStates.Count;
        if (count == 0)
            yield break;

        int[] viewIDs = new int[count];
        bool[] enabledStates = new bool[count];
        float[] posX = new float[count];
        float[] posY = new float[count];
        float[] posZ = new float[count];
        float[] rotX = new float[count];
        float[] rotY = new float[count];
        float[] rotZ = new float[count];
        float[] rotW = new float[count];

        int index = 0;
        foreach (var kvp in vehicleStates)
        {
            viewIDs[index] = kvp.Key;
            enabledStates[index] = kvp.Value.isEnabled;
            posX[index] = kvp.Value.position.x;
            posY[index] = kvp.Value.position.y;
            posZ[index] = kvp.Value.position.z;
            rotX[index] = kvp.Value.rotation.x;
            rotY[index] = kvp.Value.rotation.y;
            rotZ[index] = kvp.Value.rotation.z;
            rotW[index] = kvp.Value.rotation.w;
            index++;
        }

        photonView.RPC("RPC_ReceiveTrafficState", targetPlayer,
            viewIDs, enabledStates, posX, posY, posZ, rotX, rotY, rotZ, rotW);

        Debug.Log("[RTC Traffic] Sent traffic state (" + count + " vehicles) to player " + targetPlayer.NickName);
    }

    /// <summary>
    /// When leaving a room, clear the cached traffic state
    /// </summary>
    public override void OnLeftRoom()
    {
        base.OnLeftRoom();
        vehicleStates.Clear();
    }

    /// <summary>
    /// When master client switches, clear the cached traffic state
    /// </summary>
    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        base.OnMasterClientSwitched(newMasterClient);
        
        vehicleStates.Clear();
    }

    /// <summary>
    /// Ensure PhotonView settings are optimal for traffic spawner sync
    /// </summary>
    void Reset()
    {
        PhotonView view = GetComponent<PhotonView>();
        if (!view)
            view = gameObject.AddComponent<PhotonView>();
            
        view.OwnershipTransfer = OwnershipOption.Fixed;
        view.Synchronization = ViewSynchronization.Off;
    }

    /// <summary>
    /// Refresh cached vehicle positions from the actual scene objects.
    /// Called shortly before sending state to a new player so late joiners
    /// see up-to-date transforms.
    /// </summary>
    private void RefreshVehicleStateSnapshots()
    {
        if (trafficSpawner == null || trafficSpawner.spawnedTrafficVehicles == null)
            return;

        for (int i = 0; i < trafficSpawner.spawnedTrafficVehicles.Count; i++)
        {
            RTC_CarController vehicle = trafficSpawner.spawnedTrafficVehicles[i];
            if (vehicle == null)
                continue;

            PhotonView pv = vehicle.GetComponent<PhotonView>();
            if (pv == null)
                continue;

            vehicleStates[pv.ViewID] = new VehicleStateData
            {
                isEnabled = vehicle.gameObject.activeSelf,
                position = vehicle.transform.position,
                rotation = vehicle.transform.rotation
            };
        }
    }
}
