/*
 * Runs unattended development sessions chosen by command-line flags: static checks find a flag and
 * its argument, and the matching coroutine then takes screenshots and quits the application. For a
 * lap capture, Begin starts a race with an AI driving the player's craft, adds a ListenerTap to
 * the main camera and starts Run. Run takes one screenshot per ShotTimes entry and samples frame
 * times after a 3-second warm-up. After the last shot it stops the tap, writes the recording as a
 * 16-bit WAV, logs audio levels and performance, and quits. ListenerTap fills its sample list on
 * the audio thread, so that list is locked whenever it is read or written.
 */
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace NeonRain
{
    /// Development capture automation enabled by explicit command-line flags.
    public class AutoCapture : MonoBehaviour
    {
        /// <summary>
        /// Seconds after Run starts at which each screenshot is taken; entries must ascend because
        /// Run only compares time against the next pending entry, and the last entry sets how long
        /// the whole capture lasts.
        /// </summary>
        static readonly float[] ShotTimes = { 1.5f, 6f, 10f, 14f, 18f, 23f, 28f, 33f, 38f, 44f, 52f, 60f };
        string folder;
        RaceManager race;

        /// <summary>
        /// Unlike the other flag checks this loop reaches the final argument, so a bare trailing
        /// -neonCapture still counts; the next argument is the folder unless it is absent or begins
        /// with "-" (another flag).
        /// </summary>
        public static bool Requested(out string dir)
        {
            dir = null;
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "-neonCapture")
                {
                    // For example "-neonCapture out" yields "out", while "-neonCapture -batchmode"
                    // falls back to a Captures folder under persistentDataPath.
                    dir = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[i + 1]
                          : Path.Combine(Application.persistentDataPath, "Captures");
                    return true;
                }
            return false;
        }

        ListenerTap tap;
        /// <summary>
        /// Points at the tap's live list rather than a copy; WriteAudio reads it while Run holds
        /// that list's lock.
        /// </summary>
        List<float> audio => tap.Samples;

        /// <summary>
        /// Each -neonSetRecord pair is applied in order, so the last one wins. Invariant-culture
        /// parsing makes "42.5" read the same on every locale. A positive value becomes the stored
        /// best lap, and zero or a negative value deletes the key.
        /// </summary>
        public static void ApplyDevArgs()
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                // Development hook: injected records let validation check the faster-car
                // and slower-car ghost windows without waiting out a full hot lap.
                if (args[i] == "-neonSetRecord" &&
                    float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float record))
                {
                    if (record > 0f) PlayerPrefs.SetFloat(RaceManager.BestLapKey, record);
                    else PlayerPrefs.DeleteKey(RaceManager.BestLapKey);
                    PlayerPrefs.Save();
                    Debug.Log(string.Format("[NeonRain] Track record set to {0:F3}", record));
                }
            }
        }

        /// <summary>
        /// The loop stops one short of the end, so a trailing flag with no value is ignored; the
        /// next argument is taken as given, even if it starts with "-".
        /// </summary>
        public static bool TitleShotRequested(out string file)
        {
            file = null;
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonTitleShot") { file = args[i + 1]; return true; }
            return false;
        }

        public static bool SettingsShotRequested(out string dir)
        {
            dir = null;
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-neonSettingsShot") { dir = args[i + 1]; return true; }
            return false;
        }

        /// <summary>
        /// Uses real-time waits so a scaled or zero Time.timeScale cannot stall the sequence; opens
        /// tabs 0 to 3 in turn and saves each as settings_tab{n}.png.
        /// </summary>
        public IEnumerator SettingsShots(string dir)
        {
            Directory.CreateDirectory(dir);
            yield return new WaitForSecondsRealtime(3f); // past title blink lock
            for (int t = 0; t < 4; t++)
            {
                SettingsMenu.Open(t);
                yield return new WaitForSecondsRealtime(0.6f);
                // Waiting for end of frame lets the tab opened 0.6 s earlier be fully rendered
                // before the screenshot is requested.
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, $"settings_tab{t}.png"));
                // Leaves a gap so each capture completes before the next tab replaces the view,
                // and before the final quit.
                yield return new WaitForSecondsRealtime(0.4f);
            }
            Application.Quit();
        }

        public IEnumerator TitleShot(string file)
        {
            yield return new WaitForSecondsRealtime(5f); // past the title blink lock
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(file);
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        /// <summary>
        /// Order matters: records are locked before the race starts so the run cannot overwrite the
        /// saved best lap. Disabling vSync and setting the target rate to -1 uncaps the frame rate
        /// for the performance figures. Camera.main must exist, and the tap hears the mix only if
        /// that object holds the AudioListener.
        /// </summary>
        public void Begin(string dir, RaceManager race)
        {
            folder = dir;
            RaceManager.RecordsLocked = true; // never touch the player's real record
            this.race = race;
            Directory.CreateDirectory(folder);
            GetComponent<TitleScreen>()?.StartRace(true);
            // Stable AI driver for the player: untouched, it wanders to the track edge.
            race.Player.Craft.Input = new AIDriver(race.Track, 1.0f, 0f, 99);
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;           // free-run for the performance sample
            tap = Camera.main.gameObject.AddComponent<ListenerTap>();
            StartCoroutine(Run());
        }

        /// <summary>
        /// Logs one entry per 5-second window of interleaved samples. At 48000 Hz stereo a window
        /// is 480000 samples, so 12 s of audio gives windows at 0, 5 and 10 s, the last only 2 s
        /// long. RMS is reported as 20·log10, floored at 1e-6 so silence logs -120 dB; samples at
        /// 0.999 or above count as clipped.
        /// </summary>
        void WriteAudio(int channels)
        {
            int rate = AudioSettings.outputSampleRate;
            ListenerTap.WriteWav(Path.Combine(folder, "lap_audio.wav"), audio, channels);
            // Level log in 5 s windows so CI validation can assert demo audio is present and unclipped.
            int win = rate * channels * 5;
            var sb = new StringBuilder();
            for (int i = 0; i < audio.Count; i += win)
            {
                double sum = 0; float peak = 0; int clipped = 0;
                int end = Mathf.Min(i + win, audio.Count);
                for (int j = i; j < end; j++) { float v = audio[j]; sum += v * v; peak = Mathf.Max(peak, Mathf.Abs(v)); if (Mathf.Abs(v) >= 0.999f) clipped++; }
                float rms = Mathf.Sqrt((float)(sum / Mathf.Max(1, end - i)));
                sb.Append($" [{i / (rate * channels)}s rms {20f * Mathf.Log10(Mathf.Max(rms, 1e-6f)):F1}dB peak {peak:F2} clip {clipped}]");
            }
            // Duration is the sample count divided by channels (integer division) and then by the
            // rate.
            Debug.Log($"[NeonRain] Audio {(float)(audio.Count / channels) / rate:F1}s {channels}ch {rate}Hz ->{sb}");
        }

        /// <summary>
        /// Runs once per rendered frame, with scaled time measured from start. At most one shot is
        /// taken per frame, so if a frame passes two entries the second is taken on the next frame.
        /// Frame count and worst frame time cover only frames after the first 3 s.
        /// </summary>
        IEnumerator Run()
        {
            float start = Time.time;
            int shot = 0, frames = 0;
            float frameWorst = 0f, sampleStart = -1f;
            while (shot < ShotTimes.Length)
            {
                yield return new WaitForEndOfFrame();
                float t = Time.time - start;
                if (t > 3f) // warm-up excluded from the performance sample
                {
                    if (sampleStart < 0f) sampleStart = Time.realtimeSinceStartup;
                    frames++;
                    frameWorst = Mathf.Max(frameWorst, Time.unscaledDeltaTime);
                }
                if (t >= ShotTimes[shot])
                {
                    var p = race.Player;
                    string file = Path.Combine(folder, $"shot{shot:00}_t{ShotTimes[shot]:00}.png");
                    ScreenCapture.CaptureScreenshot(file);
                    Debug.Log($"[NeonRain] Capture {file}: speed {p.Craft.ForwardSpeed * 3.6f:F0} km/h, " +
                              $"pos {p.Position}, progress {p.Progress:F0} m, zone {race.Track[p.Index].Zone}");
                    shot++;
                }
            }
            // Recording is stopped first, and the lock keeps an in-flight audio callback from
            // appending while the file is written.
            tap.Recording = false;
            int channels = tap.Channels;
            lock (tap.Samples) { WriteAudio(channels); }
            // Real time from the first sampled frame; average fps is frames over this span,
            // guarded to at least 0.01 s.
            float elapsed = Time.realtimeSinceStartup - sampleStart;
            // Performance log: frame rate on this machine, DLSS detection, render scale.
            Debug.Log($"[NeonRain] Perf: {frames / Mathf.Max(elapsed, 0.01f):F1} fps avg, worst frame {frameWorst * 1000f:F0} ms, " +
                      $"{Screen.width}x{Screen.height}, " +
                      $"DLSS detected: {HDDynamicResolutionPlatformCapabilities.DLSSDetected}, " +
                      $"render scale {DynamicResolutionHandler.instance.GetCurrentScale():F2}");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }

    /// Taps the Unity mix bus (OnAudioFilterRead) onto the AudioListener so -neonCapture writes
    /// lap_audio.wav of exactly what the headphones hear - automatic verification of procedural
    /// music/SFX without manual recording.
    public class ListenerTap : MonoBehaviour
    {
        /// <summary>
        /// Interleaved float samples exactly as the mixer delivers them; the list grows without
        /// limit while Recording is true.
        /// </summary>
        public readonly List<float> Samples = new List<float>();
        /// <summary>
        /// Volatile because the main thread clears it while the audio thread reads it.
        /// </summary>
        public volatile bool Recording = true;
        /// <summary>
        /// Stays 2 until the first callback reports the mixer's real channel count.
        /// </summary>
        public int Channels = 2;

        /// <summary>
        /// Unity calls this on the audio thread with each mixed buffer; appending under the lock
        /// keeps it from racing with WriteWav.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            if (!Recording) return;
            Channels = channels;
            lock (Samples) Samples.AddRange(data);
        }

        /// <summary>
        /// Writes a 44-byte PCM header and then one 16-bit sample per float. For 1000000 samples,
        /// dataBytes is 2000000 and the RIFF size is 2000036. Byte rate is rate×channels×2 and
        /// block align is channels×2. The rate is read at write time, so it is assumed to match the
        /// rate during recording.
        /// </summary>
        public static void WriteWav(string path, List<float> samples, int channels)
        {
            int rate = AudioSettings.outputSampleRate;
            using var w = new BinaryWriter(File.Create(path));
            int dataBytes = samples.Count * 2;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataBytes);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2);
            w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataBytes);
            // Clamping stops overflow, and the cast truncates toward zero, so 0.5 becomes 16383.
            foreach (float f in samples) w.Write((short)(Mathf.Clamp(f, -1f, 1f) * 32767f));
        }
    }
}
