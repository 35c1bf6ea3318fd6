/*
 * A dialog view model for editing one survey tie point record and browsing the records held in a
 * TiePointStore, first by survey and then by monument, with add, update, delete and confirm
 * actions against that store. The editor text fields mirror one SurveyTiePointSelection:
 * CreateSelectionFromEditor builds a trimmed selection from them, and LoadCoordinatesIntoEditor
 * copies a selection back into them. Choosing a survey reloads the monument list, and choosing a
 * monument loads its record and stores its key in selectedKey, which Update and Delete pass to the
 * store. The isSyncingSelection flag lets SelectMatchingSurvey set both pickers without the
 * setters clearing the editor or reloading the record. Prompts, messages and saving go through
 * delegates given to the constructor, and closing is signalled through RequestClose.
 */
namespace GalriNor.App.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using Subdivision;
using TiePoints;

public sealed class TiePointDatabaseDialogViewModel : ViewModelBase
{
    private readonly TiePointStore store;
    private readonly Func<SurveyTiePointSelection, Task> saveCoordinatesAsync;
    private readonly Func<string, string, Task<bool>> confirmAsync;
    private readonly Func<string, string, Task> showMessageAsync;
    private string monumentName = string.Empty;
    private string surveyProjectNo = string.Empty;
    private string munCity = string.Empty;
    private string northing = string.Empty;
    private string easting = string.Empty;
    private string latitude = string.Empty;
    private string longitude = string.Empty;
    private string province = string.Empty;
    private string projection = string.Empty;
    private string bearing = string.Empty;
    private string statusText = string.Empty;
    private SurveyEntry? selectedSurvey;
    private string? selectedMonumentName;
    /// <summary>
    /// Key of the record most recently loaded from the store, or default after
    /// ClearCoordinateFields. Update and Delete pass this key, not one built from the edited text,
    /// so they address the record as it was loaded even if the user has changed its identifying
    /// fields.
    /// </summary>
    private TiePointKey selectedKey;
    /// <summary>
    /// True only inside SelectMatchingSurvey's try block. While it is set, the SelectedSurvey and
    /// SelectedMonumentName setters skip their side effects.
    /// </summary>
    private bool isSyncingSelection;

    public TiePointDatabaseDialogViewModel(
        TiePointStore store,
        SurveyTiePointSelection initialSelection,
        Func<SurveyTiePointSelection, Task> saveCoordinatesAsync,
        Func<string, string, Task<bool>> confirmAsync,
        Func<string, string, Task> showMessageAsync)
    {
        this.store = store;
        this.saveCoordinatesAsync = saveCoordinatesAsync;
        this.confirmAsync = confirmAsync;
        this.showMessageAsync = showMessageAsync;

        this.SurveyEntries = new ObservableCollection<SurveyEntry>();
        this.MonumentNames = new ObservableCollection<string>();

        this.SelectFromDatabaseCommand = new RelayCommand(_ => this.SelectFromDatabase());
        this.AddCommand = new AsyncRelayCommand(_ => this.AddAsync());
        this.UpdateCommand = new AsyncRelayCommand(_ => this.UpdateAsync());
        this.DeleteCommand = new AsyncRelayCommand(_ => this.DeleteAsync());
        this.OkCommand = new AsyncRelayCommand(_ => this.OkAsync());
        this.CloseCommand = new RelayCommand(_ => this.RequestClose?.Invoke(false));

        // Survey entries must be loaded first, because PopulateFromSelection searches
        // SurveyEntries and falls back to its first item.
        this.LoadSurveyEntries();
        this.PopulateFromSelection(initialSelection);
    }

    public event Action<bool>? RequestClose;

    public ObservableCollection<SurveyEntry> SurveyEntries { get; }

    public ObservableCollection<string> MonumentNames { get; }

    public SurveyEntry? SelectedSurvey
    {
        get => this.selectedSurvey;
        set
        {
            // Nothing is reloaded when SetProperty reports that the value did not change.
            if (!this.SetProperty(ref this.selectedSurvey, value, nameof(this.SelectedSurvey)))
            {
                return;
            }

            // A survey picked by the user resets the monument choice and blanks the editor. During
            // a sync the editor keeps its values and the monument choice is left for
            // SelectMatchingSurvey to set.
            this.LoadMonumentNames(resetSelection: !this.isSyncingSelection);
            if (!this.isSyncingSelection)
            {
                this.ClearCoordinateFields();
            }
        }
    }

    public string? SelectedMonumentName
    {
        get => this.selectedMonumentName;
        set
        {
            // During a sync the record is not loaded here, because SelectMatchingSurvey loads it
            // after the flag is cleared.
            if (!this.SetProperty(ref this.selectedMonumentName, value, nameof(this.SelectedMonumentName)) || this.isSyncingSelection)
            {
                return;
            }

            this.LoadSelectedMonument();
        }
    }

    public string MonumentName
    {
        get => this.monumentName;
        set => this.SetProperty(ref this.monumentName, value, nameof(this.MonumentName));
    }

    public string SurveyProjectNo
    {
        get => this.surveyProjectNo;
        set => this.SetProperty(ref this.surveyProjectNo, value, nameof(this.SurveyProjectNo));
    }

    public string MunCity
    {
        get => this.munCity;
        set => this.SetProperty(ref this.munCity, value, nameof(this.MunCity));
    }

    public string Northing
    {
        get => this.northing;
        set => this.SetProperty(ref this.northing, value, nameof(this.Northing));
    }

    public string Easting
    {
        get => this.easting;
        set => this.SetProperty(ref this.easting, value, nameof(this.Easting));
    }

    public string Latitude
    {
        get => this.latitude;
        set => this.SetProperty(ref this.latitude, value, nameof(this.Latitude));
    }

    public string Longitude
    {
        get => this.longitude;
        set => this.SetProperty(ref this.longitude, value, nameof(this.Longitude));
    }

    public string Province
    {
        get => this.province;
        set => this.SetProperty(ref this.province, value, nameof(this.Province));
    }

    public string Projection
    {
        get => this.projection;
        set => this.SetProperty(ref this.projection, value, nameof(this.Projection));
    }

    public string Bearing
    {
        get => this.bearing;
        set => this.SetProperty(ref this.bearing, value, nameof(this.Bearing));
    }

    public string StatusText
    {
        get => this.statusText;
        set
        {
            // HasStatus is derived from StatusText, so its change is raised only when StatusText
            // actually changes.
            if (this.SetProperty(ref this.statusText, value, nameof(this.StatusText)))
            {
                this.OnPropertyChanged(nameof(this.HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(this.StatusText);

    public ICommand SelectFromDatabaseCommand { get; }

    public ICommand AddCommand { get; }

    public ICommand UpdateCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand OkCommand { get; }

    public ICommand CloseCommand { get; }

    private void PopulateFromSelection(SurveyTiePointSelection selection)
    {
        // When the incoming selection names a project or a monument, its values are shown as given
        // even if the store has no such record. SelectMatchingSurvey then sets the pickers and, if
        // it finds the stored record, replaces the editor values with it.
        if (!string.IsNullOrWhiteSpace(selection.SurveyProjectNo) || !string.IsNullOrWhiteSpace(selection.MonumentName))
        {
            this.LoadCoordinatesIntoEditor(selection);
            this.SelectMatchingSurvey(selection);
            return;
        }

        var firstSurvey = this.SurveyEntries.FirstOrDefault();
        if (firstSurvey == null)
        {
            return;
        }

        // The setter reloads MonumentNames for this survey and clears the monument, so the next
        // line reads that survey's list. Setting the monument then loads its record through its
        // own setter.
        this.SelectedSurvey = firstSurvey;
        var firstMonument = this.MonumentNames.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(firstMonument))
        {
            this.SelectedMonumentName = firstMonument;
        }
    }

    /// <summary>
    /// Refreshes the survey list and looks for the record that matches the current editor text,
    /// falling back to the first available entries when nothing matches.
    /// </summary>
    private void SelectFromDatabase()
    {
        this.LoadSurveyEntries();
        var selection = this.CreateSelectionFromEditor();
        var matched = this.SelectMatchingSurvey(selection);
        // With no match and no survey chosen, the first survey and its first monument are used.
        // This counts as a match only if that survey has a monument.
        if (!matched && this.SelectedSurvey == null)
        {
            this.SelectedSurvey = this.SurveyEntries.FirstOrDefault();
            this.SelectedMonumentName = this.MonumentNames.FirstOrDefault();
            matched = this.SelectedMonumentName != null;
        }
        else if (!matched && this.SelectedSurvey != null && string.IsNullOrWhiteSpace(this.SelectedMonumentName))
        {
            // A survey is chosen but no monument is, so the first monument of the loaded list is
            // taken.
            this.SelectedMonumentName = this.MonumentNames.FirstOrDefault();
            matched = this.SelectedMonumentName != null;
        }

        if (matched)
        {
            // LoadSelectedMonument empties StatusText, so the status message must be set after it.
            this.LoadSelectedMonument();
            this.StatusText = "Survey reference record selected.";
            return;
        }

        this.StatusText = "No matching survey reference record was found.";
    }

    private async Task AddAsync()
    {
        try
        {
            var selection = this.CreateSelectionFromEditor();
            // When the store rejects the record, its error is shown both in the status line and in
            // a message box. A FormatException raised while adding is reported the same way by the
            // catch below.
            if (!this.store.TryAdd(selection, out var error))
            {
                this.StatusText = error;
                await this.showMessageAsync("Survey Database", error);
                return;
            }

            // The lists are reloaded so the new record appears. Selecting it also sets selectedKey
            // to the stored record, so a following Update targets it.
            this.LoadSurveyEntries();
            this.SelectMatchingSurvey(selection);
            this.StatusText = "Survey reference record added.";
        }
        catch (FormatException ex)
        {
            this.StatusText = ex.Message;
            await this.showMessageAsync("Survey Database", ex.Message);
        }
    }

    private async Task UpdateAsync()
    {
        try
        {
            var selection = this.CreateSelectionFromEditor();
            // The record found by selectedKey is replaced with the edited values, which may carry
            // a different project number or monument name.
            if (!this.store.TryReplace(this.selectedKey, selection, out var error))
            {
                this.StatusText = error;
                await this.showMessageAsync("Survey Database", error);
                return;
            }

            this.LoadSurveyEntries();
            this.SelectMatchingSurvey(selection);
            this.StatusText = "Survey reference record updated.";
        }
        catch (FormatException ex)
        {
            this.StatusText = ex.Message;
            await this.showMessageAsync("Survey Database", ex.Message);
        }
    }

    private async Task DeleteAsync()
    {
        var selection = this.CreateSelectionFromEditor();
        // A blank Description falls back to generic wording in the confirmation prompt.
        var description = string.IsNullOrWhiteSpace(selection.Description) ? "this survey reference record" : selection.Description;
        var confirmed = await this.confirmAsync("Delete Survey Reference Record", $"Delete {description}?");
        if (!confirmed)
        {
            return;
        }

        // Both the stored key and the current editor values are handed to the store to decide
        // which record goes.
        if (!this.store.TryRemove(this.selectedKey, selection))
        {
            await this.showMessageAsync("Survey Database", "No matching survey reference record was deleted.");
            return;
        }

        this.LoadSurveyEntries();
        this.ClearCoordinateFields();
        // The editor and key are cleared first. The survey setter then reloads the monument list
        // when the survey changes, and setting the monument loads that record.
        this.SelectedSurvey = this.SurveyEntries.FirstOrDefault();
        this.SelectedMonumentName = this.MonumentNames.FirstOrDefault();
        this.StatusText = "Survey reference record deleted.";
    }

    private async Task OkAsync()
    {
        try
        {
            // The editor values are normalized by the store before they reach the save callback.
            // The dialog closes with true only after the save completes, and a FormatException
            // keeps it open with the message shown.
            var selection = this.store.Normalize(this.CreateSelectionFromEditor());
            await this.saveCoordinatesAsync(selection);
            this.RequestClose?.Invoke(true);
        }
        catch (FormatException ex)
        {
            this.StatusText = ex.Message;
            await this.showMessageAsync("Survey Database", ex.Message);
        }
    }

    /// <summary>
    /// Clears and refills the existing collection rather than replacing it, so bound views keep
    /// observing the same instance. SelectedSurvey is not changed here.
    /// </summary>
    private void LoadSurveyEntries()
    {
        var entries = this.store.GetSurveyEntries();
        this.SurveyEntries.Clear();
        foreach (var entry in entries)
        {
            this.SurveyEntries.Add(entry);
        }
    }

    /// <summary>
    /// resetSelection is false only when SelectMatchingSurvey is about to choose the monument
    /// itself.
    /// </summary>
    private void LoadMonumentNames(bool resetSelection)
    {
        var names = this.store.GetMonumentNames(this.SelectedSurvey);
        this.MonumentNames.Clear();
        foreach (var name in names)
        {
            this.MonumentNames.Add(name);
        }

        if (resetSelection)
        {
            this.SelectedMonumentName = null;
        }
    }

    private void LoadSelectedMonument()
    {
        // A null monument name is looked up as an empty string. When no record is found, the
        // editor, the key and the status are all left unchanged.
        var selection = this.store.FindRecord(this.SelectedSurvey, this.SelectedMonumentName ?? string.Empty);
        if (selection == null)
        {
            return;
        }

        this.LoadCoordinatesIntoEditor(selection);
        this.selectedKey = TiePointKey.FromSelection(selection);
        this.StatusText = string.Empty;
    }

    /// <summary>
    /// Finds the first survey whose project number and municipality or city equal the selection's
    /// under the store's normalized comparison, then the monument whose name matches. Returns true
    /// only when both are found. For example, if the survey matches but no monument name does, the
    /// survey is selected with no monument, the editor stays as it was, and the result is false.
    /// </summary>
    private bool SelectMatchingSurvey(SurveyTiePointSelection selection)
    {
        var survey = this.SurveyEntries.FirstOrDefault(entry =>
            TiePointStore.AreEqualNormalized(entry.SurveyProjectNo, selection.SurveyProjectNo)
            && TiePointStore.AreEqualNormalized(entry.MunCity, selection.MunCity));
        if (survey == null)
        {
            return false;
        }

        // The flag stops the setters from blanking the editor or clearing the monument while both
        // pickers are being set. The finally block clears it even if a setter throws.
        this.isSyncingSelection = true;
        try
        {
            this.SelectedSurvey = survey;
            this.LoadMonumentNames(resetSelection: false);
            this.SelectedMonumentName = this.MonumentNames.FirstOrDefault(name =>
                TiePointStore.AreEqualNormalized(name, selection.MonumentName));
        }
        finally
        {
            this.isSyncingSelection = false;
        }

        if (this.SelectedMonumentName == null)
        {
            return false;
        }

        // A stored record replaces the editor values and supplies the key. Without one, the key is
        // built from the selection that was passed in.
        SurveyTiePointSelection? matchedSelection = this.store.FindRecord(this.SelectedSurvey, this.SelectedMonumentName);
        if (matchedSelection != null)
        {
            this.LoadCoordinatesIntoEditor(matchedSelection);
            this.selectedKey = TiePointKey.FromSelection(matchedSelection);
        }
        else
        {
            this.selectedKey = TiePointKey.FromSelection(selection);
        }

        return true;
    }

    private void LoadCoordinatesIntoEditor(SurveyTiePointSelection selection)
    {
        // Null values become empty strings, so the bound text fields never hold null.
        this.MonumentName = selection.MonumentName ?? string.Empty;
        this.SurveyProjectNo = selection.SurveyProjectNo ?? string.Empty;
        this.MunCity = selection.MunCity ?? string.Empty;
        this.Northing = selection.Northing ?? string.Empty;
        this.Easting = selection.Easting ?? string.Empty;
        this.Latitude = selection.Latitude ?? string.Empty;
        this.Longitude = selection.Longitude ?? string.Empty;
        this.Province = selection.Province ?? string.Empty;
        this.Projection = selection.Projection ?? string.Empty;
        this.Bearing = selection.Bearing ?? string.Empty;
    }

    private void ClearCoordinateFields()
    {
        this.selectedKey = default;
        // Resetting the key means Update and Delete no longer address the record that was
        // previously loaded.
        this.LoadCoordinatesIntoEditor(new SurveyTiePointSelection());
    }

    private SurveyTiePointSelection CreateSelectionFromEditor()
    {
        // Every field is trimmed and null is mapped to empty. This is the only way the add,
        // update, delete, confirm and search paths read the editor.
        return new SurveyTiePointSelection
        {
            SurveyProjectNo = this.SurveyProjectNo?.Trim() ?? string.Empty,
            MonumentName = this.MonumentName?.Trim() ?? string.Empty,
            Northing = this.Northing?.Trim() ?? string.Empty,
            Easting = this.Easting?.Trim() ?? string.Empty,
            Latitude = this.Latitude?.Trim() ?? string.Empty,
            Longitude = this.Longitude?.Trim() ?? string.Empty,
            Province = this.Province?.Trim() ?? string.Empty,
            MunCity = this.MunCity?.Trim() ?? string.Empty,
            Projection = this.Projection?.Trim() ?? string.Empty,
            Bearing = this.Bearing?.Trim() ?? string.Empty
        };
    }
}
