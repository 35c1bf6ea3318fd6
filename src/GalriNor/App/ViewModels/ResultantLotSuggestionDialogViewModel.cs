/*
 * Drives a dialog that steps through area adjustment suggestions, one at a time, either for all
 * blocks or for a single chosen block. The constructor fills the block filter list and sets the
 * starting filter. Changing the filter rebuilds the filtered list and moves back to its first
 * item. Both that rebuild and the Previous/Next commands end in RefreshCurrentSuggestion, which
 * rewrites every bound display property from the suggestion at the current index, or shows an
 * empty state when there is none. Applying passes the current suggestion to the
 * ApplySuggestionRequested handler and closes the dialog only if that handler reports success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

using App.LotAdjustment;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class ResultantLotSuggestionDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Suggestion lists keyed by block number; the keys also become the block filter entries.
    /// </summary>
    private readonly Dictionary<string, List<AreaAdjustmentSuggestion>> _suggestionsByBlock;
    /// <summary>
    /// Keyed by the string ResultantLotCalculator.JoinBlockLot builds from a block and a resultant
    /// lot; it is only used to decide whether the current suggestion can be applied.
    /// </summary>
    private readonly Dictionary<string, ScPolyline> _representativeLinesByBlockAndLot;

    /// <summary>
    /// The list being browsed; _currentIndex always refers to a position in it and is reset
    /// whenever it is replaced.
    /// </summary>
    private List<AreaAdjustmentSuggestion> _filteredSuggestions = new();
    /// <summary>
    /// Zero-based, and kept between 0 and Count - 1 by the navigation guards whenever the list is
    /// non-empty.
    /// </summary>
    private int _currentIndex;
    private string _selectedBlockFilter = ResultantLotSuggestionDialogStrings.AllBlocksFilter;
    private string _suggestionNumberText = ResultantLotSuggestionDialogStrings.NoSuggestionsAvailable;
    private string _descriptionText = ResultantLotSuggestionDialogStrings.NextActionDescription;
    private string _blockNumberText = string.Empty;
    private string _selectedResultantLot = string.Empty;
    private string _selectedLine = string.Empty;
    private string _areaToSubtractText = ResultantLotSuggestionDialogStrings.EmptyMetricValue;
    private string _projectedReportText = string.Empty;
    private bool _canGoPrevious;
    private bool _canGoNext;
    private bool _canApplySuggestion;
    private readonly ObservableCollection<string> _blockFilters = new();
    private readonly ObservableCollection<string> _resultantLots = new();
    private readonly ObservableCollection<string> _lines = new();

    public ResultantLotSuggestionDialogViewModel(
        Dictionary<string, List<AreaAdjustmentSuggestion>> suggestionsByBlock,
        Dictionary<string, ScPolyline> representativeLinesByBlockAndLot,
        string? preselectedBlock)
    {
        _suggestionsByBlock = suggestionsByBlock;
        _representativeLinesByBlockAndLot = representativeLinesByBlockAndLot;

        // Cancel reports false to RequestClose and Close reports true, so the listener can tell
        // the two ways of leaving apart.
        PreviousCommand = new RelayCommand(_ => GoToPrevious());
        NextCommand = new RelayCommand(_ => GoToNext());
        ApplySuggestionCommand = new RelayCommand(_ => RequestApplySuggestion());
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(false));
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(true));

        // The all-blocks entry always comes first, followed by each block number, ordered by the
        // key ResultantLotCalculator.PadDigitGroups gives it.
        BlockFilters.Add(ResultantLotSuggestionDialogStrings.AllBlocksFilter);
        foreach (var blockNumber in suggestionsByBlock.Keys.OrderBy(b => ResultantLotCalculator.PadDigitGroups(b)))
        {
            BlockFilters.Add(blockNumber);
        }

        // A blank preselected block, or one with no suggestions, falls back to the all-blocks
        // filter rather than showing an empty filtered list.
        SelectedBlockFilter = !string.IsNullOrWhiteSpace(preselectedBlock) && BlockFilters.Contains(preselectedBlock)
            ? preselectedBlock
            : ResultantLotSuggestionDialogStrings.AllBlocksFilter;
    }

    /// <summary>
    /// The argument is true after Close or a successful apply, and false after Cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// The handler returns whether the suggestion was actually applied; the dialog stays open when
    /// it returns false.
    /// </summary>
    public event Func<AreaAdjustmentSuggestion, bool>? ApplySuggestionRequested;

    public ObservableCollection<string> BlockFilters => _blockFilters;

    public ObservableCollection<string> ResultantLots => _resultantLots;

    public ObservableCollection<string> Lines => _lines;

    public ICommand PreviousCommand { get; }

    public ICommand NextCommand { get; }

    public ICommand ApplySuggestionCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand CloseCommand { get; }

    public string SelectedBlockFilter
    {
        get => _selectedBlockFilter;
        set
        {
            // The list is rebuilt, and the position reset, only when the filter value actually
            // changes.
            if (SetProperty(ref _selectedBlockFilter, value))
            {
                RebuildFilteredSuggestions();
            }
        }
    }

    public string SuggestionNumberText
    {
        get => _suggestionNumberText;
        private set => SetProperty(ref _suggestionNumberText, value);
    }

    public string DescriptionText
    {
        get => _descriptionText;
        private set => SetProperty(ref _descriptionText, value);
    }

    public string BlockNumberText
    {
        get => _blockNumberText;
        private set => SetProperty(ref _blockNumberText, value);
    }

    public string SelectedResultantLot
    {
        get => _selectedResultantLot;
        private set => SetProperty(ref _selectedResultantLot, value);
    }

    public string SelectedLine
    {
        get => _selectedLine;
        private set => SetProperty(ref _selectedLine, value);
    }

    public string AreaToSubtractText
    {
        get => _areaToSubtractText;
        private set => SetProperty(ref _areaToSubtractText, value);
    }

    public string ProjectedReportText
    {
        get => _projectedReportText;
        private set => SetProperty(ref _projectedReportText, value);
    }

    public bool CanGoPrevious
    {
        get => _canGoPrevious;
        private set => SetProperty(ref _canGoPrevious, value);
    }

    public bool CanGoNext
    {
        get => _canGoNext;
        private set => SetProperty(ref _canGoNext, value);
    }

    public bool CanApplySuggestion
    {
        get => _canApplySuggestion;
        private set => SetProperty(ref _canApplySuggestion, value);
    }

    private void RebuildFilteredSuggestions()
    {
        // The all-blocks case concatenates every block's list in the dictionary's own enumeration
        // order, not in the sorted order of BlockFilters. An unknown block, or a block whose list
        // is null, yields a new empty list.
        _filteredSuggestions = SelectedBlockFilter == ResultantLotSuggestionDialogStrings.AllBlocksFilter
            ? _suggestionsByBlock.Values.SelectMany(items => items).ToList()
            : _suggestionsByBlock.GetValueOrDefault(SelectedBlockFilter) ?? new List<AreaAdjustmentSuggestion>();
        // The old index may be past the end of the new list, so browsing restarts at the first
        // item.
        _currentIndex = 0;
        RefreshCurrentSuggestion();
    }

    private void RefreshCurrentSuggestion()
    {
        // Without this check, reading _filteredSuggestions[_currentIndex] below would throw on an
        // empty list.
        if (_filteredSuggestions.Count == 0)
        {
            ShowEmptyState();
            return;
        }

        var suggestion = _filteredSuggestions[_currentIndex];
        // The counter is one-based. For example, index 2 of a five-item list shows the prefix,
        // then 3, the separator, then 5.
        SuggestionNumberText = $"{ResultantLotSuggestionDialogStrings.SuggestionIndexPrefix}{_currentIndex + 1}{ResultantLotSuggestionDialogStrings.SuggestionSeparator}{_filteredSuggestions.Count}";
        DescriptionText = suggestion.Description;
        BlockNumberText = suggestion.BlockNumber;

        // Each collection holds only the current suggestion's value, so the selection always
        // matches the single entry offered.
        ResultantLots.Clear();
        ResultantLots.Add(suggestion.ResultantLotNumber);
        SelectedResultantLot = suggestion.ResultantLotNumber;

        Lines.Clear();
        Lines.Add(suggestion.LineNumber);
        SelectedLine = suggestion.LineNumber;

        // Formatted with the invariant culture, unlike the report text, which formats its numbers
        // with the current culture.
        AreaToSubtractText = suggestion.AreaToSubtract.ToString(ResultantLotSuggestionDialogStrings.AreaFormat, CultureInfo.InvariantCulture);
        CanGoPrevious = _currentIndex > 0;
        CanGoNext = _currentIndex < _filteredSuggestions.Count - 1;
        // Applying is enabled only when a representative line is stored for this block and
        // resultant lot pair.
        CanApplySuggestion = _representativeLinesByBlockAndLot.ContainsKey(ResultantLotCalculator.JoinBlockLot(suggestion.BlockNumber, suggestion.ResultantLotNumber));
        ProjectedReportText = BuildProjectedReport(suggestion);
    }

    /// <summary>
    /// Clears every field the populated view sets and disables all three actions, so no stale
    /// suggestion stays visible.
    /// </summary>
    private void ShowEmptyState()
    {
        SuggestionNumberText = ResultantLotSuggestionDialogStrings.NoSuggestionsAvailable;
        DescriptionText = ResultantLotSuggestionDialogStrings.NextActionDescription;
        BlockNumberText = string.Empty;
        ResultantLots.Clear();
        Lines.Clear();
        SelectedResultantLot = string.Empty;
        SelectedLine = string.Empty;
        AreaToSubtractText = ResultantLotSuggestionDialogStrings.EmptyMetricValue;
        ProjectedReportText = ResultantLotSuggestionDialogStrings.NoSuggestionsAvailableReport;
        CanGoPrevious = false;
        CanGoNext = false;
        CanApplySuggestion = false;
    }

    /// <summary>
    /// Joins the report lines with Environment.NewLine. The closing verdict treats an absolute
    /// imbalance after adjustment below 0.1 as balanced: 0.05 counts as balanced, while -0.2 counts
    /// as still imbalanced.
    /// </summary>
    private static string BuildProjectedReport(AreaAdjustmentSuggestion suggestion)
    {
        var lines = new[]
        {
            ResultantLotSuggestionDialogStrings.ReportTitle,
            ResultantLotSuggestionDialogStrings.ReportNextActionLine,
            ResultantLotSuggestionDialogStrings.ReportDivider,
            ResultantLotSuggestionDialogStrings.ReportBlockLinePrefix + suggestion.BlockNumber,
            ResultantLotSuggestionDialogStrings.ReportResultantLotLinePrefix + suggestion.ResultantLotNumber,
            ResultantLotSuggestionDialogStrings.ReportLineNumberLinePrefix + suggestion.LineNumber,
            ResultantLotSuggestionDialogStrings.ReportDivider,
            ResultantLotSuggestionDialogStrings.ReportAreaSectionHeader,
            ResultantLotSuggestionDialogStrings.ReportCurrentAreaLabel + suggestion.CurrentArea.ToString(ResultantLotSuggestionDialogStrings.ReportValueFormat) + ResultantLotSuggestionDialogStrings.ReportAreaUnit,
            ResultantLotSuggestionDialogStrings.ReportAreaToSubtractLabel + suggestion.AreaToSubtract.ToString(ResultantLotSuggestionDialogStrings.AreaFormat) + ResultantLotSuggestionDialogStrings.ReportAreaUnit,
            ResultantLotSuggestionDialogStrings.ReportProposedAreaLabel + suggestion.ProposedArea.ToString(ResultantLotSuggestionDialogStrings.ReportValueFormat) + ResultantLotSuggestionDialogStrings.ReportAreaUnit,
            ResultantLotSuggestionDialogStrings.ReportDivider,
            ResultantLotSuggestionDialogStrings.ReportImbalanceSectionHeader,
            ResultantLotSuggestionDialogStrings.ReportImbalanceBeforePrefix + suggestion.ImbalanceBeforeAdjustment.ToString(ResultantLotSuggestionDialogStrings.ReportValueFormat) + ResultantLotSuggestionDialogStrings.ReportAreaUnitSuffix,
            ResultantLotSuggestionDialogStrings.ReportImbalanceAfterPrefix + suggestion.ImbalanceAfterAdjustment.ToString(ResultantLotSuggestionDialogStrings.ReportValueFormat) + ResultantLotSuggestionDialogStrings.ReportAreaUnitSuffix,
            ResultantLotSuggestionDialogStrings.ReportDivider,
            Math.Abs(suggestion.ImbalanceAfterAdjustment) < 0.1 ? ResultantLotSuggestionDialogStrings.ReportBalancedLine : ResultantLotSuggestionDialogStrings.ReportStillImbalancedLine
        };

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// At the first item this returns without doing anything, so extra Previous presses are
    /// harmless.
    /// </summary>
    private void GoToPrevious()
    {
        if (_currentIndex <= 0)
        {
            return;
        }

        _currentIndex--;
        RefreshCurrentSuggestion();
    }

    private void GoToNext()
    {
        // With an empty list, Count - 1 is -1 and the index 0 is already at or past it, so this
        // also covers the empty case.
        if (_currentIndex >= _filteredSuggestions.Count - 1)
        {
            return;
        }

        _currentIndex++;
        RefreshCurrentSuggestion();
    }

    private void RequestApplySuggestion()
    {
        // Guards the index access below when the current filter has no suggestions.
        if (_filteredSuggestions.Count == 0)
        {
            return;
        }

        // Comparing with true turns a missing handler, which yields null, into false, so the
        // dialog stays open.
        var applied = ApplySuggestionRequested?.Invoke(_filteredSuggestions[_currentIndex]) == true;
        if (applied)
        {
            RequestClose?.Invoke(true);
        }
    }
}
