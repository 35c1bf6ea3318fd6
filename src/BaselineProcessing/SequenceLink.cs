namespace BaselineProcessing;

/// <summary>
/// Mutable link between two string endpoints, with an optional sequence number and type.
/// </summary>
public sealed class SequenceLink
{
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public int? Sequence { get; set; }
    public string Type { get; set; } = string.Empty;
}
