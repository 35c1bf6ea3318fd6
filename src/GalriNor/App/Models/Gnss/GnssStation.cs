/*
 * Holds one GNSS station record: identity, antenna and RINEX header details, observation times,
 * and several parallel coordinate sets (entered, known, approximate, adjusted, and the nested
 * ECEF, geographic and projected objects). Each of the ten field-backed coordinate setters routes
 * through SetCoordinate. Outside an edit scope, a changed value records its manual coordinate type
 * (geographic, projected or ECEF) in PendingManualCoordinateType, which callers read and reset
 * with ClearPendingManualCoordinateType. Programmatic writes can be wrapped in
 * BeginCoordinateEdit, whose disposable scope suppresses that tracking. Setters raise no events;
 * bound views refresh only through NotifyCoordinatePropertiesChanged.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss;

public sealed class GnssStation : INotifyPropertyChanged
{
    /// <summary>
    /// Counts the edit scopes that are open. While it is above zero, SetCoordinate stores values
    /// without touching PendingManualCoordinateType, so nested scopes keep tracking off until the
    /// last one is disposed.
    /// </summary>
    private int _coordinateEditScopeCount;
    private double? _latitude;
    private double? _longitude;
    private double? _ellipsoidHeight;
    private double? _elevation;
    private double? _ecefX;
    private double? _ecefY;
    private double? _ecefZ;
    private double? _easting;
    private double? _northing;
    private double? _orthometricHeight;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens; each new instance gets a fresh value
    /// unless deserialization overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Use { get; set; } = true;
    public string StationName { get; set; } = string.Empty;

    /// <summary>
    /// Alias over StationName with the same storage; assigning null stores an empty string instead.
    /// </summary>
    public string Name
    {
        get => StationName;
        set => StationName = value ?? string.Empty;
    }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Serializes the enum by member name rather than number; the same applies to the three enum
    /// properties below.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssStationRole Role { get; set; } = GnssStationRole.UnknownControl;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssControlType ControlType { get; set; } = GnssControlType.UserDefined;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssCoordinateSource CoordinateSource { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GnssManualCoordinateType ManualCoordinateType { get; set; }
    /// <summary>
    /// Not serialized, so a pending manual type lives only in memory. Only SetCoordinate sets it,
    /// and only ClearPendingManualCoordinateType resets it to None.
    /// </summary>
    [JsonIgnore]
    public GnssManualCoordinateType PendingManualCoordinateType { get; private set; }

    /// <summary>
    /// Any new coordinate or derived coordinate property must be added here, or bound views will
    /// not refresh it on NotifyCoordinatePropertiesChanged.
    /// </summary>
    private static readonly string[] CoordinatePropertyNames =
    [
        nameof(EcefX), nameof(EcefY), nameof(EcefZ),
        nameof(Latitude), nameof(Longitude), nameof(EllipsoidHeight), nameof(Elevation), nameof(Height),
        nameof(Northing), nameof(Easting), nameof(OrthometricHeight),
        nameof(KnownEcefX), nameof(KnownEcefY), nameof(KnownEcefZ),
        nameof(KnownLatitude), nameof(KnownLongitude), nameof(KnownEllipsoidalHeight),
        nameof(ApproxEcefX), nameof(ApproxEcefY), nameof(ApproxEcefZ),
        nameof(AdjustedLatitude), nameof(AdjustedLongitude), nameof(AdjustedEllipsoidalHeight),
        nameof(AdjustedEasting), nameof(AdjustedNorthing), nameof(AdjustedElevation),
        nameof(HeaderApproxEcefX), nameof(HeaderApproxEcefY), nameof(HeaderApproxEcefZ),
        nameof(HeaderApproxPosition), nameof(EcefCoordinate), nameof(GeographicCoordinate), nameof(ProjectedCoordinate),
        nameof(CadEasting), nameof(CadNorthing), nameof(CadElevation)
    ];

    /// <summary>
    /// Raises one event for every listed name, whether or not that value changed, so all bound
    /// coordinate fields re-read together after a batch of writes.
    /// </summary>
    public void NotifyCoordinatePropertiesChanged()
    {
        foreach (var propertyName in CoordinatePropertyNames)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void ClearPendingManualCoordinateType() => PendingManualCoordinateType = GnssManualCoordinateType.None;

    /// <summary>
    /// Increments the counter before returning the scope. Dispose the returned object, typically
    /// with using. With two scopes open the count is 2, and disposing one still leaves tracking
    /// off.
    /// </summary>
    public IDisposable BeginCoordinateEdit()
    {
        _coordinateEditScopeCount++;
        return new CoordinateEditTrackingScope(this);
    }

    /// <summary>
    /// The value is always stored. Only the recorded type depends on the scope count and on a real
    /// change. The last tracked change wins: setting Latitude and then Easting leaves Projected
    /// pending.
    /// </summary>
    private void SetCoordinate(ref double? field, double? value, GnssManualCoordinateType type)
    {
        if (_coordinateEditScopeCount == 0 && !AreEquivalent(field, value))
            PendingManualCoordinateType = type;
        field = value;
    }

    /// <summary>
    /// Two nulls compare equal, and null against a value is not equivalent. Two values use an
    /// absolute tolerance, so 10.0 and 10.0000000005 count as unchanged and record nothing.
    /// </summary>
    private static bool AreEquivalent(double? left, double? right)
    {
        if (left == right) return true;
        return left.HasValue && right.HasValue && Math.Abs(left.Value - right.Value) < 1e-9;
    }

    private sealed class CoordinateEditTrackingScope : IDisposable
    {
        private GnssStation? _station;

        public CoordinateEditTrackingScope(GnssStation station) => _station = station;

        /// <summary>
        /// Clearing _station makes a second Dispose a no-op, so one scope cannot decrement twice.
        /// Math.Max also keeps the counter from going below zero.
        /// </summary>
        public void Dispose()
        {
            if (_station is null)
                return;
            _station._coordinateEditScopeCount = Math.Max(0, _station._coordinateEditScopeCount - 1);
            _station = null;
        }
    }
    public double? Latitude { get => _latitude; set => SetCoordinate(ref _latitude, value, GnssManualCoordinateType.Geographic); }
    public double? Longitude { get => _longitude; set => SetCoordinate(ref _longitude, value, GnssManualCoordinateType.Geographic); }
    public double? EllipsoidHeight { get => _ellipsoidHeight; set => SetCoordinate(ref _ellipsoidHeight, value, GnssManualCoordinateType.Geographic); }
    public double? Elevation { get => _elevation; set => SetCoordinate(ref _elevation, value, GnssManualCoordinateType.Projected); }
    [JsonIgnore]
    public double? Height
    {
        // Ellipsoidal sources come before elevation sources. For example, with EllipsoidHeight and
        // GeographicCoordinate.EllipsoidHeight null and KnownEllipsoidalHeight 45.2, the result is
        // 45.2 even when Elevation is set.
        get => EllipsoidHeight ?? GeographicCoordinate.EllipsoidHeight ?? KnownEllipsoidalHeight ?? AdjustedEllipsoidalHeight ?? Elevation ?? OrthometricHeight ?? ProjectedCoordinate.Elevation ?? AdjustedElevation;
        // The EllipsoidHeight write is tracked as Geographic. The conditional Elevation write is
        // tracked as Projected. Outside a scope, setting Height to 12 while Elevation is null
        // fills both and leaves Projected as the pending type.
        set
        {
            EllipsoidHeight = value;
            GeographicCoordinate.EllipsoidHeight = value;
            if (!Elevation.HasValue) Elevation = value;
        }
    }
    public double? EcefX { get => _ecefX; set => SetCoordinate(ref _ecefX, value, GnssManualCoordinateType.Ecef); }
    public double? EcefY { get => _ecefY; set => SetCoordinate(ref _ecefY, value, GnssManualCoordinateType.Ecef); }
    public double? EcefZ { get => _ecefZ; set => SetCoordinate(ref _ecefZ, value, GnssManualCoordinateType.Ecef); }
    public bool IsKnown { get; set; }
    public bool IsSolved { get; set; }
    public DateTimeOffset CreatedDate { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedDate { get; set; } = DateTimeOffset.UtcNow;
    public string StationType { get; set; } = "Computed";
    [JsonIgnore]
    public GnssStationRole DisplayRole => Role == GnssStationRole.ComputedControl ? GnssStationRole.UnknownControl : Role;
    public string CoordinateStatus { get; set; } = "Needs Coordinates";
    public string WorkflowRole { get; set; } = string.Empty;
    public string? RinexObservationPath { get; set; } = string.Empty;
    public string RinexFilePath { get => RinexObservationPath; set => RinexObservationPath = value ?? string.Empty; }
    public double AntennaHeight { get; set; }
    public string AntennaHeightType { get; set; } = "Vertical";
    public string AntennaType { get; set; } = string.Empty;
    public string AntennaModel { get => AntennaType; set => AntennaType = value ?? string.Empty; }
    public string AntennaSerial { get; set; } = string.Empty;
    public string? AntennaReferencePoint { get; set; } = string.Empty;
    public bool ApplyAntennaCorrection { get; set; } = true;
    public bool IsAntennaHeightUserOverride { get; set; }
    public string? HeaderMarkerName { get; set; } = string.Empty;
    public string? HeaderAntennaType { get; set; } = string.Empty;
    public double? HeaderAntennaDeltaH { get; set; }
    public double? HeaderAntennaDeltaE { get; set; }
    public double? HeaderAntennaDeltaN { get; set; }
    public bool IsKnownControl { get; set; }
    public double? KnownLatitude { get; set; }
    public double? KnownLongitude { get; set; }
    public double? KnownEllipsoidalHeight { get; set; }
    public double? KnownEcefX { get; set; }
    public double? KnownEcefY { get; set; }
    public double? KnownEcefZ { get; set; }
    public double? ApproxEcefX { get; set; }
    public double? ApproxEcefY { get; set; }
    public double? ApproxEcefZ { get; set; }
    /// <summary>
    /// These three header properties share storage with ApproxEcefX/Y/Z, so writing either name
    /// changes both.
    /// </summary>
    public double? HeaderApproxEcefX { get => ApproxEcefX; set => ApproxEcefX = value; }
    public double? HeaderApproxEcefY { get => ApproxEcefY; set => ApproxEcefY = value; }
    public double? HeaderApproxEcefZ { get => ApproxEcefZ; set => ApproxEcefZ = value; }
    /// <summary>
    /// Empty unless all three approximate components exist. Each one is fixed to four decimals and
    /// separated by spaces, using the current culture's decimal separator.
    /// </summary>
    public string HeaderApproxPosition
        => ApproxEcefX.HasValue && ApproxEcefY.HasValue && ApproxEcefZ.HasValue
            ? $"{ApproxEcefX:F4} {ApproxEcefY:F4} {ApproxEcefZ:F4}"
            : string.Empty;
    public double? AdjustedLatitude { get; set; }
    public double? AdjustedLongitude { get; set; }
    public double? AdjustedEllipsoidalHeight { get; set; }
    public double? AdjustedEasting { get; set; }
    public double? AdjustedNorthing { get; set; }
    public double? AdjustedElevation { get; set; }
    public double? Easting { get => _easting; set => SetCoordinate(ref _easting, value, GnssManualCoordinateType.Projected); }
    public double? Northing { get => _northing; set => SetCoordinate(ref _northing, value, GnssManualCoordinateType.Projected); }
    public double? OrthometricHeight { get => _orthometricHeight; set => SetCoordinate(ref _orthometricHeight, value, GnssManualCoordinateType.Projected); }
    public GnssEcefCoordinate EcefCoordinate { get; set; } = new();
    public GnssGeographicCoordinate GeographicCoordinate { get; set; } = new();
    public GnssProjectedCoordinate ProjectedCoordinate { get; set; } = new();
    /// <summary>
    /// Prefers the nested projected coordinate, then the adjusted value, then the entered one.
    /// CadElevation falls back to OrthometricHeight, not Elevation.
    /// </summary>
    public double? CadEasting => ProjectedCoordinate.Easting ?? AdjustedEasting ?? Easting;
    public double? CadNorthing => ProjectedCoordinate.Northing ?? AdjustedNorthing ?? Northing;
    public double? CadElevation => ProjectedCoordinate.Elevation ?? AdjustedElevation ?? OrthometricHeight;
    public DateTimeOffset? ObservationStart { get; set; }
    public DateTimeOffset? ObservationEnd { get; set; }
    public double? ObservationIntervalSeconds { get; set; }
    /// <summary>
    /// FirstObs and LastObs are aliases over ObservationStart and ObservationEnd.
    /// </summary>
    public DateTimeOffset? FirstObs { get => ObservationStart; set => ObservationStart = value; }
    public DateTimeOffset? LastObs { get => ObservationEnd; set => ObservationEnd = value; }
    public double? OccupationDurationSeconds { get; set; }
    public string Source { get; set; } = "RINEX";
    public string ReceiverType { get; set; } = string.Empty;
    public string Status { get; set; } = "Unknown";
    /// <summary>
    /// True when any one of the eight sets is complete. ECEF sets need all three axes, while
    /// geographic and projected sets need only their horizontal pair, so a missing height does not
    /// count against them.
    /// </summary>
    public bool HasValidCoordinate =>
        (EcefX.HasValue && EcefY.HasValue && EcefZ.HasValue) ||
        (EcefCoordinate.X.HasValue && EcefCoordinate.Y.HasValue && EcefCoordinate.Z.HasValue) ||
        (KnownEcefX.HasValue && KnownEcefY.HasValue && KnownEcefZ.HasValue) ||
        (ApproxEcefX.HasValue && ApproxEcefY.HasValue && ApproxEcefZ.HasValue) ||
        (Latitude.HasValue && Longitude.HasValue) ||
        (GeographicCoordinate.Latitude.HasValue && GeographicCoordinate.Longitude.HasValue) ||
        (Easting.HasValue && Northing.HasValue) ||
        (ProjectedCoordinate.Easting.HasValue && ProjectedCoordinate.Northing.HasValue);
    /// <summary>
    /// A height of zero or less fails. So does a blank type, or one equal to the Unknown member
    /// name compared case-insensitively.
    /// </summary>
    public bool HasValidAntennaHeight => AntennaHeight > 0 && !string.IsNullOrWhiteSpace(AntennaHeightType) && !AntennaHeightType.Equals(GnssAntennaHeightType.Unknown.ToString(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Needs the IsKnownControl flag (not IsKnown), a valid coordinate from any source, and a
    /// CoordinateSource among the six listed; the or-pattern applies only to CoordinateSource.
    /// </summary>
    public bool HasReliableKnownCoordinate => IsKnownControl && HasValidCoordinate && CoordinateSource is GnssCoordinateSource.ManualWgs84 or GnssCoordinateSource.ManualEcef or GnssCoordinateSource.ManualProjected or GnssCoordinateSource.RinexHeader or GnssCoordinateSource.External or GnssCoordinateSource.RinexFallback;

    public string? SetupWarning { get; set; } = string.Empty;
}
