using Photon.Pun;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Trailblazer mode obstacle for multiplayer (cone).
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Missions/Multiplayer/CCDS MissionObjective Trailblazer Item MP")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_MissionObjective_TrailblazerItem_MP : ACCDS_Component
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        [Tooltip("Audioclip will be played on collision.")]
        public AudioClip collisionClip;
        [Tooltip("Collided yet?")]
        public bool collided = false;

        [Tooltip("Add x amount of seconds after colliding with.")]
        public bool addSeconds = true;
        [Tooltip("Number of seconds added to the timer when this obstacle is hit.")]
        [Min(0f)] public int seconds = 1;

        private Rigidbody rigid;
        private Collider col;
        private PhotonView photonView;

        private void Awake()
        {
            if (CCDS_Settings.Instance != null && CCDS_Settings.Instance.enableAutoLayerManagement)
                CCDS.EnsureLayer(gameObject, CCDS_Settings.Instance.layerCCDSTrailblazerObstacle, true);

            photonView = GetComponent<PhotonView>();
        }

        private void OnEnable()
        {
            if (!rigid)
                rigid = GetComponent<Rigidbody>();

            if (!col)
                col = GetComponentInChildren<Collider>();

            Restart();
        }

        /// <summary>
        /// Restart the obstacle state  - called by mission on reset/restart.
        /// </summary>
        public void Restart()
        {
            if (!rigid)
                rigid = GetComponent<Rigidbody>();

            if (!col)
                col = GetComponentInChildren<Collider>();

            if (col != null)
                col.isTrigger = true;

            if (rigid != null)
                rigid.isKinematic = true;

            collided = false;
        }

        /// <summary>
        /// Detects collisions with players.
        /// In multiplayer, only the client that owns the colliding player's PhotonView processes it.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            // One hit per obstacle until Restart clears the flag, so repeated trigger contacts
            // never count twice.
            if (collided) return;

            // Check if the collider belongs to a CCDS_Player
            CCDS_Player player = other.GetComponentInParent<CCDS_Player>();
            if (!player) return;

            // In multiplayer: reject triggers from remote players
            // Each client should only process their own player's collisions
            bool networkActive = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;
            if (networkActive)
            {
                // Only process if this is the local player
                PhotonView playerPV;
                // A player without a PhotonView is treated like a remote one and ignored while
                // online.
                if (!player.TryGetComponent(out playerPV) || !playerPV.IsMine)
                {
                    // Remote player's collision, their own client handles it
                    return;
                }

                // Collide runs before the broadcast so the local hit count and timer change even
                // if the RPC is not sent.
                Collide(player.transform);

                // Broadcast hit to all clients so they see the obstacle get knocked too
                if (PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom)
                {
                    int actor = playerPV.Owner.ActorNumber;
                    // The index is -1 when this obstacle is not in the parent mission's list;
                    // receivers get that value as is.
                    int obstacleIndex = GetObstacleIndex();
                    CCDS_MissionObjective_Trailblazer_MP missionScript = GetComponentInParent<CCDS_MissionObjective_Trailblazer_MP>();
                    if (missionScript != null && missionScript.PhotonViewComp != null)
                    {
                        // Sent only when this obstacle sits under a Trailblazer mission with a
                        // PhotonView; otherwise the hit stays local.
                        CCDS_GameplayManager.Instance.SendMissionRPC_ObstacleHit(actor, obstacleIndex, missionScript.PhotonViewComp.ViewID);
                    }
                }
            }
            else
            {
                // Single player fallback: check against GameplayManager.player
                if (CCDS_GameplayManager.Instance && Equals(CCDS_GameplayManager.Instance.player.gameObject, player.gameObject))
                {
                    Collide(player.transform);
                }
            }
        }

        /// <summary>
        /// Handles collision visuals, counting, and applies a nudge to the object.
        /// </summary>
        private void Collide(Transform playerTransform)
        {
            // Set first so a second trigger in the same physics step is rejected by the guard in
            // OnTriggerEnter.
            collided = true;

            // Notify the mission script that this player hit an obstacle
            CCDS_MissionObjective_Trailblazer_MP mission = GetComponentInParent<CCDS_MissionObjective_Trailblazer_MP>();
            if (mission != null)
            {
                // The hit is counted whether or not the obstacle has a Rigidbody or Collider.
                mission.RegisterLocalPlayerHit();
            }

            if (collisionClip)
                RCCP_AudioSource.NewAudioSource(gameObject, collisionClip.name, 0f, 0f, 1f, collisionClip, false, true, true, 128);

            if (col != null)
                col.isTrigger = false;

            if (rigid != null)
            {
                rigid.isKinematic = false;
                rigid.AddForce(Vector3.up * 3f, ForceMode.Impulse);

                // Pushes away from the player's position; if both positions match, normalized
                // gives zero and only the upward and spin impulses apply.
                Vector3 dir = (transform.position - playerTransform.position).normalized;
                rigid.AddForce(dir * 2f, ForceMode.Impulse);
                rigid.AddTorque(Random.insideUnitSphere * 5f, ForceMode.Impulse);
            }

            // Add time penalty/bonus if configured
            if (addSeconds && mission != null)
            {
                // Runs after RegisterLocalPlayerHit, so with addSeconds on each hit adds both one
                // count and the configured seconds.
                mission.AddLocalTime(seconds);
            }
        }

        /// <summary>
        /// Returns this obstacle's index within the parent mission's obstacles list.
        /// </summary>
        private int GetObstacleIndex()
        {
            CCDS_MissionObjective_Trailblazer_MP mission = GetComponentInParent<CCDS_MissionObjective_Trailblazer_MP>();
            if (mission != null && mission.obstacles != null)
            {
                // Linear search; the position in the list must match on every client for the index
                // sent by RPC to resolve to the same cone.
                for (int i = 0; i < mission.obstacles.Count; i++)
                {
                    if (mission.obstacles[i] == this)
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Called by the mission script on REMOTE clients when a remote player's hit RPC arrives.
        /// Applies the visual collision effect (knock-back/gravity) without counting the hit.
        /// </summary>
        public void SyncCollision(Vector3 hitPosition)
        {
            if (collided)
            {
                CCDS.DebugLogWarning("SyncCollision called on already collided obstacle - ignoring duplicate.");
                return;
            }

            // Mirrors Collide but never calls RegisterLocalPlayerHit or AddLocalTime, so remote
            // hits change no local count or timer.
            collided = true;

            if (collisionClip)
                RCCP_AudioSource.NewAudioSource(gameObject, collisionClip.name, 0f, 0f, 1f, collisionClip, false, true, true, 128);

            if (col != null)
                col.isTrigger = false;

            if (rigid != null)
            {
                rigid.isKinematic = false;
                rigid.AddForce(Vector3.up * 3f, ForceMode.Impulse);

                // Uses the reported hit position in place of a player transform, which may not
                // exist on this client.
                Vector3 dir = (transform.position - hitPosition).normalized;
                rigid.AddForce(dir * 2f, ForceMode.Impulse);
                rigid.AddTorque(Random.insideUnitSphere * 5f, ForceMode.Impulse);
            }
        }
    }
}
