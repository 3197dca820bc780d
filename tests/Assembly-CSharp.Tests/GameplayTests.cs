/*
 * Drives the city scene with the engine host's clock and checks each rule against what can be seen
 * afterwards: the countdown before free roam, a timed mission and its reward, score turning into
 * money, paying a police fine, night lights, the garage marker's trip to the menu and back, the
 * repair station and the informer's message queue. EngineHost.Step advances one frame and
 * EngineHost.Run a span of seconds. Each wait is picked to land just past the timing under test.
 * Money is read before each change and compared after it, so the checks hold whatever the saved
 * balance was.
 */
using QualeVo.CCDS;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>C1, C2, C6, C10 and the informer queue, in the city scene.</summary>
public class GameplayTests : CityTest
{
    [Fact]
    public void TheCitySpawnsThePlayersVehicleAndStartsFreeRoamAfterTheCountdown()
    {
        Assert.Equal("City Car(Clone)", player.name);
        Assert.Same(player.CarController, RCCP_SceneManager.Instance.activePlayerVehicle);
        Assert.Equal(CityScene.SpawnPosition, player.transform.position);
        Assert.Equal(CCDS_GameStates.GameState.Countdown, gameplay.gameState);
        // Control is read after one frame, while the countdown is still running, and it must be
        // off.
        EngineHost.Step();
        Assert.False(player.CanControl);

        // 3.1 s is just past the countdown. The state is then Started, control is back, and the
        // default mission is current without counting as being on a mission.
        EngineHost.Run(3.1f);
        Assert.Equal(CCDS_GameStates.GameState.Started, gameplay.gameState);
        Assert.True(player.CanControl);
        Assert.Same(CCDS_Settings.Instance.defaultMission, gameplay.currentMission);
        Assert.False(gameplay.OnMission);
    }

    [Fact]
    public void AMissionCountsDownTimesAndEndsWithItsRewardOrNone()
    {
        // Lets the opening countdown finish, so StartMission begins from free roam.
        EngineHost.Run(3.1f);
        var mission = new GameObject("Race").AddComponent<CCDS_MissionObjective_FreeRoam_MP>();
        mission.timeLimited = true;
        mission.time = 60f;
        mission.reward = 500;
        gameplay.currentMission = mission;
        // StartMission(1f) starts a one-second countdown. A frame later control is off and
        // OnMission is already true.
        gameplay.StartMission(1f);
        EngineHost.Step();
        Assert.False(player.CanControl);
        Assert.True(gameplay.OnMission);
        // AddTime adds seconds to the current limit: 60 + 15 = 75.
        gameplay.AddTime(15);
        Assert.Equal(75f, gameplay.timeLimit);
        // 1.1 s covers the one-second mission countdown, after which the car is controllable
        // again.
        EngineHost.Run(1.1f);
        Assert.True(player.CanControl);

        int money = CCDS_SaveGameManager.saveData.playerMoney;
        // A successful completion adds the mission's reward of 500 to the saved money, turns the
        // mission object off, leaves the mission and sets timeLimit to -1.
        gameplay.MissionCompleted(true);
        Assert.Equal(money + 500, CCDS_SaveGameManager.saveData.playerMoney);
        Assert.False(mission.gameObject.activeSelf);
        Assert.False(gameplay.OnMission);
        Assert.Equal(-1f, gameplay.timeLimit);
        // The informer's text carries the reward on a second line.
        Assert.Equal("Mission Completed\nRewarded: $ 500!", CCDS_UI_Informer.Instance.infoText.text);

        // The same mission completed as failed pays nothing, so the money stays at money + 500.
        gameplay.currentMission = mission;
        gameplay.MissionCompleted(false);
        Assert.Equal(money + 500, CCDS_SaveGameManager.saveData.playerMoney);
    }

    [Fact]
    public void ScoreTurnsIntoMoneyAndAFineIsPaidToBeFree()
    {
        int money = CCDS_SaveGameManager.saveData.playerMoney;
        // A drift score of 250 is paid out as 250 dollars within 1.1 s.
        player.score_Drift = 250f;
        EngineHost.Run(1.1f);
        Assert.Equal(money + 250, CCDS_SaveGameManager.saveData.playerMoney);

        EngineHost.Run(2f);
        // The car is busted with a 300 fine and its control taken away. Paying the fine leaves
        // money + 250 - 300, clears busted and gives control back.
        player.busted = true;
        player.policeFineMoney = 300f;
        RCCP.SetControl(player.CarController, false);
        gameplay.PayFineToBeFree();
        Assert.Equal(money + 250 - 300, CCDS_SaveGameManager.saveData.playerMoney);
        Assert.False(player.busted);
        Assert.True(player.CanControl);
    }

    [Fact]
    public void AtNightTheHeadlightsAndTrafficLightsAreOn()
    {
        // At night, 1.6 s later, the low beams are on and every traffic vehicle is in night mode.
        // NotEmpty stops Assert.All from passing on an empty list.
        gameplay.isDay = false;
        EngineHost.Run(1.6f);
        Assert.True(player.CarController.Lights.lowBeamHeadlights);
        Assert.NotEmpty(RTC_SceneManager.Instance.allVehicles);
        Assert.All(RTC_SceneManager.Instance.allVehicles, v => Assert.True(v.isNight));
    }

    [Fact]
    public void SittingInTheGarageMarkerGoesToTheMainMenuWhosePlayButtonGoesBack()
    {
        EngineHost.Run(3.1f);
        // The car is placed on the garage marker after the countdown. The marker still leads to
        // the menu although a second car appears 2 m away for 0.1 s and is then moved 30 m off.
        RCCP.Transport(player.CarController, CityScene.GaragePosition, Quaternion.identity);
        EngineHost.Run(1f);
        var other = Object.Instantiate(Resources.Load<GameObject>("Player Vehicles/City Car"), CityScene.GaragePosition + new Vector3(2f, 0f, 0f), Quaternion.identity);
        EngineHost.Run(0.1f);
        other.transform.position += new Vector3(0f, 0f, 30f);
        EngineHost.Run(1.4f);
        // Counting from the arrival, the scene is still the city at 1 + 0.1 + 1.4 = 2.5 s and has
        // become the menu by 3.5 s.
        Assert.Equal("city", SceneManager.GetActiveScene().name);
        EngineHost.Run(1f);
        Assert.Equal("menu", SceneManager.GetActiveScene().name);
        Assert.NotNull(Object.FindAnyObjectByType<CCDS_UI_MainMenuManager>());

        // Clicking Play in the menu loads the city again within one frame, with a player assigned
        // to the gameplay manager.
        Assert.True(UnityEngine.EventSystems.PointerInput.Click(GameObject.Find("Button Play")));
        EngineHost.Step();
        Assert.Equal("city", SceneManager.GetActiveScene().name);
        Assert.NotNull(CCDS_GameplayManager.Instance.player);
    }

    [Fact]
    public void TheRepairStationRepairsOnlyADamagedCar()
    {
        EngineHost.Run(3.1f);
        // Placed 12 m short of the station along x, 0.4 m lower and facing +x, so holding the
        // throttle drives the car into it.
        RCCP.Transport(player.CarController, CityScene.RepairPosition - new Vector3(12f, 0.4f, 0f), Quaternion.Euler(0f, 90f, 0f));
        player.health = 40f;
        Input.Hold(KeyCode.UpArrow);
        // RunUntil gives up after 6 s. Health must reach exactly 100 and the informer must report
        // the repair.
        Assert.True(CameraFrames.RunUntil(() => player.health == 100f, 6f));
        Assert.Equal("Vehicle repaired! Health restored to 100%", CCDS_UI_Informer.Instance.infoText.text);

        Input.Release(KeyCode.UpArrow);
        // With the repair flag cleared and the queue empty, entering the trigger at full health
        // must neither start a repair nor queue or show a message.
        CCDS_UI_Informer.Instance.ClearQueue();
        player.CarController.Damage.repairNow = false;
        CCDS_RepairStation station = Object.FindAnyObjectByType<CCDS_RepairStation>();
        station.OnTriggerEnter(player.GetComponentInChildren<BoxCollider>());
        Assert.False(player.CarController.Damage.repairNow);
        Assert.Equal(0, CCDS_UI_Informer.Instance.GetQueueCount());
        Assert.False(CCDS_UI_Informer.Instance.IsDisplaying());
    }

    [Fact]
    public void TheInformerShowsQueuedMessagesOneAfterAnotherOnce()
    {
        CCDS_UI_Informer informer = CCDS_UI_Informer.Instance;
        // A and then B twice are queued in one frame.
        informer.Info("A");
        informer.Info("B");
        informer.Info("B");
        EngineHost.Step();
        // The first message shows on the next frame and is hidden by 1.6 s. After a 0.2 s gap B
        // shows, and by its end nothing is shown or queued, so the second B never appears.
        Assert.Equal("A", informer.infoText.text);
        Assert.True(informer.content.activeSelf);
        EngineHost.Run(1.6f);
        Assert.False(informer.content.activeSelf);
        EngineHost.Run(0.2f);
        Assert.Equal("B", informer.infoText.text);
        EngineHost.Run(1.6f);
        Assert.False(informer.content.activeSelf);
        Assert.Equal(0, informer.GetQueueCount());
    }

    [Fact]
    public void TheChangeableWheelsAreLoadedFromResources()
    {
        // Both wheel models are expected, in this order, matched by the names of their wheel
        // objects.
        Assert.Equal(new[] { "Wheel Model 0", "Wheel Model 1" }, System.Array.ConvertAll(CCDS_ChangableWheels.Instance.wheels, w => w.wheel.name));
    }
}
