// A stand-in for Photon: the client and peer objects that PhotonNetwork.NetworkingClient exposes, and AppSettings.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>The networking client behind PhotonNetwork; the stand-in exposes only its peer.</summary>
    public class LoadBalancingClient
    {
        /// <summary>The client's peer: traffic counters and network simulation settings.</summary>
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
    }

    /// <summary>The peer of a load-balancing client.</summary>
    public class LoadBalancingPeer : PhotonPeer
    {
    }

    /// <summary>The app's connection settings.</summary>
    public class AppSettings
    {
        /// <summary>The region to connect to; empty for the best one (the loopback then reports "local").</summary>
        public string FixedRegion = "";
    }
}
