/*
 * Runs the city and menu scenes against a loopback Photon server to check the multiplayer flow end
 * to end. It covers entering the online marker and picking a region, browsing, creating and
 * joining rooms, and respawning the car on the network and back. It also covers the scoreboard,
 * nametags, marker occupancy, stat syncing, and recovery from failed connections and drops. Each
 * test advances the engine by single steps or timed runs, then reads Photon state, scene objects
 * found by name and the informer's last message. GoOnline and InARoom build on each other, so
 * later tests start connected or already in a room, while LoopbackServer makes the rooms and
 * players of other clients.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.StandIn;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>C3, C4, C7 and the scoreboard and nametags of C8: the city's online marker, multiplayer panel, network manager and in-game UI.</summary>
public class MultiplayerTests : CityTest
{
    /// <summary>
    /// Re-read on every access, so after a scene load it returns whatever the singleton holds at
    /// that moment.
    /// </summary>
    private static CCDS_NetworkManager Network => CCDS_NetworkManager.Instance;

    /// <summary>
    /// The informer's current message; tests clear its queue first when the next message must be
    /// the one checked.
    /// </summary>
    private static string InfoText => CCDS_UI_Informer.Instance.infoText.text;

    /// <summary>
    /// Returns null when no active object has the name, so Assert.Null on a panel means it is
    /// closed or hidden.
    /// </summary>
    private static GameObject Named(string name)
    {
        // Inactive objects are excluded on purpose, so a deactivated panel reads as gone.
        return Array.Find(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude), t => t.name == name)?.gameObject;
    }

    private static void Click(string name)
    {
        // The name doubles as the assertion message, so a failed click reports which control it
        // was.
        Assert.True(PointerInput.Click(Named(name)), name);
        // One step lets the click's handlers run before the caller checks anything.
        EngineHost.Step();
    }

    private static void Type(string name, string text)
    {
        // Same pattern as Click, typing the text into the named field and stepping once.
        Assert.True(PointerInput.Type(Named(name), text), name);
        EngineHost.Step();
    }

    /// <summary>The car put in the online marker, the confirmation clicked: connected, in the lobby, the menu up.</summary>
    private void GoOnline()
    {
        // Places the car straight onto the marker instead of driving there; the short run lets the
        // marker open its confirm panel.
        RCCP.Transport(player.CarController, CityMultiplayer.MarkerPosition, Quaternion.identity);
        EngineHost.Run(0.05f);
        Click("Button Enter Multiplayer");
        EngineHost.Run(0.05f);
        Assert.True(PhotonNetwork.InLobby);
    }

    /// <summary>A remote room as another player's client makes it.</summary>
    private static Room RemoteRoom(string name, int maxPlayers = 8, bool started = true, string missionType = "FreeRoam")
    {
        // The gameStarted, missionType and maxPlayers arguments are what the random-join test
        // varies to exclude rooms; scene is fixed at 1.
        return LoopbackServer.CreateRemoteRoom(name, maxPlayers, new Hashtable { { "gameStarted", started }, { "missionType", missionType }, { "scene", 1 } });
    }

    [Fact]
    public void DrivingIntoTheOnlineMarkerConfirmsARegionThenBrowsesAndJoinsARoom()
    {
        // The saved region "jp" must preselect index 4 of the dropdown's 13 options, checked
        // below.
        CCDS_SaveGameManager.saveData.preferredRegion = "jp";
        // 3.1 s lets the scene finish starting before the car is driven.
        EngineHost.Run(3.1f);
        Input.Hold(KeyCode.UpArrow);
        // Drives forward at most 300 frames, stopping as soon as the confirm panel appears.
        for (int i = 0; i < 300 && !Named("Multiplayer Confirm Panel"); i++)
            EngineHost.Step();
        Input.Release(KeyCode.UpArrow);
        // Down is held through the confirmation and released only after the connection step.
        Input.Hold(KeyCode.DownArrow);
        TMP_Dropdown region = Named("Dropdown Region").GetComponent<TMP_Dropdown>();
        Assert.Equal(13, region.options.Count);
        Assert.Equal(4, region.value);

        // Index 2 maps to "eu", which must reach both Photon's fixed region and the save data.
        region.value = 2;
        Click("Button Enter Multiplayer");
        EngineHost.Run(0.05f);
        Input.Release(KeyCode.DownArrow);
        Assert.Equal("eu", PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion);
        Assert.Equal("eu", CCDS_SaveGameManager.saveData.preferredRegion);
        Assert.Equal("Online - In Lobby", Named("Multiplayer Status Text").GetComponent<TMP_Text>().text);
        Assert.True(Named("Button Quick Join").GetComponent<UnityEngine.UI.Button>().interactable);

        // With no rooms yet, the browser shows its placeholder text.
        Click("Button Browse Rooms");
        Assert.Equal("No rooms available. Create one!", Named("No Rooms Text").GetComponent<TMP_Text>().text);
        RemoteRoom("Alice's Room");
        // One step is enough for a new room to reach the list; the creating player counts as 1 of
        // the default 8.
        EngineHost.Step();
        Assert.Equal("Alice's Room", Named("Room Name").GetComponent<TMP_Text>().text);
        Assert.Equal("1/8", Named("Room Players").GetComponent<TMP_Text>().text);
        Room bobs = RemoteRoom("Bob's Room");
        EngineHost.Step();
        Assert.Equal(2, Array.FindAll(UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Exclude), t => t.name == "Room Name").Length);
        // Removing Bob's only player empties his room, which must drop its row and leave Alice's
        // alone.
        LoopbackServer.RemoveRemotePlayer(bobs.GetPlayer(1));
        EngineHost.Run(0.05f);
        Assert.Equal("Alice's Room", Array.Find(UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Exclude), t => t.name == "Room Name").text);
        Assert.Single(Array.FindAll(UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Exclude), t => t.name == "Room Name"));
        Click("Button Join Room");
        EngineHost.Step();
        Assert.Equal("Alice's Room", PhotonNetwork.CurrentRoom.Name);
        EngineHost.Run(1.1f);
        // Within 1.1 s of joining, the multiplayer panel must be gone.
        Assert.Null(Named("Multiplayer Main Panel"));
    }

    [Fact]
    public void QuickJoinWithNoRoomCreatesOneAndLeavingShowsTheMenuAgainForJoinByCode()
    {
        // Counters record how often each static event fires; the finally block unhooks them so
        // later tests don't inherit the handlers.
        int joined = 0, left = 0;
        Action<string> onJoined = name => joined++;
        Action onLeft = () => left++;
        CCDS_Events.OnNetworkRoomJoined += onJoined;
        CCDS_Events.OnNetworkRoomLeft += onLeft;
        try {
            GoOnline();
            // With no remote rooms, quick join must create one named after the nickname, with the
            // local player as master client, gameStarted true and free roam.
            Click("Button Quick Join");
            EngineHost.Run(0.1f);
            Assert.StartsWith(PhotonNetwork.NickName + "'s Room ", PhotonNetwork.CurrentRoom.Name);
            Assert.True(PhotonNetwork.IsMasterClient && Network.IsMultiplayer && joined == 1);
            Assert.Equal(true, PhotonNetwork.CurrentRoom.CustomProperties["gameStarted"]);
            Assert.Equal("FreeRoam", Network.GetCurrentMissionType());

            EngineHost.Run(1f);
            // Tab opens the scoreboard, which holds the leave button, so it stays held through the
            // click.
            Input.Hold(KeyCode.Tab);
            EngineHost.Step();
            Click("Button Leave Room");
            Input.Release(KeyCode.Tab);
            EngineHost.Run(0.05f);
            Assert.False(PhotonNetwork.InRoom);
            Assert.Equal(1, left);
            Assert.NotNull(Named("Multiplayer Main Menu"));

            // Join by code looks the room up by its exact name; the count of 2 is Bob's remote
            // player plus the local one.
            RemoteRoom("Bob's Private Room");
            Click("Button Join By Code");
            Type("RoomCodeInput", "Bob's Private Room");
            Click("Button Confirm Join");
            EngineHost.Step();
            Assert.Equal("Bob's Private Room", PhotonNetwork.CurrentRoom.Name);
            Assert.Equal(2, PhotonNetwork.CurrentRoom.PlayerCount);
        } finally {
            CCDS_Events.OnNetworkRoomJoined -= onJoined;
            CCDS_Events.OnNetworkRoomLeft -= onLeft;
        }
    }

    [Fact]
    public void CreatingARoomRespawnsTheCarOnTheNetworkKeepingItsStateAndLeavingGivesItBack()
    {
        // Health and drift score set before going online must survive the respawn as a networked
        // car.
        EngineHost.Run(3.1f);
        player.health = 80f;
        player.score_Drift = 300f;
        GoOnline();
        // Position saved now to check that both respawns put the car back in place.
        Vector3 at = player.transform.position;
        Click("Button Create Room");
        Type("RoomNameInput", "Test Room");
        Named("Slider Max Players").GetComponent<UnityEngine.UI.Slider>().value = 4f;
        Click("Button Confirm Create");
        // 2.5 s covers room creation and the respawn of the car.
        EngineHost.Run(2.5f);
        Assert.Equal("Test Room", PhotonNetwork.CurrentRoom.Name);
        Assert.Equal(4, PhotonNetwork.CurrentRoom.MaxPlayers);

        CCDS_Player online = gameplay.player;
        Assert.NotSame(player, online);
        // The offline car has been destroyed, so Unity's bool conversion of it is false.
        Assert.False(player);
        // Photon gives views created by a player IDs above 1000 (actor number times 1000 plus a
        // count), while scene views stay below 1000.
        Assert.True(online.GetComponent<PhotonView>().IsMine && online.GetComponent<PhotonView>().ViewID > 1000);
        Assert.True(Vector3.Distance(at, online.transform.position) < 0.5f);
        Assert.Equal(80f, online.health);
        // At least 300 rather than equal, since the drift score feeds into Score alongside other
        // scores.
        Assert.True(online.Score >= 300f);
        Hashtable stats = PhotonNetwork.LocalPlayer.CustomProperties;
        Assert.Equal(80f, stats["health"]);
        Assert.Equal(online.Score, stats["totalScore"]);
        Assert.Equal(CCDS_SaveGameManager.saveData.playerName, online.playerName);
        Assert.Equal(online.playerName, stats["playerName"]);
        // The online marker is hidden while in a room and comes back a second after leaving.
        Assert.False(Named("CCDS_Marker_Multiplayer"));

        Network.LeaveRoom();
        EngineHost.Run(1f);
        CCDS_Player offline = gameplay.player;
        Assert.False(online);
        // The car after leaving has a scene view ID again, in the same place and with the same
        // health and score.
        Assert.True(offline.GetComponent<PhotonView>().ViewID < 1000);
        Assert.True(Vector3.Distance(at, offline.transform.position) < 0.5f);
        Assert.Equal(80f, offline.health);
        Assert.True(offline.Score >= 300f);
        EngineHost.Run(1f);
        Assert.True(Named("CCDS_Marker_Multiplayer"));
    }

    /// <summary>Online and in a room of its own, the car respawned on the network.</summary>
    private void InARoom()
    {
        GoOnline();
        Click("Button Quick Join");
        EngineHost.Run(2.5f);
        Assert.True(PhotonNetwork.InRoom && gameplay.player.GetComponent<PhotonView>().IsMine);
    }

    [Fact]
    public void ARemotePlayerShowsOnTheScoreboardHeldOnTabUntilItLeaves()
    {
        InARoom();
        // Remote takes a command string; "join Alice" adds a remote player with her car.
        CityMultiplayer.Remote("join Alice");
        // Gives Alice a score and the on-mission flag that the scoreboard must show.
        LoopbackServer.SetRemotePlayerProperties(Array.Find(PhotonNetwork.PlayerListOthers, p => p.NickName == "Alice"), new Hashtable { { "totalScore", 1250f }, { "onMission", true } });
        Input.Hold(KeyCode.Tab);
        EngineHost.Step();
        Assert.Equal("Room: " + PhotonNetwork.CurrentRoom.Name, Named("Scoreboard Room Name Text").GetComponent<TMP_Text>().text);
        Assert.Equal("2 / 8 Players", Named("Scoreboard Player Count Text").GetComponent<TMP_Text>().text);
        TMP_Text[] rows = Named("Scoreboard Player List").GetComponentsInChildren<TMP_Text>();
        // The local row shows totalScore from the player's properties, rounded to an integer.
        string score = "Score: " + Mathf.RoundToInt((float)PhotonNetwork.LocalPlayer.CustomProperties["totalScore"]);
        // Each player gives four texts in order: name, score, ping and status. The host carries
        // the [HOST] and (You) marks, and a remote player's unknown ping shows as "--".
        Assert.Equal(new[] { "[HOST] " + PhotonNetwork.NickName + " (You)", score, "Ping: 0ms", "Free Roam", "Alice", "Score: 1250", "Ping: --ms", "[IN MISSION]" },
            Array.ConvertAll(rows, t => t.text));

        CityMultiplayer.Remote("leave Alice");
        EngineHost.Step();
        // After Alice leaves, only the local player's four texts remain, while Tab is still held.
        Assert.Equal(4, Named("Scoreboard Player List").GetComponentsInChildren<TMP_Text>().Length);
        Input.Release(KeyCode.Tab);
        EngineHost.Step();
        // Releasing Tab closes the scoreboard.
        Assert.Null(Named("Scoreboard Panel"));
    }

    [Fact]
    public void ARemotePlayersCarGetsANametagWithItsNameAndHealthFadingWithDistance()
    {
        InARoom();
        CityMultiplayer.Remote("join Alice");
        // 1.1 s lets Alice's car spawn and its nametag appear.
        EngineHost.Run(1.1f);
        GameObject tag = Named("Nametag_Alice");
        // Actor 2 is Alice, since the local player created the room as actor 1.
        CCDS_Player alice = gameplay.GetPlayerByActorNumber(2);
        Assert.Equal("Alice - HP: 100", tag.GetComponentInChildren<TMP_Text>().text);
        // At 30 m straight ahead, the tag must be fully opaque and sit at the screen point 3 m
        // above the car.
        alice.transform.position = Camera.main.transform.position + Camera.main.transform.forward * 30f;
        EngineHost.Step();
        Assert.Equal(1f, tag.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(Camera.main.WorldToScreenPoint(alice.transform.position + Vector3.up * 3f), tag.transform.position);
        // The local player's own car gets no nametag.
        Assert.Null(Named("Nametag_" + PhotonNetwork.NickName));

        alice.health = 40f;
        // At 65 m the tag fades to about half, and the health change shows in the text on the next
        // step.
        alice.transform.position = Camera.main.transform.position + Camera.main.transform.forward * 65f;
        EngineHost.Step();
        Assert.Equal("Alice - HP: 40", tag.GetComponentInChildren<TMP_Text>().text);
        Assert.Equal(0.5f, tag.GetComponent<CanvasGroup>().alpha, 2);

        CityMultiplayer.Remote("leave Alice");
        EngineHost.Run(1.1f);
        // After Alice leaves, her tag is destroyed within 1.1 s.
        Assert.False(tag);
    }

    [Fact]
    public void LeavingARoomHidesAtOnceAndThenRemovesTheNametagsOfThePlayersInIt()
    {
        InARoom();
        CityMultiplayer.Remote("join Alice");
        EngineHost.Run(1.1f);
        GameObject tag = Named("Nametag_Alice");
        gameplay.GetPlayerByActorNumber(2).transform.position = Camera.main.transform.position + Camera.main.transform.forward * 30f;
        // Tab is held to reach the leave button on the scoreboard.
        Input.Hold(KeyCode.Tab);
        EngineHost.Step();
        Assert.Equal(1f, tag.GetComponent<CanvasGroup>().alpha);
        Click("Button Leave Room");
        EngineHost.Run(0.05f);
        // The tag is hidden at once on leaving, before it is destroyed a second later.
        Assert.Equal(0f, tag.GetComponent<CanvasGroup>().alpha);
        EngineHost.Run(1f);
        Assert.False(tag);
    }

    [Fact]
    public void AFailedConnectionOrJoinLeavesThePlayerDrivingInSinglePlayer()
    {
        EngineHost.Run(3.1f);
        // Only the next connection attempt fails; later ones succeed.
        LoopbackServer.FailNextConnect(DisconnectCause.ExceptionOnConnect);
        RCCP.Transport(player.CarController, CityMultiplayer.MarkerPosition, Quaternion.identity);
        EngineHost.Run(0.05f);
        Click("Button Enter Multiplayer");
        // 10 s is enough for the failure to be reported and the panel to close.
        EngineHost.Run(10f);
        Assert.Equal("Connection failed! Please try again.", InfoText);
        Assert.Null(Named("Multiplayer Main Panel"));
        // The player keeps the same car and control, and stays disconnected.
        Assert.Same(player, gameplay.player);
        Assert.True(player.CanControl && !PhotonNetwork.IsConnected);

        // Moving 15 m off the marker and waiting 5.6 s lets the next transport onto it count as a
        // fresh entry.
        RCCP.Transport(player.CarController, CityMultiplayer.MarkerPosition + new Vector3(15f, 0f, 0f), Quaternion.identity);
        EngineHost.Run(5.6f);
        GoOnline();
        Click("Button Join By Code");
        // Joining a room that doesn't exist must disconnect entirely and close the panel, not
        // leave the player in the lobby.
        Type("RoomCodeInput", "Nobody's Room");
        Click("Button Confirm Join");
        EngineHost.Run(0.1f);
        Assert.False(PhotonNetwork.IsConnected || Network.IsMultiplayer);
        Assert.Null(Named("Multiplayer Main Panel"));
        Assert.Same(player, gameplay.player);

        RCCP.Transport(player.CarController, CityMultiplayer.MarkerPosition + new Vector3(15f, 0f, 0f), Quaternion.identity);
        EngineHost.Run(5.6f);
        RCCP.Transport(player.CarController, CityMultiplayer.MarkerPosition, Quaternion.identity);
        EngineHost.Run(0.1f);
        Assert.NotNull(Named("Multiplayer Confirm Panel"));
        Click("Button Enter Multiplayer");
        EngineHost.Run(0.05f);
        // Clears queued messages so the Back button's message is the one shown, and a count of 0
        // proves nothing else was queued after it.
        CCDS_UI_Informer.Instance.ClearQueue();
        Click("Button Back");
        EngineHost.Run(0.05f);
        Assert.False(PhotonNetwork.IsConnected);
        Assert.Equal("Disconnecting from online services...", InfoText);
        Assert.Equal(0, CCDS_UI_Informer.Instance.GetQueueCount());
    }

    [Fact]
    public void AStartPreferringMultiplayerThatCannotConnectSpawnsThePlayerInSinglePlayer()
    {
        // With the preference set, the city starts with the confirm panel and no player; a failed
        // connect must then spawn the player within 10.5 s.
        CCDS_SaveGameManager.saveData.preferMultiplayer = true;
        UnityEngine.SceneManagement.SceneManager.LoadScene("city");
        EngineHost.Step();
        Assert.Null(CCDS_GameplayManager.Instance.player);
        LoopbackServer.FailNextConnect(DisconnectCause.ExceptionOnConnect);
        Click("Button Enter Multiplayer");
        EngineHost.Run(10.5f);
        Assert.NotNull(CCDS_GameplayManager.Instance.player);
        Assert.False(PhotonNetwork.IsConnected || Network.IsMultiplayer);
    }

    [Fact]
    public void TheMenusToggleSavesThePreferenceForMultiplayerThatTheNextStartOpensThePanelFor()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("menu");
        Click("Toggle Prefer Multiplayer");
        // Replacing the save data before Load proves the toggle was written to storage, not only
        // held in memory.
        CCDS_SaveGameManager.saveData = new CCDS_SaveData();
        CCDS_SaveGameManager.Load();
        UnityEngine.SceneManagement.SceneManager.LoadScene("city");
        EngineHost.Step();
        Assert.NotNull(Named("Multiplayer Confirm Panel"));
        Assert.Null(CCDS_GameplayManager.Instance.player);
    }

    [Fact]
    public void ADefaultRoomNameIsThePlayersNameAndANumber()
    {
        GoOnline();
        Click("Button Create Room");
        // The default name is the nickname, "'s Room " and a four-digit number from 1000 to 9999.
        Assert.Matches("^" + PhotonNetwork.NickName + "'s Room [1-9][0-9]{3}$", Named("RoomNameInput").GetComponent<TMP_InputField>().text);
        // CreateRoom called without the UI must build the same kind of name from playerName and
        // store it in roomName.
        Network.CreateRoom();
        EngineHost.Step();
        Assert.Matches("^" + Network.playerName + "'s Room [1-9][0-9]{3}$", PhotonNetwork.CurrentRoom.Name);
        Assert.Equal(PhotonNetwork.CurrentRoom.Name, Network.roomName);
    }

    [Fact]
    public void ARandomJoinTakesAStartedRoomOfTheMissionTypeAndSizeOrAnyTypeWhenNoneIsSet()
    {
        GoOnline();
        // Each of the first three rooms fails one filter: it has not started, it has 4 seats
        // instead of 8, or its mission type is Race. Only "Free Room" matches.
        RemoteRoom("Not Started", started: false);
        RemoteRoom("Small Room", maxPlayers: 4);
        RemoteRoom("Race Room", missionType: "Race");
        RemoteRoom("Free Room");
        Network.JoinRandomRoom();
        EngineHost.Step();
        Assert.Equal("Free Room", PhotonNetwork.CurrentRoom.Name);

        Network.LeaveRoom();
        EngineHost.Run(0.05f);
        // An empty mission type drops the mission filter, so the Race room becomes eligible.
        Network.missionType = "";
        Network.JoinRandomRoom();
        EngineHost.Step();
        Assert.Equal("Race Room", PhotonNetwork.CurrentRoom.Name);
    }

    [Fact]
    public void MarkerOccupancyIsEachPlayersListOfMarkersInItsProperties()
    {
        GoOnline();
        Network.CreateRoom();
        EngineHost.Step();
        var counts = new System.Collections.Generic.List<string>();
        // Each callback adds one "marker:count" entry, so the list records the order of changes.
        Network.OnMarkerPlayerCountChanged = (marker, count) => counts.Add(marker + ":" + count);
        int local = PhotonNetwork.LocalPlayer.ActorNumber;
        // Registering the local actor writes its marker list to property "m"; another actor's
        // registration doesn't change it.
        Network.RegisterPlayerInMarker(12, local);
        Network.RegisterPlayerInMarker(15, local + 1);
        EngineHost.Step();
        Assert.Equal("12", PhotonNetwork.LocalPlayer.CustomProperties["m"]);
        Player bob = LoopbackServer.AddRemotePlayer("Bob", new Hashtable { { "m", "12,15" } });
        EngineHost.Step();
        // Bob's list of markers 12 and 15 counts him in both, bringing marker 12 to two players.
        LoopbackServer.SetRemotePlayerProperties(bob, new Hashtable { { "m", "12,15" } });
        EngineHost.Step();
        Assert.Equal(new[] { local, bob.ActorNumber }, Network.GetPlayersInMarker(12));

        // Unregistering its only marker leaves the local list as an empty string, not a removed
        // key.
        Network.UnregisterPlayerInMarker(12, local);
        EngineHost.Step();
        Assert.Equal("", PhotonNetwork.LocalPlayer.CustomProperties["m"]);
        LoopbackServer.RemoveRemotePlayer(bob);
        EngineHost.Step();
        Assert.Empty(Network.GetPlayersInMarker(12));
        // After the unregister, marker 12 drops to 1; Bob leaving then takes marker 12 to 0 and
        // marker 15 to 0.
        Assert.Equal(new[] { "12:1", "12:2", "15:1", "12:1", "12:0", "15:0" }, counts);
    }

    [Fact]
    public void StatsGoToThePlayersPropertiesAtOnceOnBigChangesElseEveryHalfSecond()
    {
        InARoom();
        CCDS_Player online = gameplay.player;
        Hashtable stats = PhotonNetwork.LocalPlayer.CustomProperties;
        // A 10-point health drop is pushed within 0.05 s.
        online.health -= 10f;
        EngineHost.Run(0.05f);
        Assert.Equal(online.health, stats["health"]);
        // A further 5-point drop is not sent at once; it arrives only on the half-second update.
        online.health -= 5f;
        EngineHost.Run(0.05f);
        Assert.Equal(online.health + 5f, stats["health"]);
        EngineHost.Run(0.45f);
        Assert.Equal(online.health, stats["health"]);

        // Score and felony changes are sent at once, and so is the busted flag.
        online.score_Stunt += 100f;
        online.felony += 1f;
        EngineHost.Run(0.05f);
        Assert.Equal(online.Score, stats["totalScore"]);
        Assert.Equal(online.felony, stats["felony"]);
        online.busted = true;
        EngineHost.Run(0.05f);
        Assert.Equal(true, stats["isBusted"]);
    }

    [Fact]
    public void ATimeoutRejoinsTheRoomWhileADropByTheServerOnlyTellsWhy()
    {
        InARoom();
        string room = PhotonNetwork.CurrentRoom.Name;
        // Alice keeps a player in the room while the local client is gone, so it still exists to
        // rejoin.
        LoopbackServer.AddRemotePlayer("Alice");
        EngineHost.Step();
        CCDS_UI_Informer.Instance.ClearQueue();
        // A client timeout shows the reconnect message and must rejoin the same room within 1.1 s.
        LoopbackServer.DropConnection(DisconnectCause.ClientTimeout);
        EngineHost.Step();
        Assert.False(PhotonNetwork.IsConnected);
        Assert.Equal("Connection lost. Attempting to reconnect...", InfoText);
        EngineHost.Run(1.1f);
        Assert.Equal(room, PhotonNetwork.CurrentRoom.Name);

        CCDS_UI_Informer.Instance.ClearQueue();
        // A drop by server logic shows one message at once and a longer reason within 1.8 s, and
        // never reconnects.
        LoopbackServer.DropConnection(DisconnectCause.DisconnectByServerLogic);
        EngineHost.Step();
        Assert.Equal("Disconnected from server.", InfoText);
        EngineHost.Run(1.8f);
        Assert.Equal("Disconnected by server. The room may have been closed.", InfoText);
        Assert.False(PhotonNetwork.IsConnected);
    }
}
