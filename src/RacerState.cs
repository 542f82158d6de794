using UnityEngine;

namespace NeonRain
{
    /// <summary>One competitor: race progress, lap timing and craft.</summary>
    public class RacerState
    {
        /// <summary>
        /// Starts at -1, which no valid list index can equal.
        /// </summary>
        public int Index = -1;
        public HoverCraft Craft;
        public bool IsPlayer;
        public float Progress;                       // progress along the track
        public int Lap;                              // current lap
        public float LapStart;                       // race time the current lap began
        public float LastLap;                        // last completed lap time
        /// <summary>
        /// Starts at float.MaxValue so the first completed lap always compares lower; it keeps that
        /// value until a lap is recorded.
        /// </summary>
        public float BestLap = float.MaxValue;
        public bool Finished;
        public float FinishTime;
        public bool FinishEstimated;
        public int Position;
        public float WrongWayTimer;
        public float OffTrackTimer;
        public float Lateral;
    }
}
