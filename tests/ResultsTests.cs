/*
 * Runs whole races to the finish through the game's input script and checks the results table, how
 * rivals who are still racing get a finish time, and what the keys do afterwards. Finish places
 * the player on the last lap just short of the line and steps frames until the race reports
 * Finished. Both tests build on it. The second test loops so that each exit key sequence is tried
 * on a new race reached from the title.
 */
using System.Linq;
using Xunit;

namespace NeonRain.Tests
{
    public class ResultsTests
    {
        /// <summary>Puts the player 20 m before the line late in its last lap, flying at it, and waits for the finish.</summary>
        static void Finish(RaceManager race)
        {
            var p = race.Player; var t = race.Track;
            // The craft is put on frame Count − 10, ten frames before the lap wraps at frame 0.
            int i = t.Count - 10;
            // Lap, index and progress are set together so the race sees one consistent position.
            // With Laps = 1, Progress is one track length minus ten spacings, which is the
            // distance of frame Count − 10.
            p.Lap = race.Laps; p.LapStart = 0f; p.Index = i; p.Progress = race.Laps * t.Length - 10 * t.Spacing;
            RaceTests.Put(race, p, i);
            p.Craft.Body.linearVelocity = t[i].Forward * 40f;
            // The loop stops as soon as the phase changes. The 120-frame cap turns a craft that
            // never crosses the line into a failed assert rather than an endless loop.
            for (int n = 0; n < 120 && race.Phase != RacePhase.Finished; n++) Game.Frames(1);
            Assert.Equal(RacePhase.Finished, race.Phase);
        }

        [Fact]
        public void TheTableFollowsTheStandingsRivalsAreCalledByPaceAndRaceAgainRestarts()
        {
            var race = RaceTests.Countdown(1, rivalsDrive: true, countdown: 0.1f);
            RaceTests.Go(race);
            Game.Frames(120);
            Finish(race);
            var p = race.Player;
            Assert.Contains("1ST PLACE  ·  VICTORY", RaceTests.Texts());

            Game.Input("wait 3");
            var names = race.Standings.Select(r => r.Craft.DisplayName.ToUpperInvariant()).ToArray();
            Assert.Equal("YOU", names[0]);
            // The table's text, filtered down to racer names, must list them in standings order.
            // Distinct drops names that are drawn more than once.
            Assert.Equal(names, RaceTests.Texts().Where(names.Contains).Distinct());
            Assert.Contains("RUNNING  L1/1", RaceTests.Texts());

            Game.Input("wait 16");
            // After 16 more seconds no rival has finished, and 1.2 seconds later every rival has
            // an estimated time later than the player's. The estimate therefore lands between
            // those two points.
            Assert.All(race.Racers.Skip(1), r => Assert.False(r.Finished));
            Game.Input("wait 1.2");
            Assert.All(race.Racers.Skip(1), r => Assert.True(r.Finished && r.FinishEstimated && r.FinishTime > p.FinishTime));
            Assert.All(race.Racers, r => Assert.IsType<CooldownDriver>(r.Craft.Input));
            // Standings must match the racers sorted by finish time, with the estimated times
            // included.
            Assert.Equal(race.Racers.OrderBy(r => r.FinishTime), race.Standings);
            Assert.Contains("EST", RaceTests.Texts());
            Assert.Equal(0.45f, AudioMix.Duck, 2);

            Game.Input("press Enter\nwait 0.1");
            var again = Game.Race;
            Assert.NotSame(race, again);
            Assert.Equal(RacePhase.Countdown, again.Phase);
            Assert.Equal(1, again.Laps);
            Assert.False(TitleScreen.QuickRestart);
        }

        [Fact]
        public void EscapeOrRightEnterGoBackToTheTitleOnceTheBannerIsOver()
        {
            var race = RaceTests.Countdown(1, rivalsDrive: true, countdown: 0.1f);
            foreach (var keys in new[] { "press Right\npress Enter", "press Escape" })
            {
                RaceTests.Go(race);
                Finish(race);
                // Escape and Enter pressed while the banner is still showing must be ignored.
                Game.Input("press Escape\npress Enter\nwait 3.2");
                Assert.Same(race, Game.Race);   // keys wait for the table
                Game.Input(keys + "\nwait 0.1");
                Assert.NotSame(race, Game.Race);
                race = Game.Race;
                Assert.Equal(RacePhase.Title, race.Phase);
                // The new race starts at the title, so its countdown is shortened before Enter
                // starts the next pass.
                race.CountdownLength = 0.1f;
                Game.Input("press Enter\nwait 0.5");
            }
        }
    }
}
