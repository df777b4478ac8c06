/*
 * Bit flags for rider states; each value has its own bit, so states combine.
 */
using System;

namespace UllrSkiAndSnowboard.Physics;

[Flags]
public enum RideSyncFlags : int
{
    None = 0,
    Airborne = 1 << 0,
    Tucking = 1 << 1,
    Braking = 1 << 2,
    Grabbing = 1 << 3,
    WipedOut = 1 << 4,
    Poling = 1 << 5,
    OnRopeTow = 1 << 6,
}
