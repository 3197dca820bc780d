using Photon.Pun;
using Photon.Realtime;
using System;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// A simple chat system for CCDS multiplayer to communicate with players in a room.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Managers/CCDS Chat Manager")]
    public class CCDS_ChatManager : ACCDS_PunComponent
    {
        [Tooltip("Maximum number of chat messages to display at once.")]
        [Range(3, 20)]
        public int maxMessagesDisplayed = 8;
        [Tooltip("Time in seconds before a chat message fades out.")]
        [Range(3f, 30f)]
        public float messageFadeTime = 10f;
        [Tooltip("Enable chat in single-player mode for testing.")]
        public bool enableInSinglePlayer = false;

        public Action<string, string, Color> OnChatMessageReceived;

        private static CCDS_ChatManager instance;
        public static CCDS_ChatManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindAnyObjectByType<CCDS_ChatManager>();
                }
                return instance;
            }
        }

        private void Awake()
        {
            instance = this;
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
        /// Sends a chat message to all players in the room.
        /// </summary>
        /// <param name="message">The message to send.</param>
        public void SendMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                CCDS.DebugLogWarning("CCDS Chat Manager: Cannot send empty message");
                return;
            }

            // Check if we're in multiplayer mode
            if (!CCDS_NetworkManager.Instance || !CCDS_NetworkManager.Instance.IsMultiplayer)
            {
                if (enableInSinglePlayer)
                {
                    ShowLocalMessage(PhotonNetwork.NickName, message, Color.white);
                }
                else
                {
                    CCDS.DebugLogWarning("CCDS Chat Manager: Cannot send message - not in multiplayer mode");
                }
                return;
            }

            if (!CCDS_NetworkManager.Instance.InRoom)
            {
                CCDS.DebugLogWarning("CCDS Chat Manager: Cannot send message - not in a room");
                return;
            }

            // Send message to all players in the room
            Color playerColor = GetPlayerColor();
            if (PhotonViewComp != null)
            {
                PhotonViewComp.RPC("RPC_ReceiveChatMessage", RpcTarget.All, PhotonNetwork.NickName, message, playerColor.r, playerColor.g, playerColor.b);
            }
        }

        /// <summary>
        /// Displays a chat message locally (for testing or single-player).
        /// </summary>
        /// <param name="playerName">Name of the player.</param>
        /// <param name="message">Message content.</param>
        /// <param name="color">Color associated with the message.</param>
        public void ShowLocalMessage(string playerName, string message, Color color)
        {
            if (OnChatMessageReceived != null)
            {
                OnChatMessageReceived.Invoke(playerName, message, color);
            }
        }

        /// <summary>
        /// Gets the current player's color.
        /// </summary>
        private Color GetPlayerColor()
        {
            if (CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player)
            {
                return CCDS_GameplayManager.Instance.player.playerColor;
            }
            return Color.white;
        }

        /// <summary>
        /// RPC to receive chat messages from other players.
        /// </summary>
        [PunRPC]
        private void RPC_ReceiveChatMessage(string playerName, string message, float colorR, float colorG, float colorB)
        {
            Color color = new Color(colorR, colorG, colorB, 1f);

            // Trigger the event for UI to update
            if (OnChatMessageReceived != null)
            {
                OnChatMessageReceived.Invoke(playerName, message, color);
            }

            CCDS.DebugLog("CCDS Chat Manager: Message from " + playerName + ": " + message);
        }

        /// <summary>
        /// Called when a player joins the room.
        /// </summary>
        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (OnChatMessageReceived != null)
            {
                OnChatMessageReceived.Invoke("SYSTEM", $"{newPlayer.NickName} joined the room", Color.yellow);
            }
        }

        /// <summary>
        /// Called when a player leaves the room.
        /// </summary>
        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            if (OnChatMessageReceived != null)
            {
                OnChatMessageReceived.Invoke("SYSTEM", $"{otherPlayer.NickName} left the room", Color.yellow);
            }
        }
    }
}
