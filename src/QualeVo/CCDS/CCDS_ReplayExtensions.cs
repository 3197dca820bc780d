using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Static convenience wrappers around the CCDS Replay Manager.
    /// Each call is ignored safely when no replay manager is present.
    /// </summary>
    public static class CCDS_ReplayExtensions
    {
        #region Recording Extensions

        /// <summary>
        /// Starts recording with optional clip name.
        /// </summary>
        public static void StartRecording(string clipName = null)
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                CCDS_ReplayManager.Instance.StartRecording(clipName);
            }
        }

        /// <summary>
        /// Stops recording and returns the clip.
        /// </summary>
        public static CCDS_ReplayClip StopRecording()
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                return CCDS_ReplayManager.Instance.StopRecording();
            }
            // A null return means either no manager exists or the manager itself returned no clip,
            // so callers must null-check before use.
            return null;
        }

        /// <summary>
        /// Toggles recording state.
        /// </summary>
        public static CCDS_ReplayClip ToggleRecording(string clipName = null)
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                return CCDS_ReplayManager.Instance.ToggleRecording(clipName);
            }
            // Null here covers both a missing manager and whatever the manager's toggle returns
            // when no clip results.
            return null;
        }

        /// <summary>
        /// Checks if currently recording.
        /// </summary>
        public static bool IsRecording()
        {
            // Short-circuit evaluation keeps the property read off a null instance, so this
            // returns false rather than throwing when no manager exists.
            return CCDS_ReplayManager.Instance != null && CCDS_ReplayManager.Instance.IsRecording;
        }

        #endregion

        #region Playback Extensions

        /// <summary>
        /// Starts playback of a clip.
        /// </summary>
        public static void StartPlayback(CCDS_ReplayClip clip, float startTime = 0f)
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                // The clip and start time pass through unchecked, so null clips and out-of-range
                // times are handled only by the manager.
                CCDS_ReplayManager.Instance.StartPlayback(clip, startTime);
            }
        }

        /// <summary>
        /// Plays the last recorded clip.
        /// </summary>
        public static void PlayLastRecording()
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                CCDS_ReplayManager.Instance.PlayLastRecording();
            }
        }

        /// <summary>
        /// Stops playback.
        /// </summary>
        public static void StopPlayback()
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                CCDS_ReplayManager.Instance.StopPlayback();
            }
        }

        /// <summary>
        /// Pauses playback.
        /// </summary>
        public static void PausePlayback()
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                CCDS_ReplayManager.Instance.PausePlayback();
            }
        }

        /// <summary>
        /// Resumes playback.
        /// </summary>
        public static void ResumePlayback()
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                CCDS_ReplayManager.Instance.ResumePlayback();
            }
        }

        /// <summary>
        /// Toggles pause state.
        /// </summary>
        public static void TogglePlaybackPause()
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                CCDS_ReplayManager.Instance.TogglePause();
            }
        }

        /// <summary>
        /// Seeks to a specific time.
        /// </summary>
        public static void SeekPlayback(float time)
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                CCDS_ReplayManager.Instance.SeekTo(time);
            }
        }

        /// <summary>
        /// Checks if currently playing a replay.
        /// </summary>
        public static bool IsPlayingReplay()
        {
            // Same short-circuit rule as IsRecording: false means either no manager or not
            // playing, and callers cannot tell which.
            return CCDS_ReplayManager.Instance != null && CCDS_ReplayManager.Instance.IsPlaying;
        }

        /// <summary>
        /// Gets the current replay state.
        /// </summary>
        public static CCDS_ReplayManager.ReplayState GetReplayState()
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                return CCDS_ReplayManager.Instance.CurrentState;
            }
            return CCDS_ReplayManager.ReplayState.Neutral;
        }

        /// <summary>
        /// Sets playback speed.
        /// </summary>
        public static void SetPlaybackSpeed(float speed)
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                // The value goes straight into the manager's field with no clamping here, so any
                // range rule for speed lives in the manager, and with no manager the speed is
                // dropped, not stored for later.
                CCDS_ReplayManager.Instance.playbackSpeed = speed;
            }
        }

        #endregion

        #region Clip Management Extensions

        /// <summary>
        /// Gets the number of recorded clips.
        /// </summary>
        public static int GetRecordedClipCount()
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                return CCDS_ReplayManager.Instance.RecordedClips.Count;
            }
            // Zero stands for both "no manager" and "no clips", which lets callers loop from 0 to
            // the count without a separate presence check.
            return 0;
        }

        /// <summary>
        /// Gets a recorded clip by index.
        /// </summary>
        public static CCDS_ReplayClip GetRecordedClip(int index)
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                // Index range handling is left entirely to the manager's GetClip, since no bounds
                // check happens here.
                return CCDS_ReplayManager.Instance.GetClip(index);
            }
            return null;
        }

        /// <summary>
        /// Gets a recorded clip by name.
        /// </summary>
        public static CCDS_ReplayClip GetRecordedClip(string clipName)
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                // Name matching and the result for an unknown or null name are left to the
                // manager.
                return CCDS_ReplayManager.Instance.GetClip(clipName);
            }
            return null;
        }

        /// <summary>
        /// Clears all recorded clips.
        /// </summary>
        public static void ClearAllRecordings()
        {
            if (CCDS_ReplayManager.Instance != null)
            {
                // Clears every stored clip through the manager; with no manager this does nothing.
                CCDS_ReplayManager.Instance.ClearAllClips();
            }
        }

        #endregion
    }
}
