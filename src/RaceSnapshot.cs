using System;
using System.Collections.Generic;
using UnityEngine;

namespace NeonRain
{
    /// <summary>One racer's state at a moment in a race.</summary>
    [Serializable]
    public class RacerSnapshot
    {
        /// <summary>
        /// Velocity holds the pending resume momentum when captured during a countdown.
        /// </summary>
        public Vector3 Position, Velocity;
        public Quaternion Rotation;
        /// <summary>
        /// A BestLap of float.MaxValue means no lap has been completed.
        /// </summary>
        public float Progress, LapStart, LastLap, BestLap, BoostEnergy, FinishTime;
        public int Index, Lap;
        public bool Finished;
    }

    /// <summary>
    /// A mid-race save. The city is procedural, so the seed plus every racer's transform, lap and boost
    /// is enough to restart exactly this moment.
    /// </summary>
    [Serializable]
    public class RaceSnapshot
    {
        public int Version = 1;
        public int CitySeed;
        public int Laps;
        public float RaceTime;
        public string SavedAt;
        /// <summary>
        /// The order matches RaceManager.Racers, and Resume restores each racer by index.
        /// </summary>
        public List<RacerSnapshot> Racers = new List<RacerSnapshot>();

        /// <summary>Player's place and lap at the save.</summary>
        public int PlayerPosition, PlayerLap;
    }
}
