using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Static entry points of the game: logging, pause / resume / restart / main menu, and the
    /// player's preferences (money, vehicle, scene, shadows, image effects, multiplayer) kept in
    /// <see cref="CCDS_SaveGameManager.saveData"/>.
    /// </summary>
    public static class CCDS
    {
        /// <summary>
        /// Build index of the main menu scene.
        /// </summary>
        private const int MainMenuSceneIndex = 0;

        /// <summary>
        /// Writes a message to the log and raises <see cref="CCDS_Events.OnDebugLog"/>.
        /// </summary>
        public static void DebugLog(string message)
        {
            Debug.Log(message);
            CCDS_Events.Event_OnDebugLog(message, LogType.Log);
        }

        /// <summary>
        /// Writes a warning to the log and raises <see cref="CCDS_Events.OnDebugLog"/>.
        /// </summary>
        public static void DebugLogWarning(string message)
        {
            Debug.LogWarning(message);
            CCDS_Events.Event_OnDebugLog(message, LogType.Warning);
        }

        /// <summary>
        /// Writes an error to the log and raises <see cref="CCDS_Events.OnDebugLog"/>.
        /// </summary>
        public static void DebugLogError(string message, Object context = null)
        {
            Debug.LogError(message, context);
            CCDS_Events.Event_OnDebugLog(message, LogType.Error);
        }

        /// <summary>
        /// Stops game time.
        /// </summary>
        public static void PauseGame()
        {
            Time.timeScale = 0f;
        }

        /// <summary>
        /// Runs game time at normal speed again.
        /// </summary>
        public static void ResumeGame()
        {
            Time.timeScale = 1f;
        }

        /// <summary>
        /// Loads the current scene again.
        /// </summary>
        public static void RestartGame()
        {
            ResumeGame();
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>
        /// Saves and goes back to the main menu; leaves the network first when in a room.
        /// </summary>
        public static void MainMenu()
        {
            ResumeGame();
            CCDS_SaveGameManager.Save();

            if (PhotonNetwork.IsConnected && CCDS_NetworkManager.Instance != null)
            {
                CCDS_NetworkManager.Instance.DisconnectAndLoadScene(MainMenuSceneIndex);
                return;
            }

            SceneManager.LoadScene(MainMenuSceneIndex);
        }

        /// <summary>
        /// Loads the gameplay scene selected in the save (the menu's play button).
        /// </summary>
        public static void StartGameplayScene()
        {
            SceneManager.LoadScene(GetScene());
        }

        /// <summary>
        /// Adds (or, when negative, takes) money and raises <see cref="CCDS_Events.OnMoneyChanged"/>.
        /// </summary>
        public static void ChangeMoney(int amount)
        {
            CCDS_SaveGameManager.saveData.playerMoney += amount;
            CCDS_Events.Event_OnMoneyChanged();
        }

        /// <summary>
        /// Index of the selected vehicle in <see cref="CCDS_PlayerVehicles"/>.
        /// </summary>
        public static int GetVehicle()
        {
            return CCDS_SaveGameManager.saveData.selectedVehicle;
        }

        /// <summary>
        /// Selects a vehicle and raises <see cref="CCDS_Events.OnVehicleChangedMM"/>.
        /// </summary>
        public static void SetVehicle(int index)
        {
            CCDS_SaveGameManager.saveData.selectedVehicle = index;
            CCDS_Events.Event_OnVehicleChangedMM();
        }

        /// <summary>
        /// Owns every vehicle of <see cref="CCDS_PlayerVehicles"/>.
        /// </summary>
        public static void UnlockAllVehicles()
        {
            CCDS_PlayerVehicles playerVehicles = CCDS_PlayerVehicles.Instance;

            if (playerVehicles == null || playerVehicles.playerVehicles == null)
                return;

            for (int i = 0; i < playerVehicles.playerVehicles.Length; i++)
            {
                if (!CCDS_SaveGameManager.saveData.ownedVehicles.Contains(i))
                    CCDS_SaveGameManager.saveData.ownedVehicles.Add(i);
            }

            CCDS_SaveGameManager.MarkDirty();
        }

        /// <summary>
        /// Build index of the selected gameplay scene.
        /// </summary>
        public static int GetScene()
        {
            return CCDS_SaveGameManager.saveData.selectedScene;
        }

        /// <summary>
        /// Selects the gameplay scene by build index.
        /// </summary>
        public static void SetScene(int buildIndex)
        {
            CCDS_SaveGameManager.saveData.selectedScene = buildIndex;
            CCDS_SaveGameManager.MarkDirty();
        }

        /// <summary>
        /// Are shadows on?
        /// </summary>
        public static bool GetShadows()
        {
            return CCDS_SaveGameManager.saveData.shadows;
        }

        /// <summary>
        /// Turns shadows on or off and keeps the choice.
        /// </summary>
        public static void SetShadows(bool state)
        {
            CCDS_SaveGameManager.saveData.shadows = state;
            QualitySettings.shadows = state ? ShadowQuality.All : ShadowQuality.Disable;
            CCDS_SaveGameManager.MarkDirty();
        }

        /// <summary>
        /// Are the image effects (post-processing) on?
        /// </summary>
        public static bool GetImageEffects()
        {
            return CCDS_SaveGameManager.saveData.imageEffects;
        }

        /// <summary>
        /// Turns the image effects on or off and keeps the choice.
        /// </summary>
        public static void SetImageEffects(bool state)
        {
            CCDS_SaveGameManager.saveData.imageEffects = state;
            CCDS_SaveGameManager.MarkDirty();
        }

        /// <summary>
        /// Does the player start in multiplayer?
        /// </summary>
        public static bool GetPreferMultiplayer()
        {
            return CCDS_SaveGameManager.saveData.preferMultiplayer;
        }

        /// <summary>
        /// Starts in multiplayer or not (the menu's toggle), and saves the choice.
        /// </summary>
        public static void SetPreferMultiplayer(bool state)
        {
            CCDS_SaveGameManager.saveData.preferMultiplayer = state;
            CCDS_SaveGameManager.MarkDirty();
            CCDS_SaveGameManager.Save();
        }

        /// <summary>
        /// Is the game played in a Photon room?
        /// </summary>
        public static bool IsMultiplayer()
        {
            return PhotonNetwork.InRoom;
        }

        /// <summary>
        /// Turns the traffic spawner on or off until it is turned again.
        /// </summary>
        public static void ToggleTrafficPermanently(bool state)
        {
            RTC_TrafficSpawner spawner = Object.FindAnyObjectByType<RTC_TrafficSpawner>(FindObjectsInactive.Include);

            if (spawner != null)
                spawner.gameObject.SetActive(state);
        }

        /// <summary>
        /// Clears the traffic cars now; the spawner brings them back later, away from the player.
        /// </summary>
        public static void DisableTrafficForAWhile()
        {
            RTC_TrafficSpawner spawner = Object.FindAnyObjectByType<RTC_TrafficSpawner>(FindObjectsInactive.Include);

            if (spawner == null)
                return;

            spawner.gameObject.SetActive(true);

            foreach (RTC_CarController vehicle in spawner.spawnedTrafficVehicles)
            {
                if (vehicle != null)
                    vehicle.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Repairs the player's vehicle: full health and the damage undone.
        /// </summary>
        public static void RepairVehicle(CCDS_Player player)
        {
            if (player == null)
                return;

            player.health = 100f;

            if (player.CarController != null && player.CarController.Damage != null)
                player.CarController.Damage.repairNow = true;
        }

        /// <summary>
        /// Puts a GameObject (and, when asked, its children) on the named layer.
        /// </summary>
        public static void EnsureLayer(GameObject target, string layerName, bool includeChildren)
        {
            int layer = LayerMask.NameToLayer(layerName);

            if (layer < 0)
            {
                DebugLogWarning("Layer \"" + layerName + "\" doesn't exist! Add it in the project's layer settings.");
                return;
            }

            if (!includeChildren)
            {
                target.layer = layer;
                return;
            }

            foreach (Transform child in target.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = layer;
        }
    }
}
