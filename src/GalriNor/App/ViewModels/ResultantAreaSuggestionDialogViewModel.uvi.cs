/*
 * Lets the user page through a list of adjustment suggestions and pick one. A selected index into
 * that list drives the dialog. PreviousCommand and NextCommand move it through
 * SetSelectedSuggestionIndex, which calls UpdateValues to copy the current suggestion's fields
 * into the display properties and refresh which commands are enabled. ApplyCommand raises
 * RequestClose with the shown suggestion, and CancelCommand raises it with null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using Localization;
using ParcelImport;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class ResultantAreaSuggestionDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Stored as passed in; every read of Current checks the index against its Count again.
    /// </summary>
    private readonly IReadOnlyList<AdjustmentSuggestion> suggestions;
    private int selectedSuggestionIndex;
    private string headerText = string.Empty;
    private string descriptionText = string.Empty;
    private string lotNumber = string.Empty;
    private string lineNumber = string.Empty;
    private string areaToSubtractText = StringTable.BJH();
    private string projectedReport = string.Empty;
    private Action<AdjustmentSuggestion?>? requestClose;

    public ResultantAreaSuggestionDialogViewModel(IReadOnlyList<AdjustmentSuggestion> suggestions)
    {
        this.suggestions = suggestions;
        // Next is enabled only while the index is below Count - 1, so with one suggestion (0) or
        // none (-1) it stays disabled.
        PreviousCommand = new RelayCommand(_ => SetSelectedSuggestionIndex(selectedSuggestionIndex - 1), _ => selectedSuggestionIndex > 0);
        NextCommand = new RelayCommand(_ => SetSelectedSuggestionIndex(selectedSuggestionIndex + 1), _ => selectedSuggestionIndex < suggestions.Count - 1);
        // Apply is disabled when the list is empty, because Current is then null.
        ApplyCommand = new RelayCommand(_ => Close(Current), _ => Current != null);
        CancelCommand = new RelayCommand(_ => Close(null), null);
        // Fills the display for index 0, or the placeholder texts when the list is empty.
        UpdateValues();
    }

    public event Action<AdjustmentSuggestion?>? RequestClose
    {
        add => requestClose = (Action<AdjustmentSuggestion?>?)Delegate.Combine(requestClose, value);
        remove => requestClose = (Action<AdjustmentSuggestion?>?)Delegate.Remove(requestClose, value);
    }

    public ICommand PreviousCommand { get; }

    public ICommand NextCommand { get; }

    public ICommand ApplyCommand { get; }

    public ICommand CancelCommand { get; }

    public string HeaderText
    {
        get => headerText;
        private set => SetProperty(ref headerText, value);
    }

    public string DescriptionText
    {
        get => descriptionText;
        private set => SetProperty(ref descriptionText, value);
    }

    public string LotNumber
    {
        get => lotNumber;
        private set => SetProperty(ref lotNumber, value);
    }

    public string LineNumber
    {
        get => lineNumber;
        private set => SetProperty(ref lineNumber, value);
    }

    public string AreaToSubtractText
    {
        get => areaToSubtractText;
        private set => SetProperty(ref areaToSubtractText, value);
    }

    public string ProjectedReport
    {
        get => projectedReport;
        private set => SetProperty(ref projectedReport, value);
    }

    /// <summary>
    /// Returns null for any index outside the list, which is always the case for an empty list.
    /// </summary>
    private AdjustmentSuggestion? Current =>
        selectedSuggestionIndex < 0 || selectedSuggestionIndex >= suggestions.Count
            ? null
            : suggestions[selectedSuggestionIndex];

    private void SetSelectedSuggestionIndex(int value)
    {
        // Out-of-range values are ignored, so a stray command cannot move past either end. An
        // unchanged index skips the redundant refresh.
        if (value < 0 || value >= suggestions.Count || value == selectedSuggestionIndex)
        {
            return;
        }

        selectedSuggestionIndex = value;
        UpdateValues();
    }

    /// <summary>
    /// Ends by raising CanExecuteChanged on all three index-dependent commands, because their
    /// enabled state is only re-queried when told.
    /// </summary>
    private void UpdateValues()
    {
        var current = Current;
        if (current == null)
        {
            HeaderText = StringTable.Epn();
            DescriptionText = StringTable.EpO();
            LotNumber = string.Empty;
            LineNumber = string.Empty;
            AreaToSubtractText = StringTable.BJH();
            ProjectedReport = string.Empty;
        }
        else
        {
            // Uses the suggestion's own SuggestionNumber, not the list index. With four
            // suggestions the header shows the number followed by the separator and 4, while a
            // single suggestion omits the total.
            HeaderText = suggestions.Count > 1
                ? $"{StringTable.Epo()}{current.SuggestionNumber}{StringTable.Dwm()}{suggestions.Count}"
                : $"{StringTable.Epo()}{current.SuggestionNumber}";
            DescriptionText = current.Description;
            LotNumber = current.LotNumber;
            LineNumber = current.LineNumber;
            // Invariant culture keeps a point as the decimal separator whatever the user's locale
            // is.
            AreaToSubtractText = current.AreaToSubtract.ToString(CultureInfo.InvariantCulture);
            ProjectedReport = current.ProjectedReport;
        }

        (PreviousCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NextCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ApplyCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void Close(AdjustmentSuggestion? suggestion)
    {
        // With no subscriber nothing happens and the dialog stays open.
        requestClose?.Invoke(suggestion);
    }
}
