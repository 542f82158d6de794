/*
 * Synthesizes each craft's engine sound in real time: Init turns the attached AudioSource into a
 * looping carrier of ones, Update samples the craft's speed, throttle, boost and ground contact
 * each frame into volatile targets, and OnAudioFilterRead, running on the audio thread, eases
 * toward those targets and multiplies the carrier by a mixed hum, whine, band-passed noise and
 * rumble signal. For non-player craft, Update also computes a Doppler ratio from the listener's
 * relative velocity, which the filter applies to the tone frequencies. Init must run before Update
 * or the filter produce anything meaningful.
 */
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Hover engine sound: a constant carrier shaped in the audio filter into hum (rotation rate),
    /// whine (blade passage) and band-limited noise, with controls smoothed over about 50 ms.
    /// Pitch rides a manual Doppler shift for rivals so passing craft whoosh.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class EngineAudio : MonoBehaviour
    {
        const float SpeedOfSound = 343f;

        HoverCraft craft;
        AudioSource source;
        Transform listener;
        Rigidbody listenerBody;
        bool isPlayer;

        // Audio-thread filter state.
        uint seed = 22222;
        float doppler = 1f;
        /// <summary>
        /// Written by Update on the main thread and read per sample by the audio callback, hence
        /// volatile.
        /// </summary>
        volatile float tDoppler = 1f;
        volatile float tSpeed, tThrottle, tBoost, tGround;
        /// <summary>
        /// Audio-thread copies that chase the volatile targets, so control changes never step
        /// abruptly.
        /// </summary>
        float speed, throttle, boost, ground;
        /// <summary>
        /// Phases are kept in double and wrapped to [0, 1) so precision does not degrade as they
        /// accumulate.
        /// </summary>
        double humPhase, whinePhase, flutterPhase;
        float noiseLp, noiseLp2;
        double sampleRate;
        float baseVolume;

        public void Init(HoverCraft craft, bool isPlayer, Transform listener, Rigidbody listenerBody)
        {
            this.craft = craft;
            this.isPlayer = isPlayer;
            this.listener = listener;
            this.listenerBody = listenerBody;
            // Seeding from the instance ID gives each craft its own noise sequence.
            seed = (uint)(craft.GetInstanceID() * 7919 + 1);
            sampleRate = AudioSettings.outputSampleRate;

            source = GetComponent<AudioSource>();
            source.clip = ProceduralAudio.Ones();
            source.loop = true;
            source.playOnAwake = false;
            source.dopplerLevel = 0;    // Doppler is applied manually for AI rivals in the filter
            if (isPlayer)
            {
                source.spatialBlend = 0f;   // dry 2D engine at the ears
                baseVolume = 0.55f;
                source.priority = 0;
            }
            else
            {
                source.spatialBlend = 1f;
                baseVolume = 0.8f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 6f;
                source.maxDistance = 160f;
                source.spread = 30f;
            }
            source.volume = baseVolume * GameSettings.Current.EngineVolume;
            source.Play();
        }

        void Update()
        {
            if (craft == null) return;
            // Reapplied every frame so engine volume setting changes take effect immediately.
            source.volume = baseVolume * GameSettings.Current.EngineVolume;
            var controls = craft.LastControls;
            // Normalized against boost top speed, so 0..1 covers the full range including boost.
            tSpeed = Mathf.Clamp01(Mathf.Abs(craft.ForwardSpeed) / craft.BoostMaxSpeed);
            tThrottle = controls.Throttle;
            tBoost = craft.BoostBlend;
            tGround = craft.Grounded ? 1f : 0f;

            if (!isPlayer && listener != null)
            {
                Vector3 d = listener.position - transform.position;
                float dist = d.magnitude;
                if (dist > 0.1f)
                {
                    Vector3 dir = d / dist;
                    float sourceAlong = Vector3.Dot(craft.Body.linearVelocity, dir);     // + when approaching
                    float listenerAlong = listenerBody != null ? -Vector3.Dot(listenerBody.linearVelocity, dir) : 0f;
                    // Classic Doppler ratio (c + listener speed toward source) / (c - source speed
                    // toward listener), with the denominator floored at 50 to avoid blowing up
                    // near the speed of sound; e.g. a rival approaching at 34.3 m/s toward a still
                    // listener gives 343 / 308.7 ≈ 1.11, blended 80% to about 1.09.
                    float ratio = (SpeedOfSound + listenerAlong) / Mathf.Max(SpeedOfSound - sourceAlong, 50f);
                    tDoppler = Mathf.Clamp(Mathf.Lerp(1f, ratio, 0.8f), 0.6f, 1.6f);
                }
            }
        }

        /// <summary>
        /// Xorshift generator; masking to 24 bits and dividing by 2^23 maps the state into [-1, 1).
        /// </summary>
        float Noise()
        {
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            return (seed & 0xFFFFFF) / 8388608f - 1f;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            if (sampleRate <= 0.0) return;
            // One-pole coefficient for a 50 ms time constant; at 48 kHz it is about 1/2400 per
            // sample.
            float smooth = 1f - Mathf.Exp(-1f / (float)(sampleRate * 0.05));
            double invSr = 1.0 / sampleRate;

            for (int i = 0; i < data.Length; i += channels)
            {
                speed += (tSpeed - speed) * smooth;
                throttle += (tThrottle - throttle) * smooth;
                boost += (tBoost - boost) * smooth;
                ground += (tGround - ground) * smooth;
                doppler += (tDoppler - doppler) * smooth;

                float amp = 0.35f + throttle * 0.65f;
                double humHz = (42 + speed * 70) * doppler;
                double whineHz = (240 + speed * 980 + boost * 260) * doppler;
                // Advancing phase by frequency over sample rate each sample keeps pitch continuous
                // while the frequency glides.
                humPhase = (humPhase + humHz * invSr) % 1.0;
                whinePhase = (whinePhase + whineHz * invSr) % 1.0;
                flutterPhase = (flutterPhase + (18 + speed * 22) * invSr) % 1.0;

                float humAngle = (float)(humPhase * 6.2831853);
                float whineAngle = (float)(whinePhase * 6.2831853);
                float hum = Mathf.Sin(humAngle) * 0.6f
                          + Mathf.Sin(humAngle * 2f) * 0.25f
                          + Mathf.Sin(humAngle * 3f) * 0.12f;
                float whine = Mathf.Sin(whineAngle) * 0.55f
                            + Mathf.Sin(whineAngle * 2.01f) * 0.2f
                            + Mathf.Sin(whineAngle * 3.47f) * 0.08f;
                float flutter = 0.85f + 0.15f * Mathf.Sin((float)(flutterPhase * 6.2831853));

                // Wet noise: band-limited, upper cutoff rising with speed and boost.
                float n = Noise();
                float alphaWet = 0.03f + speed * 0.35f + boost * 0.15f;
                noiseLp += (n - noiseLp) * alphaWet;
                noiseLp2 += (noiseLp - noiseLp2) * 0.02f;     // second pole removes the low end
                // Subtracting the slow second lowpass from the first leaves a band-pass of the
                // noise.
                float wet = noiseLp - noiseLp2;
                float wetGain = (0.15f + speed * speed * 0.9f + boost * 0.4f);
                // Surface rumble when skimming the ground.
                float rumble = noiseLp2 * ground * speed * 1.5f;

                float sample = hum * (0.22f + amp * 0.18f) * flutter
                             + whine * (0.05f + amp * 0.08f + speed * 0.1f + boost * 0.12f)
                             + wet * wetGain * 0.5f
                             + rumble * 0.4f;
                // Soft limiter keeps it from clipping when layers stack.
                sample /= 1f + Mathf.Abs(sample);
                // The clip is all ones, so multiplying writes the synthesized sample directly to
                // every channel of the frame.
                for (int c = 0; c < channels; c++) data[i + c] *= sample;
            }
        }
    }
}
