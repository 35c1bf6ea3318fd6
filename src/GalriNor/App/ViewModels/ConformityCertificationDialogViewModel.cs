using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Single multiline certification text; Save stores it as JSON and calls <see cref="RequestClose"/> with true.
/// </summary>
public sealed class ConformityCertificationDialogViewModel : ViewModelBase
{
    public const string CertificationTextKey = "ConformityCertificationText";
    public const string DefaultCertificationText =
        "It is hereby certified that the subdivision scheme appearing hereon on plan is in accordance to our wishes and desires and that the apportionment therein is with our concurrence and conformity.";

    private const string SettingsFileName = "ConformityCertification.json";
    
    private readonly Func<string, string, Task> _showTimedMessage;
    private readonly Action<string> _onSaved;
    private readonly Action<string> _showError;
    
    private Action<bool>? _requestClose;

    private readonly ICommand _saveCommand;
    private readonly ICommand _closeCommand;
    
    /// <summary>
    /// Starts from the same StringTable value that LoadStoredText uses as its last fallback.
    /// </summary>
    private string _certificationText = StringTable.bTE();

    public ConformityCertificationDialogViewModel(string initialText, Func<string, string, Task> showTimedError,
        Action<string> removeAfterSave, Action<string> showError)
    {
        _showTimedMessage = showTimedError;
        _onSaved = removeAfterSave;
        _showError = showError;
        // Assigned through the property after the callbacks are set, because loading may report
        // errors.
        CertificationText = LoadStoredText(initialText);
        _saveCommand = new AsyncRelayCommand(ExecuteSave, null, null);
        _closeCommand = new RelayCommand(Close, null);
    }

    public event Action<bool>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ICommand SaveCommand => _saveCommand;
    public ICommand CloseCommand => _closeCommand;

    public string CertificationText
    {
        get => _certificationText;
        set => SetProperty(ref _certificationText, value);
    }

    /// <summary>
    /// Order of choice: stored text, then the argument, then bTE(). With stored "  " and argument
    /// "abc" the result is "abc", and with both blank it is bTE(). Any exception is reported first
    /// and then falls through to this choice.
    /// </summary>
    private string LoadStoredText(string fallbackAsInitial)
    {
        try
        {
            var stored =
                FieldNotesCoverDialogViewModel.ReadJsonObject(StringTable.bTc(), false);
            var storedText =
                FieldNotesCoverDialogViewModel.GetStringValue(stored,
                    StringTable.Ky());
            if (!string.IsNullOrWhiteSpace(storedText))
            {
                return storedText;
            }
        }
        catch (FileNotFoundException ex)
        {
            _showError(StringTable.ElJ() + ex.FileName);
        }
        catch (Exception ex)
        {
            _showError(StringTable.Elj() + ex.Message);
        }

        return string.IsNullOrWhiteSpace(fallbackAsInitial)
            ? StringTable.bTE()
            : fallbackAsInitial;
    }

    private async Task SaveAsync()
    {
        // Whitespace-only input trims to "", so the method shows the warning and returns without
        // writing or closing.
        var text = CertificationText.Trim();
        if (text.Length == 0)
        {
            await _showTimedMessage(StringTable.MF(), StringTable.FlO());
            return;
        }

        try
        {
            FieldNotesCoverDialogViewModel.WriteJsonObject(StringTable.bTc(),
                new JsonObject
                {
                    [StringTable.Ky()] = text
                });
            // The dialog closes only after the awaited success message completes.
            _onSaved(text);
            await _showTimedMessage(StringTable.MF(), StringTable.Flo());
            _requestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            _showError(StringTable.FlP() + ex.Message);
            await _showTimedMessage(StringTable.MF(),
                StringTable.Flp() + ex.Message);
        }
    }

    private Task ExecuteSave(object? parameter) => SaveAsync();

    private void Close(object? parameter) => _requestClose?.Invoke(false);
}
