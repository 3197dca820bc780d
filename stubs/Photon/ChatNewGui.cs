// A stand-in for Photon: ChatNewGui, the chat demo's window, reduced to its channels and the shown channel's text.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Photon.Chat.DemoChat
{
    /// <summary>
    /// The chat window: holds each channel's messages and shows the selected channel's in its Text.
    /// </summary>
    public class ChatNewGui : MonoBehaviour
    {
        /// <summary>The messages of each channel, oldest first, by channel name.</summary>
        public Dictionary<string, List<string>> ChannelMessages = new Dictionary<string, List<string>>();

        /// <summary>The Text that shows the selected channel's messages.</summary>
        public Text CurrentChannelText;

        /// <summary>The channel shown, or null before one is selected.</summary>
        public string SelectedChannelName { get; private set; }

        /// <summary>Selects the channel and shows its messages (none for a channel without any).</summary>
        public void ShowChannel(string channelName)
        {
            if (string.IsNullOrEmpty(channelName))
                return;
            SelectedChannelName = channelName;
            if (CurrentChannelText != null)
                CurrentChannelText.text = ChannelMessages.TryGetValue(channelName, out List<string> messages) ? string.Join("\n", messages) : "";
        }
    }
}
