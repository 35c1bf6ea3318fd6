/*
 * Drives a dialog for cutting sections through TIN surfaces in a CAD drawing. It lists the
 * drawing's TIN surfaces as rows and keeps a single base row. It also holds the sampling and
 * exaggeration settings. Some commands act in place: clearing section entities, showing a section
 * summary, and exporting volume sections to CSV from a project file in the active drawing's
 * folder. The rest close the dialog by sending RequestClose a snapshot from BuildResult. Reloading
 * surfaces keeps each row's state by matching object handles. Text for the user goes out through
 * MessageRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using App.Validation;
using CadImport;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed class TinSectionDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The drawing is read by TinSurfaceService when surfaces load, and edited by
    /// TinSectionOutputService when sections are cleared.
    /// </summary>
    private readonly CadDrawing _document;
    /// <summary>
    /// May be null or blank, in which case ResolveActiveDrawingFolder returns null and the summary
    /// and export steps stop early.
    /// </summary>
    private readonly string? _activeDrawingPath;
    /// <summary>
    /// Multicast delegate built by the RequestClose accessors; commands call it with
    /// null-conditional invoke, so with no subscriber a close command does nothing.
    /// </summary>
    private Action<TinSectionDialogResult>? _requestClose;
    private Action<string, string>? _messageRequested;
    /// <summary>
    /// Holds one of the literal keys "Single", "Multiple" or "TINVS"; the visibility properties
    /// compare against these exact strings and BuildResult passes the key on.
    /// </summary>
    private string _activePanel = "Single";
    private string _surfaceSelectionStatus = "Loading surfaces...";
    private string _statusText = "Select a saved TIN surface, then pick a section line or alignment.";
    private string _sectionInfo = "track i";
    private string _alignmentInfo = "track i";
    private string _profileAlignmentInfo = "track i";
    private decimal _singleSampleInterval = 5.00m;
    private decimal _stationInterval = 20.00m;
    private decimal _sectionLength = 50.00m;
    private decimal _multiSampleInterval = 1.00m;
    private decimal _verticalExaggeration = 10.0m;
    private decimal _profileVerticalExaggeration = 10.0m;
    /// <summary>
    /// The default completes with false without showing anything, so until the host assigns
    /// ShowCrossSectionSettingsAsync both settings commands only update the status text.
    /// </summary>
    private Func<CrossSectionSettingsDialogViewModel, Task<bool>> _showCrossSectionSettingsAsync =
        _ => Task.FromResult(false);
    private readonly ObservableCollection<TinSectionSurfaceRowViewModel> _surfaceRows = new();
    private readonly ObservableCollection<string> _generatedSections = new();

    /// <summary>
    /// Loads surfaces last, so rows and the base flag exist before the view first reads
    /// HasBaseSurface through the pick commands' can-execute checks.
    /// </summary>
    public TinSectionDialogViewModel(CadDrawing document, string? activeDrawingPath = null)
    {
        _document = document;
        _activeDrawingPath = activeDrawingPath;
        ShowSingleCommand = new RelayCommand(_ => ActivePanel = "Single");
        ShowMultipleCommand = new RelayCommand(_ => ActivePanel = "Multiple");
        ShowProfileCommand = new RelayCommand(_ => ActivePanel = "TINVS");
        RefreshSurfacesCommand = new RelayCommand(_ => LoadSurfaces());
        // The pick, select, generate and drawing commands pass HasBaseSurface as their can-execute
        // check, so they report as runnable only while some row is the base.
        PickSectionLineCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildResult(TinSectionDialogAction.PickSectionLine)), _ => HasBaseSurface);
        SelectObjectCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildResult(TinSectionDialogAction.SelectObject)), _ => HasBaseSurface);
        CrossSectionSettingsCommand = new AsyncRelayCommand(_ => OpenCrossSectionSettingsAsync());
        ClearSectionCommand = new RelayCommand(_ =>
        {
            // Removes the TIN section entities from the drawing, then resets the section text and
            // empties the generated list so a later view reloads it from disk.
            var service = new TinSectionOutputService();
            var sectionCount = service.RemoveTinSectionEntities(_document);
            SectionInfo = "TIN vol";
            GeneratedSections.Clear();
            // The message depends on the removed count: a count of 1 gives "profile", 3 gives
            // "profiles", and 0 picks the second message.
            StatusText = sectionCount != 0
                ? $"Wrote {sectionCount} cross-section profile{(sectionCount == 1 ? "" : "s")} to VOLUME_CROSS_SECTIONS.JSON in the active drawing folder."
                : "No cross-sections generated from the current alignment.";
        });
        PickAlignmentCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildResult(TinSectionDialogAction.PickAlignment)), _ => HasBaseSurface);
        GenerateMultiSectionsCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildResult(TinSectionDialogAction.GenerateSections)), _ => HasBaseSurface);
        ViewSelectedSectionCommand = new RelayCommand(_ => LoadVolumeCrossSections());
        // Unlike the pick commands this one has no can-execute check, so it can close with no base
        // row and a null surface name in the result.
        SelectSavedSectionCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildResult(TinSectionDialogAction.UseSection)));
        ExportAllCommand = new RelayCommand(_ => ExportVolumeSectionsCsv());
        CreateCadDrawingsCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildResult(TinSectionDialogAction.CreateCadDrawings)), _ => HasBaseSurface);
        PickProfileAlignmentCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildResult(TinSectionDialogAction.PickProfileAlignment)), _ => HasBaseSurface);
        ProfileSettingsCommand = new AsyncRelayCommand(_ => OpenCrossSectionSettingsAsync());
        CloseCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildResult(TinSectionDialogAction.Close)));
        LoadSurfaces();
    }

    /// <summary>
    /// Explicit accessors store handlers in the private field so the commands can invoke it
    /// directly; Combine and Remove keep several subscribers.
    /// </summary>
    public event Action<TinSectionDialogResult>? RequestClose
    {
        add => _requestClose = (Action<TinSectionDialogResult>?)Delegate.Combine(_requestClose, value);
        remove => _requestClose = (Action<TinSectionDialogResult>?)Delegate.Remove(_requestClose, value);
    }

    public event Action<string, string>? MessageRequested
    {
        add => _messageRequested = (Action<string, string>?)Delegate.Combine(_messageRequested, value);
        remove => _messageRequested = (Action<string, string>?)Delegate.Remove(_messageRequested, value);
    }

    /// <summary>
    /// Host hook that shows the settings dialog for a fresh view model and returns whether it was
    /// accepted.
    /// </summary>
    public Func<CrossSectionSettingsDialogViewModel, Task<bool>> ShowCrossSectionSettingsAsync
    {
        get => _showCrossSectionSettingsAsync;
        set => _showCrossSectionSettingsAsync = value;
    }

    public ObservableCollection<TinSectionSurfaceRowViewModel> SurfaceRows => _surfaceRows;

    public ObservableCollection<string> GeneratedSections => _generatedSections;

    public ICommand ShowSingleCommand { get; }

    public ICommand ShowMultipleCommand { get; }

    public ICommand ShowProfileCommand { get; }

    public ICommand RefreshSurfacesCommand { get; }

    public ICommand PickSectionLineCommand { get; }

    public ICommand SelectObjectCommand { get; }

    public ICommand CrossSectionSettingsCommand { get; }

    public ICommand ClearSectionCommand { get; }

    public ICommand PickAlignmentCommand { get; }

    public ICommand GenerateMultiSectionsCommand { get; }

    public ICommand ViewSelectedSectionCommand { get; }

    public ICommand SelectSavedSectionCommand { get; }

    public ICommand ExportAllCommand { get; }

    public ICommand CreateCadDrawingsCommand { get; }

    public ICommand PickProfileAlignmentCommand { get; }

    public ICommand ProfileSettingsCommand { get; }

    public ICommand CloseCommand { get; }

    public bool IsSinglePanelVisible => ActivePanel == "Single";

    public bool IsMultiplePanelVisible => ActivePanel == "Multiple";

    public bool IsProfilePanelVisible => ActivePanel == "TINVS";

    /// <summary>
    /// Computed from the rows on every read, with no backing field, so LoadSurfaces raises its
    /// change by hand after rebuilding the collection.
    /// </summary>
    public bool HasBaseSurface => _surfaceRows.Any(row => row.IsBase);

    public string ActivePanel
    {
        get => _activePanel;
        private set
        {
            // Panel flags are raised only when SetProperty reports a real change; all three are
            // raised because any switch changes two of them.
            if (!SetProperty(ref _activePanel, value))
                return;
            OnPropertyChanged(nameof(IsSinglePanelVisible));
            OnPropertyChanged(nameof(IsMultiplePanelVisible));
            OnPropertyChanged(nameof(IsProfilePanelVisible));
        }
    }

    public string SurfaceSelectionStatus { get => _surfaceSelectionStatus; private set => SetProperty(ref _surfaceSelectionStatus, value); }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    public string SectionInfo { get => _sectionInfo; private set => SetProperty(ref _sectionInfo, value); }

    public string AlignmentInfo { get => _alignmentInfo; private set => SetProperty(ref _alignmentInfo, value); }

    public string ProfileAlignmentInfo { get => _profileAlignmentInfo; private set => SetProperty(ref _profileAlignmentInfo, value); }

    public decimal SingleSampleInterval { get => _singleSampleInterval; set => SetProperty(ref _singleSampleInterval, value); }

    public decimal StationInterval { get => _stationInterval; set => SetProperty(ref _stationInterval, value); }

    public decimal SectionLength { get => _sectionLength; set => SetProperty(ref _sectionLength, value); }

    public decimal MultiSampleInterval { get => _multiSampleInterval; set => SetProperty(ref _multiSampleInterval, value); }

    public decimal VerticalExaggeration
    {
        get => _verticalExaggeration;
        set
        {
            // The status line changes only when the value really changes, so setting the same
            // value again leaves the current status in place.
            if (SetProperty(ref _verticalExaggeration, value))
                StatusText = "Vertical " + value.ToString("F1") + "x (Norm";
        }
    }

    public decimal ProfileVerticalExaggeration { get => _profileVerticalExaggeration; set => SetProperty(ref _profileVerticalExaggeration, value); }

    /// <summary>
    /// Each row's flag is set to whether it is the given row, so a row from this collection ends up
    /// as the only base; the chosen row is also made visible.
    /// </summary>
    public void MakeBaseSurfaceRow(TinSectionSurfaceRowViewModel row)
    {
        foreach (var other in _surfaceRows)
            other.ApplyBaseFlag(other == row);
        row.Show = true;
        StatusText = "Settin";
    }

    private void LoadSurfaces()
    {
        StatusText = "Loadi";
        // Snapshots the current rows before clearing, keyed by handle without regard to case; for
        // "A1" and "a1" only the first row is kept, and rows with blank handles lose their state.
        var savedBySurface = _surfaceRows
            .Where(row => !string.IsNullOrWhiteSpace(row.ObjectHandle))
            .GroupBy(row => row.ObjectHandle, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Rows are rebuilt from the drawing each time, so surfaces no longer in the drawing drop
        // out and new ones appear with default state.
        _surfaceRows.Clear();
        var service = new TinSurfaceService();
        var surfaces = service.GetTinSurfaces(_document);
        foreach (var surface in surfaces)
        {
            var row = new TinSectionSurfaceRowViewModel(this, surface);
            if (savedBySurface.TryGetValue(row.ObjectHandle, out var saved))
                row.CopyStateFrom(saved);
            _surfaceRows.Add(row);
        }

        // With no surfaces the base change is still raised so bound commands see false.
        if (_surfaceRows.Count == 0)
        {
            SurfaceSelectionStatus = "No TIN";
            StatusText = "No TIN";
            OnPropertyChanged(nameof(HasBaseSurface));
            return;
        }

        // Keep the surface that was already the base after copying state. Otherwise fall back to
        // the first row. In both cases MakeBaseSurfaceRow leaves exactly one base row.
        if (!_surfaceRows.Any(row => row.IsBase))
        {
            MakeBaseSurfaceRow(_surfaceRows[0]);
        }
        else
        {
            // If several restored rows claim the base flag, the first in the new order wins and
            // MakeBaseSurfaceRow clears the rest.
            var existingBase = _surfaceRows.First(row => row.IsBase);
            MakeBaseSurfaceRow(existingBase);
        }

        SurfaceSelectionStatus = $"{_surfaceRows.Count}" + " TIN s";
        StatusText = $"Found {_surfaceRows.Count}" + " TIN ";
        OnPropertyChanged(nameof(HasBaseSurface));
    }

    /// <summary>
    /// Applies the chosen color and line style to the row and reports the change in the status
    /// line.
    /// </summary>
    public void ApplyRowStyle(TinSectionSurfaceRowViewModel row, string displayColor, string lineStyle)
    {
        row.DisplayColor = displayColor;
        row.LineStyle = lineStyle;
        StatusText = $"{"Updat"}{row.SurfaceName}" + " app";
    }

    private async Task OpenCrossSectionSettingsAsync()
    {
        // Each opening builds a new settings view model on a new CrossSectionConfigStore.
        var result = await _showCrossSectionSettingsAsync(new CrossSectionSettingsDialogViewModel(new CrossSectionConfigStore()));
        StatusText = result
            ? "Datum"
            : "Datum";
    }

    /// <summary>
    /// Reads the project file only when the in-memory list is empty; a second empty check catches a
    /// missing or sectionless file and sends a message instead of a blank list.
    /// </summary>
    private void LoadVolumeCrossSections()
    {
        if (_generatedSections.Count == 0)
            LoadExistingSectionSummary();
        if (_generatedSections.Count == 0)
        {
            _messageRequested?.Invoke("Volume materials", "Gener");
            return;
        }

        // Shows every summary line, one per line, under one caption.
        _messageRequested?.Invoke(
            "Volume materials",
            string.Join(Environment.NewLine, _generatedSections));
    }

    /// <summary>
    /// Each failed precondition sends a message and returns without writing; any exception from
    /// loading or writing is caught and reported as a message, not rethrown.
    /// </summary>
    private void ExportVolumeSectionsCsv()
    {
        try
        {
            var folder = ResolveActiveDrawingFolder();
            if (string.IsNullOrWhiteSpace(folder))
            {
                _messageRequested?.Invoke("Creat", "Open");
                return;
            }

            var projectPath = Path.Combine(folder, "VOLUME_CR");
            if (!File.Exists(projectPath))
            {
                _messageRequested?.Invoke("Creat", "No vol");
                return;
            }

            var project = new VolumeManagerService().LoadProject(projectPath);
            // With no sections nothing is written.
            if (project.Sections.Count == 0)
            {
                _messageRequested?.Invoke("Creat", "No vol");
                return;
            }

            // Name order: the project's base mesh name, then the base row's surface name, then
            // "TIN".
            var projectName = project.BaseTINMesh?.TINName ?? GetBaseSurfaceName();
            // The name is cleaned before joining, so "North Pad #2" becomes "NorthPad2" and the
            // file stays in the drawing folder.
            var targetPath = Path.Combine(folder, SanitizeFileNameSegment(projectName) + "_VOLUME_");
            WriteVolumeSectionsCsv(project, targetPath);
            StatusText = "Exter" + Path.GetFileName(targetPath);
            _messageRequested?.Invoke(
                "Creat",
                "Writt" + project.Sections.Count + "sec" + targetPath);
        }
        catch (Exception ex)
        {
            _messageRequested?.Invoke("Creat", "Creat" + ex.Message);
        }
    }

    /// <summary>
    /// Returns silently with no folder or file; the list is cleared only after a successful load,
    /// so a failed load leaves earlier lines in place and puts the error in the status.
    /// </summary>
    private void LoadExistingSectionSummary()
    {
        var folder = ResolveActiveDrawingFolder();
        if (string.IsNullOrWhiteSpace(folder))
            return;

        var projectPath = Path.Combine(folder, "VOLUME_CR");
        if (!File.Exists(projectPath))
            return;

        try
        {
            var project = new VolumeManagerService().LoadProject(projectPath);
            _generatedSections.Clear();
            // Sorted by station; "0.##" shows 12.5 as "12.5" and 100 as "100", and the count is
            // the base profile's point count, or 0 without a base profile.
            foreach (var section in project.Sections.OrderBy(s => s.StationNumber))
            {
                var overlayCount = section.BaseProfile?.Points.Count ?? 0;
                _generatedSections.Add("Secti" + section.StationNumber.ToString("0.##") + " — " + overlayCount + "pr");
            }
            StatusText = "Exter" + _generatedSections.Count + "vol";
        }
        catch (Exception ex)
        {
            StatusText = "Could" + ex.Message;
        }
    }

    /// <summary>
    /// GetFullPath resolves a relative path against the current directory; a root path has no
    /// directory name, so null is returned.
    /// </summary>
    private string? ResolveActiveDrawingFolder()
    {
        if (string.IsNullOrWhiteSpace(_activeDrawingPath))
            return null;

        var folder = Path.GetDirectoryName(Path.GetFullPath(_activeDrawingPath));
        return string.IsNullOrWhiteSpace(folder) ? null : folder;
    }

    private string GetBaseSurfaceName()
        => _surfaceRows.FirstOrDefault(row => row.IsBase)?.SurfaceName ?? "TIN";

    /// <summary>
    /// Keeps only letters, digits, '-' and '_'; if nothing remains the name falls back to "TIN".
    /// </summary>
    private static string SanitizeFileNameSegment(string text)
    {
        var safe = new string(text.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "TIN" : safe;
    }

    /// <summary>
    /// Within each station the base profile is written before the overlays; the whole text is
    /// written at once, replacing any existing file.
    /// </summary>
    private static void WriteVolumeSectionsCsv(VolumeCrossSectionProject project, string filePath)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Station");
        foreach (var section in project.Sections.OrderBy(s => s.StationNumber))
        {
            if (section.BaseProfile != null)
                WriteSectionProfileCsv(builder, section.StationNumber, section.BaseProfile);
            foreach (var overlay in section.OverlayProfiles)
                WriteSectionProfileCsv(builder, section.StationNumber, overlay);
        }

        File.WriteAllText(filePath, builder.ToString());
    }

    /// <summary>
    /// One row per point; without a 3D location a point with only Z set to the elevation stands in.
    /// Invariant culture with "0.###" keeps '.' as the decimal mark, so 1234.5678 becomes
    /// "1234.568" and never clashes with the comma separator.
    /// </summary>
    private static void WriteSectionProfileCsv(StringBuilder builder, double stationNumber, VolumeTinProfileData profile)
    {
        foreach (var point in profile.Points)
        {
            var location = point.Location3D ?? new VolumePoint3DData { Z = point.Elevation };
            builder.AppendLine(string.Join(',',
                stationNumber.ToString("0.###", CultureInfo.InvariantCulture),
                EscapeCsv(profile.SurfaceName ?? profile.TINName ?? string.Empty),
                point.Distance.ToString("0.###", CultureInfo.InvariantCulture),
                point.Offset.ToString("0.###", CultureInfo.InvariantCulture),
                point.Elevation.ToString("0.###", CultureInfo.InvariantCulture),
                location.X.ToString("0.###", CultureInfo.InvariantCulture),
                location.Y.ToString("0.###", CultureInfo.InvariantCulture),
                location.Z.ToString("0.###", CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Text with a comma, quote or line break is wrapped in quotes with inner quotes doubled, so
    /// a"b,c becomes "a""b,c"; other text passes unchanged.
    /// </summary>
    private static string EscapeCsv(string text)
    {
        if (!text.Contains(',') && !text.Contains('"') && !text.Contains('\n') && !text.Contains('\r'))
            return text;

        return "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Snapshots the dialog for the host: the base surface name (null when none), a new list of row
    /// selections and every interval and exaggeration value, all read when the command runs.
    /// </summary>
    private TinSectionDialogResult BuildResult(TinSectionDialogAction action)
    {
        var selected = _surfaceRows.FirstOrDefault(row => row.IsBase);
        return new TinSectionDialogResult(
            action,
            ActivePanel,
            selected?.SurfaceName,
            _surfaceRows.Select(row => row.ToSelection()).ToList(),
            SingleSampleInterval,
            StationInterval,
            SectionLength,
            MultiSampleInterval,
            VerticalExaggeration,
            ProfileVerticalExaggeration);
    }
}
