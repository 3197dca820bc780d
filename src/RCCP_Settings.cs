/*
 * Holds the project-wide settings as one asset, loaded lazily from Resources on the first read of
 * Instance and cached in a static field. The mobile inputs read the controller flag and scheme
 * every frame, and the dashboards read the speed unit every frame, so edits to these fields show
 * on the next frame.
 */
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Shared settings asset, loaded from Resources/RCCP_Settings. The values below are the defaults.
/// </summary>
public class RCCP_Settings : ScriptableObject {

    private static RCCP_Settings instance;

    /// <summary>
    /// The settings asset in Resources.
    /// </summary>
    public static RCCP_Settings Instance {

        get {

            // Loads only while the cache is null. If no asset named RCCP_Settings is in a
            // Resources folder, the cast gives null and the load is tried again on every read, so
            // callers check for null.
            if (instance == null)
                instance = Resources.Load("RCCP_Settings") as RCCP_Settings;

            return instance;

        }

    }

    /// <summary>
    /// The on-screen control schemes of the mobile controller.
    /// </summary>
    public enum MobileController { TouchScreen, Gyro, SteeringWheel, Joystick }

    /// <summary>
    /// While false, the mobile canvas is hidden and every mobile input reads zero, whatever scheme
    /// is chosen.
    /// </summary>
    [Tooltip("Use the on-screen mobile controller instead of the keyboard.")]
    public bool mobileControllerEnabled = false;

    /// <summary>
    /// Only this scheme's steering controls are shown. Gyro shows none of them and steers by
    /// sideways device tilt.
    /// </summary>
    [Tooltip("The on-screen control scheme of the mobile controller.")]
    public MobileController mobileController = MobileController.TouchScreen;

    /// <summary>
    /// Dashboards multiply the km/h speed by 0.621371 when this is set.
    /// </summary>
    [Tooltip("Show speeds in miles per hour instead of kilometres per hour.")]
    public bool useMPH = false;

    [Tooltip("Log what the deformation solver builds and rebinds.")]
    public bool verboseLog = false;

    [Tooltip("Share one per-physics-frame time budget for deformation across all vehicles.")]
    public bool deformationBudgetEnabled = true;

    [Tooltip("Deformation budget per physics frame, in milliseconds.")]
    public float deformationBudgetMs = 6f;

    [Tooltip("Memory cap for deformation islands across all vehicles, in MB. 0 means uncapped.")]
    public float deformationMemoryCapMB = 0f;

    [Tooltip("How many deformation islands all vehicles may build per physics frame. 0 means unlimited.")]
    public int deformationBuildBudget = 0;

    [Tooltip("Audio mixer group of the vehicles' sounds.")]
    public AudioMixerGroup audioMixer;

    [Tooltip("Material of the headlight cones.")]
    public Material lightConeMaterial;

    [Tooltip("Material of the light pool under the headlights.")]
    public Material lightPoolMaterial;

    [Tooltip("Decal material of the light pool, used with a decal renderer feature.")]
    public Material lightPoolDecalMaterial;

}
