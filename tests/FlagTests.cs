using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SkiaSharp;
using UnityEngine;
using Xunit;

namespace NeonRain.Tests
{
    /// <summary>The game's command-line jobs, each run as the README starts it: the player with the flag.</summary>
    public class FlagTests
    {
        /// <summary>
        /// Runs the player build as its own dotnet process. Without a config folder, each run gets
        /// a fresh one, so settings never carry over between runs.
        /// </summary>
        static (string log, int exit) Run(string args, string config = null, string input = "")
        {
            var player = typeof(global::Player.Program).Assembly.Location;
            var psi = new ProcessStartInfo("dotnet", $"\"{player}\" {args}") { RedirectStandardOutput = true, RedirectStandardInput = true };
            psi.Environment["XDG_CONFIG_HOME"] = config ?? Directory.CreateTempSubdirectory("neonrain-cfg").FullName;
            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            // Closing standard input tells the player its input lines are over.
            p.StandardInput.Close();
            // Output is read to the end before waiting, so a full pipe cannot stall the child. The
            // wait allows 600000 ms, which is ten minutes.
            string log = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(600_000), "the run ends by itself");
            return (log, p.ExitCode);
        }

        static string Dir() => Directory.CreateTempSubdirectory("neonrain-out").FullName;

        /// <summary>Share of pixels that are not near black: the GUI layer drew something.</summary>
        static float Drawn(string png)
        {
            using var bmp = SKBitmap.Decode(png);
            Assert.Equal((1920, 1080), (bmp.Width, bmp.Height));
            int lit = 0;
            // Samples every 8th pixel each way, 240 × 135 = 32400 points; a point is lit when its
            // channel sum passes 90.
            for (int y = 0; y < bmp.Height; y += 8)
                for (int x = 0; x < bmp.Width; x += 8)
                {
                    var c = bmp.GetPixel(x, y);
                    if (c.Red + c.Green + c.Blue > 90) lit++;
                }
            return lit / (float)(bmp.Width / 8 * (bmp.Height / 8));
        }

        [Fact]
        public void TitleShotAndTrackRecordFlag()
        {
            string dir = Dir(), config = Dir(), png = Path.Combine(dir, "title.png");
            var (log, exit) = Run($"-neonSetRecord 75.5 -neonTitleShot {png}", config);
            Assert.Equal(0, exit);
            Assert.Contains("World built in", log);
            Assert.Contains("Track length 3189 m", log);
            Assert.Contains("lights placed", log);
            Assert.Contains("Flags: ", log);
            Assert.Contains("Track record set to 75.500", log);
            Assert.InRange(Drawn(png), 0.01f, 0.5f);
            Assert.Contains("NeonRain.BestLap", File.ReadAllText(Directory.GetFiles(config, "prefs*", SearchOption.AllDirectories).Single()));

            (log, exit) = Run($"-neonSetRecord 0 -neonTitleShot {png}", config);
            Assert.Contains("Track record set to 0.000", log);
            Assert.DoesNotContain("NeonRain.BestLap", File.ReadAllText(Directory.GetFiles(config, "prefs*", SearchOption.AllDirectories).Single()));
        }

        [Fact]
        public void SettingsShotCapturesEachTab()
        {
            string dir = Dir();
            Assert.Equal(0, Run($"-neonSettingsShot {dir}").exit);
            for (int t = 0; t < 4; t++) Assert.InRange(Drawn(Path.Combine(dir, $"settings_tab{t}.png")), 0.02f, 0.9f);
        }

        [Fact]
        public void TestResultsRunsARaceToTheResultsAndAgain()
        {
            string dir = Dir();
            var (log, exit) = Run($"-neonTestResults {dir}");
            Assert.Equal(0, exit);
            // The finish time must have two digits before the point, so 10.000 to 99.999 s.
            Assert.Matches(@"TEST finished: phase Finished, P[1-6], time [1-9]\d\.\d{3}", log);
            Assert.Matches(@"TEST results: (\[\d\. \w+ \d+\.\d{3}( est)?\] ?){6}", log);
            Assert.Matches(@"TEST after race again: phase (Countdown|Racing), laps 1", log);
            Assert.Equal(4, Directory.GetFiles(dir, "*.png").Length);
        }

        [Fact]
        public void TestSaveRestoresTheSavedRace()
        {
            string dir = Dir();
            var (log, exit) = Run($"-neonTestSave {dir}");
            Assert.Equal(0, exit);
            Assert.Contains("TEST restore matches save: True; save consumed: True", log);
            Assert.Contains("TEST countdown capture keeps speed: True", log);
            Assert.Equal(4, Directory.GetFiles(dir, "*.png").Length);
        }

        /// <summary>
        /// Reads 16-bit PCM with the plain 44-byte header: channels at byte 22, rate at 24, data
        /// length at 40. Seconds = bytes / 2 / channels / rate, so 10584000 bytes of stereo at
        /// 44100 Hz is 60 s. RMS is taken over bytes / 2 samples scaled to ±1.
        /// </summary>
        static (int channels, float seconds, double rms) Wav(string file)
        {
            var b = File.ReadAllBytes(file);
            int channels = BitConverter.ToInt16(b, 22), rate = BitConverter.ToInt32(b, 24), bytes = BitConverter.ToInt32(b, 40);
            double sum = 0;
            for (int i = 44; i + 1 < b.Length; i += 2) { double v = BitConverter.ToInt16(b, i) / 32768.0; sum += v * v; }
            return (channels, bytes / 2f / channels / rate, Math.Sqrt(sum / (bytes / 2)));
        }

        [Fact]
        public void CaptureWritesShotsAudioAndLogs()
        {
            string dir = Dir();
            var (log, exit) = Run($"-neonCapture {dir}");
            Assert.Equal(0, exit);
            Assert.Equal(12, Directory.GetFiles(dir, "shot*.png").Length);
            Assert.Equal(12, log.Split('\n').Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"Capture .*: speed -?\d+ km/h, pos [1-6], progress -?\d+ m, zone (Avenue|Alley|Skyway)")));
            var (channels, seconds, rms) = Wav(Path.Combine(dir, "lap_audio.wav"));
            Assert.Equal(2, channels);
            Assert.InRange(seconds, 55f, 65f);
            Assert.True(rms > 0.02, $"rms {rms}");
            Assert.Matches(@"Audio 6\d\.\ds 2ch 44100Hz -> (\[\d+s rms -[1-4]\d\.\ddB peak 0?\.\d\d clip \d+\] ?)+", log);
            Assert.Contains("Perf: ", log);
        }

        [Fact]
        public void TrailerWritesFramesAndAudioOfTheSameLength()
        {
            string dir = Dir();
            // Focus is lost at 15 s. Frame 600, 20 s at 30 fps, must still show the race with no
            // pause menu over it.
            var (log, exit) = Run($"-neonTrailer {dir}", input: "wait 15\nfocus off\n");
            Assert.Equal(0, exit);
            int frames = Directory.GetFiles(dir, "frame_*.jpg").Length;
            Assert.Contains($"Trailer captured: {frames} frames at 30 fps", log);
            // 44 to 47 s at 30 fps is 1320 to 1410 frames.
            Assert.InRange(frames, 30 * 44, 30 * 47);
            var (_, seconds, rms) = Wav(Path.Combine(dir, "trailer_audio.wav"));
            Assert.InRange(seconds, frames / 30f - 0.5f, frames / 30f + 0.5f);
            Assert.True(rms > 0.02);
            Assert.True(Drawn(Path.Combine(dir, "frame_00600.jpg")) < 0.01);   // the race runs on, no pause menu over it
            // Frame names have five digits, so with 1340 frames this opens frame_01330.jpg.
            using var endCard = SKBitmap.Decode(Path.Combine(dir, $"frame_{frames - 10:00000}.jpg"));
            Assert.Equal(1920, endCard.Width);
        }
    }
}
