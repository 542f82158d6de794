/*
 * Lists the kinds of track zone and the phases of a race.
 */
namespace NeonRain
{
    public enum TrackZone { Avenue, Alley, Skyway, Slum }
    public enum RacePhase { Title, Countdown, Racing, Finished }
}
