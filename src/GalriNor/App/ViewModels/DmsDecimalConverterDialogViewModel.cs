/*
 * Backs a dialog that converts an angle between DMS text and decimal text in either direction.
 * Each command reads one field and parses it, through the session service for DMS or as an
 * invariant-culture double for decimal. It then writes the converted value into the other field
 * and clears the status. On a parse failure the fields stay unchanged and a status message is
 * shown. Closing is handed to whoever subscribed to RequestClose.
 */
using System;
using GalriNor.App.Helpers;
using Subdivision;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace GalriNor.App.ViewModels;

public sealed class DmsDecimalConverterDialogViewModel : ViewModelBase
{
    private readonly SolarSessionService _controller;
    /// <summary>
    /// Backing delegate for RequestClose; the close command invokes it null-conditionally, so
    /// closing with no subscriber does nothing.
    /// </summary>
    private Action? _requestClose;
    private readonly ICommand _convertDmsToDecimalCommand;
    private readonly ICommand _convertDecimalToDmsCommand;
    private readonly ICommand _closeCommand;
    private string _dmsValue = string.Empty;
    private string _decimalValue = string.Empty;
    private string _statusText = string.Empty;

    public DmsDecimalConverterDialogViewModel(SolarSessionService controller)
    {
        _controller = controller;
        _convertDmsToDecimalCommand = new RelayCommand(_ => ConvertDmsToDecimal());
        _convertDecimalToDmsCommand = new RelayCommand(_ => ConvertDecimalToDms());
        _closeCommand = new RelayCommand(_ => _requestClose?.Invoke());
    }

    public event Action? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public string DmsValue
    {
        get => _dmsValue;
        set => SetProperty(ref _dmsValue, value);
    }

    public string DecimalValue
    {
        get => _decimalValue;
        set => SetProperty(ref _decimalValue, value);
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            // HasStatus is derived from StatusText, so its change notice is raised only when the
            // text actually changed.
            if (SetProperty(ref _statusText, value))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);
    public ICommand ConvertDmsToDecimalCommand => _convertDmsToDecimalCommand;
    public ICommand ConvertDecimalToDmsCommand => _convertDecimalToDmsCommand;
    public ICommand CloseCommand => _closeCommand;

    private void ConvertDmsToDecimal()
    {
        if (!_controller.TryParseAngle(DmsValue, out var decimalValue))
        {
            StatusText = "DMS не распознан.";
            return;
        }

        // "F10" with invariant culture always gives ten decimals and a dot, e.g. 12.5 becomes
        // "12.5000000000", so the reverse conversion's invariant parse can read it back.
        DecimalValue = decimalValue.ToString("F10", CultureInfo.InvariantCulture);
        StatusText = string.Empty;
    }

    private void ConvertDecimalToDms()
    {
        // Invariant parsing with NumberStyles.Float accepts a dot and exponent but not thousands
        // separators, so input like "12,5" fails here and sets the status instead.
        if (!double.TryParse(DecimalValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            StatusText = "Десятичное значение не распознано.";
            return;
        }

        DmsValue = _controller.FormatDms(value);
        StatusText = string.Empty;
    }
}
