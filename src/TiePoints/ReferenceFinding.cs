/*
 * Immutable record of one reference finding, with factories for a full finding or a reason-only
 * one whose other fields are empty strings.
 */
namespace TiePoints
{
    internal sealed record ReferenceFinding(
        string Label,
        string AdjoiningType,
        string SourceLayer,
        string SourceEntityHandle,
        string Reason)
{
    /// <summary>
    /// False for null, empty or whitespace-only labels, so every finding from CreateWithReason
    /// reports no label.
    /// </summary>
    public bool HasLabel => !string.IsNullOrWhiteSpace(Label);

    public static ReferenceFinding Create(
        string label,
        string adjoiningType,
        string sourceLayer,
        string sourceEntityHandle,
        string reason)
        => new(label, adjoiningType, sourceLayer, sourceEntityHandle, reason);

    /// <summary>A finding with no label, carrying only its reason.</summary>
    public static ReferenceFinding CreateWithReason(string reason)
        => new(string.Empty, string.Empty, string.Empty, string.Empty, reason);
}
}
