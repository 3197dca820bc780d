/*
 * Holds one player profile as a plain serializable object: identity, money, unlocks, settings,
 * statistics, mission records, vehicle customizations, purchases and tutorial progress all live in
 * public fields that are written and read as a unit. The methods keep the list-backed parts
 * consistent. Mission records and vehicle customizations are updated in place when an entry with
 * the same key exists and appended otherwise. Purchase keys are never added twice, and the
 * multiplayer level is recomputed from XP whenever XP is added. Each method that reads or writes a
 * list first recreates it if it is null, so a profile whose list field was set to null stays
 * usable.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Serializable save data structure for CCDS player profile and settings.
    /// </summary>
    [System.Serializable]
    public class CCDS_SaveData
    {
        // Version for save compatibility checks
        [Tooltip("Schema version of this save file. Bumped whenever the save layout changes so old files can be migrated forward.")]
        public int version = 1;
        // Timestamp of last save
        [Tooltip("Timestamp (ISO 8601 string) of when this save file was last written. Set automatically by the save manager.")]
        public string lastSaveTime = "";

        // ========== Player Profile ==========
        [Tooltip("Player nickname shown in-game and over the network. Default comes from CCDS_Settings.defaultPlayerName when no save exists.")]
        public string playerName = "PlayerName";
        [Tooltip("Player's current money balance (in $). Default comes from CCDS_Settings.defaultMoney when no save exists.")]
        public int playerMoney = 0;
        /// <summary>
        /// selectedVehicle and ownedVehicles hold positions in a vehicle list rather than vehicle
        /// objects, so reordering that list changes which vehicle a stored profile refers to.
        /// </summary>
        [Tooltip("Index into CCDS_PlayerVehicles.playerVehicles for the vehicle the player has currently equipped.")]
        public int selectedVehicle = 0;
        /// <summary>
        /// The default of 1 selects build index 1 on a fresh profile, not build index 0.
        /// </summary>
        [Tooltip("Build index of the gameplay scene the player has selected from the menu. Used by CCDS.StartGameplayScene.")]
        public int selectedScene = 1;

        // ========== Unlocks & Items ==========
        [Tooltip("Indices into CCDS_PlayerVehicles.playerVehicles representing vehicles the player has unlocked / purchased.")]
        public List<int> ownedVehicles = new List<int>();
        /// <summary>
        /// No method in this class reads or adds to ownedVehicles or ownedWheels; callers manage
        /// their contents directly.
        /// </summary>
        [Tooltip("Indices into CCDS_ChangableWheels.wheels representing wheel sets the player has unlocked / purchased.")]
        public List<int> ownedWheels = new List<int>();

        // ========== Settings ==========
        [Tooltip("Master audio volume (0..1) applied to AudioListener. Default comes from CCDS_Settings.defaultAudioVolume.")]
        public float audioVolume = 1f;
        [Tooltip("Music volume (0..1) applied to the soundtrack AudioSource. Default comes from CCDS_Settings.defaultMusicVolume.")]
        public float musicVolume = 0.65f;
        [Tooltip("Camera far clip plane / draw distance (in metres). Default comes from CCDS_Settings.defaultDrawDistance.")]
        public float drawDistance = 1000f;
        [Tooltip("Shadow resolution level: 0=Low, 1=Medium, 2=High, 3=VeryHigh. Default comes from CCDS_Settings.defaultShadowResolution.")]
        public int shadowResolution = 2;
        [Tooltip("Whether real-time shadows are enabled. Default comes from CCDS_Settings.defaultShadows.")]
        public bool shadows = true;
        [Tooltip("Maximum number of additional real-time lights URP renders per frame. Default comes from CCDS_Settings.defaultMaxRealtimeLights.")]
        public int maxRealtimeLights = 4;
        [Tooltip("Whether soft (filtered) shadows are enabled. Default comes from CCDS_Settings.defaultSoftShadows.")]
        public bool softShadows = true;
        [Tooltip("Antialiasing mode: 0=None, 1=FXAA, 2=SMAA. Default comes from CCDS_Settings.defaultAntialiasingMode.")]
        public int antialiasingMode = 0;
        [Tooltip("Traffic density multiplier (0..2). 1.0 = 100% spawns. Default comes from CCDS_Settings.defaultTrafficDensity.")]
        public float trafficDensity = 1f;
        [Tooltip("Whether post-processing image effects are enabled in gameplay. Default comes from CCDS_Settings.defaultImageEffects.")]
        public bool imageEffects;
        [Tooltip("Whether the arcade auto-handbrake assist is enabled (engages handbrake when no gas/brake input). Default comes from CCDS_Settings.defaultAutoHandbrakeEnabled.")]
        public bool autoHandbrakeEnabled;

        // ========== First Time Experience ==========
        [Tooltip("True until the player has launched gameplay at least once. Used to gate first-time tutorials and onboarding.")]
        public bool firstGameplay = true;

        // ========== Multiplayer ==========
        [Tooltip("Player's multiplayer level, derived from XP. Default starting level comes from CCDS_Settings.defaultMultiplayerLevel.")]
        public int multiplayerLevel = 1;
        [Tooltip("Timestamp (ISO 8601 string) of the player's last successful Photon connection.")]
        public string lastOnlineTime = "";
        [Tooltip("Saved room name used for the 'quick join' shortcut in the multiplayer menu.")]
        public string favoriteRoomName = "";
        [Tooltip("Photon region code (e.g. 'eu', 'us') the player prefers to connect to. Empty = best ping.")]
        public string preferredRegion = "";

        // ========== Statistics ==========
        [Tooltip("Cumulative distance driven by the player across all sessions, in kilometres.")]
        public float totalDistanceDriven;
        [Tooltip("Cumulative play time across all sessions, in seconds.")]
        public float totalPlayTime;
        [Tooltip("Highest drift score the player has achieved in any single session.")]
        public float bestDriftScore;
        [Tooltip("Highest top-speed score the player has achieved in any single session.")]
        public float bestSpeedScore;
        [Tooltip("Highest stunt score the player has achieved in any single session.")]
        public float bestStuntScore;
        [Tooltip("Total number of missions the player has completed (across all mission types).")]
        public int totalMissionsCompleted;

        // ========== Multiplayer Stats ==========
        [Tooltip("Number of multiplayer matches the player has won.")]
        public int multiplayerWins;
        [Tooltip("Number of multiplayer matches the player has lost.")]
        public int multiplayerLosses;
        [Tooltip("Total number of multiplayer matches the player has finished (wins + losses + draws).")]
        public int totalMultiplayerMatches;
        [Tooltip("Total experience points earned across multiplayer matches. Drives multiplayerLevel via CalculateLevel().")]
        public int multiplayerXP;

        // ========== Settings ==========
        [Tooltip("If true, the menu starts in multiplayer mode by default; otherwise singleplayer is the default. Set by the menu toggle.")]
        public bool preferMultiplayer;

        // ========== Tracking ==========
        [Tooltip("Total number of collision events the player vehicle has experienced across all sessions.")]
        public int totalCollisions;
        [Tooltip("Total number of times the player has been busted by police across all sessions.")]
        public int totalPoliceBusts;
        [Tooltip("Total amount of money the player has paid in police fines across all sessions.")]
        public int totalFinesPaid;
        [Tooltip("Highest felony / wanted level the player has reached in any single session (0..100).")]
        public float highestFelonyLevel;
        [Tooltip("Number of missions completed without taking any damage.")]
        public int perfectMissions;

        // ========== Mission Records ==========
        [Tooltip("Per-mission progress records (best time, best score, completion flag). Maintained automatically by AddOrUpdateMissionRecord.")]
        public List<MissionRecord> missionRecords = new List<MissionRecord>();

        // ========== Vehicle Customizations ==========
        [Tooltip("Per-vehicle customization records. One entry per customized vehicle index. Maintained by SaveVehicleCustomization.")]
        public List<VehicleCustomization> vehicleCustomizations = new List<VehicleCustomization>();

        // ========== Purchases ==========
        [Tooltip("Save keys of cosmetic items the player has purchased. Used by CCDS.IsItemPurchased.")]
        public List<string> purchasedItems = new List<string>();
        [Tooltip("Save keys of performance upgrades the player has purchased. Includes per-vehicle keys for engine/handling/speed upgrades.")]
        public List<string> purchasedUpgrades = new List<string>();

        // ========== Tutorial ==========
        [Tooltip("IDs of tutorial steps the player has completed (or chose not to see again).")]
        public List<string> completedTutorials = new List<string>();
        [Tooltip("Master flag — when true, the tutorial system is disabled entirely for this profile.")]
        public bool tutorialsSkipped;

        /// <summary>
        /// Mission completion record for tracking progress.
        /// </summary>
        [System.Serializable]
        public class MissionRecord
        {
            [Tooltip("Identifier of the mission this record belongs to (used as the lookup key).")]
            public string missionName;
            [Tooltip("Fastest completion time the player has achieved on this mission, in seconds.")]
            public float bestTime;
            [Tooltip("Highest score the player has achieved on this mission.")]
            public int bestScore;
            [Tooltip("True once the player has completed this mission at least once.")]
            public bool completed;
        }

        /// <summary>
        /// Per-vehicle customization data.
        /// </summary>
        [System.Serializable]
        public class VehicleCustomization
        {
            [Tooltip("Index into CCDS_PlayerVehicles.playerVehicles this customization belongs to.")]
            public int vehicleIndex;
            [Tooltip("Serialized RCCP_Customizer data for this vehicle (paint, decals, wheels, etc.) stored as JSON.")]
            public string customizationData; // JSON string of the vehicle's customization
        }

        /// <summary>
        /// Field initializers run before this body, and each ??= keeps an existing list and creates
        /// one only where the field is null. All seven collections are non-null once construction
        /// finishes. The accessors below still re-check because the public fields can be set to
        /// null later.
        /// </summary>
        public CCDS_SaveData()
        {
            ownedVehicles ??= new List<int>();
            ownedWheels ??= new List<int>();
            missionRecords ??= new List<MissionRecord>();
            vehicleCustomizations ??= new List<VehicleCustomization>();
            purchasedItems ??= new List<string>();
            purchasedUpgrades ??= new List<string>();
            completedTutorials ??= new List<string>();
        }

        /// <summary>
        /// Add or update a mission record.
        /// </summary>
        public void AddOrUpdateMissionRecord(string missionName, float time, int score, bool completed)
        {
            // Validate input
            if (string.IsNullOrEmpty(missionName))
            {
                // GetMissionRecord returns null for a null or empty name, so such a record could
                // never be read back. The call is rejected with an error log and nothing is
                // stored.
                CCDS.DebugLogError("CCDS SaveData: Cannot add mission record with null or empty mission name!");
                return;
            }

            // Safety check
            if (missionRecords == null)
                missionRecords = new List<MissionRecord>();

            // Find returns the first record whose name matches by exact, case-sensitive string
            // equality, or null if none does.
            MissionRecord existing = missionRecords.Find(x => x.missionName == missionName);
            if (existing != null)
            {
                // A stored bestTime of 0 counts as no time yet and is replaced by whatever
                // arrives; otherwise only a smaller time wins. Example: stored 0 and new 42.5
                // gives 42.5; stored 40 and new 42.5 keeps 40. This runs whether or not the new
                // attempt was completed.
                if (time < existing.bestTime || existing.bestTime == 0)
                    existing.bestTime = time;
                // Score only rises: stored 800 and new 650 keeps 800.
                if (score > existing.bestScore)
                    existing.bestScore = score;
                // OR-assignment makes completion sticky, so a later attempt passing false cannot
                // clear an earlier true.
                existing.completed |= completed;
            }
            else
            {
                // First attempt under this name: every value is taken as given, including a time
                // of 0 or an incomplete run.
                missionRecords.Add(new MissionRecord
                {
                    missionName = missionName,
                    bestTime = time,
                    bestScore = score,
                    completed = completed
                });
            }
        }

        /// <summary>
        /// Get mission record by name.
        /// </summary>
        public MissionRecord GetMissionRecord(string missionName)
        {
            // Validate input
            if (string.IsNullOrEmpty(missionName))
                return null;

            // Safety check
            if (missionRecords == null)
                missionRecords = new List<MissionRecord>();

            // Returns the live record object, not a copy, so edits to it change the save data
            // directly; null when no record has this name.
            return missionRecords.Find(x => x.missionName == missionName);
        }

        /// <summary>
        /// Save vehicle customization data.
        /// </summary>
        public void SaveVehicleCustomization(int vehicleIndex, string customizationJson)
        {
            // Safety check
            if (vehicleCustomizations == null)
                vehicleCustomizations = new List<VehicleCustomization>();

            // Keyed on vehicleIndex. An existing entry is overwritten wholesale, so the newest
            // JSON replaces the previous customization rather than merging with it.
            VehicleCustomization existing = vehicleCustomizations.Find(x => x.vehicleIndex == vehicleIndex);
            if (existing != null)
            {
                existing.customizationData = customizationJson;
            }
            else
            {
                // Neither the index nor the JSON is checked, so a null or empty string is stored
                // as given.
                vehicleCustomizations.Add(new VehicleCustomization
                {
                    vehicleIndex = vehicleIndex,
                    customizationData = customizationJson
                });
            }
        }

        /// <summary>
        /// Get vehicle customization data.
        /// </summary>
        public string GetVehicleCustomization(int vehicleIndex)
        {
            // Safety check
            if (vehicleCustomizations == null)
                vehicleCustomizations = new List<VehicleCustomization>();

            VehicleCustomization custom = vehicleCustomizations.Find(x => x.vehicleIndex == vehicleIndex);
            // An empty string means the vehicle has no entry, so callers can test the result with
            // string.IsNullOrEmpty. A stored null is returned as null.
            return custom == null ? "" : custom.customizationData;
        }

        /// <summary>
        /// Calculate player level based on XP.
        /// </summary>
        public void CalculateLevel()
        {
            // Level up every 1000 XP
            multiplayerLevel = 1 + (multiplayerXP / 1000);
        }

        /// <summary>
        /// Add XP and potentially level up.
        /// </summary>
        public void AddXP(int amount)
        {
            // A negative amount lowers XP, and the recalculation can then lower the level as well.
            multiplayerXP += amount;
            // Recomputing here keeps multiplayerLevel in step with multiplayerXP; code that writes
            // multiplayerXP directly must call CalculateLevel itself. Integer division turns each
            // full 1000 XP into one level: 0 or 999 XP gives level 1, 1000 gives 2 and 2500 gives
            // 3.
            CalculateLevel();
        }

        /// <summary>
        /// Check if an item is purchased.
        /// </summary>
        public bool IsItemPurchased(string saveKey)
        {
            // Safety check
            if (purchasedItems == null)
                purchasedItems = new List<string>();

            // Exact, case-sensitive key match. Any key never passed to PurchaseItem returns false.
            return purchasedItems.Contains(saveKey);
        }

        /// <summary>
        /// Mark an item as purchased.
        /// </summary>
        public void PurchaseItem(string saveKey)
        {
            // Safety check
            if (purchasedItems == null)
                purchasedItems = new List<string>();

            // The Contains check stores each key at most once, so buying the same item twice
            // leaves the list unchanged. Both calls scan linearly, so cost grows with the number
            // of purchases.
            if (!purchasedItems.Contains(saveKey))
                purchasedItems.Add(saveKey);
        }

        /// <summary>
        /// Check if an upgrade is purchased.
        /// </summary>
        public bool IsUpgradePurchased(string saveKey)
        {
            // Safety check
            if (purchasedUpgrades == null)
                purchasedUpgrades = new List<string>();

            // Same lookup as IsItemPurchased but over the separate upgrades list, so an item key
            // and an upgrade key with identical text never match each other.
            return purchasedUpgrades.Contains(saveKey);
        }

        /// <summary>
        /// Mark an upgrade as purchased.
        /// </summary>
        public void PurchaseUpgrade(string saveKey)
        {
            // Safety check
            if (purchasedUpgrades == null)
                purchasedUpgrades = new List<string>();

            // Duplicate upgrade keys are ignored in the same way as duplicate item keys.
            if (!purchasedUpgrades.Contains(saveKey))
                purchasedUpgrades.Add(saveKey);
        }
    }
}
