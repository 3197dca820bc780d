/*
 * Keeps a pursued AI vehicle's health and wrecked state consistent across a Photon room, and falls
 * back to local handling when offline. Collisions are seen on every client. The PhotonView owner
 * handles hits from its own player or from non-players, and a non-owner whose local player caused
 * a hit forwards it to the owner with RPC_ReportCollision. ProcessCollisionDamage debounces each
 * hit, writes the last hitter and the new health to room properties, and sends RPC_ApplyDamage to
 * all clients, which sets health and, on death, notifies the pursuit mission once.
 * OnPhotonSerializeView streams health and alive state, and non-owners ease toward them in Update;
 * nothing runs until SetMissionReference marks the vehicle initialized.
 */
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Multiplayer version of CCDS_MissionObjective_Pursuit_Vehicle.
    /// Extends ACCDS_Vehicle to inherit the vehicle functionality.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/CCDS/Missions/Multiplayer/CCDS MissionObjective Pursuit Vehicle MP")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_MissionObjective_Pursuit_Vehicle_MP : ACCDS_Vehicle, IPunObservable
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        // Network Sync
        private float networkHealth = 100f;
        /// <summary>
        /// Alive flag received from the owner; when false, Update and OnPhotonSerializeView wreck
        /// the local copy.
        /// </summary>
        private bool networkAlive = true;

        // Damage Track
        private int lastPlayerHitActorNumber = 0;

        // Mission reference
        private CCDS_MissionObjective_Pursuit_MP cachedMission;
        /// <summary>
        /// Ensures OnAIWrecked is called once per life; ResetVehicleState clears it.
        /// </summary>
        private bool missionNotified = false;

        // Room properties keys
        private const string ROOM_PROP_LAST_HIT = "pursuitLastHit";
        /// <summary>
        /// Room custom property keys written by ProcessCollisionDamage and cleared by
        /// ResetVehicleState.
        /// </summary>
        private const string ROOM_PROP_AI_HEALTH = "pursuitAIHealth";
        private const string ROOM_PROP_LAST_HIT_NAME = "pursuitLastHitName";

        // Collision debounce
        private float lastCollisionTime = -1f;
        /// <summary>
        /// -1 never equals a real attacker value, which is 0 or positive here, so the first hit is
        /// never debounced.
        /// </summary>
        private int lastCollisionAttacker = -1;
        private const float COLLISION_DEBOUNCE_TIME = 0.1f;

        // Initialization flag to prevent race conditions
        private bool initialized = false;

        /// <summary>
        /// Registers this component with the PhotonView so OnPhotonSerializeView is called; without
        /// a PhotonView the component disables itself.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (PhotonViewComp == null)
            {
                CCDS.DebugLogError("PhotonView component not found on " + transform.name + ". Please add a PhotonView component!");
                enabled = false;
                return;
            }

            // Adding only when absent keeps a single entry in the observed list.
            if (!PhotonViewComp.ObservedComponents.Contains(this))
            {
                PhotonViewComp.ObservedComponents.Add(this);
            }

            FixLayerCollisions();
        }

        void FixLayerCollisions()
        {
            // NameToLayer returns -1 for an undefined layer, so collisions are re-enabled only
            // when both named layers exist.
            int vehicleLayer = LayerMask.NameToLayer("RCCP_Vehicle");
            int detachableLayer = LayerMask.NameToLayer("RCCP_DetachablePart");

            if (vehicleLayer != -1 && detachableLayer != -1)
            {
                Physics.IgnoreLayerCollision(vehicleLayer, detachableLayer, false);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            if (AI == null)
            {
                CCDS.DebugLogError("AI component couldn't found on " + transform.name + ". Be sure this racer has AI controller component.");
                enabled = false;
                return;
            }

            // An assigned path is re-applied each time the component is enabled.
            if (waypointPath != null)
            {
                InitializeWaypointPath();
            }

            SetControlWithLock(false);
        }

        public void InitializeWaypointPath()
        {
            if (waypointPath == null)
            {
                CCDS.DebugLogError("Waypoint path is not selected for " + transform.name + ". Be sure this racer has a valid waypoint path.");
                return;
            }

            if (AI == null)
                return;

            // The AI restarts at waypoint 0 before GetClosestWaypoint is called.
            AI.waypointsContainer = waypointPath;
            AI.currentWaypointIndex = 0;
            GetClosestWaypoint();
        }

        void Update()
        {
            // Don't process until fully initialized
            if (!initialized)
                return;

            // The owner is authoritative and only clamps its own health. Non-owners wreck once
            // when the stream reports death, otherwise lerp with factor deltaTime*10: at 60 fps
            // that is about 0.167, so health 100 with networkHealth 60 becomes about 93.3 after
            // one frame.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                if (PhotonViewComp != null && PhotonViewComp.IsMine)
                {
                    health = Mathf.Clamp(health, 0, 100);
                    return;
                }

                if (!networkAlive || networkHealth <= 0f)
                {
                    if (IsAlive)
                    {
                        health = 0f;
                        Wrecked();
                    }
                    return;
                }

                health = Mathf.Lerp(health, networkHealth, Time.deltaTime * 10f);
                health = Mathf.Clamp(health, 0, 100);
            }
            else
            {
                health = Mathf.Clamp(health, 0, 100);
            }
        }

        void OnCollisionEnter(Collision collision)
        {
            if (!initialized)
                return;

            if (!IsAlive)
                return;

            // Hits with a relative speed below 2.5 are ignored.
            if (collision.relativeVelocity.magnitude < 2.5f)
                return;

            // Scales the collision impulse down; an impulse of 12000 gives 2.
            float impulse = collision.impulse.magnitude / 6000f;
            int attackerActorNumber = 0;

            // The attacker is a networked CCDS_Player found in the other collider's parents;
            // anything else leaves the attacker at 0.
            CCDS_Player attackerPlayer = collision.collider.GetComponentInParent<CCDS_Player>();
            if (attackerPlayer != null && attackerPlayer.TryGetComponent<PhotonView>(out PhotonView attackerView))
            {
                if (attackerView.Owner != null)
                {
                    attackerActorNumber = attackerView.Owner.ActorNumber;
                }
            }

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
            {
                int localActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;

                // Routing: the owner processes hits from non-players or from its own player; a
                // non-owner forwards only hits its own player caused, so each hit is counted by
                // one client.
                if (PhotonViewComp.IsMine)
                {
                    if (attackerActorNumber == 0 || attackerActorNumber == localActorNumber)
                        ProcessCollisionDamage(impulse, attackerActorNumber);
                }
                else if (attackerActorNumber == localActorNumber)
                {
                    PhotonViewComp.RPC(
                        "RPC_ReportCollision",
                        PhotonViewComp.Owner,
                        impulse,
                        attackerActorNumber
                    );
                }
            }
            else
            {
                // Offline, every hit is processed locally.
                ProcessCollisionDamage(impulse, attackerActorNumber);
            }
        }

        /// <summary>
        /// Runs on the owner, or locally when offline; it computes the new health and sends it to
        /// every client through RPC_ApplyDamage.
        /// </summary>
        private void ProcessCollisionDamage(float impulse, int attackerActorNumber)
        {
            if (!IsAlive)
                return;

            float currentTime = Time.time;
            // Two hits from the same attacker within 0.1 s count once: a hit at 5.00 s followed by
            // one at 5.05 s is dropped, but a different attacker at 5.05 s is processed.
            if (currentTime - lastCollisionTime < COLLISION_DEBOUNCE_TIME &&
                lastCollisionAttacker == attackerActorNumber)
            {
                return;
            }

            lastCollisionTime = currentTime;
            lastCollisionAttacker = attackerActorNumber;

            // Only player hits update the last hitter; hits from non-players leave the previous
            // hitter in place.
            if (attackerActorNumber > 0)
            {
                lastPlayerHitActorNumber = attackerActorNumber;

                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    // The nickname falls back to this text when the actor is no longer in the
                    // room.
                    string displayName = "another player"; // fallback
                    Player attackerPlayerObj = PhotonNetwork.CurrentRoom.GetPlayer(attackerActorNumber);
                    if (attackerPlayerObj != null)
                    {
                        displayName = attackerPlayerObj.NickName;
                    }

                    Hashtable roomProps = new Hashtable();
                    roomProps[ROOM_PROP_LAST_HIT] = lastPlayerHitActorNumber;
                    roomProps[ROOM_PROP_LAST_HIT_NAME] = displayName; // Store the specific player's name

                    PhotonNetwork.CurrentRoom.SetCustomProperties(roomProps);
                }
            }

            // Every processed hit costs at least 1 health: impulse 0.05 with damageMP 10 gives
            // 0.5, which is raised to 1.
            float vehicleDamage = (impulse * damageMP);
            if (vehicleDamage < 1f)
                vehicleDamage = 1f;

            CCDS.DebugLog(string.Format("Pursuit Damage: Impulse={0:F4}, DamageMP={1}, Total={2:F2}, Attacker={3}", impulse, damageMP, vehicleDamage, attackerActorNumber));

            float oldHealth = health;
            health -= vehicleDamage;
            health = Mathf.Clamp(health, 0, 100);

            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                Hashtable healthProps = new Hashtable();
                healthProps[ROOM_PROP_AI_HEALTH] = health;
                PhotonNetwork.CurrentRoom.SetCustomProperties(healthProps);
            }

            // Death is the transition from above 0 to 0, and the killer is the last player hitter,
            // which may be 0.
            bool isDeath = (health <= 0f && oldHealth > 0f);
            int killerActor = isDeath ? lastPlayerHitActorNumber : 0;

            // RpcTarget.All includes the sender, so the owner also applies the result through
            // RPC_ApplyDamage; offline it is called directly.
            if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom && PhotonViewComp != null)
            {
                PhotonViewComp.RPC(
                    "RPC_ApplyDamage",
                    RpcTarget.All,
                    health,
                    vehicleDamage,
                    attackerActorNumber,
                    isDeath,
                    killerActor
                );
            }
            else
            {
                RPC_ApplyDamage(health, vehicleDamage, attackerActorNumber, isDeath, killerActor);
            }
        }

        /// <summary>
        /// A forwarded hit is processed only on the owner.
        /// </summary>
        [PunRPC]
        private void RPC_ReportCollision(float impulse, int attackerActorNumber)
        {
            if (!PhotonViewComp.IsMine)
                return;

            ProcessCollisionDamage(impulse, attackerActorNumber);
        }

        [PunRPC]
        private void RPC_ApplyDamage(float newHealth, float damageAmount, int attackerActorNumber, bool isDeath, int killerActorNumber)
        {
            // The mission is searched for, including inactive objects, only when none was set by
            // SetMissionReference; missionNotified stays false if none is found.
            if (isDeath && !missionNotified)
            {
                if (cachedMission == null)
                {
                    cachedMission = FindAnyObjectByType<CCDS_MissionObjective_Pursuit_MP>(FindObjectsInactive.Include);
                }

                if (cachedMission != null)
                {
                    cachedMission.OnAIWrecked(killerActorNumber);
                    missionNotified = true;
                }
                else
                {
                    CCDS.DebugLogError("CRITICAL: Could not find CCDS_MissionObjective_Pursuit_MP to notify of AI death! Mission will fail for all players.");
                }
            }

            // The broadcast health overwrites each client's local value.
            health = newHealth;

            // Wrecks locally only if still alive, so Wrecked runs once even if the stream reports
            // death first.
            if (isDeath && IsAlive)
            {
                health = 0f;
                Wrecked();
            }
        }

        /// <summary>
        /// Before initialization the writer sends 100 and true and the reader discards two values,
        /// so the stream always carries the same two items.
        /// </summary>
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            // Don't sync anything until initialized
            if (!initialized)
            {
                if (stream.IsWriting)
                {
                    stream.SendNext(100f); // Send default health
                    stream.SendNext(true); // Send default alive state
                }
                else
                {
                    stream.ReceiveNext(); // Discard
                    stream.ReceiveNext(); // Discard
                }
                return;
            }

            if (stream.IsWriting)
            {
                stream.SendNext(health);
                stream.SendNext(IsAlive);
            }
            else
            {
                networkHealth = (float)stream.ReceiveNext();
                networkAlive = (bool)stream.ReceiveNext();

                // A dead state from the owner wrecks this copy at once, without waiting for
                // Update.
                if (!networkAlive && IsAlive)
                {
                    health = 0f;
                    Wrecked();
                }
            }
        }

        /// <summary>
        /// This is the only place initialized becomes true; until then Update, OnCollisionEnter and
        /// serialization do nothing.
        /// </summary>
        public void SetMissionReference(CCDS_MissionObjective_Pursuit_MP mission)
        {
            cachedMission = mission;
            initialized = true; // Mark as initialized once mission is assigned
        }

        /// <summary>
        /// Check if this vehicle is initialized and ready for sync
        /// </summary>
        public bool IsInitialized => initialized;

        /// <summary>
        /// Prepares the vehicle for reuse by restoring full health, clearing hit and debounce
        /// tracking, and allowing a new mission notification.
        /// </summary>
        public void ResetVehicleState()
        {
            lastPlayerHitActorNumber = 0;
            health = 100f;
            missionNotified = false;

            lastCollisionTime = -1f;
            lastCollisionAttacker = -1;

            // Only the owner resets the shared room properties, so each reset writes them once.
            bool canSetRoomProps = PhotonNetwork.IsConnectedAndReady &&
                                  PhotonNetwork.InRoom &&
                                  PhotonViewComp != null &&
                                  PhotonViewComp.IsMine &&
                                  PhotonNetwork.CurrentRoom != null;

            if (canSetRoomProps)
            {
                Hashtable roomProps = new Hashtable();
                roomProps[ROOM_PROP_LAST_HIT] = 0;
                roomProps[ROOM_PROP_LAST_HIT_NAME] = "";
                roomProps[ROOM_PROP_AI_HEALTH] = 100f;
                PhotonNetwork.CurrentRoom.SetCustomProperties(roomProps);
            }
        }

        void OnDisable()
        {
            UnlockControl();
        }

        /// <summary>
        /// Runs when the component is added or reset in the editor: it ensures a PhotonView with
        /// takeover ownership, unreliable sync and automatic search for observables.
        /// </summary>
        void Reset()
        {
            PhotonView pv = GetComponent<PhotonView>();
            if (pv == null)
            {
                pv = gameObject.AddComponent<PhotonView>();
            }

            pv.OwnershipTransfer = OwnershipOption.Takeover;
            pv.Synchronization = ViewSynchronization.Unreliable;
            pv.observableSearch = PhotonView.ObservableSearch.AutoFindAll;
        }
    }
}
