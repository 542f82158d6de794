// Stand-in for the Unity player (the host): loads the scene, passes its command-line flags to the game
// (read with Environment.GetCommandLineArgs), runs the frame loop until Application.Quit and delivers
// keyboard, mouse and window-focus input read from standard input, one command a line.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Scene.Load();
            if (Console.IsInputRedirected) Run(Console.In);
            else RunTyped();
            return 0;
        }

        /// <summary>From a terminal, lines typed while the game runs are taken between frames.</summary>
        static void RunTyped()
        {
            var typed = new System.Collections.Concurrent.ConcurrentQueue<string>();
            new System.Threading.Thread(() => { for (string l; (l = Console.ReadLine()) != null;) typed.Enqueue(l); }) { IsBackground = true }.Start();
            while (!Engine.QuitRequested)
            {
                if (typed.TryDequeue(out string line)) Execute(line.Trim());
                else Engine.Frame();
            }
        }

        /// <summary>Runs frames until the game quits; commands are taken in order as they come, and without any the game runs on by itself.</summary>
        public static void Run(TextReader input)
        {
            while (!Engine.QuitRequested)
            {
                string line = input?.ReadLine();
                if (line == null) { input = null; Engine.Frame(); }
                else Execute(line.Trim());
            }
        }

        static void Execute(string line)
        {
            string[] w = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            string arg = w.Length > 1 ? w[1].Trim() : "";
            switch (w[0])
            {
                case "wait":
                    int frames = (int)Math.Round(float.Parse(arg, CultureInfo.InvariantCulture) / Engine.FrameStep);
                    for (int i = 0; i < frames && !Engine.QuitRequested; i++) Engine.Frame();
                    break;
                case "press":
                    InputDriver.SetKey(KeyOf(arg), true);
                    InputDriver.SetKey(KeyOf(arg), false);
                    Engine.Frame();
                    break;
                case "down": InputDriver.SetKey(KeyOf(arg), true); break;
                case "up": InputDriver.SetKey(KeyOf(arg), false); break;
                case "click":
                    string[] xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    GuiDriver.QueueClick(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                    Engine.Frame();
                    break;
                case "focus": Engine.SendAll("OnApplicationFocus", arg == "on"); break;
                case "shot": ScreenCapture.CaptureScreenshot(arg); break;
                case "quit": Engine.QuitRequested = true; break;
                default: Console.Error.WriteLine($"Unknown input line: {line}"); break;
            }
        }

        /// <summary>Key names as the Input System has them, plus Up/Down/Left/Right, Esc and Return, and bare digits.</summary>
        public static Key KeyOf(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "up": return Key.UpArrow;
                case "down": return Key.DownArrow;
                case "left": return Key.LeftArrow;
                case "right": return Key.RightArrow;
                case "esc": return Key.Escape;
                case "return": return Key.Enter;
                case "shift": return Key.LeftShift;
            }
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            return Enum.Parse<Key>(name, true);
        }
    }
}
