using System.Collections.Generic;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The "prototype" scene, for trying the vehicles out: a ground, the player camera, the prototype runner with
/// its HUD, and the vehicle prototype manager with its debug text. Both take the prefabs under "Player
/// Vehicles" in Resources and each spawns the first on start (the runner at its spawn point, the manager 8 m to
/// the right); the camera follows the last one spawned. The runner's keys: = or keypad + next, - or keypad -
/// previous, R repair, F flip, Space respawn, LeftShift held slow motion, Tab the HUD. The manager's keys: 1 to
/// 9 pick, T previous, Y next, R flip, H repair, K damage on or off, Tab its debug text, G telemetry (start,
/// then stop and write the CSV under the data folder's CCDS/Telemetry).
/// </summary>
public static class PrototypeScene
{
    /// <summary>Where the vehicle prototype manager spawns its first vehicle.</summary>
    public static readonly Vector3 ManagerSpawnPosition = new Vector3(8f, 1f, 0f);

    /// <summary>Builds the scene; every object wakes at the end, with its fields set.</summary>
    public static void Build()
    {
        var roots = new List<GameObject>();
        GameObject Root(string name, params System.Type[] components) => Scenes.Root(roots, name, components);

        Root("RCCP_SceneManager").AddComponent<RCCP_SceneManager>();
        roots.Add(Scenes.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f)));
        GameObject camera = Root("RCCP_Camera");
        GameObject pivot = Vehicles.Child(camera, "Pivot");
        pivot.tag = "MainCamera";
        pivot.AddComponent<Camera>();
        camera.AddComponent<RCCP_Camera>().pivot = pivot;

        CCDS_PrototypeRunner runner = Root("CCDS_PrototypeRunner").AddComponent<CCDS_PrototypeRunner>();
        runner.vehiclePrefabs = new List<GameObject>(Resources.LoadAll<GameObject>("Player Vehicles"));

        GameObject canvas = Root("CCDS_Prototype_Canvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        canvas.AddComponent<CanvasScaler>();
        canvas.AddComponent<GraphicRaycaster>();
        CCDS_PrototypeUI ui = canvas.AddComponent<CCDS_PrototypeUI>();
        ui.runner = runner;
        RectTransform hud = Scenes.Widget("Prototype HUD", canvas.transform, Vector2.zero, new Vector2(1920f, 1080f));
        ui.rootCanvasObject = hud.gameObject;
        ui.vehicleSelector = Scenes.Widget("Prototype Vehicle Selector", hud, new Vector2(-800f, 500f), new Vector2(240f, 40f)).gameObject.AddComponent<TMP_Dropdown>();
        ui.telemetryText = Text("Prototype Telemetry Text", hud, new Vector2(-800f, 300f));
        ui.instructionsText = Text("Prototype Instructions Text", hud, new Vector2(-800f, -400f));
        ui.instructionsText.text = "+/- vehicle  R repair  F flip  Space respawn  Shift slow motion  Tab HUD";

        GameObject manager = Root("CCDS_VehiclePrototypeManager");
        CCDS_VehiclePrototypeManager prototypes = manager.AddComponent<CCDS_VehiclePrototypeManager>();
        prototypes.vehiclePrefabs = new List<GameObject>();
        prototypes.spawnPoint = Vehicles.Child(manager, "Prototype Spawn Point").transform;
        prototypes.spawnPoint.position = ManagerSpawnPosition;
        prototypes.vehicleDropdown = Scenes.Widget("Prototype Vehicle Dropdown", hud, new Vector2(800f, 500f), new Vector2(240f, 40f)).gameObject.AddComponent<TMP_Dropdown>();
        prototypes.debugPanel = Scenes.Widget("Prototype Debug Panel", canvas.transform, new Vector2(800f, 200f), new Vector2(300f, 500f)).gameObject;
        Text("Prototype Debug Text", (RectTransform)prototypes.debugPanel.transform, Vector2.zero);

        foreach (GameObject go in roots)
            go.SetActive(true);
    }

    private static TextMeshProUGUI Text(string name, RectTransform parent, Vector2 position) => Scenes.Text(name, parent, position, new Vector2(300f, 400f));
}
