/*
 * TrafficRoomTest is the shared base. It registers the traffic car prefab as a resource, lays a
 * 600 by 600 ground, builds a spawner with a PhotonView and the sync component and a cap of two
 * cars, and connects. TrafficTests runs the city's own spawner through quick-joining a room, a
 * late joiner and leaving. TrafficSpawnerTests joins a room whose master already has a room-object
 * car, then loses that master. ChannelSelectorTests clicks the chat scene's channel selectors.
 * View ID 0 marks a car with no assigned network view ID.
 */
using System.Linq;
using Photon.Pun;
using Photon.StandIn;
using QualeVo.CCDS;
using UnityEngine;
using Xunit;

/// <summary>The base of traffic tests: a ground, the traffic car prefab, a spawner as the city has it with its two single-player cars, connected.</summary>
public abstract class TrafficRoomTest : EngineTest
{
    protected readonly RTC_TrafficSpawner spawner;

    protected TrafficRoomTest()
    {
        Resources.Register("Traffic Car", Vehicles.TrafficCar("Traffic Car").gameObject);
        Scenes.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(600f, 1f, 600f));
        // The spawner spawns only the one registered prefab, at most two at a time.
        spawner = new GameObject("RTC_TrafficSpawner", typeof(PhotonView), typeof(RTC_TrafficSpawner), typeof(RTC_TrafficSpawnerPhotonSync)).GetComponent<RTC_TrafficSpawner>();
        spawner.trafficVehicles = new[] { Resources.Load<GameObject>("Traffic Car").GetComponent<RTC_CarController>() };
        spawner.maximumActiveVehicles = 2;
        PhotonNetwork.ConnectUsingSettings();
        EngineHost.Run(0.1f);
    }
}

/// <summary>N2: the city's traffic in a quick-joined room: the master's room objects, named by its RPCs and the late joiner's state; plain cars again after leaving.</summary>
public class TrafficTests : CityTest
{
    /// <summary>
    /// Views of the cars still present and active. Destroyed or disabled entries are dropped before
    /// their IDs are read.
    /// </summary>
    private static PhotonView[] Views(RTC_TrafficSpawner spawner) => spawner.spawnedTrafficVehicles.Where(v => v && v.gameObject.activeSelf).Select(v => v.GetComponent<PhotonView>()).ToArray();

    [Fact]
    public void TheMasterReplacesItsCarsWithRoomObjectsThatItsRpcsNameAndLeavingBringsPlainCarsBack()
    {
        RTC_TrafficSpawner spawner = RTC_SceneManager.Instance.spawner;
        EngineHost.Run(1f);
        // Before connecting, all 26 active cars have view ID 0.
        Assert.Equal(26, Views(spawner).Count(v => v.ViewID == 0));

        CCDS_NetworkManager.Instance.ConnectToPhoton();
        EngineHost.Run(0.2f);
        CCDS_NetworkManager.Instance.JoinRandomRoom();
        EngineHost.Run(1f);
        int[] ids = Views(spawner).Select(v => v.ViewID).ToArray();
        Assert.Equal(26, spawner.spawnedTrafficVehicles.Count);
        // After joining as master there are still 26 cars, and every active car's ID lies in
        // 1–999.
        Assert.All(ids, id => Assert.InRange(id, 1, 999));

        // After a joiner arrives, the cap drops to 25 for one frame and is then restored. The RPCs
        // sent must include an enable, and every toggle must name only the IDs seen above.
        CityMultiplayer.Remote("join Bob");
        spawner.maximumActiveVehicles = 25;
        EngineHost.Step();
        spawner.maximumActiveVehicles = 26;
        EngineHost.Run(3.5f);
        SentRpc[] toggles = LoopbackServer.SentRpcs.Where(r => r.MethodName == "RPC_DisableVehicle" || r.MethodName == "RPC_EnableVehicle").ToArray();
        Assert.Contains(toggles, r => r.MethodName == "RPC_EnableVehicle");
        Assert.All(toggles, r => Assert.Contains((int)r.Parameters[0], ids));
        // Exactly one RPC_ReceiveTrafficState is sent, and its array holds the same IDs in any
        // order.
        int[] state = (int[])LoopbackServer.SentRpcs.Single(r => r.MethodName == "RPC_ReceiveTrafficState").Parameters[0];
        Assert.Equal(ids.OrderBy(id => id), state.OrderBy(id => id));

        // After leaving, there are 26 cars again, all back to view ID 0.
        CCDS_NetworkManager.Instance.LeaveRoom();
        EngineHost.Run(1f);
        Assert.Equal(26, spawner.spawnedTrafficVehicles.Count);
        Assert.Equal(26, Views(spawner).Count(v => v.ViewID == 0));
    }
}

/// <summary>N2: another player's spawner drops its own cars for the master's room objects; made master, it keeps them.</summary>
public class TrafficSpawnerTests : TrafficRoomTest
{
    [Fact]
    public void AnotherPlayerTakesTheMastersCarsAndKeepsThemAsMaster()
    {
        // The spawner's two own cars exist before joining the remote room. Once the master's
        // room-object car is instantiated, both are destroyed and the list holds only that car.
        EngineHost.Run(0.1f);
        RTC_CarController[] own = spawner.spawnedTrafficVehicles.ToArray();
        LoopbackServer.CreateRemoteRoom("Alice's Room", 4, null, "Alice");
        PhotonNetwork.JoinRoom("Alice's Room");
        EngineHost.Step();
        Photon.Realtime.Player alice = PhotonNetwork.MasterClient;
        RTC_CarController master = LoopbackServer.InstantiateRemote(alice, "Traffic Car", new Vector3(0f, 0.5f, 60f), Quaternion.identity, true).GetComponent<RTC_CarController>();
        EngineHost.Run(0.5f);
        Assert.Equal(2, own.Length);
        Assert.All(own, v => Assert.True(v == null));
        Assert.Equal(new[] { master }, spawner.spawnedTrafficVehicles);

        // When the master leaves, this client becomes master. It keeps the inherited car first in
        // the list and fills up to its cap of two.
        LoopbackServer.RemoveRemotePlayer(alice);
        EngineHost.Run(0.1f);
        Assert.True(PhotonNetwork.IsMasterClient);
        Assert.Equal(2, spawner.spawnedTrafficVehicles.Count);
        Assert.Equal(master, spawner.spawnedTrafficVehicles[0]);
    }
}

/// <summary>U8: the chat demo's channel selectors, in the "chat" scene as the start builds it, show their channels when clicked.</summary>
public class ChannelSelectorTests : EngineTest
{
    [Fact]
    public void ClickingEachSelectorShowsItsChannelsMessages()
    {
        // The chat scene is registered and loaded. Clicking each channel's object must put that
        // channel's message in the current channel text.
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
