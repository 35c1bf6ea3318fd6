/*
 * Collects the options for turning an arc into straight segments and returns them through the
 * RequestClose event. The two mode flags are kept exclusive by their setters. OK parses and checks
 * ValueText, then raises RequestClose with a result; a failed check only sets StatusText and the
 * dialog stays open. Cancel raises RequestClose with null.
 */
using System.Globalization;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class ArcToSegmentsDialogViewModel : ViewModelBase
{
    private bool _useSegmentCount = true;
    private bool _useChordLength;
    private string _valueText = "1";
    private bool _preserveSourceProperties = true;
    private bool _eraseSourceArc = true;
    private string _statusText = string.Empty;

    public ArcToSegmentsDialogViewModel()
    {
        OkCommand = new RelayCommand(_ => Accept());
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    public event Action<ArcToSegmentsDialogResult?>? RequestClose;

    public ICommand OkCommand { get; }

    public ICommand CancelCommand { get; }

    public bool PickArcMode => true;

    public bool SelectedArcMode => false;

    public bool ApplyToAll => false;

    public string SourceLayerText => string.Empty;
    public string SourceStyleText => string.Empty;

    public bool UseSegmentCount
    {
        get => _useSegmentCount;
        set
        {
            // Turning this flag on clears UseChordLength. Turning it off leaves the other flag
            // unchanged, so both can end up false; Accept then treats that as chord-length mode.
            if (SetProperty(ref _useSegmentCount, value) && value)
            {
                UseChordLength = false;
            }
        }
    }

    public bool UseChordLength
    {
        get => _useChordLength;
        set
        {
            if (SetProperty(ref _useChordLength, value) && value)
            {
                UseSegmentCount = false;
            }
        }
    }

    public string ValueText
    {
        get => _valueText;
        set => SetProperty(ref _valueText, value);
    }

    public bool PreserveSourceProperties
    {
        get => _preserveSourceProperties;
        set => SetProperty(ref _preserveSourceProperties, value);
    }

    public bool EraseSourceArc
    {
        get => _eraseSourceArc;
        set => SetProperty(ref _eraseSourceArc, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private void Accept()
    {
        // Parsing uses the invariant culture, so "1.5" is accepted and "1,5" fails; zero and
        // negative values are rejected as well.
        if (!double.TryParse(ValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            StatusText = "分割数または長さには0より大きい値を入力してください。";
            return;
        }

        // Only the segment-count mode needs at least two pieces. A value such as 2.5 passes this
        // check and reaches the options as a double.
        if (UseSegmentCount && value < 2)
        {
            StatusText = "分割数は2以上で入力してください。";
            return;
        }

        // The mode follows UseSegmentCount alone, so any state where it is false yields
        // ChordLengthMax.
        var mode = UseSegmentCount ? ArcToSegmentsMode.SegmentCount : ArcToSegmentsMode.ChordLengthMax;
        RequestClose?.Invoke(new ArcToSegmentsDialogResult(new ArcToSegmentsOptions(
            mode,
            value,
            PreserveSourceProperties,
            EraseSourceArc)));
    }
}
