/*
 * Stores a serializable recording of per-vehicle frame states. Frames are appended in order, and
 * each frame's timestamp is rebased so the first frame sits at zero; once FinalizeRecording is
 * called, further appends are refused. Playback reads a frame by index, by the first frame at or
 * after a time using binary search, or as a bracketing pair with a blend factor for interpolation.
 * Time lookups clamp to the range from zero to Duration. Helpers collect the distinct vehicle ids
 * and names across frames and give a rough memory estimate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    [System.Serializable]
    public class CCDS_ReplayClip
    {
        public string clipName = "New Recording";
        public int frameRate = 30;
        public System.DateTime recordedTime;
        
        [SerializeField] private List<CCDS_ReplayFrame> frames = new List<CCDS_ReplayFrame>();
        
        private float startTimestamp;
        private bool isFinalized;
        
        public int FrameCount => frames.Count;
        /// <summary>
        /// Because the first frame is rebased to zero, this equals the last frame's timestamp; it
        /// is zero with fewer than two frames.
        /// </summary>
        public float Duration => frames.Count > 1 ? frames[frames.Count - 1].timestamp - frames[0].timestamp : 0f;
        
        public void AddFrame(CCDS_ReplayFrame frame)
        {
            if (isFinalized)
            {
                Debug.LogWarning("Cannot add frames to finalized clip.");
                return;
            }
            
            if (frames.Count == 0)
            {
                startTimestamp = frame.timestamp;
            }
            
            // Mutates the caller's frame object in place, so raw times 12.0 and 12.5 are stored as
            // 0 and 0.5.
            frame.timestamp -= startTimestamp;
            frames.Add(frame);
        }
        
        public void FinalizeRecording()
        {
            isFinalized = true;
        }
        
        public CCDS_ReplayFrame GetFrame(int index)
        {
            if (index < 0 || index >= frames.Count)
                return null;
            return frames[index];
        }
        
        public CCDS_ReplayFrame GetFrameAtTime(float time)
        {
            if (frames.Count == 0) return null;
            if (frames.Count == 1) return frames[0];
            
            time = Mathf.Clamp(time, 0f, Duration);
            
            // Binary search for the first frame at or after the given time
            int low = 0;
            int high = frames.Count - 1;
            
            // Relies on timestamps being ascending. For times 0, 0.5 and 1.0 with time 0.7, low
            // ends at 2 and returns the 1.0 frame, which is the following frame, not the nearest
            // one.
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (frames[mid].timestamp < time)
                    low = mid + 1;
                else
                    high = mid;
            }
            
            return frames[low];
        }
        
        public (CCDS_ReplayFrame from, CCDS_ReplayFrame to, float t) GetInterpolationFrames(float time)
        {
            if (frames.Count == 0)
                return (null, null, 0f);
            if (frames.Count == 1)
                return (frames[0], null, 0f);
            
            time = Mathf.Clamp(time, 0f, Duration);
            
            int fromIndex = 0;
            // Finds the last frame whose successor is later than time. For times 0, 0.5 and 1.0
            // with time 0.7, fromIndex becomes 1, toIndex becomes 2 and t = (0.7 - 0.5) / 0.5 =
            // 0.4. At time == Duration, the loop finishes at Count - 2, giving t = 1.
            for (int i = 0; i < frames.Count - 1; i++)
            {
                if (frames[i + 1].timestamp > time)
                {
                    fromIndex = i;
                    break;
                }
                fromIndex = i;
            }
            
            int toIndex = Mathf.Min(fromIndex + 1, frames.Count - 1);
            
            if (fromIndex == toIndex)
                return (frames[fromIndex], null, 0f);
            
            var fromFrame = frames[fromIndex];
            var toFrame = frames[toIndex];
            float frameDuration = toFrame.timestamp - fromFrame.timestamp;
            // Two frames with equal timestamps would divide by zero, so t falls back to 0 and the
            // from frame is used.
            float t = frameDuration > 0f ? (time - fromFrame.timestamp) / frameDuration : 0f;
            
            return (fromFrame, toFrame, t);
        }
        
        public HashSet<int> GetRecordedVehicleIds()
        {
            HashSet<int> ids = new HashSet<int>();
            foreach (var frame in frames)
            {
                foreach (var data in frame.vehicleData)
                {
                    ids.Add(data.vehicleId);
                }
            }
            return ids;
        }
        
        public List<string> GetRecordedVehicleNames()
        {
            HashSet<string> names = new HashSet<string>();
            foreach (var frame in frames)
            {
                foreach (var data in frame.vehicleData)
                {
                    names.Add(data.vehicleName);
                }
            }
            // The order follows HashSet enumeration, not recording order, and a null name appears
            // at most once.
            return new List<string>(names);
        }
        
        public long GetApproximateMemoryUsage()
        {
            if (frames.Count == 0) return 0;
            // Uses only the first frame's vehicle count, or 1 if its list is null, at a flat 100
            // per vehicle per frame: 300 frames × 4 vehicles gives 120000.
            int vehicleCount = frames[0].vehicleData?.Count ?? 1;
            return frames.Count * vehicleCount * 100L;
        }
    }
}
