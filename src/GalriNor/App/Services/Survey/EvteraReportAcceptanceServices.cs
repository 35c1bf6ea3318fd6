/*
 * Holds parcel data read from survey report files. Each parcel keeps its corners and segments,
 * plus lookup tables built once when the record is created. Report files group their parcels with
 * any warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.LotAdjustment;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Services.Survey
{
    public sealed record ReportParcelData(
        string FilePath,
        ParcelReportSourceType SourceType,
        string? LotNo,
        string? Claimant,
        double? Area,
        IReadOnlyList<ReportCornerData> Corners,
        IReadOnlyList<ReportSegmentData> Segments)
    {
        /// <summary>
        /// Built from Corners at construction, with case-insensitive corner numbers. Corners "a1"
        /// and "A1" collide, and ToDictionary throws on the duplicate.
        /// </summary>
        public IReadOnlyDictionary<string, ReportCornerData> CornersByNumber { get; } =
            Corners.ToDictionary(x => x.CornerNo, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Key is "From-&gt;To", so a segment from 3 to 4 is "3-&gt;4", distinct from "4-&gt;3". A
        /// duplicate direction throws at construction.
        /// </summary>
        public IReadOnlyDictionary<string, ReportSegmentData> SegmentsByKey { get; } =
            Segments.ToDictionary(x => $"{x.FromCorner}->{x.ToCorner}", StringComparer.OrdinalIgnoreCase);
    }

    public sealed record ReportCornerData(string CornerNo, double Northing, double Easting);
}

namespace App.LotAdjustment
{
    public sealed record ReportSourceFile(
        string FilePath,
        ParcelReportSourceType SourceType,
        IReadOnlyList<ReportParcelData> Parcels,
        IReadOnlyList<string> Warnings);
}
