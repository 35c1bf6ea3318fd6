/*
 * Holds a serializable description of a user-defined coordinate system. It keeps identity and
 * labels, plus nested groups for projection, local grid, vertical, datum-transform and
 * control-point data. The classes carry no behaviour and only hold values with defaults. A newly
 * constructed definition already has non-null nested groups, scale factors of 1 and UTC
 * timestamps. System.Text.Json attributes control how the transform type and unmapped properties
 * are read and written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss;

/// <summary>
/// User-defined local or custom coordinate system definition.
/// </summary>
public sealed class CustomCoordinateSystemDefinition
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string BaseCrsId { get; set; } = string.Empty;

    public string? BaseEpsgCode { get; set; } = string.Empty;

    public string Datum { get; set; } = string.Empty;

    public string Projection { get; set; } = string.Empty;

    public string Zone { get; set; } = string.Empty;

    public bool IsUserDefined { get; set; } = true;

    /// <summary>
    /// Both timestamps are read from the clock when the object is constructed; on deserialization,
    /// any values present in the JSON replace them.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Each nested group starts as an empty instance, so a new definition's members can be read
    /// without a null check.
    /// </summary>
    public CustomProjectionParameters ProjectionParameters { get; set; } = new();

    public CustomLocalGridParameters LocalGrid { get; set; } = new();

    public CustomVerticalParameters Vertical { get; set; } = new();

    public CustomDatumTransformParameters DatumTransform { get; set; } = new();

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<CustomCoordinateCalibrationPoint> ControlPointCalibration { get; set; } = new();

    public bool IsValid { get; set; } = true;

    public string? WarningMessage { get; set; } = string.Empty;

    /// <summary>
    /// JSON properties with no matching member are collected here on read and written back on
    /// write, so unrecognised data survives a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object?>? ExtensionData { get; set; }
}

/// <summary>
/// User-defined projection parameters.
/// </summary>
public sealed class CustomProjectionParameters
{
    public double FalseEasting { get; set; }

    public double FalseNorthing { get; set; }

    public double CentralMeridian { get; set; }

    public double LatitudeOfOrigin { get; set; }

    /// <summary>
    /// Defaults to 1, the neutral scale, instead of the 0 a double would otherwise get.
    /// </summary>
    public double ScaleFactor { get; set; } = 1d;

    public string Unit { get; set; } = "metre";
}

/// <summary>
/// Local grid calibration parameters.
/// </summary>
public sealed class CustomLocalGridParameters
{
    public string OriginStationName { get; set; } = string.Empty;

    public double OriginEasting { get; set; }

    public double OriginNorthing { get; set; }

    public double RotationAngleDegrees { get; set; }

    public double ScaleFactor { get; set; } = 1d;

    public double TranslationEasting { get; set; }

    public double TranslationNorthing { get; set; }
}

/// <summary>
/// Vertical calculation parameters.
/// </summary>
public sealed class CustomVerticalParameters
{
    public double ElevationOffset { get; set; }

    public string GeoidModelName { get; set; } = string.Empty;

    public bool UseGeoidCorrection { get; set; }
}

/// <summary>
/// Datum/helmert transform parameters.
/// </summary>
public sealed class CustomDatumTransformParameters
{
    /// <summary>
    /// Serialized as the enum member's name rather than its numeric value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CustomCoordinateTransformType TransformType { get; set; }

    public double Dx { get; set; }

    public double Dy { get; set; }

    public double Dz { get; set; }

    public double Rx { get; set; }

    public double Ry { get; set; }

    public double Rz { get; set; }

    public double ScalePpm { get; set; }
}

public sealed class CustomCoordinateCalibrationPoint
{
    public double GnssEasting { get; set; }

    public double GnssNorthing { get; set; }

    public double LocalEasting { get; set; }

    public double LocalNorthing { get; set; }

    public double ResidualEasting { get; set; }

    public double ResidualNorthing { get; set; }
}
