/*
 * Backs a dialog that chooses how distances are picked (points, segment or polyline) and how they
 * are labeled (distance only, bearing with distance, or azimuth with distance). Each group is one
 * stored enum exposed as three radio-style booleans, whose setters go through SetMethod or
 * SetStyle. OK raises RequestClose with the current method and style without any validation, and
 * close raises it with null.
 */
using System;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class LabelDistanceOnlyDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Both fields start at their enum's default value until a setter receives true.
    /// </summary>
    private LabelDistanceOnlyMethod _method;
    private LabelDistanceOnlyStyle _style;
    private Action<LabelDistanceOnlyDialogResult>? _requestClose;

    public LabelDistanceOnlyDialogViewModel()
    {
        OkCommand = new RelayCommand(OnOk);
        CloseCommand = new RelayCommand(OnClose);
    }

    public event Action<LabelDistanceOnlyDialogResult>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ICommand OkCommand { get; }
    public ICommand CloseCommand { get; }

    public bool IsPicking
    {
        get => _method == LabelDistanceOnlyMethod.PickPoints;
        set => SetMethod(value, LabelDistanceOnlyMethod.PickPoints);
    }

    public bool IsSegment
    {
        get => _method == LabelDistanceOnlyMethod.Segment;
        set => SetMethod(value, LabelDistanceOnlyMethod.Segment);
    }

    public bool IsPolyline
    {
        get => _method == LabelDistanceOnlyMethod.Polyline;
        set => SetMethod(value, LabelDistanceOnlyMethod.Polyline);
    }

    public bool IsDistanceOnly
    {
        get => _style == LabelDistanceOnlyStyle.DistanceOnly;
        set => SetStyle(value, LabelDistanceOnlyStyle.DistanceOnly);
    }

    public bool IsBearingDistance
    {
        get => _style == LabelDistanceOnlyStyle.BearingDistance;
        set => SetStyle(value, LabelDistanceOnlyStyle.BearingDistance);
    }

    public bool IsAzimuthDistance
    {
        get => _style == LabelDistanceOnlyStyle.AzimuthDistance;
        set => SetStyle(value, LabelDistanceOnlyStyle.AzimuthDistance);
    }

    private void SetMethod(bool isChecked, LabelDistanceOnlyMethod method)
    {
        // Unchecking is ignored and reselecting the current method does nothing, so the group
        // changes only when a different option is checked. Example: with Segment current, setting
        // IsPolyline true stores Polyline and notifies all three properties, so IsSegment now
        // reads false.
        if (!isChecked || _method == method)
        {
            return;
        }

        _method = method;
        OnPropertyChanged(nameof(IsPicking));
        OnPropertyChanged(nameof(IsSegment));
        OnPropertyChanged(nameof(IsPolyline));
    }

    private void SetStyle(bool isChecked, LabelDistanceOnlyStyle style)
    {
        // This follows the same rule as SetMethod for the label-style group, and the two groups
        // change independently of each other.
        if (!isChecked || _style == style)
        {
            return;
        }

        _style = style;
        OnPropertyChanged(nameof(IsDistanceOnly));
        OnPropertyChanged(nameof(IsBearingDistance));
        OnPropertyChanged(nameof(IsAzimuthDistance));
    }

    private void OnOk(object? parameter)
    {
        // The result carries whichever method and style were last checked, or the defaults if the
        // user changed nothing.
        _requestClose?.Invoke(new LabelDistanceOnlyDialogResult(_method, _style));
    }

    private void OnClose(object? parameter)
    {
        // Closing reports a null result rather than the current choices.
        _requestClose?.Invoke(null!);
    }
}
