/*
 * Backs a dialog that creates one survey point from a point number, an elevation and a
 * description. The constructor suggests the lowest positive point number not yet used, scanning
 * every drawing entity's extended data. The OK command validates the text fields and sends a
 * CreateSurveyPointDialogResult through RequestClose. Close sends null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class CreateSurveyPointDialogViewModel : ViewModelBase
{
    private Action<CreateSurveyPointDialogResult> _requestClose;
    private string _pointNumberText;
    private string _elevationText = Strings.Zero;
    private string _descriptionText = string.Empty;
    private string _statusText = string.Empty;
    private readonly ICommand _okCommand;
    private readonly ICommand _closeCommand;

    public CreateSurveyPointDialogViewModel(CadDrawing drawing)
    {
        // The suggestion is computed once at construction, so points added afterwards do not
        // update it.
        _pointNumberText = GetNextAvailablePointNumber(drawing).ToString(CultureInfo.InvariantCulture);
        _okCommand = new RelayCommand(_ => CreateRequested());
        _closeCommand = new RelayCommand(_ => _requestClose?.Invoke(null));
    }

    public event Action<CreateSurveyPointDialogResult> RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ICommand OkCommand => _okCommand;

    public ICommand CloseCommand => _closeCommand;

    public string PointNumberText
    {
        get => _pointNumberText;
        set
        {
            // Every non-digit character is removed, so "P-12" is stored as "12". Signs and decimal
            // points can never be entered.
            var filtered = new string(value.Where(char.IsDigit).ToArray());
            SetProperty(ref _pointNumberText, filtered, nameof(PointNumberText));
        }
    }

    public string ElevationText
    {
        get => _elevationText;
        set => SetProperty(ref _elevationText, value, nameof(ElevationText));
    }

    public string DescriptionText
    {
        get => _descriptionText;
        set => SetProperty(ref _descriptionText, value, nameof(DescriptionText));
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value, nameof(StatusText));
    }

    private void CreateRequested()
    {
        // Digit-only text can still fail int parsing through overflow. For example, "99999999999"
        // gives the must-be-integer message.
        var pointNumberText = PointNumberText.Trim();
        if (string.IsNullOrWhiteSpace(pointNumberText))
        {
            StatusText = Strings.PointNumberRequired;
            return;
        }

        if (!int.TryParse(pointNumberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pointNumber))
        {
            StatusText = Strings.PointNumberMustBeInteger;
            return;
        }

        double elevation = 0;
        // A blank elevation means 0. Otherwise invariant culture is tried first, then the current
        // culture, so "12,5" is accepted under a comma-decimal culture.
        if (!string.IsNullOrWhiteSpace(ElevationText) &&
            !double.TryParse(ElevationText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out elevation) &&
            !double.TryParse(ElevationText.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out elevation))
        {
            StatusText = Strings.PointElevationInvalid;
            return;
        }

        // The point number is passed on as the trimmed text, not the parsed int, so leading zeros
        // such as "007" are kept.
        _requestClose?.Invoke(new CreateSurveyPointDialogResult(new CreateSurveyPointOptions(
            pointNumberText,
            elevation,
            DescriptionText.Trim())));
    }

    private static int GetNextAvailablePointNumber(CadDrawing drawing)
    {
        var usedNumbers = new HashSet<int>();

        foreach (var entity in drawing.Entities)
        {
            CollectSurveyPointNumber(usedNumbers, entity.XData);
        }

        // Counts up from 1 to the first gap. Used numbers {1, 2, 4} give 3, and an empty drawing
        // gives 1.
        var pointNumber = 1;
        while (usedNumbers.Contains(pointNumber))
        {
            pointNumber++;
        }

        return pointNumber;
    }

    private static void CollectSurveyPointNumber(HashSet<int> usedNumbers, CadXData xData)
    {
        if (xData.Items.Count == 0)
        {
            return;
        }

        // For the point-number application, only the first item with code 1000 is read. If it
        // parses, the number is recorded and the prefix scan is skipped.
        if (xData.ApplicationName.Equals(Strings.PointNumberXDataApp, StringComparison.OrdinalIgnoreCase))
        {
            var pointNumberText = xData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue;
            if (pointNumberText != null && int.TryParse(pointNumberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pointNumber))
            {
                usedNumbers.Add(pointNumber);
                return;
            }
        }

        // The prefix scan also runs when the point-number entry is missing or does not parse. Each
        // item whose string starts with the prefix and is followed by an integer adds that
        // integer.
        foreach (var item in xData.Items)
        {
            if (item.StringValue?.StartsWith(Strings.SpokPointIdPrefix, StringComparison.OrdinalIgnoreCase) == true &&
                int.TryParse(item.StringValue.Substring(Strings.SpokPointIdPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pointNumber))
            {
                usedNumbers.Add(pointNumber);
            }
        }
    }
}
