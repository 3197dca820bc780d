using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Customization of a vehicle: finds its managers in its children (upgrades, decals, neon, siren,
/// spoiler, wheels), keeps the vehicle's loadout, and saves it as JSON in PlayerPrefs under the save
/// key after each change. On enable it loads the saved loadout and applies it. A save key is held by
/// one enabled customizer at a time; another customizer with the same key works unsaved (it neither
/// loads nor saves) until it is enabled again after the key was released.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Customizer : RCCP_Component {

    /// <summary>
    /// Everything a customization holds, saved as JSON.
    /// </summary>
    [Serializable]
    public class Loadout {

        /// <summary>
        /// Engine upgrade level, 0 to 5.
        /// </summary>
        public int engineLevel = 0;

        /// <summary>
        /// Handling upgrade level, 0 to 5.
        /// </summary>
        public int handlingLevel = 0;

        /// <summary>
        /// Brake upgrade level, 0 to 5.
        /// </summary>
        public int brakeLevel = 0;

        /// <summary>
        /// Speed upgrade level, 0 to 5.
        /// </summary>
        public int speedLevel = 0;

        /// <summary>
        /// Names of the decal materials by location (0 front, 1 back, 2 left, 3 right); "" for none.
        /// </summary>
        public string[] decals = new string[] { "", "", "", "" };

        /// <summary>
        /// Name of the neon material; "" for none.
        /// </summary>
        public string neon = "";

        /// <summary>
        /// Index of the siren; -1 for none.
        /// </summary>
        public int siren = -1;

        /// <summary>
        /// Index of the spoiler; -1 for none.
        /// </summary>
        public int spoiler = -1;

        /// <summary>
        /// Index of the wheel choice; -1 for the vehicle's own wheels.
        /// </summary>
        public int wheel = -1;

    }

    /// <summary>
    /// Key the customization is saved under in PlayerPrefs. When empty, the vehicle's name is used.
    /// </summary>
    [Tooltip("Key the customization is saved under in PlayerPrefs. When empty, the vehicle's name is used.")]
    public string saveFileName = "";

    /// <summary>
    /// The current customization. The managers change it; the customizer saves and loads it.
    /// </summary>
    [HideInInspector]
    public Loadout loadout = new Loadout();

    /// <summary>
    /// The customizer holding each save key.
    /// </summary>
    private static readonly Dictionary<string, RCCP_Customizer> keyHolders = new Dictionary<string, RCCP_Customizer>();

    private RCCP_VehicleUpgrade_UpgradeManager upgradeManager;
    private RCCP_VehicleUpgrade_DecalManager decalManager;
    private RCCP_VehicleUpgrade_NeonManager neonManager;
    private RCCP_VehicleUpgrade_SirenManager sirenManager;
    private RCCP_VehicleUpgrade_SpoilerManager spoilerManager;
    private RCCP_VehicleUpgrade_WheelManager wheelManager;

    /// <summary>
    /// The upgrade manager, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_UpgradeManager UpgradeManager { get { if (upgradeManager == null) upgradeManager = GetComponentInChildren<RCCP_VehicleUpgrade_UpgradeManager>(true); return upgradeManager; } }

    /// <summary>
    /// The decal manager, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_DecalManager DecalManager { get { if (decalManager == null) decalManager = GetComponentInChildren<RCCP_VehicleUpgrade_DecalManager>(true); return decalManager; } }

    /// <summary>
    /// The neon manager, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_NeonManager NeonManager { get { if (neonManager == null) neonManager = GetComponentInChildren<RCCP_VehicleUpgrade_NeonManager>(true); return neonManager; } }

    /// <summary>
    /// The siren manager, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_SirenManager SirenManager { get { if (sirenManager == null) sirenManager = GetComponentInChildren<RCCP_VehicleUpgrade_SirenManager>(true); return sirenManager; } }

    /// <summary>
    /// The spoiler manager, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_SpoilerManager SpoilerManager { get { if (spoilerManager == null) spoilerManager = GetComponentInChildren<RCCP_VehicleUpgrade_SpoilerManager>(true); return spoilerManager; } }

    /// <summary>
    /// The wheel manager, or null.
    /// </summary>
    public RCCP_VehicleUpgrade_WheelManager WheelManager { get { if (wheelManager == null) wheelManager = GetComponentInChildren<RCCP_VehicleUpgrade_WheelManager>(true); return wheelManager; } }

    /// <summary>
    /// The key the customization is saved under: <see cref="saveFileName"/>, else the vehicle's name
    /// without the "(Clone)" that spawning adds.
    /// </summary>
    private string SaveKey {

        get {

            if (!string.IsNullOrEmpty(saveFileName))
                return saveFileName;

            Transform vehicle = CarController != null ? CarController.transform : transform.root;

            return vehicle.name.Replace("(Clone)", "").Trim();

        }

    }

    /// <summary>
    /// Does this customizer hold its save key?
    /// </summary>
    private bool HoldsSaveKey {

        get {

            RCCP_Customizer holder;

            return keyHolders.TryGetValue(SaveKey, out holder) && holder == this;

        }

    }

    public override void OnEnable() {

        base.OnEnable();

        Load();
        Initialize();

    }

    public override void OnDisable() {

        base.OnDisable();

        ReleaseSaveKey();

    }

    /// <summary>
    /// Takes the save key when no other enabled customizer holds it, and reads the saved loadout. Without
    /// the key, or without a saved loadout, the loadout is the default one. Call <see cref="Initialize"/>
    /// to apply it.
    /// </summary>
    public void Load() {

        string key = SaveKey;
        RCCP_Customizer holder;

        if (!keyHolders.TryGetValue(key, out holder) || holder == null)
            keyHolders[key] = this;

        if (HoldsSaveKey && PlayerPrefs.HasKey(key))
            loadout = JsonUtility.FromJson<Loadout>(PlayerPrefs.GetString(key));
        else
            loadout = new Loadout();

    }

    /// <summary>
    /// Applies the loadout to the vehicle through every manager.
    /// </summary>
    public void Initialize() {

        if (UpgradeManager)
            UpgradeManager.Initialize();

        if (DecalManager)
            DecalManager.Initialize();

        if (NeonManager)
            NeonManager.Initialize();

        if (SirenManager)
            SirenManager.Initialize();

        if (SpoilerManager)
            SpoilerManager.Initialize();

        if (WheelManager)
            WheelManager.Initialize();

    }

    /// <summary>
    /// Saves the loadout under the save key, when this customizer holds it.
    /// </summary>
    public void Save() {

        if (!HoldsSaveKey)
            return;

        PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(loadout));

    }

    /// <summary>
    /// Lets go of the save key, so that another customizer with the same key (a new copy of this vehicle
    /// spawned before this one is destroyed) can load and save it. This one saves no more.
    /// </summary>
    public void ReleaseSaveKey() {

        if (HoldsSaveKey)
            keyHolders.Remove(SaveKey);

    }

    /// <summary>
    /// Resets all customization and upgrade levels to the defaults, applies them and deletes the saved
    /// loadout.
    /// </summary>
    public void Delete() {

        loadout = new Loadout();
        Initialize();

        if (HoldsSaveKey)
            PlayerPrefs.DeleteKey(SaveKey);

    }

}
