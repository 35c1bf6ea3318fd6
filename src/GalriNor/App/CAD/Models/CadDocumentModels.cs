/*
 * Data models for a CAD drawing and the JSON sidecar stored beside it, plus a grip-point type used
 * to hit-test edit handles on screen. Most types are mutable classes whose backing fields carry
 * defaults, so a freshly constructed instance is already fully populated without extra setup. The
 * sidecar document bundles drawing settings, viewport, grid, snap, layers, free-form metadata and
 * a dictionary-style data store. Members marked JsonIgnore are computed or shared and are left out
 * when the sidecar is serialized. CadGripPoint projects a world point through a caller-supplied
 * transform, builds a square handle around it and tests screen clicks against that square.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using Collections;
namespace GalriNor.App.CAD.Models;

/// <summary>
/// Text and styling of one attribute attached to a block insert; every property is backed by a
/// field, and each field except the text width starts with a default, so a new instance is ready to
/// draw.
/// </summary>
public sealed class CadBlockAttributeReferenceDocument
{
    public string Tag
    {
        get => _tag;
        set => _tag = value;
    }

    public string Value
    {
        get => _value;
        set => _value = value;
    }

    public ScPoint Position { get; set; }

    public float Height { get; set; } = 2.5f;

    /// <summary>Attribute text rotation in degrees.</summary>
    public float RotationDegrees { get; set; }

    public string Layer
    {
        get => _layer;
        set => _layer = value;
    }

    public string Color
    {
        get => _color;
        set => _color = value;
    }

    public string LineType
    {
        get => _lineType;
        set => _lineType = value;
    }

    /// <summary>Attribute reference line weight, or -1 for ByLayer.</summary>
    public float LineWeight
    {
        get => _lineWeight;
        set => _lineWeight = value;
    }

    public string StyleName
    {
        get => _styleName;
        set => _styleName = value;
    }

    public string FontName
    {
        get => _fontName;
        set => _fontName = value;
    }

    public string FontStyle
    {
        get => _fontStyle;
        set => _fontStyle = value;
    }

    public float WidthFactor
    {
        get => _widthFactor;
        set => _widthFactor = value;
    }

    public double? TextWidth
    {
        get => _textWidth;
        set => _textWidth = value;
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => _isVisible = value;
    }

    /// <summary>Horizontal justification. Default Left.</summary>
    public string HorizontalJustification
    {
        get => _horizontalJustification;
        set => _horizontalJustification = value;
    }

    public string VerticalJustification
    {
        get => _verticalJustification;
        set => _verticalJustification = value;
    }

    /// <summary>Attachment point. Default matches justification.</summary>
    public string AttachmentPoint
    {
        get => _attachmentPoint;
        set => _attachmentPoint = value;
    }

    public bool IsUpsideDown
    {
        get => _isUpsideDown;
        set => _isUpsideDown = value;
    }

    public bool IsBackwards
    {
        get => _isBackwards;
        set => _isBackwards = value;
    }

    private string _tag = string.Empty;
    private string _value = string.Empty;
    /// <summary>
    /// Layer and color defaults come from the localization string table, the same calls the sidecar
    /// drawing settings use, so new attributes start on the same layer and color as a new drawing.
    /// </summary>
    private string _layer = global::Localization.StringTable.n();
    private string _color = global::Localization.StringTable.bHx();
    private string _lineType = ScLineType.Continuous;
    /// <summary>
    /// Starts at -1, the ByLayer value described on the LineWeight property.
    /// </summary>
    private float _lineWeight = -1f;
    private string _styleName = "Standard";
    private string _fontName = "Arial";
    private string _fontStyle = "Regular";
    private float _widthFactor = 1f;
    /// <summary>
    /// Left null by default; nothing here assigns a width, so callers must handle the missing
    /// value.
    /// </summary>
    private double? _textWidth;
    private bool _isVisible = true;
    /// <summary>
    /// These defaults pair Left horizontal justification with a Left attachment point, consistent
    /// with the note that the attachment point follows justification.
    /// </summary>
    private string _horizontalJustification = "Left";
    private string _verticalJustification = "Alignment";
    private string _attachmentPoint = "Left";
    private bool _isUpsideDown;
    private bool _isBackwards;
}

/// <summary>
/// Unit and precision settings for a drawing; the setters store values as given, and
/// ClampPrecisions enforces the 0-8 range afterwards.
/// </summary>
public sealed class CadDrawingUnitsSettings
{
    public CadLengthType LengthType
    {
        get => _lengthType;
        set => _lengthType = value;
    }

    /// <summary>Length rendering precision 0-8 decimal digits.</summary>
    public int LengthPrecision
    {
        get => _lengthPrecision;
        set => _lengthPrecision = value;
    }

    /// <summary>Angle units system.</summary>
    public CadAngleType AngleType
    {
        get => _angleType;
        set => _angleType = value;
    }

    /// <summary>Angle rendering precision 0-8 decimal digits.</summary>
    public int AnglePrecision
    {
        get => _anglePrecision;
        set => _anglePrecision = value;
    }

    /// <summary>Clockwise angles mode.</summary>
    public bool ClockwiseAngles
    {
        get => _clockwiseAngles;
        set => _clockwiseAngles = value;
    }

    public CadInsertionScale InsertionScale
    {
        get => _insertionScale;
        set => _insertionScale = value;
    }

    public CadLightingUnits LightingUnits
    {
        get => _lightingUnits;
        set => _lightingUnits = value;
    }

    /// <summary>
    /// Copies all seven settings into a new instance; every field is an enum, int or bool, so
    /// changing the copy leaves the original untouched.
    /// </summary>
    public CadDrawingUnitsSettings Clone()
    {
        return new CadDrawingUnitsSettings
        {
            LengthType = LengthType,
            LengthPrecision = LengthPrecision,
            AngleType = AngleType,
            AnglePrecision = AnglePrecision,
            ClockwiseAngles = ClockwiseAngles,
            InsertionScale = InsertionScale,
            LightingUnits = LightingUnits,
        };
    }

    /// <summary>
    /// Call after loading or editing, because the setters accept any int; for example a length
    /// precision of 12 becomes 8 and an angle precision of -1 becomes 0.
    /// </summary>
    public void ClampPrecisions()
    {
        LengthPrecision = Math.Clamp(LengthPrecision, 0, 8);
        AnglePrecision = Math.Clamp(AnglePrecision, 0, 8);
    }

    private CadLengthType _lengthType;
    /// <summary>
    /// Both precisions default to 4 decimal digits, inside the range ClampPrecisions enforces.
    /// </summary>
    private int _lengthPrecision = 4;
    private CadAngleType _angleType;
    private int _anglePrecision = 4;
    private bool _clockwiseAngles;
    /// <summary>
    /// Insertion scale defaults to meters and lighting units to international, while length and
    /// angle types keep their enum default.
    /// </summary>
    private CadInsertionScale _insertionScale = CadInsertionScale.Meters;
    private CadLightingUnits _lightingUnits = CadLightingUnits.International;
}

/// <summary>
/// Top-level sidecar record written next to a drawing, gathering settings, view state, layers and
/// extra data into one serializable object.
/// </summary>
public sealed class CadDxfSidecarDocument
{
    /// <summary>
    /// Schema version starts at 1, so readers can tell which layout a stored sidecar uses.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public string DrawingName { get; set; } = "";

    public string SourceFile { get; set; } = string.Empty;

    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// Defaults to the UTC time at construction, so a sidecar that is built and then saved later
    /// carries its build time unless this is set again.
    /// </summary>
    public DateTimeOffset ExportedAt { get; set; } = DateTimeOffset.UtcNow;

    public CadSidecarDrawingSettings DrawingSettings { get; set; } = new();

    public CadViewportDocument Viewport { get; set; } = new();

    public GridSettings GridSettings { get; set; } = new();

    public OsnapSettings SnapSettings { get; set; } = new();

    /// <summary>
    /// Starts with exactly one layer, marked current, whose name comes from the same string-table
    /// call as the default layer elsewhere, so a new sidecar always has a current layer.
    /// </summary>
    public List<CadLayer> Layers { get; set; } =
    [
        new CadLayer(global::Localization.StringTable.n(), "", ScLineType.Continuous, 0f) { IsCurrent = true }
    ];

    public Dictionary<string, object?> AppMetadata { get; set; } = [];

    public CadNodSidecarData NodEquivalentData { get; set; } = new();

    public Dictionary<string, object?> FutureSeltaNoData { get; set; } = [];
}

/// <summary>
/// Current drawing state such as layer, color, line type and line weight, with defaults matching
/// those of a new attribute reference.
/// </summary>
public sealed class CadSidecarDrawingSettings
{
    public string CurrentLayer
    {
        get => _currentLayer;
        set => _currentLayer = value;
    }

    public string CurrentColor
    {
        get => _currentColor;
        set => _currentColor = value;
    }

    public string CurrentLineType
    {
        get => _currentLineType;
        set => _currentLineType = value;
    }

    public float CurrentLineWeight
    {
        get => _currentLineWeight;
        set => _currentLineWeight = value;
    }

    public float DefaultLineWeight
    {
        get => _defaultLineWeight;
        set => _defaultLineWeight = value;
    }

    public bool LineWeightDisplayEnabled
    {
        get => _lineWeightDisplayEnabled;
        set => _lineWeightDisplayEnabled = value;
    }

    private string _currentLayer = global::Localization.StringTable.n();
    private string _currentColor = global::Localization.StringTable.bHx();
    private string _currentLineType = ScLineType.Continuous;
    private float _currentLineWeight = -1f;
    /// <summary>
    /// Default line weight is 0 and line-weight display is off until set.
    /// </summary>
    private float _defaultLineWeight;
    private bool _lineWeightDisplayEnabled;
}

/// <summary>
/// Dictionary-style data store carried in the sidecar, keyed by section and key name, with a flat
/// key-value map alongside.
/// </summary>
public sealed class CadNodSidecarData
{
    /// <summary>Section, keys and values of the certification record that CertificationService stores.</summary>
    public const string CertificationSectionName = nameof(CertificationSectionName);
    /// <summary>
    /// Each constant uses nameof, so its stored string equals the constant's own name; renaming a
    /// constant changes the key written to and read from sidecars already on disk.
    /// </summary>
    public const string DrawingEditVersionKey = nameof(DrawingEditVersionKey);
    public const string CertificationSourceTypeKey = nameof(CertificationSourceTypeKey);
    public const string CertificationModeKey = nameof(CertificationModeKey);
    public const string CertificationFileKey = nameof(CertificationFileKey);
    public const string CertificationEntityCountKey = nameof(CertificationEntityCountKey);
    public const string CertificationInsertionStateKey = nameof(CertificationInsertionStateKey);
    public const string CertificationInsertedAtKey = nameof(CertificationInsertedAtKey);
    public const string CertificationInsertionPointXKey = nameof(CertificationInsertionPointXKey);
    public const string CertificationInsertionPointYKey = nameof(CertificationInsertionPointYKey);
    public const string CertificationInsertionStateManual = nameof(CertificationInsertionStateManual);
    public const string CertificationInsertionStateInserted = nameof(CertificationInsertionStateInserted);
    /// <summary>
    /// Fixed values stored with the certification record, unlike the keys above, which are their
    /// own names.
    /// </summary>
    public const string DrawingEditVersionValue = "1";
    public const string CertificationSourceTypeValue = "Dxf";

    /// <summary>Keys of the values that commands store in the sidecar about their last run.</summary>
    public static class Keys
    {
        public const string LastSetoutCommand = nameof(LastSetoutCommand);
        public const string LastDrawingLayer = nameof(LastDrawingLayer);
        public const string LastSetoutStartNumber = nameof(LastSetoutStartNumber);
        public const string LastSetoutCircleDiameterMode = nameof(LastSetoutCircleDiameterMode);
        public const string LastSetoutCircleDiameterOverride = nameof(LastSetoutCircleDiameterOverride);
        public const string LastSetoutTextSizeMode = nameof(LastSetoutTextSizeMode);
        public const string LastSetoutTextSizeOverride = nameof(LastSetoutTextSizeOverride);
        public const string LastSetoutPointsCreated = nameof(LastSetoutPointsCreated);
        public const string LastTdCommand = nameof(LastTdCommand);
        public const string LastRunTimestampUtc = nameof(LastRunTimestampUtc);
    }

    public string ApplicationName
    {
        get => _applicationName;
        set => _applicationName = value;
    }

    /// <summary>Keys of the custom-data values that commands look up in this sidecar.</summary>
    [JsonIgnore]
    public CadNodSidecarConfigKeys Config => CadNodSidecarConfigKeys.Instance;

    /// <summary>
    /// Outer keys name a section and inner maps hold that section's values, such as the
    /// certification section named above.
    /// </summary>
    public Dictionary<string, Dictionary<string, object?>> Dictionaries
    {
        get => _dictionaries;
        set => _dictionaries = value;
    }

    public Dictionary<string, object?> KeyValueData
    {
        get => _keyValueData;
        set => _keyValueData = value;
    }

    public Dictionary<string, object?> SeltaNoData
    {
        get => _seltaNoData;
        set => _seltaNoData = value;
    }

    /// <summary>
    /// Excluded from JSON because it is computed: true as soon as any one of the three stores has
    /// at least one entry, and false when all three are empty.
    /// </summary>
    [JsonIgnore]
    public bool HasData
    {
        get
        {
            return Dictionaries.Count > 0 ||
                   KeyValueData.Count > 0 ||
                   SeltaNoData.Count > 0;
        }
    }
    #region Backing fields
    /// <summary>
    /// Application name defaults to "ACAD"; the three stores start empty, not null, so HasData can
    /// read their counts directly.
    /// </summary>
    private string _applicationName = "ACAD";
    private Dictionary<string, Dictionary<string, object?>> _dictionaries = [];
    private Dictionary<string, object?> _keyValueData = [];
    private Dictionary<string, object?> _seltaNoData = [];
    #endregion
}

/// <summary>
/// An edit handle of one entity: which grip it is, its index on the entity and its location in
/// world coordinates.
/// </summary>
public readonly record struct CadGripPoint(
    Guid EntityId,
    ScEntity Entity,
    CadGripKind GripType,
    int Index,
    ScPoint WorldPoint)
{
    /// <summary>
    /// Projects the world point through the given transform and centers a square of side handleSize
    /// on it; for example screen point (100, 50) with size 8 gives the rect (96, 46, 104, 54).
    /// </summary>
    public SKRect GetBounds(Func<ScPoint, SKPoint> toScreenPoint, float handleSize)
    {
        SKPoint screen = toScreenPoint(WorldPoint);
        float halfSize = handleSize / 2f;
        return new SKRect(
            screen.X - halfSize,
            screen.Y - halfSize,
            screen.X + halfSize,
            screen.Y + halfSize);
    }

    /// <summary>
    /// Rebuilds the bounds on each call, so the test always uses the current view transform and
    /// handle size rather than a cached rectangle.
    /// </summary>
    public bool ContainsPoint(SKPoint screenPoint, Func<ScPoint, SKPoint> toScreenPoint, float handleSize)
    {
        return GetBounds(toScreenPoint, handleSize).Contains(screenPoint.X, screenPoint.Y);
    }
}
