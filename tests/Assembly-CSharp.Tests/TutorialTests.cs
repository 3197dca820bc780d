/*
 * Plays through tutorial popups in the city, finding the shown popup by its component and reading
 * the save file from disk after each step. Closing a popup with its skip-message button completes
 * it, and the next queued popup is up 0.6 s later. Skip-all sets tutorialsSkipped, after which
 * ShowTutorial refuses later requests.
 */
using System.IO;
using QualeVo.CCDS;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using ID = QualeVo.CCDS.CCDS_TutorialData.TutorialID;

/// <summary>T1: tutorial popups in the city, shown in turn, completed into the save file, skipped for good.</summary>
public class TutorialTests : CityTest
{
    private static CCDS_TutorialManager Tutorials => CCDS_TutorialManager.Instance;

    private static CCDS_TutorialPopup Popup => Object.FindAnyObjectByType<CCDS_TutorialPopup>();

    /// <summary>
    /// Parses the JSON file each time it is read, so assertions see what was written to disk rather
    /// than the in-memory data.
    /// </summary>
    private static CCDS_SaveData SaveFile => JsonUtility.FromJson<CCDS_SaveData>(File.ReadAllText(Path.Combine(Application.persistentDataPath, "CCDS_SaveData.json")));

    [Fact]
    public void TutorialsShowInTurnAndClosingOneCompletesItInTheSaveFile()
    {
        // The spawn queued the driving tutorials; the first is up, the next follows its close.
        Assert.Equal("Driving", Popup.titleText.text);
        Assert.True(PointerInput.Click(Popup.skipMessageButton.gameObject));
        EngineHost.Run(0.6f);
        Assert.Equal("Camera", Popup.titleText.text);
        Assert.Equal(new[] { "DrivingControls_Basic" }, SaveFile.completedTutorials);

        // Driving into a mission marker shows the two mission tutorials.
        EngineHost.Run(9f);
        // Left alone for 9 s, the camera popup has closed, and the final list shows that this also
        // completed it.
        Assert.Null(Popup);
        // Transport puts the car on the checkpoint marker, which brings up the two mission
        // tutorials one after the other.
        RCCP.Transport(player.CarController, GameObject.Find("Checkpoint Marker").transform.position, Quaternion.identity);
        EngineHost.Run(0.1f);
        Assert.Equal("Missions", Popup.titleText.text);
        Assert.True(PointerInput.Click(Popup.skipMessageButton.gameObject));
        EngineHost.Run(0.6f);
        Assert.Equal("Mission Types", Popup.titleText.text);
        EngineHost.Run(8.1f);
        Assert.Null(Popup);

        // 4 of 8 tutorials done gives 50 percent.
        Assert.Equal(4 * 100f / 8, Tutorials.GetCompletionPercentage());
        Assert.Equal(new[] { "DrivingControls_Basic", "DrivingControls_Camera", "MissionSystem_Overview", "MissionSystem_Types" }, SaveFile.completedTutorials);
    }

    [Fact]
    public void ATutorialIsRefusedOnceDoneOrWhenAllAreSkipped()
    {
        Assert.True(PointerInput.Click(Popup.skipMessageButton.gameObject));
        EngineHost.Step();
        // A tutorial that has just been completed is refused at once.
        Assert.False(Tutorials.ShowTutorial(ID.DrivingControls_Basic));

        EngineHost.Run(0.6f);
        Assert.True(PointerInput.Click(Popup.skipAllButton.gameObject));
        EngineHost.Step();
        Assert.Null(Popup);
        Assert.True(SaveFile.tutorialsSkipped);
        // After skip-all, a tutorial not yet shown is refused, and no popup appears within the
        // next second.
        Assert.False(Tutorials.ShowTutorial(ID.MissionSystem_Overview));
        EngineHost.Run(1f);
        Assert.Null(Popup);
    }
}
