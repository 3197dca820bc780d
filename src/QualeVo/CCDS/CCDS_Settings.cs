/*
 * Keeps the game's tunable values in one ScriptableObject asset that the code reaches through the
 * static Instance property. Instance loads the asset from Resources on first use and caches it in
 * a static field. ResetStatics clears that field at subsystem registration, so the first access in
 * a new play session loads the asset again. The serialized fields are grouped by Inspector headers
 * into gameplay, debug, layers, multiplayer, prefabs and new-save defaults, and their initializers
 * apply only when the asset itself leaves them unset.
 */
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Settings asset of the game, loaded from Resources/CCDS_Settings. The values below are the defaults.
    /// </summary>
    public class CCDS_Settings : ScriptableObject
    {
        /// <summary>
        /// Cache behind Instance; it stays null until the first get, and again after ResetStatics.
        /// </summary>
        private static CCDS_Settings instance;

        /// <summary>
        /// The settings asset in Resources.
        /// </summary>
        public static CCDS_Settings Instance
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed asset as null, so it gets
                // reloaded here. If no asset exists at that path, Resources.Load yields null, and
                // every later access tries the load again.
                if (instance == null)
                    instance = Resources.Load<CCDS_Settings>("CCDS_Settings");

                // Can be null when the asset is missing, so callers that read fields from it must
                // handle that case.
                return instance;
            }
        }

        /// <summary>
        /// Forgets the loaded asset when play starts, since statics can survive between play sessions when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Without this reset, a cached reference from an earlier session could outlive that
            // session.
            instance = null;
        }

        [Header("Gameplay")]
        [Tooltip("The mission running when no other mission is (free roam).")]
        public ACCDS_Mission defaultMission;

        [Tooltip("Start the player's engine when the vehicle is spawned.")]
        public bool startEngineAtStart = true;

        [Tooltip("Key that confirms starting a mission at a mission marker.")]
        public KeyCode missionConfirmKey = KeyCode.Y;

        [Header("Debug")]
        [Tooltip("Write the game's detailed debug messages to the log.")]
        public bool enableDebugMessages = false;

        [Tooltip("Allow the debug panel outside debug builds.")]
        public bool enableDebugPanel = false;

        [Header("Layers")]
        [Tooltip("Put markers, checkpoints and obstacles on their layers automatically.")]
        public bool enableAutoLayerManagement = true;

        [Tooltip("Layer of the mission markers.")]
        public string layerCCDSMarker = "CCDS_Marker";

        [Tooltip("Layer of the checkpoints and race finishers.")]
        public string layerCCDSCheckpoint = "CCDS_Checkpoint";

        [Tooltip("Layer of the trailblazer obstacles.")]
        public string layerCCDSTrailblazerObstacle = "CCDS_TrailblazerObstacle";

        [Header("Multiplayer")]
        [Tooltip("Photon messages sent per second.")]
        public int photonSendRate = 30;

        /// <summary>
        /// The defaults keep this rule: 15 serializations per second is half of the 30 sends.
        /// </summary>
        [Tooltip("Photon serializations per second; not more than the send rate.")]
        public int photonSerializationRate = 15;

        [Tooltip("Name each game instance's save file by its process id, so several instances on one machine keep apart saves.")]
        public bool useProcessIdForSaveFile = false;

        [Header("Prefabs")]
        [Tooltip("Popup shown for a tutorial.")]
        public CCDS_TutorialPopup tutorialPopupPrefab;

        [Tooltip("Name tag shown above the other players.")]
        public GameObject nametagPrefab;

        [Header("Defaults of a new save")]
        [Tooltip("Player name; a random number is added.")]
        public string defaultPlayerName = "Player";

        [Tooltip("Money at the start.")]
        public int defaultMoney = 5000;

        [Tooltip("Selected vehicle index at the start.")]
        public int defaultSelectedVehicleIndex = 0;

        [Tooltip("Selected gameplay scene build index at the start.")]
        public int defaultSelectedSceneIndex = 1;

        /// <summary>
        /// Both volume defaults sit inside the 0 to 1 range, and music starts quieter than the
        /// other audio.
        /// </summary>
        [Tooltip("Audio volume, 0 to 1.")]
        public float defaultAudioVolume = 1f;

        [Tooltip("Music volume, 0 to 1.")]
        public float defaultMusicVolume = .65f;

        [Tooltip("Camera draw distance.")]
        public float defaultDrawDistance = 1000f;

        [Tooltip("Shadow resolution level.")]
        public int defaultShadowResolution = 2;

        [Tooltip("Shadows on.")]
        public bool defaultShadows = true;

        [Tooltip("Soft shadows on.")]
        public bool defaultSoftShadows = true;

        [Tooltip("Maximum real-time lights.")]
        public int defaultMaxRealtimeLights = 4;

        [Tooltip("Anti-aliasing mode.")]
        public int defaultAntialiasingMode = 0;

        [Tooltip("Traffic density, 1 is normal.")]
        public float defaultTrafficDensity = 1f;

        [Tooltip("Image effects on.")]
        public bool defaultImageEffects = true;

        [Tooltip("Automatic handbrake on.")]
        public bool defaultAutoHandbrakeEnabled = false;

        [Tooltip("Multiplayer level at the start.")]
        public int defaultMultiplayerLevel = 1;
    }
}
