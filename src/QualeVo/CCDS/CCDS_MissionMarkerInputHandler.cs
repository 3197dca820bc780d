// Confirmation handler for CCDS_Marker_MultiplayerMission zones. Listens for the key bound to CCDS_Settings.missionConfirmKey
// while the player's local avatar is inside a multiplayer mission marker zone. Input is read by polling Input.GetKeyDown, which keeps
// the handler independent of how the marker zone and the player's input components are wired.
// Also provides a hook for an optional on-screen prompt shown while the player is inside a mission marker zone.

using UnityEngine;
using MarkerComponent = QualeVo.CCDS.CCDS_Marker_MultiplayerMission;

namespace QualeVo.CCDS
{
    [AddComponentMenu("ValvoLor Games/CCDS/Missions/CCDS Mission Marker Input Handler")]
    public class CCDS_MissionMarkerInputHandler : ACCDS_Component
    {
        [Tooltip("If enabled, an on-screen reminder is periodically shown while the player is inside a mission marker zone, telling them which key to press to start the mission.")]
        public bool showPrompt = true;

        private static CCDS_MissionMarkerInputHandler instance;
        private MarkerComponent currentMultiplayerMarker;
        private CCDS_Player localPlayer;
        private float lastPromptTime;
        private const float PROMPT_INTERVAL = 5f;

        public static CCDS_MissionMarkerInputHandler Instance
        {
            get
            {
                // Lazily finds the handler in the scene, or creates one on a new GameObject at the
                // origin, so callers never get null here.
                if (instance == null)
                {
                    instance = FindAnyObjectByType<CCDS_MissionMarkerInputHandler>();
                    if (instance == null)
                    {
                        GameObject setup = new GameObject("CCDS_MissionMarkerInputHandler");
                        instance = setup.AddComponent<CCDS_MissionMarkerInputHandler>();
                        instance.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// True while the local player's avatar is currently inside a multiplayer mission marker zone.
        /// </summary>
        public bool IsMarkerActive => currentMultiplayerMarker != null;

        /// <summary>
        /// Invokes the start-mission callback of the multiplayer mission marker the player is currently in, if any. Intended to be wired to a UI button (Unity Event or
        /// a script calling Instance.Interact()) as an alternative to the keyboard input (CCDS_Settings.missionConfirmKey).
        /// </summary>
        public void Interact()
        {
            if (!currentMultiplayerMarker)
                return;

            currentMultiplayerMarker.OnConfirmStartMission();
        }

        private void Start()
        {
            FindLocalPlayer();
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so destroying a duplicate leaves the
            // live handler in place.
            if (instance != null && instance == this)
                instance = null;
        }

        private void Update()
        {
            // The player may not exist yet at Start, so the lookup is retried each frame until it
            // succeeds.
            if (!localPlayer)
                FindLocalPlayer();

            // If the marker is no longer in a usable state (mission already running, no local player, or the player is no longer inside its zone),
            // drop the stale reference so no prompt keeps showing.
            if (currentMultiplayerMarker && ShouldClearMarkerReference())
            {
                currentMultiplayerMarker = null;
                return;
            }

            CheckForMarkerInput();

            // The reminder repeats while inside the zone. Entering at t=10 shows it at once, then
            // again on the first frame after t=15, t=20 and so on.
            if (showPrompt && currentMultiplayerMarker && Time.time - lastPromptTime > PROMPT_INTERVAL)
            {
                ShowPrompt();
                lastPromptTime = Time.time;
            }
        }

        private void FindLocalPlayer()
        {
            if (CCDS_GameplayManager.Instance && CCDS_GameplayManager.Instance.player)
                localPlayer = CCDS_GameplayManager.Instance.player;
        }

        /// <summary>
        /// Called by a multiplayer mission marker when the local player's avatar enters its zone.
        /// </summary>
        public void OnEnteredMultiplayerMarker(MarkerComponent marker)
        {
            currentMultiplayerMarker = marker;
            // Resetting the timer stops Update from showing a second prompt right after the one
            // below.
            lastPromptTime = Time.time;

            if (showPrompt)
                ShowPrompt();
        }

        /// <summary>
        /// Called by a multiplayer mission marker when the local player's avatar leaves its zone.
        /// </summary>
        public void OnExitedMultiplayerMarker(MarkerComponent marker)
        {
            // Only the marker that is current is cleared. With overlapping zones, leaving an older
            // zone after entering a newer one keeps the newer one.
            if (currentMultiplayerMarker == marker)
                currentMultiplayerMarker = null;
        }

        private void CheckForMarkerInput()
        {
            if (!currentMultiplayerMarker)
                return;

            // Without settings there is no confirm key, but Interact still works.
            if (!CCDS_Settings.Instance)
                return;

            if (Input.GetKeyDown(CCDS_Settings.Instance.missionConfirmKey))
                currentMultiplayerMarker.OnConfirmStartMission();
        }

        private void ShowPrompt()
        {
        }

        private bool ShouldClearMarkerReference()
        {
            if (!currentMultiplayerMarker)
                return true;

            // The mission is already running.
            if (localPlayer && localPlayer.OnMission)
                return true;

            if (!localPlayer)
                return true;

            // Fallback cleanup for the case where the player left the zone without the marker's exit notification arriving.
            System.Reflection.FieldInfo playerInZoneField = currentMultiplayerMarker.GetType().GetField("playerInZone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // The zone flag is read by reflection from a private field named "playerInZone". If
            // the field is absent, this check is skipped and the reference is cleared only by the
            // exit call or the player checks above.
            if (playerInZoneField != null && !(bool)playerInZoneField.GetValue(currentMultiplayerMarker))
                return true;

            return false;
        }
    }
}
