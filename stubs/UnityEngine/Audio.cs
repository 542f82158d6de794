// Stand-in for Unity's audio (written for Neon Rain from how its scripts call it; not Unity's code).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public static class AudioSettings
    {
        /// <summary>
        /// Always 44100 here, the mixer's fixed rate, whereas Unity reports the rate of the actual
        /// output device.
        /// </summary>
        public static int outputSampleRate => AudioMixer.Rate;
    }

    public sealed class AudioClip : Object
    {
        internal float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored here, unlike Unity, which can stream a clip created with it;
        /// this clip is always one plain buffer filled through SetData.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip { samples = Math.Max(0, lengthSamples), channels = Math.Max(1, channels), frequency = frequency };
            clip.name = name;
            clip.data = new float[clip.samples * clip.channels];
            return clip;
        }

        // data is interleaved; offsetSamples counts sample frames.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n > 0) Array.Copy(data, 0, this.data, at, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        internal sealed class Voice { public AudioClip clip; public double pos; public float gain; }

        float vol = 1f;
        bool playing;
        internal double head;
        internal readonly List<Voice> shots = new List<Voice>();

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public float spatialBlend { get; set; }
        /// <summary>
        /// Priority, dopplerLevel and spread are only stored in this stub and nothing in the mixer
        /// reads them, whereas Unity uses them for voice selection and 3D sound.
        /// </summary>
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public bool isPlaying => playing && clip != null || shots.Count > 0;

        public void Play()
        {
            head = 0;
            playing = true;
        }

        public void Stop()
        {
            playing = false;
            shots.Clear();
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) shots.Add(new Voice { clip = clip, gain = volumeScale });
        }

        // Adds this frame's clip and one-shot voices (scaled by gain) into buf.
        internal void Render(float[] buf, int frames, float gain)
        {
            if (playing && clip != null && !AudioMixer.Add(clip, ref head, buf, frames, vol * gain, loop)) playing = false;
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                var v = shots[i];
                if (!AudioMixer.Add(v.clip, ref v.pos, buf, frames, vol * gain * v.gain, false)) shots.RemoveAt(i);
            }
        }

        internal float Attenuation(Vector3 ears)
        {
            float blend = Mathf.Clamp01(spatialBlend);
            if (blend <= 0f) return 1f;
            float d = Vector3.Distance(transform.position, ears), min = Mathf.Max(minDistance, 1e-4f), r;
            // Custom rolloff takes the logarithmic min/d branch below in this stub, while Unity
            // follows the custom curve set on the source.
            if (rolloffMode == AudioRolloffMode.Linear) r = Mathf.Clamp01(1f - (d - min) / Mathf.Max(maxDistance - min, 1e-4f));
            else r = min / Mathf.Max(d, min);
            return 1f - blend + blend * r;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    // Software mixer: the core calls MixFrame once per frame; output is stereo interleaved at Rate.
    internal static class AudioMixer
    {
        internal const int Rate = 44100;
        static double remainder;
        static float[] mix = new float[0], buf = new float[0];

        internal static void Reset()
        {
            remainder = 0;
            foreach (var s in Engine.Live<AudioSource>()) s.shots.Clear();
        }

        internal static void MixFrame(float seconds)
        {
            // Rounded to 1/1000 sample so float noise in 1/60 s doesn't drift the exact 735-per-frame count.
            remainder += Math.Round(seconds * (double)Rate, 3);
            int frames = (int)remainder;
            remainder -= frames;
            if (frames <= 0) return;

            AudioListener ear = null;
            foreach (var l in Engine.Live<AudioListener>())
                if (l.enabled) { ear = l; break; }
            if (ear == null) return;

            int len = frames * 2;
            if (mix.Length != len) { mix = new float[len]; buf = new float[len]; }
            else Array.Clear(mix, 0, len);

            if (!AudioListener.pause)
            {
                Vector3 ears = ear.transform.position;
                foreach (var s in Engine.Live<AudioSource>())
                {
                    if (!s.enabled || !s.isPlaying) continue;
                    Array.Clear(buf, 0, len);
                    s.Render(buf, frames, s.Attenuation(ears));
                    Engine.Send(s.gameObject, "OnAudioFilterRead", buf, 2);
                    for (int i = 0; i < len; i++) mix[i] += buf[i];
                }
            }

            float master = AudioListener.volume;
            if (master != 1f)
                for (int i = 0; i < len; i++) mix[i] *= master;
            Engine.Send(ear.gameObject, "OnAudioFilterRead", mix, 2);
        }

        // Adds frames of clip from pos (in clip frames, stepping frequency/Rate per output frame) into stereo buf.
        // Mono goes to both channels. Returns false once a non-looping clip has run out.
        internal static bool Add(AudioClip clip, ref double pos, float[] buf, int frames, float gain, bool loop)
        {
            float[] d = clip.data;
            int ch = clip.channels, n = clip.samples;
            if (n <= 0 || clip.frequency <= 0) return false;
            double step = (double)clip.frequency / Rate;
            int right = ch > 1 ? 1 : 0;
            for (int i = 0, o = 0; i < frames; i++, o += 2)
            {
                if (pos >= n)
                {
                    if (!loop) return false;
                    pos %= n;
                }
                int p = (int)pos * ch;
                buf[o] += d[p] * gain;
                buf[o + 1] += d[p + right] * gain;
                pos += step;
            }
            return loop || pos < n;
        }
    }
}
