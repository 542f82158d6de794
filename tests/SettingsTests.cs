/*
 * Checks that settings changed in the title and pause menus show on screen, take effect in audio,
 * display, rendering, rain and key bindings, and are stored as JSON under one PlayerPrefs key. It
 * also checks that stored JSON is read back with values clamped and bad keys replaced. Stored
 * reloads the prefs before parsing, so asserts see what was written. Both tests restore settings
 * in finally blocks so that later tests start clean.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace NeonRain.Tests
{
    public class SettingsTests
    {
        const string PrefsKey = "NeonRain.Settings";

        static GameSettings Stored()
        {
            PlayerPrefs.Reload();
            return JsonUtility.FromJson<GameSettings>(PlayerPrefs.GetString(PrefsKey, ""));
        }

        /// <summary>
        /// This is true only when the volume profile holds a MotionBlur override and that override
        /// is active.
        /// </summary>
        static bool Blur => Game.Find<Volume>().profile.TryGet<MotionBlur>(out var b) && b.active;
        static RainSystem Rain => Camera.main.GetComponent<RainSystem>();

        [Fact]
        public void SettingsChangedFromTheMenusShowTakeEffectAndAreSaved()
        {
            var race = Game.Start();
            GameSettings.ResetToDefaults();
            TitleScreen.SetLaps(3);
            try
            {
                // Title: SETTINGS; AUDIO master -10%; DISPLAY vsync off, cap 30; GRAPHICS DLSS, blur off, rain 70%; CONTROLS thrust on S.
                Game.Input("wait 0.1\npress Down\npress Down\npress Enter\npress Left\npress Tab\npress Down\npress Down\npress Left\n" +
                           "press Down\npress Right\npress PageDown\npress Down\npress Enter\npress Down\npress Right\npress Down\npress Down\n" +
                           "press Left\npress Left\npress Left\npress Tab\npress Enter\nwait 0.2\npress S\npress Escape");
                var s = GameSettings.Current;
                // One Left on master volume gives 0.9, a 10% step. FrameCapIndex 1 is the 30 fps
                // cap checked below.
                Assert.Equal((0.9f, false, 1, false, false, 0.7f), (s.MasterVolume, s.VSync, s.FrameCapIndex, s.Dlss, s.MotionBlur, s.RainDensity));
                // After thrust takes S, brake reports W.
                Assert.Equal((Key.S, Key.W), (s.KeyFor(BindAction.Thrust), s.KeyFor(BindAction.Brake)));
                // Listener volume is the audio duck times master volume, so a duck applied while
                // in the menus still counts.
                Assert.Equal(AudioMix.Duck * 0.9f, AudioListener.volume, 4);
                Assert.Equal((0, 30), (QualitySettings.vSyncCount, Application.targetFrameRate));
                Assert.False(Camera.main.GetComponent<HDAdditionalCameraData>().allowDeepLearningSuperSampling);
                Assert.False(Blur);
                Assert.Equal(0.7f, Rain.Intensity);
                var saved = Stored();
                Assert.Equal((0.9f, false, 1, false, false, 0.7f), (saved.MasterVolume, saved.VSync, saved.FrameCapIndex, saved.Dlss, saved.MotionBlur, saved.RainDensity));
                Assert.Equal(s.Keys, saved.Keys);

                // START, then the rebound S drives the craft.
                Game.Input("press Up\npress Up\npress Enter\nwait 3.9\ndown S\nwait 1\nup S");
                Assert.Equal(RacePhase.Racing, race.Phase);
                Assert.True(race.Player.Craft.Body.linearVelocity.magnitude > 10f);

                // Pause, SETTINGS, back a tab to CONTROLS, RESET ALL SETTINGS.
                Game.Input("press Escape\nwait 0.1\npress Down\npress Down\npress Enter\npress PageUp\npress Up\npress Enter\npress Escape");
                Assert.True(PauseMenu.Paused);
                s = GameSettings.Current;
                Assert.Equal((1f, true, 0, true, true, 1f), (s.MasterVolume, s.VSync, s.FrameCapIndex, s.Dlss, s.MotionBlur, s.RainDensity));
                Assert.Equal(GameSettings.DefaultKeys(), s.Keys);
                // The defaults restore vsync 1 and a target frame rate of -1, which is Unity's
                // platform default.
                Assert.Equal((1, -1), (QualitySettings.vSyncCount, Application.targetFrameRate));
                Assert.True(Camera.main.GetComponent<HDAdditionalCameraData>().allowDeepLearningSuperSampling && Blur);
                Assert.Equal(1f, Rain.Intensity);
                Assert.Equal(AudioMix.Duck, AudioListener.volume, 4);
                Assert.Equal(GameSettings.DefaultKeys(), Stored().Keys);
            }
            finally { GameSettings.ResetToDefaults(); }   // a failure midway leaves no rebound keys behind
        }

        [Fact]
        public void SavedSettingsAreReadBackClampedWithDefaultKeys()
        {
            var load = typeof(GameSettings).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static);
            // Read stores the JSON, then calls the private static Load through reflection.
            GameSettings Read(string json) { PlayerPrefs.SetString(PrefsKey, json); return (GameSettings)load.Invoke(null, null); }
            // A null result means no value was stored. In that case the finally block deletes the
            // key instead of writing it back.
            string old = PlayerPrefs.GetString(PrefsKey, null);
            try
            {
                var s = Read("{\"MasterVolume\":3,\"EngineVolume\":-1,\"RainVolume\":0.5,\"EffectsVolume\":2,\"ScreenMode\":42,\"FrameCapIndex\":9," +
                             $"\"RainDensity\":0,\"Keys\":[0,9999,-3,{(int)Key.J},{(int)Key.K},{(int)Key.Q},{(int)Key.Space},{(int)Key.R}]}}");
                // Volumes are clamped to 0–1: 3 becomes 1, -1 becomes 0 and 2 becomes 1.
                Assert.Equal((1f, 0f, 0.5f, 1f), (s.MasterVolume, s.EngineVolume, s.RainVolume, s.EffectsVolume));
                // An unknown screen mode (42) falls back to Windowed, frame cap 9 is clamped to 4,
                // and rain density 0 is raised to 0.1.
                Assert.Equal((FullScreenMode.Windowed, 4, 0.1f), (s.ScreenMode, s.FrameCapIndex, s.RainDensity));
                var d = GameSettings.DefaultKeys();
                // The invalid entries 0, 9999 and -3 take the default key at the same index, and
                // the valid ones are kept.
                Assert.Equal(new[] { d[0], d[1], d[2], (int)Key.J, (int)Key.K, (int)Key.Q, (int)Key.Space, (int)Key.R }, s.Keys);
                // A key list of the wrong length is replaced entirely by the defaults.
                Assert.Equal(d, Read($"{{\"Keys\":[{(int)Key.J}]}}").Keys);
                // JSON that fails to parse yields all defaults.
                s = Read("{\"MasterVolume\":");
                Assert.Equal((1f, true), (s.MasterVolume, s.VSync));
                Assert.Equal(d, s.Keys);
            }
            finally
            {
                if (old == null) PlayerPrefs.DeleteKey(PrefsKey); else PlayerPrefs.SetString(PrefsKey, old);
            }
        }
    }
}
