using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.StandIn;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The city's multiplayer: the online-menu marker 20 m ahead of the spawn, and on a canvas of their own the
/// multiplayer panel (the confirmation with its region dropdown, then the menu: quick join, create room, join by
/// code, browse rooms, back), the in-game scoreboard (held on Tab, with "Button Leave Room"), the nametags of the
/// other players, and the chat manager with its panel (Return opens the input, "ChatInput" takes the text).
/// Other players come from the Photon stand-in's server, through the host's "remote" command.
/// </summary>
public static class CityMultiplayer
{
    /// <summary>The online-menu marker: drive into it to open the multiplayer panel.</summary>
    public static readonly Vector3 MarkerPosition = new Vector3(0f, 1f, 20f);

    /// <summary>Builds the multiplayer objects inactive and adds them to the scene's roots, to be woken with the rest.</summary>
    public static void Build(List<GameObject> roots)
    {
        GameObject marker = CityScene.Trigger(Scenes.Root(roots, "CCDS_Marker_Multiplayer"), MarkerPosition, new Vector3(6f, 2f, 6f));
        CCDS_Marker_Multiplayer online = marker.AddComponent<CCDS_Marker_Multiplayer>();
        online.UI = Vehicles.Child(marker, "Online UI").transform;
        online.markerCooldown = 5f;

        GameObject chat = Scenes.Root(roots, "CCDS_ChatManager");
        chat.AddComponent<PhotonView>();
        chat.AddComponent<CCDS_ChatManager>().OnChatMessageReceived += (sender, text, color) => Debug.Log("City: chat " + sender + ": " + text);

        GameObject canvas = Scenes.Canvas(roots, "CCDS_Multiplayer_Canvas");

        EngineHost.BuildingAssets = true;
        GameObject roomRow = Row("Room Row", "Room Name", "Room Players", "Room Scene");
        Button("Button Join Room", (RectTransform)roomRow.transform, new Vector2(260f, 0f), "");
        GameObject scoreRow = Row("Scoreboard Row", "Row Name", "Row Score", "Row Ping", "Row Mission");
        GameObject nametag = Nametag();
        GameObject chatMessage = ChatMessage();
        EngineHost.BuildingAssets = false;

        CCDS_UI_MultiplayerPanel panel = Panel(canvas.transform);
        panel.roomItemPrefab = roomRow;
        CCDS_UI_MultiplayerIngame scoreboard = canvas.AddComponent<CCDS_UI_MultiplayerIngame>();
        scoreboard.multiplayerPanel = Scenes.Widget("Scoreboard Panel", canvas.transform, Vector2.zero, new Vector2(700f, 500f)).gameObject;
        RectTransform board = (RectTransform)scoreboard.multiplayerPanel.transform;
        scoreboard.roomNameText = Label("Scoreboard Room Name Text", board, new Vector2(0f, 220f), "");
        scoreboard.playerCountText = Label("Scoreboard Player Count Text", board, new Vector2(0f, 180f), "");
        scoreboard.playerListContent = Scenes.Widget("Scoreboard Player List", board, Vector2.zero, new Vector2(660f, 300f));
        scoreboard.playerListItemPrefab = scoreRow;
        panel.leaveRoomButton = Button("Button Leave Room", board, new Vector2(0f, -210f), "Leave Room");

        CCDS_UI_NametagManager nametags = canvas.AddComponent<CCDS_UI_NametagManager>();
        nametags.nametagCanvas = canvas.GetComponent<Canvas>();
        nametags.nametagContainer = Scenes.Stretch(Scenes.Widget("Nametag Container", canvas.transform, Vector2.zero, Vector2.zero));
        nametags.nametagPrefab = nametag;

        RectTransform chatPanel = Scenes.Widget("Chat Panel", canvas.transform, new Vector2(-700f, -300f), new Vector2(480f, 360f));
        CCDS_UI_ChatPanel chatUI = chatPanel.gameObject.AddComponent<CCDS_UI_ChatPanel>();
        chatUI.chatPanel = chatPanel.gameObject;
        chatUI.messageContainer = Scenes.Widget("Chat Messages", chatPanel, new Vector2(0f, 30f), new Vector2(460f, 280f));
        chatUI.inputPanel = Scenes.Widget("Chat Input Panel", chatPanel, new Vector2(0f, -155f), new Vector2(460f, 40f)).gameObject;
        chatUI.inputField = Scenes.Widget("ChatInput", chatUI.inputPanel.transform, new Vector2(-60f, 0f), new Vector2(340f, 40f)).gameObject.AddComponent<TMP_InputField>();
        chatUI.sendButton = Button("Button Send Chat", (RectTransform)chatUI.inputPanel.transform, new Vector2(175f, 0f), "Send");
        chatUI.chatMessagePrefab = chatMessage;

        // The start logs the network's progress (each handler once, however often the scene loads).
        CCDS_Events.OnMultiplayerMarkerEntered -= LogMarker;
        CCDS_Events.OnMultiplayerMarkerEntered += LogMarker;
        CCDS_Events.OnNetworkRoomJoined -= LogJoined;
        CCDS_Events.OnNetworkRoomJoined += LogJoined;
        CCDS_Events.OnNetworkRoomLeft -= LogLeft;
        CCDS_Events.OnNetworkRoomLeft += LogLeft;
        CCDS_Events.OnNetworkDisconnected -= LogDisconnected;
        CCDS_Events.OnNetworkDisconnected += LogDisconnected;
    }

    private static void LogMarker(CCDS_Marker_Multiplayer marker)
    {
        Debug.Log("City: in the online marker; the multiplayer panel is up.");
    }

    private static void LogJoined(string room)
    {
        Debug.Log("City: joined room '" + room + "' as actor " + PhotonNetwork.LocalPlayer.ActorNumber + ".");
    }

    private static void LogLeft()
    {
        Debug.Log("City: left the room.");
    }

    private static void LogDisconnected(string cause)
    {
        Debug.Log("City: disconnected (" + cause + ").");
    }

    /// <summary>
    /// Host input, the other players as the Photon stand-in's server plays them: "remote join NAME" (enters the
    /// local client's room, spawns its car and registers it, as a client does), "remote leave NAME",
    /// "remote room NAME" (a room that NAME made, in the lobby), "remote chat NAME TEXT", "remote drop CAUSE"
    /// (the server drops the local client) and "remote fail CAUSE" (the next connect fails).
    /// </summary>
    public static void Remote(string command)
    {
        string[] parts = command.Split(' ', 3);
        string name = parts.Length > 1 ? parts[1] : "";
        Player remote = System.Array.Find(PhotonNetwork.PlayerListOthers, p => p.NickName == name);
        switch (parts[0]) {
            case "join":
                remote = LoopbackServer.AddRemotePlayer(name, new Hashtable { { "totalScore", 0f }, { "onMission", false } });
                EngineHost.Step();
                GameObject car = LoopbackServer.InstantiateRemote(remote, "Player Vehicles/City Car", new Vector3(-8f, 0.6f, 30f), Quaternion.identity);
                LoopbackServer.ReceiveRpc(remote, CCDS_GameplayManager.Instance.PhotonViewComp, "RPC_RegisterPlayer", car.GetComponent<PhotonView>().ViewID, remote.ActorNumber);
                break;
            case "leave":
                LoopbackServer.RemoveRemotePlayer(remote);
                break;
            case "room":
                LoopbackServer.CreateRemoteRoom(name, 8, new Hashtable { { "gameStarted", true }, { "missionType", "FreeRoam" }, { "scene", 1 } }, name);
                break;
            case "chat":
                LoopbackServer.ReceiveRpc(remote, CCDS_ChatManager.Instance.PhotonViewComp, "RPC_ReceiveChatMessage", name, parts.Length > 2 ? parts[2] : "", 1f, 1f, 1f);
                break;
            case "drop":
                LoopbackServer.DropConnection((DisconnectCause)System.Enum.Parse(typeof(DisconnectCause), name));
                break;
            case "fail":
                LoopbackServer.FailNextConnect((DisconnectCause)System.Enum.Parse(typeof(DisconnectCause), name));
                break;
        }
    }

    /// <summary>
    /// The multiplayer panel: the confirmation (shown first) and the main panel with its sections.
    /// </summary>
    private static CCDS_UI_MultiplayerPanel Panel(Transform canvas)
    {
        CCDS_UI_MultiplayerPanel panel = canvas.gameObject.AddComponent<CCDS_UI_MultiplayerPanel>();
        RectTransform confirm = Scenes.Widget("Multiplayer Confirm Panel", canvas, Vector2.zero, new Vector2(700f, 500f));
        panel.multiplayerConfirmPanel = confirm.gameObject;
        panel.confirmTitleText = Label("Confirm Title Text", confirm, new Vector2(0f, 210f), "");
        panel.confirmMessageText = Label("Confirm Message Text", confirm, new Vector2(0f, 100f), "");
        panel.regionInfoText = Label("Region Info Text", confirm, new Vector2(0f, -20f), "");
        panel.regionDropdown = Scenes.Widget("Dropdown Region", confirm, new Vector2(0f, -70f), new Vector2(300f, 40f)).gameObject.AddComponent<TMP_Dropdown>();
        panel.confirmEnterButton = Button("Button Enter Multiplayer", confirm, new Vector2(-150f, -180f), "Go Online");
        panel.confirmCancelButton = Button("Button Cancel Multiplayer", confirm, new Vector2(150f, -180f), "Cancel");

        RectTransform main = Scenes.Widget("Multiplayer Main Panel", canvas, Vector2.zero, new Vector2(700f, 500f));
        panel.mainPanel = main.gameObject;
        panel.titleText = Label("Multiplayer Title Text", main, new Vector2(0f, 220f), "");
        panel.statusText = Label("Multiplayer Status Text", main, new Vector2(0f, 180f), "");

        RectTransform menu = Scenes.Widget("Multiplayer Main Menu", main, Vector2.zero, new Vector2(660f, 320f));
        panel.mainMenuSection = menu.gameObject;
        panel.quickJoinButton = Button("Button Quick Join", menu, new Vector2(0f, 120f), "Quick Join");
        panel.createRoomButton = Button("Button Create Room", menu, new Vector2(0f, 60f), "Create Room");
        panel.joinByCodeButton = Button("Button Join By Code", menu, new Vector2(0f, 0f), "Join By Code");
        panel.browseRoomsButton = Button("Button Browse Rooms", menu, new Vector2(0f, -60f), "Browse Rooms");
        panel.backButton = Button("Button Back", menu, new Vector2(0f, -120f), "Back");

        RectTransform create = Scenes.Widget("Create Room Section", main, Vector2.zero, new Vector2(660f, 320f));
        panel.createRoomSection = create.gameObject;
        panel.roomNameInput = Scenes.Widget("RoomNameInput", create, new Vector2(0f, 120f), new Vector2(400f, 40f)).gameObject.AddComponent<TMP_InputField>();
        RectTransform slider = Scenes.Widget("Slider Max Players", create, new Vector2(0f, 60f), new Vector2(400f, 20f));
        panel.maxPlayersSlider = slider.gameObject.AddComponent<Slider>();
        // Its fill, over a fill area, places a press or drag along the slider.
        panel.maxPlayersSlider.fillRect = Scenes.Stretch(Scenes.Widget("Fill", Scenes.Stretch(Scenes.Widget("Fill Area", slider, Vector2.zero, Vector2.zero)), Vector2.zero, Vector2.zero));
        panel.maxPlayersSlider.wholeNumbers = true;
        panel.maxPlayersSlider.minValue = 2f;
        panel.maxPlayersSlider.maxValue = 20f;
        panel.maxPlayersText = Label("Max Players Text", create, new Vector2(260f, 60f), "");
        panel.privateRoomToggle = Scenes.Widget("Toggle Private Room", create, new Vector2(0f, 0f), new Vector2(40f, 40f)).gameObject.AddComponent<Toggle>();
        panel.confirmCreateButton = Button("Button Confirm Create", create, new Vector2(-150f, -120f), "Create");
        panel.cancelCreateButton = Button("Button Cancel Create", create, new Vector2(150f, -120f), "Cancel");

        RectTransform code = Scenes.Widget("Join By Code Section", main, Vector2.zero, new Vector2(660f, 320f));
        panel.joinByCodeSection = code.gameObject;
        panel.roomCodeInput = Scenes.Widget("RoomCodeInput", code, new Vector2(0f, 60f), new Vector2(400f, 40f)).gameObject.AddComponent<TMP_InputField>();
        panel.confirmJoinButton = Button("Button Confirm Join", code, new Vector2(-150f, -120f), "Join");
        panel.cancelJoinButton = Button("Button Cancel Join", code, new Vector2(150f, -120f), "Cancel");

        RectTransform browse = Scenes.Widget("Browse Rooms Section", main, Vector2.zero, new Vector2(660f, 320f));
        panel.browseRoomsSection = browse.gameObject;
        panel.roomListContainer = Scenes.Widget("Room List", browse, new Vector2(0f, 40f), new Vector2(640f, 220f));
        panel.noRoomsText = Label("No Rooms Text", browse, new Vector2(0f, 40f), "");
        panel.refreshButton = Button("Button Refresh Rooms", browse, new Vector2(-150f, -120f), "Refresh");
        panel.backFromBrowseButton = Button("Button Back From Browse", browse, new Vector2(150f, -120f), "Back");

        RectTransform loading = Scenes.Widget("Loading Panel", main, Vector2.zero, new Vector2(660f, 320f));
        panel.loadingPanel = loading.gameObject;
        panel.loadingText = Label("Loading Text", loading, Vector2.zero, "");
        loading.gameObject.SetActive(false);
        foreach (GameObject section in new[] { create.gameObject, code.gameObject, browse.gameObject })
            section.SetActive(false);
        return panel;
    }

    /// <summary>A row prefab (scoreboard or room list): a background image with a text for each name, in order (a room row's last text is its "Button Join Room" label).</summary>
    private static GameObject Row(string name, params string[] texts)
    {
        RectTransform row = Scenes.Widget(name, null, Vector2.zero, new Vector2(640f, 30f));
        row.gameObject.AddComponent<Image>();
        for (int i = 0; i < texts.Length; i++)
            Label(texts[i], row, new Vector2(-240f + 160f * i, 0f), "");
        return row.gameObject;
    }

    /// <summary>The nametag prefab: a fading group with the name text and the mission indicator.</summary>
    private static GameObject Nametag()
    {
        RectTransform tag = Scenes.Widget("Nametag", null, Vector2.zero, new Vector2(200f, 40f));
        tag.gameObject.AddComponent<CanvasGroup>();
        Label("Nametag Text", tag, Vector2.zero, "");
        Scenes.Widget("MissionIndicator", tag, new Vector2(-110f, 0f), new Vector2(16f, 16f)).gameObject.AddComponent<Image>();
        return tag.gameObject;
    }

    /// <summary>The chat message prefab: its text, faded through its canvas group.</summary>
    private static GameObject ChatMessage()
    {
        RectTransform message = Scenes.Widget("Chat Message", null, Vector2.zero, new Vector2(460f, 30f));
        CCDS_UI_ChatMessage chatMessage = message.gameObject.AddComponent<CCDS_UI_ChatMessage>();
        chatMessage.canvasGroup = message.gameObject.AddComponent<CanvasGroup>();
        chatMessage.messageText = Label("Chat Message Text", message, Vector2.zero, "");
        return message.gameObject;
    }

    private static Button Button(string name, RectTransform parent, Vector2 position, string text) => Scenes.Button(name, parent, position, new Vector2(240f, 44f), text);

    private static TextMeshProUGUI Label(string name, RectTransform parent, Vector2 position, string text) => Scenes.Text(name, parent, position, new Vector2(300f, 30f), text);
}
