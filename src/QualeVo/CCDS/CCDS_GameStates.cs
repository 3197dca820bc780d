using UnityEngine;

namespace QualeVo.CCDS
{
    public class CCDS_GameStates
    {
        public GameState gameState;

        /// <summary>
        /// Default CCDS game states.
        /// </summary>
        public enum GameState
        {
            //No race is running, vehicles just standing hold still.
            Stopped,
            //Ready to start countdown...
            Countdown,
            //Race paused.
            Paused,
            //Race running...
            Started
        }
    }
}
