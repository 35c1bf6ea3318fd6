using GalriNor.App.CAD.Entities;

namespace App.Validation;

/// <summary>
/// A drawing value used by the DLSD XML export and where it was read from.
/// </summary>
public sealed record XmlMetadataValue(string Value, string Source);

/// <summary>
/// What the DLSD XML export will use for a drawing: whether corrections are available, the
/// values behind that and the number of polylines on each survey layer.
/// </summary>
public sealed record CadXmlExportMetadata(
    bool LdcAvailable,
    XmlMetadataValue LdcAvailability,
    XmlMetadataValue LineCount,
    XmlMetadataValue CorrectionRequest,
    XmlMetadataValue ReferenceValue,
    int ResultantLotCount,
    int RoadLotCount,
    int AlleyCount,
    int TempLineCount)
{
    /// <summary>
    /// One command-line message per value, naming where it came from, then the layer counts.
    /// </summary>
    public IEnumerable<string> EnumerateMessages()
    {
        yield return $"{nameof(LdcAvailable)}: {LdcAvailable} ({LdcAvailability.Value}, {LdcAvailability.Source})";
        yield return $"{nameof(LineCount)}: {LineCount.Value} ({LineCount.Source})";
        yield return $"{nameof(CorrectionRequest)}: {CorrectionRequest.Value} ({CorrectionRequest.Source})";
        yield return $"{nameof(ReferenceValue)}: {ReferenceValue.Value} ({ReferenceValue.Source})";
        yield return $"{nameof(ResultantLotCount)} {ResultantLotCount}, {nameof(RoadLotCount)} {RoadLotCount}, {nameof(AlleyCount)} {AlleyCount}, {nameof(TempLineCount)} {TempLineCount}";
    }
}

/// <summary>
/// One side of a lot as the DLSD XML writes it: its ends, the corner numbers at each end and the
/// segment index used to look up its correction.
/// </summary>
internal sealed record DlsdCornerSegment(ScPoint Start, ScPoint End, int FromCorner, int ToCorner, int CorrectionSegmentIndex);
