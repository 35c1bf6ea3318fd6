/*
 * Edits a list of certification templates, each a status plus its text, and saves the list as
 * JSON. On construction it loads rows from the primary file and falls back to the legacy file only
 * when the primary yields no usable rows. If both yield none, it seeds four default statuses with
 * empty text. Adding and removing rows keeps at least one row and keeps a row selected. SaveAsync
 * checks every row before writing anything, writes only the primary file, and raises
 * RequestClose(true) on success, while CloseCommand raises it with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Input;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class SketchPlanCertificationDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Saves always go to this name; the legacy name is only read, as a fallback in LoadTemplates.
    /// </summary>
    private const string PrimaryCertificationFileName = "certification_data_dynamic.json";
    private const string LegacyCertificationFileName = "certification_data.json";

    private readonly System.Collections.ObjectModel.ObservableCollection<CertificationTemplateRow> _templates = new();
    private readonly Func<string, string, System.Threading.Tasks.Task> _showWarningAsync;
    private readonly Action<string> _setStatus;
    private CertificationTemplateRow? _selectedTemplate;
    private Action<bool>? _requestClose;
    private readonly ICommand _addCommand;
    private readonly ICommand _removeCommand;
    private readonly ICommand _saveCommand;
    private readonly ICommand _closeCommand;

    public event Action<bool>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public SketchPlanCertificationDialogViewModel(Func<string, string, System.Threading.Tasks.Task> showWarningAsync, Action<string> setStatus)
    {
        _showWarningAsync = showWarningAsync;
        _setStatus = setStatus;
        _addCommand = new RelayCommand(_ => AddTemplate());
        // Remove is enabled only while a row is selected; the SelectedTemplate setter raises
        // CanExecuteChanged so the button follows the selection.
        _removeCommand = new RelayCommand(_ => RemoveSelected(), _ => _selectedTemplate is not null);
        _saveCommand = new AsyncRelayCommand(_ => SaveAsync());
        _closeCommand = new RelayCommand(_ => _requestClose?.Invoke(false));

        LoadTemplates();
    }

    public System.Collections.ObjectModel.ObservableCollection<CertificationTemplateRow> Templates => _templates;
    public ICommand AddCommand => _addCommand;
    public ICommand RemoveCommand => _removeCommand;
    public ICommand SaveCommand => _saveCommand;
    public ICommand CloseCommand => _closeCommand;

    public CertificationTemplateRow? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            if (SetProperty(ref _selectedTemplate, value))
            {
                (RemoveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    private void LoadTemplates()
    {
        _templates.Clear();
        // LoadRows is a lazy iterator, so the file is read here inside ToList. A missing or
        // unreadable primary file reports a status and yields nothing, which sends control on to
        // the legacy file.
        var rows = LoadRows(PrimaryCertificationFileName).ToList();
        if (rows.Count == 0)
        {
            rows = LoadRows(LegacyCertificationFileName).ToList();
        }

        foreach (var row in rows)
        {
            _templates.Add(row);
        }

        // The defaults get empty text, so saving them unchanged fails the both-fields check until
        // text is entered.
        if (_templates.Count == 0)
        {
            _templates.Add(new CertificationTemplateRow("Field Notes Validated", string.Empty, RemoveTemplate));
            _templates.Add(new CertificationTemplateRow("Mathematically Closed", string.Empty, RemoveTemplate));
            _templates.Add(new CertificationTemplateRow("Consistent with the standard", string.Empty, RemoveTemplate));
            _templates.Add(new CertificationTemplateRow("Rated on vertices and lines", string.Empty, RemoveTemplate));
        }

        // Selecting the first row makes Remove usable at once; the seeding above keeps the
        // collection non-empty.
        SelectedTemplate = _templates.FirstOrDefault();
    }

    /// <summary>
    /// Yields one row per entry under "certifications" that has both a non-empty status and
    /// non-blank text, and skips entries that lack either without a message. Read failures are
    /// caught, reported through the status callback, and end the sequence with no rows.
    /// </summary>
    private IEnumerable<CertificationTemplateRow> LoadRows(string fileName)
    {
        JsonObject root;
        try
        {
            root = FieldNotesCoverDialogViewModel.ReadJsonObject(fileName, false);
        }
        catch (FileNotFoundException ex)
        {
            _setStatus("Certification configuration file not found: " + ex.FileName);
            yield break;
        }
        catch (Exception ex)
        {
            _setStatus("Could not load " + fileName + ". " + ex.Message);
            yield break;
        }

        foreach (var node in FieldNotesCoverDialogViewModel.GetArray(root, "certifications"))
        {
            var status = FieldNotesCoverDialogViewModel.GetStringValue(node, "status");
            // A missing node or text key gives an empty string, which the check below then
            // rejects.
            var text = node?["text"]?.GetValue<string>() ?? string.Empty;
            if (status.Length == 0 || string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Each row gets RemoveTemplate so that its own RemoveCommand can delete it from this
            // list.
            yield return new CertificationTemplateRow(status, text, RemoveTemplate);
        }
    }

    private void AddTemplate()
    {
        // A new row starts blank and becomes selected; if it is still blank in both fields at save
        // time, it is skipped.
        var row = new CertificationTemplateRow(string.Empty, string.Empty, RemoveTemplate);
        _templates.Add(row);
        SelectedTemplate = row;
    }

    /// <summary>
    /// Shared by the dialog's Remove command and each row's RemoveCommand. Removing the last row
    /// replaces it with a blank one, so the list is never empty. Otherwise the selection moves to
    /// the first row, whichever row was removed.
    /// </summary>
    private void RemoveTemplate(CertificationTemplateRow? row)
    {
        if (row is null)
        {
            return;
        }

        _templates.Remove(row);
        if (_templates.Count == 0)
        {
            AddTemplate();
            return;
        }

        SelectedTemplate = _templates.First();
    }

    private void RemoveSelected()
    {
        RemoveTemplate(SelectedTemplate);
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        var configured = new List<CertificationTemplateRow>();
        // Statuses are compared case-insensitively after trimming, so "Closed" and " closed" count
        // as duplicates.
        var knownStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _templates)
        {
            var status = row.Status.Trim();
            var text = row.Text ?? string.Empty;
            // A row blank in both fields counts as an unused placeholder and is skipped.
            if (status.Length == 0 && string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Any half-filled row or duplicate status stops the whole save with a warning, leaving
            // the file untouched and the dialog open.
            if (status.Length == 0 || string.IsNullOrWhiteSpace(text))
            {
                await _showWarningAsync("Certification templates", "Each certification must include both status and text.");
                return;
            }

            if (!knownStatuses.Add(status))
            {
                await _showWarningAsync("Certification templates", "Duplicate certification status.");
                return;
            }

            // These copies have no remove callback because they exist only to be serialized; the
            // status is trimmed and the text is kept as typed.
            configured.Add(new CertificationTemplateRow(status, text));
        }

        // This is reached when every row was blank, e.g. the single placeholder left after
        // removing all rows.
        if (configured.Count == 0)
        {
            await _showWarningAsync("Certification templates", "Add at least one certification before saving.");
            return;
        }

        try
        {
            var certifications = new JsonArray();
            foreach (var row in configured)
            {
                certifications.Add(new JsonObject
                {
                    ["status"] = row.Status.Trim(),
                    ["text"] = row.Text ?? string.Empty
                });
            }

            // Only the primary file is written, and any legacy file is left as it is. Because
            // LoadTemplates reads the primary file first, later loads use what is saved here.
            FieldNotesCoverDialogViewModel.WriteJsonObject(
                PrimaryCertificationFileName,
                new JsonObject
                {
                    ["certifications"] = certifications
                });

            // The success notice goes through the warning callback and is awaited before
            // RequestClose(true) is raised.
            await _showWarningAsync("Certification templates", PrimaryCertificationFileName + " saved.");
            _requestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            // Errors in building or writing the JSON keep the dialog open and are reported both in
            // the status line and as a warning.
            _setStatus("Certification templates save failed: " + ex.Message);
            await _showWarningAsync("Certification templates", "Save failed. " + ex.Message);
        }
    }
}

/// <summary>
/// Read-only pair of a drawing name and its description, set once in the constructor.
/// </summary>
public sealed class ResourceEntryRow
{
    public ResourceEntryRow(string drawingName, string description)
    {
        DrawingName = drawingName;
        Description = description;
    }

    public string DrawingName { get; }
    public string Description { get; }
}

/// <summary>
/// Editable row bound to the template list; Status and Text raise change notifications through
/// SetProperty.
/// </summary>
public sealed class CertificationTemplateRow : ViewModelBase
{
    private string _status;
    private string _text;
    private readonly ICommand _removeCommand;

    public CertificationTemplateRow(string status, string text, Action<CertificationTemplateRow>? remove = null)
    {
        _status = status;
        _text = text;
        // The command passes this row to the callback; with no callback, as for the rows built in
        // SaveAsync, running it does nothing.
        _removeCommand = new RelayCommand(_ => remove?.Invoke(this));
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }

    public ICommand RemoveCommand => _removeCommand;
}
