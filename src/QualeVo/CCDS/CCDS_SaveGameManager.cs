/*
 * Keeps one save record for the game in the static saveData, reads and writes it as indented JSON
 * under Application.persistentDataPath, and pushes its settings into audio, quality, URP, camera
 * and traffic systems. Awake on the first component loads the file, sets the initialized flag,
 * applies settings and starts the auto-save coroutine, while any later copy destroys itself. Other
 * code changes the data through the static helpers or UpdateSaveData and then calls MarkDirty. The
 * dirty flag is what lets Save, the coroutine and the pause, focus, disable and destroy handlers
 * decide whether a write is needed. Save and Load share one lock, and a .backup copy of the
 * previous file is the fallback when the main file cannot be read or parsed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using System.IO;
using System.Reflection;


namespace QualeVo.CCDS
{
    /// Save-game manager: Singleton instance + static data. Handles save data lifecycle.
    /// CCDS_SaveGameManager.saveData (static) = CCDS_SaveGameManager.Instance.LoadedData (Instance).
    [AddComponentMenu("ValvoLor Games/CCDS/Managers/CCDS Save Game Manager")]
    public class CCDS_SaveGameManager : ACCDS_Manager
    {
        /// <summary>
        /// Singleton instance of the class.
        /// Ensures that there is only one instance of the class allowed; if a second instance is found, it will be destroyed.
        /// </summary>
        private static CCDS_SaveGameManager instance;

        /// <summary>
        /// Gets the singleton instance of the SaveGameManager.
        /// Ensures only one instance exists throughout the game session.
        /// </summary>
        public static CCDS_SaveGameManager Instance
        {
            get
            {
                // Lazily resolves the singleton by searching the scene when Awake has not yet set
                // it; it returns null when no component exists at all, which is why Save checks it
                // before reading createBackup.
                if (instance == null)
                {
                    instance = FindAnyObjectByType<CCDS_SaveGameManager>();
                }
                return instance;
            }
        }
        /// <summary>
        /// Returns whether the manager has been initialized and is ready for use.
        /// </summary>
        public static bool IsInitialized => isInitialized;

        /// <summary>
        /// Returns the loaded save data instance.
        /// </summary>
        public CCDS_SaveData LoadedData => saveData;
        /// <summary>
        /// Static save data instance for simple access, mirroring <see cref="Instance"/>.
        /// </summary>
        public static CCDS_SaveData saveData = new();

        /// <summary>
        /// Whether the save data has been initialized and is safe to access.
        /// </summary>
        private static bool isInitialized = false;

        // Auto save
        /// <summary>
        /// When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.
        /// </summary>
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        /// <summary>
        /// Auto save interval in seconds. Set to 0 to disable auto save.
        /// </summary>
        [Tooltip("Auto save interval in seconds. Set to 0 to disable auto save.")]
        [Range(0, 300)]
        public float autoSaveInterval = 30f;
        /// <summary>
        /// Create backup file before saving new data.
        /// </summary>
        [Tooltip("Create backup file before saving new data.")]
        public bool createBackup = true;

        /// <summary>
        /// Handle of the running auto-save loop, kept so OnDisable and OnDestroy can stop it; it
        /// stays null when the interval was 0 at Awake.
        /// </summary>
        private Coroutine autoSaveCoroutine;

        /// <summary>
        /// Base file name; the backup path is always the resolved save path with ".backup"
        /// appended.
        /// </summary>
        private const string saveFileName = "CCDS_SaveData.json";
        /// <summary>
        /// Resolved on every access, so Save, Load, Delete and the backup helpers all follow the
        /// current setting. Example: with useProcessIdForSaveFile on and process ID 1234 the name
        /// becomes CCDS_SaveData_1234.json; with it off, or with no settings asset, it is
        /// CCDS_SaveData.json. Because the backup name is derived from this path, each process also
        /// gets its own backup.
        /// </summary>
        private static string SaveFilePath
        {
            get
            {
                // Re-read the flag from settings at call-time so that toggling it
                // immediately affects all subsequent Save()/Load() calls.
                if (CCDS_Settings.Instance != null && CCDS_Settings.Instance.useProcessIdForSaveFile)
                {
                    // Appends the OS process ID so every running instance writes its own .json file
                    // and cannot clobber another.
                    int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                    string uniqueFileName = Path.GetFileNameWithoutExtension(saveFileName)
                        + "_" + pid + Path.GetExtension(saveFileName);
                    return Path.Combine(Application.persistentDataPath, uniqueFileName);
                }

                // Default: single shared file for normal single-instance play.
                return Path.Combine(Application.persistentDataPath, saveFileName);
            }

        }

        /// <summary>
        /// Static lock shared by Save, Load and the data helpers below. Load calls Save(true) while
        /// already holding it, which works because a C# lock can be re-entered by the thread that
        /// owns it.
        /// </summary>
        private static readonly object saveLock = new();
        /// <summary>
        /// Raised by MarkDirty and cleared only after a successful write or when the hash shows
        /// nothing changed; a non-forced Save returns early while it is false.
        /// </summary>
        private static bool isDirty = false;
        /// <summary>
        /// Hash of the JSON last written, timestamp included; it is 0 until the first write in this
        /// session, so the first non-forced save after launch normally reaches the disk.
        /// </summary>
        private static int lastSavedDataHash = 0;

        private void Awake()
        {
            // The first component becomes the singleton and survives scene loads.
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (instance != this)
            {
                // A duplicate returns before Load, so a copy placed in a later scene never reloads
                // the file or reapplies settings over the live data.
                Destroy(gameObject);
                return;
            }

            // Load runs before ApplyLoadedSettings so the applied values come from the file rather
            // than from the field initializer. Awake does not test isInitialized, so a component
            // that appears after EnsureInitialized has already run loads the file a second time.
            Load();
            isInitialized = true;

            // Wire all loaded settings (volume, shadows, RCCP camera, traffic density) exactly once at Awake.
            ApplyLoadedSettings();

            // With an interval of 0 no coroutine is started, but OnDisable and OnDestroy still
            // write pending changes.
            if (autoSaveInterval > 0)
            {
                autoSaveCoroutine = StartCoroutine(AutoSaveRoutine());
            }
        }

        /// <summary>
        /// Unity calls OnEnable right after Awake, and Destroy is deferred, so a duplicate that was
        /// just destroyed still reaches this method; the guard keeps it from adding handlers.
        /// </summary>
        private void OnEnable()
        {
            // Only subscribe if this is the singleton instance
            if (instance != null && instance != this)
                return;

            // Money and vehicle events only mark the data dirty; the spawner event applies the
            // traffic cap to spawners created after ApplyLoadedSettings ran.
            CCDS_Events.OnMoneyChanged += OnMoneyChanged;
            CCDS_Events.OnVehicleChangedMM += OnVehicleChanged;
            RTC_TrafficSpawner.OnSpawnerSpawned += OnTrafficSpawnerSpawned;
        }

        private void OnDisable()
        {
            // Only unsubscribe if this is the singleton instance
            if (instance != this)
                return;

            CCDS_Events.OnMoneyChanged -= OnMoneyChanged;
            CCDS_Events.OnVehicleChangedMM -= OnVehicleChanged;
            RTC_TrafficSpawner.OnSpawnerSpawned -= OnTrafficSpawnerSpawned;

            // The loop is stopped before the final save so it cannot fire again on a disabled
            // component.
            if (autoSaveCoroutine != null)
            {
                StopCoroutine(autoSaveCoroutine);
                autoSaveCoroutine = null;
            }

            // Save any unsaved data
            if (isDirty && saveData is { firstGameplay: false })
            {
                // Pending changes are written only once firstGameplay is false; during the first
                // session changes stay in memory.
                Save();
            }
        }

        /// <summary>
        /// Static initializer to ensure SaveGameManager is initialized
        /// </summary>
        public static void EnsureInitialized()
        {
            // Lets static callers use saveData before any component has run Awake.
            if (isInitialized) return;

            if (instance == null)
            {
                instance = FindAnyObjectByType<CCDS_SaveGameManager>();
            }

            // With a component present this loads and applies settings the way Awake does, but it
            // neither starts auto save nor subscribes to events; those still come from the
            // component's own Awake and OnEnable.
            if (instance != null && !isInitialized)
            {
                Load();
                isInitialized = true;
                instance.ApplyLoadedSettings();
            }
            else if (!isInitialized)
            {
                // Without any component the data is still loaded, or defaulted and written, but no
                // settings are applied to audio, quality or cameras.
                CCDS.DebugLog("CCDS Save Manager: No instance found, initializing with default data.");
                Load();
                isInitialized = true;
            }
        }

        /// <summary>
        /// Only raises the flag; the write happens at the next Save from auto save, pause, focus
        /// loss, disable, destroy or an explicit call.
        /// </summary>
        public static void MarkDirty()
        {
            isDirty = true;
        }

        /// <summary>
        /// Normal save: writes only when the data is dirty and its JSON differs from the last
        /// write.
        /// </summary>
        public static void Save()
        {
            Save(false);
        }

        /// <summary>
        /// Passing true skips both the dirty check and the hash check, which Load needs when it
        /// writes defaults while the flag is still false.
        /// </summary>
        public static void Save(bool force)
        {
            lock (saveLock)
            {
                // Serializing null is avoided by starting from an empty record.
                if (saveData == null)
                {
                    saveData = new CCDS_SaveData();
                    CCDS.DebugLogWarning("CCDS Save Manager: Save data was null, creating new save data.");
                }

                if (!force && !isDirty)
                {
                    CCDS.DebugLog("CCDS Save Manager: No changes to save, skipping.");
                    return;
                }

                string json = JsonUtility.ToJson(saveData, true);
                int currentHash = json.GetHashCode();

                // This JSON is taken before the timestamp is refreshed. If nothing changed since
                // the last write, it still carries that write's lastSaveTime and version, so it
                // hashes the same as lastSavedDataHash and the flag is cleared without touching
                // the disk.
                if (!force && currentHash == lastSavedDataHash)
                {
                    CCDS.DebugLog("CCDS Save Manager: Data hash unchanged, skipping save.");
                    isDirty = false;
                    return;
                }

                try
                {
                    // JsonUtility yields "{}" when no fields serialize; writing that would replace
                    // a real save with an empty object.
                    if (string.IsNullOrEmpty(json) || json == "{}")
                    {
                        CCDS.DebugLogError("CCDS Save Manager: Generated JSON is empty or invalid, aborting save!");
                        return;
                    }

                    // Stamps the time and version, then serializes again so both the file and the
                    // stored hash include them.
                    saveData.lastSaveTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    saveData.version = CURRENT_SAVE_VERSION;

                    json = JsonUtility.ToJson(saveData, true);
                    currentHash = json.GetHashCode();

                    // The backup runs before the write, so .backup holds the previous file, not
                    // the one being written.
                    if (Instance != null && Instance.createBackup)
                    {
                        CreateBackup();
                    }

                    File.WriteAllText(SaveFilePath, json);

                    // The hash and flag are updated only after the write succeeds; on an exception
                    // both keep their old values, so the next non-forced save tries again.
                    lastSavedDataHash = currentHash;
                    isDirty = false;

                    CCDS.DebugLog("CCDS Save Manager: Game saved successfully to " + SaveFilePath);
                }
                catch (System.Exception e)
                {
                    CCDS.DebugLogError("CCDS Save Manager: Failed to save game data: " + e.Message);

                    // This branch only logs; neither the backup nor the in-memory data is touched
                    // here.
                    if (File.Exists(SaveFilePath + ".backup"))
                    {
                        CCDS.DebugLogWarning("CCDS Save Manager: Attempting to restore from backup due to save failure.");
                    }
                }
            }
        }

        public static void Load()
        {
            lock (saveLock)
            {
                // Load reuses the existing record object so SetDefaultValues has something to fill
                // when the file is missing.
                if (saveData == null)
                {
                    saveData = new CCDS_SaveData();
                }

                string filePath = SaveFilePath;

                if (!File.Exists(filePath))
                {
                    CCDS.DebugLog("CCDS Save Manager: No save file found, using default data.");
                    // Missing file: defaults are written straight away with a forced save, so the
                    // file exists from the first launch on.
                    SetDefaultValues();
                    Save(true);
                    return;
                }

                try
                {
                    string json = File.ReadAllText(filePath);

                    if (!string.IsNullOrEmpty(json))
                    {
                        // A cheap substring test rejects files missing any of the three key names
                        // before deserialization is attempted.
                        if (!ValidateJsonStructure(json))
                        {
                            CCDS.DebugLogWarning("CCDS Save Manager: Save file appears corrupted (missing required fields), attempting backup.");
                            // Each failure path tries the backup first; only when the backup is
                            // missing, empty or unreadable are defaults built and force-written
                            // over the bad file.
                            if (!LoadBackup())
                            {
                                SetDefaultValues();
                                Save(true);
                            }
                            return;
                        }

                        CCDS_SaveData loaded = JsonUtility.FromJson<CCDS_SaveData>(json);

                        if (loaded == null)
                        {
                            CCDS.DebugLogError("CCDS Save Manager: Failed to deserialize save data, attempting backup.");
                            if (!LoadBackup())
                            {
                                SetDefaultValues();
                                Save(true);
                            }
                            return;
                        }

                        // Lists are repaired and the version migrated on the loaded object before
                        // it replaces saveData, so other code never sees a half-prepared record.
                        ValidateAndInitializeLists(loaded);
                        MigrateDataIfNeeded(loaded);

                        saveData = loaded;
                        CCDS.DebugLog("CCDS Save Manager: Game loaded successfully from " + filePath);
                    }
                    else
                    {
                        // An empty file is treated as new-player data rather than as corruption,
                        // so the backup is not consulted.
                        CCDS.DebugLogWarning("CCDS Save Manager: Save file is empty, using default data.");
                        SetDefaultValues();
                        Save();
                    }
                }
                catch (System.Exception e)
                {
                    // Exceptions from reading or parsing end here and fall back to the backup,
                    // then to defaults.
                    CCDS.DebugLogError("CCDS Save Manager: Failed to load game data: " + e.Message);

                    if (LoadBackup())
                    {
                        CCDS.DebugLog("CCDS Save Manager: Loaded from backup file.");
                    }
                    else
                    {
                        SetDefaultValues();
                        Save();
                    }
                }
            }
        }

        public static void Delete()
        {
            string filePath = SaveFilePath;

            // Delete the CCDS save file
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);

                    // Delete backup file if exists
                    string backupPath = filePath + ".backup";
                    // The backup is only removed inside the branch where the main file existed.
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }

                    CCDS.DebugLog("CCDS Save Manager: Save file deleted successfully.");
                }
                catch (System.Exception e)
                {
                    CCDS.DebugLogError("CCDS Save Manager: Failed to delete save file: " + e.Message);
                }
            }

            // === ALSO DELETE CCDS AND RCCP PLAYERPREFS ===
            DeleteCCDSPlayerPrefs();

            // Fresh defaults, including a new random player name, exist only in memory; no Save is
            // called, so the file stays absent until a later save or the next Load, which writes
            // defaults for a missing file.
            saveData = new CCDS_SaveData();
            SetDefaultValues();
        }

        /// <summary>
        /// Removes a fixed set of CCDS settings keys, the per-vehicle keys and two RCCP keys, then
        /// flushes PlayerPrefs to disk once at the end.
        /// </summary>
        private static void DeleteCCDSPlayerPrefs()
        {
            string[] ccdsKeys = new string[]
            {
                "CCDS_QualityLevel",
                "CCDS_AudioVolume",
                "CCDS_MusicVolume",
                "CCDS_Shadows",
                "CCDS_ImageEffects",
                "CCDS_Language"
            };

            foreach (string key in ccdsKeys)
            {
                if (PlayerPrefs.HasKey(key))
                {
                    PlayerPrefs.DeleteKey(key);
                }
            }

            // Per-vehicle keys are cleared between the two fixed key lists; their names depend on
            // the vehicle list asset.
            DeleteRCCPCustomizationData();

            string[] rccpKeys = new string[]
            {
                "rebinds",
                "SelectedRCCPVehicle"
            };

            foreach (string key in rccpKeys)
            {
                if (PlayerPrefs.HasKey(key))
                {
                    PlayerPrefs.DeleteKey(key);
                }
            }

            // One flush covers every deletion above.
            PlayerPrefs.Save();
            CCDS.DebugLog("CCDS Save Manager: CCDS and RCCP PlayerPrefs cleared.");
        }

        /// <summary>
        /// Each vehicle prefab's transform name is used as a key, together with that name plus
        /// "_DamageData". Null entries and entries without a prefab are skipped, and nothing is
        /// removed if the CCDS_PlayerVehicles asset or its list is missing.
        /// </summary>
        private static void DeleteRCCPCustomizationData()
        {
            if (CCDS_PlayerVehicles.Instance == null || CCDS_PlayerVehicles.Instance.playerVehicles == null)
                return;

            foreach (var playerVehicle in CCDS_PlayerVehicles.Instance.playerVehicles)
            {
                if (playerVehicle == null || playerVehicle.vehicle == null)
                    continue;

                string vehicleName = playerVehicle.vehicle.transform.name;

                if (PlayerPrefs.HasKey(vehicleName))
                {
                    PlayerPrefs.DeleteKey(vehicleName);
                }

                string damageKey = vehicleName + "_DamageData";
                if (PlayerPrefs.HasKey(damageKey))
                {
                    PlayerPrefs.DeleteKey(damageKey);
                }
            }
        }

        /// <summary>
        /// Copies the current main file over any older backup. On the very first write there is no
        /// main file yet, so no backup is made; a copy failure is logged and the save continues.
        /// </summary>
        private static void CreateBackup()
        {
            string filePath = SaveFilePath;
            string backupPath = filePath + ".backup";

            if (File.Exists(filePath))
            {
                try
                {
                    File.Copy(filePath, backupPath, true);
                    CCDS.DebugLog("CCDS Save Manager: Backup created.");
                }
                catch (System.Exception e)
                {
                    CCDS.DebugLogWarning("CCDS Save Manager: Failed to create backup: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns true for any non-empty backup text that deserializes without throwing, assigning
        /// it straight to saveData; this path does not call ValidateAndInitializeLists or
        /// MigrateDataIfNeeded. A missing, empty or unreadable backup returns false so the caller
        /// falls back to defaults.
        /// </summary>
        private static bool LoadBackup()
        {
            string backupPath = SaveFilePath + ".backup";
            if (File.Exists(backupPath))
            {
                try
                {
                    string json = File.ReadAllText(backupPath);
                    if (!string.IsNullOrEmpty(json))
                    {
                        saveData = JsonUtility.FromJson<CCDS_SaveData>(json);
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Overwrites fields on the existing record; fields it does not set, such as ownedWheels,
        /// missionRecords and the purchase lists, keep whatever values they already had.
        /// </summary>
        private static void SetDefaultValues()
        {
            if (saveData == null)
            {
                saveData = new CCDS_SaveData();
            }

            if (CCDS_Settings.Instance != null)
            {
                // Random.Range with int arguments excludes the upper bound, so the suffix runs
                // from 000 to 998; for example a roll of 7 gives the default name followed by
                // "007".
                saveData.playerName = CCDS_Settings.Instance.defaultPlayerName + " " + UnityEngine.Random.Range(0, 999).ToString("000");
                saveData.playerMoney = CCDS_Settings.Instance.defaultMoney;
                saveData.selectedVehicle = CCDS_Settings.Instance.defaultSelectedVehicleIndex;
                saveData.selectedScene = CCDS_Settings.Instance.defaultSelectedSceneIndex;
                saveData.audioVolume = CCDS_Settings.Instance.defaultAudioVolume;
                saveData.musicVolume = CCDS_Settings.Instance.defaultMusicVolume;
                saveData.firstGameplay = true;
                saveData.imageEffects = CCDS_Settings.Instance.defaultImageEffects;
                saveData.shadows = CCDS_Settings.Instance.defaultShadows;
                saveData.drawDistance = CCDS_Settings.Instance.defaultDrawDistance;
                saveData.shadowResolution = CCDS_Settings.Instance.defaultShadowResolution;
                saveData.maxRealtimeLights = CCDS_Settings.Instance.defaultMaxRealtimeLights;
                saveData.antialiasingMode = CCDS_Settings.Instance.defaultAntialiasingMode;
                saveData.softShadows = CCDS_Settings.Instance.defaultSoftShadows;
                saveData.autoHandbrakeEnabled = CCDS_Settings.Instance.defaultAutoHandbrakeEnabled;
                saveData.trafficDensity = CCDS_Settings.Instance.defaultTrafficDensity;
                saveData.multiplayerLevel = CCDS_Settings.Instance.defaultMultiplayerLevel;

                if (saveData.ownedVehicles == null) saveData.ownedVehicles = new List<int>();
                // Makes sure the starting vehicle is owned without adding it twice.
                if (!saveData.ownedVehicles.Contains(saveData.selectedVehicle))
                {
                    saveData.ownedVehicles.Add(saveData.selectedVehicle);
                }

                CCDS.DebugLog("CCDS Save Manager: Default values set. Player name: " + saveData.playerName +
                             ", Money: $" + saveData.playerMoney);
            }
            else
            {
                // Used when no settings asset is found, so a new save still has a usable starting
                // state.
                CCDS.DebugLogWarning("CCDS Save Manager: Settings not available, using fallback defaults.");
                saveData.playerName = "Player " + UnityEngine.Random.Range(0, 999).ToString("000");
                saveData.playerMoney = 10000;
                saveData.selectedVehicle = 0;
                saveData.selectedScene = 1;
                saveData.audioVolume = 1f;
                saveData.musicVolume = 0.65f;
                saveData.firstGameplay = true;
                saveData.imageEffects = false;
                saveData.shadows = false;
                saveData.drawDistance = 1000f;
                saveData.shadowResolution = 2;
                saveData.maxRealtimeLights = 4;
                saveData.antialiasingMode = 0;
                saveData.softShadows = true;
                saveData.autoHandbrakeEnabled = false;
                saveData.trafficDensity = 1f;
                saveData.multiplayerLevel = 1;

                if (saveData.ownedVehicles == null) saveData.ownedVehicles = new List<int>();
                if (!saveData.ownedVehicles.Contains(0))
                {
                    saveData.ownedVehicles.Add(0);
                }
            }
        }

        /// <summary>
        /// Runs from Awake and EnsureInitialized only. Scene objects that load later are not
        /// updated by it, except traffic spawners, which receive the same cap through
        /// OnTrafficSpawnerSpawned.
        /// </summary>
        private void ApplyLoadedSettings()
        {
            if (saveData == null)
            {
                CCDS.DebugLogWarning("CCDS Save Manager: ApplyLoadedSettings called but saveData is null!");
                return;
            }

            // AudioListener.volume is global, so this sets overall game volume rather than one
            // source.
            AudioListener.volume = saveData.audioVolume;

            if (saveData.shadows)
            {
                QualitySettings.shadows = ShadowQuality.All;
            }
            else
            {
                QualitySettings.shadows = ShadowQuality.Disable;
            }

            RTC_SceneManager sceneManager = RTC_Singleton<RTC_SceneManager>.Instance;
            if (sceneManager != null && sceneManager.spawner != null)
            {
                // The cap is round(26 × trafficDensity) clamped to 18–50. Density 1 gives 26 and
                // 1.5 gives 39, while 0.5 gives 13, raised to 18, and 2 gives 52, lowered to 50.
                int baseTrafficCount = 26;
                int minTraffic = 18;
                int maxTraffic = 50;

                int trafficCount = Mathf.RoundToInt(baseTrafficCount * saveData.trafficDensity);
                trafficCount = Mathf.Clamp(trafficCount, minTraffic, maxTraffic);

                sceneManager.spawner.maximumActiveVehicles = trafficCount;
                CCDS.DebugLog("CCDS Save Manager: Traffic density applied: " +
                              (int)(saveData.trafficDensity * 100) + "% (" + trafficCount + " vehicles)");
            }

            // URP asset values are set through reflection by property name; a property not found
            // on the asset type is skipped, and the whole block is skipped when the active
            // pipeline is not URP.
            UniversalRenderPipelineAsset renderPipelineAsset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (renderPipelineAsset != null)
            {
                System.Type assetType = renderPipelineAsset.GetType();

                UnityEngine.Rendering.Universal.ShadowResolution mainLightShadowResolution;
                // Index 0–3 maps to 256, 512, 1024 and 2048; any other value falls back to 1024.
                switch (saveData.shadowResolution)
                {
                    case 0:
                        mainLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._256;
                        break;
                    case 1:
                        mainLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._512;
                        break;
                    case 2:
                        mainLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._1024;
                        break;
                    case 3:
                        mainLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._2048;
                        break;
                    default:
                        mainLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._1024;
                        break;
                }

                PropertyInfo mainLightShadowmapResolutionProp = assetType.GetProperty("mainLightShadowmapResolution");
                if (mainLightShadowmapResolutionProp != null)
                {
                    mainLightShadowmapResolutionProp.SetValue(renderPipelineAsset, mainLightShadowResolution);
                }

                PropertyInfo additionalLightsModeProp = assetType.GetProperty("additionalLightsRenderingMode");
                if (additionalLightsModeProp != null)
                {
                    // A count of 0 turns additional lights off entirely; any other count uses
                    // per-pixel lights and is also written as the maximum count below.
                    if (saveData.maxRealtimeLights == 0)
                    {
                        additionalLightsModeProp.SetValue(renderPipelineAsset, LightRenderingMode.Disabled);
                    }
                    else
                    {
                        additionalLightsModeProp.SetValue(renderPipelineAsset, LightRenderingMode.PerPixel);
                    }
                }

                PropertyInfo maxAdditionalLightsProp = assetType.GetProperty("maxAdditionalLightsCount");
                if (maxAdditionalLightsProp != null)
                {
                    maxAdditionalLightsProp.SetValue(renderPipelineAsset, saveData.maxRealtimeLights);
                }

                PropertyInfo softShadowsProp = assetType.GetProperty("softShadowsSupported");
                if (softShadowsProp != null)
                {
                    softShadowsProp.SetValue(renderPipelineAsset, saveData.softShadows);
                }
            }

            // antialiasingMode is a per-camera URP setting (UniversalAdditionalCameraData.antialiasing)
            UniversalAdditionalCameraData[] cameraDataArray = Object.FindObjectsByType<UniversalAdditionalCameraData>(FindObjectsInactive.Include);
            // Index 0 means none, 1 FXAA and 2 SMAA; any other value turns antialiasing off.
            AntialiasingMode antialiasingMode;
            switch (saveData.antialiasingMode)
            {
                case 0: antialiasingMode = AntialiasingMode.None; break;
                case 1: antialiasingMode = AntialiasingMode.FastApproximateAntialiasing; break;
                case 2: antialiasingMode = AntialiasingMode.SubpixelMorphologicalAntiAliasing; break;
                default: antialiasingMode = AntialiasingMode.None; break;
            }
            // FindObjectsInactive.Include also reaches disabled cameras, so they pick up the
            // setting when they are enabled later.
            foreach (UniversalAdditionalCameraData cameraData in cameraDataArray)
            {
                cameraData.antialiasing = antialiasingMode;
            }

            // imageEffects: enable/disable post-process Volume components on all cameras
            foreach (UniversalAdditionalCameraData cameraData in cameraDataArray)
            {
                // Only a Volume on the same GameObject as a camera's URP data is toggled; volumes
                // on other objects keep their state.
                if (cameraData.TryGetComponent<UnityEngine.Rendering.Volume>(out UnityEngine.Rendering.Volume vol))
                {
                    vol.enabled = saveData.imageEffects;
                }
            }

            // Draw distance goes to the first Camera under the RCCP camera of an active
            // CCDS_Camera; if none is found, the far clip plane is left unchanged.
            CCDS_Camera ccdsCamera = Object.FindAnyObjectByType<CCDS_Camera>(FindObjectsInactive.Exclude);
            if (ccdsCamera != null && ccdsCamera.RCCPCamera != null)
            {
                Camera cam = ccdsCamera.RCCPCamera.GetComponentInChildren<Camera>();
                if (cam != null)
                {
                    cam.farClipPlane = saveData.drawDistance;
                }
            }

            CCDS.DebugLog("CCDS Save Manager: Settings applied from save data.");
        }
        /// <summary>
        /// Checks if this is the player's first time playing.
        /// </summary>
        /// <returns>True if firstGameplay is true, indicating the player is new.</returns>
        public static bool IsFirstGameplay()
        {
            // Missing data counts as a first-time player, so callers fall into the new-player
            // flow.
            if (saveData == null)
            {
                return true;
            }

            return saveData.firstGameplay;
        }
        /// <summary>
        /// Gets a string representation of the current save data for debugging.
        /// </summary>
        /// <returns>Formatted string containing save data information.</returns>
        public static string GetSaveDataInfo()
        {
            if (saveData == null)
            {
                return "No save data loaded";
            }

            // Reads ownedVehicles.Count directly, relying on Load and SetDefaultValues to have
            // created that list.
            string info = "Save Data Info:\n";
            info += "Player: " + saveData.playerName + "\n";
            info += "Money: $" + saveData.playerMoney + "\n";
            info += "Vehicle: " + saveData.selectedVehicle + "\n";
            info += "Owned Vehicles: " + saveData.ownedVehicles.Count + "\n";
            info += "First Gameplay: " + saveData.firstGameplay + "\n";
            info += "Network Stats - Wins: " + saveData.multiplayerWins + ", Losses: " + saveData.multiplayerLosses;

            return info;
        }

        #region Auto Save Lifecycle

        /// <summary>
        /// Called when the player's money changes. Marks save data dirty.
        /// </summary>
        private void OnMoneyChanged()
        {
            if (saveData == null)
            {
                CCDS.DebugLogWarning("CCDS Save Manager: OnMoneyChanged called but saveData is null!");
                return;
            }

            // Events that arrive before Load has finished are ignored instead of marking data that
            // is about to be replaced.
            if (!isInitialized)
            {
                CCDS.DebugLogWarning("CCDS Save Manager: OnMoneyChanged called before initialization!");
                return;
            }

            // Only the flag is set; the money value itself lives in saveData and is changed
            // elsewhere.
            MarkDirty();
        }

        /// <summary>
        /// Called when vehicle changes. Marks save data dirty.
        /// </summary>
        private void OnVehicleChanged()
        {
            if (saveData == null)
            {
                CCDS.DebugLogWarning("CCDS Save Manager: OnVehicleChanged called but saveData is null!");
                return;
            }

            if (!isInitialized)
            {
                CCDS.DebugLogWarning("CCDS Save Manager: OnVehicleChanged called before initialization!");
                return;
            }

            // Marks the current selection for the next save in the same way as a money change.
            MarkDirty();
        }

        /// <summary>
        /// Called when a traffic spawner is spawned. Applies traffic density setting.
        /// </summary>
        private void OnTrafficSpawnerSpawned(RTC_TrafficSpawner spawner)
        {
            // Applies the same formula as ApplyLoadedSettings, so spawners created after Awake
            // respect the saved density.
            if (saveData == null || spawner == null)
                return;

            int baseTrafficCount = 26;
            int minTraffic = 18;
            int maxTraffic = 50;

            // Worked example: density 0.8 gives 20.8, rounded to 21, which lies inside 18–50 and
            // is used unchanged.
            int trafficCount = Mathf.RoundToInt(baseTrafficCount * saveData.trafficDensity);
            trafficCount = Mathf.Clamp(trafficCount, minTraffic, maxTraffic);
            spawner.maximumActiveVehicles = trafficCount;

            CCDS.DebugLog("CCDS Save Manager: Traffic density applied to spawner: " +
                          (int)(saveData.trafficDensity * 100) + "% (" + trafficCount + " vehicles)");
        }

        /// <summary>
        /// Coroutine that periodically saves data if marked dirty.
        /// </summary>
        private System.Collections.IEnumerator AutoSaveRoutine()
        {
            // Runs for the component's lifetime and is stopped only by OnDisable or OnDestroy.
            while (true)
            {
                // autoSaveInterval is read at every wait, so an inspector change applies from the
                // next cycle.
                yield return new WaitForSeconds(autoSaveInterval);
                // Auto save stays off while firstGameplay is true, just like the disable and
                // destroy saves.
                if (isDirty && saveData is { firstGameplay: false })
                {
                    Save();
                    CCDS.DebugLog("CCDS Save Manager: Auto save performed.");
                }
            }
        }

        /// <summary>
        /// Records a multiplayer match result.
        /// </summary>
        /// <param name="won">True if the player won the match.</param>
        public static void RecordMatchResult(bool won)
        {
            // Counters change under the same lock Save uses, so a save never serializes a
            // half-updated result.
            lock (saveLock)
            {
                if (saveData == null)
                {
                    CCDS.DebugLogWarning("CCDS Save Manager: RecordMatchResult called but saveData is null!");
                    return;
                }

                if (won)
                {
                    saveData.multiplayerWins++;
                }
                else
                {
                    saveData.multiplayerLosses++;
                }
                // The total counts both outcomes, so it equals wins plus losses while this method
                // is the only writer.
                saveData.totalMultiplayerMatches++;

                MarkDirty();
            }
        }

        /// <summary>
        /// Gets the player's win rate percentage.
        /// </summary>
        /// <returns>Win rate as percentage (0-100).</returns>
        public static float GetWinRate()
        {
            lock (saveLock)
            {
                if (saveData == null)
                {
                    return 0f;
                }

                if (saveData.totalMultiplayerMatches == 0)
                    return 0f;

                // Example: 3 wins in 4 matches gives 3 / 4 × 100 = 75.
                return (float)saveData.multiplayerWins / saveData.totalMultiplayerMatches * 100f;
            }
        }

        /// <summary>
        /// Updates the last online time in save data.
        /// </summary>
        public static void UpdateLastOnlineTime()
        {
            lock (saveLock)
            {
                if (saveData == null)
                {
                    CCDS.DebugLogWarning("CCDS Save Manager: UpdateLastOnlineTime called but saveData is null!");
                    return;
                }

                // Uses the culture's default DateTime format, unlike the fixed pattern used for
                // lastSaveTime.
                saveData.lastOnlineTime = System.DateTime.Now.ToString();
                MarkDirty();
            }
        }

        /// <summary>
        /// Called when the object is destroyed. Cleans up event subscriptions and saves unsaved data.
        /// </summary>
        private void OnDestroy()
        {
            // Only clean up if this is the singleton instance
            if (instance != this)
                return;

            // Stopping the loop first keeps it from saving again during teardown.
            if (autoSaveCoroutine != null)
            {
                StopCoroutine(autoSaveCoroutine);
                autoSaveCoroutine = null;
            }

            // Save any unsaved data before destroying
            if (isDirty && saveData is { firstGameplay: false })
            {
                try
                {
                    // Forced, so the hash check cannot skip this final write; an exception is
                    // logged instead of interrupting destruction.
                    Save(true);
                }
                catch (System.Exception e)
                {
                    CCDS.DebugLogError("CCDS Save Manager: Failed to save on destroy: " + e.Message);
                }
            }

            // Only the money and vehicle handlers are removed here; Unity calls OnDisable on an
            // enabled component before OnDestroy, and that already removed all three.
            CCDS_Events.OnMoneyChanged -= OnMoneyChanged;
            CCDS_Events.OnVehicleChangedMM -= OnVehicleChanged;
        }

        #endregion

        #region Application Lifecycle Events

        /// <summary>
        /// Unscaled time of the last save triggered by pause or focus loss, shared by both handlers
        /// for the debounce.
        /// </summary>
        private float lastApplicationEventSaveTime = 0f;
        private const float APPLICATION_EVENT_SAVE_DEBOUNCE = 2f;
        /// <summary>
        /// Stamped into every written file and used by MigrateDataIfNeeded to judge older and newer
        /// saves.
        /// </summary>
        private const int CURRENT_SAVE_VERSION = 1;

        private void OnApplicationPause(bool pauseStatus)
        {
            // Pause does not test isDirty itself; the non-forced Save returns early when nothing
            // changed, but the debounce time is still updated.
            if (pauseStatus && saveData != null && !saveData.firstGameplay)
            {
                float currentTime = Time.unscaledTime;
                // Events within 2 seconds of the previous pause or focus save are ignored, so
                // losing focus and pausing together produces one write. Because the field starts
                // at 0, events in the first 2 unscaled seconds of the run are also ignored.
                if (currentTime - lastApplicationEventSaveTime >= APPLICATION_EVENT_SAVE_DEBOUNCE)
                {
                    Save();
                    lastApplicationEventSaveTime = currentTime;
                }
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Unlike pause, focus loss also requires the dirty flag before trying to save.
            if (!hasFocus && isDirty && saveData != null && !saveData.firstGameplay)
            {
                float currentTime = Time.unscaledTime;
                if (currentTime - lastApplicationEventSaveTime >= APPLICATION_EVENT_SAVE_DEBOUNCE)
                {
                    Save();
                    lastApplicationEventSaveTime = currentTime;
                }
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Only checks that the three key names appear somewhere in the text; it does not parse the
        /// JSON or check the values.
        /// </summary>
        private static bool ValidateJsonStructure(string json)
        {
            if (string.IsNullOrEmpty(json))
                return false;

            bool hasPlayerName = json.Contains("playerName");
            bool hasPlayerMoney = json.Contains("playerMoney");
            bool hasSelectedVehicle = json.Contains("selectedVehicle");

            return hasPlayerName && hasPlayerMoney && hasSelectedVehicle;
        }

        /// <summary>
        /// JsonUtility can leave list fields null, so each list is created empty to spare later
        /// code from null checks.
        /// </summary>
        private static void ValidateAndInitializeLists(CCDS_SaveData data)
        {
            if (data == null)
                return;

            if (data.ownedVehicles == null)
                data.ownedVehicles = new System.Collections.Generic.List<int>();

            if (data.ownedWheels == null)
                data.ownedWheels = new System.Collections.Generic.List<int>();

            if (data.missionRecords == null)
                data.missionRecords = new System.Collections.Generic.List<CCDS_SaveData.MissionRecord>();

            if (data.vehicleCustomizations == null)
                data.vehicleCustomizations = new System.Collections.Generic.List<CCDS_SaveData.VehicleCustomization>();

            if (data.purchasedItems == null)
                data.purchasedItems = new System.Collections.Generic.List<string>();

            if (data.purchasedUpgrades == null)
                data.purchasedUpgrades = new System.Collections.Generic.List<string>();

            if (data.completedTutorials == null)
                data.completedTutorials = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// Files written before version stamping read back with version 0, the int default.
        /// </summary>
        private static void MigrateDataIfNeeded(CCDS_SaveData data)
        {
            if (data == null)
                return;

            // Version 0 is the default before versioning was added (e.g., legacy/migrated save files).
            // Promote it to version 1 and persist so this runs only once per save.
            if (data.version == 0)
            {
                CCDS.DebugLog("CCDS Save Manager: Migrating save data from version 0 to version 1.");
                data.version = CURRENT_SAVE_VERSION; // was 0 — stamp it as current version
                // Marking dirty makes the next save write the promoted version, so this branch
                // runs once per save file.
                MarkDirty();
            }

            // After promotion, a version-0 file also ends here.
            if (data.version == CURRENT_SAVE_VERSION)
            {
                CCDS.DebugLog("CCDS Save Manager: Save data is current version (" + CURRENT_SAVE_VERSION + ").");
                return;
            }

            // A newer file is only warned about and still used; the next write stamps it with
            // CURRENT_SAVE_VERSION. Negative versions match no branch and pass silently.
            if (data.version > CURRENT_SAVE_VERSION)
            {
                CCDS.DebugLogWarning("CCDS Save Manager: Save data version (" + data.version +
                    ") is newer than current version (" + CURRENT_SAVE_VERSION + "). This may cause compatibility issues.");
            }
        }

        /// <summary>
        /// The JSON round trip gives a deep copy that shares no references with saveData; only
        /// fields JsonUtility serializes are carried over.
        /// </summary>
        public static CCDS_SaveData GetSaveDataCopy()
        {
            lock (saveLock)
            {
                if (saveData == null)
                {
                    return new CCDS_SaveData();
                }

                string json = JsonUtility.ToJson(saveData);
                return JsonUtility.FromJson<CCDS_SaveData>(json);
            }
        }

        /// <summary>
        /// The action runs while the lock is held, so other threads' Save, Load and helper calls
        /// wait until it returns; the data is always marked dirty afterwards, even if nothing
        /// changed.
        /// </summary>
        public static void UpdateSaveData(System.Action<CCDS_SaveData> updateAction)
        {
            lock (saveLock)
            {
                if (saveData == null)
                {
                    CCDS.DebugLogWarning("CCDS Save Manager: Cannot update null save data!");
                    return;
                }

                updateAction(saveData);
                MarkDirty();
            }
        }

        #endregion
    }
}
