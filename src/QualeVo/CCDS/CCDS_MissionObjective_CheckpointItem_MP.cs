using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    // Multiplayer checkpoint item. Tracks which players have passed.
    // Network communication is handled by CCDS_MissionObjective_Checkpoint_MP.
    [AddComponentMenu("ValvoLor Games/CCDS/Missions/Multiplayer/CCDS MissionObjective Checkpoint Item MP")]
    [RequireComponent(typeof(Photon.Pun.PhotonView))]
    public class CCDS_MissionObjective_CheckpointItem_MP : ACCDS_Component
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        [Tooltip("Pass audioclip when player passes this checkpoint.")]
        public AudioClip passClip;

        // Set of actor numbers that have passed this checkpoint
        private HashSet<int> playersPassed = new HashSet<int>();

        [Tooltip("Add seconds when player passes this checkpoint.")]
        public bool addSecondsOnPass = true;
        [Tooltip("Number of seconds added to the timer when this checkpoint is passed.")]
        [Min(0)]
        public int addSeconds = 1;

        // In a room: checks whether the local player passed
        // Otherwise: checks whether anyone passed
        public bool passed
        {
            get
            {
                // Room mode is decided per call, so the same checkpoint reports for the local
                // player in a room and for anyone offline.
                if (Photon.Pun.PhotonNetwork.IsConnectedAndReady && Photon.Pun.PhotonNetwork.InRoom)
                {
                    if (CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player && CCDS_GameplayManager.Instance.player.TryGetComponent<Photon.Pun.PhotonView>(out Photon.Pun.PhotonView localPhotonView))
                    {
                        // Only the local player's actor number counts in a room; others having
                        // passed does not make this true.
                        return playersPassed.Contains(localPhotonView.Owner.ActorNumber);
                    }
                }

                // Offline the only entry ever added here is -1, so any entry means the local
                // player passed.
                return playersPassed.Count > 0;
            }
        }

        private Photon.Pun.PhotonView photonView;

        private void Awake()
        {
            // Assign CheckPoint layer for optimal performance
            // Disables unnecessary collisions between CheckPoint and project defaults
            if (CCDS_Settings.Instance != null && CCDS_Settings.Instance.enableAutoLayerManagement)
                CCDS.EnsureLayer(gameObject, CCDS_Settings.Instance.layerCCDSCheckpoint, true);

            // Cache PhotonView reference
            photonView = GetComponent<Photon.Pun.PhotonView>();
        }

        private void OnEnable()
        {
            // Re-enabling the checkpoint forgets every recorded passage.
            playersPassed.Clear();
        }

        // Called by CCDS_MissionObjective_Checkpoint_MP when restarting
        public void Restart()
        {
            playersPassed.Clear();
        }

        private void OnTriggerEnter(Collider other)
        {
            // Check if the entering object is a player
            CCDS_Player player = other.GetComponentInParent<CCDS_Player>();

            if (!player)
                return;

            // Single player mode - check if the entering object is the local player
            if (!Photon.Pun.PhotonNetwork.IsConnectedAndReady || !Photon.Pun.PhotonNetwork.InRoom)
            {
                if (CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player.gameObject == player.gameObject)
                {
                    // Offline play records the local player under actor number -1, which a real
                    // actor number never uses.
                    if (!playersPassed.Contains(-1))
                    {
                        Passed(player.gameObject, -1);
                    }
                }
                // Offline play returns here, so no RPC is ever sent.
                return;
            }

            // Multiplayer mode - handle player matching per-player
            // Only process collisions for the owner of this player object
            if (!player.TryGetComponent<Photon.Pun.PhotonView>(out Photon.Pun.PhotonView playerPhotonView) || !playerPhotonView.IsMine)
                return;

            // Only the owning client reaches this point, so each passage is detected by exactly
            // one client and reaches the others through the RPC.
            int actorNumber = playerPhotonView.Owner.ActorNumber;

            // Check if this player already passed this checkpoint
            if (playersPassed.Contains(actorNumber))
                return;

            // Local passage - update this player's state
            Passed(player.gameObject, actorNumber);

            // Send RPC to other clients
            if (Photon.Pun.PhotonNetwork.IsConnectedAndReady && Photon.Pun.PhotonNetwork.InRoom)
            {
                // The other clients find this item by its position in the parent's checkpoints
                // list; -1 is sent if it is not in that list.
                int checkpointIndex = GetCheckpointIndex();

                // Find parent checkpoint manager's PhotonView
                CCDS_MissionObjective_Checkpoint_MP checkpointManager = GetComponentInParent<CCDS_MissionObjective_Checkpoint_MP>();
                if (checkpointManager != null && checkpointManager.PhotonViewComp != null)
                {
                    // No RPC is sent when there is no parent manager or it has no PhotonView, so
                    // the passage then stays local.
                    CCDS_GameplayManager.Instance.SendMissionRPC_CheckpointPassed(actorNumber, checkpointIndex, checkpointManager.PhotonViewComp.ViewID);
                }
            }
        }

        /// <summary>
        /// Shared by offline and local multiplayer passages; adds the actor, notifies the parent,
        /// plays the sound and grants bonus time.
        /// </summary>
        private void Passed(GameObject playerObject, int actorNumber)
        {
            // Mark this player as having passed
            playersPassed.Add(actorNumber);

            // Notify parent that local player passed
            CCDS_MissionObjective_Checkpoint_MP parentCP = GetComponentInParent<CCDS_MissionObjective_Checkpoint_MP>();
            if (parentCP != null)
            {
                parentCP.RegisterLocalPlayerCheckpoint();
            }

            if (passClip)
                RCCP_AudioSource.NewAudioSource(gameObject, passClip.name, 0f, 0f, 1, passClip, false, true, true, 128);

            // Bonus time needs the parent; without one the passage is recorded but no seconds are
            // added.
            if (addSecondsOnPass && parentCP != null)
            {
                parentCP.AddLocalTime(addSeconds);
            }
        }

        // Get the index of this checkpoint item within the parent's checkpoints list
        private int GetCheckpointIndex()
        {
            CCDS_MissionObjective_Checkpoint_MP parentCP = GetComponentInParent<CCDS_MissionObjective_Checkpoint_MP>();
            if (parentCP != null && parentCP.checkpoints != null)
            {
                for (int i = 0; i < parentCP.checkpoints.Count; i++)
                {
                    if (parentCP.checkpoints[i] == this)
                        return i;
                }
            }
            return -1;
        }

        // Called via RPC to register another player's passage through this checkpoint
        public void SyncPass(int actorNumber)
        {
            // A repeated RPC is ignored, so the sound plays once per player.
            if (playersPassed.Contains(actorNumber))
            {
                CCDS.DebugLogWarning($"SyncPass called for player {actorNumber} who already passed - ignoring duplicate.");
                return;
            }

            // Remote passages only record the player and play the sound; they never notify the
            // parent or add time.
            playersPassed.Add(actorNumber);

            if (passClip)
                RCCP_AudioSource.NewAudioSource(gameObject, passClip.name, 0f, 0f, 1, passClip, false, true, true, 128);
        }
    }
}
