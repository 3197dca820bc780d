using System.Collections.Generic;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The city's missions, one of each kind, with their markers in a row south-west of the spawn: drive into a marker
/// (its card and prompt show), press the confirm key (or "Mission Interaction Button" with mobile controls) and the
/// mission starts at its course, which runs south (-z) from its start position; the start's four child positions
/// are the spawn slots in a room. The checkpoint run has three gates; the race an AI racer, a waypoint path and a
/// finish trigger; the pursuit an AI suspect (with its health bar) to ram until wrecked; the trailblazer five cones.
/// The missions stay inactive until a marker starts one; the AI vehicles are prefabs under "AI Vehicles/".
/// </summary>
public static class CityMissions
{
    /// <summary>The checkpoint run's start; its marker is 45 m north of it, as are the others'.</summary>
    public static readonly Vector3 CheckpointStart = new Vector3(-15f, 0.6f, -70f);

    /// <summary>The race's start; the AI racer starts 6 m to its side.</summary>
    public static readonly Vector3 RaceStart = new Vector3(-45f, 0.6f, -70f);

    /// <summary>The pursuit's start; the suspect starts 20 m ahead.</summary>
    public static readonly Vector3 PursuitStart = new Vector3(-75f, 0.6f, -70f);

    /// <summary>The trailblazer's start.</summary>
    public static readonly Vector3 TrailblazerStart = new Vector3(-105f, 0.6f, -70f);

    /// <summary>From a course's start to its marker.</summary>
    public static readonly Vector3 MarkerOffset = new Vector3(0f, 0.4f, 45f);

    /// <summary>The way every course runs.</summary>
    private static readonly Quaternion South = Quaternion.Euler(0f, 180f, 0f);

    /// <summary>Names the game's marker, checkpoint and obstacle layers (the project's layer settings); registers the AI racer and the pursuit's suspect under "AI Vehicles/".</summary>
    public static void RegisterAssets()
    {
        LayerMask.AddLayer(20, "CCDS_Marker");
        LayerMask.AddLayer(21, "CCDS_Checkpoint");
        LayerMask.AddLayer(22, "CCDS_TrailblazerObstacle");
        AIVehicle<CCDS_MissionObjective_Race_Vehicle_MP>("AI Racer", 60f);
        CCDS_MissionObjective_Pursuit_Vehicle_MP suspect = AIVehicle<CCDS_MissionObjective_Pursuit_Vehicle_MP>("AI Suspect", 40f);
        EngineHost.BuildingAssets = true;
        suspect.damageMP = 10f;
        GameObject bar = Vehicles.Child(suspect.gameObject, "Health Bar");
        bar.AddComponent<CCDS_HealthBar>();
        Vehicles.Child(bar, "Health Slider").AddComponent<Slider>();
        EngineHost.BuildingAssets = false;
    }

    /// <summary>Builds the missions (inactive), their markers, the input handler and the mobile button; adds the woken ones to the roots.</summary>
    public static void Build(List<GameObject> roots)
    {
        GameObject card = MarkerCard();
        // Placeholder art: blank half-second sounds for passing a gate and hitting a cone.
        AudioClip pass = AudioClip.Create("Checkpoint Pass", 22050, 1, 44100, false);
        AudioClip hit = AudioClip.Create("Cone Hit", 22050, 1, 44100, false);
        List<ACCDS_Mission> all = roots.Find(r => r.name == "CCDS_MissionObjectiveManager").GetComponent<CCDS_MissionObjectiveManager>().allMissions;

        var checkpoint = Mission<CCDS_MissionObjective_Checkpoint_MP>("Checkpoint Mission", CheckpointStart, 20f, 1000, all);
        for (int i = 1; i <= 3; i++) {
            CCDS_MissionObjective_CheckpointItem_MP gate = CityScene.Trigger(Vehicles.Child(checkpoint.gameObject, "Checkpoint " + i), CheckpointStart + new Vector3(0f, 0.4f, -30f * i), new Vector3(16f, 4f, 2f)).AddComponent<CCDS_MissionObjective_CheckpointItem_MP>();
            gate.addSeconds = 5;
            gate.passClip = pass;
        }
        Marker(roots, "Checkpoint Marker", checkpoint, "Checkpoint Run", "Drive through every gate before the time runs out.", card);

        var race = Mission<CCDS_MissionObjective_Race_MP>("Race Mission", RaceStart, 60f, 2000, all);
        race.waypointPath = Path(race.gameObject, "Race Path", RaceStart, 5, 40f);
        race.aiRacerPrefabs = new[] { Resources.Load<GameObject>("AI Vehicles/AI Racer").GetComponent<RCCP_CarController>() };
        race.aiSpawnPositions = new[] { Place(Vehicles.Child(race.gameObject, "AI Racer Start"), RaceStart + new Vector3(-6f, 0f, 0f)) };
        race.finisher = CityScene.Trigger(Vehicles.Child(race.gameObject, "Finish Line"), RaceStart + new Vector3(0f, 0.4f, -160f), new Vector3(20f, 4f, 2f)).AddComponent<CCDS_MissionObjective_Race_Finisher_MP>();
        Marker(roots, "Race Marker", race, "Street Race", "Beat the AI racer to the finish line.", card);

        var pursuit = Mission<CCDS_MissionObjective_Pursuit_MP>("Pursuit Mission", PursuitStart, 40f, 3000, all);
        pursuit.waypointPath = Path(pursuit.gameObject, "Pursuit Path", PursuitStart + new Vector3(0f, 0f, -20f), 4, 50f);
        pursuit.aiPursuitPrefab = Resources.Load<GameObject>("AI Vehicles/AI Suspect").GetComponent<RCCP_CarController>();
        pursuit.aiSpawnPosition = Place(Vehicles.Child(pursuit.gameObject, "AI Suspect Start"), PursuitStart + new Vector3(0f, 0f, -20f));
        Marker(roots, "Pursuit Marker", pursuit, "Pursuit", "Ram the suspect's car until it is wrecked.", card);

        var trailblazer = Mission<CCDS_MissionObjective_Trailblazer_MP>("Trailblazer Mission", TrailblazerStart, 15f, 1500, all);
        for (int i = 1; i <= 5; i++) {
            GameObject cone = CityScene.Trigger(Vehicles.Child(trailblazer.gameObject, "Cone " + i), TrailblazerStart + new Vector3(0f, -0.1f, -20f - 15f * i), new Vector3(0.5f, 1f, 0.5f));
            cone.AddComponent<Rigidbody>().isKinematic = true;
            CCDS_MissionObjective_TrailblazerItem_MP item = cone.AddComponent<CCDS_MissionObjective_TrailblazerItem_MP>();
            item.seconds = 2;
            item.collisionClip = hit;
        }
        Marker(roots, "Trailblazer Marker", trailblazer, "Trailblazer", "Knock over every cone; each one adds time.", card);

        Scenes.Root(roots, "CCDS_MissionMarkerInputHandler").AddComponent<CCDS_MissionMarkerInputHandler>();
        GameObject canvas = Scenes.Canvas(roots, "CCDS_Mission_Canvas");
        CCDS_MobileUI_InteractionButton interaction = Scenes.Widget("Mission Interaction", canvas.transform, new Vector2(700f, -200f), new Vector2(160f, 160f)).gameObject.AddComponent<CCDS_MobileUI_InteractionButton>();
        RectTransform button = Scenes.Widget("Mission Interaction Button", interaction.transform, Vector2.zero, new Vector2(160f, 160f));
        button.gameObject.AddComponent<Image>();
        button.gameObject.AddComponent<Button>();
        interaction.actualButton = button.gameObject;
    }

    /// <summary>An inactive mission of that kind, timed, rewarded, traffic off, startable alone, its start with four spawn slots.</summary>
    private static T Mission<T>(string name, Vector3 start, float time, int reward, List<ACCDS_Mission> all) where T : ACCDS_MultiplayerMissionBase
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T mission = go.AddComponent<T>();
        mission.timeLimited = true;
        mission.time = time;
        mission.reward = reward;
        mission.traffic = false;
        mission.minPlayersForMission = 1;
        mission.transportToThisLocation = Place(Vehicles.Child(go, name + " Start"), start).gameObject.AddComponent<CCDS_MissionObjectivePosition>();
        mission.transportToThisLocation.CreateChildPositions();
        all.Add(mission);
        return mission;
    }

    /// <summary>A marker for the mission, 45 m north of its start: a trigger with a ring that shows its state.</summary>
    private static void Marker(List<GameObject> roots, string name, ACCDS_Mission mission, string title, string description, GameObject card)
    {
        GameObject go = Scenes.Root(roots, name);
        CityScene.Trigger(go, mission.transportToThisLocation.transform.position + MarkerOffset, new Vector3(8f, 3f, 8f));
        GameObject ring = Vehicles.Child(go, "Marker Ring");
        ring.AddComponent<MeshFilter>().sharedMesh = Vehicles.BoxMesh(new Vector3(8f, 0.05f, 8f), 1);
        MeshRenderer renderer = ring.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Marker Ring" };
        ring.AddComponent<CCDS_MarkerVisualEffects>().renderers = new Renderer[] { renderer };
        CCDS_Marker_MultiplayerMission marker = go.AddComponent<CCDS_Marker_MultiplayerMission>();
        marker.missionName = title;
        marker.missionDescription = description;
        marker.uiPrefab = card;
        marker.mission = mission;
    }

    /// <summary>
    /// The marker's card prefab: the mission's name, type, description, time, reward, players, status and cooldown.
    /// The status panel behind the players and cooldown texts shows when either changes; the cooldown pops on each tick.
    /// </summary>
    private static GameObject MarkerCard()
    {
        EngineHost.BuildingAssets = true;
        var card = new GameObject("CCDS_UI_MarkerCanvas", typeof(RectTransform), typeof(Canvas));
        CCDS_UI_MultiplayerMarkerUI ui = card.AddComponent<CCDS_UI_MultiplayerMarkerUI>();
        GameObject status = Scenes.Widget("Status Panel", card.transform, new Vector2(0f, -100f), new Vector2(400f, 80f)).gameObject;
        status.AddComponent<Image>();
        TMP_Text Text(string name, float y) => Scenes.Widget(name, card.transform, new Vector2(0f, y), new Vector2(400f, 40f)).gameObject.AddComponent<TextMeshProUGUI>();
        ui.missionNameText = Text("Mission Name Text", 120f);
        ui.missionTypeText = Text("Mission Type Text", 80f);
        ui.missionDescriptionText = Text("Mission Description Text", 40f);
        ui.timeLimitText = Text("Time Limit Text", 0f);
        ui.rewardText = Text("Reward Text", -40f);
        ui.playerStatusText = Text("Player Status Text", -80f);
        ui.cooldownCountdownText = Text("Cooldown Countdown Text", -120f);
        ui.interactionStatusImage = Scenes.Widget("Interaction Status Image", card.transform, new Vector2(0f, -160f), new Vector2(40f, 40f)).gameObject.AddComponent<Image>();
        ui.cooldownCountdownText.gameObject.AddComponent<CCDS_UI_TextPopperOnTextChange>();
        CCDS_UI_PanelEnablerOnTextChange enabler = ui.missionNameText.gameObject.AddComponent<CCDS_UI_PanelEnablerOnTextChange>();
        enabler.targetPanel = status.AddComponent<CanvasGroup>();
        enabler.text = new[] { (TextMeshProUGUI)ui.playerStatusText, (TextMeshProUGUI)ui.cooldownCountdownText };
        enabler.oldText = new string[0];
        EngineHost.BuildingAssets = false;
        return card;
    }

    /// <summary>An AI vehicle prefab: a car driven by RCCP_AI at up to that speed, with the mission's vehicle component.</summary>
    private static T AIVehicle<T>(string name, float maximumSpeed) where T : ACCDS_Vehicle
    {
        RCCP_CarController car = Vehicles.Car(name);
        EngineHost.BuildingAssets = true;
        Vehicles.Child(car.gameObject, "AI").AddComponent<RCCP_AI>().maximumSpeed = maximumSpeed;
        T vehicle = car.gameObject.AddComponent<T>();
        EngineHost.BuildingAssets = false;
        Resources.Register("AI Vehicles/" + name, car.gameObject);
        return vehicle;
    }

    /// <summary>A waypoint path under the mission: that many waypoints south of the start, that far apart.</summary>
    private static RCCP_AIWaypointsContainer Path(GameObject mission, string name, Vector3 start, int count, float spacing)
    {
        GameObject path = Vehicles.Child(mission, name);
        for (int i = 1; i <= count; i++)
            Place(Vehicles.Child(path, "Waypoint " + i), start + new Vector3(0f, 0f, -spacing * i)).gameObject.AddComponent<RCCP_Waypoint>();
        RCCP_AIWaypointsContainer container = path.AddComponent<RCCP_AIWaypointsContainer>();
        container.GetAllWaypoints();
        return container;
    }

    /// <summary>Places the object at the position, facing south.</summary>
    private static Transform Place(GameObject go, Vector3 position)
    {
        go.transform.SetPositionAndRotation(position, South);
        return go.transform;
    }
}
