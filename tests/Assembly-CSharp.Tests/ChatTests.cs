/*
 * The chat tests move the player's car to the multiplayer marker, click through to a room, then
 * read the chat panel's lines. Remote joins and messages are fed in through
 * CityMultiplayer.Remote, and outgoing messages are checked in LoopbackServer.SentRpcs.
 */
using System;
using System.Linq;
using Photon.Pun;
using Photon.StandIn;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>C9: the city's chat manager and chat panel in a room: typed messages, remote ones, system lines, the fade.</summary>
public class ChatTests : CityTest
{
    private static GameObject Named(string name)
    {
        // Only active objects are searched, and the name must match exactly; the first match is
        // taken, and null is returned when none matches.
        return Array.Find(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude), t => t.name == name)?.gameObject;
    }

    /// <summary>
    /// Each entry is one chat message's text in the panel's child order, so Lines[1] is the second
    /// message shown.
    /// </summary>
    private static string[] Lines => Named("Chat Messages").GetComponentsInChildren<CCDS_UI_ChatMessage>().Select(m => m.messageText.text).ToArray();

    /// <summary>In a room made through the online marker's quick join.</summary>
    private void InARoom()
    {
        RCCP.Transport(player.CarController, CityMultiplayer.MarkerPosition, Quaternion.identity);
        EngineHost.Run(0.05f);
        Assert.True(PointerInput.Click(Named("Button Enter Multiplayer")));
        EngineHost.Run(0.05f);
        Assert.True(PointerInput.Click(Named("Button Quick Join")));
        // A room needs 2.5 seconds after Quick Join, while the clicks themselves need only 0.05
        // seconds each.
        EngineHost.Run(2.5f);
        Assert.True(PhotonNetwork.InRoom && gameplay.player);
    }

    [Fact]
    public void TypedRemoteAndSystemMessagesShowInThePanelAndFadeAway()
    {
        InARoom();
        CityMultiplayer.Remote("join Alice");
        Assert.Equal(new[] { "<color=#FFEB04>SYSTEM:</color> Alice joined the room" }, Lines);

        Input.Press(KeyCode.Return);
        EngineHost.Step();
        Assert.True(PointerInput.Type(Named("ChatInput"), "  hello  "));
        EngineHost.Step();
        // The local line takes the player's colour as an RGB hex and the nickname, and the typed "
        // hello  " appears trimmed to "hello".
        string local = "<color=#" + ColorUtility.ToHtmlStringRGB(gameplay.player.playerColor) + ">" + PhotonNetwork.NickName + ":</color> hello";
        Assert.Equal(local, Lines[1]);
        SentRpc sent = LoopbackServer.SentRpcs.Last();
        Assert.Equal("RPC_ReceiveChatMessage", sent.MethodName);
        // Only the first two RPC parameters, the nickname and the trimmed text, are compared.
        Assert.Equal(new object[] { PhotonNetwork.NickName, "hello" }, sent.Parameters.Take(2));
        Assert.Equal("", Named("ChatInput").GetComponent<TMP_InputField>().text);

        CityMultiplayer.Remote("chat Alice hi there");
        Assert.Equal("<color=#FFFFFF>Alice:</color> hi there", Lines[2]);
        // All three lines are still there 9.5 seconds after the last message and gone one second
        // later.
        EngineHost.Run(9.5f);
        Assert.Equal(3, Lines.Length);
        EngineHost.Run(1f);
        Assert.Empty(Lines);
    }

    [Fact]
    public void AnEmptyMessageIsNotSent()
    {
        InARoom();
        int sent = LoopbackServer.SentRpcs.Count;
        // Input that is only spaces sends no RPC and adds no line.
        Assert.True(PointerInput.Type(Named("ChatInput"), "   "));
        EngineHost.Step();
        Assert.Equal(sent, LoopbackServer.SentRpcs.Count);
        Assert.Empty(Lines);
        // Calling SendMessage directly with an empty string also sends nothing.
        CCDS_ChatManager.Instance.SendMessage("");
        Assert.Equal(sent, LoopbackServer.SentRpcs.Count);
    }
}
