using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Tracks how far a racer has come along the race's waypoint path, to rank the racers.
    /// </summary>
    public class CCDS_RacePositioner : ACCDS_Component
    {
        /// <summary>
        /// Within this distance of its waypoint the racer has passed it.
        /// </summary>
        private const float PassDistance = 20f;

        private RCCP_AIWaypointsContainer path;

        /// <summary>
        /// Index of the next waypoint to pass.
        /// </summary>
        [HideInInspector]
        public int currentWaypointIndex = 0;

        /// <summary>
        /// The next waypoint to pass.
        /// </summary>
        [HideInInspector]
        public Transform currentWaypoint;

        /// <summary>
        /// Distance along the path: the length up to the next waypoint less what is left to it.
        /// </summary>
        [HideInInspector]
        public float totalDistance = 0f;

        /// <summary>
        /// Has a path with waypoints been set?
        /// </summary>
        public bool IsValid
        {
            get
            {
                return path != null && path.waypoints != null && path.waypoints.Count > 0;
            }
        }

        /// <summary>
        /// Tracks along the path from its first waypoint; false when the path has no waypoints.
        /// </summary>
        public bool ConfigurePath(RCCP_AIWaypointsContainer waypointPath)
        {
            path = waypointPath;

            if (path != null && (path.waypoints == null || path.waypoints.Count == 0))
                path.GetAllWaypoints();

            if (!IsValid)
                return false;

            currentWaypointIndex = 0;
            currentWaypoint = path.waypoints[0].transform;
            totalDistance = 0f;
            return true;
        }

        private void Update()
        {
            if (!IsValid)
                return;

            int count = path.waypoints.Count;
            currentWaypointIndex = Mathf.Clamp(currentWaypointIndex, 0, count - 1);

            if (currentWaypointIndex < count - 1 && Vector3.Distance(transform.position, path.waypoints[currentWaypointIndex].transform.position) < PassDistance)
                currentWaypointIndex++;

            currentWaypoint = path.waypoints[currentWaypointIndex].transform;

            float lengthToWaypoint = 0f;

            for (int i = 1; i <= currentWaypointIndex; i++)
                lengthToWaypoint += Vector3.Distance(path.waypoints[i - 1].transform.position, path.waypoints[i].transform.position);

            totalDistance = lengthToWaypoint - Vector3.Distance(transform.position, currentWaypoint.position);
        }
    }
}
