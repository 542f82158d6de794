/*
 * Records what the audio listener outputs during a race and checks for the countdown beep, for
 * audible engines and rain, and for silence when muted or paused. ListenerTap collects interleaved
 * stereo samples. Rms and Tone measure overall loudness and the strength of one frequency over a
 * range of those samples.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace NeonRain.Tests
{
    public class SoundTests
    {
        static double Rms(List<float> s, int from)
        {
            double sum = 0;
            for (int i = from; i < s.Count; i++) sum += s[i] * s[i];
            // Max(1, …) keeps the division safe when no samples follow from, and the result is
            // then 0.
            return Math.Sqrt(sum / Math.Max(1, s.Count - from));
        }

        /// <summary>Power of one frequency in the left channel of samples [from, to) (Goertzel).</summary>
        static double Tone(List<float> s, int from, int to, double hz)
        {
            double k = 2 * Math.Cos(2 * Math.PI * hz / AudioSettings.outputSampleRate), a = 0, b = 0;
            // Stepping by 2 reads only the left channel of the interleaved stereo stream.
            for (int i = from; i < to; i += 2) { double c = s[i] + k * a - b; b = a; a = c; }
            return (a * a + b * b - k * a * b) / ((to - from) / 2.0);
        }

        [Fact]
        public void TheListenerHearsTheRaceUnlessMutedOrPaused()
        {
            var race = Game.Start();
            var tap = Camera.main.gameObject.AddComponent<ListenerTap>();
            Game.Find<TitleScreen>().StartRace(true);
            // This is the number of interleaved stereo samples per frame at 60 fps; at 48000 Hz it
            // is 1600.
            int perFrame = 2 * AudioSettings.outputSampleRate / 60;
            Game.Frames(60);
            // The first countdown beep (660 Hz) sounds once the count reaches 3, half a second in.
            double before = Tone(tap.Samples, 2 * perFrame, 26 * perFrame, 660), beep = Tone(tap.Samples, 31 * perFrame, 41 * perFrame, 660);
            Assert.True(beep > 20 * before, $"beep {beep} vs {before}");

            // An AI driver takes over the player's craft so that it races and its engine is heard.
            race.Player.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);
            Game.Frames(300);
            int mark = tap.Samples.Count;
            Game.Frames(60);
            Assert.True(Rms(tap.Samples, mark) > 0.02, "engines and rain are heard");

            GameSettings.Current.MasterVolume = 0f;
            AudioMix.Refresh();
            mark = tap.Samples.Count;
            Game.Frames(30);
            // With master volume at 0, the output must be exact silence.
            Assert.Equal(0, Rms(tap.Samples, mark));
            GameSettings.Current.MasterVolume = 1f;
            AudioMix.Refresh();

            var pause = Game.Find<PauseMenu>();
            pause.TestOpen();
            mark = tap.Samples.Count;
            Game.Frames(30);
            Assert.Equal(0, Rms(tap.Samples, mark));
            pause.TestChoose(0);
            mark = tap.Samples.Count;
            Game.Frames(30);
            Assert.True(Rms(tap.Samples, mark) > 0.02);
        }
    }
}
