namespace TiePoints;

/// <summary>
/// What lies beyond one boundary course: the adjoining parcel's label and type, the entity it
/// was read from, and why it was chosen (or why nothing was found).
/// </summary>
public sealed record BoundaryAdjoiningCallout(
    string Label,
    string AdjoiningType,
    string SourceLayer,
    string SourceEntityHandle,
    string Reason)
{
    /// <summary>
    /// A callout with nothing found, carrying only the reason.
    /// </summary>
    public static BoundaryAdjoiningCallout From(string reason)
        => new(string.Empty, string.Empty, string.Empty, string.Empty, reason);

    public static BoundaryAdjoiningCallout From(string label, string adjoiningType, string sourceLayer, string sourceEntityHandle, string reason)
        => new(label, adjoiningType, sourceLayer, sourceEntityHandle, reason);
}
