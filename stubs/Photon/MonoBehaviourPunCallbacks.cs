// A stand-in for Photon: MonoBehaviourPunCallbacks, a script that receives PUN's callbacks while enabled.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// A MonoBehaviour that registers itself as a callback target while enabled (so overrides of OnEnable
    /// and OnDisable must call the base) and has empty virtual callbacks to override.
    /// </summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviour, IConnectionCallbacks, ILobbyCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        private PhotonView photonViewCache;

        /// <summary>The PhotonView on this GameObject (looked up once).</summary>
        public PhotonView photonView
        {
            get
            {
                if (!photonViewCache)
                    photonViewCache = GetComponent<PhotonView>();
                return photonViewCache;
            }
        }

        /// <summary>Registers this script for callbacks.</summary>
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        /// <summary>Unregisters this script from callbacks.</summary>
        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnConnectedToMaster()
        {
        }

        public virtual void OnDisconnected(DisconnectCause cause)
        {
        }

        public virtual void OnJoinedLobby()
        {
        }

        public virtual void OnRoomListUpdate(List<RoomInfo> roomList)
        {
        }

        public virtual void OnCreatedRoom()
        {
        }

        public virtual void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnJoinRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinRandomFailed(short returnCode, string message)
        {
        }

        public virtual void OnLeftRoom()
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }
    }
}
