/*
 * Lets the user compare TIN surfaces in the drawing and compute cut and fill volumes between a
 * base surface and one or more comparison surfaces. The constructor loads the surface rows through
 * the service. Calculate then checks the rows and either computes per-overlay grid totals or runs
 * a section analysis over the project file, depending on the selected method. Only one of
 * `_gridTotalsByOverlay` and `_sectionResult` holds data after a calculation. UpdateResults
 * projects whichever one matches the current method into Results. Selecting a row fills Segments.
 * Totals go to the command log and the project sidecar, and ExportAsync writes a text report and
 * records its path in the same sidecar section.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CadImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed class VolumeManagerDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Every number shown in the grids or stored in the sidecar uses three decimals with the
    /// invariant culture, so 12.3456 becomes "12.346".
    /// </summary>
    private const string VolumeAreaFormat = "F3";
    private const string VolumeSidecarSection = "Volume";
    /// <summary>
    /// The FFFFFFF specifier drops trailing zero fractions, and zzz writes the offset, which is
    /// +00:00 here because the value is always taken from UtcNow.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz";

    private readonly VolumeManagerService _service = new();
    private readonly CadDrawing _engine;
    private readonly CommandHistory? _log;
    private readonly string? _sessionPath;
    private readonly CadNodSidecarData? _project;
    private readonly ObservableCollection<VolumeSurfaceRow> _surfaceRows = new();
    private readonly ObservableCollection<VolumeResultRow> _results = new();
    private readonly ObservableCollection<VolumeSegmentRow> _segments = new();
    private readonly ICommand _calculateCommand;
    private readonly ICommand _exportCommand;
    private readonly ICommand _refreshCommand;
    private readonly ICommand _closeCommand;

    private bool _isAverageEndArea = true;
    private bool _isPrismoidal;
    private bool _isGrid;
    private bool _resampleSections = true;
    /// <summary>
    /// A grid calculation replaces this with the dictionary the service returns, so the
    /// case-insensitive comparer only holds until then.
    /// </summary>
    private Dictionary<string, VolumeTotals> _gridTotalsByOverlay = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps the base surface name from the last grid calculation, because the grid report header
    /// needs it at export time.
    /// </summary>
    private string _gridSurfaceName = "DEFAULT";
    private VolumeResultRow? _selectedResult;
    /// <summary>
    /// Null after a refresh or after a grid calculation, which is how export and UpdateResults tell
    /// that no section data exists.
    /// </summary>
    private VolumeAnalysisResult? _sectionResult;
    private string _statusText = "正在载入已注册曲面。";

    public VolumeManagerDialogViewModel(
        CadDrawing engine,
        CommandHistory? log = null,
        string? sessionPath = null,
        CadNodSidecarData? project = null)
    {
        _engine = engine;
        _log = log;
        _sessionPath = sessionPath;
        _project = project;
        _calculateCommand = new RelayCommand(_ => Calculate());
        _exportCommand = new AsyncRelayCommand(_ => ExportAsync());
        _refreshCommand = new RelayCommand(_ => RefreshSurfaces());
        _closeCommand = new RelayCommand(_ => RequestClose?.Invoke());
        RefreshSurfaces();
    }

    public event Action? RequestClose;

    public Func<VolumeReportExportRequest, Task<string?>>? RequestExportPathAsync { get; set; }

    public ObservableCollection<VolumeSurfaceRow> SurfaceRows => _surfaceRows;

    public ObservableCollection<VolumeResultRow> Results => _results;

    public ObservableCollection<VolumeSegmentRow> Segments => _segments;

    public ICommand CalculateCommand => _calculateCommand;

    public ICommand ExportCommand => _exportCommand;

    public ICommand RefreshCommand => _refreshCommand;

    public ICommand CloseCommand => _closeCommand;

    public bool IsAverageEndArea
    {
        get => _isAverageEndArea;
        set
        {
            // SetMethod ignores false, so unchecking an option never leaves the dialog with no
            // method selected.
            if (SetMethod(value, nameof(IsAverageEndArea)))
                UpdateResults();
        }
    }

    public bool IsPrismoidal
    {
        get => _isPrismoidal;
        set
        {
            if (SetMethod(value, nameof(IsPrismoidal)))
                UpdateResults();
        }
    }

    public bool IsGrid
    {
        get => _isGrid;
        set
        {
            if (SetMethod(value, nameof(IsGrid)))
                UpdateResults();
        }
    }

    public bool ResampleSections
    {
        get => _resampleSections;
        // Changing this does not recompute anything; it only affects the next section calculation.
        set => SetProperty(ref _resampleSections, value, nameof(ResampleSections));
    }

    public VolumeResultRow? SelectedResult
    {
        get => _selectedResult;
        set
        {
            // SetProperty returns false when the value is unchanged, which avoids rebuilding
            // Segments for a repeated selection.
            if (!SetProperty(ref _selectedResult, value, nameof(SelectedResult)))
                return;
            UpdateSegments();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value, nameof(StatusText));
    }

    /// <summary>
    /// Treats the three method flags as a radio group: the named flag becomes true and the other
    /// two false. It returns whether the named flag was off before. For example, with Grid on,
    /// setting IsPrismoidal gives changed = true, and the caller rebuilds the results. Change
    /// notifications are raised for all three flags so the other toggles clear in the view.
    /// </summary>
    private bool SetMethod(bool requested, string method)
    {
        if (!requested)
            return false;

        var changed = method == nameof(IsAverageEndArea)
            ? !_isAverageEndArea
            : method == nameof(IsPrismoidal)
                ? !_isPrismoidal
                : method == nameof(IsGrid)
                    ? !_isGrid
                    : false;

        _isAverageEndArea = method == nameof(IsAverageEndArea);
        _isPrismoidal = method == nameof(IsPrismoidal);
        _isGrid = method == nameof(IsGrid);
        OnPropertyChanged(nameof(IsAverageEndArea));
        OnPropertyChanged(nameof(IsPrismoidal));
        OnPropertyChanged(nameof(IsGrid));
        return changed;
    }

    private void RefreshSurfaces()
    {
        // Keyed by EntityId so the user's Include and IsBase choices survive a refresh for
        // surfaces that still exist.
        var existingSelections = SurfaceRows.ToDictionary(r => r.EntityId);
        SurfaceRows.Clear();

        foreach (var selection in _service.GetSurfaceSelections(_engine))
        {
            // Newly found surfaces start out neither included nor base, and rows whose surface is
            // no longer returned are dropped.
            var wasSelected = existingSelections.TryGetValue(selection.EntityId, out var existingRow);
            // The callback lets a row that becomes base clear the base flag on every other row.
            SurfaceRows.Add(new VolumeSurfaceRow(WhenBaseChanged, selection.EntityId)
            {
                Include = wasSelected && existingRow!.Include,
                IsBase = wasSelected && existingRow!.IsBase,
                Surface = selection.SurfaceName,
                Layer = selection.Layer,
                ColorStyle = selection.ColorStyle,
                ObjectHandle = selection.ObjectHandle,
            });
        }

        // When no base survived, such as on the first load or after the base surface disappeared,
        // the first row becomes the included base, so Calculate finds a base whenever surfaces
        // exist.
        if (SurfaceRows.Count > 0 && !SurfaceRows.Any(r => r.IsBase))
        {
            SurfaceRows[0].IsBase = true;
            SurfaceRows[0].Include = true;
        }

        // Earlier results may refer to surfaces that were removed, so both result sources are
        // discarded.
        Results.Clear();
        Segments.Clear();
        _sectionResult = null;
        _gridTotalsByOverlay.Clear();

        StatusText = SurfaceRows.Count == 0
            ? "没有已注册曲面。"
            : $"已载入 {SurfaceRows.Count} 个曲面，请选择基准曲面。";
    }

    private void Calculate()
    {
        try
        {
            var baseRow = SurfaceRows.FirstOrDefault(r => r.IsBase);
            if (baseRow == null)
            {
                StatusText = "请选择一个基准曲面。";
                return;
            }

            // The base row is never a comparison, even when its Include flag is set.
            var selectedRows = SurfaceRows.Where(r => !r.IsBase && r.Include).ToList();
            if (selectedRows.Count == 0)
            {
                StatusText = "请选择至少一个对比曲面。";
                return;
            }

            var method = CurrentMethod();
            // Only the grid path uses the rows picked here. The section path passes every row
            // through CreateSelection along with its Include and IsBase flags.
            if (method == VolumeComputationMethod.Second)
                CalculateGrid(baseRow, selectedRows);
            else
                CalculateSections(method);
        }
        catch (Exception ex)
        {
            // This catch also covers CreateSelection failing for a surface removed since the last
            // refresh, so a failure is reported instead of escaping the command.
            StatusText = "计算失败：" + ex.Message;
            _log?.Record("[体积]计算失败");
            _log?.Record(ex.Message);
        }
    }

    private void CalculateGrid(VolumeSurfaceRow baseRow, IReadOnlyList<VolumeSurfaceRow> selectedRows)
    {
        var baseSelection = CreateSelection(baseRow);
        var comparisons = selectedRows.Select(CreateSelection).ToList();

        // Clearing `_sectionResult` makes the grid totals the only data that UpdateResults and
        // export can use.
        _gridTotalsByOverlay = _service.ComputeSurfaceTotals(baseSelection, comparisons);
        _sectionResult = null;
        _gridSurfaceName = baseSelection.SurfaceName;
        // Runs before the empty check, so rows left over from an earlier calculation are cleared
        // even when nothing came back.
        UpdateResults();

        if (_gridTotalsByOverlay.Count == 0)
        {
            StatusText = "网格（2.5D）没有返回可用体积结果。";
            return;
        }

        WriteSummaryToLog(VolumeComputationMethod.Second, _gridTotalsByOverlay.Values);
        WriteTotalsToProject(VolumeComputationMethod.Second, _gridTotalsByOverlay.Values);
        StatusText = "体积计算完成。";
    }

    private void CalculateSections(VolumeComputationMethod method)
    {
        // Section volumes need the .nod project file derived from the session path, and the two
        // checks separate "no project path" from "file missing".
        var projectPath = _service.GetDefaultOutputPath(_sessionPath);
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            StatusText = "当前工程没有 .nod 工程文件，无法计算横断面。";
            return;
        }

        if (!File.Exists(projectPath))
        {
            StatusText = $"工程文件不存在：{projectPath}";
            return;
        }

        var profile = _service.LoadProject(projectPath);
        var selectedSurfaces = SurfaceRows.Select(CreateSelection).ToList();
        // With resampling on, section profiles are rebuilt from the surfaces before analysis;
        // otherwise the loaded profile is analysed as stored.
        if (ResampleSections)
            profile = _service.BuildSectionProfiles(profile, selectedSurfaces, true);
        _sectionResult = _service.AnalyzeVolumes(profile, selectedSurfaces);
        // Clearing this makes the section result the only data source. Switching to Grid
        // afterwards therefore shows no rows until a grid calculation runs again.
        _gridTotalsByOverlay.Clear();
        UpdateResults();

        if (_sectionResult == null || !_sectionResult.HasResults)
        {
            StatusText = "没有可用的横断面体积结果。";
            return;
        }

        // Each computation contributes its totals for the chosen method, and computations without
        // that method are dropped here.
        WriteSummaryToLog(
            method,
            _sectionResult.Computations
                .Select(c => c.Totals.TryGetValue(method, out var t) ? t : null)
                .Where(t => t != null));
        WriteTotalsToProject(
            method,
            _sectionResult.Computations
                .Select(c => c.Totals.TryGetValue(method, out var t) ? t : null)
                .Where(t => t != null));
        StatusText = "体积计算完成。";
    }

    private async Task ExportAsync()
    {
        // Switching methods rebuilds Results, so an empty list means nothing was calculated for
        // the current method.
        if (Results.Count == 0)
        {
            StatusText = "没有可导出的体积结果。";
            return;
        }

        var method = CurrentMethod();
        // The report's file name and title depend on whether the grid or the section form is
        // exported.
        var isGrid = method == VolumeComputationMethod.Second;
        var request = new VolumeReportExportRequest(
            isGrid ? "SeltaNo_GridVolumeReport.txt" : "SeltaNo_VolumeReport.txt",
            isGrid ? "网格体积报告" : "体积报告",
            isGrid);

        string? path;
        // The host may supply a save prompt, where a null or blank answer means cancel. Without a
        // prompt, the default path is used directly and WriteAllTextAsync overwrites any existing
        // file there.
        if (RequestExportPathAsync != null)
            path = await RequestExportPathAsync(request);
        else
            path = GetDefaultExportPath(request);

        if (string.IsNullOrWhiteSpace(path))
        {
            StatusText = "已取消报告导出。";
            return;
        }

        // The grid report is built from the stored totals and base name plus the chosen file name.
        // The section report formats `_sectionResult` for the current method.
        var content = isGrid
            ? VolumeManagerService.FormatTotalsReport(
                _gridSurfaceName,
                _gridTotalsByOverlay,
                Path.GetFileName(path))
            : _sectionResult == null
                ? string.Empty
                : VolumeManagerService.FormatAnalysisReport(_sectionResult, method);

        if (string.IsNullOrWhiteSpace(content))
        {
            StatusText = "没有可导出的体积结果。";
            return;
        }

        await File.WriteAllTextAsync(path, content);
        // The sidecar records the report only after the file write has completed.
        WriteExportedReportToProject(path, method);
        StatusText = "体积报告已导出：" + Path.GetFileName(path);
        _log?.Record("体积报告已导出：" + path);
    }

    private string GetDefaultExportPath(VolumeReportExportRequest request)
    {
        // Uses the session file's folder, and falls back to the current directory when there is no
        // session path or GetDirectoryName returns null for a root path.
        var folder = string.IsNullOrWhiteSpace(_sessionPath)
            ? Environment.CurrentDirectory
            : Path.GetDirectoryName(Path.GetFullPath(_sessionPath)) ?? Environment.CurrentDirectory;
        return Path.Combine(folder, request.SuggestedFileName);
    }

    /// <summary>
    /// Runs when a row becomes base; the new base is forced to be included so a base is never left
    /// unchecked.
    /// </summary>
    private void WhenBaseChanged(VolumeSurfaceRow changedRow)
    {
        foreach (var row in SurfaceRows)
        {
            if (row != changedRow && row.IsBase)
                row.SetBase(false);
        }
        changedRow.Include = true;
    }

    /// <summary>
    /// Rebuilds Results from whichever stored result matches the current method. The two section
    /// methods share `_sectionResult`, so switching between them needs no recalculation.
    /// </summary>
    private void UpdateResults()
    {
        Results.Clear();
        Segments.Clear();
        // Clearing the selection first and then selecting the first row makes the SelectedResult
        // setter rebuild Segments for the new rows.
        SelectedResult = null;

        var method = CurrentMethod();
        if (method == VolumeComputationMethod.Second)
        {
            foreach (var item in _gridTotalsByOverlay)
            {
                Results.Add(new VolumeResultRow
                {
                    Overlay = item.Key,
                    Method = VolumeManagerService.GetMethodName(method),
                    Cut = item.Value.Cut.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                    Fill = item.Value.Fill.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                    Net = VolumeManagerService.FormatSignedVolume(item.Value.Net)
                });
            }
        }
        else if (_sectionResult?.HasResults == true)
        {
            foreach (var comp in _sectionResult.Computations)
            {
                // Computations without totals for this method get no row.
                if (comp.Totals.TryGetValue(method, out var totals))
                {
                    Results.Add(new VolumeResultRow
                    {
                        Overlay = comp.OverlayName,
                        Method = VolumeManagerService.GetMethodName(method),
                        Cut = totals.Cut.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                        Fill = totals.Fill.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                        Net = VolumeManagerService.FormatSignedVolume(totals.Net),
                        Computation = comp,
                    });
                }
            }
        }

        if (Results.Count > 0)
            SelectedResult = Results[0];
    }

    private void UpdateSegments()
    {
        Segments.Clear();
        // Grid totals have no per-section detail to list.
        if (SelectedResult?.Computation == null || CurrentMethod() == VolumeComputationMethod.Second)
            return;

        var rows = VolumeManagerService.BuildDetailRows(SelectedResult.Computation, CurrentMethod());
        foreach (var row in rows)
        {
            Segments.Add(new VolumeSegmentRow
            {
                Index = row.Index.ToString(CultureInfo.InvariantCulture),
                Station = row.Station,
                Distance = row.Distance.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                CutArea = row.CutArea.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                FillArea = row.FillArea.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                AverageArea = row.AverageArea.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                Volume = row.CumulativeVolume.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                Remarks = row.Remarks
            });
        }

        // The total row repeats the last row's cumulative volume, so rows ending at 120.500 give a
        // total of 120.500, and its other columns stay empty.
        if (rows.Count > 0)
        {
            Segments.Add(new VolumeSegmentRow
            {
                Station = "总计",
                Volume = rows[^1].CumulativeVolume.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
                Remarks = "不含图框或制图范围的切除/填方体积"
            });
        }
    }

    /// <summary>
    /// Prismoidal is checked first and average end area is the fallback; SetMethod keeps exactly
    /// one flag set.
    /// </summary>
    private VolumeComputationMethod CurrentMethod() => IsPrismoidal
        ? VolumeComputationMethod.FirstAlt
        : IsGrid
            ? VolumeComputationMethod.Second
            : VolumeComputationMethod.First;

    private VolumeSurfaceSelection CreateSelection(VolumeSurfaceRow row)
    {
        // First throws when the surface entity has been removed since the last refresh; Calculate
        // catches it.
        var surfaceEntity = _engine.Entities.OfType<ScTinSurface>().First(entity => entity.Id == row.EntityId);
        // Splits at the first '/' only and trims the parts, so "Red / Dashed" gives "Red" and
        // "Dashed". "Red" alone gives linetype "ByLayer", and blank parts also become "ByLayer".
        var parts = row.ColorStyle.Split('/', 2, StringSplitOptions.TrimEntries);
        var color = parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]) ? parts[0] : "ByLayer";
        var linetype = parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : "ByLayer";

        return new VolumeSurfaceSelection(row.EntityId, row.Surface, row.Layer, color, linetype, surfaceEntity)
        {
            Include = row.Include,
            IsBase = row.IsBase,
            ObjectHandle = row.ObjectHandle,
        };
    }

    /// <summary>
    /// Null totals are skipped, and net is fill minus cut, so cut 100 and fill 40 logs -60.000.
    /// </summary>
    private void WriteSummaryToLog(VolumeComputationMethod method, IEnumerable<VolumeTotals?> totals)
    {
        double totalCut = 0;
        double totalFill = 0;
        foreach (var item in totals)
        {
            if (item == null)
                continue;
            totalCut += item.Cut;
            totalFill += item.Fill;
        }

        _log?.Record(string.Empty);
        _log?.Record("体积计算摘要：" + VolumeManagerService.GetMethodName(method));
        _log?.Record($"挖方 = {totalCut:F3} 方");
        _log?.Record($"填方 = {totalFill:F3} 方");
        _log?.Record($"净值（填方 - 挖方）= {totalFill - totalCut:F3} 方");
    }

    private void WriteTotalsToProject(VolumeComputationMethod method, IEnumerable<VolumeTotals?> totals)
    {
        // Without project data nothing is stored and the drawing is not marked as changed.
        if (_project == null)
            return;

        double totalCut = 0;
        double totalFill = 0;
        foreach (var item in totals)
        {
            if (item == null)
                continue;
            totalCut += item.Cut;
            totalFill += item.Fill;
        }

        // The base name, comparison count and result count come from the current rows and Results,
        // not from the inputs the service received.
        var summaries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Source"] = "SeltaNo",
            ["Module"] = "VolumeManager",
            ["Scope"] = "TinSurface",
            ["CalculationMethod"] = VolumeManagerService.GetMethodName(method),
            ["BaseSurfaceName"] = SurfaceRows.FirstOrDefault(r => r.IsBase)?.Surface ?? string.Empty,
            ["ComparisonOverlayCount"] = SurfaceRows.Count(r => !r.IsBase && r.Include).ToString(CultureInfo.InvariantCulture),
            ["TotalCut"] = totalCut.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
            ["TotalFill"] = totalFill.ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
            ["Net"] = (totalFill - totalCut).ToString(VolumeAreaFormat, CultureInfo.InvariantCulture),
            ["ResultCount"] = Results.Count.ToString(CultureInfo.InvariantCulture),
            ["ClipBoundary"] = "None",
            ["LastCalculatedUtc"] = DateTimeOffset.UtcNow.ToString(
                TimestampFormat,
                CultureInfo.InvariantCulture)
        };
        SidecarStore.StoreValueSet(_project, VolumeSidecarSection, summaries, true);
        // Marks the drawing as changed so the sidecar update is included in the next save.
        _engine.MarkDirty();
    }

    private void WriteExportedReportToProject(string path, VolumeComputationMethod method)
    {
        if (_project == null)
            return;

        // Starts from the stored Volume values so the totals from the last calculation stay in
        // place. LastCalculatedUtc is overwritten with the export time.
        var summaries = SidecarStore.CollectStringValues(_project, VolumeSidecarSection);
        summaries["LastReportPath"] = path;
        summaries["LastCalculationMethod"] = VolumeManagerService.GetMethodName(method);
        summaries["LastCalculatedUtc"] = DateTimeOffset.UtcNow.ToString(
            TimestampFormat,
            CultureInfo.InvariantCulture);
        SidecarStore.StoreValueSet(_project, VolumeSidecarSection, summaries, true);
        _engine.MarkDirty();
    }
}
