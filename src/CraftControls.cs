/*
 * Holds one frame of pilot input values, and the interface that reads them for a given craft.
 */
using UnityEngine;

namespace NeonRain
{
    /// <summary>One frame's worth of pilot input.</summary>
    public struct CraftControls
    {
        public float Throttle;
        public float Brake;
        public float Steer;
        public float AirbrakeLeft;
        public float AirbrakeRight;
        public bool Boost;
    }

    public interface ICraftInput
    {
        CraftControls Read(HoverCraft craft);
    }
}
