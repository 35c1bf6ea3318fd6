/*
 * Backs an orthophoto import dialog: the user picks image files, reviews the metadata the importer
 * reads from each one, and adjusts placement settings before the dialog hands a list of placement
 * records back to its caller. Changing the selection reloads the metadata fields and the preview
 * bitmap, then recomputes the coordinate preview. Every editable text field validates itself and
 * refreshes the computed coordinates on each change, so the status line always shows either the
 * first validation error or the importer's preview message. The prepare command builds one
 * placement record per image from shared settings, stores them in PreparedPlacements, and raises
 * RequestClose with true; the close command raises it with false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using App.LotAdjustment;
using Avalonia.Media.Imaging;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class OrthophotoImportDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies datum options, extension checks, metadata extraction, coordinate previews,
    /// nearest-datum lookup and placement records; the constructor reads its datum list once.
    /// </summary>
    private readonly OrthophotoImporter orthophotoImporter;
    private OrthophotoImageItem? selectedOrthophoto;
    private OrthophotoDatumOption selectedDatum;
    private string metadataLatitude = string.Empty;
    private string metadataLongitude = string.Empty;
    private string metadataCaptureDate = string.Empty;
    private string metadataPixelSize = string.Empty;
    private string metadataImageSize = string.Empty;
    private string prsLatitude = string.Empty;
    private string prsLongitude = string.Empty;
    private string gridNorthing = string.Empty;
    private string gridEasting = string.Empty;
    /// <summary>
    /// Text-backed numeric fields start from table strings and are parsed with the invariant
    /// culture whenever they are read.
    /// </summary>
    private string statusMessage = StringTable.ENd();
    private string metadataStatusMessage = StringTable.ENE();
    private string manualLatitude = StringTable.cvv();
    private string manualLongitude = StringTable.cvv();
    private string northRotation = StringTable.BJH();
    private string transparencyText = StringTable.n();
    private string offsetX = StringTable.BJH();
    private string offsetY = StringTable.BJH();
    private string targetLayer = StringTable.CfE();
    private bool autoZoomToImage = true;
    private bool useMetadata = true;
    private Bitmap? previewImage;
    /// <summary>
    /// Single backing delegate for the RequestClose event; it is invoked with null-propagation, so
    /// nothing happens when no handler is attached.
    /// </summary>
    private Action<bool>? requestClose;
    private readonly ObservableCollection<OrthophotoImageItem> orthophotos = new ObservableCollection<OrthophotoImageItem>();
    private readonly ObservableCollection<OrthophotoDatumOption> datumOptions;
    private readonly ObservableCollection<string> targetLayers;
    private readonly Func<Task<IReadOnlyList<string>>> browseFilesAsync;
    private readonly ICommand browseCommand;
    private readonly ICommand removeCommand;
    private readonly ICommand recalculateCommand;
    private readonly ICommand prepareCommand;
    private readonly ICommand closeCommand;
    /// <summary>
    /// Stays empty until a prepare succeeds, so a caller that sees the dialog close with false gets
    /// no records.
    /// </summary>
    private IReadOnlyList<OrthophotoPlacementRecord> preparedPlacements = Array.Empty<OrthophotoPlacementRecord>();

    public event Action<bool>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    /// <summary>
    /// The datum list must not be empty: when no option matches the preferred key, the fallback
    /// indexes datumOptions[0]. The target layer prefers one of two default names matched
    /// case-insensitively, then the first listed layer, then the first default name.
    /// </summary>
    public OrthophotoImportDialogViewModel(OrthophotoImporter surveyService, IEnumerable<string> existingLayers, Func<Task<IReadOnlyList<string>>> browseFilesAsync)
    {
        this.orthophotoImporter = surveyService;
        this.browseFilesAsync = browseFilesAsync;
        datumOptions = new ObservableCollection<OrthophotoDatumOption>(surveyService.DatumOptions);
        targetLayers = new ObservableCollection<string>(DistinctLayers(existingLayers));
        selectedDatum = datumOptions.FirstOrDefault(x => x.Key == StringTable.boJ()) ?? datumOptions[0];
        targetLayer = TargetLayers.FirstOrDefault(x => x.Equals(StringTable.CfE(), StringComparison.OrdinalIgnoreCase))
                      ?? TargetLayers.FirstOrDefault(x => x.Equals(StringTable.CmL(), StringComparison.OrdinalIgnoreCase))
                      ?? TargetLayers.FirstOrDefault()
                      ?? StringTable.CfE();
        // Files are added one at a time; each accepted file becomes the selection, so after a
        // multi-file browse the last accepted file is selected and its metadata is shown.
        browseCommand = new AsyncRelayCommand(async _ =>
        {
            var paths = await this.browseFilesAsync();
            var added = 0;
            foreach (var path in paths.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                // A path already in the list, compared ignoring case, is skipped silently with no
                // status message.
                if (Orthophotos.Any(x => x.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // An unsupported file only sets the status line to its name and does not stop the
                // loop, so a later valid file can overwrite that message.
                if (!this.orthophotoImporter.IsSupportedExtension(path))
                {
                    StatusMessage = StringTable.FNZ() + Path.GetFileName(path);
                    continue;
                }
                var metadata = this.orthophotoImporter.ExtractMetadata(path);
                var item = new OrthophotoImageItem(path, metadata);
                Orthophotos.Add(item);
                SelectedOrthophoto = item;
                added++;
            }
            if (added > 0)
                StatusMessage = added == 1 ? StringTable.FnA() : added + StringTable.FNz();
            NotifyCommands();
        });
        // After removal the selection moves to the item that now sits at the removed index, or to
        // the new last item. Removing index 2 from three items leaves two, and Math.Clamp(2, 0, 1)
        // selects index 1.
        removeCommand = new RelayCommand(_ =>
        {
            if (SelectedOrthophoto is null)
                return;
            var index = Orthophotos.IndexOf(SelectedOrthophoto);
            Orthophotos.Remove(SelectedOrthophoto);
            SelectedOrthophoto = Orthophotos.Count == 0 ? null : Orthophotos[Math.Clamp(index, 0, Orthophotos.Count - 1)];
            StatusMessage = StringTable.ENi();
            NotifyCommands();
        }, _ => SelectedOrthophoto is not null);
        recalculateCommand = new RelayCommand(_ => UpdateCalculatedCoordinates());
        // Input validation is evaluated before the empty-list check, but an empty list takes
        // priority when the status line is chosen.
        prepareCommand = new RelayCommand(_ =>
        {
            var validation = ValidateInputs();
            if (Orthophotos.Count == 0)
            {
                StatusMessage = StringTable.ENJ();
                return;
            }
            if (validation is not null)
            {
                StatusMessage = validation;
                NotifyCommands();
                return;
            }
            var placements = new List<OrthophotoPlacementRecord>();
            foreach (var item in Orthophotos)
            {
                // Every image is previewed with the same manual latitude and longitude and the
                // same datum; only its metadata differs.
                var preview = this.orthophotoImporter.BuildCoordinatePreview(item.Metadata, UseMetadata, ParseNullable(ManualLatitude), ParseNullable(ManualLongitude), SelectedDatum);
                // The first image without usable coordinates aborts the whole operation, so
                // PreparedPlacements keeps its earlier value and the dialog stays open.
                if (!HasInsertCoordinates(item))
                {
                    StatusMessage = StringTable.ENj() + item.FileName + StringTable.aRH();
                    NotifyCommands();
                    return;
                }
                placements.Add(this.orthophotoImporter.BuildPlacementRecord(item, BuildParameters(), preview));
            }
            // The status message is set before the close request, so it is only visible if the
            // dialog stays open after the handlers run.
            PreparedPlacements = placements;
            StatusMessage = StringTable.ENK() + placements.Count + StringTable.ENk();
            requestClose?.Invoke(true);
        }, _ => CanPrepare);
        closeCommand = new RelayCommand(_ => requestClose?.Invoke(false));
    }

    public ObservableCollection<OrthophotoImageItem> Orthophotos => orthophotos;
    public ObservableCollection<OrthophotoDatumOption> DatumOptions => datumOptions;
    public ObservableCollection<string> TargetLayers => targetLayers;
    public IReadOnlyList<OrthophotoPlacementRecord> PreparedPlacements { get => preparedPlacements; private set => preparedPlacements = value; }
    public Func<Task<IReadOnlyList<string>>> BrowseFilesAsync => browseFilesAsync;
    public ICommand BrowseCommand => browseCommand;
    public ICommand RemoveCommand => removeCommand;
    public ICommand RecalculateCommand => recalculateCommand;
    public ICommand PrepareCommand => prepareCommand;
    public ICommand CloseCommand => closeCommand;
    public OrthophotoImageItem? SelectedOrthophoto
    {
        get => selectedOrthophoto;
        set
        {
            // The order matters: loading metadata may switch UseMetadata, fill the manual
            // coordinates and change the datum, and each of those setters already recalculates.
            // The final recalculation covers a selection whose metadata changed none of them.
            if (!SetProperty(ref selectedOrthophoto, value)) return;
            LoadMetadataIntoDialog();
            UpdatePreview();
            NotifyCommands();
            UpdateCalculatedCoordinates();
        }
    }
    public OrthophotoDatumOption SelectedDatum
    {
        get => selectedDatum;
        // Null is ignored so that a binding that clears its selection cannot leave the dialog
        // without a datum.
        set { if (value is not null && SetProperty(ref selectedDatum, value)) UpdateCalculatedCoordinates(); }
    }
    public string MetadataLatitude { get => metadataLatitude; private set => SetProperty(ref metadataLatitude, value); }
    public string MetadataLongitude { get => metadataLongitude; private set => SetProperty(ref metadataLongitude, value); }
    public string MetadataCaptureDate { get => metadataCaptureDate; private set => SetProperty(ref metadataCaptureDate, value); }
    public string MetadataPixelSize { get => metadataPixelSize; private set => SetProperty(ref metadataPixelSize, value); }
    public string MetadataImageSize { get => metadataImageSize; private set => SetProperty(ref metadataImageSize, value); }
    public string ManualLatitude
    {
        get => manualLatitude;
        // ManualLatitudeValue is raised as well because it is derived from this text; the same
        // pattern is used for each text and value pair below.
        set { if (SetProperty(ref manualLatitude, value)) { OnPropertyChanged(nameof(ManualLatitudeValue)); UpdateCalculatedCoordinates(); } }
    }

    public decimal ManualLatitudeValue
    {
        // Unparsable text reads as 0, so a numeric editor shows zero while the text field still
        // holds the invalid input that validation reports.
        get => (decimal?)ParseNullable(ManualLatitude) ?? 0m;
        // Writing the numeric form replaces the text with its invariant-culture representation,
        // which passes back through the text setter and its recalculation.
        set => ManualLatitude = value.ToString(CultureInfo.InvariantCulture);
    }
    public string ManualLongitude
    {
        get => manualLongitude;
        set { if (SetProperty(ref manualLongitude, value)) { OnPropertyChanged(nameof(ManualLongitudeValue)); UpdateCalculatedCoordinates(); } }
    }
    public decimal ManualLongitudeValue
    {
        get => (decimal?)ParseNullable(ManualLongitude) ?? 0m;
        set => ManualLongitude = value.ToString(CultureInfo.InvariantCulture);
    }
    public string NorthRotation
    {
        get => northRotation;
        set { if (SetProperty(ref northRotation, value)) { OnPropertyChanged(nameof(NorthRotationValue)); UpdateCalculatedCoordinates(); } }
    }
    public decimal NorthRotationValue
    {
        get => (decimal?)ParseNullable(NorthRotation) ?? 0m;
        set => NorthRotation = value.ToString(CultureInfo.InvariantCulture);
    }
    public string TransparencyText
    {
        get => transparencyText;
        set { if (SetProperty(ref transparencyText, value)) { OnPropertyChanged(nameof(TransparencyPercent)); OnPropertyChanged(nameof(TransparencyDisplay)); UpdateCalculatedCoordinates(); } }
    }
    public double TransparencyPercent
    {
        // Not clamped on read: the text "150" reads as 150 here, even though validation rejects
        // it.
        get => ParseNullable(TransparencyText) ?? 0;
        // Values from a numeric control are clamped before being stored, so setting 150 stores
        // "100" and setting -5 stores "0".
        set => TransparencyText = Math.Clamp(value, 0, 100).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Uses the current culture for the number, unlike the invariant formatting used for the stored
    /// text.
    /// </summary>
    public string TransparencyDisplay => TransparencyPercent.ToString() + StringTable.BBz();
    public string OffsetX
    {
        get => offsetX;
        set { if (SetProperty(ref offsetX, value)) { OnPropertyChanged(nameof(OffsetXValue)); UpdateCalculatedCoordinates(); } }
    }
    public decimal OffsetXValue
    {
        get => (decimal?)ParseNullable(OffsetX) ?? 0m;
        set => OffsetX = value.ToString(CultureInfo.InvariantCulture);
    }
    public string OffsetY
    {
        get => offsetY;
        set { if (SetProperty(ref offsetY, value)) { OnPropertyChanged(nameof(OffsetYValue)); UpdateCalculatedCoordinates(); } }
    }
    public decimal OffsetYValue
    {
        get => (decimal?)ParseNullable(OffsetY) ?? 0m;
        set => OffsetY = value.ToString(CultureInfo.InvariantCulture);
    }
    public string? TargetLayer
    {
        get => targetLayer;
        // Only the command state is refreshed here, because the layer affects whether prepare may
        // run but not the computed coordinates.
        set { if (SetProperty(ref targetLayer, value)) NotifyCommands(); }
    }
    public bool AutoZoomToImage
    {
        get => autoZoomToImage;
        set => SetProperty(ref autoZoomToImage, value);
    }
    public bool UseMetadata
    {
        get => useMetadata;
        set
        {
            if (!SetProperty(ref useMetadata, value))
                return;
            // Turning metadata use back on overwrites any manual coordinates with the selected
            // image's own location, when it has one.
            if (value && (SelectedOrthophoto?.Metadata.HasGeoLocation ?? false))
            {
                ManualLatitude = FormatNullable(SelectedOrthophoto.Metadata.Latitude);
                ManualLongitude = FormatNullable(SelectedOrthophoto.Metadata.Longitude);
            }
            UpdateCalculatedCoordinates();
            OnPropertyChanged(nameof(IsManualCoordinateEnabled));
        }
    }
    /// <summary>
    /// Manual entry stays enabled whenever the selection has no geolocation, even while UseMetadata
    /// is on, because there is nothing to take from the metadata.
    /// </summary>
    public bool IsManualCoordinateEnabled => !UseMetadata || !(SelectedOrthophoto?.Metadata.HasGeoLocation ?? false);
    public bool IsUseMetadataEnabled => SelectedOrthophoto?.Metadata.HasGeoLocation ?? false;
    public string PrsLatitude { get => prsLatitude; private set => SetProperty(ref prsLatitude, value); }
    public string PrsLongitude { get => prsLongitude; private set => SetProperty(ref prsLongitude, value); }
    public string GridNorthing { get => gridNorthing; private set => SetProperty(ref gridNorthing, value); }
    public string GridEasting { get => gridEasting; private set => SetProperty(ref gridEasting, value); }
    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public string MetadataStatusMessage { get => metadataStatusMessage; private set => SetProperty(ref metadataStatusMessage, value); }
    public Bitmap? PreviewImage
    {
        get => previewImage;
        private set { if (SetProperty(ref previewImage, value)) OnPropertyChanged(nameof(HasPreviewImage)); }
    }
    public bool HasPreviewImage => PreviewImage is not null;
    /// <summary>
    /// Each read revalidates all inputs and builds a coordinate preview for every image that lacks
    /// a valid coordinate system, so its cost grows with the number of images.
    /// </summary>
    public bool CanPrepare => Orthophotos.Count > 0 && ValidateInputs() is null && Orthophotos.All(HasInsertCoordinates);

    private void LoadMetadataIntoDialog()
    {
        var metadata = SelectedOrthophoto?.Metadata;
        if (metadata is null)
        {
            // Without a selection, every metadata field is cleared and both enablement flags are
            // re-raised, because they depend on the selection.
            MetadataLatitude = MetadataLongitude = MetadataCaptureDate = MetadataPixelSize = MetadataImageSize = string.Empty;
            MetadataStatusMessage = StringTable.ENE();
            OnPropertyChanged(nameof(IsManualCoordinateEnabled));
            OnPropertyChanged(nameof(IsUseMetadataEnabled));
            return;
        }
        // Geographic and projected locations are wrapped in different table strings around the raw
        // value; a missing location shows a placeholder string instead.
        MetadataLatitude = metadata.HasGeoLocation ? (!metadata.IsGeographic ? StringTable.ENL() + metadata.Latitude.GetValueOrDefault().ToString() + StringTable.Cxk() : StringTable.ENl() + metadata.Latitude.GetValueOrDefault().ToString() + StringTable.X()) : StringTable.cGi();
        MetadataLongitude = metadata.HasGeoLocation ? (!metadata.IsGeographic ? StringTable.ENM() + metadata.Longitude.GetValueOrDefault().ToString() + StringTable.Cxk() : StringTable.ENm() + metadata.Longitude.GetValueOrDefault().ToString() + StringTable.X()) : StringTable.cGi();
        MetadataCaptureDate = string.IsNullOrWhiteSpace(metadata.CaptureDate) ? StringTable.cGi() : metadata.CaptureDate!;
        MetadataPixelSize = metadata.PixelSizeMeters.HasValue ? metadata.PixelSizeMeters.Value.ToString() + StringTable.cFl() : StringTable.cGi();
        MetadataImageSize = metadata.WidthPixels > 0 && metadata.HeightPixels > 0 ? GetImageSizeText(metadata) : StringTable.bHP();
        // Without a projection name, the importer's own validation message is shown; with one, the
        // EPSG code is appended only when it is known.
        MetadataStatusMessage = string.IsNullOrWhiteSpace(metadata.ProjectionName)
            ? metadata.ValidationMessage
            : !metadata.EpsgCode.HasValue ? StringTable.ENN() + metadata.ProjectionName : StringTable.ENN() + metadata.ProjectionName + StringTable.ENn() + metadata.EpsgCode.Value + StringTable.Bbb();
        if (metadata.HasGeoLocation)
        {
            // A geolocated image forces metadata use back on and copies its location into the
            // manual fields, replacing whatever the user had typed for the previous image.
            UseMetadata = true;
            ManualLatitude = FormatNullable(metadata.Latitude);
            ManualLongitude = FormatNullable(metadata.Longitude);
            // Only geographic coordinates are passed to the nearest-datum lookup, which receives
            // the longitude alone; projected images keep the current datum.
            if (metadata.IsGeographic)
                SelectedDatum = this.orthophotoImporter.FindNearestDatum(metadata.Longitude!.Value);
        }
        OnPropertyChanged(nameof(IsManualCoordinateEnabled));
        OnPropertyChanged(nameof(IsUseMetadataEnabled));
    }

    private void UpdatePreview()
    {
        // Cleared first so the previous image never remains visible while a new one loads or after
        // a load fails.
        PreviewImage = null;
        var path = SelectedOrthophoto?.FilePath;
        if (string.IsNullOrWhiteSpace(path))
            return;
        // Any failure while decoding the bitmap leaves the preview empty instead of surfacing an
        // error; HasPreviewImage then reports false.
        try { PreviewImage = new Avalonia.Media.Imaging.Bitmap(path); } catch { PreviewImage = null; }
    }

    private void UpdateCalculatedCoordinates()
    {
        var validation = ValidateInputs();
        if (validation is not null)
        {
            // On invalid input the computed fields are blanked, so stale coordinates are never
            // shown next to an error message.
            PrsLatitude = PrsLongitude = GridNorthing = GridEasting = string.Empty;
            StatusMessage = validation;
            NotifyCommands();
            return;
        }
        // The preview is computed for the selected image only; with no selection, null metadata is
        // passed and the importer decides the result.
        var preview = this.orthophotoImporter.BuildCoordinatePreview(SelectedOrthophoto?.Metadata, UseMetadata, ParseNullable(ManualLatitude), ParseNullable(ManualLongitude), SelectedDatum);
        PrsLatitude = FormatNullable(preview.PrsLatitude);
        PrsLongitude = FormatNullable(preview.PrsLongitude);
        GridNorthing = FormatWhole(preview.GridNorthing);
        GridEasting = FormatWhole(preview.GridEasting);
        StatusMessage = preview.Message;
        NotifyCommands();
    }

    private OrthophotoInsertionParameters BuildParameters()
    {
        // Unparsable numbers fall back to 0 here. TargetLayer is asserted non-null because this
        // method is only reached after ValidateInputs has rejected a blank layer.
        return new OrthophotoInsertionParameters
        {
            Datum = SelectedDatum,
            NorthRotationDegrees = ParseNullable(NorthRotation) ?? 0,
            TransparencyPercent = TransparencyPercent,
            OffsetX = ParseNullable(OffsetX) ?? 0,
            OffsetY = ParseNullable(OffsetY) ?? 0,
            TargetLayer = TargetLayer!,
            AutoZoom = AutoZoomToImage,
            UseMetadata = UseMetadata,
            OverrideLatitude = ParseNullable(ManualLatitude),
            OverrideLongitude = ParseNullable(ManualLongitude)
        };
    }

    /// <summary>
    /// Only commands created as RelayCommand are refreshed; the browse command is an
    /// AsyncRelayCommand and is not touched here.
    /// </summary>
    private void NotifyCommands()
    {
        (removeCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (prepareCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private static IEnumerable<string> DistinctLayers(IEnumerable<string> existing)
    {
        // Adds two default layer names to the existing list, then trims, removes blanks and
        // duplicates ignoring case, and sorts. For example, "b ", "B" and "a" become "a" and "b"
        // along with the defaults; the first spelling seen is the one kept.
        return existing.Append(StringTable.CfE()).Append(StringTable.CmL()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
    }

    private string? ValidateInputs()
    {
        var item = SelectedOrthophoto;
        if (item is not null)
        {
            var metadata = item.Metadata;
            // Manual coordinates are checked only when metadata use is off or the metadata cannot
            // place the image, meaning it has neither a geographic location nor a valid projected
            // coordinate system.
            var metadataHasGeographicLocation = UseMetadata && metadata is not null && metadata.HasGeoLocation && metadata.IsGeographic;
            var projectedMetadata = UseMetadata && metadata?.GeoTiffCoordinateSystem?.IsValid == true && !metadata.IsGeographic;
            if (!metadataHasGeographicLocation && !projectedMetadata)
            {
                // Bounds are inclusive, so a latitude of -90 passes while 90.5 fails with a
                // message that includes the limits.
                if (!ValidateNumber(ManualLatitude, -90, 90, StringTable.YG(), out var latitudeError)) return latitudeError;
                if (!ValidateNumber(ManualLongitude, -180, 180, StringTable.YH(), out var longitudeError)) return longitudeError;
            }
        }
        // Rotation may be any finite number; it is not limited to a 0 to 360 range.
        if (!ValidateNumber(NorthRotation, StringTable.ENO(), out var north, out var error)) return error;
        if (!double.IsFinite(north)) return StringTable.ENo();
        if (!ValidateNumber(TransparencyText, StringTable.cfi(), out var transparency, out error)) return error;
        // Transparency must lie within 0 to 100 inclusive; the offsets below only need to parse.
        if (transparency is < 0 or > 100) return StringTable.ENP();
        if (!ValidateNumber(OffsetX, StringTable.KI(), out _, out error)) return error;
        if (!ValidateNumber(OffsetY, StringTable.KJ(), out _, out error)) return error;
        if (string.IsNullOrWhiteSpace(TargetLayer)) return StringTable.ENp();
        // Null means every check passed; otherwise the message from the first failing check is
        // returned, so only one error is shown at a time.
        return null;
    }

    private bool HasInsertCoordinates(OrthophotoImageItem item)
    {
        // Metadata with a valid coordinate system counts as placeable without building a preview.
        if (UseMetadata && item.Metadata.GeoTiffCoordinateSystem?.IsValid == true)
            return true;
        return orthophotoImporter.BuildCoordinatePreview(item.Metadata, UseMetadata, ParseNullable(ManualLatitude), ParseNullable(ManualLongitude), SelectedDatum).HasCoordinates;
    }

    /// <summary>
    /// Parses first, so non-numeric text reports the parse message rather than the range message.
    /// Both limits are written into the message with current-culture formatting.
    /// </summary>
    private static bool ValidateNumber(string text, double min, double max, string label, out string? message)
    {
        if (!ValidateNumber(text, label, out var value, out message))
            return false;
        if (value < min || value > max)
        {
            message = label + StringTable.ENQ() + min.ToString() + StringTable.CBJ() + max.ToString() + StringTable.ENq();
            return false;
        }
        message = null;
        return true;
    }

    private static bool ValidateNumber(string text, string label, out double value, out string? message)
    {
        // Invariant culture with NumberStyles.Float accepts signs, a decimal point and exponents
        // such as "1e3", but not group separators, so "1,5" fails. Text such as "NaN" parses but
        // is rejected by the finiteness check.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !double.IsFinite(value))
        {
            message = label + StringTable.ENR();
            return false;
        }
        message = null;
        return true;
    }

    /// <summary>
    /// Both formatters write the full invariant-culture value and return an empty string for null;
    /// a northing of 123.7 is shown as "123.7".
    /// </summary>
    private static string FormatNullable(double? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    private static string FormatWhole(double? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Builds the pixel dimensions and, when a pixel size is known, the ground size: 4000 by 3000
    /// pixels at 0.05 m gives 200 by 150 metres.
    /// </summary>
    private static string GetImageSizeText(OrthophotoMetadata metadata)
    {
        var text = metadata.WidthPixels + StringTable.ENr() + metadata.HeightPixels + StringTable.ENS();
        if (metadata.PixelSizeMeters.HasValue)
        {
            var widthMeters = metadata.WidthPixels * metadata.PixelSizeMeters.Value;
            var heightMeters = metadata.HeightPixels * metadata.PixelSizeMeters.Value;
            text += StringTable.bKD() + widthMeters.ToString() + StringTable.bqr() + heightMeters.ToString() + StringTable.bqs();
        }
        return text;
    }

    /// <summary>
    /// Uses the same parsing rules as ValidateNumber but without the finiteness check, so invalid
    /// text becomes null, which callers turn into 0 or pass on as an unset override.
    /// </summary>
    private static double? ParseNullable(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
}
