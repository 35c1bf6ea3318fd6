/*
 * Immutable record of one field's LdcValue against ComparedValue for a lot, with their difference.
 */
#nullable disable

namespace App.LotAdjustment;

public sealed record ComparisonRow(
    string FilePath,
    ParcelReportSourceType SourceType,
    string LotNo,
    string SegmentOrCorner,
    string FieldName,
    string LdcValue,
    string ComparedValue,
    string Difference);
