using System;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Events of the game. Each Event_ method raises its event.
    /// </summary>
    public static class CCDS_Events
    {
        /// <summary>
        /// Raised when a CCDS.DebugLog* line is written.
        /// </summary>
        public static event Action<string, LogType> OnDebugLog;

        /// <summary>
        /// Raised when the gameplay state changes.
        /// </summary>
        public static event Action<CCDS_GameStates.GameState> OnGameStateChanged;

        /// <summary>
        /// Raised when the local player's vehicle is spawned.
        /// </summary>
        public static event Action<CCDS_Player> OnLocalPlayerSpawned;

        /// <summary>
        /// Raised when the local player is busted by the police.
        /// </summary>
        public static event Action<CCDS_Player> OnLocalPlayerBusted;

        /// <summary>
        /// Raised when the local player is released after being busted.
        /// </summary>
        public static event Action<CCDS_Player> OnLocalPlayerReleased;

        /// <summary>
        /// Raised when the local player's vehicle is wrecked.
        /// </summary>
        public static event Action<CCDS_Player> OnLocalPlayerWrecked;

        /// <summary>
        /// Raised when a mission's countdown starts.
        /// </summary>
        public static event Action OnMissionCountdownStarted;

        /// <summary>
        /// Raised when a mission starts.
        /// </summary>
        public static event Action OnMissionStarted;

        /// <summary>
        /// Raised when a mission ends, won or lost.
        /// </summary>
        public static event Action OnMissionCompleted;

        /// <summary>
        /// Raised when the player's money changes.
        /// </summary>
        public static event Action OnMoneyChanged;

        /// <summary>
        /// Raised when the selected vehicle changes.
        /// </summary>
        public static event Action OnVehicleChangedMM;

        /// <summary>
        /// Raised when a quality setting changes.
        /// </summary>
        public static event Action OnQualityChanged;

        /// <summary>
        /// Raised when a mission marker's cooldown ends.
        /// </summary>
        public static event Action<CCDS_Marker_MultiplayerMission> OnMarkerCooldownEnded;

        /// <summary>
        /// Raised when the local player enters the online marker.
        /// </summary>
        public static event Action<CCDS_Marker_Multiplayer> OnMultiplayerMarkerEntered;

        /// <summary>
        /// Raised when the local player leaves the online marker.
        /// </summary>
        public static event Action<CCDS_Marker_Multiplayer> OnMultiplayerMarkerExited;

        /// <summary>
        /// Raised when connecting to Photon starts.
        /// </summary>
        public static event Action OnNetworkConnectionStarted;

        /// <summary>
        /// Raised when connected to the Photon master server.
        /// </summary>
        public static event Action OnNetworkConnected;

        /// <summary>
        /// Raised when disconnected from Photon.
        /// </summary>
        public static event Action<string> OnNetworkDisconnected;

        /// <summary>
        /// Raised when the lobby is joined.
        /// </summary>
        public static event Action OnNetworkLobbyJoined;

        /// <summary>
        /// Raised when the game switches between single player and multiplayer.
        /// </summary>
        public static event Action<bool> OnNetworkModeChanged;

        /// <summary>
        /// Raised when the master client changes.
        /// </summary>
        public static event Action<string> OnNetworkMasterClientChanged;

        /// <summary>
        /// Raised when another player enters the room.
        /// </summary>
        public static event Action<string> OnNetworkPlayerJoined;

        /// <summary>
        /// Raised when another player leaves the room.
        /// </summary>
        public static event Action<string> OnNetworkPlayerLeft;

        /// <summary>
        /// Raised when the local network vehicle is spawned.
        /// </summary>
        public static event Action<GameObject> OnNetworkPlayerSpawned;

        /// <summary>
        /// Raised when creating a room fails.
        /// </summary>
        public static event Action<string> OnNetworkRoomCreationFailed;

        /// <summary>
        /// Raised when joining a room fails.
        /// </summary>
        public static event Action<string> OnNetworkRoomJoinFailed;

        /// <summary>
        /// Raised when a room is joined.
        /// </summary>
        public static event Action<string> OnNetworkRoomJoined;

        /// <summary>
        /// Raised when the room is left.
        /// </summary>
        public static event Action OnNetworkRoomLeft;

        /// <summary>
        /// Raises <see cref="OnDebugLog"/>.
        /// </summary>
        public static void Event_OnDebugLog(string message, LogType logType)
        {
            OnDebugLog?.Invoke(message, logType);
        }

        /// <summary>
        /// Raises <see cref="OnGameStateChanged"/>.
        /// </summary>
        public static void Event_GameStateChanged(CCDS_GameStates.GameState gameState)
        {
            OnGameStateChanged?.Invoke(gameState);
        }

        /// <summary>
        /// Raises <see cref="OnLocalPlayerSpawned"/>.
        /// </summary>
        public static void Event_OnLocalPlayerSpawned(CCDS_Player player)
        {
            OnLocalPlayerSpawned?.Invoke(player);
        }

        /// <summary>
        /// Raises <see cref="OnLocalPlayerBusted"/>.
        /// </summary>
        public static void Event_OnLocalPlayerBusted(CCDS_Player player)
        {
            OnLocalPlayerBusted?.Invoke(player);
        }

        /// <summary>
        /// Raises <see cref="OnLocalPlayerReleased"/>.
        /// </summary>
        public static void Event_OnLocalPlayerReleased(CCDS_Player player)
        {
            OnLocalPlayerReleased?.Invoke(player);
        }

        /// <summary>
        /// Raises <see cref="OnLocalPlayerWrecked"/>.
        /// </summary>
        public static void Event_OnLocalPlayerWrecked(CCDS_Player player)
        {
            OnLocalPlayerWrecked?.Invoke(player);
        }

        /// <summary>
        /// Raises <see cref="OnMissionCountdownStarted"/>.
        /// </summary>
        public static void Event_OnMissionCountdownStarted()
        {
            OnMissionCountdownStarted?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="OnMissionStarted"/>.
        /// </summary>
        public static void Event_OnMissionStarted()
        {
            OnMissionStarted?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="OnMissionCompleted"/>.
        /// </summary>
        public static void Event_OnMissionCompleted()
        {
            OnMissionCompleted?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="OnMoneyChanged"/>.
        /// </summary>
        public static void Event_OnMoneyChanged()
        {
            OnMoneyChanged?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="OnVehicleChangedMM"/>.
        /// </summary>
        public static void Event_OnVehicleChangedMM()
        {
            OnVehicleChangedMM?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="OnQualityChanged"/>.
        /// </summary>
        public static void Event_OnQualityChanged()
        {
            OnQualityChanged?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="OnMarkerCooldownEnded"/>.
        /// </summary>
        public static void Event_OnMarkerCooldownEnded(CCDS_Marker_MultiplayerMission marker)
        {
            OnMarkerCooldownEnded?.Invoke(marker);
        }

        /// <summary>
        /// Raises <see cref="OnMultiplayerMarkerEntered"/>.
        /// </summary>
        public static void Event_OnMultiplayerMarkerEntered(CCDS_Marker_Multiplayer marker)
        {
            OnMultiplayerMarkerEntered?.Invoke(marker);
        }

        /// <summary>
        /// Raises <see cref="OnMultiplayerMarkerExited"/>.
        /// </summary>
        public static void Event_OnMultiplayerMarkerExited(CCDS_Marker_Multiplayer marker)
        {
            OnMultiplayerMarkerExited?.Invoke(marker);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkConnectionStarted"/>.
        /// </summary>
        public static void Event_OnNetworkConnectionStarted()
        {
            OnNetworkConnectionStarted?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="OnNetworkConnected"/>.
        /// </summary>
        public static void Event_OnNetworkConnected()
        {
            OnNetworkConnected?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="OnNetworkDisconnected"/>.
        /// </summary>
        public static void Event_OnNetworkDisconnected(string cause)
        {
            OnNetworkDisconnected?.Invoke(cause);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkLobbyJoined"/>.
        /// </summary>
        public static void Event_OnNetworkLobbyJoined()
        {
            OnNetworkLobbyJoined?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="OnNetworkModeChanged"/>.
        /// </summary>
        public static void Event_OnNetworkModeChanged(bool isMultiplayer)
        {
            OnNetworkModeChanged?.Invoke(isMultiplayer);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkMasterClientChanged"/>.
        /// </summary>
        public static void Event_OnNetworkMasterClientChanged(string newMasterName)
        {
            OnNetworkMasterClientChanged?.Invoke(newMasterName);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkPlayerJoined"/>.
        /// </summary>
        public static void Event_OnNetworkPlayerJoined(string playerName)
        {
            OnNetworkPlayerJoined?.Invoke(playerName);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkPlayerLeft"/>.
        /// </summary>
        public static void Event_OnNetworkPlayerLeft(string playerName)
        {
            OnNetworkPlayerLeft?.Invoke(playerName);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkPlayerSpawned"/>.
        /// </summary>
        public static void Event_OnNetworkPlayerSpawned(GameObject playerVehicle)
        {
            OnNetworkPlayerSpawned?.Invoke(playerVehicle);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkRoomCreationFailed"/>.
        /// </summary>
        public static void Event_OnNetworkRoomCreationFailed(string message)
        {
            OnNetworkRoomCreationFailed?.Invoke(message);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkRoomJoinFailed"/>.
        /// </summary>
        public static void Event_OnNetworkRoomJoinFailed(string message)
        {
            OnNetworkRoomJoinFailed?.Invoke(message);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkRoomJoined"/>.
        /// </summary>
        public static void Event_OnNetworkRoomJoined(string roomName)
        {
            OnNetworkRoomJoined?.Invoke(roomName);
        }

        /// <summary>
        /// Raises <see cref="OnNetworkRoomLeft"/>.
        /// </summary>
        public static void Event_OnNetworkRoomLeft()
        {
            OnNetworkRoomLeft?.Invoke();
        }
    }
}
