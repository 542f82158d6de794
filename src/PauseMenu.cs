using UnityEngine;
using UnityEngine.InputSystem;

namespace NeonRain
{
    /// <summary>
    /// In-race pause overlay: pauses the game (timeScale 0) and shows RESUME / RESTART / SETTINGS /
    /// SAVE & QUIT TO TITLE / QUIT TO TITLE / QUIT GAME. Opened with Escape or Start on the gamepad.
    /// </summary>
    public class PauseMenu : MonoBehaviour
    {
        private RaceManager race;
        private int citySeed;
        private int selected;
        private float openedAt;

        /// <summary>
        /// Static, so the paused state outlives this component; OnDestroy clears it so a destroyed
        /// menu never leaves the game frozen.
        /// </summary>
        public static bool Paused { get; private set; }
        /// <summary>
        /// Must equal the index of "SAVE &amp; QUIT TO TITLE" in Items. It is public so test
        /// drivers can pass it to TestChoose.
        /// </summary>
        public const int ItemSaveAndQuit = 3;

        public void Init(RaceManager race, int citySeed)
        {
            this.race = race;
            this.citySeed = citySeed;
        }

        /// <summary>
        /// Pausing is only allowed during the countdown or the race itself. In any other phase the
        /// toggle and focus loss are ignored.
        /// </summary>
        private bool CanPause => race != null && (race.Phase == RacePhase.Countdown || race.Phase == RacePhase.Racing);

        private static bool TogglePressed =>
            Keyboard.current?.escapeKey.wasPressedThisFrame == true
            || Gamepad.current?.startButton.wasPressedThisFrame == true;

        private void Update()
        {
            if (!Paused)
            {
                if (CanPause && TogglePressed) SetPaused(true);
                return;
            }

            // SETTINGS is its own overlay on top of this one - it handles its own input and Escape
            // (where a duplicate pause toggle would un-pause the moment it closes).
            if (SettingsMenu.IsOpen) return;
            // Time.timeScale is 0 here, so the debounce must use unscaled time.
            if (Time.unscaledTime - openedAt < 0.05f) return; // ignore input that queued behind the opening frame

            // The east face button also closes the menu, alongside the same toggle that opened it.
            if (TogglePressed || Gamepad.current?.buttonEast.wasPressedThisFrame == true)
            {
                SetPaused(false);
                return;
            }

            var kb = Keyboard.current;
            var pad = Gamepad.current;
            bool up = kb?.upArrowKey.wasPressedThisFrame == true || kb?.wKey.wasPressedThisFrame == true || pad?.dpad.up.wasPressedThisFrame == true;
            bool down = kb?.downArrowKey.wasPressedThisFrame == true || kb?.sKey.wasPressedThisFrame == true || pad?.dpad.down.wasPressedThisFrame == true;
            bool accept = kb?.enterKey.wasPressedThisFrame == true || kb?.spaceKey.wasPressedThisFrame == true || pad?.buttonSouth.wasPressedThisFrame == true;

            // Adding Length - 1 instead of subtracting 1 keeps the value non-negative, so with 6
            // items, 0 wraps to (0 + 5) % 6 = 5.
            if (up) selected = (selected + Items.Length - 1) % Items.Length;
            if (down) selected = (selected + 1) % Items.Length;
            if (accept) Activate(selected);
        }

        // Alt-tab (or otherwise losing window focus) pauses the race.
        private void OnApplicationFocus(bool focused)
        {
            // Focus loss only pauses an unpaused, pausable race with no capture requested;
            // regaining focus never unpauses.
            if (focused || Paused || !CanPause || AutoCapture.Requested(out _) || TrailerCapture.Requested(out _)) return;
            // The self-tests' fake window deactivation must not pause the race.
            if (SaveResumeTest.Running) return;
            if (ResultsTest.Running) return;
            SetPaused(true);
        }

        // Test-surface entry points, so the SaveResumeTest driver can script a race end -> save -> reload
        // without synthesising key events. TestChoose goes through the exact Activate path the
        // key handler uses.
        public void TestOpen() => SetPaused(true);
        public void TestChoose(int item) => Activate(item);

        /// <summary>
        /// Paused, timeScale and the audio pause always change together, so every exit path must go
        /// through here.
        /// </summary>
        private void SetPaused(bool paused)
        {
            Paused = paused;
            Time.timeScale = paused ? 0f : 1f;
            AudioListener.pause = paused;
            // Each open starts on RESUME and restarts the input debounce window.
            if (paused) { selected = 0; openedAt = Time.unscaledTime; }
        }

        private void Activate(int i)
        {
            switch (i)
            {
                case 0: SetPaused(false); break;
                // Unpause before leaving, so the title screen does not start with timeScale at 0.
                case 1: SetPaused(false); TitleScreen.QuickRestart = true; RaceManager.ReturnToTitle(); break;
                case 2: SettingsMenu.Open(0); break;
                case ItemSaveAndQuit:
                    // If the capture or the save throws, the break skips the unpause and
                    // return-to-title below. The message is the exception type without
                    // "Exception", upper-cased, so IOException shows as "SAVE FAILED - IO".
                    try { SaveGame.Save(race.Capture(citySeed)); }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"[NeonRain] Save failed: {e}");
                        saveError = "SAVE FAILED - " + e.GetType().Name.Replace("Exception", "").ToUpperInvariant();
                        saveErrorAt = Time.unscaledTime;
                        break; // stay paused so you can pick another option
                    }
                    // Only reached when the save did not throw.
                    SetPaused(false);
                    RaceManager.ReturnToTitle();
                    break;
                case 4: SetPaused(false); RaceManager.ReturnToTitle(); break;
                case 5: SetPaused(false); Application.Quit(); break;
            }
        }

        private string saveError;
        private float saveErrorAt;

        private void OnDestroy()
        {
            if (Paused) SetPaused(false); // race ended while paused (e.g. time ran out) - don't leave the game frozen
        }

        // ---- UI (IMGUI, same language as the title screen) ------------------------

        private static readonly Color Cyan = new Color(0.25f, 0.95f, 1f);
        private static readonly Color Magenta = new Color(1f, 0.25f, 0.85f);
        private static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);
        private static readonly string[] Items = { "RESUME", "RESTART RACE", "SETTINGS", "SAVE & QUIT TO TITLE", "QUIT TO TITLE", "QUIT GAME" };

        private GUIStyle title, item, small;

        private void OnGUI()
        {
            if (!Paused || race == null) return;
            // Styles are built on the first OnGUI call and reused after that.
            if (title == null)
            {
                title = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 80, alignment = TextAnchor.MiddleCenter });
                item = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 32, alignment = TextAnchor.MiddleCenter });
                small = new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleCenter };
            }

            // A lower depth draws on top, so this overlay covers OnGUI scripts left at the default
            // depth of 0.
            GUI.depth = -10;
            // Layout uses a virtual 1080-high canvas, and w is the screen width in those units. At
            // 2560x1440, s is about 1.333 and w is 1920.
            float s = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            float w = Screen.width / s;

            NeonGui.Box(new Rect(0f, 0f, w, 1080f), new Color(0.01f, 0.0f, 0.03f, 0.6f));

            var panel = new Rect(w * 0.5f - 330f, 130f, 660f, 800f);
            NeonGui.Box(panel, new Color(0.02f, 0.01f, 0.06f, 0.88f));
            NeonGui.Box(new Rect(panel.x, panel.y, panel.width, 4f), Magenta);
            NeonGui.Box(new Rect(panel.x, panel.yMax - 4f, panel.width, 4f), Cyan);

            NeonGui.Glow(new Rect(panel.x, panel.y + 30f, panel.width, 110f), "PAUSED", title, Magenta);

            var r = race.Player;
            // Lap is clamped to 1..Laps, so lap 0 before the first crossing shows as LAP 1.
            string info = race.Phase == RacePhase.Countdown
                ? "GET READY"
                : $"P{r.Position}/{race.Racers.Count}   ·   LAP {Mathf.Clamp(r.Lap, 1, race.Laps)}/{race.Laps}   ·   {NeonGui.FormatTime(race.RaceTime)}";
            NeonGui.Text(new Rect(panel.x, panel.y + 150f, panel.width, 30f), info, small, Dim);

            // The save error stays visible for 5 seconds of unscaled time after the failure.
            if (saveError != null && Time.unscaledTime - saveErrorAt < 5f)
                NeonGui.Text(new Rect(panel.x, panel.y + 182f, panel.width, 30f), saveError, small, new Color(1f, 0.3f, 0.3f));

            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
            for (int i = 0; i < Items.Length; i++)
            {
                // Rows are 84 apart and 66 high, so the last row (i = 5) spans panel.y + 640 to +
                // 706, inside the 800-high panel.
                var rect = new Rect(panel.x + 90f, panel.y + 220f + i * 84, panel.width - 180f, 66f);
                bool sel = i == selected;

                if (sel)
                {
                    NeonGui.Box(rect, new Color(0.2f, 0.9f, 1f, 0.08f));
                    NeonGui.Box(new Rect(rect.x, rect.y + 8f, 6f, rect.height - 16f), new Color(Cyan.r, Cyan.g, Cyan.b, pulse));
                    NeonGui.Box(new Rect(rect.xMax - 6f, rect.y + 8f, 6f, rect.height - 16f), new Color(Cyan.r, Cyan.g, Cyan.b, pulse));
                    NeonGui.Glow(rect, Items[i], item, i == 0 ? Cyan : Color.white);
                }
                else
                {
                    NeonGui.Text(rect, Items[i], item, Dim);
                }

                // Mouse: hover to select; click acts. (Suppressed while SETTINGS is open - the
                // overlay covers these rows and would eat its clicks otherwise.)
                if (!SettingsMenu.IsOpen && Event.current.type == EventType.MouseMove && rect.Contains(Event.current.mousePosition)) selected = i;
                if (!SettingsMenu.IsOpen && Event.current.type == EventType.MouseDown && rect.Contains(Event.current.mousePosition))
                {
                    // Consuming the event stops other OnGUI handlers from acting on the same
                    // click.
                    Event.current.Use();
                    Activate(i);
                }
            }

            NeonGui.Text(new Rect(panel.x, panel.yMax - 50f, panel.width, 30f), "ESC / START  resume   ·   ENTER / (A)  select", small, new Color(Dim.r, Dim.g, Dim.b, 0.6f));
        }
    }
}
