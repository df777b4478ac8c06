/*
 * Lists the kinds of ride gear; None is zero, so an unset value defaults to it.
 */
namespace UllrSkiAndSnowboard.Physics;

public enum RideGearType : int
{
    None = 0,
    Skis = 1,
    Snowboard = 2,
}
