/*
 * Backs a dialog that collects settings for rescaling a diagram, as editable text fields and
 * flags, and turns them into a RescaleDiagramDialogResult. The numeric fields are kept as strings.
 * Whenever the rescale factor, plot scale, text factor or source mode changes, BuildPreview
 * reparses them and refreshes StatusText. OkCommand runs TryClose, which validates through
 * TryBuildResult and raises CloseRequested with the result, or with null when validation fails.
 * CancelCommand raises CloseRequested with null directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class RescaleDiagramDialogViewModel : ViewModelBase
{
    private int sourceModeIndex;
    private string rescaleFactor = StringTable.aZr();
    private string sourceLayerName = StringTable.jF();
    private string targetLayerName = StringTable.Cns();
    private string plotScale = StringTable.mh();
    private string textFactor = StringTable.JL();
    private bool createBoundingCircle = true;
    private bool createScaleText = true;
    private bool scaleTextAndBlocks = true;
    private bool preserveLayerStyleOptions = true;
    private bool makeTargetLayerCurrent;
    private string statusText;
    private Action<RescaleDiagramDialogResult?>? closeRequested;
    /// <summary>
    /// Clamped to zero or more in the constructor and only exposed for display; nothing below
    /// validates against it.
    /// </summary>
    private readonly int currentSelectionCount;

    public RescaleDiagramDialogViewModel(string? plotScale, string? textFactor, int currentSelectionCount)
    {
        // Blank or whitespace arguments fall back to the default strings. Going through the
        // setters reruns the preview each time, and the BuildPreview call below sets StatusText
        // once both values are in place.
        this.PlotScale = string.IsNullOrWhiteSpace(plotScale) ? StringTable.mh() : plotScale;
        this.TextFactor = string.IsNullOrWhiteSpace(textFactor) ? StringTable.JL() : textFactor;
        this.currentSelectionCount = Math.Max(0, currentSelectionCount);
        this.statusText = this.BuildPreview();

        // Each entry's position is the value SourceModeIndex takes, and TryBuildResult maps 1 and
        // 2 to specific modes and every other index to WholeDrawing, so this order must stay in
        // step with that switch.
        this.SourceModes = new ObservableCollection<string>
        {
            StringTable.EpJ(),
            StringTable.KX(),
            StringTable.Epj()
        };

        this.OkCommand = new RelayCommand(parameter => this.TryClose(), null);
        // Cancel closes with null without running any validation.
        this.CancelCommand = new RelayCommand(parameter => this.closeRequested?.Invoke(null), null);
    }

    /// <summary>
    /// The explicit accessors keep the handlers in closeRequested, so TryClose and CancelCommand
    /// can test and invoke the field directly.
    /// </summary>
    public event Action<RescaleDiagramDialogResult?> CloseRequested
    {
        add => closeRequested = (Action<RescaleDiagramDialogResult?>?)Delegate.Combine(closeRequested, value);
        remove => closeRequested = (Action<RescaleDiagramDialogResult?>?)Delegate.Remove(closeRequested, value);
    }

    public ObservableCollection<string> SourceModes { get; }

    public ICommand OkCommand { get; }

    public ICommand CancelCommand { get; }

    public int CurrentSelectionCount => currentSelectionCount;

    public int SourceModeIndex
    {
        get => sourceModeIndex;
        set
        {
            // When SetProperty reports a change, bindings on IsSourceLayerEnabled are notified
            // too, since it is derived from this index.
            if (SetProperty(ref sourceModeIndex, value))
            {
                OnPropertyChanged(nameof(IsSourceLayerEnabled));
                StatusText = BuildPreview();
            }
        }
    }

    /// <summary>
    /// A source layer name applies only to mode 2. The validation below requires it only in that
    /// mode.
    /// </summary>
    public bool IsSourceLayerEnabled => SourceModeIndex == 2;

    public string RescaleFactor
    {
        get => rescaleFactor;
        set
        {
            // Null is stored as an empty string, which fails TryParsePositive, so the preview
            // falls back to its invalid-input text.
            if (SetProperty(ref rescaleFactor, value ?? string.Empty))
            {
                StatusText = BuildPreview();
            }
        }
    }

    public string SourceLayerName
    {
        get => sourceLayerName;
        set => SetProperty(ref sourceLayerName, value ?? string.Empty);
    }

    public string TargetLayerName
    {
        get => targetLayerName;
        set => SetProperty(ref targetLayerName, value ?? string.Empty);
    }

    public string PlotScale
    {
        get => plotScale;
        set
        {
            if (SetProperty(ref plotScale, value ?? string.Empty))
            {
                StatusText = BuildPreview();
            }
        }
    }

    public string TextFactor
    {
        get => textFactor;
        set
        {
            if (SetProperty(ref textFactor, value ?? string.Empty))
            {
                StatusText = BuildPreview();
            }
        }
    }

    public bool CreateBoundingCircle
    {
        get => createBoundingCircle;
        set => SetProperty(ref createBoundingCircle, value);
    }

    public bool CreateScaleText
    {
        get => createScaleText;
        set => SetProperty(ref createScaleText, value);
    }

    public bool ScaleTextAndBlocks
    {
        get => scaleTextAndBlocks;
        set => SetProperty(ref scaleTextAndBlocks, value);
    }

    public bool PreserveLayerStyleOptions
    {
        get => preserveLayerStyleOptions;
        set => SetProperty(ref preserveLayerStyleOptions, value);
    }

    public bool MakeTargetLayerCurrent
    {
        get => makeTargetLayerCurrent;
        set => SetProperty(ref makeTargetLayerCurrent, value);
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value ?? string.Empty);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns its message, leaving result at
    /// default. The three numbers must each parse as positive. The source layer name is required
    /// only in mode 2, while the target layer name is always required.
    /// </summary>
    public bool TryBuildResult(out RescaleDiagramDialogResult result, out string error)
    {
        result = default;
        error = string.Empty;

        if (!TryParsePositive(RescaleFactor, out var rescaleFactorValue))
        {
            error = StringTable.EpK();
            return false;
        }

        if (!TryParsePositive(PlotScale, out var plotScaleValue))
        {
            error = StringTable.Epk();
            return false;
        }

        if (!TryParsePositive(TextFactor, out var textFactorValue))
        {
            error = StringTable.EpL();
            return false;
        }

        if (SourceModeIndex == 2 && string.IsNullOrWhiteSpace(SourceLayerName))
        {
            error = StringTable.Epl();
            return false;
        }

        if (string.IsNullOrWhiteSpace(TargetLayerName))
        {
            error = StringTable.EpM();
            return false;
        }

        // Example: index 1 gives CurrentSelection, 2 gives BlocksOnLayer, and 0 or any
        // out-of-range value such as -1 gives WholeDrawing.
        var sourceMode = SourceModeIndex switch
        {
            1 => RescaleDiagramSourceMode.CurrentSelection,
            2 => RescaleDiagramSourceMode.BlocksOnLayer,
            _ => RescaleDiagramSourceMode.WholeDrawing
        };

        // Layer names are trimmed here, while the blank checks above use IsNullOrWhiteSpace, so a
        // name of only spaces never reaches this point.
        result = new RescaleDiagramDialogResult(
            sourceMode,
            rescaleFactorValue,
            SourceLayerName.Trim(),
            TargetLayerName.Trim(),
            plotScaleValue,
            textFactorValue,
            CreateBoundingCircle,
            CreateScaleText,
            ScaleTextAndBlocks,
            PreserveLayerStyleOptions,
            MakeTargetLayerCurrent);
        return true;
    }

    /// <summary>
    /// Only the rescale factor and plot scale feed the preview. Example: plot scale "500" and
    /// rescale factor "2" give a ratio of 250.
    /// </summary>
    private string BuildPreview()
    {
        if (!TryParsePositive(RescaleFactor, out var rescaleFactorValue) ||
            !TryParsePositive(PlotScale, out var plotScaleValue))
        {
            return StringTable.EpN();
        }

        var ratio = plotScaleValue / rescaleFactorValue;
        // ToString without a culture argument formats with the thread's current culture.
        return StringTable.Epm() + ratio.ToString();
    }

    /// <summary>
    /// NumberStyles.Float accepts surrounding whitespace, a sign, a decimal point and an exponent,
    /// but no thousands separators. So "1.5e2" gives 150, while "1,5" fails. Zero, negatives and
    /// NaN are rejected by the &gt; 0 comparison.
    /// </summary>
    private static bool TryParsePositive(string? text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0d;
    }

    /// <summary>
    /// With no subscriber it returns without validating. Invalid input closes with null exactly as
    /// cancel does, and the error text is discarded.
    /// </summary>
    private void TryClose()
    {
        if (closeRequested == null)
        {
            return;
        }

        if (!TryBuildResult(out var result, out _))
        {
            closeRequested(null);
            return;
        }

        closeRequested(result);
    }
}
