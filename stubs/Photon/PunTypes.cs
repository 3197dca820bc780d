// A stand-in for Photon: the small PUN types (IPunObservable, PunRPC, RpcTarget, OwnershipOption, ViewSynchronization, ServerSettings).
using System;
using Photon.Realtime;

namespace Photon.Pun
{
    /// <summary>A component that writes its state to a PhotonStream on its owner and reads it on remote copies.</summary>
    public interface IPunObservable
    {
        /// <summary>Writes (stream.IsWriting) or reads the component's state.</summary>
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    /// <summary>Marks a method that PhotonView.RPC may call (private methods too).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    /// <summary>Who receives an RPC.</summary>
    public enum RpcTarget
    {
        /// <summary>Everyone; the local client runs it at once.</summary>
        All,
        /// <summary>Everyone but the local client.</summary>
        Others,
        /// <summary>The master client only (run at once when that is the local client).</summary>
        MasterClient,
        /// <summary>Everyone, and kept by the server for players who join later.</summary>
        AllBuffered
    }

    /// <summary>Whether a PhotonView's ownership may change.</summary>
    public enum OwnershipOption
    {
        /// <summary>Ownership stays with the creator (room objects with the master client).</summary>
        Fixed,
        /// <summary>Any client may take ownership, and the owner may hand it on.</summary>
        Takeover
    }

    /// <summary>How a PhotonView sends its observed components' state.</summary>
    public enum ViewSynchronization
    {
        /// <summary>Not sent.</summary>
        Off,
        /// <summary>Sent at every serialization tick, unreliably.</summary>
        Unreliable
    }

    /// <summary>The PUN settings asset.</summary>
    public class ServerSettings
    {
        /// <summary>The app's connection settings.</summary>
        public AppSettings AppSettings = new AppSettings();
    }
}
