using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using Photon.StandIn;
using QualeVo.CCDS;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

/// <summary>M1 to M6: the city's mission markers and missions, alone and in a room of the stand-in.</summary>
public class MissionTests : CityTest
{
    /// <summary>
    /// Yaw 180 makes the car face -z, the direction the race course runs from RaceStart in
    /// DriveAlong.
    /// </summary>
    private static readonly Quaternion South = Quaternion.Euler(0f, 180f, 0f);

    private static string Info => CCDS_UI_Informer.Instance.infoText.text;

    private static int Money => CCDS_SaveGameManager.saveData.playerMoney;

    /// <summary>
    /// Looked up by the marker object's name on every call, so each test sees the scene as it is at
    /// that moment.
    /// </summary>
    private static CCDS_Marker_MultiplayerMission Marker(string name) => GameObject.Find(name).GetComponent<CCDS_Marker_MultiplayerMission>();

    /// <summary>
    /// The cast throws if the marker holds a different kind of mission.
    /// </summary>
    private static T Mission<T>(string marker) where T : ACCDS_Mission => (T)Marker(marker).mission;

    /// <summary>
    /// Read from the first MeshRenderer under the marker and compared with its visual effects'
    /// disabled, cooldown and available colours.
    /// </summary>
    private static Color Ring(CCDS_Marker_MultiplayerMission marker) => marker.GetComponentInChildren<MeshRenderer>().material.color;

    /// <summary>Free roam has begun: the player can drive to the markers. The traffic (no part of these jobs, and slow) is off.</summary>
    public MissionTests()
    {
        CCDS.ToggleTrafficPermanently(false);
        // 3.1 s covers the opening countdown.
        EngineHost.Run(3.1f);
    }

    private CCDS_Player Driver => gameplay.player;

    /// <summary>The reward was paid (the driving's score adds a few dollars more).</summary>
    private static void AssertPaid(int reward, int moneyBefore)
    {
        // With a reward of 0 this checks that at most 20 dollars came in, so a failed mission has
        // paid nothing.
        Assert.InRange(Money - moneyBefore, reward, reward + 20);
    }

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        // Positions match within 0.1 m, and both vectors appear in the failure message.
        Assert.True(Vector3.Distance(expected, actual) < 0.1f, expected + " != " + actual);
    }

    /// <summary>Drives the player's car into the marker and waits for its zone to take it in.</summary>
    private void Enter(CCDS_Marker_MultiplayerMission marker)
    {
        // Placed exactly on the marker, unrotated. 0.1 s lets the zone's trigger take the car in.
        RCCP.Transport(Driver.CarController, marker.transform.position, Quaternion.identity);
        EngineHost.Run(0.1f);
    }

    /// <summary>Enters the marker, presses the confirm key and waits out the mission's countdown.</summary>
    private void Start(string marker)
    {
        Enter(Marker(marker));
        // A single press of the configured confirm key. 3.2 s covers the mission's countdown, and
        // the state must then be Started.
        Input.Press(CCDS_Settings.Instance.missionConfirmKey);
        EngineHost.Run(3.2f);
        Assert.Equal(CCDS_GameStates.GameState.Started, gameplay.gameState);
    }

    /// <summary>Drives the player's car into the trigger (a gate, a cone, the finish line).</summary>
    private void DriveInto(Component trigger)
    {
        // 0.4 m below the trigger's origin and facing south. 0.05 s lets the trigger fire, with
        // little time off the mission clock.
        RCCP.Transport(Driver.CarController, trigger.transform.position + new Vector3(0f, -0.4f, 0f), South);
        EngineHost.Run(0.05f);
    }

    /// <summary>Drives the player's car at that speed into the suspect from 5 m behind, for that long.</summary>
    private void Ram(ACCDS_Vehicle suspect, float speed, float seconds)
    {
        // Placed 5 m behind the suspect with its heading, then given the speed along that heading
        // so it closes the gap.
        RCCP.Transport(Driver.CarController, suspect.transform.position + suspect.transform.forward * -5f, suspect.transform.rotation);
        Driver.CarController.Rigid.linearVelocity = suspect.transform.forward * speed;
        EngineHost.Run(seconds);
    }

    /// <summary>Moves the car along the race course, a frame at each distance from the start (offset sideways by x).</summary>
    private static void DriveAlong(RCCP_CarController car, float x, params float[] distances)
    {
        // Each distance costs one teleport and one frame, so the race sees the car at every point.
        // The extra frame at the end lets the last position be processed.
        foreach (float distance in distances) {
            RCCP.Transport(car, CityMissions.RaceStart + new Vector3(x, 0f, -distance), South);
            EngineHost.Step();
        }
        EngineHost.Step();
    }

    /// <summary>Joins a room through the network manager; the city respawns the player's car as a network car.</summary>
    private void JoinRoom()
    {
        // Connects first, then creates the room after 0.2 s. The 2.5 s that follow cover the join
        // and the respawn, after which the player's car must be owned locally.
        CCDS_NetworkManager.Instance.ConnectToPhoton();
        EngineHost.Run(0.2f);
        CCDS_NetworkManager.Instance.CreateRoom("missions");
        EngineHost.Run(2.5f);
        Assert.True(PhotonNetwork.InRoom);
        Assert.True(Driver.GetComponent<PhotonView>().IsMine);
    }

    [Fact]
    public void AMarkerShowsItsCardAndPromptAndTheMobileButtonStartsItsMission()
    {
        // A settings asset outlives the test: mobile controls are turned off again whatever happens.
        RCCP_Settings.Instance.mobileControllerEnabled = true;
        try {
            // No interaction button exists before the marker is entered.
            CCDS_Marker_MultiplayerMission marker = Marker("Checkpoint Marker");
            GameObject button = GameObject.Find("Mission Interaction Button");
            Assert.Null(button);

            // Entering fills the card with the mission's name, type, 20 s limit and $1,000 reward,
            // and the informer prompts with the Y key.
            Enter(marker);
            CCDS_UI_MultiplayerMarkerUI card = marker.GetComponentInChildren<CCDS_UI_MultiplayerMarkerUI>();
            Assert.Equal(new[] { "Checkpoint Run", "Checkpoint", "Time: 20s", "$1,000" }, new[] { card.missionNameText.text, card.missionTypeText.text, card.timeLimitText.text, card.rewardText.text });
            Assert.Equal("Press <b><color=#FFA500>Y</color></b> to start Checkpoint Run!", Info);
            button = GameObject.Find("Mission Interaction Button");
            // Clicking the mobile button starts the mission just as the key does. After 0.05 s the
            // checkpoint mission is current and counting down, the car is at its start, the button
            // is hidden and the ring shows the disabled colour.
            Assert.True(PointerInput.Click(button));
            EngineHost.Run(0.05f);

            Assert.Equal("Checkpoint Mission", gameplay.currentMission.name);
            Assert.Equal(CCDS_GameStates.GameState.Countdown, gameplay.gameState);
            AssertNear(CityMissions.CheckpointStart, Driver.transform.position);
            Assert.False(button.activeSelf);
            Assert.Equal(marker.GetComponentInChildren<CCDS_MarkerVisualEffects>().colorDisabled, Ring(marker));
        } finally {
            RCCP_Settings.Instance.mobileControllerEnabled = false;
        }
    }

    [Fact]
    public void TheCheckpointRunIsWonByDrivingThroughEveryGateAndTheMarkerCoolsDownItsCardShowingIt()
    {
        int money = Money;
        Start("Checkpoint Marker");
        CCDS_Marker_MultiplayerMission marker = Marker("Checkpoint Marker");
        CCDS_UI_MultiplayerMarkerUI card = marker.GetComponentInChildren<CCDS_UI_MultiplayerMarkerUI>();
        // The card's status panel starts hidden, with alpha near 0.
        CanvasGroup status = card.transform.Find("Status Panel").GetComponent<CanvasGroup>();
        Assert.True(status.alpha < 0.01f);
        var mission = Mission<CCDS_MissionObjective_Checkpoint_MP>("Checkpoint Marker");
        // Every gate in order, iterating over a copy of the gate list taken before any is passed.
        foreach (CCDS_MissionObjective_CheckpointItem_MP gate in mission.checkpoints.ToList())
            DriveInto(gate);

        // All gates passed: $1,000 is paid, the mission object is off, the default mission is
        // current again and the ring shows its cooldown colour.
        AssertPaid(1000, money);
        Assert.False(mission.gameObject.activeSelf);
        Assert.Same(CCDS_Settings.Instance.defaultMission, gameplay.currentMission);
        CCDS_MarkerVisualEffects ring = marker.GetComponentInChildren<CCDS_MarkerVisualEffects>();
        Assert.Equal(ring.colorCooldown, Ring(marker));
        // The card's cooldown text pops as it shows, and the status panel behind it comes in.
        Assert.True(card.cooldownCountdownText.transform.localScale.x > 1.1f);

        // Cooling down, the marker takes no one in; after its cooldown it is available again.
        Enter(marker);
        // Inside the zone during the cooldown the status panel is shown, and Y starts nothing.
        Assert.True(status.alpha > 0.5f);
        Input.Press(KeyCode.Y);
        EngineHost.Step();
        Assert.False(mission.gameObject.activeSelf);
        // The wait is split so the informer queue can be emptied 0.5 s before the cooldown ends.
        // The message that follows must then be the availability notice, and the ring must be back
        // to its available colour.
        EngineHost.Run(marker.markerCooldown - 0.5f);
        CCDS_UI_Informer.Instance.ClearQueue();
        EngineHost.Run(0.5f);
        Assert.Equal(ring.colorAvailable, Ring(marker));
        Assert.Equal("Checkpoint Run marker is available again!", Info);
    }

    [Fact]
    public void PassingAGatePlaysItsSoundWhoseObjectIsGoneOnceItHasPlayed()
    {
        Start("Checkpoint Marker");
        CCDS_MissionObjective_CheckpointItem_MP gate = Mission<CCDS_MissionObjective_Checkpoint_MP>("Checkpoint Marker").checkpoints[0];
        DriveInto(gate);
        AudioSource sound = gate.GetComponentInChildren<AudioSource>();
        // The gate's sound plays from a one-shot, auto-destroying source no longer than 1 s. After
        // the clip's length that source is gone while the gate stays active.
        Assert.True(sound.isPlaying && sound.GetComponent<RCCP_AudioSourceAutoDestroy>() && sound.clip.length <= 1f);
        EngineHost.Run(sound.clip.length);
        Assert.True(gate.isActiveAndEnabled && !sound);
    }

    [Fact]
    public void EachGateAddsItsSecondsOnceTheTargetMovesOnAndTheTimeRunningOutFails()
    {
        int money = Money;
        var mission = Mission<CCDS_MissionObjective_Checkpoint_MP>("Checkpoint Marker");
        // A 2 s limit, set before Start, makes the time run out quickly.
        mission.time = 2f;
        Start("Checkpoint Marker");
        // The target starts at the first gate's position.
        Assert.Equal(mission.checkpoints[0].transform.position, mission.currentTarget);
        float before = gameplay.timeLimit;
        DriveInto(mission.checkpoints[0]);
        // Each gate adds 5 s. The lower bound allows 0.1 s for the time that ran while the car was
        // driven in.
        Assert.InRange(gameplay.timeLimit, before + 5f - 0.1f, before + 5f);
        // A frame later the target is the second gate and 2 gates remain, so the run has three.
        EngineHost.Step();
        Assert.Equal(mission.checkpoints[1].transform.position, mission.currentTarget);
        Assert.Equal(2, mission.remainingCheckpoints);

        before = gameplay.timeLimit;
        // Passing the first gate again adds nothing: the limit only falls.
        DriveInto(mission.checkpoints[0]);
        Assert.True(gameplay.timeLimit < before);

        // Running just past the remaining limit fails the mission with nothing paid.
        EngineHost.Run(gameplay.timeLimit + 0.1f);
        Assert.False(mission.gameObject.activeSelf);
        AssertPaid(0, money);
    }

    [Fact]
    public void InARoomTheCheckpointRunStartsFromASpawnSlotAndEndsWhenTheMasterTimesOut()
    {
        JoinRoom();
        CCDS_Marker_MultiplayerMission marker = Marker("Checkpoint Marker");
        var mission = Mission<CCDS_MissionObjective_Checkpoint_MP>("Checkpoint Marker");
        mission.time = 2f;
        Start("Checkpoint Marker");
        // In a room the car starts on the first spawn slot under the mission's start, not on the
        // start itself, and it is the only mission player.
        AssertNear(mission.transportToThisLocation.transform.GetChild(0).position, Driver.transform.position);
        Assert.Same(Driver, mission.missionPlayers.Single());

        // By 2.2 s the mission has timed out and the default mission is current. 0.4 s later the
        // mission object is off and the marker is cooling down.
        EngineHost.Run(2.2f);
        Assert.Same(CCDS_Settings.Instance.defaultMission, gameplay.currentMission);
        EngineHost.Run(0.4f);
        Assert.False(mission.gameObject.activeSelf);
        Assert.Equal(marker.GetComponentInChildren<CCDS_MarkerVisualEffects>().colorCooldown, Ring(marker));
    }

    [Fact]
    public void TheRaceIsWonByCrossingTheFinishFirst()
    {
        int money = Money;
        Start("Race Marker");
        var race = Mission<CCDS_MissionObjective_Race_MP>("Race Marker");
        // The race spawns one AI racer, which is under control.
        ACCDS_Vehicle racer = race.racers.Single();
        Assert.Equal("AI Racer(Clone)", racer.name);
        Assert.True(racer.CarController.canControl);

        // The course is covered at 40, 80, 120 and 150 m before the finish. Winning pays $2,000,
        // and a frame later the AI racer has been destroyed.
        DriveAlong(Driver.CarController, 0f, 40f, 80f, 120f, 150f);
        DriveInto(race.finisher);
        AssertPaid(2000, money);
        EngineHost.Step();
        Assert.True(racer == null);
    }

    [Fact]
    public void RacersArePlacedByDistanceAndTheRaceIsLostWhenTheAIRacerFinishesFirst()
    {
        int money = Money;
        Start("Race Marker");
        var race = Mission<CCDS_MissionObjective_Race_MP>("Race Marker");
        ACCDS_Vehicle racer = race.racers.Single();
        // The AI racer, 6 m to the side, has reached 50 m while the player is still near the
        // start: percentage and percentageOver both read 2, the player being behind.
        DriveAlong(racer.CarController, -6f, 40f, 50f);
        Assert.Equal(2f, race.percentage);
        Assert.Equal(2f, race.percentageOver);
        // The player at 70 m is past the racer's 50 m, and percentage becomes 1.
        DriveAlong(Driver.CarController, 0f, 40f, 70f);
        Assert.Equal(1f, race.percentage);

        // The racer crossing the finish first ends the race as lost: it is marked finished, the
        // mission is off and nothing is paid.
        RCCP.Transport(racer.CarController, race.finisher.transform.position + new Vector3(-6f, -0.4f, 0f), South);
        EngineHost.Run(0.05f);
        Assert.True(racer.finished);
        Assert.False(race.gameObject.activeSelf);
        AssertPaid(0, money);
    }

    [Fact]
    public void InARoomTheMasterNamesTheFirstFinisherTheRaceWinner()
    {
        JoinRoom();
        int money = Money;
        Start("Race Marker");
        var race = Mission<CCDS_MissionObjective_Race_MP>("Race Marker");
        // In a room no AI racer is spawned.
        Assert.Empty(race.racers);
        DriveAlong(Driver.CarController, 0f, 40f, 80f, 120f, 150f);
        DriveInto(race.finisher);
        // Crossing the finish pays nothing at once. The $2,000 arrives within 0.5 s, and the race
        // object is off 0.3 s after that.
        AssertPaid(0, money);
        EngineHost.Run(0.5f);
        AssertPaid(2000, money);
        EngineHost.Run(0.3f);
        Assert.False(race.gameObject.activeSelf);
    }

    [Fact]
    public void ThePursuitIsWonByRammingTheSuspectUntilItIsWreckedItsHealthBarFollowing()
    {
        int money = Money;
        Start("Pursuit Marker");
        var pursuit = Mission<CCDS_MissionObjective_Pursuit_MP>("Pursuit Marker");
        ACCDS_Vehicle suspect = pursuit.pursuitVehicle;
        CCDS_HealthBar bar = suspect.GetComponentInChildren<CCDS_HealthBar>();
        // Up to 9 rams at 30 m/s for 0.3 s each, stopping once the suspect is destroyed or no
        // longer alive. After every ram it survives, its health must have dropped, the bar must
        // show health / 100 and the bar must sit at the suspect's position plus its offset.
        for (int ram = 1; ram < 10 && suspect != null && suspect.IsAlive; ram++) {
            Ram(suspect, 30f, 0.3f);
            if (suspect != null && suspect.IsAlive) {
                Assert.True(suspect.health < 100f);
                Assert.Equal(suspect.health / 100f, bar.DamageSlider.value, 3);
                AssertNear(suspect.transform.position + bar.positionOffset, bar.transform.position);
            }
        }
        // The wrecked suspect pays $3,000 and the pursuit object is off.
        AssertPaid(3000, money);
        Assert.False(pursuit.gameObject.activeSelf);
    }

    [Fact]
    public void PursuitDamageFollowsTheImpactAndTheSuspectEscapingInTimeFails()
    {
        int money = Money;
        var pursuit = Mission<CCDS_MissionObjective_Pursuit_MP>("Pursuit Marker");
        // A 4 s limit, so the suspect escapes soon.
        pursuit.time = 4f;
        Start("Pursuit Marker");
        ACCDS_Vehicle suspect = pursuit.pursuitVehicle;
        // The suspect's control is taken away, and 0.2 s pass before the rams.
        suspect.SetControlWithLock(false);
        EngineHost.Run(0.2f);

        // Below 2.5 m/s a touch does no harm; a ram takes mass x speed / 6000 x damageMP.
        Ram(suspect, 2f, 1.5f);
        Assert.Equal(100f, suspect.health);
        Ram(suspect, 10f, 0.4f);
        // At 10 m/s the damage is 1350 × 10 / 6000 = 2.25 × damageMP. The range allows 1 more
        // below this and uses 9 m/s, 2.025 × damageMP, for its upper bound.
        Assert.InRange(suspect.health, 100f - 1350f * 10f / 6000f * suspect.damageMP - 1f, 100f - 1350f * 9f / 6000f * suspect.damageMP);

        // The limit runs out with the suspect still alive, so the pursuit fails and nothing is
        // paid.
        EngineHost.Run(gameplay.timeLimit + 0.1f);
        Assert.False(pursuit.gameObject.activeSelf);
        AssertPaid(0, money);
    }

    [Fact]
    public void InARoomThePlayerWhoWrecksTheSuspectWinsItsDamageSentToAll()
    {
        JoinRoom();
        // A remote player is in the room as well.
        LoopbackServer.AddRemotePlayer("Other");
        int money = Money;
        Start("Pursuit Marker");
        ACCDS_Vehicle suspect = Mission<CCDS_MissionObjective_Pursuit_MP>("Pursuit Marker").pursuitVehicle;
        // The suspect's view is owned locally.
        Assert.True(suspect.PhotonViewComp.IsMine);
        for (int ram = 0; ram < 5 && suspect.IsAlive; ram++)
            Ram(suspect, 30f, 0.3f);
        // After the wreck, the room's pursuitLastHit property holds the local actor number, an
        // RPC_ApplyDamage with its fourth parameter true has been sent, and $3,000 is paid.
        Assert.Equal(PhotonNetwork.LocalPlayer.ActorNumber, PhotonNetwork.CurrentRoom.CustomProperties["pursuitLastHit"]);
        Assert.Contains(LoopbackServer.SentRpcs, r => r.MethodName == "RPC_ApplyDamage" && (bool)r.Parameters[3]);
        AssertPaid(3000, money);
    }

    [Fact]
    public void TheTrailblazerIsWonByHittingEveryConeEachAddingTime()
    {
        int money = Money;
        Start("Trailblazer Marker");
        var trailblazer = Mission<CCDS_MissionObjective_Trailblazer_MP>("Trailblazer Marker");
        CCDS_MissionObjective_TrailblazerItem_MP first = trailblazer.obstacles[0];
        float before = gameplay.timeLimit;
        DriveInto(first);
        // The first cone is marked as hit, plays its sound and adds 2 s, again with 0.1 s allowed
        // for the drive in.
        Assert.True(first.collided);
        Assert.True(first.GetComponentInChildren<AudioSource>().isPlaying);
        Assert.InRange(gameplay.timeLimit, before + 2f - 0.1f, before + 2f);
        // The remaining cones, iterated over a copy, complete the mission for $1,500.
        foreach (CCDS_MissionObjective_TrailblazerItem_MP cone in trailblazer.obstacles.Skip(1).ToList())
            DriveInto(cone);
        AssertPaid(1500, money);
        Assert.False(trailblazer.gameObject.activeSelf);
    }

    [Fact]
    public void InARoomTrailblazerPlayersWithEqualHitsWhenTheTimeRunsOutDrawAndLose()
    {
        JoinRoom();
        int money = Money;
        Player other = LoopbackServer.AddRemotePlayer("Other");
        CCDS_Marker_MultiplayerMission marker = Marker("Trailblazer Marker");
        // The remote player's m property holds the marker's view id as a string, and the start RPC
        // then carries an int array of two entries.
        LoopbackServer.SetRemotePlayerProperties(other, new Hashtable { { "m", marker.GetComponent<PhotonView>().ViewID.ToString() } });
        EngineHost.Step();
        var trailblazer = Mission<CCDS_MissionObjective_Trailblazer_MP>("Trailblazer Marker");
        // A 1 s limit.
        trailblazer.time = 1f;
        Start("Trailblazer Marker");
        Assert.Equal(2, LoopbackServer.SentRpcs.Single(r => r.MethodName == "RPC_StartMultiplayerMission").Parameters.OfType<int[]>().First().Length);

        // Both hit two cones; the other player has timed out, then the master (a participant) does too.
        LoopbackServer.SetRemotePlayerProperties(other, new Hashtable { { "hits", 2 }, { "timedOut", true } });
        DriveInto(trailblazer.obstacles[0]);
        DriveInto(trailblazer.obstacles[1]);
        CCDS_UI_Informer.Instance.ClearQueue();
        // Just past the limit the informer shows Time's up!, and 1.8 s later the draw. Nothing is
        // paid and the default mission is back.
        EngineHost.Run(gameplay.timeLimit + 0.2f);
        Assert.Equal("Time's up!", Info);
        EngineHost.Run(1.8f);
        Assert.Equal("Trailblazer draw!", Info);
        AssertPaid(0, money);
        Assert.Same(CCDS_Settings.Instance.defaultMission, gameplay.currentMission);
        // The single completion RPC's first four parameters must be -1, 2, 0 and true.
        object[] result = LoopbackServer.SentRpcs.Single(r => r.MethodName == "RPC_Mission_TrailblazerComplete").Parameters;
        Assert.Equal(new object[] { -1, 2, 0, true }, result.Take(4));
    }

    [Fact]
    public void AnObjectivePositionCreatesAndClearsItsFourChildSlots()
    {
        CCDS_MissionObjectivePosition start = Mission<CCDS_MissionObjective_Race_MP>("Race Marker").transportToThisLocation;
        // The start position has four slot children, P1_Spawn to P4_Spawn, in that order.
        Assert.Equal(new[] { "P1_Spawn", "P2_Spawn", "P3_Spawn", "P4_Spawn" }, Enumerable.Range(0, 4).Select(i => start.transform.GetChild(i).name));
        // After ClearChildPositions, the child count is read a frame later and must be zero.
        start.ClearChildPositions();
        EngineHost.Step();
        Assert.Equal(0, start.transform.childCount);
        // With a spacing of 3, slot 1 sits at RaceStart plus (3, 0, -3) turned to the south, which
        // is (-3, 0, 3).
        start.gridSpacing = 3f;
        start.CreateChildPositions();
        Assert.Equal(CityMissions.RaceStart + South * new Vector3(3f, 0f, -3f), start.transform.GetChild(1).position);
        // Creating slots under a slot leaves the start with its 4 children.
        start.transform.GetChild(1).GetComponent<CCDS_MissionObjectivePosition>().CreateChildPositions();
        Assert.Equal(4, start.transform.childCount);
    }

    [Fact]
    public void ASpawnSlotFallsBackToAFreeOneThenToTheStartSpreadByIndex()
    {
        var mission = Mission<CCDS_MissionObjective_Checkpoint_MP>("Checkpoint Marker");
        Transform slots = mission.transportToThisLocation.transform;
        // Player 7 has no assigned index yet, so no spawn position is found.
        Assert.False(mission.GetPlayerSpawnPosition(7, out _, out _));
        // With index 1 assigned, the position is slot 1's.
        mission.PreAssignSpawnIndex(7, 1);
        Assert.True(mission.GetPlayerSpawnPosition(7, out Vector3 position, out _));
        Assert.Equal(slots.GetChild(1).position, position);

        // A car on the slot: the first free slot instead.
        RCCP_CarController parked = RCCP.SpawnRCC(Resources.Load<GameObject>("AI Vehicles/AI Racer").GetComponent<RCCP_CarController>(), slots.GetChild(1).position, South, false, false, false);
        Assert.True(mission.GetPlayerSpawnPosition(7, out position, out _));
        // Slot 1 is taken by the parked car, so the position is slot 0's.
        Assert.Equal(slots.GetChild(0).position, position);

        // No slots: the start itself, spread along x by the index.
        Object.DestroyImmediate(parked.gameObject);
        mission.transportToThisLocation.ClearChildPositions();
        EngineHost.Step();
        Assert.True(mission.GetPlayerSpawnPosition(7, out position, out _));
        // The expected position is exactly one minSafeSpawnDistance to the right of the start.
        Assert.Equal(slots.position + Vector3.right * gameplay.minSafeSpawnDistance, position);
    }
}
