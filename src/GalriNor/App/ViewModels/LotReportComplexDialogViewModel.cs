/*
 * Builds a lot report from a CAD drawing, shows its text, and lists block/lot parcels and their
 * line numbers so the user can pick one and subtract an area from it. On construction it reads an
 * optional preference, runs a parcel precision adjustment on the drawing, and then builds the
 * first report. Copy, save, find, text selection and print are all done through delegates the host
 * assigns; when a delegate is unset, the command only sets a status message. A suggestion fills
 * the selection and area fields from the adjustment service. A successful adjustment asks for a
 * redraw, rebuilds the report and restores the previous selections where they still exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Boundary;
using CadImport;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Parcel;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed class LotReportComplexDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The drawing the report is built from and the drawing that adjustments are applied to.
    /// </summary>
    private readonly CadDrawing engine;
    private readonly CadNodSidecarData? nodDocument;
    private readonly Action<string>? writeCommandLine;
    /// <summary>
    /// Set from the constructor's requestRide argument and invoked after a successful adjustment.
    /// </summary>
    private readonly Action? requestRedraw;
    private bool isReportPathVisible;
    private string? selectedBlockLot;
    private string? selectedLine;
    /// <summary>
    /// Host callbacks. Each command checks its own callback for null and reports a status instead
    /// of acting.
    /// </summary>
    private Func<string, Task>? requestCopyTextAsync;
    private Func<string, Task<string?>>? requestSaveReportAsync;
    private Func<Task<string?>>? requestFindTextAsync;
    private Action<int, int>? requestSelectReportText;
    private Func<string, Task<string?>>? requestPrintReportAsync;
    private readonly ICommand findCommand;
    private readonly ICommand copyCommand;
    private readonly ICommand printCommand;
    private readonly ICommand saveAsCommand;
    private readonly ICommand suggestionCommand;
    private readonly ICommand adjustCommand;
    private readonly ICommand closeCommand;
    /// <summary>
    /// Both are created once with null arguments and used for the whole life of the dialog.
    /// </summary>
    private readonly LotReportBuilder reportBuilder = new LotReportBuilder(null, null);
    private readonly LotAdjustmentService adjustmentService = new LotAdjustmentService(null, null);
    /// <summary>
    /// An empty report so that report and its Summary have a value until the constructor's Refresh
    /// assigns the first built report.
    /// </summary>
    private LotReportResult report = new(
        string.Empty,
        new ParcelSummary(
            new Dictionary<string, List<ClassifiedParcel>>(),
            new Dictionary<string, SortedDictionary<string, double>>()),
        new LotBalance(0, 0, 0, 0, 0, 0, 0, 0));
    private string reportContent = string.Empty;
    private string reportGeneratedText = string.Empty;
    private string reportPathText = StringTable.ECU();
    private string drawingNameText = StringTable.ECu();
    private string areaToSubtract = StringTable.BJH();
    private string statusText = string.Empty;
    /// <summary>
    /// Maps display keys to parcels, ignoring case, for every parcel on every listed layer, not
    /// only block/lot ones. It is rebuilt on each refresh.
    /// </summary>
    private readonly Dictionary<string, ClassifiedParcel> parcelsByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both lists are cleared and refilled, never replaced, so bindings to BlockLotItems and
    /// LineItems stay on the same instances.
    /// </summary>
    private readonly ObservableCollection<string> blockLotItems = new();
    private readonly ObservableCollection<string> lineItems = new();

    public LotReportComplexDialogViewModel(
        CadDrawing engine,
        IReadOnlyDictionary<string, string?>? preferences = null,
        Action<string>? writeCommandLine = null,
        CadNodSidecarData? nodDocument = null,
        Action? requestRide = null,
        string? reportGeneratedAt = null,
        string? drawingDocumentPath = null)
    {
        this.engine = engine;
        this.nodDocument = nodDocument;
        this.writeCommandLine = writeCommandLine;
        this.requestRedraw = requestRide;
        DrawingNameText = "Drawing name:  " + ResolveDrawingName(reportGeneratedAt, drawingDocumentPath);
        // Can-execute is null, so the commands are always enabled and each handler checks its own
        // preconditions.
        findCommand = new AsyncRelayCommand(_ => FindReportTextAsync(), null, null);
        copyCommand = new AsyncRelayCommand(_ => CopyReportAsync(), null, null);
        printCommand = new AsyncRelayCommand(_ => PrintReportAsync(), null, null);
        saveAsCommand = new AsyncRelayCommand(_ => SaveReportAsync(), null, null);
        suggestionCommand = new RelayCommand(_ => ExecuteSuggestion(), null);
        adjustCommand = new RelayCommand(_ => ExecuteAdjust(), null);
        closeCommand = new RelayCommand(_ => RequestClose?.Invoke(), null);

        // A missing or null preference reads as empty. Only a non-blank value that differs,
        // ignoring case, from the table value is echoed to the command line.
        var preferredPrecision = GetPreferenceValue(preferences, StringTable.CAP());
        if (!string.IsNullOrWhiteSpace(preferredPrecision) &&
            !preferredPrecision.Trim().Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase))
        {
            WriteCommandLine("OPTIONS red or originating sidecar coordinates; " + preferredPrecision + StringTable.aRH());
        }
        // Runs before the first Refresh, so the first report is built from the adjusted drawing. A
        // redraw is requested only if something changed.
        var precisionApply = ParcelPrecision.AdjustParcelPrecision(
            engine,
            nodDocument,
            true,
            false);
        if (precisionApply.Changed)
        {
            WriteCommandLine(precisionApply.Describe());
            requestRide?.Invoke();
        }

        // opening: true selects the opening prefix of the generated-at line.
        Refresh(opening: true);
    }

    /// <summary>
    /// Raised by CloseCommand. The view decides how to close.
    /// </summary>
    public event Action? RequestClose;

    public Func<string, Task>? RequestCopyTextAsync
    {
        get => requestCopyTextAsync;
        set => requestCopyTextAsync = value;
    }

    public Func<string, Task<string?>>? RequestSaveReportAsync
    {
        get => requestSaveReportAsync;
        set => requestSaveReportAsync = value;
    }

    public Func<Task<string?>>? RequestFindTextAsync
    {
        get => requestFindTextAsync;
        set => requestFindTextAsync = value;
    }

    /// <summary>Selects found text in the visible report.</summary>
    public Action<int, int>? RequestSelectReportText
    {
        get => requestSelectReportText;
        set => requestSelectReportText = value;
    }

    public Func<string, Task<string?>>? RequestPrintReportAsync
    {
        get => requestPrintReportAsync;
        set => requestPrintReportAsync = value;
    }

    public ICommand FindCommand => findCommand;

    public ICommand CopyCommand => copyCommand;

    public ICommand PrintCommand => printCommand;

    public ICommand SaveAsCommand => saveAsCommand;

    public ICommand SuggestionCommand => suggestionCommand;

    public ICommand AdjustCommand => adjustCommand;

    public ICommand CloseCommand => closeCommand;

    public ObservableCollection<string> BlockLotItems => blockLotItems;

    public ObservableCollection<string> LineItems => lineItems;

    public string ReportContent
    {
        get => reportContent;
        private set => SetProperty(ref reportContent, value);
    }

    public string ReportGeneratedText
    {
        get => reportGeneratedText;
        private set => SetProperty(ref reportGeneratedText, value);
    }

    public string DrawingNameText
    {
        get => drawingNameText;
        private set => SetProperty(ref drawingNameText, value);
    }

    public string ReportPathText
    {
        get => reportPathText;
        private set => SetProperty(ref reportPathText, value);
    }

    public bool IsReportPathVisible
    {
        get => isReportPathVisible;
        private set => SetProperty(ref isReportPathVisible, value);
    }

    /// <summary>
    /// UpdateLines runs only when the value actually changes. RefreshSelectionItems writes the
    /// field directly instead, so it can pass its own preferred line.
    /// </summary>
    public string? SelectedBlockLot
    {
        get => selectedBlockLot;
        set
        {
            if (SetProperty(ref selectedBlockLot, value))
            {
                UpdateLines();
            }
        }
    }

    public string? SelectedLine
    {
        get => selectedLine;
        set => SetProperty(ref selectedLine, value);
    }

    /// <summary>
    /// Kept as text and parsed only when Adjust runs, through TryParseArea.
    /// </summary>
    public string AreaToSubtract
    {
        get => areaToSubtract;
        set => SetProperty(ref areaToSubtract, value);
    }

    public string StatusText
    {
        get => statusText;
        // Also raises a change for HasStatus, because that value depends on this one.
        private set
        {
            if (SetProperty(ref statusText, value))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

    private void Refresh(bool opening)
    {
        // The selections are captured first, because RefreshSelectionItems clears both lists and
        // would otherwise lose them.
        var selectedBlockLot = SelectedBlockLot;
        var selectedLine = SelectedLine;

        report = reportBuilder.Build(engine);
        ReportContent = report.ReportText;
        // The timestamp has the full day name, the month name, a two-digit day, a four-digit year
        // and 12-hour time with an AM/PM designator, formatted in the current culture.
        ReportGeneratedText = (opening ? StringTable.drd() : StringTable.drD()) +
                              StringTable.drE() +
                              DateTime.Now.ToString("dddd, MMMM dd, yyyy  hh:mm tt", CultureInfo.CurrentCulture);
        RefreshSelectionItems(selectedBlockLot, selectedLine);

        // A layer that is absent from the summary counts as 0.
        var blockCount = report.Summary.ParcelsByLayer.TryGetValue(StringTable.jH(), out var blocks) ? blocks.Count : 0;
        var lineCount = report.Summary.ParcelsByLayer.TryGetValue(StringTable.jI(), out var lines) ? lines.Count : 0;
        var tieCount = report.Summary.ParcelsByLayer.TryGetValue(StringTable.jJ(), out var ties) ? ties.Count : 0;
        SetStatus($"Loaded {blockCount} block/lot, {lineCount} line, and {tieCount} tie surveyed area works; ");
    }

    private void RefreshSelectionItems(string? selectedBlockLot, string? selectedLine)
    {
        parcelsByKey.Clear();
        BlockLotItems.Clear();
        LineItems.Clear();

        // Layers are visited in SecondaryLayerNames order. Layers with no entry in the summary are
        // skipped.
        foreach (var layerName in SurveyBuilder.SecondaryLayerNames)
        {
            if (!report.Summary.ParcelsByLayer.TryGetValue(layerName, out var parcels))
            {
                continue;
            }

            foreach (var parcel in parcels)
            {
                // The key is the layer and the lot joined by a space. Duplicates get a suffix, so
                // two parcels on layer L with lot 5 become "L 5" and "L 5 [2]".
                var key = UniqueKey(parcelsByKey, parcel.LayerName + " " + parcel.LotNumber);
                parcelsByKey[key] = parcel;
                if (parcel.LayerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
                {
                    BlockLotItems.Add(key);
                }
            }
        }

        // The sorted list is built before the clear, because OrderBy is lazy over the same
        // collection that is about to be emptied.
        var sortedBlockLotItems = BlockLotItems
            .OrderBy(SurveyBuilder.FormatLotKey)
            .ToList();
        BlockLotItems.Clear();
        foreach (var item in sortedBlockLotItems)
        {
            BlockLotItems.Add(item);
        }

        // Keeps the previous block/lot if it is still listed, and otherwise takes the first item,
        // or null when the list is empty. The field is set directly, so change notification is
        // raised by hand on the next line.
        this.selectedBlockLot = !string.IsNullOrWhiteSpace(selectedBlockLot) && BlockLotItems.Contains(selectedBlockLot)
            ? selectedBlockLot
            : BlockLotItems.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedBlockLot));
        UpdateLines(selectedLine);
    }

    /// <summary>
    /// Fills the lines from the selected parcel's LineNumbers, in order. A preferred line is kept
    /// only if it is in the new list, and otherwise the first line or null is used. The setter path
    /// passes no preference, so it lands on the first line.
    /// </summary>
    private void UpdateLines(string? preferredLine = null)
    {
        LineItems.Clear();
        if (SelectedBlockLot is not null && parcelsByKey.TryGetValue(SelectedBlockLot, out var selected))
        {
            foreach (var line in selected.LineNumbers)
            {
                LineItems.Add(line);
            }
        }

        SelectedLine = !string.IsNullOrWhiteSpace(preferredLine) && LineItems.Contains(preferredLine)
            ? preferredLine
            : LineItems.FirstOrDefault();
    }

    private async Task FindReportTextAsync()
    {
        if (RequestFindTextAsync is null)
        {
            SetStatus(StringTable.eYj());
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so the bound properties set
        // afterwards are updated there.
        var searchText = await RequestFindTextAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(searchText))
        {
            SetStatus(StringTable.eYK());
            return;
        }

        // Finds only the first match, ignoring case. The index is zero-based, and the status shows
        // index + 1, so a match at index 0 is reported as 1.
        var index = ReportContent.IndexOf(searchText, 0, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            SetStatus(StringTable.eYk() + searchText);
            return;
        }

        RequestSelectReportText?.Invoke(index, searchText.Length);
        SetStatus(StringTable.eYL() + (index + 1).ToString(CultureInfo.CurrentCulture) + StringTable.aRH());
    }

    private async Task CopyReportAsync()
    {
        if (RequestCopyTextAsync is null)
        {
            SetStatus("Copy failed; AutoCAD clipboard host was not available.");
            return;
        }

        await RequestCopyTextAsync(ReportContent).ConfigureAwait(true);
        SetStatus("Copied COMPLEX SURVEY report; ");
    }

    private async Task PrintReportAsync()
    {
        if (RequestPrintReportAsync is null)
        {
            SetStatus(StringTable.eYl());
            return;
        }

        // A blank returned path gets one status message, and any other path is appended to a
        // second message.
        var outputPath = await RequestPrintReportAsync(ReportContent).ConfigureAwait(true);
        SetStatus(string.IsNullOrWhiteSpace(outputPath) ? StringTable.eYm() : StringTable.eYM() + outputPath);
    }

    private async Task SaveReportAsync()
    {
        if (RequestSaveReportAsync is null)
        {
            SetStatus("Save to PDF/MODEL failed; ");
            return;
        }

        // A blank path ends without changing the path display. Only a returned path sets
        // ReportPathText and makes it visible.
        var outputPath = await RequestSaveReportAsync(ReportContent).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            SetStatus("Report file; ");
            return;
        }

        ReportPathText = StringTable.ECU() + outputPath;
        IsReportPathVisible = true;
        SetStatus("Saved COMPLEX SURVEY report; ");
    }

    private void ExecuteSuggestion()
    {
        var suggestion = adjustmentService.SuggestAdjustment(report.Summary);
        if (!suggestion.Succeeded)
        {
            SetStatus(suggestion.Message);
            WriteCommandLine(suggestion.Message);
            return;
        }

        // Matches the suggested layer and lot, ignoring case, against every keyed parcel and takes
        // the first hit. It is selected only if the key is in BlockLotItems, so parcels on other
        // layers leave the selection unchanged.
        var blockLot = parcelsByKey.Keys.FirstOrDefault(blockKey =>
            parcelsByKey[blockKey].LayerName.Equals(suggestion.LayerName, StringComparison.OrdinalIgnoreCase) &&
            parcelsByKey[blockKey].LotNumber.Equals(suggestion.LotNumber, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(blockLot) && BlockLotItems.Contains(blockLot))
        {
            SelectedBlockLot = blockLot;
        }

        // Set even when the suggested line is not in LineItems.
        SelectedLine = suggestion.LineNumber;
        // Written with the invariant culture, so the first attempt in TryParseArea reads it back
        // unchanged.
        AreaToSubtract = suggestion.AreaToSubtract.ToString(CultureInfo.InvariantCulture);
        SetStatus(suggestion.Message);
        WriteCommandLine(suggestion.Message);
    }

    private void ExecuteAdjust()
    {
        // The checks run in order: a selection is present, the area parses and is positive, and
        // the key still maps to a parcel. The first check that fails sets its own status and
        // stops.
        if (string.IsNullOrWhiteSpace(SelectedBlockLot) || string.IsNullOrWhiteSpace(SelectedLine))
        {
            SetStatus("Selection failed; ");
            return;
        }

        if (!TryParseArea(AreaToSubtract, out var areaToSubtract) || areaToSubtract <= 0)
        {
            SetStatus("Area failed; ");
            return;
        }

        if (!parcelsByKey.TryGetValue(SelectedBlockLot, out var selected))
        {
            SetStatus("Adjustment failed; ");
            return;
        }

        var result = adjustmentService.ApplyAdjustment(
            engine,
            nodDocument,
            selected.LayerName,
            selected.LotNumber,
            SelectedLine,
            areaToSubtract);
        if (!result.Succeeded)
        {
            SetStatus(result.Message);
            WriteCommandLine(result.Message);
            return;
        }

        // Refresh follows the redraw so the report is rebuilt from the adjusted drawing. The
        // result message is set after Refresh so it replaces the "Loaded" status that Refresh
        // writes.
        requestRedraw?.Invoke();
        Refresh(opening: false);
        SetStatus(result.Message);
        WriteCommandLine(result.Message);
    }

    /// <summary>
    /// Tries the invariant culture first and falls back to the current culture. The invariant
    /// parse takes no group separators, so "12,5" reaches the current culture instead of reading
    /// as 125.
    /// </summary>
    private static bool TryParseArea(string input, out double area)
        => double.TryParse(input, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out area) ||
           double.TryParse(input, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out area);

    /// <summary>
    /// A null dictionary, a missing key and a null value all give an empty string.
    /// </summary>
    private static string GetPreferenceValue(IReadOnlyDictionary<string, string?>? preferences, string key)
        => preferences is not null && preferences.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;

    /// <summary>
    /// Returns the key unchanged when it is free. Otherwise it tries " [2]", " [3]" and so on, and
    /// returns the first suffix not already present.
    /// </summary>
    private static string UniqueKey<TValue>(IDictionary<string, TValue> values, string key)
    {
        if (!values.ContainsKey(key))
        {
            return key;
        }

        var suffix = 2;
        string candidate;
        do
        {
            candidate = $"{key} [{suffix}]";
            suffix++;
        }
        while (values.ContainsKey(candidate));
        return candidate;
    }

    /// <summary>
    /// A non-blank reportGeneratedAt is used as is. Otherwise the document path's file name without
    /// its extension is used, and "Untitled" when both are blank.
    /// </summary>
    private static string ResolveDrawingName(string? reportGeneratedAt, string? drawingDocumentPath)
    {
        if (!string.IsNullOrWhiteSpace(reportGeneratedAt))
        {
            return reportGeneratedAt;
        }

        if (!string.IsNullOrWhiteSpace(drawingDocumentPath))
        {
            return Path.GetFileNameWithoutExtension(drawingDocumentPath);
        }

        return "Untitled";
    }

    /// <summary>
    /// Every status change goes through StatusText, so HasStatus is notified too.
    /// </summary>
    private void SetStatus(string text)
    {
        StatusText = text;
    }

    private void WriteCommandLine(string text)
    {
        // Does nothing when no command-line writer was supplied.
        writeCommandLine?.Invoke(text);
    }
}
