namespace NeonRain
{
    public enum TrackZone { Avenue, Alley, Skyway }
    public enum RacePhase { Title, Countdown, Racing, Finished }
}
