using Photon.Pun;
using Photon.Realtime;
using Photon.StandIn;
using UnityEngine;
using Xunit;

/// <summary>N1: a traffic car's owner sends its state at its distance tier's rate; a remote copy follows it and takes its colour.</summary>
public class TrafficSyncTests : TrafficRoomTest
{
    private readonly Player other;

    public TrafficSyncTests()
    {
        other = LoopbackServer.AddRemotePlayer("Other");
        EngineHost.Step();
    }

    [Fact]
    public void OwnerSendsItsStateAndARemoteCopyFollowsItWithItsColour()
    {
        RTC_CarController owned = PhotonNetwork.InstantiateRoomObject("Traffic Car", new Vector3(0f, 0.5f, 0f), Quaternion.identity).GetComponent<RTC_CarController>();
        RTC_CarController copy = LoopbackServer.InstantiateRemote(other, "Traffic Car", new Vector3(0f, 0.5f, -3f), Quaternion.identity).GetComponent<RTC_CarController>();
        owned.ApplyReceivedColor(Color.red);
        for (int i = 0; i < 120; i++) {
            EngineHost.Step();
            SentStream sent = LoopbackServer.LastSentStream(owned.GetComponent<PhotonView>().ViewID);
            if (sent != null)
                LoopbackServer.DeliverStream(copy.GetComponent<PhotonView>(), new SentStream(copy.GetComponent<PhotonView>().ViewID, other, sent.SentServerTime, sent.Values));
        }
        object[] values = LoopbackServer.LastSentStream(owned.GetComponent<PhotonView>().ViewID).Values;
        Assert.True(Vector3.Distance(owned.transform.position, (Vector3)values[0]) < 1f);
        Assert.Equal(Color.red, (Color)values[7]);
        Assert.Equal(Color.red, copy.syncedBodyColor);
        Assert.NotNull(copy.wheels[0].wheelCollider.GetComponent<RTC_WheelRPMCorrection>());
        Assert.True(owned.speed > 5f);
        Assert.True(Vector3.Distance(copy.transform.position, owned.transform.position) < 3f);
    }

    [Fact]
    public void TheTierFollowsTheDistanceToTheSpawnerWithoutPlayers()
    {
        new GameObject("RTC_TrafficSpawner").AddComponent<RTC_TrafficSpawner>().transform.position = new Vector3(0f, 0f, 100f);
        PhotonView near = PhotonNetwork.InstantiateRoomObject("Traffic Car", new Vector3(0f, 0.5f, 90f), Quaternion.identity).GetComponent<PhotonView>();
        PhotonView medium = PhotonNetwork.InstantiateRoomObject("Traffic Car", new Vector3(0f, 0.5f, 0f), Quaternion.identity).GetComponent<PhotonView>();
        foreach (PhotonView view in new[] { near, medium })
            view.GetComponent<RTC_CarController>().cruiseSpeed = 0f;
        EngineHost.Run(1.5f);
        Assert.Equal((byte)0, (byte)LoopbackServer.LastSentStream(near.ViewID).Values[8]);
        Assert.Equal((byte)1, (byte)LoopbackServer.LastSentStream(medium.ViewID).Values[8]);
    }
}
