using System.Collections.Generic;
using Photon.Pun;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The "city" gameplay scene and the "menu" scene that the garage marker goes back to. The city holds the save,
/// network and gameplay managers, a spawn point, the missions (free roam by default), the UI manager with the
/// informer, the vehicle scene manager and the player camera, a garage marker, a repair station and a traffic
/// spawner. Started, the gameplay manager spawns the chosen player vehicle and counts down to free roam.
/// </summary>
public static class CityScene
{
    /// <summary>Where the player's vehicle is spawned.</summary>
    public static readonly Vector3 SpawnPosition = new Vector3(0f, 0.6f, 0f);

    /// <summary>The garage marker: sit in it for three seconds to go back to the main menu.</summary>
    public static readonly Vector3 GaragePosition = new Vector3(0f, 1f, 40f);

    /// <summary>The repair station: drive into it with a damaged car to have it repaired.</summary>
    public static readonly Vector3 RepairPosition = new Vector3(30f, 1f, 0f);

    /// <summary>Registers the game's settings, the player vehicles under "Player Vehicles/", the wheels and the traffic car.</summary>
    public static void RegisterAssets()
    {
        EngineHost.BuildingAssets = true;
        var freeRoam = new GameObject("Free Roam").AddComponent<CCDS_MissionObjective_FreeRoam_MP>();
        freeRoam.rewardPlayer = false;
        freeRoam.missionCompletedInfo = "";
        freeRoam.missionFailedInfo = "";
        EngineHost.BuildingAssets = false;
        Resources.Register("Missions/Free Roam", freeRoam.gameObject);

        CCDS_Settings settings = ScriptableObject.CreateInstance<CCDS_Settings>();
        settings.name = "CCDS_Settings";
        settings.defaultMission = freeRoam;
        Resources.Register("CCDS_Settings", settings);

        var vehicles = new List<CCDS_PlayerVehicles.PlayerVehicle>();
        foreach (string name in new[] { "City Car", "City Sports Car" }) {
            RCCP_CarController car = Vehicles.Car(name);
            car.gameObject.AddComponent<CCDS_Player>();
            Resources.Register("Player Vehicles/" + name, car.gameObject);
            vehicles.Add(new CCDS_PlayerVehicles.PlayerVehicle { vehicle = car });
        }
        CCDS_PlayerVehicles playerVehicles = ScriptableObject.CreateInstance<CCDS_PlayerVehicles>();
        playerVehicles.name = "CCDS_PlayerVehicles";
        playerVehicles.playerVehicles = vehicles.ToArray();
        Resources.Register("CCDS_PlayerVehicles", playerVehicles);

        CCDS_ChangableWheels wheels = ScriptableObject.CreateInstance<CCDS_ChangableWheels>();
        wheels.name = "CCDS_ChangableWheels";
        RCCP_VehicleUpgrade_WheelManager wheelManager = vehicles[0].vehicle.GetComponentInChildren<RCCP_VehicleUpgrade_WheelManager>(true);
        wheels.wheels = System.Array.ConvertAll(wheelManager.wheels, w => new CCDS_ChangableWheels.ChangableWheels { wheel = w });
        Resources.Register("CCDS_ChangableWheels", wheels);

        Resources.Register("Traffic Car", Vehicles.TrafficCar("Traffic Car").gameObject);
        CityMissions.RegisterAssets();
    }

    /// <summary>
    /// Builds the city. Each object is built inactive and woken at the end, in order (save manager first), so
    /// that every component wakes with its fields set, as when a scene loads.
    /// </summary>
    public static void Build()
    {
        var roots = new List<GameObject>();
        GameObject Root(string name, params System.Type[] components) => Scenes.Root(roots, name, components);

        Root("CCDS_SaveGameManager").AddComponent<CCDS_SaveGameManager>();
        Root("CCDS_NetworkManager").AddComponent<CCDS_NetworkManager>();
        Root("RCCP_SceneManager").AddComponent<RCCP_SceneManager>();
        Root("RTC_SceneManager").AddComponent<RTC_SceneManager>();
        roots.Add(Scenes.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(600f, 1f, 600f)));

        GameObject spawn = Root("CCDS_SpawnPoint");
        spawn.transform.position = SpawnPosition;
        CCDS_SpawnPoint spawnPoint = spawn.AddComponent<CCDS_SpawnPoint>();

        GameObject missions = Root("CCDS_MissionObjectiveManager");
        missions.AddComponent<CCDS_MissionObjectiveManager>().allMissions.Add(CCDS_Settings.Instance.defaultMission);

        GameObject rig = Root("CCDS_Camera");
        rig.AddComponent<CCDS_Camera>();
        GameObject camera = Vehicles.Child(rig, "RCCP_Camera");
        GameObject pivot = Vehicles.Child(camera, "Pivot");
        pivot.tag = "MainCamera";
        pivot.AddComponent<Camera>();
        camera.AddComponent<RCCP_Camera>().pivot = pivot;

        GameObject garage = Trigger(Root("CCDS_Marker_Garage"), GaragePosition, new Vector3(6f, 2f, 6f));
        garage.AddComponent<CCDS_Marker_Garage>().UI = Vehicles.Child(garage, "Garage UI").transform;
        GameObject repair = Trigger(Root("CCDS_RepairStation"), RepairPosition, new Vector3(6f, 2f, 6f));
        repair.AddComponent<CCDS_RepairStation>().UI = Vehicles.Child(repair, "Repair UI").transform;

        RTC_TrafficSpawner traffic = Root("RTC_TrafficSpawner").AddComponent<RTC_TrafficSpawner>();
        traffic.gameObject.AddComponent<PhotonView>();
        traffic.gameObject.AddComponent<RTC_TrafficSpawnerPhotonSync>();
        traffic.trafficVehicles = new[] { Resources.Load<GameObject>("Traffic Car").GetComponent<RTC_CarController>() };

        UI(Scenes.Canvas(roots, "CCDS_UI_Canvas"));
        CityReplay.Build(roots);
        CityTutorials.Build(roots);
        CityMultiplayer.Build(roots);
        CityDebug.Build(roots);
        CityMissions.Build(roots);

        CCDS_GameplayManager gameplay = Root("CCDS_GameplayManager").AddComponent<CCDS_GameplayManager>();
        gameplay.spawnPoint = spawnPoint;
        gameplay.multiplayerSpawnPoints = new[] { spawnPoint };

        foreach (GameObject go in roots)
            go.SetActive(true);

        // The start logs the game's progress (each handler once, however often the scene loads).
        CCDS_Events.OnLocalPlayerSpawned -= LogSpawned;
        CCDS_Events.OnLocalPlayerSpawned += LogSpawned;
        CCDS_Events.OnMissionCountdownStarted -= LogCountdown;
        CCDS_Events.OnMissionCountdownStarted += LogCountdown;
        CCDS_Events.OnMissionStarted -= LogStarted;
        CCDS_Events.OnMissionStarted += LogStarted;
        CCDS_Events.OnMissionCompleted -= LogCompleted;
        CCDS_Events.OnMissionCompleted += LogCompleted;
    }

    private static void LogSpawned(CCDS_Player player)
    {
        Debug.Log("City: spawned " + player.name + " as the player's vehicle.");
    }

    private static void LogCountdown()
    {
        Debug.Log("City: countdown " + CCDS_GameplayManager.Instance.countdownToStart + " s to " + CCDS_GameplayManager.Instance.currentMission.name + ".");
    }

    private static void LogStarted()
    {
        Debug.Log("City: " + CCDS_GameplayManager.Instance.currentMission.name + " started.");
    }

    private static void LogCompleted()
    {
        Debug.Log("City: mission over; money $" + CCDS_SaveGameManager.saveData.playerMoney + ".");
    }

    /// <summary>
    /// The menu: the save manager and the main menu manager on its canvas, with "Button Play" (the selected
    /// gameplay scene) and "Toggle Prefer Multiplayer" (showing and saving the choice).
    /// </summary>
    public static void BuildMenu()
    {
        new GameObject("CCDS_SaveGameManager").AddComponent<CCDS_SaveGameManager>();
        var canvas = new GameObject("CCDS_MainMenu_Canvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        canvas.AddComponent<CanvasScaler>();
        canvas.AddComponent<GraphicRaycaster>();
        canvas.AddComponent<CCDS_UI_MainMenuManager>();
        Scenes.Button("Button Play", canvas.transform, new Vector2(0f, 60f), new Vector2(240f, 50f), "Play").onClick.AddListener(CCDS.StartGameplayScene);
        Toggle preferMultiplayer = Scenes.Widget("Toggle Prefer Multiplayer", canvas.transform, new Vector2(0f, -20f), new Vector2(40f, 40f)).gameObject.AddComponent<Toggle>();
        preferMultiplayer.isOn = CCDS.GetPreferMultiplayer();
        preferMultiplayer.onValueChanged.AddListener(CCDS.SetPreferMultiplayer);
        CCDS.DebugLog("Main menu: money $" + CCDS_SaveGameManager.saveData.playerMoney + ", vehicle " + CCDS.GetVehicle() + ".");
    }

    /// <summary>The gameplay UI: the UI manager with its busted and wrecked panels, and the informer.</summary>
    private static void UI(GameObject canvas)
    {
        CCDS_UI_Manager manager = canvas.AddComponent<CCDS_UI_Manager>();
        manager.bustedPanel = Panel("Busted Panel", canvas);
        manager.wreckedPanel = Panel("Wrecked Panel", canvas);
        manager.bustedPanel.SetActive(false);
        manager.wreckedPanel.SetActive(false);

        CCDS_UI_Informer informer = Panel("Informer", canvas).AddComponent<CCDS_UI_Informer>();
        informer.content = Panel("Informer Content", informer.gameObject);
        informer.content.SetActive(false);
        informer.infoText = Panel("Info Text", informer.content).AddComponent<TextMeshProUGUI>();
        informer.infoDescriptionText = Panel("Info Description Text", informer.content).AddComponent<TextMeshProUGUI>();
    }

    private static GameObject Panel(string name, GameObject parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>A trigger box of that size at the position.</summary>
    internal static GameObject Trigger(GameObject go, Vector3 position, Vector3 size)
    {
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = true;
        return go;
    }
}
