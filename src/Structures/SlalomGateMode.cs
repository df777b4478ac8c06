/*
 * Names a slalom gate's role; Start is zero, so an unset value defaults to it.
 */
namespace UllrSkiAndSnowboard.Structures;

public enum SlalomGateMode : int
{
    Start = 0,
    Checkpoint = 1,
    Finish = 2,
}
