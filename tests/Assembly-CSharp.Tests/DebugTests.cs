/*
 * Drives the city scene's debug tools the way a player would, through keys, pointer clicks,
 * dropdown and slider values and host commands: the F9 console, the F12 panel with its Vehicle,
 * Performance, Missions and Multiplayer tabs, and the enhanced camera on a hard hit. Named finds
 * an object by name among all transforms, inactive ones included, and Click sends a pointer click
 * to it, then steps one frame so the handler's effects can be checked. OpenTab shows the panel,
 * clicks the tab whose text matches the label and then runs just over half a second of frames so
 * the tab's timed text refresh has happened. Files lists what the tools wrote under
 * persistentDataPath.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>D1 to D7: the city's debug console, debug panel with its four modules, and the enhanced camera.</summary>
public class DebugTests : CityTest
{
    /// <summary>
    /// Read through Instance on every access, so it is the panel of the scene loaded for this test.
    /// </summary>
    private static CCDS_DebugPanel Panel => CCDS_DebugPanel.Instance;

    private static GameObject Named(string name)
    {
        // Takes the first match in the order FindObjectsByType returns; a name with no match fails
        // with a null reference when .gameObject is read.
        return Array.Find(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include), t => t.name == name).gameObject;
    }

    private static T Widget<T>(string name) where T : Component
    {
        return Named(name).GetComponent<T>();
    }

    private static void Click(string name)
    {
        // The object's name is the failure message, so a click that lands nowhere says which
        // control it was.
        Assert.True(PointerInput.Click(Named(name)), name);
        EngineHost.Step();
    }

    /// <summary>Shows the panel (F12) and clicks the tab of that label; runs a refresh of its texts.</summary>
    private static void OpenTab(string label)
    {
        Input.Press(KeyCode.F12);
        EngineHost.Step();
        EngineHost.Step();
        // The tab is found by its visible text, so a renamed label breaks the lookup.
        TMP_Text tab = Array.Find(Named("Debug Tabs").GetComponentsInChildren<TMP_Text>(), t => t.text == label);
        Assert.True(PointerInput.Click(tab.gameObject));
        EngineHost.Run(0.55f);
    }

    private static string[] Files(string pattern)
    {
        return Directory.GetFiles(Application.persistentDataPath, pattern);
    }

    [Fact]
    public void TheConsoleShowsTheLoggedLinesOnF9AndClears()
    {
        // Logged before the console opens, so the console has to show lines from before it was
        // visible.
        CCDS.DebugLogWarning("Brake fade on the test car");
        Input.Press(KeyCode.F9);
        EngineHost.Step();
        Assert.True(Named("Debug Console Panel").activeSelf);
        string text = Widget<TextMeshProUGUI>("Console Console Text").text;
        // The warning appears wrapped in a color tag.
        Assert.Contains("<color=#D4A574>Brake fade on the test car</color>", text);
        // Toggling the console logs its own visibility line.
        Assert.Contains("Debug Console visibility: True", text);

        Click("Console Clear Button");
        text = Widget<TextMeshProUGUI>("Console Console Text").text;
        Assert.DoesNotContain("Brake fade", text);
        Assert.Contains("Console cleared", text);
        Click("Console Close Button");
        Assert.False(Named("Debug Console Panel").activeSelf);
    }

    [Fact]
    public void ThePanelOpensOnF12SwitchesTabsPausesTakesAScreenshotAndSpawnsAVehicle()
    {
        OpenTab("Vehicle");
        Assert.True(Named("Debug Panel").activeSelf);
        // The Vehicle tab is index 1; showing it hides the Performance tab.
        Assert.Equal(1, Panel.activeTabIndex);
        Assert.True(Named("Vehicle Tab").activeSelf);
        Assert.False(Named("Performance Tab").activeSelf);
        // No Photon connection has been made, so the status reads offline.
        Assert.Contains("Offline", Widget<TextMeshProUGUI>("Debug Network Status Text").text);

        Click("Debug Pause Button");
        // Pause sets the time scale to 0 and the button text becomes "Resume"; a second click puts
        // it back to 1.
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal("Resume", Widget<TextMeshProUGUI>("Debug Pause Button Text").text);
        Click("Debug Pause Button");
        Assert.Equal(1f, Time.timeScale);

        Click("Debug Screenshot Button");
        // Assert.Single requires exactly one screenshot file; its first four bytes are compared
        // with the expected header.
        byte[] png = File.ReadAllBytes(Assert.Single(Files("CCDS_Screenshot_*.png")));
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png[..4]);
        Assert.Equal("Screenshot saved!", Widget<TextMeshProUGUI>("Debug Title Text").text);

        // Setting the value raises the dropdown's change event, as a player's choice would.
        Widget<TMP_Dropdown>("Vehicle Vehicle Dropdown").value = 1;
        Click("Vehicle Spawn Vehicle Button");
        GameObject spawned = Named("City Sports Car(Clone)");
        // The new car appears 2 m above the player, within 10 cm.
        Assert.True(Vector3.Distance(player.transform.position + Vector3.up * 2f, spawned.transform.position) < 0.1f);

        Input.Press(KeyCode.F12);
        EngineHost.Step();
        Assert.False(Named("Debug Panel").activeSelf);
        // The second F12 hides the panel object and clears the isVisible flag.
        Assert.False(Panel.isVisible);
    }

    [Fact]
    public void ThePerformanceModuleSetsQualityAndTrafficAndExportsItsLog()
    {
        OpenTab("Performance");
        Widget<TMP_Dropdown>("Performance Quality Dropdown").value = 2;
        Assert.Equal(2, QualitySettings.GetQualityLevel());
        Widget<Slider>("Performance Traffic Density Slider").value = 150f;
        // A density of 150% gives 39 cars, 1.5 × 26.
        Assert.Equal(39, RTC_SceneManager.Instance.spawner.maximumActiveVehicles);
        Assert.Equal("Density: 150%", Widget<TextMeshProUGUI>("Performance Traffic Density Text").text);

        // Just over a second so the render stats text has refreshed with the new quality name.
        EngineHost.Run(1.1f);
        Assert.Contains("Quality: Medium", Widget<TextMeshProUGUI>("Performance Render Stats Text").text);
        Click("Performance Export Log Button");
        string log = File.ReadAllText(Assert.Single(Files("CCDS_Performance_*.txt")));
        Assert.StartsWith("CCDS Performance Log", log);
        // Each log line carries FPS, memory in MB, a vehicle count of 1 and the traffic count.
        Assert.Matches(@"\] FPS: [0-9.]+, Memory: [0-9.]+MB, Vehicles: 1, Traffic: \d+", log);
    }

    [Fact]
    public void TheVehicleModuleSetsHealthAndTorqueRepairsAndFlips()
    {
        OpenTab("Vehicle");
        RCCP_CarController car = player.CarController;
        float torque = car.Engine.maximumTorqueAsNM;
        Widget<Slider>("Vehicle Torque Slider").value = 2f;
        // The slider is a torque multiplier: 2 doubles the maximum torque read before it moved.
        Assert.Equal(2f * torque, car.Engine.maximumTorqueAsNM);
        Widget<Slider>("Vehicle Health Slider").value = 40f;
        Assert.Equal(40f, player.health);
        Assert.Equal("Health: 40%", Widget<TextMeshProUGUI>("Vehicle Health Text").text);
        Click("Vehicle Repair Button");
        Assert.Equal(100f, player.health);
        // Repair resets health to 100 and moves the slider to match.
        Assert.Equal(100f, Widget<Slider>("Vehicle Health Slider").value);

        // Yaw 90 and roll 170 leave the car almost upside down.
        car.transform.rotation = Quaternion.Euler(0f, 90f, 170f);
        Vector3 position = car.transform.position;
        Click("Vehicle Flip Vehicle Button");
        // The flip stands the car upright, keeps its 90 degree heading and lifts it more than 1.5
        // m.
        Assert.True(Vector3.Dot(Vector3.up, car.transform.up) > 0.999f);
        Assert.Equal(90f, car.transform.eulerAngles.y, 1);
        Assert.True(car.transform.position.y > position.y + 1.5f);
    }

    [Fact]
    public void TheMissionModuleStartsSkipsTeleportsCompletesAndFailsAMission()
    {
        EngineHost.Run(3.1f);
        OpenTab("Missions");
        var checkpoint = UnityEngine.Object.FindAnyObjectByType<CCDS_MissionObjective_Checkpoint_MP>(FindObjectsInactive.Include);
        checkpoint.startMissionInstantly = true; // no countdown, to keep the test short
        // The dropdown index equals the mission's index in allMissions.
        Widget<TMP_Dropdown>("Missions Mission Dropdown").value = CCDS_MissionObjectiveManager.Instance.allMissions.IndexOf(checkpoint);
        Click("Missions Start Mission Button");
        Assert.Same(checkpoint, gameplay.currentMission);
        // Starting a mission moves the player to within a metre of the checkpoint start.
        Assert.True(Vector3.Distance(CityMissions.CheckpointStart, player.transform.position) < 1f);
        EngineHost.Run(0.3f);
        Assert.Equal(CCDS_GameStates.GameState.Started, gameplay.gameState);

        Assert.Equal("Skip Checkpoint", Widget<TextMeshProUGUI>("Missions Skip Checkpoint Button Text").text);
        Click("Missions Skip Checkpoint Button");
        Assert.True(checkpoint.checkpoints[0].passed);
        // A skip passes only the current checkpoint, leaving the next one open.
        Assert.False(checkpoint.checkpoints[1].passed);
        Click("Missions Teleport To Objective Button");
        // Teleporting puts the player 2 m above the current target.
        Assert.True(Vector3.Distance(checkpoint.currentTarget + Vector3.up * 2f, player.transform.position) < 1f);
        Click("Missions Complete Mission Button");
        // Completing pays the mission's reward and reports the amount in the info text.
        Assert.EndsWith("Rewarded: $ " + checkpoint.reward + "!", CCDS_UI_Informer.Instance.infoText.text);
        Assert.False(gameplay.OnMission);

        EngineHost.Run(0.3f);
        Click("Missions Start Mission Button");
        EngineHost.Run(0.3f);
        Click("Missions Fail Mission Button");
        // Failing the second run also ends the mission.
        Assert.False(gameplay.OnMission);
        EngineHost.Run(0.3f);
        Assert.Contains("Started: 2\nCompleted: 2", Widget<TextMeshProUGUI>("Missions Mission Stats Text").text);
    }

    [Fact]
    public void TheMultiplayerModuleConnectsCreatesAndLeavesARoom()
    {
        OpenTab("Multiplayer");
        Click("Multiplayer Connect Button");
        // 0.6 s of frames for the connect to reach the lobby.
        EngineHost.Run(0.6f);
        Assert.True(PhotonNetwork.InLobby);
        Assert.Contains("In Lobby", Widget<TextMeshProUGUI>("Multiplayer Connection Status Text").text);

        // Types the room name into the input field before the create click reads it.
        Assert.True(PointerInput.Type(Named("Multiplayer Room Name Input"), "Test Room"));
        Click("Multiplayer Create Room Button");
        EngineHost.Run(0.6f);
        Assert.Equal("Test Room", PhotonNetwork.CurrentRoom.Name);
        Assert.Contains("Room: Test Room", Widget<TextMeshProUGUI>("Multiplayer Room Info Text").text);

        Click("Multiplayer Leave Room Button");
        EngineHost.Run(0.6f);
        Assert.False(PhotonNetwork.InRoom);
    }

    [Fact]
    public void TheEnhancedCameraShakesAndNarrowsOnAHardHit()
    {
        RCCP_Camera cam = RCCP_SceneManager.Instance.activePlayerCamera;
        Assert.NotNull(cam.GetComponent<CCDS_Camera_Enhanced>());
        // A wall 4 m ahead of the origin for the car to hit.
        Scenes.Box("Wall", new Vector3(0f, 1f, 4f), new Vector3(6f, 2f, 1f));
        EngineHost.Step();
        // 15 m/s straight at the wall, so the hit comes within the next 0.1 s.
        player.CarController.Rigid.linearVelocity = new Vector3(0f, 0f, 15f);
        EngineHost.Run(0.1f);
        // The hit shakes the pivot off its rest rotation and narrows the target field of view
        // below 55.
        Assert.NotEqual(Quaternion.identity, cam.pivot.transform.localRotation);
        Assert.True(cam.targetFieldOfView < 55f);
    }

    [Fact]
    public void TheConsoleKeepsTheLastHundredEntries()
    {
        Input.Press(KeyCode.F9);
        EngineHost.Step();
        // 150 lines with the console open, 50 more than it keeps.
        for (int i = 0; i < 150; i++)
            CCDS.DebugLog("Line " + i);
        EngineHost.Step();
        string[] lines = Widget<TextMeshProUGUI>("Console Console Text").text.TrimEnd().Split('\n');
        Assert.Equal(100, lines.Length);
        Assert.Contains("Line 50<", lines[0]);
        Assert.Contains("Line 149<", lines[99]);
    }

    [Fact]
    public void TrafficDensityGivesTwentySixCarsAtFullClampedTo18To50()
    {
        OpenTab("Performance");
        // 26 cars at 100%, scaled and clamped to 18..50: 50% gives 13, raised to 18; 120% gives
        // 31.2, shown as 31; 200% gives 52, capped at 50.
        foreach (var (percent, cars) in new[] { (50f, 18), (120f, 31), (200f, 50) }) {
            Widget<Slider>("Performance Traffic Density Slider").value = percent;
            Assert.Equal(cars, RTC_SceneManager.Instance.spawner.maximumActiveVehicles);
        }
    }

    [Fact]
    public void AnEmptyVehicleOrMissionEntryKeepsItsPlaceInTheDropdowns()
    {
        CCDS_PlayerVehicles vehicles = CCDS_PlayerVehicles.Instance;
        // A null entry goes first in the vehicle list and in the mission list.
        vehicles.playerVehicles = new CCDS_PlayerVehicles.PlayerVehicle[] { null }.Concat(vehicles.playerVehicles).ToArray();
        CCDS_MissionObjectiveManager.Instance.allMissions.Insert(0, null);
        // Disabling and enabling the panel rebuilds its dropdowns from the altered lists.
        Panel.enabled = false;
        Panel.enabled = true;
        // The null mission still takes an option, so the dropdown has one option per list entry.
        Assert.Equal(CCDS_MissionObjectiveManager.Instance.allMissions.Count, Widget<TMP_Dropdown>("Missions Mission Dropdown").options.Count);

        OpenTab("Vehicle");
        // With the null entry first, index 2 is the car that was at index 1 before.
        Widget<TMP_Dropdown>("Vehicle Vehicle Dropdown").value = 2;
        Click("Vehicle Spawn Vehicle Button");
        Assert.Contains(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude), t => t.name == "City Sports Car(Clone)");
    }

    [Fact]
    public void TheHostTypesIntoAFieldWhoseNameHasSpacesWhenItIsQuoted()
    {
        OpenTab("Multiplayer");
        // The quotes keep the spaces inside the field's name, and the word after them is the text
        // typed.
        Program.Apply("type \"Multiplayer Room Name Input\" Night");
        Assert.Equal("Night", Widget<TMP_InputField>("Multiplayer Room Name Input").text);
    }
}
