using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A path for the AI: the waypoints under this object, in order.
/// </summary>
public class RCCP_AIWaypointsContainer : RCCP_GenericComponent {

    /// <summary>
    /// The waypoints in driving order.
    /// </summary>
    [Tooltip("The waypoints in driving order.")]
    public List<RCCP_Waypoint> waypoints = new List<RCCP_Waypoint>();

    /// <summary>
    /// Collects the waypoints under this object, in order.
    /// </summary>
    public void GetAllWaypoints() {

        waypoints = new List<RCCP_Waypoint>(GetComponentsInChildren<RCCP_Waypoint>(true));

    }

}
