/*
 * Collects options for turning drawing linework (line and polyline entities) into polygons, checks
 * them and hands them back to the dialog's host. The constructor counts linework in the whole
 * drawing and in the current selection, fills the sorted layer list and picks a starting source
 * layer. The three mode flags share one mode field, so setting one raises change notices for all
 * of them and updates the status text. Convert validates the inputs and raises RequestClose with a
 * result record, while Cancel raises it with null.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class ScMultiBPolyDialogViewModel : ViewModelBase
{
    private const string AllModeName = "All";
    private const string LayerModeName = "Layer";
    private const string SelectModeName = "Select";

    private string _selectedMode = AllModeName;
    private string _selectedLayer = string.Empty;
    private string _outputLayerName = MultiBPolyDefaults.OutputLayerName;
    private string _minAreaText = MultiBPolyDefaults.MinAreaThresholdText;
    private string _statusText = string.Empty;

    /// <summary>
    /// Receives the outcome: a result record on Convert, or null on Cancel.
    /// </summary>
    private Action<ScMultiBPolyDialogResult?>? _close;
    /// <summary>
    /// Both counts are taken once at construction, so later edits to the drawing or its selection
    /// are not reflected in the result.
    /// </summary>
    private readonly int _lineworkCount;
    private readonly int _selectedLineworkCount;

    public ScMultiBPolyDialogViewModel(CadDrawing drawing)
    {
        _lineworkCount = drawing.Entities.Count(static entity => entity is ScLine or ScPolyline);
        _selectedLineworkCount = drawing.Selection.SelectedEntities.Count(static entity => entity is ScLine or ScPolyline);

        // Blank names are dropped, and names that differ only in case are merged, keeping the
        // first one seen before sorting.
        var layers = drawing.Layers.Layers
            .Select(static layer => layer.Name)
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase);

        foreach (var layer in layers)
        {
            Layers.Add(layer);
        }

        // Prefers the layer of the first line or polyline whose layer name is in the list. The
        // lookup is case-sensitive, so a name that differs only in case falls back to the
        // alphabetically first layer. With no layers at all this stays null.
        SelectedLayer = drawing.Entities
            .Where(static entity => entity is ScLine or ScPolyline)
            .Select(static entity => entity.LayerName)
            .FirstOrDefault(layer => IsLayerAvailable(layer))
            ?? Layers.FirstOrDefault();

        StatusText = MultiBPolyStrings.SelectModeStatus;

        ConvertCommand = new RelayCommand(Submit);
        CancelCommand = new RelayCommand(Cancel, null);
    }

    /// <summary>
    /// Explicit accessors route subscribers into the private delegate that Submit and Cancel
    /// invoke.
    /// </summary>
    public event Action<ScMultiBPolyDialogResult?>? RequestClose
    {
        add => _close += value;
        remove => _close -= value;
    }

    public ObservableCollection<string> Layers { get; } = [];
    public ICommand ConvertCommand { get; }
    public ICommand CancelCommand { get; }

    public int LineworkCount => _lineworkCount;
    public int SelectedLineworkCount => _selectedLineworkCount;

    public string OutputLayerName
    {
        get => _outputLayerName;
        set => SetProperty(ref _outputLayerName, value, nameof(OutputLayerName));
    }

    public string MinAreaText
    {
        get => _minAreaText;
        set => SetProperty(ref _minAreaText, value, nameof(MinAreaText));
    }

    public string GridStep => MultiBPolyDefaults.GridStepText;

    /// <summary>
    /// Only a true assignment has an effect; setting false is ignored, so a radio button being
    /// unchecked cannot clear the mode.
    /// </summary>
    public bool IsAllMode
    {
        get => string.Equals(_selectedMode, AllModeName, StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
            {
                SelectMode(AllModeName);
            }
        }
    }

    public bool IsLayerMode
    {
        get => string.Equals(_selectedMode, LayerModeName, StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
            {
                SelectMode(LayerModeName);
            }
        }
    }

    public bool IsSelectMode
    {
        get => string.Equals(_selectedMode, SelectModeName, StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
            {
                SelectMode(SelectModeName);
            }
        }
    }

    public string SelectedLayer
    {
        get => _selectedLayer;
        set => SetProperty(ref _selectedLayer, value, nameof(SelectedLayer));
    }

    public bool IsLayerPickerEnabled => IsLayerMode;

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value ?? string.Empty, nameof(StatusText));
    }

    private string SelectedMode => _selectedMode;

    private void SelectMode(string mode)
    {
        // When the mode is already set, no notices are raised and the status text is left
        // unchanged.
        if (!SetProperty(ref _selectedMode, mode, nameof(SelectedMode)))
        {
            return;
        }

        OnPropertyChanged(nameof(IsAllMode));
        OnPropertyChanged(nameof(IsLayerMode));
        OnPropertyChanged(nameof(IsSelectMode));
        // The layer picker's enabled state follows Layer mode, so it needs its own notice as well.
        OnPropertyChanged(nameof(IsLayerPickerEnabled));

        StatusText = mode switch
        {
            LayerModeName => MultiBPolyStrings.LayerModeStatus,
            SelectModeName => MultiBPolyStrings.SelectModeDetail,
            _ => MultiBPolyStrings.AllModeStatus
        };
    }

    /// <summary>
    /// Checks run in order and the first failure sets the status text and returns without closing,
    /// so only one message shows at a time.
    /// </summary>
    private void Submit()
    {
        if (IsLayerMode && string.IsNullOrWhiteSpace(SelectedLayer))
        {
            StatusText = MultiBPolyStrings.ValidationLayerRequired;
            return;
        }

        if (string.IsNullOrWhiteSpace(OutputLayerName))
        {
            StatusText = MultiBPolyStrings.ValidationOutputLayerRequired;
            return;
        }

        // The text is trimmed and parsed with invariant culture: " 0.5 " gives 0.5, "1,5" fails,
        // and "-1" is rejected as negative. Zero is allowed.
        if (!double.TryParse(MinAreaText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var minArea) || minArea < 0.0)
        {
            StatusText = MultiBPolyStrings.ValidationMinAreaInvalid;
            return;
        }

        _close?.Invoke(new ScMultiBPolyDialogResult(
            SelectedMode,
            SelectedLayer ?? string.Empty,
            OutputLayerName.Trim(),
            minArea,
            GridStep,
            LineworkCount,
            SelectedLineworkCount));
    }

    private bool IsLayerAvailable(string layerName)
    {
        return Layers.Contains(layerName);
    }

    private void Submit(object? _)
    {
        Submit();
    }

    /// <summary>
    /// A null result tells the host the dialog was cancelled.
    /// </summary>
    private void Cancel(object? _)
    {
        _close?.Invoke(null);
    }
}

public sealed record ScMultiBPolyDialogResult(
    string Mode,
    string SourceLayer,
    string OutputLayerName,
    double MinAreaThreshold,
    string GridStep,
    int LineworkCount,
    int SelectedLineworkCount);
