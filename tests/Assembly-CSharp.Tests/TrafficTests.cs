using System.Linq;
using Photon.Pun;
using Photon.StandIn;
using UnityEngine;
using Xunit;

/// <summary>The base of traffic tests: a ground, the traffic car prefab registered, and a room of the stand-in.</summary>
public abstract class TrafficRoomTest : EngineTest
{
    protected TrafficRoomTest()
    {
        Resources.Register("Traffic Car", Vehicles.TrafficCar("Traffic Car").gameObject);
        Scenes.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(600f, 1f, 600f));
        PhotonNetwork.ConnectUsingSettings();
        EngineHost.Run(0.1f);
        PhotonNetwork.CreateRoom("traffic");
        EngineHost.Run(0.1f);
    }
}

/// <summary>N2: the traffic spawner in a room, its enable/disable RPCs and the full state for a late joiner.</summary>
public class TrafficTests : TrafficRoomTest
{
    private readonly RTC_TrafficSpawner spawner;

    public TrafficTests()
    {
        var go = new GameObject("RTC_TrafficSpawner", typeof(PhotonView));
        spawner = go.AddComponent<RTC_TrafficSpawner>();
        go.AddComponent<RTC_TrafficSpawnerPhotonSync>();
        spawner.trafficVehicles = new[] { Resources.Load<GameObject>("Traffic Car").GetComponent<RTC_CarController>() };
        spawner.maximumActiveVehicles = 3;
    }

    [Fact]
    public void MasterSpawnsRoomCarsAndSendsEnableAndDisableToOthers()
    {
        Assert.True(PhotonNetwork.IsMasterClient);
        EngineHost.Run(1f);
        Assert.Equal(3, spawner.spawnedTrafficVehicles.Count(v => v.gameObject.activeSelf));
        Assert.All(spawner.spawnedTrafficVehicles, v => Assert.Equal(spawner.Container, v.transform.parent));
        Assert.True(spawner.spawnedTrafficVehicles[0].speed > 1f);

        LoopbackServer.AddRemotePlayer("Other");
        spawner.maximumActiveVehicles = 2;
        EngineHost.Step();
        Assert.Equal(2, spawner.spawnedTrafficVehicles.Count(v => v.gameObject.activeSelf));
        Assert.Contains(LoopbackServer.SentRpcs, r => r.MethodName == "RPC_DisableVehicle");

        spawner.maximumActiveVehicles = 3;
        EngineHost.Step();
        Assert.Equal(3, spawner.spawnedTrafficVehicles.Count(v => v.gameObject.activeSelf));
        Assert.Contains(LoopbackServer.SentRpcs, r => r.MethodName == "RPC_EnableVehicle");
    }

    [Fact]
    public void ALateJoinerGetsTheFullTrafficState()
    {
        EngineHost.Run(1f);
        LoopbackServer.AddRemotePlayer("Late");
        EngineHost.Run(4f);
        var state = LoopbackServer.SentRpcs.Single(r => r.MethodName == "RPC_ReceiveTrafficState");
        Assert.Equal(3, ((int[])state.Parameters[0]).Length);
        Assert.All((bool[])state.Parameters[1], Assert.True);
    }
}

/// <summary>U8: the chat demo's channel selectors, in the "chat" scene as the start builds it, show their channels when clicked.</summary>
public class ChannelSelectorTests : EngineTest
{
    [Fact]
    public void ClickingEachSelectorShowsItsChannelsMessages()
    {
        Scenes.Register();
        UnityEngine.SceneManagement.SceneManager.LoadScene("chat");
        EngineHost.Step();
        UnityEngine.UI.Text shown = Object.FindAnyObjectByType<Photon.Chat.DemoChat.ChatNewGui>().CurrentChannelText;

        Assert.True(UnityEngine.EventSystems.PointerInput.Click(GameObject.Find("Channel general")));
        Assert.Equal("anna: hi all", shown.text);
        Assert.True(UnityEngine.EventSystems.PointerInput.Click(GameObject.Find("Channel help")));
        Assert.Equal("ben: how do I drift?", shown.text);
    }
}
