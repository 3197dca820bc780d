using Photon.Pun;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Base of the game's vehicles (the player's and the AI's): health, wrecked and finished
    /// states, a control lock and the AI's waypoint path.
    /// </summary>
    public abstract class ACCDS_Vehicle : ACCDS_Component
    {
        private RCCP_CarController carController;
        private PhotonView photonViewComp;
        private RCCP_AI ai;

        /// <summary>
        /// The vehicle's car controller.
        /// </summary>
        public RCCP_CarController CarController
        {
            get
            {
                if (carController == null)
                    carController = GetComponent<RCCP_CarController>();

                return carController;
            }
        }

        /// <summary>
        /// The vehicle's PhotonView, or null when it has none.
        /// </summary>
        public PhotonView PhotonViewComp
        {
            get
            {
                if (photonViewComp == null)
                    photonViewComp = GetComponent<PhotonView>();

                return photonViewComp;
            }
        }

        /// <summary>
        /// The AI driver of the vehicle, or null.
        /// </summary>
        public RCCP_AI AI
        {
            get
            {
                if (ai == null)
                    ai = GetComponentInChildren<RCCP_AI>(true);

                return ai;
            }
        }

        [SerializeField, Tooltip("Health of the vehicle, 0 to 100.")]
        private float vehicleHealth = 100f;

        /// <summary>
        /// Health of the vehicle, 0 to 100. Setting it above zero brings a wrecked vehicle back.
        /// </summary>
        public float health
        {
            get
            {
                return vehicleHealth;
            }
            set
            {
                vehicleHealth = value;

                if (value > 0f)
                    wrecked = false;
            }
        }

        [Tooltip("Damage taken from collisions is multiplied by this.")]
        public float damageMP = 1f;

        [Tooltip("The waypoint path the AI drives along.")]
        public RCCP_AIWaypointsContainer waypointPath;

        /// <summary>
        /// Has the vehicle crossed the finish line?
        /// </summary>
        [HideInInspector]
        public bool finished = false;

        private bool wrecked = false;
        private bool controlLocked = false;

        /// <summary>
        /// False once the vehicle is wrecked, until its health is set above zero again.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                return !wrecked;
            }
        }

        /// <summary>
        /// Is the control held off by <see cref="SetControlWithLock"/>?
        /// </summary>
        protected bool ControlLocked
        {
            get
            {
                return controlLocked;
            }
        }

        protected virtual void Awake()
        {
            ai = GetComponentInChildren<RCCP_AI>(true);
        }

        protected virtual void OnEnable()
        {
            finished = false;
        }

        /// <summary>
        /// Wrecks the vehicle: it is no longer alive and can't be driven.
        /// </summary>
        public virtual void Wrecked()
        {
            wrecked = true;

            if (CarController != null)
                CarController.canControl = false;
        }

        /// <summary>
        /// The vehicle has finished: it stops and holds still.
        /// </summary>
        public void Finished()
        {
            finished = true;
            SetControlWithLock(false);
        }

        /// <summary>
        /// Gives or takes the control and holds it so until changed again; taking it locks it.
        /// An AI vehicle given control drives along <see cref="waypointPath"/>.
        /// </summary>
        public void SetControlWithLock(bool state)
        {
            controlLocked = !state;

            if (state && AI != null && waypointPath != null && AI.waypointsContainer != waypointPath)
            {
                AI.waypointsContainer = waypointPath;
                GetClosestWaypoint();
            }

            if (CarController != null)
                CarController.canControl = state;
        }

        /// <summary>
        /// Releases the lock and gives the control back.
        /// </summary>
        public void UnlockControl()
        {
            controlLocked = false;

            if (CarController != null)
                CarController.canControl = true;
        }

        /// <summary>
        /// Points the AI at the waypoint of its path nearest to the vehicle.
        /// </summary>
        public void GetClosestWaypoint()
        {
            if (AI == null || AI.waypointsContainer == null)
                return;

            var waypoints = AI.waypointsContainer.waypoints;
            float closest = float.PositiveInfinity;

            for (int i = 0; i < waypoints.Count; i++)
            {
                if (waypoints[i] == null)
                    continue;

                float distance = (waypoints[i].transform.position - transform.position).sqrMagnitude;

                if (distance < closest)
                {
                    closest = distance;
                    AI.currentWaypointIndex = i;
                }
            }
        }
    }
}
