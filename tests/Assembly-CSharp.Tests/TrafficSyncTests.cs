/*
 * Builds on TrafficRoomTest: the constructor creates a room, lets the spawner's cars appear and
 * adds a remote player. The tests step the engine and read each car's last sent stream from the
 * loopback server. In the first test, that stream is also delivered to a remote copy, readdressed
 * to the copy's view as if it came from the other player. Stream slot 0 is compared with the
 * position, slot 7 with the body colour, and slot 8 holds the distance tier.
 */
using Photon.Pun;
using Photon.Realtime;
using Photon.StandIn;
using UnityEngine;
using Xunit;

/// <summary>N1: a traffic car that the spawner made a room object on entering the room sends its state at its distance tier's rate; a remote copy follows it and takes its colour.</summary>
public class TrafficSyncTests : TrafficRoomTest
{
    private readonly Player other;

    public TrafficSyncTests()
    {
        EngineHost.Step();
        PhotonNetwork.CreateRoom("traffic");
        EngineHost.Run(0.1f);
        // A second player is added so that a copy can be instantiated as owned by someone else.
        other = LoopbackServer.AddRemotePlayer("Other");
        EngineHost.Step();
    }

    [Fact]
    public void OwnerSendsItsStateAndARemoteCopyFollowsItWithItsColour()
    {
        RTC_CarController owned = spawner.spawnedTrafficVehicles[0];
        // The copy starts 3 units behind the owned car. After 120 relayed frames it must be within
        // 3 units, carry red, and have an RTC_WheelRPMCorrection on its wheel collider.
        RTC_CarController copy = LoopbackServer.InstantiateRemote(other, "Traffic Car", owned.transform.position - owned.transform.forward * 3f, owned.transform.rotation).GetComponent<RTC_CarController>();
        owned.ApplyReceivedColor(Color.red);
        for (int i = 0; i < 120; i++) {
            EngineHost.Step();
            SentStream sent = LoopbackServer.LastSentStream(owned.GetComponent<PhotonView>().ViewID);
            // Only frames in which the owner actually sent a stream are relayed, with the same
            // server time and values.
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
        // With the spawner at z 100 and no players, car 0 at (-20, 0.5, 90) is about 22 units away
        // and car 1 at (20, 0.5, 0) about 102. After 1.5 s they must report tier 0 and tier 1.
        spawner.transform.position = new Vector3(0f, 0f, 100f);
        float[] distances = { 90f, 0f };
        for (int i = 0; i < 2; i++) {
            RTC_CarController car = spawner.spawnedTrafficVehicles[i];
            // Zero cruise speed and zero velocity keep each car where it is placed.
            car.cruiseSpeed = 0f;
            car.Rigid.linearVelocity = Vector3.zero;
            car.transform.SetPositionAndRotation(new Vector3(40f * i - 20f, 0.5f, distances[i]), Quaternion.identity);
        }
        EngineHost.Run(1.5f);
        Assert.Equal((byte)0, (byte)LoopbackServer.LastSentStream(spawner.spawnedTrafficVehicles[0].GetComponent<PhotonView>().ViewID).Values[8]);
        Assert.Equal((byte)1, (byte)LoopbackServer.LastSentStream(spawner.spawnedTrafficVehicles[1].GetComponent<PhotonView>().ViewID).Values[8]);
    }
}
