/*
 * Backs a dialog that reports on parcel lots in a CAD drawing and applies area adjustments to
 * them. The constructor and every successful adjustment call LoadResultants, which runs the
 * service's precision check, rebuilds the report data and text, and refills the lot and line lists
 * while keeping the previous selection where it still exists. Selecting a lot refills the lines,
 * and selecting a line asks the service for a recommendation that can prefill the area. Copy,
 * find, print and save go through delegates the view assigns, and a null delegate makes the
 * command report that the feature is unavailable. A missing suggestion picker instead applies the
 * first suggestion, and the optional callback tells the owner whenever parcel data changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ParcelImport;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Parcel;

namespace GalriNor.App.ViewModels
{
    public sealed class AdjustParcelDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// The drawing is passed to each precision check, report build, suggestion build and
        /// adjustment the service performs.
        /// </summary>
        private readonly global::CadImport.CadDrawing _seltaNoulatorEngine;
        private readonly CadNodSidecarData? _cadSidecarData;
        /// <summary>
        /// Invoked after a successful adjustment and whenever the precision check reports a change;
        /// when null, nobody is notified.
        /// </summary>
        private readonly Action? _onParcelDataChanged;
        private readonly global::ParcelImport.ParcelAdjustmentService _service =
            new global::ParcelImport.ParcelAdjustmentService();
        /// <summary>
        /// Starts as an empty report so the field is never null; LoadResultants replaces it during
        /// construction and after every successful adjustment.
        /// </summary>
        private global::GalriNor.App.Services.Parcel.AdjustParcelReportData _reportData =
            new global::GalriNor.App.Services.Parcel.AdjustParcelReportData(
                false,
                new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, double>>(),
                new System.Collections.Generic.Dictionary<string, global::ParcelImport.LotData>(),
                new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>());
        private string _reportContent = string.Empty;
        /// <summary>
        /// Placeholder timestamp that LoadResultants overwrites during construction.
        /// </summary>
        private string _reportGeneratedText = $"Report generated: {DateTime.Now:yyyy-MM-dd HH:mm}";
        private string _reportPathText = string.Empty;
        private string _selectedResultantLot = string.Empty;
        private string _selectedLine = string.Empty;
        /// <summary>
        /// Kept as text so the user can type it in their own format; Adjust parses it with
        /// TryParseArea, and the default 0.00 is rejected there as not positive.
        /// </summary>
        private string _areaToSubtractText = "0.00";
        private string _recommendedAdjustmentText = string.Empty;
        private string _statusText = string.Empty;

        public AdjustParcelDialogViewModel(
            global::CadImport.CadDrawing engine,
            CadNodSidecarData? cadSidecarData = null,
            Action? onParcelDataChanged = null)
        {
            _seltaNoulatorEngine = engine;
            _cadSidecarData = cadSidecarData;
            _onParcelDataChanged = onParcelDataChanged;
            // The commands that await view delegates are async; adjust and close run
            // synchronously.
            FindCommand = new AsyncRelayCommand(_ => FindAsync());
            CopyCommand = new AsyncRelayCommand(_ => CopyAsync());
            PrintCommand = new AsyncRelayCommand(_ => PrintAsync());
            SaveAsCommand = new AsyncRelayCommand(_ => SaveAsAsync());
            SuggestionCommand = new AsyncRelayCommand(_ => SuggestionAsync());
            AdjustCommand = new RelayCommand(_ => Adjust());
            CloseCommand = new RelayCommand(_ => RequestClose?.Invoke());

            // Builds the first report during construction, so the dialog opens with lots, lines
            // and a selection already filled; this can already fire the change callback if the
            // precision check alters data.
            LoadResultants(isDefaultReport: true);
        }

        public event Action? RequestClose;
        /// <summary>
        /// Set by the view after construction; each command checks its delegate for null before
        /// calling it.
        /// </summary>
        public Func<string, Task>? RequestCopyTextAsync { get; set; }
        public Func<string, Task<string?>>? RequestSaveReportAsync { get; set; }
        public Func<Task<string?>>? RequestFindTextAsync { get; set; }
        public Action<int, int>? RequestSelectReportText { get; set; }
        public Func<string, Task<string?>>? RequestPrintReportAsync { get; set; }
        public Func<System.Collections.Generic.IReadOnlyList<global::ParcelImport.AdjustmentSuggestion>, Task<global::ParcelImport.AdjustmentSuggestion?>>?
            RequestShowSuggestionsAsync { get; set; }

        public ObservableCollection<string> ResultantLots { get; } = new();
        public ObservableCollection<string> Lines { get; } = new();

        public ICommand FindCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand PrintCommand { get; }
        public ICommand SaveAsCommand { get; }
        public ICommand SuggestionCommand { get; }
        public ICommand AdjustCommand { get; }
        public ICommand CloseCommand { get; }

        public string ReportContent
        {
            get => _reportContent;
            private set => SetProperty(ref _reportContent, value);
        }

        public string ReportGeneratedText
        {
            get => _reportGeneratedText;
            private set => SetProperty(ref _reportGeneratedText, value);
        }

        public string ReportPathText
        {
            get => _reportPathText;
            private set
            {
                if (SetProperty(ref _reportPathText, value))
                {
                    // HasReportPath is computed, so its change is raised by hand whenever the text
                    // it reads changes; the same holds for the other Has properties below.
                    OnPropertyChanged(nameof(HasReportPath));
                }
            }
        }

        public bool HasReportPath => !string.IsNullOrWhiteSpace(ReportPathText);

        public string SelectedResultantLot
        {
            get => _selectedResultantLot;
            set
            {
                // Changing the lot cascades: LoadLines sets SelectedLine through its setter, which
                // loads the suggestion and recommendation for the new pair. The final
                // UpdateRecommendedAdjustment covers a new lot whose first line has the same text
                // as before, where the line setter does not fire.
                if (SetProperty(ref _selectedResultantLot, value))
                {
                    LoadLines(value, null);
                    SyncSelectionFromReportText(value);
                    UpdateRecommendedAdjustment();
                }
            }
        }

        public string SelectedLine
        {
            get => _selectedLine;
            set
            {
                // Runs only when the line actually changes; LoadSuggestion may replace
                // ReportGeneratedText and UpdateRecommendedAdjustment may overwrite
                // AreaToSubtractText.
                if (SetProperty(ref _selectedLine, value))
                {
                    LoadSuggestion(SelectedResultantLot, value);
                    UpdateRecommendedAdjustment();
                }
            }
        }

        public string AreaToSubtractText
        {
            get => _areaToSubtractText;
            set => SetProperty(ref _areaToSubtractText, value);
        }

        public string RecommendedAdjustmentText
        {
            get => _recommendedAdjustmentText;
            private set
            {
                if (SetProperty(ref _recommendedAdjustmentText, value))
                {
                    OnPropertyChanged(nameof(HasRecommendedAdjustment));
                }
            }
        }

        public bool HasRecommendedAdjustment => !string.IsNullOrWhiteSpace(RecommendedAdjustmentText);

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

        public void ActivateFromReport(string? selectedText)
        {
            // Only non-blank text replaces the status; blank or null text leaves the previous
            // message.
            if (!string.IsNullOrWhiteSpace(selectedText))
            {
                StatusText = selectedText;
            }
        }

        private void LoadResultants(bool isDefaultReport)
        {
            // The selection is captured before the lists are cleared and rebuilt, so it can be
            // restored when the lot and line still exist in the new report.
            string? preservedLot = SelectedResultantLot;
            string? preservedLine = SelectedLine;

            var precisionResult = _service.RunPrecisionCheck(
                _seltaNoulatorEngine,
                _cadSidecarData,
                true,
                true);
            // The owner is notified as soon as the precision check changes data, before the report
            // is rebuilt from the drawing.
            if (precisionResult.Changed)
            {
                _onParcelDataChanged?.Invoke();
            }

            _reportData = _service.BuildReportData(_seltaNoulatorEngine, _cadSidecarData);
            ReportContent = _service.BuildReportText(_reportData, true);
            ReportGeneratedText = $"{(isDefaultReport ? "Initial report" : "Report")} generated: {DateTime.Now:yyyy-MM-dd HH:mm}";
            ResultantLots.Clear();
            Lines.Clear();

            // Lots are listed in the order of the key ParcelAdjustmentService.PadLotNumbers
            // returns for each lot number, not in dictionary order.
            foreach (string lot in _reportData.ResultantLots.Keys.OrderBy(ParcelAdjustmentService.PadLotNumbers))
            {
                ResultantLots.Add(lot);
            }

            if (ResultantLots.Count == 0)
            {
                // Fields are written directly and notified by hand so the setters' cascade into
                // LoadLines and the service does not run for an empty selection.
                _selectedResultantLot = string.Empty;
                OnPropertyChanged(nameof(SelectedResultantLot));
                _selectedLine = string.Empty;
                OnPropertyChanged(nameof(SelectedLine));
                StatusText = precisionResult.Changed
                    ? "No parcel polygon adjustment was found. " + precisionResult.Describe()
                    : "No parcel polygon adjustment was found.";
                return;
            }

            // Falls back to the first listed lot when the previous one is gone, for example after
            // the previously selected lot no longer appears in the report.
            string selectedLot = ResultantLots.Contains(preservedLot)
                ? preservedLot
                : ResultantLots[0];
            // The field is set directly because the setter would call LoadLines with no preserved
            // line and lose the previous line; LoadLines is called here with it instead.
            _selectedResultantLot = selectedLot;
            OnPropertyChanged(nameof(SelectedResultantLot));
            LoadLines(selectedLot, preserveLine: preservedLine);
            // The status is set last, replacing any message the line setter's cascade produced.
            string statusText = $"Loaded {ResultantLots.Count} resultant lot(s).";
            StatusText = precisionResult.Changed
                ? statusText + " " + precisionResult.Describe()
                : statusText;
        }

        private void LoadLines(string lotNumber, string? preserveLine = null)
        {
            Lines.Clear();
            // An unknown lot, including the empty string, leaves the line list empty and clears
            // the selected line.
            if (!_reportData.LotLineNumbers.TryGetValue(lotNumber, out var lines))
            {
                SelectedLine = string.Empty;
                return;
            }

            foreach (string line in lines)
            {
                Lines.Add(line);
            }

            // Keeps the requested line when the lot still has it, otherwise takes the first line;
            // setting through the property triggers the suggestion and recommendation for the new
            // pair.
            SelectedLine = !string.IsNullOrWhiteSpace(preserveLine) && Lines.Contains(preserveLine)
                ? preserveLine
                : Lines.Count > 0 ? Lines[0] : string.Empty;
        }

        private void LoadSuggestion(string? lotNumber, string? lineNumber)
        {
            if (string.IsNullOrWhiteSpace(lotNumber) || string.IsNullOrWhiteSpace(lineNumber))
            {
                return;
            }

            double suggestedArea = _service.MeasureEdgeLength(_reportData, lotNumber, lineNumber);
            // Only a positive measured value changes the header text; zero or a negative result
            // leaves the previous header in place.
            if (suggestedArea > 0)
            {
                ReportGeneratedText = $"Suggestion for Lot {lineNumber} with non-integer bearing in Lot {lotNumber} | Area Removal = {suggestedArea:F2}";
            }
        }

        private void SyncSelectionFromReportText(string? selectedText)
        {
            if (!string.IsNullOrWhiteSpace(selectedText))
            {
                StatusText = $"Report cursor selection synced: {selectedText}.";
            }
        }

        private void UpdateRecommendedAdjustment()
        {
            if (string.IsNullOrWhiteSpace(SelectedResultantLot) ||
                string.IsNullOrWhiteSpace(SelectedLine))
            {
                RecommendedAdjustmentText = string.Empty;
                return;
            }

            // The service's message is shown whether or not it succeeded, but only a successful
            // suggestion replaces the area. It is formatted with two decimals, a dot and no group
            // separator, so 1234.5 becomes 1234.50, which the first invariant attempt in
            // TryParseArea reads back.
            AdjustParcelSuggestionResult suggestion = _service.SuggestForLine(_reportData, SelectedResultantLot, SelectedLine);
            RecommendedAdjustmentText = suggestion.Message;
            if (suggestion.Succeeded)
            {
                AreaToSubtractText = suggestion.AreaToSubtract.ToString("F2", CultureInfo.InvariantCulture);
            }
        }

        private async Task CopyAsync()
        {
            if (RequestCopyTextAsync is null)
            {
                StatusText = "Copy is not available.";
                return;
            }

            await RequestCopyTextAsync(ReportContent);
            StatusText = "Report copied.";
        }

        private async Task FindAsync()
        {
            if (RequestFindTextAsync is null)
            {
                StatusText = "Find is not available.";
                return;
            }

            string? searchText = await RequestFindTextAsync();
            if (string.IsNullOrWhiteSpace(searchText))
            {
                StatusText = "Find canceled.";
                return;
            }

            // Only the first case-insensitive match is located, and the view is asked to select
            // that span.
            int index = ReportContent.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                StatusText = "Text not found: " + searchText;
                return;
            }

            RequestSelectReportText?.Invoke(index, searchText.Length);
            // The index is zero-based, so a match at the very start of the report is shown as
            // character 1.
            StatusText = $"Found at character {index + 1}.";
        }

        private async Task PrintAsync()
        {
            if (RequestPrintReportAsync is null)
            {
                StatusText = "Print is not available.";
                return;
            }

            string? printedFile = await RequestPrintReportAsync(ReportContent);
            // A blank result from the view is taken as cancellation.
            StatusText = string.IsNullOrWhiteSpace(printedFile)
                ? "Print canceled."
                : "Report print dialog opened: " + printedFile;
        }

        private async Task SaveAsAsync()
        {
            if (RequestSaveReportAsync is null)
            {
                StatusText = "Save As is not available.";
                return;
            }

            string? savedPath = await RequestSaveReportAsync(ReportContent);
            if (string.IsNullOrWhiteSpace(savedPath))
            {
                StatusText = "Save canceled.";
                return;
            }

            // The path line stays until the next successful save, and HasReportPath follows from
            // it.
            ReportPathText = "Saved path: " + savedPath;
            StatusText = "Report saved.";
        }

        private async Task SuggestionAsync()
        {
            // The service first decides whether any adjustment is needed, and the suggestion list
            // is built only when it is.
            if (!_service.NeedsAdjustment(_reportData))
            {
                StatusText = "No parcel polygon adjustment can be suggested.";
                return;
            }

            IReadOnlyList<AdjustmentSuggestion> suggestions = _service.BuildAdjustmentSuggestions(
                _seltaNoulatorEngine,
                _cadSidecarData,
                _reportData);
            if (suggestions.Count == 0)
            {
                RecommendedAdjustmentText = "No suggestion available.";
                StatusText = "No non-integer-bearing suggestion is available.";
                return;
            }

            // Without a picker delegate the first suggestion is applied directly; with one, a null
            // choice counts as cancellation.
            AdjustmentSuggestion? selected = RequestShowSuggestionsAsync is null
                ? suggestions[0]
                : await RequestShowSuggestionsAsync(suggestions);
            if (selected is null)
            {
                StatusText = "Suggestion canceled.";
                return;
            }

            ApplySuggestion(selected);
        }

        private void ApplySuggestion(AdjustmentSuggestion suggestion)
        {
            // Lot comes first because setting it refills Lines, so the line exists in the list
            // when it is set. The area text is written last because those setters may overwrite it
            // with the service's own recommendation.
            SelectedResultantLot = suggestion.LotNumber;
            SelectedLine = suggestion.LineNumber;
            AreaToSubtractText = suggestion.AreaToSubtract.ToString("F2", CultureInfo.InvariantCulture);
            AdjustParcelApplyResult result = _service.ApplyAdjustment(
                _seltaNoulatorEngine,
                _cadSidecarData,
                suggestion.LotNumber,
                suggestion.LineNumber,
                suggestion.AreaToSubtract);
            // On failure the drawing is not reloaded; the selection made above stays and the
            // service's message is shown.
            if (!result.Succeeded)
            {
                StatusText = result.Message;
                return;
            }

            _onParcelDataChanged?.Invoke();
            // Reloading reruns the precision check and rebuilds the lists while keeping the lot
            // and line just selected. The status written afterwards replaces the one
            // LoadResultants set, with line breaks in the service message flattened to spaces.
            LoadResultants(isDefaultReport: false);
            StatusText = $"Applied suggestion to lot {suggestion.LotNumber}, line {suggestion.LineNumber}. {result.Message.ReplaceLineEndings(" ")}";
        }

        private void Adjust()
        {
            if (string.IsNullOrWhiteSpace(SelectedResultantLot) ||
                string.IsNullOrWhiteSpace(SelectedLine))
            {
                StatusText = "Select a resultant lot and line.";
                return;
            }

            // Rejects unparsable text and values of zero or below, so the default 0.00 must be
            // replaced before adjusting.
            if (!TryParseArea(AreaToSubtractText, out double areaToSubtract) || areaToSubtract <= 0)
            {
                StatusText = "Enter a valid positive area.";
                return;
            }

            AdjustParcelApplyResult result = _service.ApplyAdjustment(
                _seltaNoulatorEngine,
                _cadSidecarData,
                SelectedResultantLot,
                SelectedLine,
                areaToSubtract);
            if (!result.Succeeded)
            {
                StatusText = result.Message;
                return;
            }

            // The owner hears of the change before the report is rebuilt, and LoadResultants may
            // notify again if its precision check changes more data.
            _onParcelDataChanged?.Invoke();
            LoadResultants(isDefaultReport: false);
            StatusText = result.Message.ReplaceLineEndings(" ");
        }

        /// <summary>
        /// Tries the invariant culture first and then the user's culture. The invariant parse does
        /// not accept group separators, so a text like "1,5" falls through to the user's culture;
        /// the invariant culture with group separators comes last, so "1,234.5" still reads.
        /// </summary>
        private static bool TryParseArea(string text, out double area)
        {
            // The text 1,5 fails the first attempt. It then reads as 1.5 where the user's culture
            // uses a comma as decimal separator, or as 15 where the comma is its group separator.
            return double.TryParse(
                       text,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out area) ||
                   double.TryParse(
                       text,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.CurrentCulture,
                       out area) ||
                   double.TryParse(
                       text,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.InvariantCulture,
                       out area);
        }
    }
}
