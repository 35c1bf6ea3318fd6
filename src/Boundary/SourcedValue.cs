namespace Boundary;

/// <summary>
/// A value together with the source it was taken from; immutable.
/// </summary>
/// <param name="Value">The value.</param>
/// <param name="Source">Where the value came from.</param>
public sealed record class SourcedValue(string Value, string Source);
