/*
 * Tests suspending a race to a save file and resuming it, the rejection of saves that cannot be
 * used, the one-line summary of a save, and the pause menu's other entries. Each test starts from
 * Game.Start and drives the menus through Game.Input scripts. Shown joins the text of every GUI
 * run into one pipe-separated string so that asserts can look for labels. SavePath is the file the
 * tests overwrite or block directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NeonRain.Tests
{
    public class SaveTests
    {
        static string SavePath => Path.Combine(Application.persistentDataPath, "suspended_race.json");
        /// <summary>
        /// Runs are joined with '|' in layer and command order. So "CONTINUE RACE|" means that
        /// label is a whole run that ends at a run boundary.
        /// </summary>
        static string Shown => string.Join("|", GuiDriver.Layers.SelectMany(l => l.Commands).Where(c => c.Runs != null).SelectMany(c => c.Runs).Select(r => r.Text));

        [Fact]
        public void SaveAndQuitThenContinueResumesTheRace()
        {
            var race = Game.Start();
            TitleScreen.SetLaps(3);
            // Holding Up for three seconds builds speed before Escape pauses. The assert then
            // expects pause to stop both time scale and audio.
            Game.Input("wait 0.1\npress Enter\nwait 4\ndown Up\nwait 3\nup Up\npress Escape");
            Assert.Equal((true, 0f, true), (PauseMenu.Paused, Time.timeScale, AudioListener.pause));
            // Lap, progress and boost are captured per racer and compared by index after the
            // resume, so the racer order must survive the save.
            var before = race.Racers.Select(r => (r.Lap, r.Progress, r.Craft.BoostEnergy)).ToList();
            float time = race.RaceTime, speed = race.Player.Craft.Body.linearVelocity.magnitude;
            Assert.True(speed > 20f);

            // Three Downs then Enter picks the pause entry that saves and quits to the title.
            Game.Input("wait 0.1\npress Down\npress Down\npress Down\npress Enter\nwait 0.1");
            Assert.True(SaveGame.Exists);
            var title = Game.Race;
            Assert.NotSame(race, title);
            Assert.Equal((RacePhase.Title, false, 1f, false), (title.Phase, PauseMenu.Paused, Time.timeScale, AudioListener.pause));
            Assert.StartsWith("CONTINUE RACE|", Shown.Substring(Shown.IndexOf("CONTINUE RACE")));
            Assert.Contains("NEW RACE", Shown);

            Game.Input("press Down\npress Down\npress Right\npress Up\npress Up\npress Enter\nwait 0.4");   // LAPS 5, then CONTINUE
            // The lap count stays 3: the saved race keeps its own laps, not the 5 just picked on
            // the title.
            Assert.Equal((RacePhase.Countdown, 3), (title.Phase, title.Laps));
            // Continuing the race consumes the save file.
            Assert.False(SaveGame.Exists);
            Assert.Equal(time, title.RaceTime);
            for (int i = 0; i < before.Count; i++)
            {
                var r = title.Racers[i];
                Assert.Equal(before[i].Lap, r.Lap);
                // Race time must match exactly, but progress may drift by up to 1.5 and boost by
                // up to 0.02 after the round trip.
                Assert.Equal(before[i].Progress, r.Progress, 1.5f);
                Assert.Equal(before[i].BoostEnergy, r.Craft.BoostEnergy, 0.02f);
            }
            for (int i = 0; i < 300 && title.Phase == RacePhase.Countdown; i++) Engine.Frame();
            Assert.Equal(RacePhase.Racing, title.Phase);
            // The player's speed is restored within 0.5, so velocity is carried through the save
            // as well as position.
            Assert.Equal(speed, title.Player.Craft.Body.linearVelocity.magnitude, 0.5f);
            Game.Input("press Escape\nwait 0.1\npress Down\npress Enter\nwait 0.1");   // RESTART RACE
            Assert.Equal((RacePhase.Countdown, 3), (Game.Race.Phase, Game.Race.Laps));
        }

        [Fact]
        public void PeekRefusesForeignAndBrokenSavesAndTheTitleThenOffersNoContinue()
        {
            Game.Start();
            var s = new RaceSnapshot { CitySeed = 2077, Laps = 3, Racers = { new RacerSnapshot() } };
            SaveGame.Save(s);
            Assert.NotNull(SaveGame.Peek(2077));
            // A save is refused when the city seed differs from the one asked for.
            Assert.Null(SaveGame.Peek(2078));
            s.Version = 2;
            string otherVersion = JsonUtility.ToJson(s);
            s.Version = 1;
            s.Racers.Clear();
            // Three bad texts follow: a different version, no racers, and truncated JSON. Peek
            // must return null for each.
            foreach (var text in new[] { otherVersion, JsonUtility.ToJson(s), "{ \"Version\": 1, \"CitySeed\": 2077, \"Racers\": [" })
            {
                File.WriteAllText(SavePath, text);
                Assert.Null(SaveGame.Peek(2077));
            }
            // keepFiles leaves the last broken save on disk. The title must then offer START RACE
            // and no CONTINUE.
            Game.Start(keepFiles: true);
            Game.Frames(1);
            Assert.Contains("START RACE", Shown);
            Assert.DoesNotContain("CONTINUE", Shown);
        }

        [Fact]
        public void DescribeGivesLapPlaceTimeAndWhenWithTheLapClamped()
        {
            var culture = CultureInfo.CurrentCulture;
            // Invariant culture fixes the month names and AM/PM in the expected text. The finally
            // block restores the caller's culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var s = new RaceSnapshot { Laps = 3, PlayerLap = 0, PlayerPosition = 2, RaceTime = 84.377f, SavedAt = "2024-09-06T14:14:00" };
                // PlayerLap 0 is shown as LAP 1/3, and PlayerLap 7 is clamped to LAP 3/3. The time
                // 84.377 s is shown as 01:24.377.
                Assert.Equal("LAP 1/3   ·   P2   ·   01:24.377   ·   Sep 6, 2:14 PM", SaveGame.Describe(s));
                s.PlayerLap = 7;
                // A save made today shows only the clock time. Today plus 9.5 hours gives 9:30 AM.
                s.SavedAt = DateTime.Today.AddHours(9.5).ToString("s");
                Assert.Equal("LAP 3/3   ·   P2   ·   01:24.377   ·   9:30 AM", SaveGame.Describe(s));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void PauseMenuItemsFocusLossAndAFailedSave()
        {
            var race = Game.Start();
            TitleScreen.SetLaps(1);
            Game.Input("wait 0.1\npress Enter\nwait 0.5\npress Escape\nwait 0.5");
            Assert.Equal((RacePhase.Countdown, true), (race.Phase, PauseMenu.Paused));
            float left = race.CountdownRemaining;
            Game.Input("wait 0.5");
            // The countdown does not advance while paused.
            Assert.Equal(left, race.CountdownRemaining);
            Game.Input("press Enter\nwait 3.5");   // RESUME
            Assert.Equal((RacePhase.Racing, false, 1f, false), (race.Phase, PauseMenu.Paused, Time.timeScale, AudioListener.pause));

            // Losing window focus pauses the game the same way Escape does.
            Game.Input("focus off\nwait 0.2");
            Assert.Equal((true, 0f, true), (PauseMenu.Paused, Time.timeScale, AudioListener.pause));
            float time = race.RaceTime;
            Directory.CreateDirectory(SavePath);   // a folder where the save file goes
            Game.Input("press Down\npress Down\npress Down\npress Enter\nwait 0.5");
            Assert.Contains("SAVE FAILED", Shown);
            // A failed save leaves the game paused, with the race time and the race itself
            // unchanged.
            Assert.Equal((true, 0f, time), (PauseMenu.Paused, Time.timeScale, race.RaceTime));
            Assert.Same(race, Game.Race);

            Game.Input("press Up\npress Up\npress Enter\nwait 0.1");   // RESTART RACE
            var again = Game.Race;
            Assert.NotSame(race, again);
            Assert.Equal((RacePhase.Countdown, 1, 0f, false), (again.Phase, again.Laps, again.RaceTime, PauseMenu.Paused));
            // A remaining countdown above 3 means the restart began a full countdown again.
            Assert.True(again.CountdownRemaining > 3f);

            Game.Input("press Escape\nwait 0.1\npress Down\npress Down\npress Down\npress Down\npress Enter\nwait 0.1");   // QUIT TO TITLE
            Assert.Equal((RacePhase.Title, false, 1f), (Game.Race.Phase, PauseMenu.Paused, Time.timeScale));

            Game.Input("press Enter\nwait 0.5\npress Escape\nwait 0.1");
            int frame = Time.frameCount;
            Game.Input("press Up\npress Enter\nwait 1");   // QUIT GAME ends the run: the wait never comes
            // The frame count moves on by only two after QUIT GAME, so the rest of the script
            // never runs.
            Assert.Equal((frame + 2, false), (Time.frameCount, PauseMenu.Paused));
        }
    }
}
