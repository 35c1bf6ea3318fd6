/*
 * Backs the import dialog for lot records, which come either from a parsed text file through
 * LotFileImporter or from OCR of chosen images through VisionOcrService. The records are kept as a
 * private working list, and one record at a time is loaded into the editor fields and coordinate
 * rows. Edits set an unsaved flag, and before moving to another record, saving, accepting or
 * closing, the edits are folded back into the list through LotRecordBuilder. File pickers, the
 * close prompt and messages go through replaceable delegates and events, and the OK and Close
 * paths hand out an ImportFileDialogResult snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using CloudSync2;
using ParcelImport;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Parcel;

namespace GalriNor.App.ViewModels
{
    /// <summary>
    /// Keeps three things in step: _lotRecords, OcrRecords (one display name per entry, in the same
    /// order) and the editor, whose shown entry is named by _loadedRecordIndex, or -1 for none.
    /// </summary>
    public sealed class ImportFileDialogViewModel : ViewModelBase
    {
        private readonly LotFileImporter _dataFileService;
        private readonly LotRecordBuilder _contextBuilder;
        private readonly VisionOcrService _ocrService;
        /// <summary>
        /// Working copies of the records; writes either replace one entry by position or refill the
        /// whole list, and the view sees them through LotRecords and OcrRecords.
        /// </summary>
        private readonly List<ImportFileLotRecord> _lotRecords = new();
        private string _filePath = string.Empty;
        private bool _labelParcelNumber;
        private bool _labelSurveyNumber;
        private bool _labelClaimant;
        private bool _defineParcel;
        private string? _selectedParcelType;
        private string _dataSource = string.Empty;
        private string _visionApiKey = string.Empty;
        private string _apiKeyStatus = BussinessLogic.Localization.L("ApiKeyNotConfigured");
        private string _apiKeyLabel = BussinessLogic.Localization.L("GoogleVisionApiKey");
        private string _ocrLicenseMessage = BussinessLogic.Localization.L("OcrLicenseNotice");
        private string _ocrStatus = BussinessLogic.Localization.L("NoImageSelected");
        private string? _selectedOcrRecord;
        private string _ocrLotNumber = string.Empty;
        private string _ocrSurveyPlan = string.Empty;
        private string _ocrClaimant = string.Empty;
        private string _ocrArea = string.Empty;
        private bool _isApiKeyStatusVisible;
        private bool _isOcrLicenseMessageVisible;
        private bool _isVisionApiKeyVisible = true;
        private bool _isSaveApiKeyVisible;
        private bool _isEditApiKeyVisible;
        private bool _isBusy;
        /// <summary>
        /// Set by editor changes made outside code-driven loads; cleared whenever a record is
        /// loaded, committed, replaced or written to a file. CloseAsync prompts only while it is
        /// set.
        /// </summary>
        private bool _hasUnsavedOcrRecordChanges;
        /// <summary>
        /// Raised while the code itself fills the editor or rebuilds the record list, so those
        /// writes neither count as user edits nor make SelectedOcrRecord load another record.
        /// </summary>
        private bool _suppressOcrSelectionHandling;
        /// <summary>
        /// -1 when the editor shows no record, which also turns every commit into a no-op.
        /// </summary>
        private int _loadedRecordIndex = -1;
        private ImportFileOcrCoordinateRowViewModel? _selectedOcrCoordinate;
        private Action<ImportFileDialogResult>? _requestClose;
        private Action<string, string>? _messageRequested;
        /// <summary>
        /// Default pickers return null, so with no view hooked up browsing and saving do nothing,
        /// and the default close decision discards without asking.
        /// </summary>
        private Func<Task<string?>> _requestOpenTextFilePathAsync = () => Task.FromResult<string?>(null);
        private Func<Task<string?>> _requestSaveTextFilePathAsync = () => Task.FromResult<string?>(null);
        private Func<Task<ImportFileCloseDecision>> _requestCloseDecisionAsync = () => Task.FromResult(ImportFileCloseDecision.Discard);

        public ImportFileDialogViewModel(
            LotFileImporter? dataFileService = null,
            LotRecordBuilder? contextBuilder = null,
            VisionOcrService? ocrService = null)
        {
            // Missing services are created here; the default OCR service is given the same
            // importer instance that file parsing uses.
            _dataFileService = dataFileService ?? new LotFileImporter();
            _contextBuilder = contextBuilder ?? new LotRecordBuilder();
            _ocrService = ocrService ?? new VisionOcrService(_dataFileService, null, null, null, null, null);
            ParcelTypes = new[] { BussinessLogic.Localization.L("Lot"), BussinessLogic.Localization.L("Rubber_Plantation"), BussinessLogic.Localization.L("Field_Crop"), BussinessLogic.Localization.L("Fruit_Plantation"), BussinessLogic.Localization.L("Mix_Crop"), BussinessLogic.Localization.L("Others") };
            OcrImages = new ObservableCollection<string>();
            OcrRecords = new ObservableCollection<string>();
            OcrCoordinates = new ObservableCollection<ImportFileOcrCoordinateRowViewModel>();
            // Runs before the commands exist, which is harmless because none of the setters it
            // goes through touch the commands.
            RefreshOcrConfiguration();
            SaveApiKeyCommand = new RelayCommand(_ => SaveApiKey(), _ => !IsBusy);
            EditApiKeyCommand = new RelayCommand(_ => EditApiKey(), _ => !IsBusy);
            // Every command's CanExecute includes !IsBusy, so an OCR run disables the whole
            // dialog; converting also needs at least one image.
            ConvertImagesCommand = new AsyncRelayCommand(_ => ConvertImagesAsync(), _ => !IsBusy && OcrImages.Count > 0);
            PreviousRecordCommand = new RelayCommand(_ => MoveRecord(-1), _ => !IsBusy && SelectedRecordIndex > 0);
            // Enabled only when a record is loaded and it is not the last: with 3 records and
            // index 2 loaded, 2 < 2 fails and Next is disabled.
            NextRecordCommand = new RelayCommand(_ => MoveRecord(1), _ => !IsBusy && SelectedRecordIndex >= 0 && SelectedRecordIndex < _lotRecords.Count - 1);
            ReadLotRecordsCommand = new AsyncRelayCommand(_ => BrowseFileAsync(), _ => !IsBusy);
            UpdateLotRecordsCommand = new RelayCommand(_ => UpdateLotRecord(), _ => !IsBusy && SelectedRecordIndex >= 0);
            SaveToTextFileCommand = new AsyncRelayCommand(_ => SaveToTextFileAsync(), _ => !IsBusy && _lotRecords.Count > 0);
            OkCommand = new RelayCommand(_ => Accept(), _ => !IsBusy);
            CloseCommand = new AsyncRelayCommand(_ => CloseAsync(), _ => !IsBusy);
        }

        /// <summary>
        /// Handlers are combined into the private delegate fields so the class can invoke them
        /// directly; MessageRequested passes a localized heading and then the message text.
        /// </summary>
        public event Action<ImportFileDialogResult>? RequestClose { add => _requestClose = (Action<ImportFileDialogResult>?)Delegate.Combine(_requestClose, value); remove => _requestClose = (Action<ImportFileDialogResult>?)Delegate.Remove(_requestClose, value); }
        public event Action<string, string>? MessageRequested { add => _messageRequested = (Action<string, string>?)Delegate.Combine(_messageRequested, value); remove => _messageRequested = (Action<string, string>?)Delegate.Remove(_messageRequested, value); }
        public Func<Task<string?>> RequestOpenTextFilePathAsync { get => _requestOpenTextFilePathAsync; set => _requestOpenTextFilePathAsync = value; }
        public Func<Task<string?>> RequestSaveTextFilePathAsync { get => _requestSaveTextFilePathAsync; set => _requestSaveTextFilePathAsync = value; }
        public Func<Task<ImportFileCloseDecision>> RequestCloseDecisionAsync { get => _requestCloseDecisionAsync; set => _requestCloseDecisionAsync = value; }
        // A new array per read: the list is refilled in place, and a list control shown the same
        // instance again after the change notice would not look at it anew.
        public IReadOnlyList<ImportFileLotRecord> LotRecords => _lotRecords.ToArray();

        public string FilePath { get => _filePath; set => SetProperty(ref _filePath, value ?? string.Empty, nameof(FilePath)); }
        public bool LabelParcelNumber { get => _labelParcelNumber; set => SetProperty(ref _labelParcelNumber, value, nameof(LabelParcelNumber)); }
        public bool LabelSurveyNumber { get => _labelSurveyNumber; set => SetProperty(ref _labelSurveyNumber, value, nameof(LabelSurveyNumber)); }
        public bool LabelClaimant { get => _labelClaimant; set => SetProperty(ref _labelClaimant, value, nameof(LabelClaimant)); }
        public bool DefineParcel { get => _defineParcel; set => SetProperty(ref _defineParcel, value, nameof(DefineParcel)); }
        public string? SelectedParcelType { get => _selectedParcelType; set => SetProperty(ref _selectedParcelType, value, nameof(SelectedParcelType)); }
        public IReadOnlyList<string> ParcelTypes { get; }
        public string DataSource { get => _dataSource; set => SetProperty(ref _dataSource, value ?? string.Empty, nameof(DataSource)); }
        public string VisionApiKey { get => _visionApiKey; set => SetProperty(ref _visionApiKey, value ?? string.Empty, nameof(VisionApiKey)); }
        public string ApiKeyStatus { get => _apiKeyStatus; set => SetProperty(ref _apiKeyStatus, value ?? string.Empty, nameof(ApiKeyStatus)); }
        public string ApiKeyLabel { get => _apiKeyLabel; set => SetProperty(ref _apiKeyLabel, value ?? string.Empty, nameof(ApiKeyLabel)); }
        public string OcrLicenseMessage { get => _ocrLicenseMessage; set => SetProperty(ref _ocrLicenseMessage, value ?? string.Empty, nameof(OcrLicenseMessage)); }
        public string OcrStatus { get => _ocrStatus; set => SetProperty(ref _ocrStatus, value ?? string.Empty, nameof(OcrStatus)); }
        /// <summary>
        /// Only a reported change reaches LoadSelectedRecord, and not while the code itself sets
        /// the selection during a load or list rebuild.
        /// </summary>
        public string? SelectedOcrRecord { get => _selectedOcrRecord; set { if (SetProperty(ref _selectedOcrRecord, value, nameof(SelectedOcrRecord)) && !_suppressOcrSelectionHandling) LoadSelectedRecord(value); } }
        public ObservableCollection<string> OcrImages { get; }
        public ObservableCollection<string> OcrRecords { get; }
        public ObservableCollection<ImportFileOcrCoordinateRowViewModel> OcrCoordinates { get; }
        public ImportFileOcrCoordinateRowViewModel? SelectedOcrCoordinate { get => _selectedOcrCoordinate; set => SetProperty(ref _selectedOcrCoordinate, value, nameof(SelectedOcrCoordinate)); }
        /// <summary>
        /// Lot number, survey plan and claimant edits mark the record dirty, but only outside
        /// code-driven loads.
        /// </summary>
        public string OcrLotNumber { get => _ocrLotNumber; set { if (SetProperty(ref _ocrLotNumber, value ?? string.Empty, nameof(OcrLotNumber)) && !_suppressOcrSelectionHandling) _hasUnsavedOcrRecordChanges = true; } }
        public string OcrSurveyPlan { get => _ocrSurveyPlan; set { if (SetProperty(ref _ocrSurveyPlan, value ?? string.Empty, nameof(OcrSurveyPlan)) && !_suppressOcrSelectionHandling) _hasUnsavedOcrRecordChanges = true; } }
        public string OcrClaimant { get => _ocrClaimant; set { if (SetProperty(ref _ocrClaimant, value ?? string.Empty, nameof(OcrClaimant)) && !_suppressOcrSelectionHandling) _hasUnsavedOcrRecordChanges = true; } }
        /// <summary>
        /// Area edits are not tracked as changes and are not passed to the builder; a commit
        /// overwrites this text with the built record's area.
        /// </summary>
        public string OcrArea { get => _ocrArea; set => SetProperty(ref _ocrArea, value ?? string.Empty, nameof(OcrArea)); }
        public bool IsApiKeyStatusVisible { get => _isApiKeyStatusVisible; set => SetProperty(ref _isApiKeyStatusVisible, value, nameof(IsApiKeyStatusVisible)); }
        public bool IsOcrLicenseMessageVisible { get => _isOcrLicenseMessageVisible; set => SetProperty(ref _isOcrLicenseMessageVisible, value, nameof(IsOcrLicenseMessageVisible)); }
        public bool IsVisionApiKeyVisible { get => _isVisionApiKeyVisible; set => SetProperty(ref _isVisionApiKeyVisible, value, nameof(IsVisionApiKeyVisible)); }
        public bool IsSaveApiKeyVisible { get => _isSaveApiKeyVisible; set => SetProperty(ref _isSaveApiKeyVisible, value, nameof(IsSaveApiKeyVisible)); }
        public bool IsEditApiKeyVisible { get => _isEditApiKeyVisible; set => SetProperty(ref _isEditApiKeyVisible, value, nameof(IsEditApiKeyVisible)); }
        /// <summary>
        /// Refreshes the commands on every change, since each CanExecute reads IsBusy.
        /// </summary>
        public bool IsBusy { get => _isBusy; set { if (SetProperty(ref _isBusy, value, nameof(IsBusy))) RefreshCommands(); } }
        public ICommand SaveApiKeyCommand { get; }
        public ICommand EditApiKeyCommand { get; }
        public ICommand ConvertImagesCommand { get; }
        public ICommand PreviousRecordCommand { get; }
        public ICommand NextRecordCommand { get; }
        public ICommand ReadLotRecordsCommand { get; }
        public ICommand UpdateLotRecordsCommand { get; }
        public ICommand SaveToTextFileCommand { get; }
        public ICommand OkCommand { get; }
        public ICommand CloseCommand { get; }

        private ImportFileDialogResult CreateResult(ImportFileDialogAction action)
        {
            // Snapshot of the option flags, the editor's current text fields, the image and
            // coordinate row counts, and Clone() results of each stored record rather than the
            // list's own instances.
            return new ImportFileDialogResult(action, FilePath, LabelParcelNumber, LabelSurveyNumber, LabelClaimant, DefineParcel, SelectedParcelType, OcrLotNumber, OcrSurveyPlan, OcrClaimant, OcrArea, OcrImages.Count, OcrCoordinates.Count, _lotRecords.Select(record => record.Clone()).ToArray());
        }

        public void AddOcrImages(IEnumerable<string> paths)
        {
            IReadOnlyList<string> unsupported;
            // FilterSupportedFiles splits the paths; accepted ones are added unless the same path,
            // compared ignoring case, is already listed.
            foreach (string image in _ocrService.FilterSupportedFiles(paths, out unsupported))
                if (!OcrImages.Contains(image, StringComparer.OrdinalIgnoreCase)) OcrImages.Add(image);
            // Rejected files are reported together in one message, by file name only.
            if (unsupported.Count > 0) _messageRequested?.Invoke(BussinessLogic.Localization.L("NotSupported"), BussinessLogic.Localization.L("UnsupportedImageTypes") + string.Join(", ", unsupported.Select(Path.GetFileName)));
            // Template with "{0}" filled by the count in invariant culture, so 3 images puts "3"
            // into the text.
            OcrStatus = OcrImages.Count == 0
                ? BussinessLogic.Localization.L("NoImageSelected")
                : BussinessLogic.Localization.L("ImagesSelected").Replace("{0}", OcrImages.Count.ToString(CultureInfo.InvariantCulture));
            // ConvertImagesCommand depends on OcrImages.Count.
            RefreshCommands();
        }

        /// <summary>
        /// Treats its argument as a file path. It loads records from that path, and passing null
        /// clears FilePath before parsing.
        /// </summary>
        public void LoadRecordsFromFile(string? path)
        {
            FilePath = path ?? string.Empty;
            LoadFileRecords();
        }

        public async Task BrowseFileAsync()
        {
            string? path = await RequestOpenTextFilePathAsync();
            // A cancelled or blank picker result leaves FilePath and the records untouched.
            if (!string.IsNullOrWhiteSpace(path)) LoadRecordsFromFile(path);
        }

        public void MarkLotEdited()
        {
            // Lets callers mark the editor dirty from outside; like the setters, it is ignored
            // during code-driven loads.
            if (!_suppressOcrSelectionHandling) _hasUnsavedOcrRecordChanges = true;
        }

        /// <summary>
        /// The new row becomes the selection and marks the record dirty, even with no record
        /// loaded, in which case a later commit does nothing.
        /// </summary>
        public void AddOcrCoordinate(bool after)
        {
            int count = OcrCoordinates.Count;
            int selectedIndex = SelectedOcrCoordinate == null ? -1 : OcrCoordinates.IndexOf(SelectedOcrCoordinate);
            // Inserts before the selection when after is false, after it when true, or at the end
            // when nothing is selected. With 3 rows and row 1 selected, after=true gives 2 and
            // after=false gives 1; no selection gives 3.
            int insertIndex = selectedIndex < 0 ? count : selectedIndex + (after ? 1 : 0);
            insertIndex = Math.Max(0, Math.Min(insertIndex, count));
            var row = new ImportFileOcrCoordinateRowViewModel();
            OcrCoordinates.Insert(insertIndex, row);
            SelectedOcrCoordinate = row;
            _hasUnsavedOcrRecordChanges = true;
            RefreshCommands();
        }

        public void RemoveOcrCoordinate()
        {
            // With no selection the last row is removed; a selected row no longer in the
            // collection gives -1, and that, like an empty list, returns without change.
            int index = SelectedOcrCoordinate == null ? OcrCoordinates.Count - 1 : OcrCoordinates.IndexOf(SelectedOcrCoordinate);
            if (index < 0 || index >= OcrCoordinates.Count) return;
            OcrCoordinates.RemoveAt(index);
            // The selection moves to the row that took the removed one's place, or to the new last
            // row: removing index 2 of 3 selects index 1.
            SelectedOcrCoordinate = OcrCoordinates.Count == 0 ? null : OcrCoordinates[Math.Min(index, OcrCoordinates.Count - 1)];
            _hasUnsavedOcrRecordChanges = true;
            RefreshCommands();
        }
        /// <summary>
        /// Reloads the configuration after saving so status text and button visibility follow the
        /// stored key; any failure is shown as a message instead of thrown.
        /// </summary>
        private void SaveApiKey() { try { _ocrService.SaveApiKey(VisionApiKey); RefreshOcrConfiguration(); _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), BussinessLogic.Localization.L("ApiKeySaved")); } catch (Exception ex) { _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), ex.Message); } }
        /// <summary>
        /// Switches to input mode, with the key box and Save shown and the status and Edit hidden;
        /// the refresh in SaveApiKey brings back the configured layout.
        /// </summary>
        private void EditApiKey() { IsVisionApiKeyVisible = true; IsApiKeyStatusVisible = false; IsSaveApiKeyVisible = true; IsEditApiKeyVisible = false; }
        private void RefreshOcrConfiguration()
        {
            OcrAuthorizationState state = _ocrService.GetAuthorizationState();
            // In development mode the key box stays empty instead of showing a stored key.
            VisionApiKey = state.IsDevelopmentMode ? string.Empty : _ocrService.LoadApiKey();
            ApiKeyLabel = state.ApiKeyLabel;
            ApiKeyStatus = state.ApiKeyStatus;
            OcrLicenseMessage = state.LicenseMessage;
            IsOcrLicenseMessageVisible = state.IsLicenseMessageVisible;
            IsApiKeyStatusVisible = state.IsApiKeyStatusVisible;
            IsVisionApiKeyVisible = state.IsApiKeyInputVisible;
            IsSaveApiKeyVisible = state.IsSaveApiKeyVisible;
            IsEditApiKeyVisible = state.IsEditApiKeyVisible;
        }
        private async Task ConvertImagesAsync()
        {
            // IsBusy disables every command for the run, and the finally block restores them even
            // if parsing throws.
            IsBusy = true;
            try
            {
                // Progress<T> runs the callback on the synchronization context current when it was
                // created, so status text updates from there; the default token means the run
                // cannot be cancelled.
                ImportFileParseResult result = await _ocrService.ParseFilesAsync(OcrImages.ToArray(), VisionApiKey, new Progress<string>(message => OcrStatus = message), default);
                // On failure the existing records stay as they are, and any warnings are appended
                // to the error text.
                if (!result.Succeeded) { OcrStatus = BussinessLogic.Localization.L("OcrConversionFailed"); _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), result.Message + BuildWarningText(result.Warnings)); return; }
                // Success replaces all records and loads the first one, and uncommitted editor
                // changes are dropped rather than committed.
                SetLotRecords(result.Records); OcrStatus = BussinessLogic.Localization.L("OcrRecordsLoaded").Replace("{0}", result.Records.Count.ToString(CultureInfo.InvariantCulture));
                if (result.Warnings.Count > 0) _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), BussinessLogic.Localization.L("OcrConversionCompletedWithWarnings") + BuildWarningText(result.Warnings));
            }
            finally { IsBusy = false; }
        }
        private void LoadFileRecords()
        {
            ImportFileParseResult result = _dataFileService.ParseFile(FilePath);
            // A failed parse keeps the current records and editor contents.
            if (!result.Succeeded)
            {
                OcrStatus = BussinessLogic.Localization.L("NoRecordsLoaded");
                _messageRequested?.Invoke(
                    BussinessLogic.Localization.L("SupportAndResources"),
                    result.Message + BuildWarningText(result.Warnings));
                return;
            }
            SetLotRecords(result.Records);
            OcrStatus = BussinessLogic.Localization.L("OcrRecordsLoaded")
                .Replace("{0}", result.Records.Count.ToString(CultureInfo.InvariantCulture));
            if (result.Warnings.Count > 0)
                _messageRequested?.Invoke(
                    BussinessLogic.Localization.L("SupportAndResources"),
                    BussinessLogic.Localization.L("SelectedFileParsedWithWarnings") + BuildWarningText(result.Warnings));
        }
        private void UpdateLotRecord()
        {
            try
            {
                int index = SelectedRecordIndex;
                if (index < 0) { _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), BussinessLogic.Localization.L("RecordUpdated")); return; }
                // The editor contents are built into a new record that replaces the entry by
                // position; a builder exception goes to the catch and leaves both the entry and
                // the dirty flag unchanged.
                _lotRecords[index] = SaveSelectedRecord(_lotRecords[index]);
                // The names are rebuilt because the display name may have changed, and the same
                // entry stays selected.
                RefreshRecordList(index); _hasUnsavedOcrRecordChanges = false;
                OcrStatus = BussinessLogic.Localization.L("RecordUpdated");
            }
            catch (Exception ex) { _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), ex.Message); }
        }

        private async Task SaveToTextFileAsync()
        {
            // The folder is used only in the log line.
            string folder = !string.IsNullOrWhiteSpace(FilePath)
                ? Path.GetDirectoryName(FilePath) ?? string.Empty
                : string.Empty;
            AppLogger.WriteLog($"Save to text file requested. Records: {_lotRecords.Count}, selected record: {SelectedOcrRecord ?? "(none)"}, source folder: {folder}");
            try
            {
                // Pending edits are committed before the picker opens, so they enter the list even
                // if the save is then cancelled.
                CommitSelectedRecordChangesIfNeeded();
                string? path = await RequestSaveTextFilePathAsync();
                AppLogger.WriteLog("Save to text file target: " + (string.IsNullOrWhiteSpace(path) ? "(cancelled)" : path));
                if (string.IsNullOrWhiteSpace(path)) return;
                // Writes every record in the list, not only the selected one.
                _dataFileService.WriteFile(_lotRecords, path);
                OcrStatus = BussinessLogic.Localization.L("TextFileSaved");
                // Cleared only after the write returns; a failed write leaves the flag as it was.
                _hasUnsavedOcrRecordChanges = false;
                AppLogger.WriteLog($"Text file saved to {path} from source {FilePath} with {_lotRecords.Count} lot records.");
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Save to text file failed.");
                _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), BussinessLogic.Localization.L("SaveTextFileFailed") + ex.Message);
            }
        }

        private void Accept()
        {
            try
            {
                // A path that was typed but never loaded is parsed here, and a parse failure keeps
                // the dialog open with the message. A list that is already filled is not read
                // again.
                if (_lotRecords.Count == 0 && !string.IsNullOrWhiteSpace(FilePath))
                {
                    ImportFileParseResult result = _dataFileService.ParseFile(FilePath);
                    if (!result.Succeeded)
                    {
                        _messageRequested?.Invoke(
                            BussinessLogic.Localization.L("SupportAndResources"),
                            result.Message);
                        return;
                    }
                    SetLotRecords(result.Records);
                }
                // The commit follows the possible load, so edits to the shown record are included
                // in the result.
                CommitSelectedRecordChangesIfNeeded();
                _requestClose?.Invoke(CreateResult(ImportFileDialogAction.Ok));
            }
            catch (Exception ex) { _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), ex.Message); }
        }

        private async Task CloseAsync()
        {
            // A dialog without unsaved edits closes at once, without the prompt.
            if (_hasUnsavedOcrRecordChanges)
            {
                ImportFileCloseDecision decision = await RequestCloseDecisionAsync();
                if (decision == ImportFileCloseDecision.Cancel) return;
                // Save commits into the list, and a builder failure keeps the dialog open. Discard
                // skips the commit, so the records in the result lack those edits.
                if (decision == ImportFileCloseDecision.Save)
                {
                    try { CommitSelectedRecordChangesIfNeeded(); }
                    catch (Exception ex) { _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), ex.Message); return; }
                }
            }
            // Both Save and Discard close with the Cancel action, and the result still carries the
            // records.
            _requestClose?.Invoke(CreateResult(ImportFileDialogAction.Cancel));
        }

        private void MoveRecord(int delta)
        {
            try
            {
                // The commit comes first because it writes to the entry at SelectedRecordIndex,
                // which LoadRecord is about to change.
                CommitSelectedRecordChangesIfNeeded();
                int next = SelectedRecordIndex + delta;
                // An out-of-range move returns after the commit: delta +1 from index 4 of 5
                // records gives 5.
                if (next < 0 || next >= _lotRecords.Count) return;
                LoadRecord(next);
            }
            catch (Exception ex) { _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), ex.Message); }
        }

        private void SetLotRecords(IReadOnlyList<ImportFileLotRecord> records)
        {
            _lotRecords.Clear();
            // Stores Clone() results, not the caller's instances.
            _lotRecords.AddRange(records.Select(record => record.Clone()));
            // The list is rebuilt before loading so that OcrRecords[0] exists when LoadRecord
            // selects it; an empty result clears the editor instead.
            RefreshRecordList(_lotRecords.Count > 0 ? 0 : -1);
            if (_lotRecords.Count > 0) LoadRecord(0); else ClearSelectedRecord();
            // Fresh records start clean, dropping any earlier dirty state.
            _hasUnsavedOcrRecordChanges = false;
            // Raised through the base notifier.
            base.OnPropertyChanged(nameof(LotRecords));
            RefreshCommands();
        }
        private void RefreshRecordList(int selectedIndex)
        {
            // Suppression keeps selection changes raised while the list is cleared and refilled
            // from loading a record or counting as edits.
            _suppressOcrSelectionHandling = true;
            OcrRecords.Clear();
            foreach (ImportFileLotRecord record in _lotRecords) OcrRecords.Add(record.DisplayName);
            // An index outside the rebuilt list selects nothing.
            SelectedOcrRecord = selectedIndex >= 0 && selectedIndex < OcrRecords.Count ? OcrRecords[selectedIndex] : null;
            _suppressOcrSelectionHandling = false;
            RefreshCommands();
        }
        private void LoadSelectedRecord(string? display)
        {
            // Looks up by display name, so when names are duplicated the first matching entry is
            // loaded.
            int index = OcrRecords.IndexOf(display ?? string.Empty);
            if (index < 0) return;
            // The commit comes before the load because it targets the record still held in
            // _loadedRecordIndex; the index found above stays valid, since a commit replaces one
            // entry without changing the count.
            try { CommitSelectedRecordChangesIfNeeded(); LoadRecord(index); }
            catch (Exception ex) { _messageRequested?.Invoke(BussinessLogic.Localization.L("SupportAndResources"), ex.Message); }
        }
        private void LoadRecord(int index)
        {
            // An out-of-range index clears the editor instead of throwing.
            if (index < 0 || index >= _lotRecords.Count) { ClearSelectedRecord(); return; }
            ImportFileLotRecord record = _lotRecords[index];
            _loadedRecordIndex = index;
            // Suppression makes the field writes below count as loaded values, not edits, and
            // stops SelectedOcrRecord from re-entering LoadSelectedRecord.
            _suppressOcrSelectionHandling = true;
            // A stored Area is used when present; otherwise the area is computed from the
            // coordinates and shown as its absolute value, in invariant culture.
            SelectedOcrRecord = OcrRecords[index]; OcrLotNumber = record.LotNumber; OcrSurveyPlan = record.SurveyPlan; OcrClaimant = record.Claimant; OcrArea = (record.Area ?? Math.Abs(LotFileImporter.ComputeArea(record.Coordinates))).ToString(CultureInfo.InvariantCulture);
            OcrCoordinates.Clear();
            // Rows are shown sorted by corner number whatever their order in the record, with text
            // in invariant culture, so a decimal point is used whatever the system locale.
            foreach (ImportFileCoordinateRow row in record.Coordinates.OrderBy(row => row.CornerNumber)) OcrCoordinates.Add(new ImportFileOcrCoordinateRowViewModel { CornerNo = row.CornerNumber.ToString(CultureInfo.InvariantCulture), Northing = row.Northing.ToString(CultureInfo.InvariantCulture), Easting = row.Easting.ToString(CultureInfo.InvariantCulture) });
            SelectedOcrCoordinate = OcrCoordinates.Count > 0 ? OcrCoordinates[0] : null;
            // The dirty flag is cleared last, after all field writes are done.
            _suppressOcrSelectionHandling = false; _hasUnsavedOcrRecordChanges = false; RefreshCommands();
        }
        /// <summary>
        /// Uses the same suppression as LoadRecord so clearing the fields is not taken as an edit;
        /// setting -1 makes later commits no-ops.
        /// </summary>
        private void ClearSelectedRecord() { _loadedRecordIndex = -1; _suppressOcrSelectionHandling = true; SelectedOcrRecord = null; OcrLotNumber = string.Empty; OcrSurveyPlan = string.Empty; OcrClaimant = string.Empty; OcrArea = string.Empty; OcrCoordinates.Clear(); SelectedOcrCoordinate = null; _suppressOcrSelectionHandling = false; _hasUnsavedOcrRecordChanges = false; }
        /// <summary>
        /// Does nothing unless there are unsaved edits and a record is loaded; otherwise it
        /// replaces that entry, rebuilds the names and clears the flag. Builder exceptions
        /// propagate, and every caller catches them and reports a message.
        /// </summary>
        private void CommitSelectedRecordChangesIfNeeded() { if (!_hasUnsavedOcrRecordChanges) return; int index = SelectedRecordIndex; if (index < 0) return; _lotRecords[index] = SaveSelectedRecord(_lotRecords[index]); RefreshRecordList(index); _hasUnsavedOcrRecordChanges = false; }
        /// <summary>
        /// The builder receives the original record, the editor text and the coordinate rows as raw
        /// strings; OcrArea is then set from the built record's Area, or 0 when it has none.
        /// </summary>
        private ImportFileLotRecord SaveSelectedRecord(ImportFileLotRecord record) { ImportFileLotRecord updatedRecord = _contextBuilder.BuildLotRecord(record, OcrLotNumber, OcrSurveyPlan, OcrClaimant, OcrCoordinates.Select(row => (row.CornerNo, row.Northing, row.Easting))); OcrArea = (updatedRecord.Area ?? 0).ToString(CultureInfo.InvariantCulture); return updatedRecord; }
        /// <summary>
        /// The selected record is the one last loaded into the editor, tracked by its position, so
        /// records sharing a DisplayName stay distinct.
        /// </summary>
        private int SelectedRecordIndex => _loadedRecordIndex;
        /// <summary>
        /// Raises CanExecuteChanged on all ten commands, because their conditions read IsBusy,
        /// counts and the loaded index, and none of these notify the commands themselves.
        /// </summary>
        private void RefreshCommands()
        {
            (SaveApiKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (EditApiKeyCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ConvertImagesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (PreviousRecordCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (NextRecordCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ReadLotRecordsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (UpdateLotRecordsCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (SaveToTextFileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (OkCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CloseCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Empty when there are no warnings; otherwise a blank line, then one warning per line, so
        /// [a, b] gives newline, newline, a, newline, b.
        /// </summary>
        private static string BuildWarningText(IReadOnlyList<string> warnings) => warnings.Count == 0 ? string.Empty : Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, warnings);
    }
}
