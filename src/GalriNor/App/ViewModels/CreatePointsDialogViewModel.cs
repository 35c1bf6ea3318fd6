/*
 * Backs a dialog that creates survey points in one of three modes: manual elevation, elevations
 * from a TIN surface, or polyline elevations that may come from a TIN. The constructor lists the
 * drawing's TIN names, preselects the first one and proposes the next unused point number. Every
 * input setter calls RefreshValidation. That method runs TryBuildOptions with messages shown,
 * updates CanApply and re-raises the apply command's enablement. The same TryBuildOptions also
 * serves as the command's silent can-execute check. Apply validates once more and closes with the
 * options, while Close passes null.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CadImport;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed class CreatePointsDialogViewModel : ViewModelBase
{
    /// <summary>
    /// The single source for IsManual, IsSurface and IsPolyline, so exactly one of them reads true
    /// at any time.
    /// </summary>
    private CreatePointsMode _mode = CreatePointsMode.ManualEntry;
    private string _pointNumberText = "1";
    private string _elevationText = "0.0";
    private string _descriptionText = string.Empty;
    /// <summary>
    /// Only meaningful in polyline mode; SetMode clears it whenever another mode is chosen.
    /// </summary>
    private bool _useTinElevationForPolyline;
    private string? _selectedTinName;
    private string _statusText = string.Empty;
    private readonly RelayCommand _applyCommand;
    private Action<CreatePointsDialogResult>? _requestClose;
    private readonly ObservableCollection<string> _tinNames;
    private readonly ICommand _resultApplyCommand;
    private readonly ICommand _resultCloseCommand;

    public CreatePointsDialogViewModel(CadDrawing drawing)
    {
        // A surface without a name is listed as "TIN <handle>", and names are de-duplicated
        // case-insensitively and sorted.
        _tinNames = new ObservableCollection<string>(
            new TinSurfaceService()
                .GetTinSurfaces(drawing)
                .Select(static item => string.IsNullOrWhiteSpace(item.Surface.Name)
                    ? $"TIN {item.Handle}"
                    : item.Surface.Name.Trim())
                .Where(static item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static item => item, StringComparer.OrdinalIgnoreCase));

        // This is null when the drawing has no TIN surfaces, which makes the TIN modes fail
        // validation until a name is chosen.
        _selectedTinName = _tinNames.FirstOrDefault();
        // Proposes the smallest positive number not already used in the drawing.
        _pointNumberText = GetNextLotCornerPointNumber(drawing).ToString(CultureInfo.InvariantCulture);
        // The predicate calls TryBuildOptions without showing validation, so querying enablement
        // never rewrites StatusText.
        _applyCommand = new RelayCommand(_ => OnApplyExecuted(), _ => CanApply);
        _resultApplyCommand = _applyCommand;
        _resultCloseCommand = new RelayCommand(_ => OnCloseExecuted(), null);
        // Run once so the initial status message and Apply enablement match the defaults.
        RefreshValidation();
    }

    public event Action<CreatePointsDialogResult>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ObservableCollection<string> TinNames => _tinNames;

    public ICommand ApplyCommand => _resultApplyCommand;

    public ICommand CloseCommand => _resultCloseCommand;

    public bool IsManual
    {
        get => _mode == CreatePointsMode.ManualEntry;
        // A false value is ignored: when a radio button is unchecked, nothing happens, and the
        // mode changes only through the button that becomes checked.
        set
        {
            if (value)
            {
                SetMode(CreatePointsMode.ManualEntry);
            }
        }
    }

    public bool IsSurface
    {
        get => _mode == CreatePointsMode.TinSurfaceElevations;
        set
        {
            if (value)
            {
                SetMode(CreatePointsMode.TinSurfaceElevations);
            }
        }
    }

    public bool IsPolyline
    {
        get => _mode == CreatePointsMode.PolylineElevations;
        set
        {
            if (value)
            {
                SetMode(CreatePointsMode.PolylineElevations);
            }
        }
    }

    /// <summary>
    /// The elevation box is used in manual mode, or in polyline mode when the elevations do not
    /// come from a TIN.
    /// </summary>
    public bool IsElevationEnabled =>
        _mode == CreatePointsMode.ManualEntry ||
        (_mode == CreatePointsMode.PolylineElevations && !_useTinElevationForPolyline);

    public bool IsTinEnabled =>
        _mode == CreatePointsMode.TinSurfaceElevations ||
        (_mode == CreatePointsMode.PolylineElevations && _useTinElevationForPolyline);

    public bool IsPolylineTinElevationEnabled => _mode == CreatePointsMode.PolylineElevations;

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

    /// <summary>
    /// Recomputed on every read and free of side effects, because validation messages are
    /// suppressed.
    /// </summary>
    public bool CanApply =>
        TryBuildOptions(out _, out _, showValidation: false);

    public string PointNumberText
    {
        get => _pointNumberText;
        set
        {
            // Non-digits are removed as the user types, e.g. "12a-3" is stored as "123".
            string filtered = new string(value.Where(char.IsDigit).ToArray());
            if (SetProperty(ref _pointNumberText, filtered, nameof(PointNumberText)))
            {
                RefreshValidation();
            }
        }
    }

    public string ElevationText
    {
        get => _elevationText;
        set
        {
            if (SetProperty(ref _elevationText, value, nameof(ElevationText)))
            {
                RefreshValidation();
            }
        }
    }

    public string DescriptionText
    {
        get => _descriptionText;
        set => SetProperty(ref _descriptionText, value, nameof(DescriptionText));
    }

    public bool UseTinElevationForPolyline
    {
        get => _useTinElevationForPolyline;
        set
        {
            if (SetProperty(ref _useTinElevationForPolyline, value, nameof(UseTinElevationForPolyline)))
            {
                OnPropertyChanged(nameof(IsElevationEnabled));
                OnPropertyChanged(nameof(IsTinEnabled));
                RefreshValidation();
            }
        }
    }

    public string? SelectedTinName
    {
        get => _selectedTinName;
        set
        {
            if (SetProperty(ref _selectedTinName, value, nameof(SelectedTinName)))
            {
                RefreshValidation();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            if (SetProperty(ref _statusText, value, nameof(StatusText)))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    private void SetMode(CreatePointsMode mode)
    {
        if (_mode == mode)
        {
            return;
        }

        _mode = mode;
        OnPropertyChanged(nameof(IsManual));
        OnPropertyChanged(nameof(IsSurface));
        OnPropertyChanged(nameof(IsPolyline));
        OnPropertyChanged(nameof(IsElevationEnabled));
        OnPropertyChanged(nameof(IsTinEnabled));
        OnPropertyChanged(nameof(IsPolylineTinElevationEnabled));
        // Leaving polyline mode clears the TIN flag; that setter raises its own enablement changes
        // and revalidates before the final revalidation below.
        if (_mode != CreatePointsMode.PolylineElevations && UseTinElevationForPolyline)
        {
            UseTinElevationForPolyline = false;
        }
        RefreshValidation();
    }

    private void OnApplyExecuted()
    {
        if (!TryBuildOptions(out double elevation, out string? tinName, showValidation: true))
        {
            return;
        }

        _requestClose?.Invoke(new CreatePointsDialogResult(new CreatePointsOptions(
            _mode,
            elevation,
            tinName,
            int.Parse(PointNumberText, CultureInfo.InvariantCulture),
            DescriptionText.Trim(),
            UseTinElevationForPolyline)));
    }

    private void RefreshValidation()
    {
        // Writes StatusText on every change, so a message appears as soon as an input becomes
        // invalid and clears once the inputs are valid again.
        TryBuildOptions(out _, out _, showValidation: true);
        OnPropertyChanged(nameof(CanApply));
        _applyCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Checks the point number first, then the elevation text if the mode uses it, then the TIN
    /// name if the mode uses it, and the first failure wins. In TIN-only mode the elevation stays
    /// 0.0.
    /// </summary>
    private bool TryBuildOptions(out double elevation, out string? tinName, bool showValidation)
    {
        elevation = 0.0;
        tinName = SelectedTinName?.Trim();

        // NumberStyles.None accepts digits only; "0" is rejected, and a value too large for int,
        // such as "99999999999", fails the parse.
        if (string.IsNullOrWhiteSpace(PointNumberText) ||
            !int.TryParse(PointNumberText, NumberStyles.None, CultureInfo.InvariantCulture, out int pointNumber) ||
            pointNumber <= 0)
        {
            if (showValidation)
            {
                StatusText = "Введите положительный номер точки.";
            }
            return false;
        }

        if (_mode == CreatePointsMode.ManualEntry || (_mode == CreatePointsMode.PolylineElevations && !UseTinElevationForPolyline))
        {
            if (!TryParseNumber(ElevationText, out elevation))
            {
                if (showValidation)
                {
                    StatusText = "Введите корректную отметку.";
                }
                return false;
            }
        }

        if (_mode == CreatePointsMode.TinSurfaceElevations || (_mode == CreatePointsMode.PolylineElevations && UseTinElevationForPolyline))
        {
            if (string.IsNullOrWhiteSpace(tinName))
            {
                if (showValidation)
                {
                    StatusText = "Выберите TIN-поверхность из чертежа.";
                }
                return false;
            }
        }

        if (showValidation)
        {
            StatusText = string.Empty;
        }
        return true;
    }

    private static bool TryParseNumber(string text, out double value)
    {
        string normalized = text.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            value = 0.0;
            return false;
        }

        // The invariant culture is tried first so "12.5" always parses; the current culture is
        // tried second, so "12,5" parses where the comma is the decimal separator.
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
               double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    private static int GetNextLotCornerPointNumber(CadDrawing drawing)
    {
        // Gathers numbers from both lot-corner xdata and NUM block attributes so that neither
        // source gets reused.
        System.Collections.Generic.HashSet<int> usedNumbers = new();

        foreach (GalriNor.App.CAD.Entities.ScEntity entity in drawing.Entities)
        {
            if (TryGetLotCornerPointNumber(entity.XData, out int entityNumber))
            {
                usedNumbers.Add(entityNumber);
            }

            if (entity is GalriNor.App.CAD.Entities.ScBlockReference blockReference)
            {
                foreach (GalriNor.App.CAD.Entities.ScBlockAttributeReference attribute in blockReference.Attributes)
                {
                    // The tag match ignores letter case; attribute values that are not integers
                    // are skipped.
                    if (attribute.Tag.Equals("NUM", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int attributeNumber))
                    {
                        usedNumbers.Add(attributeNumber);
                    }
                }
            }
        }

        // For used numbers {1, 2, 4} this returns 3; zero and negative numbers never block a
        // candidate.
        int candidate = 1;
        while (usedNumbers.Contains(candidate))
        {
            candidate++;
        }

        return candidate;
    }

    private static bool TryGetLotCornerPointNumber(GalriNor.App.CAD.Models.CadXData xdata, out int number)
    {
        number = 0;
        // Only xdata that has items and carries one of the two accepted application names is read.
        if (xdata.Items.Count == 0 ||
            (!xdata.ApplicationName.Equals(StringTable.bLb(), StringComparison.OrdinalIgnoreCase) &&
             !xdata.ApplicationName.Equals(StringTable.bLC(), StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The first item that starts with the prefix decides the result; if its suffix is not an
        // integer, the method returns false without looking at later items.
        foreach (GalriNor.App.CAD.Models.CadXDataItem item in xdata.Items)
        {
            string? value = item.StringValue;
            if (string.IsNullOrWhiteSpace(value) ||
                !value.StartsWith(StringTable.bMk(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string raw = value[StringTable.bMk().Length..];
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        return false;
    }

    /// <summary>
    /// A null result tells the listener that the dialog closed without creating points.
    /// </summary>
    private void OnCloseExecuted() => _requestClose?.Invoke(null);
}
