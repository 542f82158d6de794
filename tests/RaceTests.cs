using System.Linq;
using UnityEngine;
using Xunit;

namespace NeonRain.Tests
{
    public class RaceTests
    {
        /// <summary>A fresh game counting down a race of the given laps; rivals without a pilot stay on the grid.</summary>
        internal static RaceManager Countdown(int laps, bool rivalsDrive = false, float countdown = 3.5f)
        {
            // Records stay locked so test laps never write the saved best lap. A pause left by an
            // earlier test is resumed with its first item, and keys go back to defaults so input
            // lines press the expected keys.
            var race = Game.Start();
            race.CountdownLength = countdown;
            TitleScreen.SetLaps(laps); TitleScreen.QuickRestart = false; RaceManager.RecordsLocked = true;
            if (PauseMenu.Paused) Game.Find<PauseMenu>().TestChoose(0);
            GameSettings.Current.Keys = GameSettings.DefaultKeys();
            // Rivals lose their input before the start, so they stay on the grid.
            if (!rivalsDrive) foreach (var r in race.Racers.Skip(1)) r.Craft.Input = null;
            Game.Find<TitleScreen>().StartRace(instant: true);
            Game.Frames(2);
            return race;
        }

        /// <summary>
        /// Never returns if the race does not leave the countdown.
        /// </summary>
        internal static void Go(RaceManager race) { while (race.Phase == RacePhase.Countdown) Game.Frames(1); }

        /// <summary>Puts the racer at a track frame, sideways by lateral, facing along (or against) the track.</summary>
        internal static void Put(RaceManager race, RacerState r, int i, float lateral = 0f, float heading = 1f)
        {
            var f = race.Track[i];
            r.Craft.Teleport(f.Lateral(lateral, r.Craft.HoverHeight), Quaternion.LookRotation(f.Forward * heading, f.Up));
        }

        /// <summary>Carries the racer from 4 m before the line of its current lap to 4 m past it.</summary>
        static void Cross(RaceManager race, RacerState r, float lateral)
        {
            // The state claims two frames before the line and the teleport lands two frames past
            // it, so a single frame sees the crossing.
            r.Index = race.Track.Count - 2; r.Progress = r.Lap * race.Track.Length - 4f;
            Put(race, r, 2, lateral); Game.Frames(1);
        }

        internal static string[] Texts() => GuiDriver.Layers.SelectMany(l => l.Commands).Where(c => c.Runs != null)
            .Select(c => string.Concat(c.Runs.Select(r => r.Text))).ToArray();

        [Fact]
        public void TheAiAtThePlayersControlsFinishesAOneLapRaceFromTheTitle()
        {
            var race = Countdown(1, rivalsDrive: true);
            // Countdown locks records; unlocking here lets the finished lap be saved.
            RaceManager.RecordsLocked = false;
            var p = race.Player;
            p.Craft.Input = new AIDriver(race.Track, 1f, 0f, 99);
            for (int n = 0; n < 1200; n++) Game.Frames(1);
            Assert.Contains("LAP 1/1", Texts());
            Assert.Contains(p.Position + "/6", Texts());
            for (int n = 0; n < 4800 && race.Phase != RacePhase.Finished; n++) Game.Frames(1);

            Assert.Equal(RacePhase.Finished, race.Phase);
            // Finishing the only lap takes Lap to 2, one past Laps. The race ends with the player,
            // so its finish time is the race time.
            Assert.True(p.Finished && p.Lap == 2 && p.FinishTime == race.RaceTime);
            Assert.Equal(p.LastLap, p.BestLap);
            Assert.InRange(p.LastLap, 25f, 60f);
            Assert.Equal(p.LastLap, RaceManager.SavedBestLap);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, race.Standings.Select(r => r.Position));
            Assert.Equal(6, race.Racers.Select(r => r.Position).Distinct().Count());
            // Exactly the finished racers get a CooldownDriver.
            Assert.All(race.Racers, r => Assert.Equal(r.Finished, r.Craft.Input is CooldownDriver));
            // Respawn is for racing only.
            Put(race, p, p.Index + 5, race.Track[p.Index].HalfWidth * 0.9f);
            Game.Input("press R");
            // A respawn would set 25 m/s along the track, so a speed under 5 shows R is ignored
            // after the finish.
            Assert.True(p.Craft.Speed < 5f);
        }

        [Fact]
        public void LapsCountOverTheLineAfterTheCountdownAndOnlyThePlayersUnlockedLapsSetTheRecord()
        {
            var race = Countdown(3);
            var p = race.Player;
            Put(race, p, 2, -4f); Game.Frames(1);
            // Crossing before the start moves progress but not the lap; lap 1 begins at Go.
            Assert.True(p.Progress > 0f);
            Assert.Equal(0, p.Lap);
            Go(race);
            Assert.Equal(1, p.Lap);
            Assert.Contains(Texts(), t => t.StartsWith("+") && t.EndsWith("s"));   // the rivals on the grid are behind
            Assert.DoesNotContain(Texts(), t => t.StartsWith("-") && t.EndsWith("s"));

            Game.Frames(60);
            float start = p.LapStart;
            Cross(race, p, -4f);
            Assert.Equal(2, p.Lap);
            // LastLap is the race time since LapStart, to three decimals, and the next lap starts
            // now.
            Assert.Equal(race.RaceTime - start, p.LastLap, 3);
            Assert.Equal(race.RaceTime, p.LapStart);
            Assert.Equal(0f, RaceManager.SavedBestLap);   // locked
            // Backing over the line and driving forward again adds no lap.
            Put(race, p, -2, -4f); Game.Frames(1); Put(race, p, 2, -4f); Game.Frames(1);
            Assert.Equal(2, p.Lap);                       // back over the line and forward again

            RaceManager.RecordsLocked = false;
            Game.Frames(60);
            Cross(race, p, -4f);
            Assert.Equal(3, p.Lap);
            Assert.Equal(p.LastLap, RaceManager.SavedBestLap);
            float record = p.LastLap;

            // A rival's faster last lap: finished, not a record, the race goes on.
            var first = race.Racers[1];
            // A lap start 0.5 s ago gives this rival a lap well under the record.
            first.Lap = 3; first.LapStart = race.RaceTime - 0.5f;
            Cross(race, first, 4f);
            Assert.True(first.Finished && first.LastLap < record);
            Assert.Equal(record, RaceManager.SavedBestLap);
            Assert.Equal(RacePhase.Racing, race.Phase);
            // Its input stays as it was while the race runs; a CooldownDriver comes only when the
            // race ends.
            Assert.Null(first.Craft.Input);
            float firstBest = first.BestLap;
            Game.Frames(30); Cross(race, first, 4f);   // a lap after its finish counts for nothing
            // The lap count still rises, but the best lap stays.
            Assert.Equal((4, firstBest), (first.Lap, first.BestLap));

            // The player's slower last lap keeps the record and ends the race; finished rivals cool down.
            Game.Frames(90);
            Cross(race, p, -4f);
            Assert.True(p.Finished && p.LastLap > record);
            Assert.Equal(record, RaceManager.SavedBestLap);
            Assert.Equal(RacePhase.Finished, race.Phase);
            Assert.IsType<CooldownDriver>(first.Craft.Input);
            // An unfinished rival keeps its input until it crosses the line itself.
            Assert.Null(race.Racers[2].Craft.Input);
            var late = race.Racers[2];
            late.Lap = 3; Cross(race, late, 0f);
            Assert.IsType<CooldownDriver>(late.Craft.Input);

            // Standings: finished by time (whatever their progress), then the rest by progress.
            first.Progress = 0f; race.Racers[3].Progress = 100f; race.Racers[4].Progress = 500f;
            Game.Frames(1);
            // Finished racers come first by finish time (first, player, late), then the rest by
            // progress: 500 m, 100 m, then the last rival.
            Assert.Equal(new[] { first, p, late, race.Racers[4], race.Racers[3], race.Racers[5] }, race.Standings);
        }

        [Fact]
        public void ThrottleKeyDrivesAndBoostPadsBoostWithinTheirBandFlashingForThePlayerOnly()
        {
            var race = Countdown(3, rivalsDrive: true);
            var p = race.Player;
            Go(race);
            float from = p.Progress;
            Game.Input("down W\nwait 2\nup W");
            Assert.True(p.Craft.ForwardSpeed > 30f && p.Progress > from + 30f);

            foreach (var r in race.Racers) r.Craft.Input = null;
            var t = race.Track;
            void Over(RacerState r, BoostPadInfo pad, float offset)
            {
                // The pad's track frame is its distance over the spacing. State two frames before
                // and a teleport two frames after carry the craft over the pad in one frame.
                int i = Mathf.RoundToInt(pad.Distance / t.Spacing);
                r.Index = i - 2; r.Progress = (i - 2) * t.Spacing;
                Put(race, r, i + 2, pad.Lateral + offset);
                Game.Frames(3);
            }
            var rival = race.Racers[1];
            // 5 m from the pad centre toward the track's middle misses the pad, while 3 m to the
            // side still boosts.
            Over(rival, race.Pads[4], -Mathf.Sign(race.Pads[4].Lateral) * 5f);
            Assert.False(rival.Craft.Boosting);
            Over(rival, race.Pads[5], -3f);
            Assert.True(rival.Craft.Boosting);
            Assert.Equal(0f, race.BoostPadFlash);
            Over(p, race.Pads[2], 3f);
            Assert.True(p.Craft.Boosting);
            Assert.InRange(race.BoostPadFlash, 0.9f, 0.95f);   // 1, fading out at 2/s
        }

        [Fact]
        public void OneAirbrakeKeepsTheGripThatBothTogetherLetGo()
        {
            var race = Countdown(3);
            var p = race.Player; var t = race.Track;
            Go(race);
            float Slip(string keys)
            {
                // Each measurement starts from the same frame at 40 m/s forward and 10 m/s
                // sideways, then releases the keys for the next one.
                p.Index = 100; p.Progress = 100 * t.Spacing;
                Put(race, p, 100);
                p.Craft.Body.linearVelocity = t[100].Forward * 40f + t[100].Right * 10f;
                Game.Input(keys + "\nwait 0.3");
                float slip = Mathf.Abs(Vector3.Dot(p.Craft.Body.linearVelocity, p.Craft.transform.right));
                Game.Input("up Q\nup E");
                return slip;
            }
            float one = Slip("down Q"), both = Slip("down Q\ndown E");
            // One airbrake must leave under 60% of the side slip that both leave.
            Assert.True(one < both * 0.6f, $"one airbrake {one} m/s, both {both} m/s");
        }

        [Fact]
        public void WrongWayRivalsOffTrackRacersAndTheRKeyRespawnOnTheTrack()
        {
            var race = Countdown(3);
            var p = race.Player; var rival = race.Racers[1]; var t = race.Track;
            Game.Input("press R");
            Assert.True(p.Craft.Speed < 5f);   // not during the countdown
            Go(race);

            // Going backwards: the rival is put right after 2.5 s, the player only warned.
            foreach (var (r, side) in new[] { (rival, 6f), (p, -6f) })
            {
                // Opposite sides keep the two crafts from hitting each other.
                r.Index = 130; r.Progress = 130 * t.Spacing;
                Put(race, r, 130, side, -1f);
                r.Craft.Body.linearVelocity = -t[130].Forward * 30f;
            }
            // At 60 frames per second, as the 72 to 74 frames for 1.2 s below imply, 140 frames is
            // about 2.33 s, short of 2.5 s. The next 15 frames bring it to about 2.58 s.
            Game.Frames(140);
            Assert.True(Vector3.Dot(rival.Craft.Body.linearVelocity, t[rival.Index].Forward) < -5f);
            Assert.Contains("WRONG WAY", Texts());
            Game.Frames(15);
            Assert.True(Vector3.Dot(rival.Craft.Body.linearVelocity, t[rival.Index].Forward) > 20f);
            Assert.True(Vector3.Dot(rival.Craft.transform.forward, t[rival.Index].Forward) > 0.9f);
            Assert.True(p.WrongWayTimer > 2.5f && Vector3.Dot(p.Craft.Body.linearVelocity, t[p.Index].Forward) < -5f);

            // Off the track (aside beyond half width + 12 m, or under the road) for 1.2 s.
            void Respawned(int i, Vector3 offset)
            {
                p.Index = i; p.Progress = i * t.Spacing;
                Put(race, p, i); p.Craft.Teleport(p.Craft.transform.position + offset, p.Craft.transform.rotation);
                int n = 0;
                // The cap of 200 frames ends the loop if no respawn comes, and the range check
                // then fails.
                do { Game.Frames(1); n++; } while (p.OffTrackTimer > 0f && n < 200);
                Assert.InRange(n, 72, 74);
                var f = t[p.Index];
                // A respawn lands within half the half width of the centre, at 25 m/s along the
                // track, facing forward.
                Assert.InRange(Vector3.Dot(p.Craft.transform.position - f.Position, f.Right), -f.HalfWidth * 0.5f - 0.01f, f.HalfWidth * 0.5f + 0.01f);
                Assert.True(Vector3.Distance(f.Forward * 25f, p.Craft.Body.linearVelocity) < 0.01f);
                Assert.True(Vector3.Dot(p.Craft.transform.forward, f.Forward) > 0.99f);
            }
            // 14 m past the edge is beyond the 12 m margin, and 30 m under the road is below it.
            Respawned(600, t[600].Right * (t[600].HalfWidth + 14f));
            Respawned(700, -t[700].Up * 30f);
            p.Index = 600; p.Progress = 600 * t.Spacing;
            Put(race, p, 600, t[600].HalfWidth + 10f);
            Game.Frames(60);
            Assert.Equal(0f, p.OffTrackTimer);   // within the 12 m margin, still above the road

            // R while racing puts the player back on the track at once.
            p.Index = 300; p.Progress = 300 * t.Spacing;
            Put(race, p, 300, t[300].HalfWidth * 0.9f);
            Game.Input("press R");
            Assert.True(Vector3.Distance(t[300].Forward * 25f, p.Craft.Body.linearVelocity) < 0.01f);
            // Placed at 0.9 of the half width, the player comes back at 0.5 of it, on the same
            // side.
            Assert.Equal(t[300].HalfWidth * 0.5f, Vector3.Dot(p.Craft.transform.position - t[300].Position, t[300].Right), 2);
        }
    }
}
