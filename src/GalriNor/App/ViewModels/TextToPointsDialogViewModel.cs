/*
 * A view model for a dialog that collects text-to-points settings through bindable properties,
 * then validates them in Apply before handing them on. Each setter goes through SetProperty, which
 * the bound view relies on to pick up changes. Apply either writes a message to StatusText and
 * keeps the dialog open, or raises RequestClose with a TextToPointsDialogResult. CloseCommand
 * raises the same event with null, so a subscriber can tell a result from a plain close.
 */
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using System;
using System.Linq;
using System.Windows.Input;
using System.Collections.Generic;
using System.Globalization;
using CadImport;
using Collections;
using static global::Localization.StringTable;

namespace GalriNor.App.ViewModels;

public sealed class TextToPointsDialogViewModel : ViewModelBase
{
    private bool _selectSourceLayerFromText = true;
    private bool _includeSingleLineText = true;
    private bool _includeMultilineText = true;
    private bool _numericTextOnly = true;
    private bool _trimTextBeforeParsing = true;
    private bool _createElevationLabels;
    /// <summary>
    /// These initial defaults come from the same string-table calls that Apply uses as fallbacks
    /// for blank color, style and label layer.
    /// </summary>
    private string _outputLayerName = ESA();
    private string _outputColorName = bhF();
    private string _pointStyleName = bMo();
    private string _pointSizeText = aZv();
    private string _labelLayerName = bMK();
    private string _statusText = string.Empty;

    public TextToPointsDialogViewModel(CadDrawing owner)
    {
        // The layer names are read once, here, and sorted case-insensitively. Layers added to the
        // drawing later are not listed.
        ExistingLayerNames = owner.Layers.Layers
            .Select(l => l.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        ColorNames = new ArrayReadOnlyList<string>(new[] { bHx(), bhe(), bhF(), bhf(), bhG(), bhg(), bhH(), bHV() });
        PointStyleNames = new ArrayReadOnlyList<string>(new[] { bMo(), ESa() });
        ApplyCommand = new RelayCommand(_ => Apply(), null);
        // The result is null here; only a successful Apply passes an actual result to subscribers.
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(null!), null);
    }

    /// <summary>
    /// A subscriber must check for null before reading the result.
    /// </summary>
    public event Action<TextToPointsDialogResult>? RequestClose;

    public IReadOnlyList<string> ExistingLayerNames { get; }
    public IReadOnlyList<string> ColorNames { get; }
    public IReadOnlyList<string> PointStyleNames { get; }

    public ICommand ApplyCommand { get; }
    public ICommand CloseCommand { get; }

    public bool SelectSourceLayerFromText
    {
        get => _selectSourceLayerFromText;
        set => SetProperty(ref _selectSourceLayerFromText, value);
    }

    public bool IncludeSingleLineText
    {
        get => _includeSingleLineText;
        set => SetProperty(ref _includeSingleLineText, value);
    }

    public bool IncludeMultilineText
    {
        get => _includeMultilineText;
        set => SetProperty(ref _includeMultilineText, value);
    }

    public bool NumericTextOnly
    {
        get => _numericTextOnly;
        set => SetProperty(ref _numericTextOnly, value);
    }

    public bool TrimTextBeforeParsing
    {
        get => _trimTextBeforeParsing;
        set => SetProperty(ref _trimTextBeforeParsing, value);
    }

    public bool CreateElevationLabels
    {
        get => _createElevationLabels;
        set => SetProperty(ref _createElevationLabels, value);
    }

    public string OutputLayerName
    {
        get => _outputLayerName;
        set => SetProperty(ref _outputLayerName, value);
    }

    public string OutputColorName
    {
        get => _outputColorName;
        set => SetProperty(ref _outputColorName, value);
    }

    public string PointStyleName
    {
        get => _pointStyleName;
        set => SetProperty(ref _pointStyleName, value);
    }

    public string PointSizeText
    {
        get => _pointSizeText;
        set => SetProperty(ref _pointSizeText, value);
    }

    public string LabelLayerName
    {
        get => _labelLayerName;
        set => SetProperty(ref _labelLayerName, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// The checks run in order, and the first one that fails sets StatusText and returns without
    /// raising RequestClose.
    /// </summary>
    private void Apply()
    {
        if (!IncludeSingleLineText && !IncludeMultilineText)
        {
            StatusText = dsi();
            return;
        }

        if (string.IsNullOrWhiteSpace(OutputLayerName))
        {
            StatusText = dtP();
            return;
        }

        // The size is parsed with the invariant culture and without thousands separators. "2.5"
        // gives 2.5, while "2,5", "0" and "-1" are all rejected.
        if (!double.TryParse(PointSizeText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double pointSize) || pointSize <= 0)
        {
            StatusText = ESb();
            return;
        }

        // The layer name is trimmed, so "  Points " becomes "Points"; a whitespace-only name was
        // already rejected above. A blank color, style or label layer falls back to its initial
        // default.
        RequestClose?.Invoke(new TextToPointsDialogResult(
            new TextToPointsOptions(
                SelectSourceLayerFromText,
                IncludeSingleLineText,
                IncludeMultilineText,
                NumericTextOnly,
                TrimTextBeforeParsing,
                OutputLayerName.Trim(),
                string.IsNullOrWhiteSpace(OutputColorName) ? bhF() : OutputColorName.Trim(),
                string.IsNullOrWhiteSpace(PointStyleName) ? bMo() : PointStyleName.Trim(),
                pointSize,
                CreateElevationLabels,
                string.IsNullOrWhiteSpace(LabelLayerName) ? bMK() : LabelLayerName.Trim())));
    }
}
