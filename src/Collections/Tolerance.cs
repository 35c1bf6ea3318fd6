/*
 * Shared tolerances; IsNearlyEqual treats values whose difference is at most the tolerance,
 * Epsilon by default, as equal.
 */
using System;

namespace Collections;

public static class Tolerance
{
    public const float Epsilon = 0.01f;
    public const float SmallEpsilon = 0.0001f;
    public const float DefaultSize = 12f;

    public static bool IsNearlyEqual(float value, float other, float tolerance = Epsilon)
    {
        return MathF.Abs(value - other) <= tolerance;
    }
}
