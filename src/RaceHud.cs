/*
 * Draws the race overlay each GUI pass and records per-lap split times for a live comparison
 * against the best lap. Update stores the lap time at the first crossing of each 50-unit stretch
 * of track progress in currentSplits. When a lap that matched the best lap ends, Update copies
 * those times into bestSplits. OnGUI then draws everything in a 1080-pixel-high reference space,
 * reading those arrays through LiveDelta in the timing panel. recordAtStart is captured once, so
 * the NEW RECORD banner compares against the record as it stood before this race. seenLap lets the
 * lap popup fire only once per lap change.
 */
using UnityEngine;

namespace NeonRain
{
    /// <summary>
    /// Race HUD: speedometer, position, lap timing with last/best/track-record comparison,
    /// live delta vs. the best lap, standings, minimap, controls hints, countdown & wrong-way warnings.
    /// </summary>
    public class RaceHud : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned; Update and OnGUI both return at once while it is null.
        /// </summary>
        public RaceManager Race;

        /// <summary>
        /// Built lazily on the first OnGUI call; a non-null big marks the whole set as ready.
        /// </summary>
        private GUIStyle big, mid, small, label, center;
        /// <summary>
        /// Displayed speed, eased toward the real speed rather than shown raw.
        /// </summary>
        private float shownSpeed;
        private MiniMap miniMap;
        /// <summary>
        /// Highest lap already handled by UpdateLapPopup; starting at 0 means the change to lap 1
        /// shows no lap-time popup.
        /// </summary>
        private int seenLap;
        private string popup;
        private Color popupColor;
        /// <summary>
        /// Time.time when the popup was set; the popup is drawn for 2.8 s after it.
        /// </summary>
        private float popupTime;

        /// <summary>
        /// One split slot per 50 units of progress; a 1230-unit track gives ceil(24.6)+1 = 26
        /// slots.
        /// </summary>
        private const float SplitSpacing = 50f;
        /// <summary>
        /// Speeds are multiplied from metres per second into the chosen display unit.
        /// </summary>
        private const float MphPerMs = 2.23694f;
        private const float KmhPerMs = 3.6f;
        private const float TimingPanelWidth = 440f;

        /// <summary>
        /// Lap time at the first crossing of each split on the current lap; NaN means not yet
        /// reached.
        /// </summary>
        private float[] currentSplits;
        /// <summary>
        /// Splits of the most recent lap that equalled the player's best lap; all NaN until such a
        /// lap completes.
        /// </summary>
        private float[] bestSplits;
        /// <summary>
        /// Lap number that currentSplits belongs to.
        /// </summary>
        private int splitLap;
        /// <summary>
        /// -1 means not yet captured; Update sets it on its first run.
        /// </summary>
        private float recordAtStart = -1f;

        private static readonly Color Cyan = new Color(0.25f, 0.95f, 1f);
        private static readonly Color Magenta = new Color(1f, 0.25f, 0.85f);
        private static readonly Color Dim = new Color(0.75f, 0.8f, 1f, 0.7f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.3f);
        private static readonly Color Faster = new Color(0.35f, 1f, 0.55f);
        private static readonly Color Slower = new Color(1f, 0.35f, 0.35f);

        private void EnsureStyles()
        {
            if (big != null) return;
            big = NeonGui.WithDisplayFont(new GUIStyle
            {
                fontSize = 84,
                alignment = TextAnchor.LowerRight
            });
            mid = new GUIStyle
            {
                fontSize = 42,
                fontStyle = FontStyle.Bold
            };
            small = new GUIStyle { fontSize = 24 };
            label = new GUIStyle { fontSize = 20, fontStyle = FontStyle.Bold };
            center = NeonGui.WithDisplayFont(new GUIStyle { fontSize = 140, alignment = TextAnchor.MiddleCenter });
        }

        private void OnGUI()
        {
            if (Race == null || Race.Player == null || Race.Phase == RacePhase.Title || Race.Phase == RacePhase.Finished) return;
            EnsureStyles();

            // Layout uses a 1080-high reference; at 1280x720 the scale is 0.667 and w becomes
            // 1920.
            float scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float w = Screen.width / scale;

            RacerState player = Race.Player;
            HoverCraft p = player.Craft;
            GameSettings settings = GameSettings.Current;

            float speedFactor = settings.UseMph ? MphPerMs : KmhPerMs;
            // The 0.2 blend is applied per OnGUI call, so the easing rate follows how often OnGUI
            // runs; reverse speed shows as 0.
            shownSpeed = Mathf.Lerp(shownSpeed, Mathf.Max(0f, p.ForwardSpeed) * speedFactor, 0.2f);

            // ---- speedometer ----
            Rect speed = new Rect(w - 520f, 880f, 420f, 110f);
            NeonGui.Glow(speed, Mathf.RoundToInt(shownSpeed).ToString(), big, p.Boosting ? Magenta : Cyan);
            NeonGui.Text(new Rect(w - 95f, 955f, 90f, 30f),
                settings.UseMph ? "MPH" : "KM/H", label, Dim);
            NeonGui.Bar(new Rect(w - 520f, 1000f, 460f, 14f), p.BoostEnergy, p.Boosting ? Magenta : Cyan);
            NeonGui.Text(new Rect(w - 520f, 1018f, 300f, 30f),
                p.Boosting ? "BOOST" : "BOOST  [" + settings.KeyLabel(BindAction.Boost) + " / A]", label, Dim);

            // ---- position + lap ----
            Rect pos = new Rect(50f, 30f, 300f, 120f);
            NeonGui.Glow(pos, player.Position + "<size=40>/" + Race.Racers.Count + "</size>",
                NeonGui.Derive(big, 0, TextAnchor.UpperLeft, null, true), Magenta);

            // Clamped so the pre-start lap 0 reads LAP 1 and a lap count past the total never
            // shows.
            int lap = Mathf.Clamp(player.Lap, 1, Race.Laps);
            NeonGui.Text(new Rect(55f, 150f, 400f, 50f), "LAP " + lap + "/" + Race.Laps,
                NeonGui.WithDisplayFont(NeonGui.Derive(mid, 36, null, FontStyle.Normal)), Color.white);
            // Progress wraps by track length, so 1500 on a 1000-unit track fills half the bar;
            // zero or negative progress shows an empty bar.
            float lapFraction = player.Progress <= 0f ? 0f : Mathf.Repeat(player.Progress, Race.Track.Length) / Race.Track.Length;
            if (player.Finished) lapFraction = 1f;
            NeonGui.Bar(new Rect(58f, 200f, 300f, 6f), lapFraction, Cyan);

            // ---- minimap ----
            if (miniMap == null) miniMap = new MiniMap(Race.Track, Race.Pads);
            miniMap.Draw(new Rect(w - 40f - 320f, 30f, 320f, 320f), Race);

            // ---- timing panel ----
            DrawTimingPanel(w, player, 364f);

            // ---- standings ----
            DrawStandings(player);

            // ---- lap popup state ----
            UpdateLapPopup(player);

            // ---- countdown ----
            if (Race.Phase == RacePhase.Countdown)
            {
                float t = Race.CountdownRemaining;
                // More than 3 s remaining shows nothing, then 3, 2, 1, and GO! for the last 0.1 s.
                string txt = t > 3f ? "" : t > 2f ? "3" : t > 1f ? "2" : t > 0.1f ? "1" : "GO!";
                if (txt != "") NeonGui.Glow(new Rect(0f, 300f, w, 300f), txt, center, Magenta);
                // The controls hint appears only for the first half-second of the visible 3-2-1
                // count.
                if (t > 2.5f)
                    NeonGui.Text(new Rect(0f, 640f, w, 40f), ControlsHint(),
                        NeonGui.Derive(small, 0, TextAnchor.MiddleCenter), Dim);
            }
            else if (Race.RaceTime < 1f)
            {
                // After the countdown, GO! stays in cyan for the first second of race time.
                NeonGui.Glow(new Rect(0f, 300f, w, 300f), "GO!", center, Cyan);
            }

            // ---- warnings ----
            if (Race.Phase == RacePhase.Racing && player.WrongWayTimer > 0.8f)
                NeonGui.Glow(new Rect(0f, 360f, w, 120f), "WRONG WAY", NeonGui.Derive(center, 80), new Color(1f, 0.2f, 0.2f));

            // ---- lap popup ----
            if (popup != null && Time.time - popupTime < 2.8f)
            {
                float age = Time.time - popupTime;
                // Fades in over the first 1/6 s and out over the last 0.5 s; at an age of 1 s both
                // factors clamp to 1.
                float fade = Mathf.Clamp01(age * 6f) * Mathf.Clamp01((2.8f - age) * 2f);
                NeonGui.Glow(new Rect(0f, 250f, w, 90f), popup, NeonGui.Derive(center, 52, null, null, true),
                    new Color(popupColor.r, popupColor.g, popupColor.b, fade));
            }

            // ---- boost pad flash ----
            if (Race.BoostPadFlash > 0f)
                NeonGui.Box(new Rect(0f, 0f, w, 1080f), new Color(0.3f, 0.9f, 1f, Race.BoostPadFlash * 0.08f));
        }

        private static string ControlsHint()
        {
            GameSettings s = GameSettings.Current;
            // Local shorthand so each binding's label reads from the same settings instance.
            string K(BindAction a) { return s.KeyLabel(a); }
            return K(BindAction.Thrust) + "/" + K(BindAction.Brake) + "  THRUST   ·   "
                + K(BindAction.SteerLeft) + "/" + K(BindAction.SteerRight) + "  STEER   ·   "
                + K(BindAction.AirbrakeLeft) + "/" + K(BindAction.AirbrakeRight) + "  AIRBRAKES   ·   "
                + K(BindAction.Boost) + "  BOOST   ·   " + K(BindAction.Respawn) + "  RESPAWN";
        }

        // ------------------------------------------------------------------ timing

        private void Update()
        {
            if (Race == null || Race.Player == null || Race.Track == null) return;
            RacerState p = Race.Player;
            // Captured once, so later changes to SavedBestLap during this race do not move the NEW
            // RECORD baseline.
            if (recordAtStart < 0f) recordAtStart = RaceManager.SavedBestLap;

            int splitCount = Mathf.CeilToInt(Race.Track.Length / SplitSpacing) + 1;
            // Both arrays are sized from the track length on the first run only.
            if (currentSplits == null)
            {
                currentSplits = NewSplits(splitCount);
                bestSplits = NewSplits(splitCount);
            }

            // Lap boundary: if that lap set our best, it becomes the new comparison split set.
            if (p.Lap != splitLap)
            {
                // The copy is made only if the lap just completed equals the best lap; splitLap >=
                // 1 skips the change from lap 0, where no lap was timed.
                if (splitLap >= 1 && p.LastLap > 0f
                    && Mathf.Approximately(p.LastLap, p.BestLap))        // we just set a new personal best
                    System.Array.Copy(currentSplits, bestSplits, splitCount);
                // Each new lap starts with an all-NaN set, even if the copy above was skipped.
                currentSplits = NewSplits(splitCount);
                splitLap = p.Lap;
            }

            // Splits are recorded only while racing on a real lap, but the lap-boundary handling
            // above runs in every phase.
            if (Race.Phase != RacePhase.Racing || p.Lap < 1 || p.Finished) return;
            // Progress 130 wraps to slot floor(130/50) = 2.
            int index = Mathf.FloorToInt(Mathf.Repeat(p.Progress, Race.Track.Length) / SplitSpacing);
            // The NaN check keeps the first crossing time if the craft moves back and forth over a
            // boundary.
            if (index >= 0 && index < splitCount && float.IsNaN(currentSplits[index]))
                currentSplits[index] = Race.RaceTime - p.LapStart;
        }

        /// <summary>
        /// NaN marks an unreached split, so comparisons can skip it.
        /// </summary>
        private static float[] NewSplits(int n)
        {
            var arr = new float[n];
            for (int i = 0; i < n; i++) arr[i] = float.NaN;
            return arr;
        }

        /// <summary>Time offset vs. the best lap at the most recently crossed split.</summary>
        private float LiveDelta(RacerState p)
        {
            if (currentSplits == null || p.Lap < 1 || p.Finished) return float.NaN;
            int index = Mathf.FloorToInt(Mathf.Repeat(p.Progress, Race.Track.Length) / SplitSpacing);
            // Walks back from the current slot to the nearest slot recorded on both laps; e.g. if
            // slot 4 is unset, slot 3 is used.
            for (int i = index; i >= 0; i--)
                if (!float.IsNaN(currentSplits[i]) && !float.IsNaN(bestSplits[i]))
                    return currentSplits[i] - bestSplits[i];
            // NaN tells the panel to hide the delta row, for instance before any best lap exists.
            return float.NaN;
        }

        /// <summary>
        /// Returns the panel's bottom edge; OnGUI does not use the result.
        /// </summary>
        private float DrawTimingPanel(float w, RacerState p, float top)
        {
            float x = w - TimingPanelWidth - 40f;
            float y = top;
            GUIStyle labelStyle = NeonGui.Derive(label, 14);
            GUIStyle valueStyle = NeonGui.Derive(small, 22, TextAnchor.UpperRight);
            // Only x, width and height are used; each row supplies its own y.
            Rect valueRight = new Rect(x + 210f, 0f, 210f, 32f);

            void Row(float ry, string name, string value, Color valueColor, Color nameColor)
            {
                NeonGui.Text(new Rect(x + 20f, ry + 7f, TimingPanelWidth / 2f - 30f, 26f), name, labelStyle, nameColor);
                NeonGui.Text(new Rect(valueRight.x, ry, valueRight.width, valueRight.height), value, valueStyle, valueColor);
            }

            float record = RaceManager.SavedBestLap;
            // A new record needs a completed lap that beats the start-of-race record by more than
            // half a millisecond, or there must have been no record (zero or below).
            bool newRecord = p.BestLap < float.MaxValue
                             && (recordAtStart <= 0f || p.BestLap < recordAtStart - 0.0005f);
            // The panel grows by 26 to make room for the banner.
            float panelHeight = 288f + (newRecord ? 26f : 0f);

            // background + header strip
            NeonGui.Box(new Rect(x, y, TimingPanelWidth, panelHeight), new Color(0.01f, 0f, 0.03f, 0.55f));
            NeonGui.Box(new Rect(x, y, TimingPanelWidth, 3f), Cyan);

            // race time
            NeonGui.Text(new Rect(x + 20f, y + 20f, 160f, 30f), "RACE TIME", labelStyle, Dim);
            NeonGui.Text(new Rect(x + 150f, y + 12f, TimingPanelWidth - 170f, 50f),
                NeonGui.FormatTime(Race.RaceTime), NeonGui.Derive(mid, 34, TextAnchor.UpperRight), Color.white);

            NeonGui.Box(new Rect(x + 16f, y + 64f, TimingPanelWidth - 32f, 1f), new Color(1f, 1f, 1f, 0.15f));

            // current lap
            bool lapping = (Race.Phase != RacePhase.Countdown || Race.RaceTime > 0f) && p.Lap >= 1 && !p.Finished;
            float lapTime = lapping ? Race.RaceTime - p.LapStart : 0f;
            Row(y + 74f, "CURRENT LAP", lapping ? NeonGui.FormatTime(lapTime) : "--:--.---", Color.white, Dim);

            float delta = LiveDelta(p);
            if (!float.IsNaN(delta))
            {
                bool faster = delta < 0f;
                Rect deltaRight = new Rect(valueRight.x, y + 104f, valueRight.width, 26f);
                // The sign is always shown with two decimals: -0.42 becomes "-0.42 ▼" in green.
                NeonGui.Text(deltaRight, string.Format("{0:+0.00;-0.00} {1}", delta, faster ? "▼" : "▲"),
                    NeonGui.Derive(valueStyle, 20, null, FontStyle.Bold), faster ? Faster : Slower);
                NeonGui.Text(new Rect(x + 20f, y + 108f, 200f, 22f), "VS BEST LAP", NeonGui.Derive(labelStyle, 13), new Color(Dim.r, Dim.g, Dim.b, 0.5f));
            }

            // last lap vs. best
            bool lastWasBest = p.LastLap > 0f && Mathf.Approximately(p.LastLap, p.BestLap);
            Row(y + 134f, "LAST LAP", p.LastLap > 0f ? NeonGui.FormatTime(p.LastLap) : "--:--.---", lastWasBest ? Faster : Color.white, Dim);
            Row(y + 168f, "BEST THIS RACE", p.BestLap < float.MaxValue ? NeonGui.FormatTime(p.BestLap) : "--:--.---", Cyan, Dim);

            NeonGui.Box(new Rect(x + 16f, y + 208f, TimingPanelWidth - 32f, 1f), new Color(1f, 1f, 1f, 0.15f));

            // track record
            Row(y + 218f, "★ TRACK RECORD", record > 0f ? NeonGui.FormatTime(record) : "--:--.---", Gold, Gold);
            NeonGui.Text(new Rect(x + 20f, y + 250f, 300f, 22f), "ALL-TIME BEST LAP", NeonGui.Derive(labelStyle, 13), new Color(Gold.r, Gold.g, Gold.b, 0.55f));

            if (newRecord)
            {
                // Alpha swings between 0.1 and 1.0 on unscaled time, so the pulse continues when
                // timeScale is 0.
                float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 8f);
                NeonGui.Glow(new Rect(x + 20f, y + 270f, TimingPanelWidth - 40f, 30f), "NEW RECORD!",
                    NeonGui.Derive(labelStyle, 20), new Color(Gold.r, Gold.g, Gold.b, pulse));
            }
            return y + panelHeight;
        }

        // ------------------------------------------------------------------ standings

        private void DrawStandings(RacerState p)
        {
            const float width = 420f;
            float y = 222f;
            // Height fits a 34-unit header plus 30 per racer, matching the row step below.
            NeonGui.Box(new Rect(40f, y, width, 34f + Race.Racers.Count * 30f), new Color(0.01f, 0f, 0.03f, 0.45f));

            GUIStyle rankStyle = NeonGui.Derive(label, 16);
            NeonGui.Text(new Rect(55f, y + 4f, 200f, 24f), "POS   RACER", rankStyle, Dim);
            NeonGui.Text(new Rect(282f, y + 4f, 60f, 24f), "LAP", rankStyle, Dim);
            NeonGui.Text(new Rect(340f, y + 4f, 100f, 24f), "GAP", NeonGui.Derive(label, 16, TextAnchor.UpperRight), Dim);

            // approximate seconds-behind using the player's average pace
            float pace = Mathf.Max(45f, Race.RaceTime > 2f
                ? Mathf.Max(p.Progress, 0f) / Race.RaceTime : 0f);

            float rowY = y + 32f;
            foreach (RacerState r in Race.Standings)
            {
                bool isYou = r.IsPlayer;
                Color rowColor = isYou ? Cyan : Color.white;
                NeonGui.Text(new Rect(55f, rowY, 40f, 28f), r.Position.ToString(), label, isYou ? Cyan : Dim);
                NeonGui.Box(new Rect(88f, rowY + 6f, 6f, 16f), r.Craft.AccentColor);
                NeonGui.Text(new Rect(104f, rowY + 2f, 175f, 28f), r.Craft.DisplayName.ToUpperInvariant(),
                    NeonGui.Derive(label, 17), rowColor);
                NeonGui.Text(new Rect(282f, rowY + 2f, 60f, 28f),
                    r.Finished ? "FIN" : Mathf.Clamp(r.Lap, 1, Race.Laps).ToString(), label, Dim);

                string gap;
                Color gapColor = Dim;
                if (isYou) gap = "—";
                else if (r.Finished && p.Finished)
                    gap = string.Format("{0:+0.0;-0.0}s", r.FinishTime - p.FinishTime);
                else
                {
                    // A positive value means the racer is behind the player: 150 units at a pace
                    // of 75 shows "+2.0s".
                    float ds = (p.Progress - r.Progress) / pace;
                    // Estimates of 99.5 s or more show as a lap label instead of seconds.
                    gap = Mathf.Abs(ds) >= 99.5f ? (ds > 0 ? "+LAP" : "-LAP") : string.Format("{0:+0.0;-0.0}s", ds);
                    // Close rivals within 1.5 s are tinted red when ahead of the player and green
                    // when behind.
                    if (Mathf.Abs(ds) < 1.5f)
                        gapColor = ds < 0 ? new Color(1f, 0.4f, 0.4f) : new Color(0.4f, 1f, 0.6f); // within ~1.5s neighbours
                }
                NeonGui.Text(new Rect(340f, rowY + 2f, 100f, 28f), gap,
                    NeonGui.Derive(label, 17, TextAnchor.UpperRight), gapColor);
                rowY += 30f;
            }
        }

        // ------------------------------------------------------------------ lap pop-up

        private void UpdateLapPopup(RacerState p)
        {
            // Acts only when the lap number rises above the last lap handled.
            if (p.Lap <= seenLap) return;
            // A completed lap time exists, so the popup reports that lap.
            if (seenLap >= 1 && p.LastLap > 0f)
            {
                bool best = Mathf.Approximately(p.LastLap, p.BestLap);
                string t = NeonGui.FormatTime(p.LastLap);
                // Crossing the final line clears the popup, while popupTime is still reset below.
                if (p.Finished) popup = null;
                else if (p.Lap == Race.Laps)
                { popup = "FINAL LAP   <size=36>" + t + "</size>"; popupColor = Magenta; }
                else
                {
                    // seenLap still holds the lap just completed, so the popup names that lap
                    // rather than the new one.
                    popup = best ? "LAP " + seenLap + "  " + t + "  <size=32>BEST</size>" : "LAP " + seenLap + "  " + t;
                    popupColor = best ? new Color(0.4f, 1f, 0.6f) : Color.white;
                }
                popupTime = Time.time;
            }
            else if (p.Lap == Race.Laps && Race.Laps > 1) // entering the final lap
            {
                // Covers reaching the final lap without a usable lap time, so FINAL LAP is shown
                // without a time.
                popup = "FINAL LAP"; popupColor = Magenta; popupTime = Time.time;
            }
            // Recorded last so the branches above can still read the lap just completed.
            seenLap = p.Lap;
        }
    }
}
