/*
 * Lists the pilot actions that can be bound to an input.
 */
namespace NeonRain
{
    public enum BindAction { Thrust, Brake, SteerLeft, SteerRight, AirbrakeLeft, AirbrakeRight, Boost, Respawn }
}
