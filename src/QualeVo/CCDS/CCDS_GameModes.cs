using UnityEngine;

namespace QualeVo.CCDS
{
    public class CCDS_GameModes
    {
        public enum Mode
        {
            //Race to the finish line!
            Race,
            //Reach to all the next checkpoints in linear!
            Trailblazer,
            //Destroy the vehicles that being chased!
            Pursuit,
            //Reach and collect/cover all the checkpoints!
            Checkpoint
        }
    }
}
