using System.Collections.Generic;
using Photon.Chat.DemoChat;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The "chat" scene, an example of the chat channel selector: the chat window (the ChatNewGui stand-in) with a
/// message in each of two channels, "general" and "help", and a channel selector for each ("Channel general",
/// "Channel help"). A click on a selector shows its channel's messages in the window's text, which the host logs.
/// </summary>
public static class ChatScene
{
    /// <summary>The channels and their message.</summary>
    private static readonly string[][] Channels = { new[] { "general", "anna: hi all" }, new[] { "help", "ben: how do I drift?" } };

    /// <summary>Builds the scene; every object wakes at the end, with its fields set.</summary>
    public static void Build()
    {
        var roots = new List<GameObject>();
        var selectors = new List<ChannelSelector>();
        GameObject canvas = Scenes.Canvas(roots, "Chat Canvas");
        ChatNewGui window = canvas.AddComponent<ChatNewGui>();
        window.CurrentChannelText = Scenes.Widget("Chat Text", canvas.transform, new Vector2(100f, 0f), new Vector2(600f, 400f)).gameObject.AddComponent<Text>();

        for (int i = 0; i < Channels.Length; i++) {
            window.ChannelMessages[Channels[i][0]] = new List<string> { Channels[i][1] };
            RectTransform selector = Scenes.Widget("Channel " + Channels[i][0], canvas.transform, new Vector2(-350f, 180f - 50f * i), new Vector2(200f, 40f));
            selector.gameObject.AddComponent<Image>();
            Scenes.Widget("Label", selector, Vector2.zero, selector.sizeDelta).gameObject.AddComponent<Text>();
            selectors.Add(selector.gameObject.AddComponent<ChannelSelector>());
        }

        string shown = null;
        EngineHost.AfterLateUpdate += () => {
            if (window && window.SelectedChannelName != shown) {
                shown = window.SelectedChannelName;
                Debug.Log("Chat: channel " + shown + " shows \"" + window.CurrentChannelText.text + "\".");
            }
        };

        foreach (GameObject go in roots)
            go.SetActive(true);
        // The selectors find their labels once awake.
        for (int i = 0; i < selectors.Count; i++)
            selectors[i].SetChannel(Channels[i][0]);
    }
}
