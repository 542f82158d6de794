/*
 * Checks that the title screen's keys and a mouse click start a countdown with the chosen lap
 * count, and that controls unlock once racing begins.
 */
using UnityEngine;
using Xunit;

namespace NeonRain.Tests
{
    public class TitleTests
    {
        [Fact]
        public void KeysPickTheLapsAndStartTheRace()
        {
            var race = Game.Start();
            TitleScreen.SetLaps(3);
            // With laps preset to 3, this key sequence must end in a countdown with 5 laps.
            Game.Input("wait 1\npress Down\npress Enter\npress Up\npress Enter\nwait 1");
            Assert.Equal(RacePhase.Countdown, race.Phase);
            Assert.Equal(5, race.Laps);
            Assert.True(race.Player.Craft.ControlsLocked);
            Game.Frames(200);
            Assert.Equal(RacePhase.Racing, race.Phase);
            Assert.False(race.Player.Craft.ControlsLocked);
        }

        [Fact]
        public void AClickOnStartRaceStartsIt()
        {
            var race = Game.Start();
            TitleScreen.SetLaps(1);
            // The click point is where the START RACE item is expected to be drawn.
            Game.Input("wait 1\nclick 300 462\nwait 1");
            Assert.Equal(RacePhase.Countdown, race.Phase);
            Assert.Equal(1, race.Laps);
        }
    }
}
