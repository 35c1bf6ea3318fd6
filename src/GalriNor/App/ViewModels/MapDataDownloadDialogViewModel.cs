/*
 * Backs a dialog that collects map-data download settings, keeps a small JSON file of saved
 * reference points, and runs one download at a time through a delegate the host supplies. The
 * constructor copies a MapDataDownloadRequest into bindable properties, then loads the
 * reference-point file and applies the selected point's coordinates, and ToRequest copies the
 * properties back out. RunDownloadAsync passes a fresh request, a Progress reporter and a
 * cancellation token to DownloadAndInsertAsync, and CancelDownload trips that token from the UI.
 * Reference points are held twice, as full records in referencePointDataList and as names in
 * ReferencePointOptions; both are filled together on load and extended together when a point is
 * added.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using Alignment;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed class MapDataDownloadDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Root object of the reference-point file. The options set only indentation, so
    /// System.Text.Json matches property names exactly and case-sensitively: the file's array key
    /// must be KmlReferencePoint.
    /// </summary>
    private sealed class KmlReferencePointContainer
    {
        public List<ReferencePointData> KmlReferencePoint { get; set; } = [];
    }

    /// <summary>
    /// One saved point. Coordinates are kept as the strings the user typed, so a JSON number in one
    /// of these fields fails to deserialize under default options and marks the whole file
    /// unreadable.
    /// </summary>
    private sealed class ReferencePointData
    {
        public string ReferenceName { get; set; } = string.Empty;

        public string Northing { get; set; } = string.Empty;

        public string Easting { get; set; } = string.Empty;

        public string Latitude { get; set; } = string.Empty;

        public string Longitude { get; set; } = string.Empty;
    }

    /// <summary>
    /// Shared by loading and saving; it changes only the layout of written output, not how files
    /// are read.
    /// </summary>
    private static readonly JsonSerializerOptions ReferencePointJsonOptions = new()
    {
        WriteIndented = true
    };

    private string projection = Strings.Get("csii._8");

    private string datum = Strings.Get("csii._9");

    private string zone = Strings.Get("csii._a");

    private bool doNotUseReferencePoint = true;

    private string referencePoint = string.Empty;

    private string drawingNorth = string.Empty;

    private string drawingEast = string.Empty;

    private string googleEarthLatitude = string.Empty;

    private string googleEarthLongitude = string.Empty;

    private bool simplifyGeometry = true;

    private bool mergeWithExistingLayers;

    private bool removeDuplicates = true;

    private string tolerance = Strings.Get("csii._b");

    private bool satelliteImagery = true;

    private string satelliteSource = Strings.Get("csii._c");

    private bool downloadDem;

    private bool addHillshade;

    private string demSource = Strings.Get("csii._d");

    private string demResolution = Strings.Get("csii._e");

    private string demLayer = Strings.Get("csii._f");

    private bool createDemPointGrid;

    private bool roadsAndStreets = true;

    private bool buildings;

    private bool waterFeatures;

    private bool administrativeBoundaries;

    private bool landUse;

    private bool railways;

    private string railwayDetailSource = Strings.Get("csii._g");

    private bool autoCreateLayers = true;

    private string roadsLayer = Strings.Get("csii._h");

    private string buildingsLayer = Strings.Get("csii._i");

    private string waterLayer = Strings.Get("csii._j");

    private string administrativeBoundariesLayer = Strings.Get("csii._k");

    private string landUseLayer = Strings.Get("csii._l");

    private string railwaysLayer = Strings.Get("csii._m");

    private MapDataDownloadArea? selectedArea;

    private double progressValue;

    private bool isProgressIndeterminate;

    private bool isBusy;

    private string statusText = Strings.Get("csii._n");

    /// <summary>
    /// Exists only while RunDownloadAsync is running; CancelDownload treats null as having nothing
    /// to cancel.
    /// </summary>
    private CancellationTokenSource? downloadCancellationTokenSource;

    private Func<MapDataDownloadRequest, IProgress<MapDataDownloadProgress>, CancellationToken, Task<MapDataDownloadResult>>? downloadAndInsertAsync;

    /// <summary>
    /// Holds a single choice, the same string the projection field starts with.
    /// </summary>
    private readonly ObservableCollection<string> projectionOptions =
    [
        Strings.Get("csii._8")
    ];

    private readonly ObservableCollection<string> datumOptions = new(PhilippineGridConverter.SupportedDatums);

    /// <summary>
    /// Copied from the converter's list at construction; SetReferenceCoordinates indexes the same
    /// source list directly, up to index 5.
    /// </summary>
    private readonly ObservableCollection<string> zoneOptions = new(PhilippineGridConverter.SupportedZones);

    private readonly ObservableCollection<string> referencePointOptions = [];

    private readonly ObservableCollection<string> satelliteSourceOptions =
    [
        Strings.Get("csii._c"),
        Strings.Get("csii._g2"),
        Strings.Get("csii._h2"),
        Strings.Get("csii._i2")
    ];

    private readonly ObservableCollection<string> demSourceOptions =
    [
        Strings.Get("csii._d"),
        Strings.Get("csii._j2"),
        Strings.Get("csii._k2"),
        Strings.Get("csii._l2")
    ];

    private readonly ObservableCollection<string> demResolutionOptions =
    [
        Strings.Get("csii._m2"),
        Strings.Get("csii._e"),
        Strings.Get("csii._n2")
    ];

    private readonly ObservableCollection<string> railwayDetailSourceOptions =
    [
        Strings.Get("csii._o"),
        Strings.Get("csii._g"),
        Strings.Get("csii._q2")
    ];

    /// <summary>
    /// Records behind ReferencePointOptions. The option list holds each distinct name once, while
    /// this list can hold several records under one name.
    /// </summary>
    private readonly List<ReferencePointData> referencePointDataList = [];
    /// <summary>
    /// Set only when loading throws and never cleared here, and loading runs once from the
    /// constructor, so the flag lasts for the life of this view model.
    /// </summary>
    private bool referencePointsUnreadable;

    public MapDataDownloadDialogViewModel(MapDataDownloadRequest request, string? statusText = null)
    {
        // Each value goes through its setter so bindings get notified. Setting ReferencePoint here
        // also runs SetReferenceCoordinates, but the record list is still empty, so nothing is
        // copied at this point.
        Projection = request.Projection;
        Datum = request.Datum;
        Zone = request.Zone;
        DoNotUseReferencePoint = request.DoNotUseReferencePoint;
        ReferencePoint = request.ReferencePoint;
        DrawingNorth = request.DrawingNorth;
        DrawingEast = request.DrawingEast;
        GoogleEarthLatitude = request.GoogleEarthLatitude;
        GoogleEarthLongitude = request.GoogleEarthLongitude;
        SimplifyGeometry = request.SimplifyGeometry;
        MergeWithExistingLayers = request.MergeWithExistingLayers;
        RemoveDuplicates = request.RemoveDuplicates;
        Tolerance = request.Tolerance;
        SatelliteImagery = request.SatelliteImagery;
        SatelliteSource = request.SatelliteSource;
        DownloadDem = request.DownloadDem;
        AddHillshade = request.AddHillshade;
        DemSource = request.DemSource;
        DemResolution = request.DemResolution;
        DemLayer = request.DemLayer;
        CreateDemPointGrid = request.CreateDemPointGrid;
        RoadsAndStreets = request.RoadsAndStreets;
        Buildings = request.Buildings;
        WaterFeatures = request.WaterFeatures;
        AdministrativeBoundaries = request.AdministrativeBoundaries;
        LandUse = request.LandUse;
        Railways = request.Railways;
        RailwayDetailSource = request.RailwayDetailSource;
        AutoCreateLayers = request.AutoCreateLayers;
        RoadsLayer = request.RoadsLayer;
        BuildingsLayer = request.BuildingsLayer;
        WaterLayer = request.WaterLayer;
        AdministrativeBoundariesLayer = request.AdministrativeBoundariesLayer;
        LandUseLayer = request.LandUseLayer;
        RailwaysLayer = request.RailwaysLayer;
        SelectedArea = request.SelectedArea;
        // A null or blank status falls back to the default message.
        StatusText = string.IsNullOrWhiteSpace(statusText) ? Strings.Get("csii._n") : statusText;

        // Loading must come first: once the list is filled, SetReferenceCoordinates replaces the
        // request's drawing and Google Earth coordinates, and possibly Zone, with the stored ones
        // for a matching name, even when DoNotUseReferencePoint is true.
        LoadReferencePoints();
        SetReferenceCoordinates();
        AddReferencePointCommand = new RelayCommand(_ => AddReferencePoint(), null);
    }

    /// <summary>
    /// Assigned by the host after construction; while it is null, RunDownloadAsync returns false
    /// and does nothing.
    /// </summary>
    public Func<MapDataDownloadRequest, IProgress<MapDataDownloadProgress>, CancellationToken, Task<MapDataDownloadResult>>? DownloadAndInsertAsync
    {
        get => downloadAndInsertAsync;
        set => downloadAndInsertAsync = value;
    }

    public ObservableCollection<string> ProjectionOptions => projectionOptions;

    public ObservableCollection<string> DatumOptions => datumOptions;

    public ObservableCollection<string> ZoneOptions => zoneOptions;

    public ObservableCollection<string> ReferencePointOptions => referencePointOptions;

    public ObservableCollection<string> SatelliteSourceOptions => satelliteSourceOptions;

    public ObservableCollection<string> DemSourceOptions => demSourceOptions;

    public ObservableCollection<string> DemResolutionOptions => demResolutionOptions;

    public ObservableCollection<string> RailwayDetailSourceOptions => railwayDetailSourceOptions;

    public ICommand AddReferencePointCommand { get; }

    public string Projection
    {
        get => projection;
        // Null is stored as an empty string, so readers never see null; the other string
        // properties follow the same rule.
        set => SetProperty(ref projection, value ?? string.Empty, nameof(Projection));
    }

    public string Datum
    {
        get => datum;
        set => SetProperty(ref datum, value ?? string.Empty, nameof(Datum));
    }

    public string Zone
    {
        get => zone;
        set => SetProperty(ref zone, value ?? string.Empty, nameof(Zone));
    }

    public bool DoNotUseReferencePoint
    {
        get => doNotUseReferencePoint;
        set
        {
            // IsReferencePointEnabled is computed, so it is raised only when SetProperty reports
            // an actual change.
            if (SetProperty(ref doNotUseReferencePoint, value))
            {
                OnPropertyChanged(nameof(IsReferencePointEnabled));
            }
        }
    }

    public bool IsReferencePointEnabled => !DoNotUseReferencePoint;

    public string ReferencePoint
    {
        get => referencePoint;
        set
        {
            // Picking a different name copies that point's stored coordinates; a name with no
            // stored record leaves the current fields untouched.
            if (SetProperty(ref referencePoint, value ?? string.Empty, nameof(ReferencePoint)))
            {
                SetReferenceCoordinates();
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

    public bool SimplifyGeometry
    {
        get => simplifyGeometry;
        set => SetProperty(ref simplifyGeometry, value, nameof(SimplifyGeometry));
    }

    public bool MergeWithExistingLayers
    {
        get => mergeWithExistingLayers;
        set => SetProperty(ref mergeWithExistingLayers, value, nameof(MergeWithExistingLayers));
    }

    public bool RemoveDuplicates
    {
        get => removeDuplicates;
        set => SetProperty(ref removeDuplicates, value, nameof(RemoveDuplicates));
    }

    public string Tolerance
    {
        get => tolerance;
        set => SetProperty(ref tolerance, value ?? string.Empty, nameof(Tolerance));
    }

    public bool SatelliteImagery
    {
        get => satelliteImagery;
        set => SetProperty(ref satelliteImagery, value, nameof(SatelliteImagery));
    }

    public string SatelliteSource
    {
        get => satelliteSource;
        set => SetProperty(ref satelliteSource, value ?? string.Empty, nameof(SatelliteSource));
    }

    public bool DownloadDem
    {
        get => downloadDem;
        set => SetProperty(ref downloadDem, value, nameof(DownloadDem));
    }

    public bool AddHillshade
    {
        get => addHillshade;
        set => SetProperty(ref addHillshade, value, nameof(AddHillshade));
    }

    public string DemSource
    {
        get => demSource;
        set => SetProperty(ref demSource, value ?? string.Empty, nameof(DemSource));
    }

    public string DemResolution
    {
        get => demResolution;
        set => SetProperty(ref demResolution, value ?? string.Empty, nameof(DemResolution));
    }

    public string DemLayer
    {
        get => demLayer;
        set => SetProperty(ref demLayer, value ?? string.Empty, nameof(DemLayer));
    }

    public bool CreateDemPointGrid
    {
        get => createDemPointGrid;
        set => SetProperty(ref createDemPointGrid, value, nameof(CreateDemPointGrid));
    }

    public bool RoadsAndStreets
    {
        get => roadsAndStreets;
        set => SetProperty(ref roadsAndStreets, value, nameof(RoadsAndStreets));
    }

    public bool Buildings
    {
        get => buildings;
        set => SetProperty(ref buildings, value, nameof(Buildings));
    }

    public bool WaterFeatures
    {
        get => waterFeatures;
        set => SetProperty(ref waterFeatures, value, nameof(WaterFeatures));
    }

    public bool AdministrativeBoundaries
    {
        get => administrativeBoundaries;
        set => SetProperty(ref administrativeBoundaries, value, nameof(AdministrativeBoundaries));
    }

    public bool LandUse
    {
        get => landUse;
        set => SetProperty(ref landUse, value, nameof(LandUse));
    }

    public bool Railways
    {
        get => railways;
        set => SetProperty(ref railways, value, nameof(Railways));
    }

    public string RailwayDetailSource
    {
        get => railwayDetailSource;
        set => SetProperty(ref railwayDetailSource, value ?? string.Empty, nameof(RailwayDetailSource));
    }

    public bool AutoCreateLayers
    {
        get => autoCreateLayers;
        set => SetProperty(ref autoCreateLayers, value, nameof(AutoCreateLayers));
    }

    public string RoadsLayer
    {
        get => roadsLayer;
        set => SetProperty(ref roadsLayer, value ?? string.Empty, nameof(RoadsLayer));
    }

    public string BuildingsLayer
    {
        get => buildingsLayer;
        set => SetProperty(ref buildingsLayer, value ?? string.Empty, nameof(BuildingsLayer));
    }

    public string WaterLayer
    {
        get => waterLayer;
        set => SetProperty(ref waterLayer, value ?? string.Empty, nameof(WaterLayer));
    }

    public string AdministrativeBoundariesLayer
    {
        get => administrativeBoundariesLayer;
        set => SetProperty(ref administrativeBoundariesLayer, value ?? string.Empty, nameof(AdministrativeBoundariesLayer));
    }

    public string LandUseLayer
    {
        get => landUseLayer;
        set => SetProperty(ref landUseLayer, value ?? string.Empty, nameof(LandUseLayer));
    }

    public string RailwaysLayer
    {
        get => railwaysLayer;
        set => SetProperty(ref railwaysLayer, value ?? string.Empty, nameof(RailwaysLayer));
    }

    public MapDataDownloadArea? SelectedArea
    {
        get => selectedArea;
        set
        {
            // AreaMessage and CanDownload are computed from the area, so they are raised with it.
            if (SetProperty(ref selectedArea, value))
            {
                OnPropertyChanged(nameof(AreaMessage));
                OnPropertyChanged(nameof(CanDownload));
            }
        }
    }

    public string AreaMessage
    {
        get
        {
            MapDataDownloadArea? area = SelectedArea;
            // A missing or invalid area shows a fixed prompt instead of the area's own text.
            return area is null || !area.IsValid
                ? Strings.Get("csii._t")
                : area.DisplayText;
        }
    }

    /// <summary>
    /// False while busy and false for a null area, because the null-conditional result null is not
    /// equal to true.
    /// </summary>
    public bool CanDownload => !IsBusy && SelectedArea?.IsValid == true;

    public bool CanInteract => !IsBusy;

    /// <summary>
    /// Constant, so closing is not blocked during a download.
    /// </summary>
    public bool CanClose => true;

    public bool IsBusy
    {
        get => isBusy;
        set
        {
            // Every computed property that reads IsBusy is raised here so buttons enable and
            // disable together.
            if (SetProperty(ref isBusy, value))
            {
                OnPropertyChanged(nameof(CanDownload));
                OnPropertyChanged(nameof(CanInteract));
                OnPropertyChanged(nameof(AreaMessage));
            }
        }
    }

    public double ProgressValue
    {
        get => progressValue;
        set => SetProperty(ref progressValue, value, nameof(ProgressValue));
    }

    public bool IsProgressIndeterminate
    {
        get => isProgressIndeterminate;
        set => SetProperty(ref isProgressIndeterminate, value, nameof(IsProgressIndeterminate));
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value ?? string.Empty, nameof(StatusText));
    }

    public MapDataDownloadRequest ToRequest()
    {
        // Builds a new request from the current values; RunDownloadAsync and ToDialogResult both
        // use it, so a download sees the settings as they stand when it starts.
        return new MapDataDownloadRequest
        {
            Projection = Projection,
            Datum = Datum,
            Zone = Zone,
            DoNotUseReferencePoint = DoNotUseReferencePoint,
            ReferencePoint = ReferencePoint,
            DrawingNorth = DrawingNorth,
            DrawingEast = DrawingEast,
            GoogleEarthLatitude = GoogleEarthLatitude,
            GoogleEarthLongitude = GoogleEarthLongitude,
            SimplifyGeometry = SimplifyGeometry,
            MergeWithExistingLayers = MergeWithExistingLayers,
            RemoveDuplicates = RemoveDuplicates,
            Tolerance = Tolerance,
            SatelliteImagery = SatelliteImagery,
            SatelliteSource = SatelliteSource,
            DownloadDem = DownloadDem,
            AddHillshade = AddHillshade,
            DemSource = DemSource,
            DemResolution = DemResolution,
            DemLayer = DemLayer,
            CreateDemPointGrid = CreateDemPointGrid,
            RoadsAndStreets = RoadsAndStreets,
            Buildings = Buildings,
            WaterFeatures = WaterFeatures,
            AdministrativeBoundaries = AdministrativeBoundaries,
            LandUse = LandUse,
            Railways = Railways,
            RailwayDetailSource = RailwayDetailSource,
            AutoCreateLayers = AutoCreateLayers,
            RoadsLayer = RoadsLayer,
            BuildingsLayer = BuildingsLayer,
            WaterLayer = WaterLayer,
            AdministrativeBoundariesLayer = AdministrativeBoundariesLayer,
            LandUseLayer = LandUseLayer,
            RailwaysLayer = RailwaysLayer,
            SelectedArea = SelectedArea
        };
    }

    public MapDataDownloadDialogResult ToDialogResult(MapDataDownloadDialogAction action)
    {
        return new MapDataDownloadDialogResult(action, ToRequest());
    }

    /// <summary>
    /// Returns false only when no delegate is set; every other path, including an invalid area,
    /// cancellation and failure, returns true and leaves the outcome in StatusText.
    /// </summary>
    public async Task<bool> RunDownloadAsync()
    {
        if (DownloadAndInsertAsync is null)
        {
            return false;
        }

        // An invalid area is reported without entering the busy state or touching progress.
        if (SelectedArea is not { IsValid: true })
        {
            StatusText = Strings.Get("csii._u");
            return true;
        }

        IsBusy = true;
        IsProgressIndeterminate = false;
        ProgressValue = 0;
        // Disposes any source still left over before creating the one this run will cancel.
        downloadCancellationTokenSource?.Dispose();
        downloadCancellationTokenSource = new CancellationTokenSource();

        try
        {
            // Progress<T> posts callbacks to the synchronization context captured here, so when
            // this method starts on the UI thread, ReportProgress also runs there.
            Progress<MapDataDownloadProgress> progress = new(ReportProgress);
            MapDataDownloadResult result = await DownloadAndInsertAsync(ToRequest(), progress, downloadCancellationTokenSource.Token);
            StatusText = result.StatusMessage;
            // On success the bar jumps to 100; on a reported failure it keeps the last percentage
            // the delegate reported.
            ProgressValue = result.Succeeded ? 100 : ProgressValue;
            IsProgressIndeterminate = false;
            return true;
        }
        catch (OperationCanceledException)
        {
            // Reached when the delegate lets the cancellation exception escape; if it returns
            // normally after cancellation, the result's own message is shown instead.
            StatusText = Strings.Get("csii._v");
            IsProgressIndeterminate = false;
            return true;
        }
        catch (Exception ex)
        {
            // Any other exception is shown as a fixed prefix followed by its message rather than
            // rethrown.
            StatusText = Strings.Get("csii._w") + ex.Message;
            IsProgressIndeterminate = false;
            return true;
        }
        finally
        {
            // Runs on every path, so the dialog is idle again and the source is disposed and
            // cleared, which makes a later CancelDownload return false.
            IsBusy = false;
            downloadCancellationTokenSource?.Dispose();
            downloadCancellationTokenSource = null;
        }
    }

    public bool CancelDownload()
    {
        // Nothing to cancel unless a download is in flight.
        if (!IsBusy || downloadCancellationTokenSource is null)
        {
            return false;
        }

        StatusText = Strings.Get("csii._x");
        // Cancellation is cooperative and may take a while, so the bar switches to indeterminate
        // until RunDownloadAsync resets it.
        IsProgressIndeterminate = true;
        // Only signals the token; the delegate decides when to stop and how to end.
        downloadCancellationTokenSource.Cancel();
        return true;
    }

    private void AddReferencePoint()
    {
        // All four fields must be filled in; they are not parsed here, so non-numeric text is
        // saved as typed.
        if (string.IsNullOrWhiteSpace(DrawingNorth) ||
            string.IsNullOrWhiteSpace(DrawingEast) ||
            string.IsNullOrWhiteSpace(GoogleEarthLatitude) ||
            string.IsNullOrWhiteSpace(GoogleEarthLongitude))
        {
            StatusText = Strings.Get("csii._y");
            return;
        }

        // A saved list that could not be read is not overwritten with the new point alone.
        if (referencePointsUnreadable)
        {
            StatusText = Strings.Get("csii._18");
            return;
        }

        // The name is a fixed prefix plus local time down to the second, so two points added
        // within the same second get the same name.
        string referenceName = $"{Strings.Get("csii._z")}{DateTime.Now:yyyyMMddHHmmss}";
        ReferencePointData data = new()
        {
            ReferenceName = referenceName,
            Northing = DrawingNorth,
            Easting = DrawingEast,
            Latitude = GoogleEarthLatitude,
            Longitude = GoogleEarthLongitude
        };

        // The record is always added, but a name already in the list is not shown twice; with a
        // repeated name, lookups find the earlier record first.
        referencePointDataList.Add(data);
        if (!ReferencePointOptions.Contains(referenceName))
        {
            ReferencePointOptions.Add(referenceName);
        }

        // The whole list, loaded records included, is rewritten on every add.
        SaveReferencePoints();
        // Selecting the new name runs SetReferenceCoordinates, which writes the same values back
        // and may update Zone from the longitude.
        ReferencePoint = referenceName;
        StatusText = Strings.Get("csii._10");
    }

    private void LoadReferencePoints()
    {
        // Both lists are cleared first so they always start from the same file contents.
        referencePointDataList.Clear();
        ReferencePointOptions.Clear();

        try
        {
            // Reading uses the fallback lookup, while SaveReferencePoints resolves the path with
            // ResolveLocalFile, so the file written may not be the one that was read.
            string path = SupportFileLocator.Shared.ResolveWithFallback(Strings.Get("csii._11"), false);
            // A missing file is not an error: the lists stay empty and saving remains allowed.
            if (File.Exists(path))
            {
                KmlReferencePointContainer? container = JsonSerializer.Deserialize<KmlReferencePointContainer>(File.ReadAllText(path), ReferencePointJsonOptions);
                if (container?.KmlReferencePoint is not null)
                {
                    // Records with a blank name are dropped, since they could never be selected.
                    referencePointDataList.AddRange(container.KmlReferencePoint.Where(static item => !string.IsNullOrWhiteSpace(item.ReferenceName)));
                }
            }
        }
        catch
        {
            // Any read or parse failure discards partial results and blocks later saves, so a
            // damaged file is left as it is.
            referencePointsUnreadable = true;
            referencePointDataList.Clear();
        }

        foreach (ReferencePointData item in referencePointDataList)
        {
            ReferencePointOptions.Add(item.ReferenceName);
        }

        if (string.IsNullOrWhiteSpace(ReferencePoint) && ReferencePointOptions.Count > 0)
        {
            // Writes the field directly to default to the first saved point without running the
            // setter; the constructor calls SetReferenceCoordinates right afterwards.
            referencePoint = ReferencePointOptions[0];
            OnPropertyChanged(nameof(ReferencePoint));
        }
    }

    private void SetReferenceCoordinates()
    {
        // Names match ignoring case, and the first matching record wins.
        ReferencePointData? item = referencePointDataList.FirstOrDefault(entry =>
            entry.ReferenceName.Equals(ReferencePoint, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return;
        }

        DrawingNorth = item.Northing;
        DrawingEast = item.Easting;
        GoogleEarthLatitude = item.Latitude;
        GoogleEarthLongitude = item.Longitude;

        // The longitude is parsed with the invariant culture, so "121.5" works but "121,5" does
        // not and leaves Zone unchanged. Each bucket is half-open: 121.5 is not below 120 but is
        // below 122 and gets SupportedZones[2]; exactly 118 gets index 1; anything from 126 up, or
        // any value below 118 including negatives, gets the last or first entry.
        if (double.TryParse(item.Longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
        {
            Zone = longitude switch
            {
                < 118 => PhilippineGridConverter.SupportedZones[0],
                < 120 => PhilippineGridConverter.SupportedZones[1],
                < 122 => PhilippineGridConverter.SupportedZones[2],
                < 124 => PhilippineGridConverter.SupportedZones[3],
                < 126 => PhilippineGridConverter.SupportedZones[4],
                _ => PhilippineGridConverter.SupportedZones[5]
            };
        }
    }

    private void SaveReferencePoints()
    {
        try
        {
            string path = SupportFileLocator.Shared.ResolveLocalFile(Strings.Get("csii._11"), false);
            // The directory is created first so the write does not fail when the folder does not
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            KmlReferencePointContainer container = new()
            {
                KmlReferencePoint = referencePointDataList
            };
            // The container wraps the live list, so the file always mirrors referencePointDataList
            // exactly.
            File.WriteAllText(path, JsonSerializer.Serialize(container, ReferencePointJsonOptions));
        }
        catch
        {
            // A save failure is reported only through the status text; the in-memory list keeps
            // the new point.
            StatusText = Strings.Get("csii._18");
        }
    }

    private void ReportProgress(MapDataDownloadProgress progress)
    {
        StatusText = progress.Message;
        // The delegate's percentage is assigned as given, with no clamping to a range.
        ProgressValue = progress.Percent;
        IsProgressIndeterminate = progress.IsIndeterminate;
    }
}
