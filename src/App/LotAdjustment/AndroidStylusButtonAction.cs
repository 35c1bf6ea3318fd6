namespace App.LotAdjustment;

public enum GeoTiffModelType
{
    Unknown = 0,
    Straight = 1,
    Curved = 2,
    Closed = 3,
}

/// <summary>
/// Angular unit codes sit in the 9100 range, apart from the GeoTiffLinearUnit values in the 9000 range.
/// </summary>
public enum GeoTiffAngularUnit
{
    InvalidInput = 9101,
    InvalidState = 9102,
    NotFound = 9103,
    Timeout = 9104,
}

public enum GeoTiffLinearUnit
{
    Success = 9001,
    Warning = 9002,
    Failure = 9003,
    /// <summary>
    /// Cancelled is 9036, not the next value after Failure, so don't renumber it to 9004.
    /// </summary>
    Cancelled = 9036,
}

public enum GeoTiffTransformationKind
{
    Metric = 0,
    Imperial = 1,
    Survey = 2,
    Custom = 3,
}

public enum ParcelReportSourceType
{
    Bearing = 0,
    Azimuth = 1,
    Deflection = 2,
    Interior = 3,
    Exterior = 4,
}
