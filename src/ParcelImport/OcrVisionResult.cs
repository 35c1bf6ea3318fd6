namespace ParcelImport;

/// <summary>
/// Text read from a scanned document: the full text and, where the OCR route gives them, the
/// words with their boxes.
/// </summary>
public sealed record OcrVisionResult(string Text, IReadOnlyList<OcrVisionWord> Words);

/// <summary>
/// One recognised word and its box; Top is above Bottom in page units.
/// </summary>
public sealed record OcrVisionWord(string Text, double Left, double Top, double Right, double Bottom)
{
    public double Width => Right - Left;

    public double Height => Bottom - Top;

    public double CenterX => (Left + Right) / 2.0;

    public double CenterY => (Top + Bottom) / 2.0;
}
