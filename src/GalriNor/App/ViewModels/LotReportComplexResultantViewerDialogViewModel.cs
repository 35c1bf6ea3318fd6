/*
 * Backs a dialog that shows the resultant-lot report for a CAD drawing and lets the user adjust
 * one lot's area along a chosen boundary line. The constructor first normalises parcel precision
 * and rounds lot coordinates, then builds the report. The report's data fills three cascading
 * lists: block, then lot, then line. The line choice drives a preview of how the adjustment will
 * treat the line's endpoints. Copy, find, print, save and suggestion dialogs are delegated to
 * callbacks the view assigns. Every successful edit notifies the CAD host and rebuilds the report,
 * so the lists, preview and status always reflect the current drawing.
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
using Boundary;
using CadImport;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Parcel;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels
{
    public sealed class LotReportComplexResultantViewerDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// The drawing is read for every report rebuild and is changed by the adjuster, so the
        /// report always describes the live geometry.
        /// </summary>
        private readonly CadDrawing _drawing;
        private readonly CadNodSidecarData? _cadNodData;
        private readonly Action<string>? _writeCommandLine;
        private readonly Action? _onCadUpdated;
        private readonly string? _dwgPath;
        private readonly ICommand _findCommand;
        private readonly ICommand _copyCommand;
        private readonly ICommand _printCommand;
        private readonly ICommand _saveAsCommand;
        private readonly ICommand _suggestionCommand;
        private readonly ICommand _adjustCommand;
        private readonly ICommand _closeCommand;
        private readonly ResultantLotReportBuilder _reportBuilder = new();
        private readonly ResultantLotSplitter _splitter = new();
        private readonly ResultantLotAdjuster _adjuster = new();
        /// <summary>
        /// Empty placeholder report, so the collections and lookups in the population and preview
        /// methods have data to read before the constructor's first build replaces it.
        /// </summary>
        private ResultantLotReportResult _report = new(string.Empty, new ResultantLotData(new SortedDictionary<string, SortedDictionary<string, double>>(NaturalOrderComparer.Instance), new Dictionary<string, double>(), new Dictionary<string, ScPolyline>(), new Dictionary<string, ScPolyline>(), new Dictionary<string, List<string>>(), new Dictionary<string, List<string>>(), new List<ResultantParcel>()));
        private string _reportContent = string.Empty;
        private string _reportGeneratedText = StringTable.drc();
        private string _reportPathText = StringTable.ECY();
        private string _selectedBlockNumber = string.Empty;
        private string _selectedResultantLot = string.Empty;
        private string _selectedLine = string.Empty;
        private string _areaToSubtractText = StringTable.BJH();
        private string _methodPreviewText = StringTable.ECy();
        private string _statusText = string.Empty;
        private readonly ObservableCollection<string> _blockNumbers = [];
        private readonly ObservableCollection<string> _resultantLots = [];
        private readonly ObservableCollection<string> _lines = [];

        /// <summary>
        /// Order matters here: the precision and rounding passes change the drawing before the
        /// first report is built, so the initial report already shows the adjusted coordinates.
        /// </summary>
        public LotReportComplexResultantViewerDialogViewModel(CadDrawing engine, IReadOnlyDictionary<string, string> preferences, Action<string>? writeCommandLine = null, CadNodSidecarData? cadNodData = null, Action? onCadUpdated = null, string? dwgPath = null)
        {
            _drawing = engine;
            _cadNodData = cadNodData;
            _writeCommandLine = writeCommandLine;
            _onCadUpdated = onCadUpdated;
            _dwgPath = dwgPath;
            _findCommand = new AsyncRelayCommand(_ => FindTextAsync());
            _copyCommand = new AsyncRelayCommand(_ => CopyReportAsync());
            _printCommand = new AsyncRelayCommand(_ => PrintReportAsync());
            _saveAsCommand = new AsyncRelayCommand(_ => SaveReportAsync());
            _suggestionCommand = new AsyncRelayCommand(_ => ShowSuggestionsAsync());
            _adjustCommand = new RelayCommand(_ => ApplyAdjustment());
            _closeCommand = new RelayCommand(_ => Close());
            // A missing preference, or a null dictionary, comes back as an empty string and writes
            // nothing. Any other non-blank value that does not match the table entry ignoring case
            // is echoed to the command line.
            var preference = GetPreference(preferences, StringTable.CAP());
            if (!string.IsNullOrWhiteSpace(preference) && !preference.Trim().Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase))
            {
                WriteCommandLine(StringTable.ECZ() + preference + StringTable.aRH());
            }
            var precisionResult = ParcelPrecision.AdjustParcelPrecision(engine, cadNodData, true, false);
            if (precisionResult.Changed)
            {
                WriteCommandLine(precisionResult.Describe());
            }
            var roundingResult = _adjuster.RoundLotCoordinates(engine, cadNodData, WriteCommandLine);
            // The host is told about CAD changes at most once, even when both the precision pass
            // and the rounding pass modified the drawing.
            if (precisionResult.Changed || roundingResult.ModifiedCount > 0)
            {
                onCadUpdated?.Invoke();
            }
            RebuildReport(true);
        }

        public event Action? RequestClose;

        /// <summary>
        /// Each Request* member is a hook the view fills in. When a hook is left null, the matching
        /// command only reports that the action is unavailable, except for suggestions, which then
        /// fall back to applying one directly.
        /// </summary>
        public Func<string, Task>? RequestCopyTextAsync { get; set; }

        public Func<string, Task<string?>>? RequestSaveReportAsync { get; set; }

        public Func<Task<string?>>? RequestFindTextAsync { get; set; }

        public Action<int, int>? RequestSelectReportText { get; set; }

        public Func<string, Task<string?>>? RequestPrintReportAsync { get; set; }

        public Func<ResultantLotSuggestionDialogViewModel, Task<bool>>? RequestShowSuggestionsAsync { get; set; }

        public ObservableCollection<string> BlockNumbers => _blockNumbers;

        public ObservableCollection<string> ResultantLots => _resultantLots;

        public ObservableCollection<string> Lines => _lines;

        public ICommand FindCommand => _findCommand;

        public ICommand CopyCommand => _copyCommand;

        public ICommand PrintCommand => _printCommand;

        public ICommand SaveAsCommand => _saveAsCommand;

        public ICommand SuggestionCommand => _suggestionCommand;

        public ICommand AdjustCommand => _adjustCommand;

        public ICommand CloseCommand => _closeCommand;

        public string ReportContent { get => _reportContent; private set => SetProperty(ref _reportContent, value); }

        public string ReportGeneratedText { get => _reportGeneratedText; private set => SetProperty(ref _reportGeneratedText, value); }

        public string ReportPathText { get => _reportPathText; private set => SetProperty(ref _reportPathText, value); }

        /// <summary>
        /// Changing the block repopulates lots and lines through PopulateResultantLots. The preview
        /// is refreshed again afterwards, because the line setter recomputes it only when the line
        /// value actually changes.
        /// </summary>
        public string SelectedBlockNumber
        {
            get => _selectedBlockNumber;
            set
            {
                if (SetProperty(ref _selectedBlockNumber, value))
                {
                    PopulateResultantLots(value);
                    UpdateMethodPreview();
                }
            }
        }

        public string SelectedResultantLot
        {
            get => _selectedResultantLot;
            set
            {
                if (SetProperty(ref _selectedResultantLot, value))
                {
                    PopulateLines(SelectedBlockNumber, value);
                    UpdateMethodPreview();
                }
            }
        }

        public string SelectedLine
        {
            get => _selectedLine;
            set
            {
                if (SetProperty(ref _selectedLine, value))
                {
                    UpdateMethodPreview();
                }
            }
        }

        public string AreaToSubtractText { get => _areaToSubtractText; set => SetProperty(ref _areaToSubtractText, value); }

        public string MethodPreviewText { get => _methodPreviewText; private set => SetProperty(ref _methodPreviewText, value); }

        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (SetProperty(ref _statusText, value))
                {
                    OnPropertyChanged(nameof(HasStatus));
                }
            }
        }

        public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

        /// <summary>
        /// Also called from outside after external edits. The current selections are captured
        /// before the report is replaced, because PopulateBlockNumbers clears all three lists. Each
        /// selection is then restored if it still exists, or falls back to the first entry.
        /// </summary>
        public void RebuildReport(bool isInitial)
        {
            var previousBlock = SelectedBlockNumber;
            var previousLot = SelectedResultantLot;
            var previousLine = SelectedLine;
            _report = _reportBuilder.BuildReport(_drawing);
            ReportContent = _report.ReportText;
            // The timestamp uses the current culture's default format, with a prefix that differs
            // between the initial build and later rebuilds.
            ReportGeneratedText = $"{(isInitial ? StringTable.drd() : StringTable.drD())}{StringTable.drE()}{DateTime.Now.ToString()}";
            ReportPathText = StringTable.ECY();
            PopulateBlockNumbers(previousBlock, previousLot, previousLine);
            // The status shows the resultant parcel count. For example, 4 parcels produce the
            // count 4 placed between the two table strings.
            SetStatus(_report.Data.ResultantParcels.Count == 0 ? StringTable.EcA() : $"{StringTable.bQb()}{_report.Data.ResultantParcels.Count}{StringTable.ECz()}");
        }

        /// <summary>
        /// The backing fields are assigned directly, and change notification is raised by hand.
        /// This avoids the property setters, which would cascade population with empty requested
        /// values and lose the lot and line being restored.
        /// </summary>
        private void PopulateBlockNumbers(string requestedBlock, string requestedLot, string preserveLine)
        {
            BlockNumbers.Clear();
            ResultantLots.Clear();
            Lines.Clear();
            foreach (var blockNumber in _report.Data.ResultantLotsByBlock.Keys)
            {
                BlockNumbers.Add(blockNumber);
            }
            _selectedBlockNumber = !string.IsNullOrWhiteSpace(requestedBlock) && BlockNumbers.Contains(requestedBlock) ? requestedBlock : (BlockNumbers.FirstOrDefault() ?? string.Empty);
            OnPropertyChanged(nameof(SelectedBlockNumber));
            PopulateResultantLots(_selectedBlockNumber, requestedLot, preserveLine);
        }

        /// <summary>
        /// An unknown or empty block clears the lot selection and stops there. Lines are already
        /// cleared, so the preview setter chain is not run for this case.
        /// </summary>
        private void PopulateResultantLots(string blockNumber, string? requestedLot = null, string? preserveLine = null)
        {
            ResultantLots.Clear();
            Lines.Clear();
            if (!_report.Data.BlockToLots.TryGetValue(blockNumber, out var lots))
            {
                _selectedResultantLot = string.Empty;
                OnPropertyChanged(nameof(SelectedResultantLot));
                return;
            }
            // Lots are ordered by their padded-digit form, so numbered lots sort numerically
            // rather than by characters (for instance 2 before 10).
            foreach (var lot in lots.OrderBy(lot => ResultantLotCalculator.PadDigitGroups(lot)))
            {
                ResultantLots.Add(lot);
            }
            _selectedResultantLot = !string.IsNullOrWhiteSpace(requestedLot) && ResultantLots.Contains(requestedLot) ? requestedLot : (ResultantLots.FirstOrDefault() ?? string.Empty);
            OnPropertyChanged(nameof(SelectedResultantLot));
            PopulateLines(blockNumber, _selectedResultantLot, preserveLine);
        }

        /// <summary>
        /// The line list comes from the joined block and lot key. The line is set through its
        /// property so the method preview updates when the selection changes.
        /// </summary>
        private void PopulateLines(string blockNumber, string lotNumber, string? preserveLine = null)
        {
            Lines.Clear();
            var key = ResultantLotCalculator.JoinBlockLot(blockNumber, lotNumber);
            if (!_report.Data.LineNumbersByKey.TryGetValue(key, out var lineNumbers))
            {
                SelectedLine = string.Empty;
                return;
            }
            foreach (var line in lineNumbers)
            {
                Lines.Add(line);
            }
            SelectedLine = !string.IsNullOrWhiteSpace(preserveLine) && Lines.Contains(preserveLine) ? preserveLine : (Lines.FirstOrDefault() ?? string.Empty);
        }

        /// <summary>
        /// Chooses the preview from how many lot polylines share each endpoint of the selected
        /// line. If neither endpoint is shared beyond two polylines, a plain message is shown.
        /// Otherwise the endpoint with more matches is named by its 1-based vertex number. For
        /// example, if from matches 3 and to matches 2, the preview names from's index plus 1 with
        /// a count of 3.
        /// </summary>
        private void UpdateMethodPreview()
        {
            if (string.IsNullOrWhiteSpace(SelectedBlockNumber) || string.IsNullOrWhiteSpace(SelectedResultantLot) || string.IsNullOrWhiteSpace(SelectedLine))
            {
                MethodPreviewText = StringTable.ECy();
                return;
            }
            var key = ResultantLotCalculator.JoinBlockLot(SelectedBlockNumber, SelectedResultantLot);
            // A missing polyline or a line label that does not resolve to two valid vertex indexes
            // gives the generic unavailable preview.
            if (!_report.Data.PolylinesByKey.TryGetValue(key, out var polyline) || !TryParseLine(polyline, SelectedLine, out var fromIndex, out var toIndex))
            {
                MethodPreviewText = StringTable.Eca();
                return;
            }
            var fromMatchCount = CountVertexOccurrences(polyline.Vertices[fromIndex]);
            var toMatchCount = CountVertexOccurrences(polyline.Vertices[toIndex]);
            if (fromMatchCount <= 2 && toMatchCount <= 2)
            {
                MethodPreviewText = StringTable.EcB();
                return;
            }
            if (fromMatchCount > toMatchCount)
            {
                MethodPreviewText = $"{StringTable.Ecb()}{fromIndex + 1}{StringTable.EcC()}{fromMatchCount}{StringTable.Ecc()}";
                return;
            }
            if (toMatchCount > fromMatchCount)
            {
                MethodPreviewText = $"{StringTable.Ecb()}{toIndex + 1}{StringTable.EcC()}{toMatchCount}{StringTable.Ecc()}";
                return;
            }
            // On a tie above two, the from endpoint is reported.
            MethodPreviewText = $"{StringTable.Ecb()}{fromIndex + 1}{StringTable.EcC()}{fromMatchCount}{StringTable.Ecc()}";
        }

        /// <summary>
        /// Counts the polylines with at least one vertex within 0.001 of the point, so a polyline
        /// adds at most 1 whatever its vertex count. The vertex's own polyline is included, so a
        /// corner shared by two lots yields 2, which the preview treats as unshared.
        /// </summary>
        private int CountVertexOccurrences(ScPoint vertex)
        {
            var occurrences = 0;
            // Distinct drops repeated polyline values, so the same polyline stored under several
            // keys is counted once.
            foreach (var polyline in _report.Data.PolylinesByKey.Values.Distinct())
            {
                if (polyline.Vertices.Any(candidate => ScPoint.PreciseDistance(candidate, vertex) < 0.001))
                {
                    occurrences += 1;
                }
            }
            return occurrences;
        }

        private async Task CopyReportAsync()
        {
            if (RequestCopyTextAsync is null)
            {
                SetStatus(StringTable.eYi());
                return;
            }
            await RequestCopyTextAsync(ReportContent);
            SetStatus(StringTable.FBT());
        }

        /// <summary>
        /// Finds only the first case-insensitive match. The reported position is 1-based, while the
        /// selection callback gets the 0-based index and the query length.
        /// </summary>
        private async Task FindTextAsync()
        {
            if (RequestFindTextAsync is null)
            {
                SetStatus(StringTable.eYj());
                return;
            }
            var query = await RequestFindTextAsync();
            if (string.IsNullOrWhiteSpace(query))
            {
                SetStatus(StringTable.eYK());
                return;
            }
            var index = ReportContent.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                SetStatus(StringTable.eYk() + query);
                return;
            }
            RequestSelectReportText?.Invoke(index, query.Length);
            SetStatus(StringTable.eYL() + (index + 1) + StringTable.aRH());
        }

        private async Task PrintReportAsync()
        {
            if (RequestPrintReportAsync is null)
            {
                SetStatus(StringTable.eYl());
                return;
            }
            var result = await RequestPrintReportAsync(ReportContent);
            // A blank result from the print callback is reported as not printed. Any other text is
            // appended to the status.
            SetStatus(string.IsNullOrWhiteSpace(result) ? StringTable.eYm() : StringTable.eYM() + result);
        }

        private async Task SaveReportAsync()
        {
            if (RequestSaveReportAsync is null)
            {
                SetStatus(StringTable.eYN());
                return;
            }
            var filePath = await RequestSaveReportAsync(ReportContent);
            if (string.IsNullOrWhiteSpace(filePath))
            {
                SetStatus(StringTable.eYn());
                return;
            }
            // The saved path is shown until the next rebuild resets the path text to its default.
            ReportPathText = StringTable.ECU() + filePath;
            SetStatus(StringTable.eYO());
        }

        /// <summary>
        /// Suggestions need an area imbalance and at least one split grouped by block. Without a
        /// suggestion dialog hook, the first suggestion in the map's enumeration order is applied
        /// straight away.
        /// </summary>
        private async Task ShowSuggestionsAsync()
        {
            if (!_report.Data.HasAreaImbalance)
            {
                SetStatus(StringTable.FBt());
                return;
            }
            var suggestionMap = _splitter.GroupSplitsByBlock(_report.Data);
            if (suggestionMap.Count == 0)
            {
                SetStatus(StringTable.FBU());
                return;
            }
            if (RequestShowSuggestionsAsync is null)
            {
                ApplySuggestion(suggestionMap.Values.SelectMany(list => list).First());
                return;
            }
            var dialog = new ResultantLotSuggestionDialogViewModel(suggestionMap, _report.Data.PolylinesByKey, SelectedBlockNumber);
            // The suggestion dialog applies entries through ApplySuggestion, so each accepted
            // suggestion edits the drawing and rebuilds the report while the dialog is still open.
            dialog.ApplySuggestionRequested += ApplySuggestion;
            var applied = await RequestShowSuggestionsAsync(dialog);
            if (applied)
            {
                // A final rebuild after the dialog reports success refreshes the report and lists
                // with the resulting drawing.
                RebuildReport(false);
            }
        }

        /// <summary>
        /// Setting the three selections in order runs the cascading population. The area is then
        /// written in invariant form, so the parse in ApplyAdjustment reads it back exactly.
        /// </summary>
        private bool ApplySuggestion(AreaAdjustmentSuggestion suggestion)
        {
            SelectedBlockNumber = suggestion.BlockNumber;
            SelectedResultantLot = suggestion.ResultantLotNumber;
            SelectedLine = suggestion.LineNumber;
            AreaToSubtractText = suggestion.AreaToSubtract.ToString(CultureInfo.InvariantCulture);
            return ApplyAdjustment();
        }

        /// <summary>
        /// Needs a complete block, lot and line selection and a parsable non-zero area. Its sign is
        /// passed to the adjuster unchanged. On failure the adjuster's message goes to both status
        /// and command line and the drawing is not reported as updated.
        /// </summary>
        private bool ApplyAdjustment()
        {
            if (string.IsNullOrWhiteSpace(SelectedBlockNumber) || string.IsNullOrWhiteSpace(SelectedResultantLot) || string.IsNullOrWhiteSpace(SelectedLine))
            {
                SetStatus(StringTable.EcD());
                return false;
            }
            if (!TryParseArea(AreaToSubtractText, out var areaToSubtract) || areaToSubtract == 0d)
            {
                SetStatus(StringTable.Ecd());
                return false;
            }
            var key = ResultantLotCalculator.JoinBlockLot(SelectedBlockNumber, SelectedResultantLot);
            var result = _adjuster.ApplyAdjustment(_drawing, _cadNodData, key, SelectedLine, areaToSubtract, WriteCommandLine);
            if (!result.Succeeded)
            {
                SetStatus(result.Message);
                WriteCommandLine(result.Message);
                return false;
            }
            // The host is notified before the rebuild, and the rebuild reads the edited drawing
            // for the new report.
            _onCadUpdated?.Invoke();
            RebuildReport(false);
            SetStatus(result.Message);
            WriteCommandLine(result.Message);
            return true;
        }

        /// <summary>
        /// Before closing, a framed message is written when a sidecar file exists beside the
        /// drawing. It is skipped when no drawing path or directory is known.
        /// </summary>
        private void Close()
        {
            var dwgDirectory = string.IsNullOrWhiteSpace(_dwgPath) ? null : Path.GetDirectoryName(_dwgPath);
            var sidecarPath = string.IsNullOrWhiteSpace(dwgDirectory) ? null : Path.Combine(dwgDirectory, StringTable.bPe());
            if (!string.IsNullOrWhiteSpace(sidecarPath) && File.Exists(sidecarPath))
            {
                WriteCommandLine(StringTable.COj());
                WriteCommandLine(StringTable.EcE());
                WriteCommandLine(StringTable.COj());
                WriteCommandLine(StringTable.Ece());
                WriteCommandLine(StringTable.COj());
            }
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Whitespace and a leading sign are accepted in every attempt. An empty or unparsable
        /// string fails all three attempts and returns false with value 0.
        /// </summary>
        private static bool TryParseArea(string input, out double value)
        {
            // Invariant culture without group separators is tried first, and invariant culture
            // with them last, so "1,234.5" reads as 1234.5 on every machine.
            // Current culture is the fallback for input written with a local decimal comma.
            return double.TryParse(input, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value)
                || double.TryParse(input, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out value)
                || double.TryParse(input, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Line labels are two 1-based vertex numbers joined by a hyphen. For example, "3-4"
        /// becomes indexes 2 and 3, and it is accepted only when both are inside the polyline's
        /// vertex list.
        /// </summary>
        private static bool TryParseLine(ScPolyline polyline, string selectedLine, out int fromIndex, out int toIndex)
        {
            fromIndex = -1;
            toIndex = -1;
            // Empty pieces are dropped and pieces are trimmed, so " 3 - 4 " parses like "3-4",
            // while "3-" yields one part and fails.
            var parts = selectedLine.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var fromNumber) || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var toNumber))
            {
                return false;
            }
            fromIndex = fromNumber - 1;
            toIndex = toNumber - 1;
            // Zero or out-of-range numbers return false, even though the indexes are still
            // assigned.
            return fromIndex >= 0 && toIndex >= 0 && fromIndex < polyline.Vertices.Count && toIndex < polyline.Vertices.Count;
        }

        private static string GetPreference(IReadOnlyDictionary<string, string>? preferences, string key) => preferences != null && preferences.TryGetValue(key, out var value) ? value : string.Empty;

        private void SetStatus(string message) => StatusText = message;

        /// <summary>
        /// Command-line output is optional. With no writer supplied, messages from the constructor,
        /// adjuster and close are discarded.
        /// </summary>
        private void WriteCommandLine(string message) => _writeCommandLine?.Invoke(message);
    }
}
