/*
 * Backs a dialog for creating setout points. It holds a starting point number, a choice between
 * picking points and selecting objects, and, for both circle diameter and text size, a choice
 * between plot scale and an actual-size override. The constructor seeds the override texts from a
 * scale factor and then lets saved values replace them. The create command validates the inputs
 * and sends a CreateSetoutPointsDialogResult through RequestClose. Cancel sends null through the
 * same event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using CadImport;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class CreateSetoutPointsDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Sends null on cancel and a Create result on success. The subscriber tells the two apart by
    /// checking for null.
    /// </summary>
    private Action<CreateSetoutPointsDialogResult> _requestClose;
    private string _startingPointNumber = Strings.Ex;
    private bool _isPickPoints = true;
    private string _statusText = string.Empty;
    private bool _isCircleDiameterPlotScale = true;
    private string _circleDiameterOverride = string.Empty;
    private bool _isTextSizePlotScale = true;
    private string _textSizeOverride = string.Empty;
    private readonly ICommand _createCommand;
    private readonly ICommand _cancelCommand;
    /// <summary>
    /// Passed through unchanged for display next to the override inputs.
    /// </summary>
    private readonly string _markerSizeUnit;

    public CreateSetoutPointsDialogViewModel(
        CadDrawing drawing,
        IReadOnlyDictionary<string, string> existingValues = null,
        double actualScaleFactor = 0,
        string markerSizeUnit = null)
    {
        _markerSizeUnit = markerSizeUnit ?? string.Empty;

        // Circle override text starts at the scale factor and text override text at half of it. A
        // factor of 4 gives "4" and "2" in Strings.LengthFormat with invariant culture. Zero or
        // negative factors leave both empty.
        if (actualScaleFactor > 0)
        {
            _circleDiameterOverride = FormatScaled(actualScaleFactor);
            _textSizeOverride = FormatScaled(actualScaleFactor / 2.0);
        }

        // Runs after the scale seeding, so saved override values win over the computed ones.
        ApplyExistingValues(existingValues);
        _createCommand = new RelayCommand(_ => CreateRequested());
        _cancelCommand = new RelayCommand(_ => _requestClose?.Invoke(null));
    }

    public event Action<CreateSetoutPointsDialogResult> RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ICommand CreateCommand => _createCommand;

    public ICommand CancelCommand => _cancelCommand;

    public string MarkerSizeUnit => _markerSizeUnit;

    public string StartingPointNumber
    {
        get => _startingPointNumber;
        set
        {
            // Each input setter clears StatusText on a real change, so an old error disappears as
            // soon as the user edits.
            if (SetProperty(ref _startingPointNumber, value, nameof(StartingPointNumber)))
            {
                StatusText = string.Empty;
            }
        }
    }

    public bool IsPickPoints
    {
        get => _isPickPoints;
        set
        {
            if (SetProperty(ref _isPickPoints, value, nameof(IsPickPoints)))
            {
                OnPropertyChanged(nameof(IsSelectObjects));
            }
        }
    }

    public bool IsSelectObjects
    {
        get => !_isPickPoints;
        // These paired properties act as radio buttons over one bool. Setting the inverse to false
        // does nothing, because the other button of the pair carries that change.
        set
        {
            if (value)
            {
                IsPickPoints = false;
                // Needed when IsPickPoints was already false. SetProperty then raises nothing, but
                // the button still needs to hear back.
                OnPropertyChanged(nameof(IsSelectObjects));
            }
        }
    }

    public bool IsCircleDiameterPlotScale
    {
        get => _isCircleDiameterPlotScale;
        set
        {
            if (SetProperty(ref _isCircleDiameterPlotScale, value, nameof(IsCircleDiameterPlotScale)))
            {
                OnPropertyChanged(nameof(IsCircleDiameterOverride));
                StatusText = string.Empty;
            }
        }
    }

    public bool IsCircleDiameterOverride
    {
        get => !_isCircleDiameterPlotScale;
        set
        {
            if (value)
            {
                IsCircleDiameterPlotScale = false;
                OnPropertyChanged(nameof(IsCircleDiameterOverride));
            }
        }
    }

    public string CircleDiameterOverride
    {
        get => _circleDiameterOverride;
        set
        {
            if (SetProperty(ref _circleDiameterOverride, value, nameof(CircleDiameterOverride)))
            {
                StatusText = string.Empty;
            }
        }
    }

    public bool IsTextSizePlotScale
    {
        get => _isTextSizePlotScale;
        set
        {
            if (SetProperty(ref _isTextSizePlotScale, value, nameof(IsTextSizePlotScale)))
            {
                OnPropertyChanged(nameof(IsTextSizeOverride));
                StatusText = string.Empty;
            }
        }
    }

    public bool IsTextSizeOverride
    {
        get => !_isTextSizePlotScale;
        set
        {
            if (value)
            {
                IsTextSizePlotScale = false;
                OnPropertyChanged(nameof(IsTextSizeOverride));
            }
        }
    }

    public string TextSizeOverride
    {
        get => _textSizeOverride;
        set
        {
            if (SetProperty(ref _textSizeOverride, value, nameof(TextSizeOverride)))
            {
                StatusText = string.Empty;
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value, nameof(StatusText));
    }

    private void CreateRequested()
    {
        // The starting number must be a positive whole number in invariant format. "0", "-3" and
        // "1.5" all set the error and stop.
        if (!int.TryParse(StartingPointNumber.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var startingPointNumber) ||
            startingPointNumber <= 0)
        {
            StatusText = Strings.SetoutStartingPointMustBePositiveInteger;
            return;
        }

        // The label's trailing colon is removed because the size error is appended directly after
        // it.
        if (!TryParseActualSize(IsCircleDiameterOverride, CircleDiameterOverride, Strings.SetoutCircleDiameterLabel.TrimEnd(':'), out var circleScaleFactor))
        {
            return;
        }

        if (!TryParseActualSize(IsTextSizeOverride, TextSizeOverride, Strings.SetoutTextSizeLabel.TrimEnd(':'), out var textScaleFactor))
        {
            return;
        }

        // A mode that uses plot scale is given a factor of 0 by TryParseActualSize. Only override
        // modes carry a parsed size.
        var markerSizeSettings = new SetoutMarkerSizeSettings(
            IsCircleDiameterOverride ? SetoutMarkerSizeMode.ActualSize : SetoutMarkerSizeMode.PlotScale,
            circleScaleFactor,
            IsTextSizeOverride ? SetoutMarkerSizeMode.ActualSize : SetoutMarkerSizeMode.PlotScale,
            textScaleFactor);

        _requestClose?.Invoke(new CreateSetoutPointsDialogResult(
            CreateSetoutPointsDialogAction.Create,
            startingPointNumber,
            IsPickPoints ? CreateSetoutPointsCreationMethod.PickPoints : CreateSetoutPointsCreationMethod.SelectObjects,
            markerSizeSettings));
    }

    /// <summary>
    /// Without an override this succeeds with 0, so plot-scale values are never checked. With an
    /// override, the text must parse under invariant culture as a number greater than 0, so "2,5"
    /// fails and "2.5" passes.
    /// </summary>
    private bool TryParseActualSize(bool useOverride, string value, string label, out double scaleFactor)
    {
        scaleFactor = 0;
        if (!useOverride)
        {
            return true;
        }

        if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var actualSize) ||
            actualSize <= 0)
        {
            StatusText = label + Strings.SetoutActualSizeMustBePositive;
            return false;
        }

        scaleFactor = actualSize;
        return true;
    }

    private void ApplyExistingValues(IReadOnlyDictionary<string, string> values)
    {
        if (values == null)
        {
            return;
        }

        // Keys mix property names with label strings. Blank values and failed enum parses are
        // skipped, so the defaults stay. Enum parsing ignores case.
        if (values.TryGetValue(nameof(StartingPointNumber), out var startingPointNumber) &&
            !string.IsNullOrWhiteSpace(startingPointNumber))
        {
            StartingPointNumber = startingPointNumber;
        }

        if (values.TryGetValue(Strings.PointCreationMethodLabel, out var creationMethod) &&
            Enum.TryParse(creationMethod, true, out CreateSetoutPointsCreationMethod method))
        {
            IsPickPoints = method == CreateSetoutPointsCreationMethod.PickPoints;
        }

        // A mode is set before its size text, and both go through the setters, so the change
        // notifications fire as they would for user edits.
        if (values.TryGetValue(Strings.SetoutCircleDiameterLabel, out var circleDiameterMode) &&
            Enum.TryParse(circleDiameterMode, true, out SetoutMarkerSizeMode circleMode))
        {
            IsCircleDiameterPlotScale = circleMode == SetoutMarkerSizeMode.PlotScale;
        }

        if (values.TryGetValue(nameof(CircleDiameterOverride), out var circleDiameter) &&
            !string.IsNullOrWhiteSpace(circleDiameter))
        {
            CircleDiameterOverride = circleDiameter;
        }

        if (values.TryGetValue(Strings.SetoutTextSizeLabel, out var textSizeMode) &&
            Enum.TryParse(textSizeMode, true, out SetoutMarkerSizeMode textMode))
        {
            IsTextSizePlotScale = textMode == SetoutMarkerSizeMode.PlotScale;
        }

        if (values.TryGetValue(nameof(TextSizeOverride), out var textSize) &&
            !string.IsNullOrWhiteSpace(textSize))
        {
            TextSizeOverride = textSize;
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed, matching the invariant parse in
    /// TryParseActualSize.
    /// </summary>
    private static string FormatScaled(double value)
    {
        return value.ToString(Strings.LengthFormat, CultureInfo.InvariantCulture);
    }
}
