/*
 * Loads four text lines from a stored JSON object when the dialog model is built and exposes them
 * as bindable properties. OK trims the lines, writes them back as a JSON object, hands the values
 * to a callback and then raises RequestClose with true. Close raises RequestClose with false and
 * saves nothing. Load and save failures go to the error callbacks, and the edited lines stay as
 * they are.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Four free-text lines; saved as JSON on OK. No fallback when the JSON file is missing.
/// </summary>
public sealed class AuthorityToPrintDialogViewModel : ViewModelBase
{
    private const string SettingsFileName = "AuthorityPrint.json";
    
    private readonly Func<string, string, Task> _showTimedError;
    /// <summary>
    /// Receives the four trimmed lines plus one extra entry holding the indented JSON text.
    /// </summary>
    private readonly Action<Dictionary<string, string>> _onSaved;
    private readonly Action<string> _showError;
    
    /// <summary>
    /// Backing delegate for RequestClose; it stays null until a handler subscribes, so every raise
    /// uses ?.Invoke.
    /// </summary>
    private Action<bool>? _requestClose;

    private readonly ICommand _okCommand;
    private readonly ICommand _closeCommand;
    
    private string _line1 = string.Empty;
    private string _line2 = string.Empty;
    private string _line3 = string.Empty;
    private string _line4 = string.Empty;

    public AuthorityToPrintDialogViewModel(Func<string, string, Task> showTimedError,
        Action<Dictionary<string, string>> removeAfterOk, Action<string> showError)
    {
        _showTimedError = showTimedError;
        _onSaved = removeAfterOk;
        _showError = showError;
        _okCommand = new AsyncRelayCommand(ExecuteOk, null, null);
        _closeCommand = new RelayCommand(Close, null);
        
        // Runs last so that _showError is already assigned when a load failure is reported.
        LoadLines();
    }

    public event Action<bool>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ICommand OkCommand => _okCommand;
    public ICommand CloseCommand => _closeCommand;

    public string Line1
    {
        get => _line1;
        set => SetProperty(ref _line1, value);
    }

    public string Line2
    {
        get => _line2;
        set => SetProperty(ref _line2, value);
    }

    public string Line3
    {
        get => _line3;
        set => SetProperty(ref _line3, value);
    }

    public string Line4
    {
        get => _line4;
        set => SetProperty(ref _line4, value);
    }

    private void LoadLines()
    {
        try
        {
            // Reads with the same Hs/Ht/Hu/Hv keys that SaveAsync writes, so a saved file loads
            // back into the same lines.
            var stored = FieldNotesCoverDialogViewModel.ReadJsonObject(StringTable.Ejt(), false);
            Line1 = FieldNotesCoverDialogViewModel.GetStringValue(stored, StringTable.Hs());
            Line2 = FieldNotesCoverDialogViewModel.GetStringValue(stored, StringTable.Ht());
            Line3 = FieldNotesCoverDialogViewModel.GetStringValue(stored, StringTable.Hu());
            Line4 = FieldNotesCoverDialogViewModel.GetStringValue(stored, StringTable.Hv());
        }
        catch (FileNotFoundException ex)
        {
            _showError(StringTable.ElI() + ex.FileName);
        }
        catch (Exception ex)
        {
            _showError(StringTable.Eli() + ex.Message);
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            // Each line is trimmed before it is stored, so "  abc " becomes "abc" in both the file
            // and the callback.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.FlL()] = Line1.Trim(),
                [StringTable.Fll()] = Line2.Trim(),
                [StringTable.FlM()] = Line3.Trim(),
                [StringTable.Flm()] = Line4.Trim()
            };
            var json = new JsonObject
            {
                [StringTable.Hs()] = values[StringTable.FlL()],
                [StringTable.Ht()] = values[StringTable.Fll()],
                [StringTable.Hu()] = values[StringTable.FlM()],
                [StringTable.Hv()] = values[StringTable.Flm()]
            };
            // The write comes before the callback and the close, so a failed write leaves the
            // dialog open and skips the callback.
            FieldNotesCoverDialogViewModel.WriteJsonObject(StringTable.Ejt(), json);
            // Added after the write, so the file holds only the four lines while the callback gets
            // five entries.
            values[StringTable.EGO()] =
                json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

            _onSaved(values);
            _requestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            // A failure is reported twice: once through _showError and then through the awaited
            // timed error.
            _showError(StringTable.FlN() + ex.Message);
            await _showTimedError(StringTable.Hp(), StringTable.Fln() + ex.Message);
        }
    }

    private Task ExecuteOk(object? parameter) => SaveAsync();

    private void Close(object? parameter) => _requestClose?.Invoke(false);
}
