/*
 * Describes where one boost pad sits along and across the track, and its size.
 */
namespace NeonRain
{
    public struct BoostPadInfo
    {
        public float Distance;
        public float Lateral;
        public float HalfWidth;
        public float Length;
    }
}
