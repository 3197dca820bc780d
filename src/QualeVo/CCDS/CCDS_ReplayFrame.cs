/*
 * Plain serializable data for one replay snapshot. A frame holds a timestamp and a list of
 * per-vehicle entries, and each entry carries pose, velocities, driver inputs, gear state and
 * light state. The defaults here (direction 1, gearInput 1, forward gear) apply whenever a
 * producer leaves those fields unset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo.CCDS
{
    [System.Serializable]
    public class CCDS_ReplayFrame
    {
        /// <summary>
        /// Filled in by the producer, then rewritten by CCDS_ReplayClip.AddFrame to be relative to
        /// the clip's first frame.
        /// </summary>
        public float timestamp;
        public List<CCDS_VehicleFrameData> vehicleData = new List<CCDS_VehicleFrameData>();
    }

    [System.Serializable]
    public class CCDS_VehicleFrameData
    {
        /// <summary>
        /// Key that CCDS_ReplayClip.GetRecordedVehicleIds deduplicates on across all frames.
        /// </summary>
        public int vehicleId;
        public string vehicleName;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public CCDS_InputData inputs;
        public CCDS_GearData gearData;
        public CCDS_LightData lightData;
        public int direction = 1;
    }

    [System.Serializable]
    public class CCDS_InputData
    {
        public float throttle;
        public float brake;
        public float steer;
        public float handbrake;
        public float clutch;
        public float nos;
    }

    [System.Serializable]
    public class CCDS_GearData
    {
        public int currentGear;
        public float gearInput = 1f;
        public RCCP_Gearbox.CurrentGearState.GearState gearState = RCCP_Gearbox.CurrentGearState.GearState.InForwardGear;
    }

    [System.Serializable]
    public class CCDS_LightData
    {
        public bool lowBeamOn;
        public bool highBeamOn;
        public bool indicatorLeft;
        public bool indicatorRight;
    }
}
