using System;
using System.IO;
using UnityEngine;

namespace NeonRain.Tests
{
    /// <summary>Starts the game as the player does: an empty engine, the player's scene, its input lines.</summary>
    static class Game
    {
        /// <summary>
        /// One folder per test process, so parallel runs never share settings.
        /// </summary>
        public static readonly string Config = Path.Combine(Path.GetTempPath(), "neonrain-tests-" + Environment.ProcessId);

        /// <summary>
        /// Set before any member is used, so prefs are read from the test folder.
        /// </summary>
        static Game() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);

        /// <summary>A fresh start of the game with an empty settings folder unless keepFiles.</summary>
        public static RaceManager Start(bool keepFiles = false)
        {
            Engine.Reset();
            if (!keepFiles && Directory.Exists(Config)) Directory.Delete(Config, true);
            // Prefs reload after the delete, so values from an earlier test do not stay in memory.
            PlayerPrefs.Reload();
            global::Player.Scene.Load();
            return Race;
        }

        /// <summary>Feeds the player's input lines; the run ends with them (a closed window).</summary>
        public static void Input(string lines)
        {
            global::Player.Program.Run(new StringReader(lines + "\nquit\n"));
            // The appended quit ends Run; clearing the request lets later frames run.
            Engine.QuitRequested = false;
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.Frame();
        }

        public static RaceManager Race => UnityEngine.Object.FindFirstObjectByType<RaceManager>();
        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
    }
}
