using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NeonRain
{
    /// <summary>Owns the lap count, countdown, per-lap timing, positions, boost pads and respawns.</summary>
    public class RaceManager : MonoBehaviour
    {
        /// <summary>PlayerPrefs key for the all-time fastest single lap.</summary>
        public const string BestLapKey = "NeonRain.BestLap";

        public int Laps = 3;
        public float CountdownLength = 3.5f;
        public TrackSpline Track { get; private set; }
        public List<RacerState> Racers { get; } = new List<RacerState>();
        public RacerState Player { get; private set; }
        public RacePhase Phase { get; private set; }
        /// <summary>When set, the player's laps are not written to the saved best lap.</summary>
        public static bool RecordsLocked;

        /// <summary>Fastest lap ever saved.</summary>
        public static float SavedBestLap => PlayerPrefs.GetFloat(BestLapKey, 0f);

        public float RaceTime { get; private set; }
        public float CountdownRemaining { get; private set; }
        public float BoostPadFlash { get; private set; }
        public IReadOnlyList<BoostPadInfo> Pads => pads;
        private List<BoostPadInfo> pads;
        private Vector3[] resumeVelocities;

        public void Init(TrackSpline track, List<BoostPadInfo> pads)
        {
            Track = track;
            this.pads = pads;
            CountdownRemaining = CountdownLength;
        }

        public void AddRacer(HoverCraft craft, bool isPlayer, int gridSlot)
        {
            // Stagger the grid along the track and across it (pairs share a start line).
            float back = 14f + gridSlot * 9f;
            // Slot 0 starts 14 back, slot 1 23 and slot 2 32, alternating left and right by a
            // quarter of the road width.
            float side = (gridSlot % 2 == 0 ? -1f : 1f) * 0.25f;
            var frame = Track.FrameAt(-back);
            Vector3 pos = frame.Lateral(side * frame.Width, craft.HoverHeight);
            craft.Teleport(pos, Quaternion.LookRotation(frame.Forward, frame.Up));
            craft.ControlsLocked = true;

            // Progress starts at minus the grid distance, so the first line crossing moves the
            // racer to lap 1.
            var r = new RacerState { Craft = craft, IsPlayer = isPlayer, Progress = -back, Index = Track.ClosestIndex(pos, -1, 50) };
            Racers.Add(r);
            if (isPlayer) Player = r;
        }

        /// <summary>Starts the countdown for a race of the given lap count.</summary>
        public void BeginCountdown(int laps)
        {
            Laps = laps;
            CountdownRemaining = CountdownLength;
            Phase = RacePhase.Countdown;
        }

        /// <summary>Reloads the current scene.</summary>
        public static void ReturnToTitle() => SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);

        /// <summary>Everything required to restart this exact race where it stood.</summary>
        public RaceSnapshot Capture(int citySeed)
        {
            var snap = new RaceSnapshot
            {
                CitySeed = citySeed,
                Laps = Laps,
                RaceTime = RaceTime,
                PlayerPosition = Player.Position,
                PlayerLap = Player.Lap,
            };
            for (int i = 0; i < Racers.Count; i++)
            {
                RacerState r = Racers[i];
                // During a countdown the bodies have no momentum yet, so the pending resume
                // velocity is saved instead, or zero for a fresh start. Saving and resuming
                // mid-countdown therefore keeps the momentum.
                snap.Racers.Add(new RacerSnapshot
                {
                    Position = r.Craft.Body.position,
                    Rotation = r.Craft.Body.rotation,
                    Velocity = Phase == RacePhase.Racing
                        ? r.Craft.Body.linearVelocity
                        : (resumeVelocities != null && i < resumeVelocities.Length ? resumeVelocities[i] : Vector3.zero),
                    Progress = r.Progress,
                    Index = r.Index,
                    Lap = r.Lap,
                    LapStart = r.LapStart,
                    LastLap = r.LastLap,
                    BestLap = r.BestLap,
                    BoostEnergy = r.Craft.BoostEnergy,
                    Finished = r.Finished,
                    FinishTime = r.FinishTime,
                });
            }
            return snap;
        }

        /// <summary>
        /// Continues a saved race. Timing, laps and positions carry over; the city has already been rebuilt
        /// from the saved seed, so only the racers' positions need restoring.
        /// </summary>
        public void Resume(RaceSnapshot s)
        {
            Laps = s.Laps;
            RaceTime = s.RaceTime;
            // Racers beyond the shorter list keep their current state. resumeVelocities covers
            // every racer so the countdown release can index all of them, leaving zero for those
            // not restored.
            int count = Mathf.Min(s.Racers.Count, Racers.Count);
            resumeVelocities = new Vector3[Racers.Count];
            for (int i = 0; i < count; i++)
            {
                RacerState r = Racers[i];
                RacerSnapshot rs = s.Racers[i];
                r.Craft.Teleport(rs.Position, rs.Rotation);
                r.Craft.BoostEnergy = rs.BoostEnergy;
                r.Progress = rs.Progress;
                r.Index = rs.Index;
                r.Lap = rs.Lap;
                r.LapStart = rs.LapStart;
                r.LastLap = rs.LastLap;
                r.BestLap = rs.BestLap;
                r.Finished = rs.Finished;
                r.FinishTime = rs.FinishTime;
                resumeVelocities[i] = rs.Velocity;
            }
            // Places are recomputed from the restored progress rather than read from the snapshot.
            RankRacers();
            // A short countdown restores the momentum and releases the controls together.
            CountdownRemaining = CountdownLength;
            Phase = RacePhase.Countdown;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // The flash decays at 2 per second, so a full flash fades in 0.5 s. It keeps fading
            // while paused or on the title.
            BoostPadFlash = Mathf.MoveTowards(BoostPadFlash, 0f, dt * 2f);
            if (Phase == RacePhase.Title || PauseMenu.Paused) return;

            // RaceTime advances in every phase but the countdown, including after the player
            // finishes, so later rivals get real finish times.
            if (Phase == RacePhase.Countdown)
            {
                CountdownRemaining -= dt;
                if (CountdownRemaining <= 0f)
                {
                    Phase = RacePhase.Racing;
                    for (int i = 0; i < Racers.Count; i++)
                    {
                        RacerState r = Racers[i];
                        r.Craft.ControlsLocked = false;
                        // A fresh race starts lap timing at zero. A resumed race keeps its saved
                        // LapStart and gets its saved velocity back now that the bodies are free.
                        // Clearing the array afterwards makes Capture read live velocities again.
                        if (resumeVelocities == null) r.LapStart = 0f;
                        else r.Craft.Body.linearVelocity = resumeVelocities[i];
                    }
                    resumeVelocities = null;
                }
            }
            else RaceTime += dt;

            // Tracking also runs during the countdown so grid places are ranked, but lap counting
            // waits until racing starts.
            foreach (var r in Racers) TrackRacer(r, dt);
            RankRacers();

            if (Player != null && PlayerCraftInput.RespawnPressed && Phase == RacePhase.Racing) Respawn(Player);
        }

        private void TrackRacer(RacerState r, float dt)
        {
            Vector3 pos = r.Craft.transform.position;
            // The search starts from the last known index with a window of 50. Progress grows by
            // whole spacings, so it keeps counting across laps instead of wrapping.
            int closest = Track.ClosestIndex(pos, r.Index, 50);
            int delta = Track.IndexDelta(r.Index, closest);
            float prevProgress = r.Progress;
            r.Progress += delta * Track.Spacing;
            r.Index = closest;

            var frame = Track[closest];
            r.Lateral = Vector3.Dot(pos - frame.Position, frame.Right);

            // Did we cross the start/finish line? Forward progress past a lap boundary = new lap.
            int newLap = r.Progress >= 0f ? Mathf.FloorToInt(r.Progress / Track.Length) + 1 : 0;
            if (newLap > r.Lap && Phase != RacePhase.Countdown && !r.Finished)
            {
                // The first crossing, from lap 0 to 1, only starts the lap clock; there is no lap
                // time to record yet.
                if (r.Lap >= 1)
                {
                    r.LastLap = RaceTime - r.LapStart;
                    // The results table reads float.MaxValue as no lap set, so Min keeps the first
                    // real lap.
                    r.BestLap = Mathf.Min(r.BestLap, r.LastLap);
                    // Only the player's laps can set the saved best lap.
                    if (r.IsPlayer && !RecordsLocked && (SavedBestLap <= 0f || r.LastLap < SavedBestLap))
                    {
                        PlayerPrefs.SetFloat(BestLapKey, r.LastLap);
                        PlayerPrefs.Save();
                    }
                }
                r.LapStart = RaceTime;
                r.Lap = newLap;

                // With Laps = 3 a racer finishes on entering lap 4, that is at Progress >= 3 *
                // Length.
                if (r.Lap > Laps && !r.Finished)
                {
                    r.Finished = true;
                    r.FinishTime = RaceTime;
                    if (r.IsPlayer)
                    {
                        // The player's finish ends the race; racers already home idle out of the way.
                        Phase = RacePhase.Finished;
                        foreach (var o in Racers) if (o.Finished) Park(o);
                    }
                    else if (Phase == RacePhase.Finished)
                    {
                        Park(r);   // a rival crossing the line after the player
                    }
                }
            }

            // Boost pads the racer drove over this frame
            if (pads != null && r.Progress > prevProgress)
            {
                float a = Track.WrapDistance(prevProgress), b = Track.WrapDistance(r.Progress);
                foreach (var p in pads)
                {
                    // When the wrapped span crosses the start line (a > b), a pad counts if it
                    // lies after a or at or before b. With Length 1000, a = 990 and b = 10 catch a
                    // pad at 5.
                    bool passed = a <= b ? (a < p.Distance && p.Distance <= b) : (p.Distance > a || p.Distance <= b);
                    if (passed && Mathf.Abs(r.Lateral - p.Lateral) < p.HalfWidth + 0.8f)
                    {
                        r.Craft.TriggerBoostPad();
                        if (r.IsPlayer) BoostPadFlash = 1f;
                    }
                }
            }

            // Wrong-way detection and off-track respawn
            float alignment = Vector3.Dot(r.Craft.Body.linearVelocity, frame.Forward);
            r.WrongWayTimer = alignment < -5f ? r.WrongWayTimer + dt : 0f;

            // Off track means more than 25 below the road, more than 12 past its edge, or tilted
            // beyond about 78 degrees from the road's up.
            bool bad = pos.y < frame.Position.y - 25f || Mathf.Abs(r.Lateral) > frame.HalfWidth + 12f
                       || Vector3.Dot(r.Craft.transform.up, frame.Up) < 0.2f;
            r.OffTrackTimer = bad ? r.OffTrackTimer + dt : 0f;
            // Rivals also respawn after 2.5 s driving the wrong way. The player respawns only
            // after 1.2 s off track or on the respawn input.
            if (r.OffTrackTimer > 1.2f || (!r.IsPlayer && r.WrongWayTimer > 2.5f))
                Respawn(r);
        }

        public void Respawn(RacerState r)
        {
            var frame = Track[r.Index];
            // The craft returns within the middle half of the road at its last tracked index,
            // slightly above hover height, moving forward at 25. Progress and Lap are left
            // untouched.
            Vector3 target = frame.Lateral(Mathf.Clamp(r.Lateral, -frame.HalfWidth * 0.5f, frame.HalfWidth * 0.5f),
                                           r.Craft.HoverHeight + 0.5f);
            r.Craft.Teleport(target, Quaternion.LookRotation(frame.Forward, frame.Up));
            r.Craft.Body.linearVelocity = frame.Forward * 25f;
            r.OffTrackTimer = 0f; r.WrongWayTimer = 0f;
        }

        /// <summary>A finished craft idles around the loop instead of holding a finish line.</summary>
        private void Park(RacerState r)
        {
            // Already parked racers are skipped, so parking one twice has no further effect.
            if (r.Craft.Input is CooldownDriver) return;
            r.Craft.Input = new CooldownDriver(Track);

            // Still-racing rivals pass through the parked ones instead of ramming them.
            var mine = r.Craft.GetComponent<Collider>();
            foreach (var other in Racers)
                if (other != r) Physics.IgnoreCollision(mine, other.Craft.GetComponent<Collider>(), true);
        }

        /// <summary>Rivals still out on the track when the results open get a time by extrapolation.</summary>
        public void FinalizeResults()
        {
            float raceDistance = Laps * Track.Length;
            foreach (var r in Racers)
            {
                if (r.Finished) continue;
                // Pace is average speed so far, floored at 30 so a stalled or still-negative
                // Progress cannot give a huge or negative estimate. Example: Progress 4000 after
                // 100 s in a 3 × 1500 race leaves 500 at 40 per second, so the finish is 112.5.
                float pace = Mathf.Max(30f, r.Progress / Mathf.Max(RaceTime, 1f));
                r.FinishTime = RaceTime + Mathf.Max(0f, raceDistance - r.Progress) / pace;
                r.Finished = true;
                r.FinishEstimated = true;
                Park(r);
            }
            RankRacers();
        }

        /// <summary>Finished racers first by finish time, then racers still out, furthest along first.</summary>
        private static int CompareStanding(RacerState x, RacerState y)
        {
            if (x.Finished != y.Finished) return x.Finished ? -1 : 1;
            if (x.Finished) return x.FinishTime.CompareTo(y.FinishTime);
            return y.Progress.CompareTo(x.Progress);
        }

        private void RankRacers()
        {
            // The list is rebuilt only when the racer count changes. Otherwise it is re-sorted in
            // place from last frame's order.
            if (standings.Count != Racers.Count) { standings.Clear(); standings.AddRange(Racers); }
            standings.Sort(CompareStanding);
            for (int i = 0; i < standings.Count; i++) standings[i].Position = i + 1;
        }

        private readonly List<RacerState> standings = new List<RacerState>();
        /// <summary>All racers sorted 1st→last, refreshed each frame.</summary>
        public IReadOnlyList<RacerState> Standings
        {
            // Reading before any ranking, or after racers are added, ranks on demand.
            get { if (standings.Count != Racers.Count) RankRacers(); return standings; }
        }
    }
}
