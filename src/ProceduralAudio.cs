/*
 * Builds every sound clip in code from sample arrays at 44.1 kHz, so no audio assets are loaded.
 * The carrier of ones is left for a filter callback to shape, the rain loop layers filtered stereo
 * noise with scattered droplet blips and crossfades its seam, and the short effects combine sines,
 * envelopes and filtered noise. Fixed random seeds make each clip identical on every run, and Make
 * wraps mono arrays into clips.
 */
using UnityEngine;

namespace NeonRain
{
    /// <summary>Synthesizes the game's sound clips at runtime, including the constant
    /// carrier (all 1.0) that the engine filter callback shapes into the actual signal.</summary>
    public static class ProceduralAudio
    {
        const int Rate = 44100;

        public static AudioClip Ones()
        {
            // One second of constant 1.0; as a looping carrier it lets a filter callback set the
            // output directly.
            var data = new float[Rate];
            for (int i = 0; i < data.Length; i++) data[i] = 1f;
            var clip = AudioClip.Create("Carrier", data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public static AudioClip RainLoop(float seconds = 8f)
        {
            int n = (int)(seconds * Rate);
            int xfade = Rate / 2;
            var rng = new System.Random(11);
            // Buffers run xfade samples past the loop length so the extra tail can be blended into
            // the start.
            var l = new float[n + xfade];
            var r = new float[n + xfade];
            // Two layers: a lowpassed noise floor with independent noise in each ear for width,
            // plus many tiny random impacts scattered across the loop.
            float l1 = 0f, r1 = 0f;
            float lLp = 0f, rLp = 0f;
            for (int i = 0; i < l.Length; i++)
            {
                float nl = (float)rng.NextDouble() * 2f - 1f;
                float nr = (float)rng.NextDouble() * 2f - 1f;
                lLp += (nl - lLp) * 0.03f;
                rLp += (nr - rLp) * 0.03f;
                // Heavy smoothing here (0.5) tracks the noise closely, so subtracting it below
                // leaves only the high end for a hiss layer.
                l1 += (nl - l1) * 0.5f;
                r1 += (nr - r1) * 0.5f;
                float hl = nl - l1;
                float hr = nr - r1;
                // Slow amplitude swell adds gentle movement to the otherwise steady bed.
                float swell = 0.85f + 0.15f * Mathf.Sin(i / (float)Rate * 0.7f);
                l[i] = (lLp * 1.6f + hl * 0.35f) * swell;
                r[i] = (rLp * 1.6f + hr * 0.35f) * swell;
            }
            // Individual droplet impacts: quick decaying sine blips at random spots.
            int drops = (int)(seconds * 70);
            for (int d = 0; d < drops; d++)
            {
                // Start stays below length minus 2000 and blips last at most 1499 samples, so
                // writes never pass the buffer end.
                int start = rng.Next(l.Length - 2000);
                float freq = 1800f + (float)rng.NextDouble() * 4500f;
                float amp = 0.05f + (float)rng.NextDouble() * 0.12f;
                float pan = (float)rng.NextDouble();
                int len = 600 + rng.Next(900);
                for (int i = 0; i < len; i++)
                {
                    // Decay time is 18% of the blip length, so longer blips ring proportionally
                    // longer.
                    float env = Mathf.Exp(-i / (float)(len * 0.18f));
                    float s = Mathf.Sin(2f * Mathf.PI * freq * i / Rate) * env * amp;
                    l[start + i] += s * (1f - pan);
                    r[start + i] += s * pan;
                }
            }
            // Interleaved stereo buffer: first xfade samples blend with the tail past the loop body so the seam is inaudible.
            var stereo = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                float w = 1f, m = 0f;
                if (i < xfade) { w = i / (float)xfade; m = 1f - w; }
                // For i < xfade, i % xfade equals i, so the start fades in while sample n + i,
                // which directly continues sample n - 1, fades out; the wrap from end to start is
                // therefore continuous. Output is halved for headroom.
                stereo[i * 2 + 0] = (l[i] * w + l[n + i % xfade] * m) * 0.5f;
                stereo[i * 2 + 1] = (r[i] * w + r[n + i % xfade] * m) * 0.5f;
            }
            var clip = AudioClip.Create("RainLoop", n, 2, Rate, false);
            clip.SetData(stereo, 0);
            return clip;
        }

        public static AudioClip Beep(float freq, float seconds)
        {
            int n = (int)(seconds * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Five millisecond attack and about 33 ms release avoid clicks; e.g. for 0.18 s
                // the tone holds full level from 0.005 s to roughly 0.147 s.
                float env = Mathf.Min(1f, t * 200f) * Mathf.Min(1f, (seconds - t) * 30f);
                data[i] = (Mathf.Sin(2f * Mathf.PI * freq * t) * 0.7f
                         + Mathf.Sin(4f * Mathf.PI * freq * t) * 0.2f) * env * 0.5f;
            }
            return Make("Beep", data);
        }

        public static AudioClip Chime()
        {
            int n = (int)(0.7f * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Two notes: the envelope restarts at 0.18 s when the pitch steps up.
                float f = t < 0.18f ? 880f : 1320f;
                float local = t < 0.18f ? t : t - 0.18f;
                float env = Mathf.Exp(-local * 6f) * Mathf.Min(1f, local * 300f);
                data[i] = Mathf.Sin(2f * Mathf.PI * f * t) * env * 0.4f;
            }
            return Make("Chime", data);
        }

        public static AudioClip Impact()
        {
            int n = (int)(0.6f * Rate);
            var data = new float[n];
            var rng = new System.Random(5);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Low thump whose frequency drops as time passes, decaying quickly.
                float thump = Mathf.Sin(2f * Mathf.PI * (70f - t * 40f) * t) * Mathf.Exp(-t * 14f);
                float noise = (float)rng.NextDouble() * 2f - 1f;
                lp += (noise - lp) * 0.25f;
                float crack = lp * Mathf.Exp(-t * 6f) * 0.6f;
                float tink = Mathf.Sin(2f * Mathf.PI * 1430f * t) * Mathf.Exp(-t * 25f) * 0.25f;
                data[i] = (thump + crack + tink) * 0.6f;
            }
            return Make("Impact", data);
        }

        public static AudioClip Whoosh()
        {
            float seconds = 0.9f;
            int n = (int)(seconds * Rate);
            var data = new float[n];
            var rng = new System.Random(9);
            float lp = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                float a = Mathf.Lerp(0.02f, 0.35f, t * t);      // cutoff sweeps upward over the clip
                float noise = (float)rng.NextDouble() * 2f - 1f;
                lp += (noise - lp) * a;
                lp2 += (lp - lp2) * 0.5f;
                float hp = lp - lp2;
                // Raising t to 0.6 pulls the envelope peak earlier, to about 0.32 of the clip,
                // giving a fast rise and long tail.
                float env = Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.6f));
                float tonal = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(300f, 1200f, t) * i / Rate) * 0.15f;
                data[i] = (hp * 2.5f + tonal) * env * 0.6f;
            }
            return Make("Whoosh", data);
        }

        /// <summary>
        /// Wraps a mono sample array as a clip at the shared rate.
        /// </summary>
        static AudioClip Make(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
