/*
 * Backs a dialog that edits how survey points are labeled and drawn in a drawing. On construction
 * it reads the drawing's current settings through PointLabeler, or uses defaults when there is no
 * drawing, into bindable text and flag properties. ChangeColorAsync asks the host-supplied
 * SelectColorIndexAsync for a color index. Apply parses the two sizes, builds a PointLabelSettings
 * and passes it to PointLabeler.EditPointLabels. It then saves a sanitized copy when both settings
 * objects are present, logs the outcome and raises RequestClose(true).
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using App.Validation;
using CadImport;
using Platform;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed class EditPointLabelsDialogViewModel : ViewModelBase
{
    private readonly CadDrawing? _drawing;
    private readonly CommandHistory? _commandHistory;
    private readonly SettingsStore? _settingsStore;
    private readonly AppSettings? _settings;
    private readonly PointLabeler _pointLabeler;

    /// <summary>
    /// With no drawing, the dialog shows default settings and Apply only closes with false.
    /// </summary>
    public EditPointLabelsDialogViewModel()
        : this(null, null, null, null, new PointLabeler())
    {
    }

    public EditPointLabelsDialogViewModel(
        CadDrawing? drawing,
        CommandHistory? commandHistory,
        SettingsStore? settingsStore,
        AppSettings? settings,
        PointLabeler? pointLabeler = null)
    {
        _drawing = drawing;
        _commandHistory = commandHistory;
        _settingsStore = settingsStore;
        _settings = settings;
        // A caller that passes no labeler still gets a working one, so ReadSettings and
        // EditPointLabels never run on null.
        _pointLabeler = pointLabeler ?? new PointLabeler();

        ApplyCommand = new RelayCommand(_ => Apply());
        CloseCommand = new RelayCommand(_ => Close());
        ChangeColorCommand = new AsyncRelayCommand(_ => ChangeColorAsync());
        // Runs after the commands exist and sets values through the property setters, so each
        // loaded value raises a change notification.
        LoadFromModel();
    }

    private string _textHeight = "2.5";
    private string _blockSize = "1.0";
    private string _currentColor = "ByLayer";
    private string _statusText = string.Empty;
    private bool _regenerateLabels;
    private bool _labelPointNumber;
    private bool _labelElevation;
    private bool _labelDescription;
    /// <summary>
    /// This index is what Apply writes; CurrentColor is only its display text, so the two must be
    /// updated together.
    /// </summary>
    private int _colorIndex = 7;

    public event Action<bool>? RequestClose;

    /// <summary>
    /// The default returns null, so the color stays unchanged until the view assigns a real picker.
    /// </summary>
    public Func<int, Task<int?>> SelectColorIndexAsync { get; set; } = _ => Task.FromResult<int?>(null);

    public System.Windows.Input.ICommand ApplyCommand { get; }

    public System.Windows.Input.ICommand CloseCommand { get; }

    public System.Windows.Input.ICommand ChangeColorCommand { get; }

    public string TextHeight
    {
        get => _textHeight;
        set => SetProperty(ref _textHeight, value ?? string.Empty);
    }

    public string BlockSize
    {
        get => _blockSize;
        set => SetProperty(ref _blockSize, value ?? string.Empty);
    }

    public string CurrentColor
    {
        get => _currentColor;
        private set => SetProperty(ref _currentColor, value ?? string.Empty);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value ?? string.Empty);
    }

    public bool RegenerateLabels
    {
        get => _regenerateLabels;
        set
        {
            // SetProperty returns true only on an actual change, so AreLabelOptionsEnabled is
            // re-announced only then.
            if (SetProperty(ref _regenerateLabels, value))
            {
                OnPropertyChanged(nameof(AreLabelOptionsEnabled));
            }
        }
    }

    public bool LabelPointNumber
    {
        get => _labelPointNumber;
        set => SetProperty(ref _labelPointNumber, value);
    }

    public bool LabelElevation
    {
        get => _labelElevation;
        set => SetProperty(ref _labelElevation, value);
    }

    public bool LabelDescription
    {
        get => _labelDescription;
        set => SetProperty(ref _labelDescription, value);
    }

    public bool AreLabelOptionsEnabled => RegenerateLabels;

    private void LoadFromModel()
    {
        var model = _drawing is null
            ? new PointLabelSettings()
            : _pointLabeler.ReadSettings(_drawing);

        _colorIndex = model.ColorIndex;
        // With "0.###" and invariant culture, 2.5 shows as "2.5", 1.0 as "1", and 1.23456 rounds
        // to "1.235".
        TextHeight = model.TextHeight.ToString("0.###", CultureInfo.InvariantCulture);
        BlockSize = model.BlockSize.ToString("0.###", CultureInfo.InvariantCulture);
        CurrentColor = PointLabeler.FormatColorLabel(_colorIndex);
        LabelPointNumber = model.LabelPointNumber;
        LabelElevation = model.LabelElevation;
        LabelDescription = model.LabelDescription;
        // Reset on every load, so labels are rebuilt only when the user opts in during this
        // session.
        RegenerateLabels = false;
    }

    private async Task ChangeColorAsync()
    {
        var index = await SelectColorIndexAsync(_colorIndex);
        if (!index.HasValue)
        {
            return;
        }

        // Keeps the picker's answer in range: 0 becomes 1 and 300 becomes 255.
        _colorIndex = Math.Clamp(index.Value, 1, 255);
        CurrentColor = PointLabeler.FormatColorLabel(_colorIndex);
    }

    private void Apply()
    {
        if (_drawing is null)
        {
            RequestClose?.Invoke(false);
            return;
        }

        // The || short-circuits, so a bad text height stops before block size is parsed and the
        // status names only the first bad field.
        if (!TryParsePositive(TextHeight, "text height", out var textHeight)
            || !TryParsePositive(BlockSize, "block size", out var blockSize))
        {
            return;
        }

        var settings = new PointLabelSettings
        {
            TextHeight = textHeight,
            BlockSize = blockSize,
            ColorIndex = _colorIndex,
            LabelPointNumber = LabelPointNumber,
            LabelElevation = LabelElevation,
            LabelDescription = LabelDescription
        };

        // The drawing is edited first; the returned counts and color index feed the history
        // messages below.
        var result = _pointLabeler.EditPointLabels(_drawing, settings, RegenerateLabels);
        if (_settings is not null && _settingsStore is not null)
        {
            // Settings persist only when both the settings object and the store were supplied. The
            // stored copy goes through Sanitized(), while the drawing received the settings as
            // built.
            _settings.PointLabelSettings = settings.Sanitized();
            _settingsStore.Save(_settings);
        }

        _commandHistory?.Record("Point label text height updated to " + settings.TextHeight.ToString("0.###", CultureInfo.InvariantCulture) + ".");
        _commandHistory?.Record($"Point block size updated to {settings.BlockSize.ToString("0.###", CultureInfo.InvariantCulture)} for {result.ResizedPointBlocks} block instances.");
        // Logs the color index reported by the labeler, not _colorIndex.
        _commandHistory?.Record("Point block color updated to " + PointLabeler.FormatColorLabel(result.ColorIndex) + ".");
        if (RegenerateLabels)
        {
            _commandHistory?.Record($"Point labels regenerated. Created {result.CreatedLabels} labels and removed {result.DeletedLabels} generated labels.");
        }
        else
        {
            _commandHistory?.Record("Point labels were not regenerated from Point Label Options.");
        }

        StatusText = "Point labels updated in the current drawing.";
        RequestClose?.Invoke(true);
    }

    private bool TryParsePositive(string value, string fieldName, out double result)
    {
        // The current culture is tried first, then the invariant culture. For example, in a
        // comma-decimal culture "2,5" parses on the first try, and "2.5" parses on the second.
        // Zero or a negative value fails both tries.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result) && result > 0d)
        {
            return true;
        }

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) && result > 0d)
        {
            return true;
        }

        // For example, this produces "Enter a valid text height greater than 0."
        StatusText = $"Enter a valid {fieldName.ToLowerInvariant()} greater than 0.";
        _commandHistory?.Record("Invalid value for " + fieldName + ".");
        return false;
    }

    private void Close()
    {
        // Closes with false and applies nothing.
        RequestClose?.Invoke(false);
    }
}
