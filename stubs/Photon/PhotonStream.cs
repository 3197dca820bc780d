// A stand-in for Photon: PhotonStream and PhotonMessageInfo, what OnPhotonSerializeView and RPCs receive.
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// The values of one serialization: the owner writes them in order, each remote copy reads them back
    /// in the same order.
    /// </summary>
    public class PhotonStream
    {
        private readonly List<object> values;
        private int readIndex;

        internal PhotonStream(bool write, object[] incoming)
        {
            IsWriting = write;
            values = incoming != null ? new List<object>(incoming) : new List<object>();
        }

        /// <summary>True on the owner (write with SendNext), false on a remote copy (read with ReceiveNext).</summary>
        public bool IsWriting { get; }

        /// <summary>Writes the next value.</summary>
        public void SendNext(object obj)
        {
            if (!IsWriting) {
                Debug.LogError("PhotonStream: SendNext on a stream that is being read.");
                return;
            }
            values.Add(obj);
        }

        /// <summary>Reads the next value; null (and an error) past the end.</summary>
        public object ReceiveNext()
        {
            if (IsWriting) {
                Debug.LogError("PhotonStream: ReceiveNext on a stream that is being written.");
                return null;
            }
            if (readIndex >= values.Count) {
                Debug.LogError("PhotonStream: ReceiveNext read past the end of the stream (" + values.Count + " values).");
                return null;
            }
            return values[readIndex++];
        }

        /// <summary>The values written so far.</summary>
        internal object[] ToArray() { return values.ToArray(); }
    }

    /// <summary>Who sent a message, when (server time), and for which view.</summary>
    public readonly struct PhotonMessageInfo
    {
        internal PhotonMessageInfo(Player sender, double sentServerTime, PhotonView view)
        {
            Sender = sender;
            SentServerTime = sentServerTime;
            photonView = view;
        }

        /// <summary>The player who sent the message.</summary>
        public Player Sender { get; }

        /// <summary>The server time (PhotonNetwork.Time) when it was sent.</summary>
        public double SentServerTime { get; }

        /// <summary>The view the message is for.</summary>
        public PhotonView photonView { get; }
    }
}
