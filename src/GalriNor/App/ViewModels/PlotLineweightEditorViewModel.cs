/*
 * Keeps an ascending list of lineweights as "0.00 mm" display strings. The user can add a value
 * parsed from free text or delete the selected entry, and Apply passes the numeric list to
 * RequestClose subscribers. Incoming and added values both go through FormatLineweight, so
 * duplicates are caught by plain string equality, and the list is re-sorted by parsed value after
 * each add. Apply parses the strings back, drops unreadable ones, removes duplicates and sorts.
 * Cancel passes null instead, and neither command does anything until a handler is attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Collections;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class PlotLineweightEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Every entry is produced by FormatLineweight, so equal values always have identical text and
    /// Contains works as a duplicate check.
    /// </summary>
    private readonly ObservableCollection<string> _lineweights = new();
    private readonly ICommand _addCommand;
    private readonly ICommand _deleteCommand;
    private readonly ICommand _applyCommand;
    private readonly ICommand _cancelCommand;
    private string _selectedLineweight;
    private string _customLineweightText = "1.00 mm";
    /// <summary>
    /// Backing delegate behind the custom event accessors, which lets the commands invoke it
    /// directly; while it is null, Apply and Cancel have no effect.
    /// </summary>
    private Action<IReadOnlyList<double>> _requestClose;

    public PlotLineweightEditorViewModel(IEnumerable<double> lineweights)
    {
        // Sorting before formatting keeps the initial list in numeric order, e.g. {0.5, 0.25}
        // becomes "0.25 mm", "0.50 mm".
        foreach (double lineweight in lineweights.OrderBy(value => value))
        {
            _lineweights.Add(FormatLineweight(lineweight));
        }

        // An empty input list leaves the selection null, which keeps Delete disabled.
        _selectedLineweight = Lineweights.FirstOrDefault();
        _addCommand = new RelayCommand(_ => AddCustomLineweight());
        _deleteCommand = new RelayCommand(_ => DeleteSelectedLineweight(), _ => SelectedLineweight is not null);
        _applyCommand = new RelayCommand(_ => _requestClose?.Invoke(ResolveLineweights()));
        _cancelCommand = new RelayCommand(_ => _requestClose?.Invoke(null));
    }

    public event Action<IReadOnlyList<double>> RequestClose
    {
        add => _requestClose = (Action<IReadOnlyList<double>>)Delegate.Combine(_requestClose, value);
        remove => _requestClose = (Action<IReadOnlyList<double>>)Delegate.Remove(_requestClose, value);
    }

    public ObservableCollection<string> Lineweights => _lineweights;
    public ICommand AddCommand => _addCommand;
    public ICommand DeleteCommand => _deleteCommand;
    public ICommand ApplyCommand => _applyCommand;
    public ICommand CancelCommand => _cancelCommand;
    public string SelectedLineweight
    {
        get => _selectedLineweight;
        set
        {
            // SetProperty reports true only on a real change, so Delete's CanExecute is re-queried
            // only when the selection actually moves.
            if (SetProperty(ref _selectedLineweight, value))
            {
                (DeleteCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }
    public string CustomLineweightText
    {
        get => _customLineweightText;
        set => SetProperty(ref _customLineweightText, value);
    }

    private void AddCustomLineweight()
    {
        // Text is parsed with the invariant culture after a trailing "mm" is stripped, so both
        // "1.00 mm" and bare numbers like "0.35" are added.
        double requested = ParseLineweight(CustomLineweightText ?? string.Empty);
        // ParseLineweight signals unreadable text with -1, so any negative result is rejected,
        // including typed negatives such as "-0.2".
        if (requested < 0d)
        {
            return;
        }

        // Formatting rounds to two decimals, so "0.354" becomes "0.35 mm" and matches an existing
        // "0.35 mm" instead of adding a near-duplicate.
        string normalized = FormatLineweight(requested);
        if (!Lineweights.Contains(normalized))
        {
            Lineweights.Add(normalized);
            SortLineweights();
        }

        // The value is selected whether it was just added or already present.
        SelectedLineweight = normalized;
    }

    private void DeleteSelectedLineweight()
    {
        if (SelectedLineweight is null)
        {
            return;
        }

        Lineweights.Remove(SelectedLineweight);
        // Selection moves to the first remaining entry, or to null when the list is now empty,
        // which disables Delete.
        SelectedLineweight = Lineweights.FirstOrDefault();
    }

    private IReadOnlyList<double> ResolveLineweights()
    {
        List<double> values = new();
        // Values are reparsed from their display text, so the result carries the two-decimal
        // rounding, e.g. "0.50 mm", "0.25 mm", "0.25 mm" gives [0.25, 0.5].
        values.AddRange(Lineweights.Select(ParseLineweight).Where(value => value >= 0d).Distinct().OrderBy(value => value));
        return new ListReadOnlyWrapper<double>(values);
    }

    private void SortLineweights()
    {
        // ToList materialises the ordering before Clear; a lazy query would otherwise enumerate
        // the already-cleared collection.
        List<string> sorted = Lineweights.OrderBy(ParseLineweight).ToList();
        Lineweights.Clear();
        foreach (string value in sorted)
        {
            Lineweights.Add(value);
        }
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator so ParseLineweight, which also uses the
    /// invariant culture, can read the text back.
    /// </summary>
    private static string FormatLineweight(double value)
        => string.Create(CultureInfo.InvariantCulture, $"{value:0.00} mm");

    private static double ParseLineweight(string value)
    {
        // "mm" is removed anywhere and in any case before trimming, so " 0.25MM " and "0.25" both
        // parse to 0.25.
        string normalized = value.Replace("mm", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : -1d;
    }
}
