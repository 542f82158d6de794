/*
 * Runs on unscaled time once the race's phase turns Finished: Update stamps the finish moment,
 * calls FinalizeResults once if rivals are still out after 20 s, ducks the music and turns
 * keyboard or gamepad presses into menu choices. OnGUI shows a FINISH banner for 2.6 s, then fades
 * in a table of standings, race times, best laps and gaps, a track-record line and three buttons
 * that the mouse can also pick. Init must hand over the race first; until then both Update and
 * OnGUI do nothing.
 */
using UnityEngine;

namespace NeonRain
{
    /// <summary>Results table, shown on top of the stopped race.</summary>
    public class ResultsScreen : MonoBehaviour
    {
        private RaceManager race;
        /// <summary>
        /// Copy of the saved best lap read in Init; RaceManager overwrites the saved value as soon
        /// as the player beats it, so this copy is what lets the record line spot a new record and
        /// show the old time.
        /// </summary>
        private float recordAtStart;
        /// <summary>
        /// -1 means the finish has not been seen yet; Since stays 0 and OnGUI draws nothing until
        /// Update stamps it.
        /// </summary>
        private float finishedAt = -1f;
        /// <summary>
        /// Keeps FinalizeResults to a single call, and is also set when every racer finished on
        /// their own, so no time gets estimated.
        /// </summary>
        private bool finalized;
        /// <summary>
        /// Index into Options, wrapped by both keyboard steps and set directly by mouse hover.
        /// </summary>
        private int selected;

        private const float BannerTime = 2.6f;
        private const float CallRaceAfter = 20f;   // rivals still out after this are timed by pace

        private static readonly Color Cyan = new Color(0.25f, 0.95f, 1f);
        private static readonly Color Magenta = new Color(1f, 0.25f, 0.85f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        private static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.75f);
        /// <summary>
        /// The order matters: Choose treats 0 as restart, 1 as main menu and any other value as
        /// quit.
        /// </summary>
        private static readonly string[] Options = { "RACE AGAIN", "MAIN MENU", "QUIT GAME" };

        public void Init(RaceManager race)
        {
            this.race = race;
            // Read here, before the race can write a new best lap.
            recordAtStart = RaceManager.SavedBestLap;
        }

        private float Since => finishedAt < 0 ? 0f : Time.unscaledTime - finishedAt;
        private bool TableVisible => finishedAt >= 0 && Since >= BannerTime;
        /// <summary>
        /// Input opens 0.6 s after the table appears, 3.2 s after the finish; before that Update
        /// returns early and OnGUI ignores hover and clicks.
        /// </summary>
        private bool AcceptingInput => Since >= BannerTime + 0.6f;

        private void Update()
        {
            if (race == null || race.Phase != RacePhase.Finished) return;
            if (finishedAt < 0) finishedAt = Time.unscaledTime;

            // FinalizeResults gives each racer still running an extrapolated time, marks them
            // finished and parks them.
            if (!finalized && Since > CallRaceAfter) { race.FinalizeResults(); finalized = true; }
            bool allHome = true;
            // Stays true only if every racer has finished; with no racers it is true as well.
            foreach (var r in race.Racers) allHome &= r.Finished;
            if (allHome) finalized = true;

            // The music is ducked while the table is shown.
            if (TableVisible) AudioMix.Duck = Mathf.MoveTowards(AudioMix.Duck, 0.45f, Time.unscaledDeltaTime);

            if (!AcceptingInput) return;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            var pad = UnityEngine.InputSystem.Gamepad.current;
            bool prev = kb?.leftArrowKey.wasPressedThisFrame == true || kb?.upArrowKey.wasPressedThisFrame == true
                        || kb?.aKey.wasPressedThisFrame == true || pad?.dpad.left.wasPressedThisFrame == true || pad?.dpad.up.wasPressedThisFrame == true;
            bool next = kb?.rightArrowKey.wasPressedThisFrame == true || kb?.downArrowKey.wasPressedThisFrame == true
                        || kb?.dKey.wasPressedThisFrame == true || pad?.dpad.right.wasPressedThisFrame == true || pad?.dpad.down.wasPressedThisFrame == true;
            bool activate = kb?.enterKey.wasPressedThisFrame == true || pad?.buttonSouth.wasPressedThisFrame == true || pad?.startButton.wasPressedThisFrame == true;
            // Adding Length - 1 instead of subtracting 1 keeps the modulo non-negative: from 0
            // this gives (0 + 3 - 1) % 3 = 2, the last option.
            if (prev) selected = (selected + Options.Length - 1) % Options.Length;
            if (next) selected = (selected + 1) % Options.Length;
            if (activate) Choose(selected);
            // Escape or the east button always goes to the main menu, whatever is selected.
            if (kb?.escapeKey.wasPressedThisFrame == true || pad?.buttonEast.wasPressedThisFrame == true) Choose(1);
        }

        /// <summary>Results options: play again, back to the title, quit.</summary>
        public void Choose(int option)
        {
            // Duck is a static value, so it is reset to full before any of the three actions
            // instead of staying lowered after the reload.
            AudioMix.Duck = 1f;
            switch (option)
            {
                // Both menu choices reload the same scene through ReturnToTitle; a restart differs
                // only by setting this static flag first.
                case 0: TitleScreen.QuickRestart = true; RaceManager.ReturnToTitle(); break;
                case 1: RaceManager.ReturnToTitle(); break;
                default: Application.Quit(); break;
            }
        }

        /// <summary>
        /// Teens take TH whatever the last digit: 12 gives 12TH and 112 gives 112TH, while 22 gives
        /// 22ND and 3 gives 3RD.
        /// </summary>
        private static string Ordinal(int n)
        {
            string s = n.ToString();
            int m = n % 100;
            if (m == 11 || m == 12 || m == 13) return s + "TH";
            switch (n % 10) { case 1: return s + "ST"; case 2: return s + "ND"; case 3: return s + "RD"; default: return s + "TH"; }
        }

        /// <summary>
        /// Built once on the first drawn frame; banner being non-null stands for all six being
        /// ready.
        /// </summary>
        private GUIStyle banner, sub, header, cell, button, small;

        private void EnsureStyles()
        {
            if (banner != null) return;
            banner = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 150, alignment = TextAnchor.MiddleCenter });
            sub = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 46, alignment = TextAnchor.MiddleCenter });
            header = new GUIStyle { fontSize = 15 };
            cell = new GUIStyle { fontSize = 24 };
            button = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 26, alignment = TextAnchor.MiddleCenter });
            small = new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleCenter };
        }

        private void OnGUI()
        {
            if (race == null || race.Phase != RacePhase.Finished || finishedAt < 0) return;
            EnsureStyles();
            // A lower depth draws this GUI above OnGUI layers with higher depth.
            GUI.depth = -5;

            // Layout is written for a 1080-unit-high screen; on 2560x1440 the scale is 1.333 and W
            // becomes 1920 units.
            float scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float W = Screen.width / scale;

            var me = race.Player;
            // Assumes the race has a player; the banner colour and line depend on whether the
            // player ranked first.
            bool won = me.Position == 1;

            // Intro banner before the table drops in
            if (!TableVisible)
            {
                float pop = Since / BannerTime;
                // The banner text starts 1.5 times larger, 255 instead of 170, and shrinks to
                // normal by pop 0.25, about 0.65 s after the finish.
                float a = 1f + Mathf.Max(0f, 0.25f - pop) * 2f;
                var c = won ? Gold : Cyan;
                NeonGui.Glow(new Rect(0, 300, W, 220), "FINISH", NeonGui.Derive(banner, Mathf.RoundToInt(170f * a)), c);
                NeonGui.Glow(new Rect(0, 520, W, 80), won ? "1ST PLACE  ·  VICTORY" : Ordinal(me.Position) + " PLACE", sub, won ? Gold : Magenta);
                return;
            }

            // Ramps from 0 to 1 over the first 0.4 s of the table and scales the alpha of the
            // backdrop and the panel.
            float fade = Mathf.Clamp01((Since - BannerTime) / 0.4f);
            NeonGui.Box(new Rect(0, 0, W, 1080), new Color(0.01f, 0.0f, 0.03f, 0.65f * fade));

            // Panel
            var panel = new Rect(W * 0.5f - 560f, 110f, 1120f, 860f);
            NeonGui.Box(panel, new Color(0.02f, 0.01f, 0.06f, 0.9f * fade));
            NeonGui.Box(new Rect(panel.x, panel.y, panel.width, 4), Magenta);
            NeonGui.Box(new Rect(panel.x, panel.yMax - 4, panel.width, 4), Cyan);

            NeonGui.Glow(new Rect(panel.x, panel.y + 24, panel.width, 70), "RACE RESULTS", NeonGui.Derive(sub, 56), Cyan);
            NeonGui.Text(new Rect(panel.x, panel.y + 96, panel.width, 30),
                $"LIBERTY LOOP  ·  {race.Laps} LAP{(race.Laps == 1 ? "" : "S")}", small, Dim);

            // Column headers
            float x0 = panel.x + 60f, y = panel.y + 160f;
            // Column x positions are offsets from the left margin inside the panel.
            float colPos = x0, colName = x0 + 110, colTime = x0 + 450, colBest = x0 + 680, colGap = x0 + 880;
            NeonGui.Text(new Rect(colPos, y, 80, 24), "POS", header, Dim);
            NeonGui.Text(new Rect(colName, y, 300, 24), "RACER", header, Dim);
            NeonGui.Text(new Rect(colTime, y, 200, 24), "RACE TIME", header, Dim);
            NeonGui.Text(new Rect(colBest, y, 200, 24), "BEST LAP", header, Dim);
            NeonGui.Text(new Rect(colGap, y, 160, 24), "GAP", header, Dim);
            y += 34f;

            // Rows
            float winner = 0;
            // Finished racers rank ahead of those still out, so once anyone has finished the first
            // place holds a real finish time to measure gaps from.
            foreach (var r in race.Standings) if (r.Position == 1) winner = r.FinishTime;

            float fastest = float.MaxValue;
            // A racer with no completed lap adds float.MaxValue here, which hasLap below treats as
            // no lap.
            foreach (var r in race.Racers) fastest = Mathf.Min(fastest, r.BestLap);

            foreach (var r in race.Standings)
            {
                var rowBg = new Rect(panel.x + 40f, y - 6, panel.width - 80f, 54f);
                if (r.IsPlayer) { NeonGui.Box(rowBg, new Color(0.2f, 0.9f, 1f, 0.12f)); NeonGui.Box(new Rect(rowBg.x, rowBg.y, 5, rowBg.height), Cyan); }

                Color nameCol = r.IsPlayer ? Cyan : Color.white;
                Color posCol = r.Position == 1 ? Gold : (r.Position <= 3 ? Color.white : Dim);

                NeonGui.Text(new Rect(colPos, y, 80, 40), Ordinal(r.Position), cell, posCol);

                // small paint swatch
                NeonGui.Box(new Rect(colName - 18f, y + 8f, 7f, 26f), r.Craft.AccentColor);
                NeonGui.Text(new Rect(colName, y, 360, 40), r.Craft.DisplayName.ToUpperInvariant(), cell, nameCol);

                if (r.Finished)
                {
                    NeonGui.Text(new Rect(colTime, y, 220, 40), NeonGui.FormatTime(r.FinishTime),
                                 cell, r.FinishEstimated ? Dim : Color.white);
                    if (r.FinishEstimated) NeonGui.Text(new Rect(colTime + 185, y + 8, 60, 24), "EST", header, new Color(Dim.r, Dim.g, Dim.b, 0.6f));
                    // With the winner on 180.250 and this racer on 183.500 the gap reads +3.250.
                    string gapText = r.Position == 1 ? "WINNER" : $"+{(r.FinishTime - winner):0.000}";
                    NeonGui.Text(new Rect(colGap, y, 180, 40), gapText, cell, r.Position == 1 ? Gold : Dim);
                }
                else
                {
                    // pulsing text for racers still on track
                    float pulse = 0.5f + 0.4f * Mathf.Sin(Time.unscaledTime * 4f);
                    // The lap is clamped so a racer on lap 0, before first crossing the line,
                    // shows L1 and one past the last lap shows the final lap.
                    NeonGui.Text(new Rect(colTime, y, 260, 40), $"RUNNING  L{Mathf.Clamp(r.Lap, 1, race.Laps)}/{race.Laps}",
                                 NeonGui.Derive(cell, 24), new Color(Dim.r, Dim.g, Dim.b, pulse));
                    NeonGui.Text(new Rect(colGap, y, 180, 40), "—", cell, Dim);
                }

                bool hasLap = r.BestLap < float.MaxValue;
                // Approximately lets every racer tied on the fastest lap be shown in purple.
                bool isFastest = hasLap && Mathf.Approximately(r.BestLap, fastest);
                NeonGui.Text(new Rect(colBest, y, 220, 40), hasLap ? NeonGui.FormatTime(r.BestLap) : "--:--.---",
                             cell, isFastest ? new Color(0.75f, 0.45f, 1f) : Dim);

                y += 58f;
            }

            // Track record line
            bool isRecord = me.BestLap < float.MaxValue && (recordAtStart <= 0f || me.BestLap < recordAtStart - 0.0005f);
            // A new record needs a best lap and either no saved lap before the race or a time more
            // than 0.0005 s under it; otherwise the line shows the current saved record next to
            // the player's best.
            string recordLine = isRecord
                ? "★  NEW TRACK RECORD  " + NeonGui.FormatTime(me.BestLap) + (recordAtStart > 0f ? "   (was " + NeonGui.FormatTime(recordAtStart) + ")" : "")
                : "★  TRACK RECORD  " + NeonGui.FormatTime(RaceManager.SavedBestLap) + "   ·   YOUR BEST LAP  " +
                  (me.BestLap < float.MaxValue ? NeonGui.FormatTime(me.BestLap) : "--:--.---");
            var recordStyle = NeonGui.Derive(small, 24, null, FontStyle.Bold);
            if (isRecord)
            {
                NeonGui.Glow(new Rect(panel.x, y + 14, panel.width, 34), recordLine, recordStyle, Gold);
            }
            else
            {
                NeonGui.Text(new Rect(panel.x, y + 14, panel.width, 34), recordLine,
                             recordStyle, new Color(Gold.r, Gold.g, Gold.b, 0.85f));
            }

            // The violet line is the race's fastest lap, shown separately from records.
            NeonGui.Text(new Rect(panel.x, y + 50, panel.width, 26), "Purple = fastest lap of the race",
                         NeonGui.Derive(small, 16), new Color(0.75f, 0.45f, 1f, 0.7f));

            // --- Buttons ---
            const float bw = 300f, gap = 30f;
            // Three 300-wide buttons with two 30 gaps span 960 units, so they start 80 units in
            // from the panel's left edge.
            float startX = panel.x + (panel.width - (bw * 3 + gap * 2)) * 0.5f;
            float by = panel.yMax - 120f;
            // Swings between 0.1 and 1 and drives the alpha of the selected button's underline.
            float breathe = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
            for (int i = 0; i < Options.Length; i++)
            {
                var r = new Rect(startX + i * (bw + gap), by, bw, 70f);
                bool on = i == selected;
                NeonGui.Box(r, on ? new Color(0.2f, 0.9f, 1f, 0.14f) : new Color(1, 1, 1, 0.04f));
                NeonGui.Box(new Rect(r.x, r.yMax - 4, r.width, 4), on ? new Color(Cyan.r, Cyan.g, Cyan.b, breathe) : new Color(1, 1, 1, 0.15f));
                if (on) NeonGui.Glow(r, Options[i], button, i == 0 ? Cyan : Color.white);
                else NeonGui.Text(r, Options[i], button, Dim);

                // Hovering moves the selection, so keyboard and mouse share one highlighted
                // button.
                if (AcceptingInput && Event.current.type == EventType.MouseMove && r.Contains(Event.current.mousePosition)) selected = i;
                // The click is consumed before Choose so no other GUI control handles it as well.
                if (AcceptingInput && Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
                { Event.current.Use(); Choose(i); }
            }

            NeonGui.Text(new Rect(panel.x, panel.yMax - 40, panel.width, 26),
                         "← →  choose   ·   ENTER / (A)  select   ·   ESC  main menu",
                         NeonGui.Derive(small, 18), new Color(Dim.r, Dim.g, Dim.b, 0.55f));
        }
    }
}
