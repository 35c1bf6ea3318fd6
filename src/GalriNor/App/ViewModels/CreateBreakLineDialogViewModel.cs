/*
 * Backs a dialog that collects a layer name, a color index and a TIN flag for a new break line.
 * The constructor fills Layers from the drawing's layer names and preselects one of them. OK
 * validates the inputs and then raises either RequestClose with a result or ValidationFailed with
 * a message. Cancel raises RequestClose with null. BuildOptions turns the current inputs into
 * creation options on its own, substituting defaults for bad input instead of rejecting it.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CadImport;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed class CreateBreakLineDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Stays "0" when the drawing has no named layers, even though the list is then empty.
    /// </summary>
    private string _layerName = "0";
    /// <summary>
    /// Held as text so whatever the user types is kept; it is parsed only in OnOkExecuted and
    /// BuildOptions.
    /// </summary>
    private string _colorIndex = "7";
    private bool _isTinable = false;
    private Action<CreateBreakLineDialogResult?>? _requestClose;
    private Action<string>? _validationFailed;
    private readonly ICommand _okCommand;
    private readonly ICommand _cancelCommand;

    public CreateBreakLineDialogViewModel(CadDrawing drawing)
    {
        // The case-insensitive Distinct keeps the first spelling seen, so "Roads" and "ROADS"
        // become one entry, and blank names are dropped before that.
        foreach (string layerName in drawing.Layers.Layers
            .Select(layer => layer.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            Layers.Add(layerName);
        }

        // Layer "0" is preferred when present; otherwise the alphabetically first layer is used.
        if (Layers.Contains("0"))
        {
            _layerName = "0";
        }
        else if (Layers.Count > 0)
        {
            _layerName = Layers[0];
        }

        // Neither command has a can-execute predicate, so OK stays enabled and all checking
        // happens when it runs.
        _okCommand = new RelayCommand(_ => OnOkExecuted(), null);
        _cancelCommand = new RelayCommand(_ => OnCancelExecuted(), null);
    }

    public event Action<CreateBreakLineDialogResult?>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public event Action<string>? ValidationFailed
    {
        add => _validationFailed += value;
        remove => _validationFailed -= value;
    }

    public ICommand OkCommand => _okCommand;

    public ICommand CancelCommand => _cancelCommand;

    public ObservableCollection<string> Layers { get; } = new();

    public string LayerName
    {
        get => _layerName;
        set
        {
            // Null is stored as empty so the later Trim and whitespace checks have a string to
            // work on.
            if (SetProperty(ref _layerName, value ?? string.Empty, nameof(LayerName)))
            {
                RefreshValidation();
            }
        }
    }

    public string ColorIndex
    {
        get => _colorIndex;
        set
        {
            if (SetProperty(ref _colorIndex, value ?? string.Empty, nameof(ColorIndex)))
            {
                RefreshValidation();
            }
        }
    }

    public bool IsTinable
    {
        get => _isTinable;
        set => SetProperty(ref _isTinable, value, nameof(IsTinable));
    }

    /// <summary>
    /// The checks run in order and the first one that fails reports its single message and returns
    /// without closing the dialog.
    /// </summary>
    private void OnOkExecuted()
    {
        if (string.IsNullOrWhiteSpace(LayerName))
        {
            _validationFailed?.Invoke("Укажите имя слоя.");
            return;
        }

        if (!TinSurfaceService.IsValidTinName(LayerName))
        {
            _validationFailed?.Invoke("Недопустимое имя слоя.");
            return;
        }

        // The trimmed text must be an integer in 0..255, e.g. " 12 " passes while "256", "-1" and
        // "abc" all fail.
        if (!int.TryParse(ColorIndex.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int colorIndex) ||
            colorIndex < 0 || colorIndex > 255)
        {
            _validationFailed?.Invoke("Цвет задается числом от 0 до 255.");
            return;
        }

        _requestClose?.Invoke(new CreateBreakLineDialogResult(LayerName.Trim(), colorIndex, IsTinable));
    }

    private void RefreshValidation()
    {
        (OkCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    public BreaklineCreationOptions BuildOptions()
    {
        // Unlike OK there is no range check here: unparsable text falls back to 7, and "300" is
        // passed on as 300.
        int colorIndex = int.TryParse(ColorIndex.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedColor)
            ? parsedColor
            : 7;

        return new BreaklineCreationOptions(
            string.IsNullOrWhiteSpace(LayerName) ? "0" : LayerName.Trim(),
            global::Platform.LayerStandards.ColorAciToName(colorIndex),
            IsTinable,
            0.0,
            StringTable.bHv(),
            -1f,
            +1f);
    }

    /// <summary>
    /// A null result tells the listener that the dialog was cancelled.
    /// </summary>
    private void OnCancelExecuted() => _requestClose?.Invoke(null);
}
