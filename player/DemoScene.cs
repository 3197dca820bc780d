using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// The "demo" scene: the vehicle scene manager, the player's car spawned from its prefab, the player camera with
/// the crash and cinematic cameras, a ground to drive on, a wall to drive into, a teleporter, and the demo's UI
/// (<see cref="DemoUI"/>) with its manager, which warms up a pool of the demo vehicles and spawns the chosen one.
/// </summary>
public static class DemoScene
{
    /// <summary>The prefab path of the demo car in Resources.</summary>
    public const string CarPath = "Vehicles/Demo Car";

    /// <summary>The prefab path of the second demo vehicle in Resources.</summary>
    public const string SportsCarPath = "Vehicles/Demo Sports Car";

    /// <summary>Registers the settings asset, the demo vehicle prefabs and their registry.</summary>
    public static void RegisterAssets()
    {
        RCCP_Settings settings = ScriptableObject.CreateInstance<RCCP_Settings>();
        settings.name = "RCCP_Settings";
        settings.verboseLog = true;
        settings.lightConeMaterial = new Material(Shader.Find("Light Cone")) { name = "Light Cone" };
        var mixer = new AudioMixer();
        mixer.ExposeParameter("RCCP_Pitch", 1f);
        settings.audioMixer = new AudioMixerGroup(mixer, "Master");
        Resources.Register("RCCP_Settings", settings);
        RCCP_CarController car = Vehicles.Car("Demo Car");
        Resources.Register(CarPath, car.gameObject);
        RCCP_CarController sportsCar = Vehicles.Car("Demo Sports Car");
        RCCP_Engine engine = sportsCar.GetComponentInChildren<RCCP_Engine>(true);
        engine.maximumTorqueAsNM *= 1.5f;
        engine.maximumSpeed *= 1.2f;
        Resources.Register(SportsCarPath, sportsCar.gameObject);
        RCCP_DemoVehicles registry = ScriptableObject.CreateInstance<RCCP_DemoVehicles>();
        registry.name = "RCCP_DemoVehicles";
        registry.vehicles = new[] { car, sportsCar };
        Resources.Register("RCCP_DemoVehicles", registry);
        // The networked registry: the same cars, spawned over the network by their prefab names.
        RCCP_DemoVehicles_Photon networked = ScriptableObject.CreateInstance<RCCP_DemoVehicles_Photon>();
        networked.name = "RCCP_DemoVehicles_Photon";
        networked.vehicles = registry.vehicles;
        Resources.Register("RCCP_DemoVehicles_Photon", networked);
        Resources.Register(car.name, car.gameObject);
        Resources.Register(sportsCar.name, sportsCar.gameObject);
    }

    /// <summary>Builds the scene and spawns the player's car at the origin.</summary>
    public static void Build()
    {
        new GameObject("RCCP_SceneManager").AddComponent<RCCP_SceneManager>();
        new GameObject("RCCP_PhotonDemo").AddComponent<RCCP_PhotonDemo>();
        Scenes.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
        Scenes.Box("Wall", new Vector3(0f, 1.5f, 60f), new Vector3(20f, 3f, 1f));

        var destination = new GameObject("Teleport Destination");
        destination.transform.position = new Vector3(0f, 0.6f, -50f);
        GameObject teleporter = Scenes.Box("Teleporter", new Vector3(40f, 1f, 0f), new Vector3(4f, 2f, 4f));
        teleporter.GetComponent<BoxCollider>().isTrigger = true;
        teleporter.AddComponent<RCCP_Teleporter>().spawnPoint = destination.transform;

        var rig = new GameObject("RCCP_Camera");
        GameObject pivot = Vehicles.Child(rig, "Pivot");
        pivot.tag = "MainCamera";
        pivot.AddComponent<Camera>();
        rig.AddComponent<RCCP_Camera>().pivot = pivot;

        var crash = new GameObject("RCCP_CrashCamera");
        crash.AddComponent<Camera>().enabled = false;
        crash.AddComponent<RCCP_CrashCamera>();

        // The cinematic camera comes before its FOV relay, which finds it in its parents on Awake.
        var cinematic = new GameObject("RCCP_CinematicCamera");
        cinematic.AddComponent<RCCP_CinematicCamera>();
        GameObject lens = Vehicles.Child(cinematic, "Camera");
        lens.AddComponent<Camera>().enabled = false;
        lens.AddComponent<RCCP_FOVForCinematicCamera>();

        RCCP_CarController car = RCCP.SpawnRCC(Resources.Load<GameObject>(CarPath).GetComponent<RCCP_CarController>(), new Vector3(0f, 0.6f, 0f), Quaternion.identity, true, true, true);
        car.Lights.lowBeamHeadlights = true;
        Debug.Log("Demo: spawned " + car.name + " as the player's vehicle.");
        DemoUI.Build();
    }
}
