/*
 * Backs a KML export dialog: it holds the user's projection, scope, styling, reference point and
 * imagery choices as bindable string and bool properties. The constructor fills the layer list,
 * restores saved values and rebuilds the projection parameter table. When the user confirms,
 * BuildExportOptions validates and parses the text fields into a KmlExportOptions, and
 * ToSettingsDictionary produces the key/value form that ApplyExistingValues reads back. Changing
 * Datum or Zone rebuilds the parameter rows from PhilippineGridConverter. Choosing a reference
 * point copies its coordinates from the records loaded by RefreshReferencePoints.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using GalriNor.App.Services.Survey.Kml;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed class ExportToKmlDialogViewModel : ViewModelBase
{
    private const string PhilippineGridProjection = "Philippine Grid";
    private const string SelectedEntitiesScope = "Selected entities";
    private const string VisibleParcelScope = "Visible parcel polylines";
    private const string VisibleEntitiesScope = "All visible supported entities";
    private const string LayerScope = "Layer";
    /// <summary>
    /// Each dialog instance creates its own converter and reference point store; the converter
    /// validates datum and zone, and the store supplies the records behind ReferencePointOptions.
    /// </summary>
    private readonly PhilippineGridConverter philippineGridProjectionService = new();
    private readonly KmlReferencePointStore referencePointCatalogService = new();
    private string outputFilePath;
    private string projection = PhilippineGridProjection;
    private string datum = "PRS92";
    private string zone = "Zone 4";
    private string exportScope = "Selected entities";
    private string selectedLayer = string.Empty;
    private bool doNotUseReferencePoint = true;
    private string referencePoint = string.Empty;
    private string drawingNorth = string.Empty;
    private string drawingEast = string.Empty;
    private string googleEarthLatitude = string.Empty;
    private string googleEarthLongitude = string.Empty;
    private bool includeLabels = true;
    private bool includeLotNames = true;
    private bool includeClaimantNames = true;
    private bool includeOpenGeometry;
    private bool openFileAfterExport;
    private string lineColor = "Black";
    private string fillColor = "White";
    private string lineWidth = "2";
    private string fillOpacity = "20";
    private string statusText = string.Empty;
    /// <summary>
    /// Starts on the first catalog entry, which is also the fallback whenever SelectedImagerySource
    /// is set to null.
    /// </summary>
    private string selectedImagerySource = ImagerySourceCatalog.All[0].DisplayName;
    private string sentinelHubApiKey = string.Empty;
    private readonly ObservableCollection<string> projectionOptions = ["Philippine Grid"];
    private readonly ObservableCollection<string> datumOptions = new(PhilippineGridConverter.SupportedDatums);
    private readonly ObservableCollection<string> zoneOptions = new(PhilippineGridConverter.SupportedZones);
    private readonly ObservableCollection<string> scopeOptions = ["Selected entities", "Visible parcel polylines", "All visible supported entities", "Layer"];
    private readonly ObservableCollection<string> layerOptions = [];
    private readonly ObservableCollection<string> colorOptions = ["Black", "White", "Red", "Green", "Blue", "Yellow", "Cyan", "Magenta", "Gray"];
    private readonly ObservableCollection<string> imagerySourceOptions = new(ImagerySourceCatalog.All.Select(basemap => basemap.DisplayName));
    private readonly ObservableCollection<string> referencePointOptions = [];
    private readonly ObservableCollection<ExportToKmlParameterRow> projectionParameters = [];
    /// <summary>
    /// Keeps the full records, including coordinates, while referencePointOptions keeps only their
    /// names, sorted, for the picker.
    /// </summary>
    private readonly List<KmlReferencePointRecord> referencePoints = [];

    /// <summary>
    /// Parameterless form with no layers and a default .kml path inside a subfolder of the user's
    /// Documents folder.
    /// </summary>
    public ExportToKmlDialogViewModel()
        : this(
            Array.Empty<string>(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SeltaNoulator", "bagong_kml.kml"))
    {
    }

    public ExportToKmlDialogViewModel(
        IEnumerable<string> availableLayerNames,
        string defaultOutputFilePath,
        IReadOnlyDictionary<string, string>? existingValues = null,
        string? sentinelHubApiKey = null)
    {
        // Assigned to the field directly, so no change notice is raised during construction.
        outputFilePath = defaultOutputFilePath;
        SentinelHubApiKey = sentinelHubApiKey?.Trim() ?? string.Empty;

        // Drops blank names and duplicates that differ only by case (the first spelling seen is
        // kept), then sorts them with the default string comparer.
        foreach (var layerName in availableLayerNames
                     .Where(layerName => !string.IsNullOrWhiteSpace(layerName))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(layerName => layerName))
        {
            LayerOptions.Add(layerName);
        }

        // Preselects the first layer so the Layer scope has a value even without saved settings; a
        // saved SelectedLayer applied next can replace it with a name that is not in the list.
        if (LayerOptions.Count > 0)
        {
            selectedLayer = LayerOptions[0];
        }

        // Runs before any reference points are loaded, so a saved ReferencePoint finds no record
        // to copy from, and the saved northing, easting and coordinates set later in
        // ApplyExistingValues stay as they are.
        ApplyExistingValues(existingValues);
        // Overrides any saved DoNotUseReferencePoint value, so the dialog always opens with the
        // reference point inputs disabled.
        DoNotUseReferencePoint = true;
        // Called explicitly because the Datum and Zone setters rebuild the table only when
        // SetProperty reports a change; with the default or unchanged values the table would
        // otherwise stay empty.
        UpdateProjectionParameters();
    }

    public ObservableCollection<string> ProjectionOptions => projectionOptions;

    public ObservableCollection<string> DatumOptions => datumOptions;

    public ObservableCollection<string> ZoneOptions => zoneOptions;

    public ObservableCollection<string> ScopeOptions => scopeOptions;

    public ObservableCollection<string> LayerOptions => layerOptions;

    public ObservableCollection<string> ColorOptions => colorOptions;

    public ObservableCollection<string> ImagerySourceOptions => imagerySourceOptions;

    public ObservableCollection<string> ReferencePointOptions => referencePointOptions;

    public ObservableCollection<ExportToKmlParameterRow> ProjectionParameters => projectionParameters;

    private List<KmlReferencePointRecord> ReferencePoints => referencePoints;

    public string OutputFilePath
    {
        get => outputFilePath;
        set => SetProperty(ref outputFilePath, value ?? string.Empty, nameof(OutputFilePath));
    }

    public string Projection
    {
        get => projection;
        set => SetProperty(ref projection, value ?? string.Empty, nameof(Projection));
    }

    public string Datum
    {
        get => datum;
        set
        {
            // A new datum can change the zone description, so the parameter rows are rebuilt only
            // when the value actually changed.
            if (SetProperty(ref datum, value ?? string.Empty, nameof(Datum)))
            {
                UpdateProjectionParameters();
            }
        }
    }

    public string Zone
    {
        get => zone;
        set
        {
            if (SetProperty(ref zone, value ?? string.Empty, nameof(Zone)))
            {
                UpdateProjectionParameters();
            }
        }
    }

    public string ExportScope
    {
        get => exportScope;
        set
        {
            // Tells the view to re-read IsLayerSelectionEnabled, since that property depends on
            // ExportScope and has no setter of its own.
            if (SetProperty(ref exportScope, value ?? string.Empty, nameof(ExportScope)))
            {
                base.OnPropertyChanged(nameof(IsLayerSelectionEnabled));
            }
        }
    }

    public string SelectedLayer
    {
        get => selectedLayer;
        set => SetProperty(ref selectedLayer, value ?? string.Empty, nameof(SelectedLayer));
    }

    /// <summary>
    /// Case-insensitive, so "layer" also enables the layer picker, while MapScope matches only the
    /// exact "Layer".
    /// </summary>
    public bool IsLayerSelectionEnabled => ExportScope.Equals("Layer", StringComparison.OrdinalIgnoreCase);

    public bool DoNotUseReferencePoint
    {
        get => doNotUseReferencePoint;
        set
        {
            if (SetProperty(ref doNotUseReferencePoint, value, nameof(DoNotUseReferencePoint)))
            {
                base.OnPropertyChanged(nameof(IsReferencePointEnabled));
            }
        }
    }

    public bool IsReferencePointEnabled => !DoNotUseReferencePoint;

    public string ReferencePoint
    {
        get => referencePoint;
        set
        {
            // Picking a name copies that record's northing, easting, latitude and longitude into
            // the four coordinate fields.
            if (SetProperty(ref referencePoint, value ?? string.Empty, nameof(ReferencePoint)))
            {
                ApplySelectedReferenceCoordinates();
            }
        }
    }

    public string DrawingNorth
    {
        get => drawingNorth;
        set => SetProperty(ref drawingNorth, value ?? string.Empty, nameof(DrawingNorth));
    }

    public string DrawingEast
    {
        get => drawingEast;
        set => SetProperty(ref drawingEast, value ?? string.Empty, nameof(DrawingEast));
    }

    public string GoogleEarthLatitude
    {
        get => googleEarthLatitude;
        set => SetProperty(ref googleEarthLatitude, value ?? string.Empty, nameof(GoogleEarthLatitude));
    }

    public string GoogleEarthLongitude
    {
        get => googleEarthLongitude;
        set => SetProperty(ref googleEarthLongitude, value ?? string.Empty, nameof(GoogleEarthLongitude));
    }

    public bool IncludeLabels
    {
        get => includeLabels;
        set => SetProperty(ref includeLabels, value, nameof(IncludeLabels));
    }

    public bool IncludeLotNames
    {
        get => includeLotNames;
        set => SetProperty(ref includeLotNames, value, nameof(IncludeLotNames));
    }

    public bool IncludeClaimantNames
    {
        get => includeClaimantNames;
        set => SetProperty(ref includeClaimantNames, value, nameof(IncludeClaimantNames));
    }

    public bool IncludeOpenGeometry
    {
        get => includeOpenGeometry;
        set => SetProperty(ref includeOpenGeometry, value, nameof(IncludeOpenGeometry));
    }

    public bool OpenFileAfterExport
    {
        get => openFileAfterExport;
        set => SetProperty(ref openFileAfterExport, value, nameof(OpenFileAfterExport));
    }

    public string LineColor
    {
        get => lineColor;
        set => SetProperty(ref lineColor, value ?? string.Empty, nameof(LineColor));
    }

    public string FillColor
    {
        get => fillColor;
        set => SetProperty(ref fillColor, value ?? string.Empty, nameof(FillColor));
    }

    public string LineWidth
    {
        get => lineWidth;
        set => SetProperty(ref lineWidth, value ?? string.Empty, nameof(LineWidth));
    }

    public string FillOpacity
    {
        get => fillOpacity;
        set => SetProperty(ref fillOpacity, value ?? string.Empty, nameof(FillOpacity));
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value ?? string.Empty, nameof(StatusText));
    }

    public string SelectedImagerySource
    {
        get => selectedImagerySource;
        set
        {
            // A null value falls back to the first catalog entry rather than to an empty string.
            if (SetProperty(ref selectedImagerySource, value ?? ImagerySourceCatalog.All[0].DisplayName, nameof(SelectedImagerySource)))
            {
                base.OnPropertyChanged(nameof(IsSentinelHubKeyVisible));
            }
        }
    }

    /// <summary>
    /// Looks up the catalog by display name on every read, so it follows SelectedImagerySource once
    /// the change notice above is raised.
    /// </summary>
    public bool IsSentinelHubKeyVisible => GetSelectedImagery().RequiresSentinelHubKey;

    public string SentinelHubApiKey
    {
        get => sentinelHubApiKey;
        set => SetProperty(ref sentinelHubApiKey, value ?? string.Empty, nameof(SentinelHubApiKey));
    }

    public ImagerySource GetSelectedImagery() => ImagerySourceCatalog.FindByDisplayName(SelectedImagerySource);

    public ImageryProviderKind GetSelectedTileSource() => GetSelectedImagery().Source;

    public bool ValidateSentinelHubKey(out string message)
    {
        message = string.Empty;
        // Passes when the chosen source needs no key, or when the key contains something other
        // than whitespace.
        if (!GetSelectedImagery().RequiresSentinelHubKey || !string.IsNullOrWhiteSpace(SentinelHubApiKey))
        {
            return true;
        }

        message = "Enter a Sentinel Hub API key, or select Google, Esri, OpenStreetMap, or Open Topo for streaming export imagery.";
        return false;
    }

    /// <summary>
    /// Checks the inputs in order and stops at the first failure, returning false with its message
    /// while options stays a default KmlExportOptions.
    /// </summary>
    public bool BuildExportOptions(string drawingName, out KmlExportOptions options, out string message)
    {
        options = new KmlExportOptions();
        message = string.Empty;

        if (string.IsNullOrWhiteSpace(OutputFilePath))
        {
            message = "Output file path is required.";
            return false;
        }

        if (!philippineGridProjectionService.IsKnownDatum(Datum))
        {
            message = "Datum is not supported.";
            return false;
        }

        try
        {
            // Called only for its exception: an unknown zone throws ArgumentException, whose
            // message is shown as it is.
            philippineGridProjectionService.GetCentralMeridian(Zone);
        }
        catch (ArgumentException ex)
        {
            message = ex.Message;
            return false;
        }

        // Invariant culture with NumberStyles.Float, so "2.5" parses while "2,5" and "0" are
        // rejected.
        if (!double.TryParse(LineWidth, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedLineWidth) || parsedLineWidth <= 0d)
        {
            message = "Line width must be a positive number.";
            return false;
        }

        if (!double.TryParse(FillOpacity, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedOpacity))
        {
            message = "Opacity must be a number.";
            return false;
        }

        // The field holds a percentage: "20" becomes 0.2, "150" is clamped to 1 and "-5" to 0.
        parsedOpacity = Math.Clamp(parsedOpacity / 100d, 0d, 1d);

        // Also sets the view model's flag, which raises the IsReferencePointEnabled notice; the
        // options below always carry true and zero reference values, whatever the coordinate
        // fields hold.
        DoNotUseReferencePoint = true;

        options = new KmlExportOptions
        {
            OutputFilePath = NormalizeKmlPath(OutputFilePath.Trim()),
            DrawingName = drawingName,
            Datum = Datum,
            Zone = Zone,
            Scope = MapScope(ExportScope),
            LayerName = SelectedLayer,
            DoNotUseReferencePoint = true,
            ReferenceNorthing = 0d,
            ReferenceEasting = 0d,
            ReferenceLatitude = 0d,
            ReferenceLongitude = 0d,
            IncludeLabels = IncludeLabels,
            IncludeLotNames = IncludeLotNames,
            IncludeClaimantNames = IncludeClaimantNames,
            IncludeOpenGeometry = IncludeOpenGeometry,
            OpenFileAfterExport = OpenFileAfterExport,
            LineColor = LineColor,
            FillColor = FillColor,
            LineWidth = parsedLineWidth,
            FillOpacity = parsedOpacity,
            Basemap = BuildBasemapOptions()
        };
        return true;
    }

    /// <summary>
    /// Returns null when the selected source is not marked for inclusion as a KML basemap;
    /// otherwise it copies its name, tile URL template, attribution and maximum zoom.
    /// </summary>
    private KmlBasemap? BuildBasemapOptions()
    {
        var basemap = GetSelectedImagery();
        if (!basemap.IncludeAsKmlBasemap)
        {
            return null;
        }

        return new KmlBasemap(
            basemap.DisplayName,
            basemap.TileUrlTemplate,
            basemap.Attribution,
            basemap.MaxZoom);
    }

    /// <summary>
    /// Keys are the property names, matched case-insensitively so ApplyExistingValues can read them
    /// back. Booleans are written as lowercase "true" or "false", which bool.TryParse accepts, and
    /// SavedAt is a UTC round-trip timestamp that ApplyExistingValues never reads.
    /// </summary>
    public Dictionary<string, string> ToSettingsDictionary()
        => new(StringComparer.OrdinalIgnoreCase)
        {
            [nameof(OutputFilePath)] = OutputFilePath,
            [nameof(Projection)] = Projection,
            [nameof(Datum)] = Datum,
            [nameof(Zone)] = Zone,
            [nameof(ExportScope)] = ExportScope,
            [nameof(SelectedLayer)] = SelectedLayer,
            [nameof(ReferencePoint)] = ReferencePoint,
            [nameof(DoNotUseReferencePoint)] = true.ToString().ToLowerInvariant(),
            [nameof(DrawingNorth)] = DrawingNorth,
            [nameof(DrawingEast)] = DrawingEast,
            [nameof(GoogleEarthLatitude)] = GoogleEarthLatitude,
            [nameof(GoogleEarthLongitude)] = GoogleEarthLongitude,
            [nameof(IncludeLabels)] = IncludeLabels.ToString().ToLowerInvariant(),
            [nameof(IncludeLotNames)] = IncludeLotNames.ToString().ToLowerInvariant(),
            [nameof(IncludeClaimantNames)] = IncludeClaimantNames.ToString().ToLowerInvariant(),
            [nameof(IncludeOpenGeometry)] = IncludeOpenGeometry.ToString().ToLowerInvariant(),
            [nameof(OpenFileAfterExport)] = OpenFileAfterExport.ToString().ToLowerInvariant(),
            [nameof(LineColor)] = LineColor,
            [nameof(FillColor)] = FillColor,
            [nameof(LineWidth)] = LineWidth,
            [nameof(FillOpacity)] = FillOpacity,
            [nameof(SelectedImagerySource)] = SelectedImagerySource,
            ["SavedAt"] = DateTimeOffset.UtcNow.ToString("O")
        };

    /// <summary>
    /// Only writes a status message. Setters that must raise a change notice for a derived
    /// property call base.OnPropertyChanged.
    /// </summary>
    public void SetSavedSettingsStatus(string message)
    {
        StatusText = $"{message} Restart the app to use the saved settings in the next export dialog.";
    }

    public void RefreshReferencePoints(string? preferredReferencePoint = null)
    {
        // The current name is captured before the lists are cleared, so a reselect can keep the
        // user's choice.
        var selectedReference = preferredReferencePoint ?? ReferencePoint;
        ReferencePoints.Clear();
        ReferencePoints.AddRange(referencePointCatalogService.LoadReferencePoints());
        ReferencePointOptions.Clear();

        foreach (var record in ReferencePoints.OrderBy(reference => reference.ReferenceName, StringComparer.OrdinalIgnoreCase))
        {
            ReferencePointOptions.Add(record.ReferenceName);
        }

        // With no records the selection is cleared and a status message is shown instead; the
        // coordinate fields keep their previous values.
        if (ReferencePointOptions.Count == 0)
        {
            ReferencePoint = string.Empty;
            StatusText = "No matching reference point was found in the PRS92 ZONE list for the selected Datum and Zone.";
            return;
        }

        // Contains is case-sensitive here, so a preferred name that differs only by case falls
        // back to the first sorted option. Setting ReferencePoint then fills the coordinates
        // through its setter.
        ReferencePoint = ReferencePointOptions.Contains(selectedReference)
            ? selectedReference
            : ReferencePointOptions[0];
    }

    private void ApplySelectedReferenceCoordinates()
    {
        // Matches case-insensitively; when no record matches, the coordinate fields are left
        // untouched.
        var selected = ReferencePoints.FirstOrDefault(IsSelectedReference);
        if (selected == null)
        {
            return;
        }

        DrawingNorth = selected.Northing;
        DrawingEast = selected.Easting;
        GoogleEarthLatitude = selected.Latitude;
        GoogleEarthLongitude = selected.Longitude;
    }

    private void UpdateProjectionParameters()
    {
        // Cleared first, so a failed description below leaves the table empty rather than showing
        // the previous zone.
        ProjectionParameters.Clear();
        string parameterText;
        try
        {
            // Any exception from DescribeZone, such as an unsupported datum or zone, just leaves
            // the table empty.
            parameterText = philippineGridProjectionService.DescribeZone(Datum, Zone);
        }
        catch
        {
            return;
        }

        // Each line of the description of the form name[value, comment] becomes one row. Lines
        // without '[' and closing-bracket lines are skipped.
        foreach (var line in parameterText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmedLine = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith(']'))
            {
                continue;
            }

            var arrayStartIndex = trimmedLine.IndexOf('[');
            if (arrayStartIndex < 0)
            {
                continue;
            }

            // A line such as Scale [0.99995, at meridian], gives the parameter "Scale" and, after
            // the trailing ']' and ',' are removed, the value "0.99995, at meridian".
            var parameter = trimmedLine[..arrayStartIndex].Trim().Trim(',');
            var value = trimmedLine[(arrayStartIndex + 1)..].Trim();
            while (value.EndsWith(']') || value.EndsWith(','))
            {
                value = value[..^1].Trim();
            }

            var unit = value;
            var comment = string.Empty;
            // A quoted value such as "metre", base takes the quoted text as the unit and the rest,
            // without its leading comma, as the comment; empty quotes leave the raw value as the
            // unit.
            if (value.StartsWith('"'))
            {
                var commentEndIndex = value.IndexOf('"', 1);
                if (commentEndIndex > 1)
                {
                    unit = value[1..commentEndIndex];
                    comment = value[(commentEndIndex + 1)..].Trim().TrimStart(',');
                }
            }
            else if (value.Contains(','))
            {
                var trailingCommentParts = value.Split(',', 2);
                unit = trailingCommentParts[0].Trim();
                comment = trailingCommentParts.Length > 1 ? trailingCommentParts[1].Trim() : string.Empty;
            }

            ProjectionParameters.Add(new ExportToKmlParameterRow(parameter, unit, comment));
        }
    }

    /// <summary>
    /// Each setting goes through its property setter, so dependent notices and the parameter
    /// rebuild run as they do for user edits. Missing or blank entries keep the current value.
    /// </summary>
    private void ApplyExistingValues(IReadOnlyDictionary<string, string>? values)
    {
        if (values == null)
        {
            return;
        }

        OutputFilePath = Value(values, nameof(OutputFilePath), OutputFilePath);
        // Unlike the other settings, the fallback is the fixed projection name, not the current
        // value.
        Projection = Value(values, nameof(Projection), "Philippine Grid");
        Datum = Value(values, nameof(Datum), Datum);
        Zone = Value(values, nameof(Zone), Zone);
        ExportScope = Value(values, nameof(ExportScope), ExportScope);
        SelectedLayer = Value(values, nameof(SelectedLayer), SelectedLayer);
        ReferencePoint = Value(values, nameof(ReferencePoint), ReferencePoint);
        DoNotUseReferencePoint = Boolean(values, nameof(DoNotUseReferencePoint), DoNotUseReferencePoint);
        DrawingNorth = Value(values, nameof(DrawingNorth), DrawingNorth);
        DrawingEast = Value(values, nameof(DrawingEast), DrawingEast);
        GoogleEarthLatitude = Value(values, nameof(GoogleEarthLatitude), GoogleEarthLatitude);
        GoogleEarthLongitude = Value(values, nameof(GoogleEarthLongitude), GoogleEarthLongitude);
        IncludeLabels = Boolean(values, nameof(IncludeLabels), IncludeLabels);
        IncludeLotNames = Boolean(values, nameof(IncludeLotNames), IncludeLotNames);
        IncludeClaimantNames = Boolean(values, nameof(IncludeClaimantNames), IncludeClaimantNames);
        IncludeOpenGeometry = Boolean(values, nameof(IncludeOpenGeometry), IncludeOpenGeometry);
        OpenFileAfterExport = Boolean(values, nameof(OpenFileAfterExport), OpenFileAfterExport);
        LineColor = Value(values, nameof(LineColor), LineColor);
        FillColor = Value(values, nameof(FillColor), FillColor);
        LineWidth = Value(values, nameof(LineWidth), LineWidth);
        FillOpacity = Value(values, nameof(FillOpacity), FillOpacity);
        var savedImagerySource = Value(values, nameof(SelectedImagerySource), SelectedImagerySource);
        // A saved source name that is not in the current catalog is ignored, so the default
        // selection stays.
        if (ImagerySourceOptions.Contains(savedImagerySource))
        {
            SelectedImagerySource = savedImagerySource;
        }
    }

    /// <summary>
    /// Whitespace-only values count as missing; other values are trimmed, so "  PRS92 " becomes
    /// "PRS92".
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    /// <summary>
    /// An entry that bool.TryParse rejects, such as "yes", falls back to the given value.
    /// </summary>
    private static bool Boolean(IReadOnlyDictionary<string, string> values, string key, bool fallback)
    {
        return values.TryGetValue(key, out var value) && bool.TryParse(value, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Only .kml and .kmz are kept (in any case); any other name gets .kml appended, so "lots"
    /// becomes "lots.kml" and "lots.txt" becomes "lots.txt.kml".
    /// </summary>
    private static string NormalizeKmlPath(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".kml", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".kmz", StringComparison.OrdinalIgnoreCase)
            ? path
            : path + ".kml";
    }

    /// <summary>
    /// Matches the exact scope display strings by case. Any other text, including "Selected
    /// entities", maps to KmlExportScope.Local.
    /// </summary>
    private static KmlExportScope MapScope(string value)
    {
        // Visible parcel polylines maps to Remote, all visible supported entities to Cache and
        // Layer to Backup.
        return value switch
        {
            "Visible parcel polylines" => KmlExportScope.Remote,
            "All visible supported entities" => KmlExportScope.Cache,
            "Layer" => KmlExportScope.Backup,
            _ => KmlExportScope.Local
        };
    }

    private bool IsSelectedReference(KmlReferencePointRecord record)
    {
        return record.ReferenceName.Equals(ReferencePoint, StringComparison.OrdinalIgnoreCase);
    }
}
