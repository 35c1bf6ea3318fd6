/*
 * Holds the settings and resulting geometry for placing one orthophoto image, and flattens them
 * into a keyed dictionary for project data. Callers fill the mutable properties in any order. The
 * class does no validation or calculation, so flags such as HasValidCoordinates and Status mean
 * only what the caller set. ToDictionary reads the values current at call time, so it belongs
 * after all properties are filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalriNor.App.Models.Survey;

public sealed class OrthophotoPlacementRecord
{
    public string SourceFilePath { get; set; } = string.Empty;
    public string SourceFileName { get; set; } = string.Empty;
    public string DatumKey { get; set; } = string.Empty;
    public string DatumDisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the layer name ORTHO when the caller never assigns one.
    /// </summary>
    public string TargetLayer { get; set; } = "ORTHO";
    public double NorthRotationDegrees { get; set; }
    public double TransparencyPercent { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public bool AutoZoom { get; set; }
    public bool UseMetadata { get; set; }
    public bool HasValidCoordinates { get; set; }
    /// <summary>
    /// Nullable values stay null when unknown and are written to the dictionary as null, so readers
    /// can tell a missing value from zero.
    /// </summary>
    public double? MetadataLatitude { get; set; }
    public double? MetadataLongitude { get; set; }
    public string CaptureDate { get; set; } = string.Empty;
    public double? PixelSizeMeters { get; set; }
    public int WidthPixels { get; set; }
    public int HeightPixels { get; set; }
    public double? OverrideLatitude { get; set; }
    public double? OverrideLongitude { get; set; }
    public double? PrsLatitude { get; set; }
    public double? PrsLongitude { get; set; }
    public double? GridNorthing { get; set; }
    public double? GridEasting { get; set; }
    /// <summary>
    /// These are non-nullable and default to zero, so an unfilled record still serializes a
    /// placement at the origin with zero-length edge vectors.
    /// </summary>
    public double InsertionNorthing { get; set; }
    public double InsertionEasting { get; set; }
    public double WidthVectorX { get; set; }
    public double WidthVectorY { get; set; }
    public double HeightVectorX { get; set; }
    public double HeightVectorY { get; set; }
    public double WidthMeters { get; set; }
    public double HeightMeters { get; set; }
    public string CoordinateSystem { get; set; } = string.Empty;
    public string ProjectionName { get; set; } = string.Empty;
    /// <summary>
    /// Stays null when no code is known rather than using a sentinel number.
    /// </summary>
    public int? EpsgCode { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Stamped once at construction with the current UTC time in the round-trip "O" format and
    /// invariant culture; later ToDictionary calls reuse this value unless it is reassigned.
    /// </summary>
    public string PreparedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a new dictionary on every call with one entry per property, keyed by the
    /// AppStrings.Project constants; edits to the returned dictionary do not flow back into the
    /// record.
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        // Keys compare case-insensitively, and the indexer initializer sets rather than adds, so
        // two key constants differing only in case would keep just the later value instead of
        // throwing.
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            [AppStrings.Project.OrthoSourcePath] = SourceFilePath,
            [AppStrings.Project.OrthoSourceFileName] = SourceFileName,
            [AppStrings.Project.OrthoDatumKey] = DatumKey,
            [AppStrings.Project.OrthoDatumDisplayName] = DatumDisplayName,
            [AppStrings.Project.OrthoTargetLayer] = TargetLayer,
            [AppStrings.Project.OrthoNorthRotation] = NorthRotationDegrees,
            [AppStrings.Project.OrthoTransparency] = TransparencyPercent,
            [AppStrings.Project.OrthoOffsetX] = OffsetX,
            [AppStrings.Project.OrthoOffsetY] = OffsetY,
            [AppStrings.Project.OrthoAutoZoom] = AutoZoom,
            [AppStrings.Project.OrthoUseMetadata] = UseMetadata,
            [AppStrings.Project.OrthoHasValidCoordinates] = HasValidCoordinates,
            [AppStrings.Project.OrthoMetadataLatitude] = MetadataLatitude,
            [AppStrings.Project.OrthoMetadataLongitude] = MetadataLongitude,
            [AppStrings.Project.OrthoCaptureDate] = CaptureDate,
            [AppStrings.Project.OrthoPixelSizeMeters] = PixelSizeMeters,
            [AppStrings.Project.OrthoWidthPixels] = WidthPixels,
            [AppStrings.Project.OrthoHeightPixels] = HeightPixels,
            [AppStrings.Project.OrthoOverrideLatitude] = OverrideLatitude,
            [AppStrings.Project.OrthoOverrideLongitude] = OverrideLongitude,
            [AppStrings.Project.OrthoPrsLatitude] = PrsLatitude,
            [AppStrings.Project.OrthoPrsLongitude] = PrsLongitude,
            [AppStrings.Project.OrthoGridNorthing] = GridNorthing,
            [AppStrings.Project.OrthoGridEasting] = GridEasting,
            [AppStrings.Project.OrthoInsertionNorthing] = InsertionNorthing,
            [AppStrings.Project.OrthoInsertionEasting] = InsertionEasting,
            [AppStrings.Project.OrthoWidthVectorX] = WidthVectorX,
            [AppStrings.Project.OrthoWidthVectorY] = WidthVectorY,
            [AppStrings.Project.OrthoHeightVectorX] = HeightVectorX,
            [AppStrings.Project.OrthoHeightVectorY] = HeightVectorY,
            [AppStrings.Project.OrthoWidthMeters] = WidthMeters,
            [AppStrings.Project.OrthoHeightMeters] = HeightMeters,
            [AppStrings.Project.OrthoCoordinateSystem] = CoordinateSystem,
            [AppStrings.Project.OrthoProjectionName] = ProjectionName,
            [AppStrings.Project.OrthoEpsgCode] = EpsgCode,
            [AppStrings.Project.OrthoStatus] = Status,
            [AppStrings.Project.OrthoPreparedAt] = PreparedAt
        };
    }
}
