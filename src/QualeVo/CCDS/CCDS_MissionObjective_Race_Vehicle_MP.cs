using System.Collections;
using Photon.Pun;
using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Multiplayer-version of the race AI vehicle. 
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/Missions/Multiplayer/CCDS MissionObjective Race Vehicle MP")]
    [RequireComponent(typeof(PhotonView))]
    public class CCDS_MissionObjective_Race_Vehicle_MP : ACCDS_Vehicle
    {
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        [Tooltip("Enable this AI racer in multiplayer mode (set to false to disable AI in MP)")]
        public bool enableInMultiplayer = true;

        private bool initialized = false;

        /// <summary>
        /// Handles multiplayer-specific initialization.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            // Treat the session as multiplayer only when connected and inside a room; in the lobby
            // or offline the racer behaves as in single player.
            bool networkActive = PhotonNetwork.IsConnectedAndReady && PhotonNetwork.InRoom;

            if (networkActive && !enableInMultiplayer)
            {
                CCDS.DebugLog($"AI racer {name} is disabled for multiplayer mode. Deactivating...");
                // Deactivation waits one frame rather than calling SetActive(false) from inside
                // OnEnable.
                StartCoroutine(DeactivateNextFrame());
                return;
            }

            // Reached only when the racer stays active; a racer disabled for multiplayer returns
            // before this.
            SetControlWithLock(false);
        }

        private IEnumerator DeactivateNextFrame()
        {
            yield return null;
            gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            // Runs whenever the object is disabled, including the deferred deactivation above.
            UnlockControl();
        }

        /// <summary>
        /// Called by the multiplayer mission to set the mission reference.
        /// </summary>
        public void SetMissionReference(CCDS_MissionObjective_Race_MP mission)
        {
            // The mission argument is not stored; only the initialized flag records that this was
            // called.
            initialized = true;
        }

        /// <summary>
        /// Returns true if this AI racer has been initialized with a mission reference.
        /// </summary>
        public bool IsInitialized => initialized;

        /// <summary>
        /// Ensures that the PhotonView component is present and configured when this component is added or attached to a GameObject in the editor
        /// </summary>
        private void Reset()
        {
            PhotonView photonView = GetComponent<PhotonView>();

            if (photonView == null)
            {
                photonView = gameObject.AddComponent<PhotonView>();
            }

            // Takeover lets any client claim the view without the owner's consent.
            photonView.OwnershipTransfer = OwnershipOption.Takeover;
            photonView.Synchronization = ViewSynchronization.Unreliable;
            photonView.observableSearch = PhotonView.ObservableSearch.AutoFindAll;
        }
    }
}
