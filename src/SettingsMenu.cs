/*
 * A settings screen that exists as one GameObject, created on first Open and then kept and hidden
 * or shown. Open and SwitchTab call Rebuild, which replaces the row list with the current tab's
 * rows. Each Row holds delegates that read and write GameSettings.Current. Update maps keyboard
 * and gamepad presses, and OnGUI maps mouse clicks, onto the same selected-row index and the same
 * Change(±1) and Activate delegates, saving after each one. A pending key rebind takes over Update
 * until a key is captured or Escape cancels it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace NeonRain
{
    /// <summary>
    /// Settings with its own tabs and tabbing between them, so it can grow without turning into a wall —
    /// Audio / Display / Graphics / Controls, one screen each, and TAB, Page Up/Down and the shoulder
    /// buttons swap between them.
    /// Reads and writes GameSettings.Current, so every change persists.
    /// </summary>
    public class SettingsMenu : MonoBehaviour
    {
        static readonly Color Cyan = new(0.25f, 0.95f, 1f);
        static readonly Color Magenta = new(1f, 0.25f, 0.85f);
        static readonly Color Dim = new(0.75f, 0.8f, 1f, 0.75f);

        /// <summary>
        /// The single shared menu, created lazily by Open and cleared by OnDestroy so a later Open
        /// builds a fresh one.
        /// </summary>
        static SettingsMenu instance;
        /// <summary>
        /// Frame number of the last Close. It starts at -1 so it can never match Time.frameCount
        /// before any close has happened.
        /// </summary>
        static int closedFrame = -1;

        /// <summary>
        /// Tab order here must match the switch in Rebuild. OnGUI also treats index 3 as the
        /// controls tab when colouring a pending rebind.
        /// </summary>
        static readonly string[] Tabs = { "AUDIO", "DISPLAY", "GRAPHICS", "CONTROLS" };

        /// <summary>
        /// Rows with a non-null Change get &lt; and &gt; arrows and respond to left and right. Rows
        /// with Activate respond to Enter, south button or a click. Slider switches the value
        /// column to a bar plus the Value text.
        /// </summary>
        class Row
        {
            public string Label;
            public Func<string> Value;        // what to print on the right
            public Func<float> Slider;        // non-null → draw a 0..1 bar instead
            public Action<int> Change;        // ±1 to step a value
            public Action Activate;           // ENTER/click for anything else
            public string Hint;
        }
        /// <summary>
        /// Replaced wholesale by Rebuild. Update and OnGUI both index it with row, so row must stay
        /// in range after every rebuild.
        /// </summary>
        List<Row> rows = new();

        bool open;
        int tab;
        int row;
        /// <summary>
        /// Null when no capture is pending. Otherwise it holds the action whose key the next press
        /// will replace.
        /// </summary>
        BindAction? rebinding;              // waiting for a key for this action
        /// <summary>
        /// Unscaled time when capture began. Update ignores all keys for 0.15 s after this.
        /// </summary>
        float rebindStarted;
        /// <summary>
        /// Filled by DisplayRows each time the display tab is built, and read by the resolution
        /// row's closures.
        /// </summary>
        List<(int w, int h)> resolutions = new();

        /// <summary>
        /// Also true during the frame Close ran in, so code polling IsOpen in that same frame still
        /// sees the menu as open.
        /// </summary>
        public static bool IsOpen => instance != null && (instance.open || closedFrame == Time.frameCount);

        static GameSettings S => GameSettings.Current;

        /// <summary>
        /// Reuses the existing object if there is one. It always resets the row and any pending
        /// rebind. For example, Open(7) clamps to 3 and opens CONTROLS.
        /// </summary>
        public static void Open(int startTab = 0)
        {
            if (instance == null)
            {
                var go = new GameObject("SettingsMenu");
                instance = go.AddComponent<SettingsMenu>();
            }

            instance.open = true;
            instance.tab = Mathf.Clamp(startTab, 0, Tabs.Length - 1);
            instance.row = 0;
            instance.rebinding = null;
            instance.Rebuild();
        }

        /// <summary>
        /// Only hides the menu; the object stays alive for the next Open. Settings are saved on
        /// every close, whatever was changed.
        /// </summary>
        void Close()
        {
            open = false;
            rebinding = null;
            closedFrame = Time.frameCount;
            S.Save();
        }

        void OnDestroy() { if (instance == this) instance = null; }

        // ---------------------------------------------------------- rows per tab ----

        void Rebuild()
        {
            rows = tab switch
            {
                0 => AudioRows(),
                1 => DisplayRows(),
                2 => GraphicsRows(),
                _ => ControlRows(),
            };
            // Keeps the selection valid when the new tab has fewer rows than the old one, or when
            // a reset rebuilds the current tab.
            row = Mathf.Clamp(row, 0, rows.Count - 1);
        }

        /// <summary>
        /// Steps by a tenth and snaps to tenths. For example, 0.57 with d=+1 gives 0.67, then
        /// round(6.7)/10 = 0.7. The result is clamped to 0..1. AudioMix.Refresh reapplies the
        /// listener volume so a master change is heard at once.
        /// </summary>
        static Row VolumeRow(string label, Func<float> get, Action<float> set) => new()
        {
            Label = label, Slider = get,
            Value = () => $"{Mathf.RoundToInt(get() * 100)}%",
            Change = d => { set(Mathf.Clamp01(Mathf.Round((get() + d * 0.1f) * 10f) / 10f)); AudioMix.Refresh(); },
        };

        /// <summary>
        /// Left, right and Enter all flip the value; the step direction is ignored.
        /// </summary>
        static Row Toggle(string label, Func<bool> get, Action<bool> set, string hint = null) => new()
        {
            Label = label,
            Value = () => get() ? "ON" : "OFF",
            Change = _ => set(!get()),
            Activate = () => set(!get()),
            Hint = hint,
        };

        List<Row> AudioRows() => new()
        {
            VolumeRow("MASTER", () => S.MasterVolume, v => S.MasterVolume = v),
            VolumeRow("ENGINES", () => S.EngineVolume, v => S.EngineVolume = v),
            VolumeRow("RAIN & AMBIENCE", () => S.RainVolume, v => S.RainVolume = v),
            VolumeRow("EFFECTS", () => S.EffectsVolume, v => S.EffectsVolume = v),
        };

        /// <summary>
        /// The sort key width*10000+height orders by width, then height. For example, 1920x1080
        /// becomes 19201080. If the platform reports no resolutions, the current screen size is
        /// used so FindRes always has an index.
        /// </summary>
        List<Row> DisplayRows()
        {
            // Supported resolutions for the current monitor, smallest first, deduplicated.
            resolutions = Screen.resolutions.Select(r => (r.width, r.height)).Distinct().OrderBy(r => r.width * 10000 + r.height).ToList();
            if (resolutions.Count == 0) resolutions.Add((Screen.width, Screen.height));

            var modes = new[] { FullScreenMode.Windowed, FullScreenMode.FullScreenWindow, FullScreenMode.ExclusiveFullScreen };
            // A stored width or height of 0 means "use the current screen". A size not in the list
            // falls back to the last, largest entry.
            int FindRes()
            {
                int w = S.ResolutionWidth > 0 ? S.ResolutionWidth : Screen.width;
                int h = S.ResolutionHeight > 0 ? S.ResolutionHeight : Screen.height;
                int i = resolutions.FindIndex(r => r.w == w && r.h == h);
                return i < 0 ? resolutions.Count - 1 : i;
            }

            return new List<Row>
            {
                new()
                {
                    Label = "WINDOW MODE",
                    Value = () => ModeLabel(S.ScreenMode),
                    Change = d =>
                    {
                        // IndexOf gives -1 for a mode not in the array, and Max turns that into 0.
                        // Adding Length before the modulo lets -1 wrap: Windowed (0) with d=-1
                        // gives (0-1+3)%3 = 2, exclusive fullscreen.
                        int i = Array.IndexOf(modes, S.ScreenMode);
                        S.ScreenMode = modes[(Mathf.Max(i, 0) + d + modes.Length) % modes.Length];
                        S.ApplyDisplay();
                    },
                },
                new()
                {
                    Label = "RESOLUTION",
                    Value = () => { var r = resolutions[FindRes()]; return $"{r.w} x {r.h}"; },
                    Change = d =>
                    {
                        // Unlike window mode, resolution stops at either end of the list instead
                        // of wrapping.
                        var r = resolutions[Mathf.Clamp(FindRes() + d, 0, resolutions.Count - 1)];
                        S.ResolutionWidth = r.w;
                        S.ResolutionHeight = r.h;
                        S.ApplyDisplay();
                    },
                },
                Toggle("VSYNC", () => S.VSync, v => { S.VSync = v; S.ApplyFrameRate(); },
                    "Locks to the monitor's refresh rate; prevents tearing"),
                new()
                {
                    Label = "FRAME RATE LIMIT",
                    Value = () => { int c = GameSettings.FrameCaps[Mathf.Clamp(S.FrameCapIndex, 0, GameSettings.FrameCaps.Length - 1)]; return c == 0 ? "UNLIMITED" : $"{c} FPS"; },
                    Change = d =>
                    {
                        // Wraps in both directions, like window mode. The Value text clamps the
                        // stored index separately before reading FrameCaps.
                        S.FrameCapIndex = (S.FrameCapIndex + d + GameSettings.FrameCaps.Length) % GameSettings.FrameCaps.Length;
                        S.ApplyFrameRate();
                    },
                    Hint = "Only applies with VSync off",
                },
            };
        }

        List<Row> GraphicsRows()
        {
            // Quality names are read once when the tab is built and reused by the row's closures.
            var names = QualitySettings.names;
            return new List<Row>
            {
                new()
                {
                    Label = "QUALITY",
                    Value = () => CleanQualityName(names[QualitySettings.GetQualityLevel()]),
                    Change = d =>
                    {
                        // Steps from the live quality level rather than the stored QualityLevel,
                        // and clamps at both ends. Quality, frame rate and camera/post settings
                        // are then reapplied in that order.
                        S.QualityLevel = Mathf.Clamp(QualitySettings.GetQualityLevel() + d, 0, names.Length - 1);
                        S.ApplyQuality();
                        S.ApplyFrameRate();
                        S.ApplyCameraAndPost();
                    },
                    Hint = "Lower = faster. Changes shadows, reflections and fog detail",
                },
                Toggle("DLSS UPSCALING", () => S.Dlss, v => { S.Dlss = v; S.ApplyCameraAndPost(); },
                    "NVIDIA RTX only; big frame-rate boost"),
                Toggle("MOTION BLUR", () => S.MotionBlur, v => { S.MotionBlur = v; S.ApplyCameraAndPost(); }),
                Toggle("CAMERA SHAKE", () => S.CameraShake, v => S.CameraShake = v),
                VolumeRow("RAIN DENSITY", () => S.RainDensity, v => { S.RainDensity = Mathf.Max(0.1f, v); S.ApplyCameraAndPost(); }),
                Toggle("SPEED IN MPH", () => S.UseMph, v => S.UseMph = v, "Off = km/h (default is MPH)"),
            };
        }

        List<Row> ControlRows()
        {
            // This local list shadows the rows field. Each row captures its own action tuple.
            // These rows have only Activate, so left and right do nothing on them.
            var rows = new[]
            {
                (BindAction.Thrust, "THRUST"), (BindAction.Brake, "BRAKE"),
                (BindAction.SteerLeft, "STEER LEFT"), (BindAction.SteerRight, "STEER RIGHT"),
                (BindAction.AirbrakeLeft, "AIRBRAKE LEFT"), (BindAction.AirbrakeRight, "AIRBRAKE RIGHT"),
                (BindAction.Boost, "BOOST"), (BindAction.Respawn, "RESPAWN"),
            }.Select(x => new Row
            {
                Label = x.Item2,
                Value = () => rebinding == x.Item1 ? "PRESS A KEY..." : S.KeyLabel(x.Item1),
                Activate = () => { rebinding = x.Item1; rebindStarted = Time.unscaledTime; },
                Hint = "ENTER to rebind  ·  arrow keys always work too",
            }).ToList();

            // After ResetToDefaults the tab is rebuilt. Every closure reads settings through S,
            // which fetches GameSettings.Current on each call, so the rows show whatever the reset
            // leaves there.
            rows.Add(new Row
            {
                Label = "RESET ALL SETTINGS",
                Value = () => "",
                Activate = () => { GameSettings.ResetToDefaults(); Rebuild(); },
                Hint = "Restores every setting on every tab",
            });
            return rows;
        }

        // ------------------------------------------------------------------ input ----

        void Update()
        {
            // While hidden, the component still exists but ignores all input.
            if (!open) return;

            var kb = Keyboard.current;
            var pad = Gamepad.current;

            // Capturing a rebind swallows the next key outright.
            if (rebinding.HasValue)
            {
                // Capture needs a keyboard, so a gamepad alone cannot finish a rebind. Escape
                // cancels without changing the binding.
                if (kb == null || Time.unscaledTime - rebindStarted < 0.15f) return;
                if (kb.escapeKey.wasPressedThisFrame) { rebinding = null; return; }

                // The first key pressed this frame, in allKeys order, wins. The new binding is
                // saved at once rather than waiting for Close.
                foreach (var key in kb.allKeys)
                {
                    if (key == null || !key.wasPressedThisFrame) continue;
                    if (key.keyCode is Key.Escape or Key.None) continue;
                    S.Bind(rebinding.Value, key.keyCode);
                    S.Save();
                    rebinding = null;
                    break;
                }
                // Returning here keeps the captured key from also navigating or closing the menu
                // in the same frame.
                return;
            }

            // Escape, the east button or Start closes the menu.
            if (kb?.escapeKey.wasPressedThisFrame == true || pad?.buttonEast.wasPressedThisFrame == true || pad?.startButton.wasPressedThisFrame == true)
            {
                Close();
                return;
            }

            bool up = kb?.upArrowKey.wasPressedThisFrame == true || (pad?.dpad.up.wasPressedThisFrame ?? false);
            bool down = kb?.downArrowKey.wasPressedThisFrame == true || (pad?.dpad.down.wasPressedThisFrame ?? false);
            bool left = kb?.leftArrowKey.wasPressedThisFrame == true || (pad?.dpad.left.wasPressedThisFrame ?? false);
            bool right = kb?.rightArrowKey.wasPressedThisFrame == true || (pad?.dpad.right.wasPressedThisFrame ?? false);
            bool shiftHeld = kb?.shiftKey.isPressed == true;
            // && binds tighter than ||, so Tab counts as "back" only with Shift held and as
            // "forward" only without it.
            bool tabBack = kb?.pageUpKey.wasPressedThisFrame == true || kb?.tabKey.wasPressedThisFrame == true && shiftHeld || pad?.leftShoulder.wasPressedThisFrame == true;
            bool tabFwd = kb?.pageDownKey.wasPressedThisFrame == true || kb?.tabKey.wasPressedThisFrame == true && !shiftHeld || pad?.rightShoulder.wasPressedThisFrame == true;
            bool activate = kb?.enterKey.wasPressedThisFrame == true || (pad?.buttonSouth.wasPressedThisFrame ?? false);

            // If both directions fire in one frame, such as both shoulders pressed, forward wins.
            if (tabBack || tabFwd) SwitchTab(tab + (tabFwd ? 1 : -1));

            // Adding Count before the modulo wraps up from row 0 to the last row.
            if (up) row = (row + rows.Count - 1) % rows.Count;
            if (down) row = (row + 1) % rows.Count;

            var current = rows[row];
            // Each step is saved immediately, as are activations on the next line.
            if ((left || right) && current.Change != null) { current.Change(left ? -1 : 1); S.Save(); }
            if (activate && current.Activate != null) { current.Activate(); S.Save(); }
        }

        /// <summary>
        /// Wraps both ways. For example, t=-1 gives (-1+4)%4 = 3, CONTROLS. Switching always drops
        /// a pending rebind and returns to the first row.
        /// </summary>
        void SwitchTab(int t)
        {
            tab = (t + Tabs.Length) % Tabs.Length;
            row = 0;
            rebinding = null;
            Rebuild();
        }

        // --------------------------------------------------------------- drawing ----

        GUIStyle title, tabStyle, rowStyle, valueStyle, small;

        void OnGUI()
        {
            if (!open) return;

            // Styles are built once, on the first draw. The title field doubles as the "already
            // built" flag.
            if (title == null)
            {
                title = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 52, alignment = TextAnchor.MiddleCenter });
                tabStyle = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleCenter });
                rowStyle = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleLeft });
                valueStyle = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleCenter });
                small = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 16, alignment = TextAnchor.MiddleCenter });
            }

            // A lower GUI.depth draws on top of OnGUI output from scripts with a higher depth.
            GUI.depth = -20;
            // Everything below is laid out against a 1080p canvas scaled to the real screen, so a 4K
            // display gets the same proportions as a 1080p one.
            float uiScale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
            // W is the screen width in canvas units. For example, 3840x2160 gives scale 2 and W
            // 1920. 2560x1080 gives scale 1 and W 2560, and the panel stays centred.
            float W = Screen.width / uiScale;
            NeonGui.Box(new Rect(0f, 0f, W, 1080f), new Color(0.01f, 0f, 0.03f, 0.75f));

            var panel = new Rect(W * 0.5f - 540, 110, 1080, 860);
            NeonGui.Box(panel, new Color(0.02f, 0.01f, 0.06f, 0.95f));
            NeonGui.Box(new Rect(panel.x, panel.y, panel.width, 4), Magenta);
            NeonGui.Box(new Rect(panel.x, panel.yMax - 4, panel.width, 4), Cyan);

            NeonGui.Glow(new Rect(panel.x, panel.y + 20, panel.width, 70), "SETTINGS", title, Magenta);

            // Tab strip.
            float tabW = 220;
            // Centres the strip of four 220-wide tabs in the 1080-wide panel: (1080-880)/2 = 100
            // from the panel's left edge.
            float tabX = panel.x + (panel.width - tabW * Tabs.Length) * 0.5f;
            float tabY = panel.y + 110;
            for (int i = 0; i < Tabs.Length; i++)
            {
                var r = new Rect(tabX + i * tabW, tabY, tabW - 10, 52);
                bool selected = i == tab;
                NeonGui.Box(r, selected ? new Color(0.2f, 0.9f, 1f, 0.15f) : new Color(1, 1, 1, 0.04f));
                NeonGui.Box(new Rect(r.x, r.yMax - 3, r.width, 3), selected ? Cyan : new Color(1, 1, 1, 0.12f));
                NeonGui.Text(r, Tabs[i], tabStyle, selected ? Cyan : Dim);

                // Mouse input is handled inside the drawing pass. Use() marks the event used so
                // later checks in this pass ignore it.
                if (Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
                {
                    SwitchTab(i);
                    Event.current.Use();
                }
            }

            float rowY = tabY + 90;
            // Oscillates between 0.1 and 1.0 and drives the selection bar and the "waiting for
            // key" text alpha.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);

            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                var rect = new Rect(panel.x + 70, rowY, panel.width - 140, 54);
                bool selected = i == row;

                if (selected)
                {
                    NeonGui.Box(rect, new Color(0.2f, 0.9f, 1f, 0.08f));
                    NeonGui.Box(new Rect(rect.x, rect.y + 8, 5, rect.height - 16), new Color(Cyan.r, Cyan.g, Cyan.b, pulse));
                }

                NeonGui.Text(new Rect(rect.x + 24, rect.y, 400, rect.height), r.Label, rowStyle, selected ? Color.white : Dim);

                var valueRect = new Rect(rect.xMax - 430, rect.y, 400, rect.height);
                if (r.Slider != null)
                {
                    var bar = new Rect(valueRect.x + 40, valueRect.y + 22, 240, 10);
                    NeonGui.Bar(bar, r.Slider(), selected ? Cyan : new Color(Cyan.r, Cyan.g, Cyan.b, 0.6f));
                    NeonGui.Text(new Rect(bar.xMax + 10, valueRect.y, 80, valueRect.height), r.Value(), valueStyle, selected ? Color.white : Dim);
                }
                else
                {
                    // Only the selected row on the controls tab pulses while a key capture is
                    // pending.
                    bool waiting = rebinding.HasValue && selected && tab == 3;
                    NeonGui.Text(new Rect(valueRect.x + 40, valueRect.y, 320, valueRect.height), r.Value(), valueStyle,
                        waiting ? new Color(Magenta.r, Magenta.g, Magenta.b, pulse) : selected ? Cyan : Color.white);
                }

                if (r.Change != null)
                {
                    var minus = new Rect(valueRect.x, valueRect.y, 40, valueRect.height);
                    var plus = new Rect(valueRect.xMax - 40, valueRect.y, 40, valueRect.height);
                    NeonGui.Text(minus, "<", valueStyle, selected ? Cyan : Dim);
                    NeonGui.Text(plus, ">", valueStyle, selected ? Cyan : Dim);

                    // The arrows lie inside the row rect. Using the event here stops the whole-row
                    // check below from also firing Activate for the same click.
                    if (Event.current.type == EventType.MouseDown && minus.Contains(Event.current.mousePosition))
                    {
                        row = i; r.Change(-1); S.Save(); Event.current.Use();
                    }
                    if (Event.current.type == EventType.MouseDown && plus.Contains(Event.current.mousePosition))
                    {
                        row = i; r.Change(1); S.Save(); Event.current.Use();
                    }
                }

                // A click anywhere else on the row selects it and, if the row has Activate, fires
                // it and saves.
                if (Event.current.type == EventType.MouseDown && rect.Contains(Event.current.mousePosition))
                {
                    row = i;
                    if (r.Activate != null) { r.Activate(); S.Save(); }
                    Event.current.Use();
                }

                rowY += 62;
            }

            // Hint for the selected row.
            string hint = rows.Count > 0 ? rows[row].Hint : null;
            if (!string.IsNullOrEmpty(hint))
                NeonGui.Text(new Rect(panel.x, panel.yMax - 112, panel.width, 30), hint, small, new Color(Magenta.r, Magenta.g, Magenta.b, 0.85f));

            string help = rebinding.HasValue
                ? "PRESS THE NEW KEY   ·   ESC  CANCEL"
                : "↑ ↓  SELECT   ·   ← →  CHANGE   ·   ENTER  TOGGLE / REBIND   ·   TAB / LB RB  NEXT TAB   ·   ESC  BACK";
            NeonGui.Text(new Rect(panel.x, panel.yMax - 60, panel.width, 30), help, small, new Color(Dim.r, Dim.g, Dim.b, 0.65f));

            // Clicking BACK has the same effect as Escape.
            var backBtn = new Rect(panel.xMax - 150, panel.y + 30, 120, 46);
            NeonGui.Box(backBtn, new Color(1, 1, 1, 0.05f));
            NeonGui.Text(backBtn, "BACK", tabStyle, Dim);

            if (Event.current.type == EventType.MouseDown && backBtn.Contains(Event.current.mousePosition))
            {
                Close();
                Event.current.Use();
            }
        }

        /// <summary>
        /// Any other mode, such as a maximized window, is shown as WINDOWED.
        /// </summary>
        static string ModeLabel(FullScreenMode m) => m switch
        {
            FullScreenMode.ExclusiveFullScreen => "FULLSCREEN",
            FullScreenMode.FullScreenWindow => "BORDERLESS",
            _ => "WINDOWED",
        };

        /// <summary>
        /// Strips "HDRP" from a quality level name and upper-cases the rest. For example, "High
        /// HDRP" becomes "HIGH".
        /// </summary>
        static string CleanQualityName(string n) => n.Replace("HDRP", "").Trim().ToUpperInvariant();
    }
}
