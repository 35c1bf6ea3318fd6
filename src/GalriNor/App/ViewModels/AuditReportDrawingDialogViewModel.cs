/*
 * Shows a drawing audit report. The constructor copies an AuditReport into flat snapshot view
 * models, keeps the full finding list, and fills FilteredFindings for the chosen severity.
 * Changing the severity filters the list again and selects its first entry. Each change of
 * selection refreshes the detail text and the enabled state of the select and zoom commands. Those
 * commands pass the finding's handle to callbacks supplied by the caller. The open commands create
 * the target folder if needed and hand the path to the shell, and RequestClose asks the host to
 * close.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using CloudSync2;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class AuditReportDrawingDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Holds every finding. Filtering copies from here into FilteredFindings, so the full list is
    /// kept for the next filter change.
    /// </summary>
    private readonly List<AuditReportDrawingFindingViewModel> _allFindings;
    private AuditReportDrawingFindingViewModel? _selectedFinding;
    /// <summary>
    /// This is the "all" choice. It must match the first SeverityOptions entry and the check in
    /// ApplyFilter, or the initial filter would hide everything.
    /// </summary>
    private string _selectedSeverity = "すべて";
    private string _statusText;
    /// <summary>
    /// Both callbacks are optional. When one is null, invoking it is skipped.
    /// </summary>
    private readonly Action<string>? _selectEntityByHandle;
    private readonly Action<string>? _zoomToEntityByHandle;

    public event Action? RequestClose;

    public AuditReportDrawingDialogViewModel(
        AuditReport result,
        Action<string>? selectEntityByHandle = null,
        Action<string>? zoomToEntityByHandle = null)
    {
        _selectEntityByHandle = selectEntityByHandle;
        _zoomToEntityByHandle = zoomToEntityByHandle;
        Audit = AuditReportDrawingExportViewModel.FromReport(result);
        _allFindings = Audit.Findings.ToList();
        // The count covers all findings in the report, not the filtered view.
        _statusText = $"監査指摘 {result.Findings.Count} 件";
        SeverityOptions = new[] { "すべて", "FAIL", "WARNING", "PASS", "INFO" };
        FilteredFindings = new ObservableCollection<AuditReportDrawingFindingViewModel>();
        OpenReportFolderCommand = new RelayCommand(_ => OpenPath(Audit.AuditOutputDirectory));
        OpenTextReportCommand = new RelayCommand(_ => OpenPath(Audit.TextReportPath));
        OpenJsonReportCommand = new RelayCommand(_ => OpenPath(Audit.JsonReportPath));
        SelectEntityCommand = new RelayCommand(_ => SelectFindingEntity(), _ => HasSelectedFindingHandle);
        ZoomToEntityCommand = new RelayCommand(_ => ZoomToFindingEntity(), _ => HasSelectedFindingHandle);
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke());
        // This runs last because ApplyFilter sets SelectedFinding, and that setter casts and
        // notifies SelectEntityCommand and ZoomToEntityCommand. Calling it before they exist would
        // fail with a null reference.
        ApplyFilter(SelectedSeverity);
    }

    public AuditReportDrawingExportViewModel Audit { get; }
    public IReadOnlyList<string> SeverityOptions { get; }
    public ObservableCollection<AuditReportDrawingFindingViewModel> FilteredFindings { get; }
    public ICommand OpenReportFolderCommand { get; }
    public ICommand OpenTextReportCommand { get; }
    public ICommand OpenJsonReportCommand { get; }
    public ICommand SelectEntityCommand { get; }
    public ICommand ZoomToEntityCommand { get; }
    public ICommand CloseCommand { get; }

    public string SelectedSeverity
    {
        get => _selectedSeverity;
        set
        {
            // The list is rebuilt only when the value actually changes.
            if (SetProperty(ref _selectedSeverity, value))
            {
                ApplyFilter(value);
            }
        }
    }

    public AuditReportDrawingFindingViewModel? SelectedFinding
    {
        get => _selectedFinding;
        set
        {
            // The detail text and the handle flag are computed properties, so their change notices
            // are raised here. The two commands' CanExecute depends on the handle flag, so it is
            // re-queried here as well.
            if (SetProperty(ref _selectedFinding, value))
            {
                OnPropertyChanged(nameof(SelectedFindingDetails));
                OnPropertyChanged(nameof(HasSelectedFindingHandle));
                ((RelayCommand)SelectEntityCommand).RaiseCanExecuteChanged();
                ((RelayCommand)ZoomToEntityCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// A null, blank or whitespace handle counts as none, and so does "-", the placeholder that
    /// Display writes for empty values.
    /// </summary>
    public bool HasSelectedFindingHandle =>
        !string.IsNullOrWhiteSpace(SelectedFinding?.Handle) &&
        SelectedFinding.Handle != "-";

    /// <summary>
    /// Every field goes through Display, so blank values show as "-" instead of empty lines.
    /// </summary>
    public string SelectedFindingDetails
    {
        get
        {
            if (SelectedFinding == null)
            {
                return string.Empty;
            }

            return
                $"重要度: {Display(SelectedFinding.Severity)}{Environment.NewLine}" +
                $"分類: {Display(SelectedFinding.Category)}{Environment.NewLine}" +
                $"地番: {Display(SelectedFinding.Parcel)}{Environment.NewLine}" +
                $"資料元: {Display(SelectedFinding.DrawingSource)}{Environment.NewLine}" +
                $"レイヤ: {Display(SelectedFinding.Layer)}{Environment.NewLine}" +
                $"Handle: {Display(SelectedFinding.Handle)}{Environment.NewLine}" +
                $"指摘内容: {Display(SelectedFinding.Message)}{Environment.NewLine}" +
                $"資料値/期待値: {Display(SelectedFinding.ExpectedValue)}{Environment.NewLine}" +
                $"図面値: {Display(SelectedFinding.DrawingStatus)}{Environment.NewLine}" +
                $"Web報告用の判定: {Display(SelectedFinding.ReportStatus)}{Environment.NewLine}" +
                $"対応候補: {Display(SelectedFinding.Recommendation)}";
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Severity is compared case-insensitively, so "warning" matches "WARNING". A null or blank
    /// value, or the all choice, keeps every finding.
    /// </summary>
    private void ApplyFilter(string? severity)
    {
        IEnumerable<AuditReportDrawingFindingViewModel> filtered = _allFindings;
        if (!string.IsNullOrWhiteSpace(severity) && !severity.Equals("すべて", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(item => item.Severity.Equals(severity, StringComparison.OrdinalIgnoreCase));
        }

        // Clearing and re-adding keeps the same collection instance that the view is bound to.
        FilteredFindings.Clear();
        foreach (var item in filtered)
        {
            FilteredFindings.Add(item);
        }

        // The first match is selected, or null when nothing matches. That also disables the select
        // and zoom commands.
        SelectedFinding = FilteredFindings.FirstOrDefault();
    }

    private void OpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            StatusText = "開く対象がありません。";
            return;
        }

        try
        {
            // A path with an extension is treated as a file, so only its parent folder is created;
            // for example "out\report.txt" creates "out". A path without an extension is treated
            // as a folder and created itself, so it can be opened even before any output exists.
            if (Path.HasExtension(path))
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            else
            {
                Directory.CreateDirectory(path);
            }

            // Shell execution opens a file with its associated program and a folder in the file
            // browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            StatusText = $"開きました: {path}";
        }
        catch
        {
            StatusText = $"開けませんでした: {path}";
        }
    }

    private void SelectFindingEntity()
    {
        // This repeats the check behind CanExecute, so a direct Execute with no usable handle
        // shows a message instead of calling the callback.
        var handle = SelectedFinding?.Handle ?? string.Empty;
        if (string.IsNullOrWhiteSpace(handle) || handle == "-")
        {
            StatusText = "この指摘にはAutoCAD側のHandleがありません。";
            return;
        }

        _selectEntityByHandle?.Invoke(handle);
        StatusText = $"CAD側で選択しました: Handle {handle}";
    }

    private void ZoomToFindingEntity()
    {
        // Uses the same handle rules as SelectFindingEntity, but calls the zoom callback instead.
        var handle = SelectedFinding?.Handle ?? string.Empty;
        if (string.IsNullOrWhiteSpace(handle) || handle == "-")
        {
            StatusText = "この指摘にはAutoCAD側のHandleがありません。";
            return;
        }

        _zoomToEntityByHandle?.Invoke(handle);
        StatusText = $"CAD側で表示しました: Handle {handle}";
    }

    private static string Display(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "-" : value;
}

/// <summary>
/// An immutable snapshot of the report, with init-only properties, that the dialog binds to. Its
/// summary texts are computed on each read.
/// </summary>
public sealed class AuditReportDrawingExportViewModel
{
    public string GeneratedAt { get; init; } = string.Empty;
    public string DrawingPath { get; init; } = string.Empty;
    public string ReportDirectory { get; init; } = string.Empty;
    public string AuditOutputDirectory { get; init; } = string.Empty;
    public string TextReportPath { get; init; } = string.Empty;
    public string JsonReportPath { get; init; } = string.Empty;
    public int ParcelCount { get; init; }
    public int DrawingTextItemCount { get; init; }
    public AuditReportDrawingSummaryViewModel Summary { get; init; } = new();
    public AuditReportDrawingBoundaryAuditViewModel? BoundaryAudit { get; init; }
    public IReadOnlyList<AuditReportDrawingFindingViewModel> Findings { get; init; } = Array.Empty<AuditReportDrawingFindingViewModel>();
    public string DrawingSummaryText => "図面: " + Display(DrawingPath);
    public string ReportFolderSummaryText => "報告: " + Display(ReportDirectory);
    public string FindingsSummaryText => $"指摘 FAIL={Summary.FailCount} / WARNING={Summary.WarningCount} / PASS={Summary.PassCount} / INFO={Summary.InfoCount}";
    /// <summary>
    /// This is empty when the report has no boundary audit, rather than showing zero counts.
    /// </summary>
    public string BoundarySummaryText => BoundaryAudit == null
        ? string.Empty
        : $"境界: TD={BoundaryAudit.TdTableSegmentCount}, LDC={BoundaryAudit.LdcSegmentCount}, DLSD={BoundaryAudit.DlsdSegmentCount}";
    public string TextReportSummaryText => "本文: " + Display(TextReportPath);
    public string JsonReportSummaryText => "JSON: " + Display(JsonReportPath);

    private static string Display(string value) =>
        string.IsNullOrWhiteSpace(value) ? "-" : value;

    /// <summary>
    /// Copies each report field one to one. A missing boundary audit stays null. The findings are
    /// turned into a List so the projection runs once, not on every enumeration.
    /// </summary>
    public static AuditReportDrawingExportViewModel FromReport(AuditReport result)
    {
        return new AuditReportDrawingExportViewModel
        {
            GeneratedAt = result.GeneratedAt,
            DrawingPath = result.DrawingPath,
            ReportDirectory = result.ReportDirectory,
            AuditOutputDirectory = result.AuditOutputDirectory,
            TextReportPath = result.TextReportPath,
            JsonReportPath = result.JsonReportPath,
            ParcelCount = result.ParcelCount,
            DrawingTextItemCount = result.DrawingTextItemCount,
            Summary = AuditReportDrawingSummaryViewModel.FromReport(result.Summary),
            BoundaryAudit = result.BoundaryAudit == null
                ? null
                : AuditReportDrawingBoundaryAuditViewModel.FromReport(result.BoundaryAudit),
            Findings = result.Findings.Select(AuditReportDrawingFindingViewModel.FromReportFinding).ToList()
        };
    }
}

/// <summary>
/// A field-by-field copy of the report's AuditSummary counts. FindingsSummaryText reads the four
/// severity totals.
/// </summary>
public sealed class AuditReportDrawingSummaryViewModel
{
    public int ParcelCount { get; init; }
    public int ReadableReportFiles { get; init; }
    public int SkippedReportFiles { get; init; }
    public int FailedReportFiles { get; init; }
    public int FailCount { get; init; }
    public int WarningCount { get; init; }
    public int PassCount { get; init; }
    public int InfoCount { get; init; }

    public static AuditReportDrawingSummaryViewModel FromReport(AuditSummary summary)
    {
        return new AuditReportDrawingSummaryViewModel
        {
            ParcelCount = summary.ParcelCount,
            ReadableReportFiles = summary.ReadableReportFiles,
            SkippedReportFiles = summary.SkippedReportFiles,
            FailedReportFiles = summary.FailedReportFiles,
            FailCount = summary.FailCount,
            WarningCount = summary.WarningCount,
            PassCount = summary.PassCount,
            InfoCount = summary.InfoCount
        };
    }
}

/// <summary>
/// A field-by-field copy of the boundary segment counts. BoundarySummaryText shows three of these
/// counts.
/// </summary>
public sealed class AuditReportDrawingBoundaryAuditViewModel
{
    public int DrawingBoundarySegmentCount { get; init; }
    public int TdTableSegmentCount { get; init; }
    public int LotDescriptionSegmentCount { get; init; }
    public int LdcSegmentCount { get; init; }
    public int DlsdSegmentCount { get; init; }

    public static AuditReportDrawingBoundaryAuditViewModel FromReport(BoundaryAudit audit)
    {
        return new AuditReportDrawingBoundaryAuditViewModel
        {
            DrawingBoundarySegmentCount = audit.DrawingBoundarySegmentCount,
            TdTableSegmentCount = audit.TdTableSegmentCount,
            LotDescriptionSegmentCount = audit.LotDescriptionSegmentCount,
            LdcSegmentCount = audit.LdcSegmentCount,
            DlsdSegmentCount = audit.DlsdSegmentCount
        };
    }
}
