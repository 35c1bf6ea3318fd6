/*
 * Backs a dialog where the user picks one of six corner-number label styles, an outside or inside
 * placement, and whether to label only selected objects, then reports the choice through events.
 * The six style booleans all read and write one stored style string, so checking one unchecks the
 * others. OutsideLabel and InsideLabel clear each other when either is set true. The OK command
 * raises RequestMessage if no style is chosen and otherwise raises RequestClose with the options.
 * The close command raises RequestClose with a null result.
 */
using System;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed class LabelCornerNosDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the one chosen style. It is null until a style setter receives true, so at first no
    /// style property reads true.
    /// </summary>
    private string? _selectedLabelStyle;
    private bool _outsideLabel;
    private bool _insideLabel;
    private bool _labelOnlySelectedObjects;
    /// <summary>
    /// Backing delegates for the custom event accessors. The command handlers invoke them directly,
    /// and the null-conditional call skips them when nobody has subscribed.
    /// </summary>
    private Action<LabelCornerNosDialogResult>? _requestClose;
    private Action<string, string>? _requestMessage;

    public LabelCornerNosDialogViewModel()
    {
        OkCommand = new RelayCommand(OnOk);
        CloseCommand = new RelayCommand(OnClose);
    }

    public event Action<LabelCornerNosDialogResult>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public event Action<string, string>? RequestMessage
    {
        add => _requestMessage += value;
        remove => _requestMessage -= value;
    }

    public ICommand OkCommand { get; }
    public ICommand CloseCommand { get; }

    public bool MotherLot
    {
        get => IsSelectedStyle(LabelCornerNosStyles.MotherLot);
        set
        {
            // Setting false is ignored, so a style is deselected only by selecting another one.
            // The five style properties below follow the same pattern.
            if (value)
            {
                SelectStyle(LabelCornerNosStyles.MotherLot);
            }
        }
    }

    public bool ResultantLot
    {
        get => IsSelectedStyle(LabelCornerNosStyles.ResultantLot);
        set
        {
            if (value)
            {
                SelectStyle(LabelCornerNosStyles.ResultantLot);
            }
        }
    }

    public bool ConsolidationBoundary
    {
        get => IsSelectedStyle(LabelCornerNosStyles.ConsolidationBoundary);
        set
        {
            if (value)
            {
                SelectStyle(LabelCornerNosStyles.ConsolidationBoundary);
            }
        }
    }

    public bool BlockLot
    {
        get => IsSelectedStyle(LabelCornerNosStyles.BlockLot);
        set
        {
            if (value)
            {
                SelectStyle(LabelCornerNosStyles.BlockLot);
            }
        }
    }

    public bool RoadLot
    {
        get => IsSelectedStyle(LabelCornerNosStyles.RoadLot);
        set
        {
            if (value)
            {
                SelectStyle(LabelCornerNosStyles.RoadLot);
            }
        }
    }

    public bool Alley
    {
        get => IsSelectedStyle(LabelCornerNosStyles.Alley);
        set
        {
            if (value)
            {
                SelectStyle(LabelCornerNosStyles.Alley);
            }
        }
    }

    public bool OutsideLabel
    {
        get => _outsideLabel;
        set
        {
            // Clearing resets only this flag and never touches InsideLabel, so both flags can be
            // false together.
            if (!value)
            {
                SetProperty(ref _outsideLabel, false);
                return;
            }

            // SetProperty returns true only on a real change, so InsideLabel is cleared once per
            // change. Example: with Outside false and Inside true, setting Outside true stores
            // true and sets Inside false; that setter takes its false branch and does not call
            // back here.
            if (SetProperty(ref _outsideLabel, true))
            {
                InsideLabel = false;
            }
        }
    }

    public bool InsideLabel
    {
        get => _insideLabel;
        set
        {
            if (!value)
            {
                SetProperty(ref _insideLabel, false);
                return;
            }

            if (SetProperty(ref _insideLabel, true))
            {
                OutsideLabel = false;
            }
        }
    }

    public bool LabelOnlySelectedObjects
    {
        get => _labelOnlySelectedObjects;
        set => SetProperty(ref _labelOnlySelectedObjects, value);
    }

    /// <summary>
    /// The comparison ignores case, and a null stored style matches none of the constants.
    /// </summary>
    private bool IsSelectedStyle(string style)
        => string.Equals(_selectedLabelStyle, style, StringComparison.OrdinalIgnoreCase);

    private void SelectStyle(string style)
    {
        // Reselecting the current style returns early and raises no notifications.
        if (string.Equals(_selectedLabelStyle, style, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _selectedLabelStyle = style;
        // Notifications go out under all six style constants because two getters change at once:
        // the old selection goes from true to false and the new one from false to true.
        OnPropertyChanged(LabelCornerNosStyles.MotherLot);
        OnPropertyChanged(LabelCornerNosStyles.ResultantLot);
        OnPropertyChanged(LabelCornerNosStyles.ConsolidationBoundary);
        OnPropertyChanged(LabelCornerNosStyles.BlockLot);
        OnPropertyChanged(LabelCornerNosStyles.RoadLot);
        OnPropertyChanged(LabelCornerNosStyles.Alley);
    }

    private void OnOk()
    {
        if (string.IsNullOrWhiteSpace(_selectedLabelStyle))
        {
            // The dialog stays open, and subscribers receive these two strings instead of a
            // result.
            _requestMessage?.Invoke(
                "Select an option.",
                "Please choose one label style and one placement option before continuing.");
            return;
        }

        // Placement is carried only as the OutsideLabel flag, so false covers both InsideLabel
        // being set and neither flag being set.
        var options = new LabelCornerNosOptions(
            _selectedLabelStyle,
            OutsideLabel,
            LabelOnlySelectedObjects);

        _requestClose?.Invoke(new LabelCornerNosDialogResult(options));
    }

    /// <summary>
    /// This is the command-parameter overload; it ignores the parameter and delegates to the
    /// parameterless OnOk.
    /// </summary>
    private void OnOk(object? parameter)
    {
        OnOk();
    }

    private void OnClose(object? parameter)
    {
        // Closing skips validation and passes a null result; the null-forgiving operator only
        // suppresses the nullable warning.
        _requestClose?.Invoke(null!);
    }
}
