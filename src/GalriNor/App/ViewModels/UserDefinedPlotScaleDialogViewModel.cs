/*
 * Backs a dialog that asks for one custom plotting scale, validates it and returns both the number
 * and its invariant-culture text through RequestClose, or null when the dialog is closed.
 * Validation lives in the public TryBuildResult, which Confirm calls, showing any error through
 * StatusMessage.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class UserDefinedPlotScaleDialogViewModel : ViewModelBase
{
    private string plottingScale;
    private string statusMessage = string.Empty;
    private Action<UserDefinedPlotScaleDialogResult?>? requestClose;

    public UserDefinedPlotScaleDialogViewModel(string? initialScale)
    {
        // A null or blank starting value is replaced by the StringTable.mh() default.
        plottingScale = string.IsNullOrWhiteSpace(initialScale) ? StringTable.mh() : initialScale;

        OkCommand = new RelayCommand(_ => Confirm(), null);
        CloseCommand = new RelayCommand(_ => requestClose?.Invoke(null), null);
    }

    public event Action<UserDefinedPlotScaleDialogResult?>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public ICommand OkCommand { get; }
    public ICommand CloseCommand { get; }

    public string PlottingScale
    {
        get => plottingScale;
        set => SetProperty(ref plottingScale, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        set
        {
            if (SetProperty(ref statusMessage, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    /// <summary>
    /// The StatusMessage setter raises a notification for this property as well, so views bound to
    /// it refresh.
    /// </summary>
    public bool HasStatusMessage => !String.IsNullOrWhiteSpace(StatusMessage);

    private void Confirm()
    {
        if (TryBuildResult(out var result, out var validationError))
        {
            requestClose?.Invoke(result);
            return;
        }

        // On failure the dialog stays open and shows the message.
        StatusMessage = validationError;
    }

    /// <summary>
    /// Checks for blank input first, then unparsable text, then a value not above zero. The
    /// invariant culture is tried before the current one, with no group separators: "2,5" fails the
    /// invariant parse but gives 2.5 under a comma-decimal culture, and the result text is "2.5".
    /// </summary>
    public bool TryBuildResult(out UserDefinedPlotScaleDialogResult? result, out string validationError)
    {
        result = null;
        validationError = string.Empty;

        if (string.IsNullOrWhiteSpace(PlottingScale))
        {
            validationError = StringTable.Esr();
            return false;
        }

        if (!double.TryParse(PlottingScale, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) &&
            !double.TryParse(PlottingScale, NumberStyles.Float, CultureInfo.CurrentCulture, out scale))
        {
            validationError = StringTable.EsS();
            return false;
        }

        if (scale <= 0)
        {
            validationError = StringTable.Ess();
            return false;
        }

        result = new UserDefinedPlotScaleDialogResult(
            scale,
            scale.ToString(CultureInfo.InvariantCulture));
        return true;
    }
}

public sealed record UserDefinedPlotScaleDialogResult(double PlottingScale, string PlottingScaleText);
