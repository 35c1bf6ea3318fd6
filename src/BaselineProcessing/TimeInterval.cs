/*
 * Pairs a start and end offset with an optional interval in seconds.
 */
namespace BaselineProcessing;

public readonly record struct TimeInterval(
    DateTimeOffset Start,
    DateTimeOffset End,
    double? IntervalSeconds);
