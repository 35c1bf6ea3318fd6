namespace Workflows;

/// <summary>
/// A named paper size in portrait orientation; landscape is applied by the caller.
/// </summary>
public sealed record PaperSize(string Name, double WidthMillimeters, double HeightMillimeters);

/// <summary>
/// The paper sizes the plot dialog offers and the plotters resolve by name. Names match
/// case-insensitively; an unknown or blank name resolves to Letter.
/// </summary>
public sealed class PaperSizeCatalog
{
    private static readonly PaperSize[] PaperSizes =
    [
        new("Letter", 215.9, 279.4),
        new("Legal", 215.9, 355.6),
        new("Tabloid", 279.4, 431.8),
        new("A4", 210.0, 297.0),
        new("A3", 297.0, 420.0),
        new("A2", 420.0, 594.0),
        new("A1", 594.0, 841.0),
        new("A0", 841.0, 1189.0),
    ];

    public IReadOnlyList<PaperSize> GetPaperSizes() => PaperSizes;

    public PaperSize GetPaperSize(string? name)
    {
        string key = name?.Trim() ?? string.Empty;
        return PaperSizes.FirstOrDefault(paper => paper.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? PaperSizes[0];
    }

    public PaperSize Resolve(string? name) => GetPaperSize(name);
}
