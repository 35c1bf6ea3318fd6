/*
 * Provides an editing session for a custom coordinate system that works on a cloned definition
 * plus an observable list of GNSS-to-local control point pairs. Commands add or remove pairs, fit
 * a four-parameter similarity transform (scale, rotation, two translations) to the pairs by least
 * squares, and project a test point through the fitted local grid. The fit writes into
 * Definition.LocalGrid and fills each pair's residuals. Edits to the pair list reach the
 * definition only when GetUpdatedDefinition is called, so callers should take the result from
 * there rather than read Definition directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using BaselineProcessing;
using Core;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.ViewModels;

public sealed class CustomCrsEditorViewModel : ViewModelBase
{
    private CustomCoordinateSystemDefinition _definition;
    private readonly ObservableCollection<CustomCoordinateCalibrationPoint> _controlPoints;
    private readonly IReadOnlyList<CustomCoordinateTransformType> _transformTypes;
    private readonly ICommand _addPairCommand;
    private readonly ICommand _deletePairCommand;
    private readonly ICommand _computeCalibrationCommand;
    private readonly ICommand _testCoordinateCommand;
    private string _testLatitudeText = string.Empty;
    private string _testLongitudeText = string.Empty;
    /// <summary>
    /// Height starts at "0" so a test needs only latitude and longitude to be entered.
    /// </summary>
    private string _testHeightText = "0";
    private string _testEastingText = string.Empty;
    private string _testNorthingText = string.Empty;
    private string _testResultText = string.Empty;

    public CustomCrsEditorViewModel(CustomCoordinateSystemDefinition definition)
    {
        // The editor works on a clone, so changes made here reach the caller only through
        // GetUpdatedDefinition.
        _definition = CustomCrsStore.CloneDefinition(definition);
        if (string.IsNullOrWhiteSpace(_definition.Id))
        {
            _definition.Id = CustomCrsStore.GenerateId(_definition.Name);
        }

        // The collection holds its own list of the definition's point objects, so adding or
        // removing pairs leaves the definition's list unchanged until GetUpdatedDefinition copies
        // it back.
        _controlPoints = new ObservableCollection<CustomCoordinateCalibrationPoint>(_definition.ControlPointCalibration);
        _transformTypes = Enum.GetValues<CustomCoordinateTransformType>();
        _addPairCommand = new RelayCommand(_ => AddControlPair(), null);
        _deletePairCommand = new RelayCommand(parameter => DeleteControlPair(parameter as CustomCoordinateCalibrationPoint), null);
        // Fitting rotation and scale needs at least two pairs; AddControlPair and
        // DeleteControlPair raise CanExecuteChanged so this check is evaluated again.
        _computeCalibrationCommand = new RelayCommand(_ => ComputeCalibration(), _ => ControlPoints.Count >= 2);
        _testCoordinateCommand = new RelayCommand(_ => TestCoordinate(), null);
    }

    public CustomCoordinateSystemDefinition Definition
    {
        get => _definition;
        set => SetProperty(ref _definition, value);
    }

    public ObservableCollection<CustomCoordinateCalibrationPoint> ControlPoints => _controlPoints;

    public IReadOnlyList<CustomCoordinateTransformType> TransformTypes => _transformTypes;

    public string TestLatitudeText
    {
        get => _testLatitudeText;
        set => SetProperty(ref _testLatitudeText, value ?? string.Empty);
    }

    public string TestLongitudeText
    {
        get => _testLongitudeText;
        set => SetProperty(ref _testLongitudeText, value ?? string.Empty);
    }

    public string TestHeightText
    {
        get => _testHeightText;
        set => SetProperty(ref _testHeightText, value ?? string.Empty);
    }

    public string TestEastingText
    {
        get => _testEastingText;
        set => SetProperty(ref _testEastingText, value ?? string.Empty);
    }

    public string TestNorthingText
    {
        get => _testNorthingText;
        set => SetProperty(ref _testNorthingText, value ?? string.Empty);
    }

    public string TestResultText
    {
        get => _testResultText;
        private set => SetProperty(ref _testResultText, value);
    }

    public ICommand AddPairCommand => _addPairCommand;

    public ICommand DeletePairCommand => _deletePairCommand;

    public ICommand ComputeCalibrationCommand => _computeCalibrationCommand;

    public ICommand TestCoordinateCommand => _testCoordinateCommand;

    public CustomCoordinateSystemDefinition GetUpdatedDefinition()
    {
        // Writes the edited pair list back before cloning, and replaces any scale factor of 0 with
        // 1 so the result never carries a zero scale.
        Definition.ControlPointCalibration = ControlPoints.ToList();
        Definition.IsUserDefined = true;
        Definition.ModifiedAt = DateTimeOffset.UtcNow;
        Definition.LocalGrid.ScaleFactor = Definition.LocalGrid.ScaleFactor == 0 ? 1 : Definition.LocalGrid.ScaleFactor;
        Definition.ProjectionParameters.ScaleFactor = Definition.ProjectionParameters.ScaleFactor == 0 ? 1 : Definition.ProjectionParameters.ScaleFactor;
        return CustomCrsStore.CloneDefinition(Definition);
    }

    private void AddControlPair()
    {
        ControlPoints.Add(new CustomCoordinateCalibrationPoint());
        (_computeCalibrationCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void DeleteControlPair(CustomCoordinateCalibrationPoint? point)
    {
        if (point is not null)
        {
            ControlPoints.Remove(point);
        }

        (_computeCalibrationCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void ComputeCalibration()
    {
        // Checked again here because the command can also run without its CanExecute being
        // consulted.
        if (ControlPoints.Count < 2)
        {
            Definition.IsValid = false;
            Definition.WarningMessage = "至少需要2个控制点对。";
            OnPropertyChanged(nameof(Definition));
            return;
        }

        // Centering every coordinate on its set's mean separates the translation from the rotation
        // and scale solved below.
        var meanGnssEasting = ControlPoints.Average(p => p.GnssEasting);
        var meanGnssNorthing = ControlPoints.Average(p => p.GnssNorthing);
        var meanLocalEasting = ControlPoints.Average(p => p.LocalEasting);
        var meanLocalNorthing = ControlPoints.Average(p => p.LocalNorthing);
        var sumA = 0d;
        var sumB = 0d;
        var sumSquared = 0d;
        foreach (var point in ControlPoints)
        {
            var dx = point.GnssEasting - meanGnssEasting;
            var dy = point.GnssNorthing - meanGnssNorthing;
            var dE = point.LocalEasting - meanLocalEasting;
            var dN = point.LocalNorthing - meanLocalNorthing;
            // sumA and sumB gather the cross terms of the centered coordinates; divided by
            // sumSquared they give a = s·cosθ and b = s·sinθ of the best-fit similarity transform.
            sumA += dx * dE + dy * dN;
            sumB += dx * dN - dy * dE;
            sumSquared += dx * dx + dy * dy;
        }

        // sumSquared is zero only when every GNSS point lies at the mean, that is, all points
        // coincide, and then no rotation can be determined.
        if (sumSquared <= double.Epsilon)
        {
            Definition.IsValid = false;
            Definition.WarningMessage = "控制点GNSS坐标重合，无法反算旋转参数。";
            OnPropertyChanged(nameof(Definition));
            return;
        }

        sumA /= sumSquared;
        sumB /= sumSquared;

        // Example: GNSS (0,0),(10,0) with local (100,200),(100,220) gives sumA 0, sumB 100,
        // sumSquared 50, so a=0, b=2, scale 2 and rotation 90°.
        var scale = Math.Sqrt(sumA * sumA + sumB * sumB);
        var rotation = Math.Atan2(sumB, sumA) * 180.0 / Math.PI;
        // Rotation is kept in degrees for the definition and converted back to radians for the
        // translation terms.
        var rotationRad = rotation * Math.PI / 180.0;
        // The translation maps the scaled, rotated GNSS mean onto the local mean; continuing the
        // example, tE = 100 − 2·(5·0 − 0) = 100 and tN = 210 − 2·(5·1 + 0) = 200, so (10,0) maps
        // to (100,220).
        var translationEasting = meanLocalEasting - scale * (meanGnssEasting * Math.Cos(rotationRad) - meanGnssNorthing * Math.Sin(rotationRad));
        var translationNorthing = meanLocalNorthing - scale * (meanGnssEasting * Math.Sin(rotationRad) + meanGnssNorthing * Math.Cos(rotationRad));

        // Origins are zeroed because the translations fitted above already place the grid.
        Definition.LocalGrid.OriginEasting = 0;
        Definition.LocalGrid.OriginNorthing = 0;
        Definition.LocalGrid.ScaleFactor = scale;
        Definition.LocalGrid.RotationAngleDegrees = rotation;
        Definition.LocalGrid.TranslationEasting = translationEasting;
        Definition.LocalGrid.TranslationNorthing = translationNorthing;
        Definition.DatumTransform.TransformType = CustomCoordinateTransformType.LocalCalibration;
        Definition.IsValid = true;
        Definition.WarningMessage = string.Empty;
        UpdateResiduals();
        // Only nested objects were changed, so the Definition setter never ran; this notification
        // makes bindings read the new values.
        OnPropertyChanged(nameof(Definition));
    }

    private void UpdateResiduals()
    {
        var transformer = new CoordinateTransformer();
        foreach (var point in ControlPoints)
        {
            var result = transformer.ToCustomLocalGrid(point.GnssEasting, point.GnssNorthing, Definition.LocalGrid);
            // Each residual is the observed local coordinate minus the fitted grid's output for
            // that pair.
            point.ResidualEasting = point.LocalEasting - result.Item1;
            point.ResidualNorthing = point.LocalNorthing - result.Item2;
        }
    }

    private void TestCoordinate()
    {
        var transformer = new CoordinateTransformer();
        // Latitude and longitude take priority; the projected easting and northing fields are used
        // only when either of them fails to parse. Invariant culture means '.' is the decimal
        // separator.
        if (double.TryParse(TestLatitudeText, NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
            && double.TryParse(TestLongitudeText, NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
        {
            var height = double.TryParse(TestHeightText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedHeight) ? parsedHeight : 0;
            // A zone read from the definition wins; otherwise the zone is derived from the test
            // longitude.
            var zone = TryParseZone(Definition.Zone) ?? GnssCrsCatalog.GetUtmZone(longitude);
            var gnss = transformer.ProjectToUtm(latitude, longitude, height, zone);
            var projected = transformer.ToCustomLocalGrid(gnss.Item1, gnss.Item2, Definition.LocalGrid);
            TestResultText = $"GNSS WGS84 Easting {gnss.Item1:F4}, Northing {gnss.Item2:F4}, Height {gnss.Item3:F4}; Local {projected.Item1:F4}, {projected.Item2:F4}";
            return;
        }

        if (double.TryParse(TestEastingText, NumberStyles.Float, CultureInfo.InvariantCulture, out var easting)
            && double.TryParse(TestNorthingText, NumberStyles.Float, CultureInfo.InvariantCulture, out var northing))
        {
            var projected = transformer.ToCustomLocalGrid(easting, northing, Definition.LocalGrid);
            TestResultText = $"Local {projected.Item1:F4}, {projected.Item2:F4}";
            return;
        }

        TestResultText = "请填写经纬度测试点或GNSS投影坐标测试点。";
    }

    private static int? TryParseZone(string zone)
    {
        // All digits are joined, so "50N" gives 50, while "5 and 60" gives 560, which falls
        // outside 1–60 and returns null.
        var digits = new string(zone.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var parsed) && parsed is >= 1 and <= 60 ? parsed : null;
    }
}
