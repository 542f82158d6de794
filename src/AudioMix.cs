using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Ducking multiplier on top of the player's Master volume, applied to everything that is heard.
    /// </summary>
    public static class AudioMix
    {
        /// <summary>1 = no duck, 0.25 = everything sinks to a quarter.</summary>
        public static float Duck
        {
            get => duck;
            // Clamped to 0..1 and pushed to the listener at once, so a duck change is heard on the
            // same frame.
            set { duck = Mathf.Clamp01(value); Refresh(); }
        }
        /// <summary>
        /// 1 leaves Master volume as set until something ducks.
        /// </summary>
        static float duck = 1f;

        /// <summary>
        /// Apply the mix to the one place everything comes out of. Uses AudioListener.volume so every
        /// source is covered, and settings can change it at any time without each source knowing.
        /// </summary>
        public static void Refresh() => AudioListener.volume = duck * GameSettings.Current.MasterVolume;
    }
}
