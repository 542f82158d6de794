/*
 * Runs the title screen: it orbits the camera around a spot near the start, draws the menu with
 * IMGUI and reads keyboard, gamepad and mouse input. Init must run first; it hands the camera over
 * from the chase camera, lowers the audio and checks the save file, which decides whether Continue
 * is offered. Starting a race only sets a flag, and Update then runs a timed sequence: fade to
 * black over 0.35 s, then resume the saved snapshot or begin a countdown, fade back in over 0.5 s,
 * and switch the component off after 0.9 s.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NeonRain
{
    /// <summary>
    /// Title screen. Orbits the camera around a spot on the track behind the menu until a race is started. Up / Down pick an item,
    /// Enter / Space / A activates it.
    /// </summary>
    public class TitleScreen : MonoBehaviour
    {
        /// <summary>
        /// False before Init and once the race has left the Title phase; StartRace and
        /// ContinueSavedRace do nothing while it is false.
        /// </summary>
        public bool Active => race != null && race.Phase == RacePhase.Title;

        private const float MenuVolume = 0.2f;
        private RaceManager race;
        private ChaseCamera chase;
        private Transform cam;
        private Vector3 orbitCenter;
        private float orbitAngle;
        /// <summary>
        /// Alpha of the full-screen black box drawn in OnGUI; starting at 1 makes the title fade in
        /// from black at 1.2 per second, about 0.83 s.
        /// </summary>
        private float fade = 1f;
        private Item[] items;
        private int selected;
        private RaceSnapshot saved;
        /// <summary>
        /// Set only by ContinueSavedRace; when Update reaches the start point, a non-null value
        /// makes it resume instead of beginning a fresh countdown.
        /// </summary>
        private RaceSnapshot pendingResume;
        private bool starting;
        private float startTimer;

        /// <summary>When set, the next Init starts the race straight away instead of parking on the title.</summary>
        public static bool QuickRestart;

        /// <summary>Hides the menu; the orbiting backdrop keeps going.</summary>
        public static bool MenuHidden;

        /// <summary>Selects the lap choice matching laps, falling back to the first one.</summary>
        public static void SetLaps(int laps) => lapChoice = Mathf.Max(0, System.Array.IndexOf(LapChoices, laps));

        public void Init(RaceManager race, ChaseCamera chase, Transform cam, int citySeed)
        {
            this.race = race;
            this.chase = chase;
            this.cam = cam;
            // PlaceCamera owns the camera transform until the race starts, when Update re-enables
            // the chase camera and snaps it.
            chase.enabled = false;
            AudioMix.Duck = MenuVolume;

            // Orbit around a spot just behind the start, a little above track level.
            TrackFrame spot = race.Track.FrameAt(-35f);
            orbitCenter = spot.Position + spot.Up * 1.2f;
            orbitAngle = 200f;
            PlaceCamera(0f);

            saved = SaveGame.Peek(citySeed);
            // With a save, Continue sits at index 0, so the initial selection lands on it and
            // DrawMenu gives it the cyan highlight.
            items = saved != null ? new[] { Item.Continue, Item.Start, Item.Laps, Item.Settings, Item.Quit }
                                  : new[] { Item.Start, Item.Laps, Item.Settings, Item.Quit };
            if (QuickRestart)
            {
                QuickRestart = false;
                // An instant start skips the fade to black, so the screen stays black and only
                // fades back in during the countdown.
                StartRace(instant: true);
            }
        }

        /// <summary>Starts the saved race instead of a fresh one. False when there is none or a start is already under way.</summary>
        public bool ContinueSavedRace()
        {
            if (saved == null || starting || !Active) return false;
            pendingResume = saved;
            StartRace();
            return true;
        }

        public void StartRace(bool instant = false)
        {
            if (starting || !Active) return;
            starting = true;
            // For example, an instant start sets the timer to 0.35, so the next Update passes the
            // fade-to-black step and starts the race on that same frame.
            startTimer = instant ? 0.35f : 0f;
            if (instant) fade = 1f;
        }

        void PlaceCamera(float dt)
        {
            // Orbits at 7 degrees per second, with the radius swinging between 16 and 24 and the
            // height between 3 and 6 above the centre, always looking 1.5 above it.
            orbitAngle += dt * 7f;
            float angle = orbitAngle * Mathf.Deg2Rad;
            float radius = 20f + Mathf.Sin(Time.time * 0.13f) * 4f;
            Vector3 pos = orbitCenter + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius
                       + Vector3.up * (4.5f + Mathf.Sin(Time.time * 0.2f) * 1.5f);
            cam.position = pos;
            cam.rotation = Quaternion.LookRotation(orbitCenter + Vector3.up * 1.5f - pos, Vector3.up);
        }

        void Update()
        {
            if (race == null) return;
            // Unscaled time keeps the orbit and fades moving even when the time scale is zero.
            float dt = Time.unscaledDeltaTime;

            if (starting)
            {
                startTimer += dt;
                // Fade to black, start the race behind the curtain, fade out during the countdown.
                if (startTimer < 0.35f) fade = startTimer / 0.35f;
                else if (race.Phase == RacePhase.Title)
                {
                    if (pendingResume != null)
                    {
                        race.Resume(pendingResume);
                        // Keeps the lap selector in step with the resumed race, and deleting the
                        // file means the same snapshot cannot be resumed a second time.
                        SetLaps(pendingResume.Laps);
                        SaveGame.Delete();
                    }
                    else race.BeginCountdown(LapChoices[lapChoice]);
                    chase.enabled = true;
                    chase.Snap();
                }
                // For example, at 0.6 s the fade is 1 - 0.25 / 0.5 = 0.5, and it reaches zero at
                // 0.85 s.
                if (startTimer >= 0.35f) fade = Mathf.Clamp01(1f - (startTimer - 0.35f) / 0.5f);
                // Volume rises from the menu level of 0.2 to full over the first 0.85 s of the
                // start.
                AudioMix.Duck = Mathf.Lerp(MenuVolume, 1f, Mathf.Clamp01(startTimer / 0.85f));
                if (startTimer > 0.9f)
                {
                    AudioMix.Duck = 1f;
                    // Disabling the component stops both Update and OnGUI, so neither the menu nor
                    // the fade box is drawn after this.
                    enabled = false;
                }
                return;
            }

            fade = Mathf.MoveTowards(fade, 0f, dt * 1.2f);
            PlaceCamera(dt);
            HandleInput();
        }

        void HandleInput()
        {
            // Don't let a stray Enter behind the settings panel start the race under it.
            if (SettingsMenu.IsOpen) return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            bool Up() => kb?.upArrowKey.wasPressedThisFrame == true || kb?.wKey.wasPressedThisFrame == true || (pad?.dpad.up.wasPressedThisFrame == true);
            bool Down() => kb?.downArrowKey.wasPressedThisFrame == true || kb?.sKey.wasPressedThisFrame == true || (pad?.dpad.down.wasPressedThisFrame == true);
            bool Left() => kb?.leftArrowKey.wasPressedThisFrame == true || kb?.aKey.wasPressedThisFrame == true || (pad?.dpad.left.wasPressedThisFrame == true);
            bool Right() => kb?.rightArrowKey.wasPressedThisFrame == true || kb?.dKey.wasPressedThisFrame == true || (pad?.dpad.right.wasPressedThisFrame == true);
            bool Start() => kb?.enterKey.wasPressedThisFrame == true || kb?.spaceKey.wasPressedThisFrame == true || (pad?.buttonSouth.wasPressedThisFrame == true) || (pad?.startButton.wasPressedThisFrame == true);

            // Adding Length - 1 instead of subtracting 1 keeps the index from going negative; with
            // four items, Up at 0 goes to 3.
            if (Up()) selected = (selected + items.Length - 1) % items.Length;
            if (Down()) selected = (selected + 1) % items.Length;
            // On the LAPS item, Start also cycles the lap count, and the early return keeps it
            // from reaching Activate.
            if (items[selected] == Item.Laps && (Left() || Right() || Start()))
            {
                // Left steps back by adding Length - 1; from index 0 it wraps to 2, which is five
                // laps.
                lapChoice = (lapChoice + (Left() ? LapChoices.Length - 1 : 1)) % LapChoices.Length;
                return;
            }
            if (Start()) Activate(items[selected]);
        }

        void Activate(Item i)
        {
            switch (i)
            {
                case Item.Continue: ContinueSavedRace(); break;
                case Item.Start: StartRace(); break;
                case Item.Settings: SettingsMenu.Open(0); break;
                case Item.Quit: Application.Quit(); break;
            }
        }

        enum Item { Continue, Start, Laps, Settings, Quit }

        static readonly Color Cyan = new Color(0.25f, 0.95f, 1f);
        static readonly Color Magenta = new Color(1f, 0.25f, 0.85f);
        static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);

        /// <summary>How many laps the next start runs: a quick taste, the standard race, or a long one. Cycled from the LAPS item.</summary>
        static readonly int[] LapChoices = { 1, 3, 5 };
        /// <summary>
        /// Index 1 means three laps until the player or SetLaps changes it; being static, the
        /// choice carries over to later instances.
        /// </summary>
        static int lapChoice = 1;

        GUIStyle title, subtitle, item, small;

        void EnsureStyles()
        {
            // The styles are built once, on the first OnGUI call that draws the menu.
            if (title != null) return;
            title = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 120, alignment = TextAnchor.MiddleLeft });
            subtitle = new GUIStyle { fontSize = 26, alignment = TextAnchor.MiddleLeft };
            item = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 38, alignment = TextAnchor.MiddleLeft });
            small = new GUIStyle { fontSize = 22, alignment = TextAnchor.UpperLeft };
        }

        void OnGUI()
        {
            if (race == null) return;
            // Layout is done in a virtual space 1080 units high; on 2560x1440 the scale is 1.333,
            // which gives a virtual width of 1920.
            float scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float W = Screen.width / scale;

            // The menu shows while idle on the title and during the first 0.35 s of a start, so it
            // disappears only once the screen is fully black.
            if (!MenuHidden && ((Active && !starting) || (starting && startTimer < 0.35f)))
            {
                EnsureStyles();
                DrawMenu(W);
            }

            // Drawn after the menu so that it covers it.
            if (fade > 0.001f) NeonGui.Box(new Rect(0, 0, W, 1080), new Color(0f, 0f, 0f, fade));
        }

        void DrawMenu(float w)
        {
            string K(BindAction a) => GameSettings.Current.KeyLabel(a);

            // Left panel gradient over the orbit backdrop.
            for (int s = 0; s < 24; s++)
                NeonGui.Box(new Rect(s * 40, 0, 40, 1080), new Color(0.01f, 0f, 0.03f, 0.75f * (1f - s / 24f)));

            float x = 110;
            NeonGui.Glow(new Rect(x, 140, 1200, 190), "NEON", title, Cyan);
            // Measures "NEON " including its trailing space so "RAIN" starts right after it in the
            // other colour.
            float nw = title.CalcSize(new GUIContent("NEON ")).x;
            NeonGui.Glow(new Rect(x + nw, 140, 1200, 190), "RAIN", title, Magenta);

            NeonGui.Text(new Rect(x + 6, 300, 1000, 40), "ANTI-GRAV STREET RACING  ·  LIBERTY LOOP  ·  3.2 KM", subtitle, Dim);

            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
            float y = 430;
            // Moves the list up 30 to make room for the extra line of save details under Continue.
            if (saved != null) y -= 30;
            for (int i = 0; i < items.Length; i++)
            {
                var it = items[i];
                string label = it switch
                {
                    Item.Continue => "CONTINUE RACE",
                    Item.Start => saved != null ? "NEW RACE" : "START RACE",
                    Item.Laps => $"LAPS   <  {LapChoices[lapChoice]}  >",
                    Item.Settings => "SETTINGS",
                    _ => "QUIT",
                };
                var r = new Rect(x, y, 600, 64);
                bool sel = selected == i;
                // The first item, Continue or Start, glows cyan when selected; every other item
                // glows white.
                bool hot = i == 0;
                if (sel)
                {
                    NeonGui.Box(new Rect(r.x - 30, r.y + 8, 8, 48), new Color(Cyan.r, Cyan.g, Cyan.b, pulse));
                    NeonGui.Box(new Rect(r.x - 30, r.y + 4, 560, 56), new Color(0.2f, 0.9f, 1f, 0.07f));
                    NeonGui.Glow(r, label, item, hot ? Cyan : Color.white);
                }
                else NeonGui.Text(r, label, item, Dim);
                y += 76;
                // The snapshot summary sits just under Continue, and 22 more units of spacing keep
                // it clear of the next item.
                if (it == Item.Continue)
                {
                    NeonGui.Text(new Rect(x + 4, y - 14, 700, 26), SaveGame.Describe(saved), small, new Color(Magenta.r, Magenta.g, Magenta.b, 0.9f));
                    y += 22;
                }
                // A click selects the item and acts on it at once; on LAPS it only steps forward,
                // and Use() consumes the event so nothing else handles the same click.
                if (!SettingsMenu.IsOpen && Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
                {
                    selected = i;
                    if (it == Item.Laps) lapChoice = (lapChoice + 1) % LapChoices.Length; else Activate(it);
                    Event.current.Use();
                }
            }

            float bestLap = RaceManager.SavedBestLap;
            // A best lap of zero or less is treated as no record and shown as dashes.
            NeonGui.Text(new Rect(x, y + 28, 600, 30), bestLap > 0f ? "★ TRACK RECORD   " + NeonGui.FormatTime(bestLap) : "★ TRACK RECORD   --:--.---",
                small, bestLap > 0f ? new Color(1f, 0.82f, 0.3f) : Dim);
            // The prompt is bright for 0.8 s of every 1.2 s cycle and dim for the rest.
            float blink = Mathf.Repeat(Time.unscaledTime, 1.2f) < 0.8f ? 1f : 0.25f;
            NeonGui.Text(new Rect(x, y + 90, 800, 30), "PRESS  ENTER / (A)  TO SELECT", small, new Color(Dim.r, Dim.g, Dim.b, blink));

            // Controls panel.
            var pr = new Rect(w - 600, 700, 520, 300);
            NeonGui.Box(pr, new Color(0.02f, 0.01f, 0.05f, 0.7f));
            NeonGui.Box(new Rect(pr.x, pr.y, pr.width, 3), Magenta);
            // Keyboard labels come from the current settings, so rebound keys show up here, while
            // gamepad labels are fixed text.
            var rows = new[,] { { "THRUST / BRAKE", $"{K(BindAction.Thrust)} {K(BindAction.Brake)}   ·   RT LT" }, { "STEER", $"{K(BindAction.SteerLeft)} {K(BindAction.SteerRight)}   ·   L-STICK" },
                { "AIRBRAKES", $"{K(BindAction.AirbrakeLeft)} {K(BindAction.AirbrakeRight)}   ·   LB RB" }, { "BOOST", $"{K(BindAction.Boost)}   ·   (A)" }, { "RESPAWN", $"{K(BindAction.Respawn)}   ·   (Y)" }, { "PAUSE", "ESC   ·   START" } };
            // Rows are 44 units apart, with the label in the left column at 24 and the binding in
            // the right column at 270.
            for (int r = 0; r < rows.GetLength(0); r++)
            {
                NeonGui.Text(new Rect(pr.x + 24, pr.y + 24 + r * 44, 240, 30), rows[r, 0], NeonGui.Derive(small, 18), Dim);
                NeonGui.Text(new Rect(pr.x + 270, pr.y + 24 + r * 44, 240, 30), rows[r, 1], NeonGui.Derive(small, 18), Color.white);
            }
        }
    }
}
