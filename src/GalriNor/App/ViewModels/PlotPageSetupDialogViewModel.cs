/*
 * Edits a named page setup made of a paper size, a scale from a fixed list, a plot style table and
 * an orientation. Selections passed in that are not in their lists are replaced with fallbacks.
 * Save builds a DialogCloseCode from the current properties and hands it to RequestClose
 * subscribers, while Cancel hands them null. Save is enabled only while the name has
 * non-whitespace text, and the name setter re-raises CanExecute so the button follows typing.
 * IsPortrait and IsLandscape are two views of one field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalriNor.App.Helpers;
using Workflows;

namespace GalriNor.App.ViewModels;

public sealed class PlotPageSetupDialogViewModel : ViewModelBase
{
    private const string ExcludedPlotStyleTable = "(None)";
    /// <summary>
    /// Used when the requested table is not in the filtered list; it is assigned without being
    /// added to PlotStyleTables.
    /// </summary>
    private const string FallbackPlotStyleTable = "None";

    private string _setupName = "New Page Setup";
    private string _selectedPaperSize;
    private string _selectedScale = "1:1";
    private string _selectedPlotStyleTable;
    private bool _isLandscape;
    private Action<DialogCloseCode> _requestClose;

    public PlotPageSetupDialogViewModel(
        IEnumerable<string> paperSizes,
        IEnumerable<string> plotStyleTables,
        string selectedPaperSize,
        string selectedScale,
        string selectedPlotStyleTable,
        bool isLandscape)
    {
        PaperSizes = new ObservableCollection<string>(paperSizes);
        // The exclusion uses exact, case-sensitive string comparison.
        PlotStyleTables = new ObservableCollection<string>(plotStyleTables.Where(name => name != ExcludedPlotStyleTable));
        Scales = new ObservableCollection<string>
        {
            "1:1",
            "1:2",
            "1:5",
            "1:10",
            "1:20",
            "1:50",
            "1:100",
            "2:1"
        };

        // A requested size missing from the list falls back to the first size, e.g. "A3" against
        // ["A4", "Letter"] selects "A4"; an empty list gives an empty string.
        _selectedPaperSize = PaperSizes.Contains(selectedPaperSize) ? selectedPaperSize : PaperSizes.FirstOrDefault() ?? string.Empty;
        // Scales outside the fixed list, such as "1:25", reset to "1:1".
        _selectedScale = Scales.Contains(selectedScale) ? selectedScale : "1:1";
        _selectedPlotStyleTable = PlotStyleTables.Contains(selectedPlotStyleTable) ? selectedPlotStyleTable : FallbackPlotStyleTable;
        _isLandscape = isLandscape;

        // A name of only spaces disables Save even though it is not empty.
        SaveCommand = new RelayCommand(_ => _requestClose?.Invoke(BuildPageSetup()), _ => !string.IsNullOrWhiteSpace(SetupName));
        CancelCommand = new RelayCommand(_ => _requestClose?.Invoke(null));
    }

    public event Action<DialogCloseCode> RequestClose
    {
        add => _requestClose = (Action<DialogCloseCode>)Delegate.Combine(_requestClose, value);
        remove => _requestClose = (Action<DialogCloseCode>)Delegate.Remove(_requestClose, value);
    }

    public ObservableCollection<string> PaperSizes { get; }
    public ObservableCollection<string> PlotStyleTables { get; }
    public ObservableCollection<string> Scales { get; }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public string SetupName
    {
        get => _setupName;
        set
        {
            if (SetProperty(ref _setupName, value))
            {
                (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public string SelectedPaperSize
    {
        get => _selectedPaperSize;
        set => SetProperty(ref _selectedPaperSize, value);
    }

    public string SelectedScale
    {
        get => _selectedScale;
        set => SetProperty(ref _selectedScale, value);
    }

    public string SelectedPlotStyleTable
    {
        get => _selectedPlotStyleTable;
        set => SetProperty(ref _selectedPlotStyleTable, value);
    }

    public bool IsPortrait
    {
        get => !_isLandscape;
        set
        {
            // Acts only when switching from landscape to portrait; assigning false, or true while
            // already portrait, is ignored, so leaving portrait goes through IsLandscape.
            if (!value || !_isLandscape)
            {
                return;
            }

            _isLandscape = false;
            // Both names are raised because both are read from the single _isLandscape field.
            OnPropertyChanged(nameof(IsPortrait));
            OnPropertyChanged(nameof(IsLandscape));
        }
    }

    public bool IsLandscape
    {
        get => _isLandscape;
        set
        {
            if (SetProperty(ref _isLandscape, value))
            {
                // SetProperty has already notified IsLandscape; IsPortrait is derived, so it must
                // be raised by hand.
                OnPropertyChanged(nameof(IsPortrait));
            }
        }
    }

    private DialogCloseCode BuildPageSetup()
    {
        // The name is trimmed so surrounding spaces are not stored; the paper size may be an empty
        // string when no sizes were supplied.
        return new DialogCloseCode
        {
            Name = SetupName.Trim(),
            PaperSizeName = SelectedPaperSize,
            IsLandscape = IsLandscape,
            ScaleName = SelectedScale,
            PlotStyleTableName = SelectedPlotStyleTable
        };
    }
}
