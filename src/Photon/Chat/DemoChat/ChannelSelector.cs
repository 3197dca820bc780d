/*
 * Holds a channel name, mirrors it into a child Text, and on pointer click asks the scene's
 * ChatNewGui to show that channel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Photon.Chat.DemoChat
{
    public class ChannelSelector : MonoBehaviour, IPointerClickHandler
    {
        public string Channel;

        public void SetChannel(string channel)
        {
            this.Channel = channel;
            this.GetComponentInChildren<Text>().text = this.Channel;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Looks up the first ChatNewGui on every click instead of caching it.
            FindFirstObjectByType<ChatNewGui>().ShowChannel(this.Channel);
        }
    }
}
