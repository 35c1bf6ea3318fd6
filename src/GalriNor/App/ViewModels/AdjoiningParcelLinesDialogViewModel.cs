using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels
{
    /// <summary>Code-first state model for the main window Adjoining Parcel Lines tool.</summary>
    public sealed class AdjoiningParcelLinesDialogViewModel : ViewModelBase
    {
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _adjoiningMode = "Segment";
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _labelCase = "Upper Case";
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _selectedPredefinedLabel;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _adjoiningText = string.Empty;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _selectedLotNumber;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private AdjoiningParcelLineRow _selectedRow;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private bool _isAutomaticCreationEnabled;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private bool _drawRiver;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private bool _riverEasement;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _riverEasementWidth = string.Empty;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private bool _drawWaterBody;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private bool _waterBodyEasement;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _waterBodyEasementWidth = string.Empty;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private bool _drawRoad;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private bool _roadRightOfWay;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _roadRightOfWayWidth = string.Empty;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private bool _runEasementTrimmer;
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _lastAction = "Ready.";

        /// <summary>Captures the current culture's Title Case display rule used by the desktop form.</summary>
        private readonly TextInfo _invariantTextInfo = CultureInfo.CurrentCulture.TextInfo;

        /// <summary>Initializes a new instance of the AdjoiningParcelLinesDialogViewModel type.</summary>
        public AdjoiningParcelLinesDialogViewModel()
        {
            // The presets are stored in upper case, and ApplyLabelCase derives the title-case form
            // from them.
            foreach (var label in new[] { "BARROW CANAL", "BARROW RESERVOIR", "BOUNDARY", "BOUNDARY LINE", "EXISTING CANAL", "EXISTING RESERVOIR", "EXISTING ROAD ROW", "EXISTING RIGHT OF WAY", "EXISTING RIVER", "EXISTING STREAM", "IRRIGATION DITCH", "PARK", "RIVER" })
            {
                // The list is filled once, when the instance is created.
                PredefinedLabels.Add(label);
            }

            // Get, Attach and Close have no can-execute predicate and are available in every mode.
            GetCommand = new RelayCommand(_ => Get(), null);
            AttachCommand = new RelayCommand(_ => Attach(), null);
            // The table-only commands re-query IsTableMode only when NotifyTableModeCommands
            // raises CanExecuteChanged.
            LoadSegmentsCommand = new RelayCommand(_ => LoadSegments(), _ => IsTableMode);
            SaveAdjoiningCommand = new RelayCommand(_ => SaveAdjoining(), _ => IsTableMode);
            CopyAboveCommand = new RelayCommand(_ => CopyAbove(), _ => IsTableMode);
            CopyBelowCommand = new RelayCommand(_ => CopyBelow(), _ => IsTableMode);
            ClearAllCommand = new RelayCommand(_ => ClearAllParcels(), _ => IsTableMode);
            // The value false is passed to the host through RequestClose. Nothing happens if no
            // handler is attached.
            CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(false), null);
        }

        /// <summary>Raised when this model requests its host window or dialog to close.</summary>
        public event Action<bool> RequestClose;

        /// <summary>Exposes predefined labels.</summary>
        public ObservableCollection<string> PredefinedLabels { get; } = new ObservableCollection<string>();

        /// <summary>Exposes lot numbers.</summary>
        public ObservableCollection<string> LotNumbers { get; } = new ObservableCollection<string>();

        /// <summary>Exposes adjoining rows.</summary>
        public ObservableCollection<AdjoiningParcelLineRow> AdjoiningRows { get; } = new ObservableCollection<AdjoiningParcelLineRow>();

        /// <summary>Exposes an application command for binding or host dispatch.</summary>
        public ICommand GetCommand { get; }

        /// <summary>Exposes an application command for binding or host dispatch.</summary>
        public ICommand AttachCommand { get; }

        /// <summary>Exposes an application command for binding or host dispatch.</summary>
        public ICommand LoadSegmentsCommand { get; }

        /// <summary>Exposes an application command for binding or host dispatch.</summary>
        public ICommand SaveAdjoiningCommand { get; }

        /// <summary>Exposes an application command for binding or host dispatch.</summary>
        public ICommand CopyAboveCommand { get; }

        /// <summary>Exposes an application command for binding or host dispatch.</summary>
        public ICommand CopyBelowCommand { get; }

        /// <summary>Exposes an application command for binding or host dispatch.</summary>
        public ICommand ClearAllCommand { get; }

        /// <summary>Exposes an application command for binding or host dispatch.</summary>
        public ICommand CloseCommand { get; }

        /// <summary>Gets or sets adjoining text.</summary>
        public string AdjoiningText { get => _adjoiningText; set => SetProperty(ref _adjoiningText, value, nameof(AdjoiningText)); }

        /// <summary>Gets or sets selected predefined label.</summary>
        public string SelectedPredefinedLabel
        {
            get => _selectedPredefinedLabel;
            set
            {
                // The text is rewritten only when the selection actually changes to a non-blank
                // label. Clearing the selection to null or whitespace keeps the current
                // AdjoiningText.
                if (SetProperty(ref _selectedPredefinedLabel, value, nameof(SelectedPredefinedLabel)) && !string.IsNullOrWhiteSpace(value))
                {
                    // The stored selection keeps the preset's own casing. Only the displayed text
                    // gets the current case rule applied.
                    AdjoiningText = ApplyLabelCase(value);
                }
            }
        }

        /// <summary>Gets or sets selected lot number.</summary>
        public string SelectedLotNumber { get => _selectedLotNumber; set => SetProperty(ref _selectedLotNumber, value, nameof(SelectedLotNumber)); }

        /// <summary>Gets or sets selected row.</summary>
        public AdjoiningParcelLineRow SelectedRow { get => _selectedRow; set => SetProperty(ref _selectedRow, value, nameof(SelectedRow)); }

        /// <summary>Gets the computed is segment mode value.</summary>
        public bool IsSegmentMode { get => _adjoiningMode == "Segment"; set { if (value) SetMode("Segment"); } }

        /// <summary>Gets the computed is corner mode value.</summary>
        public bool IsCornerMode { get => _adjoiningMode == "Corner"; set { if (value) SetMode("Corner"); } }

        /// <summary>Gets the computed is table mode value.</summary>
        public bool IsTableMode { get => _adjoiningMode == "Table"; set { if (value) SetMode("Table"); } }

        /// <summary>Gets the computed is upper case value.</summary>
        public bool IsUpperCase { get => _labelCase == "Upper Case"; set { if (value) SetLabelCase("Upper Case"); } }

        /// <summary>Gets the computed is title case value.</summary>
        public bool IsTitleCase { get => _labelCase == "Title Case"; set { if (value) SetLabelCase("Title Case"); } }

        /// <summary>Gets or sets automatic creation is enabled.</summary>
        public bool IsAutomaticCreationEnabled
        {
            get => _isAutomaticCreationEnabled;
            set
            {
                // Automatic creation can only be true in Table mode. A request to enable it in
                // Segment or Corner mode is stored as false, so the flag never outlives the mode
                // that allows it.
                var effective = value && IsTableMode;
                if (SetProperty(ref _isAutomaticCreationEnabled, effective, nameof(IsAutomaticCreationEnabled)))
                {
                    // Defaults are written only on the false-to-true transition. Setting the flag
                    // to true again changes nothing, so widths the user edited are not
                    // overwritten. Turning it off leaves the last values in place.
                    if (effective) ApplyAutomaticDefaults();
                    // These two derived properties just mirror IsAutomaticCreationEnabled. They
                    // are raised only when the stored value actually changes.
                    OnPropertyChanged(nameof(AreAutomaticOptionsEnabled));
                    OnPropertyChanged(nameof(IsEasementTrimmerEnabled));
                }
            }
        }

        /// <summary>Gets the computed are automatic options enabled value.</summary>
        public bool AreAutomaticOptionsEnabled => IsAutomaticCreationEnabled;

        /// <summary>Gets the computed is easement trimmer enabled value.</summary>
        public bool IsEasementTrimmerEnabled => IsAutomaticCreationEnabled;

        /// <summary>Gets or sets draw river.</summary>
        public bool DrawRiver { get => _drawRiver; set => SetProperty(ref _drawRiver, value, nameof(DrawRiver)); }

        /// <summary>Gets or sets river easement.</summary>
        public bool RiverEasement { get => _riverEasement; set => SetProperty(ref _riverEasement, value, nameof(RiverEasement)); }

        /// <summary>Gets or sets river easement width.</summary>
        public string RiverEasementWidth { get => _riverEasementWidth; set => SetProperty(ref _riverEasementWidth, value, nameof(RiverEasementWidth)); }

        /// <summary>Gets or sets draw water body.</summary>
        public bool DrawWaterBody { get => _drawWaterBody; set => SetProperty(ref _drawWaterBody, value, nameof(DrawWaterBody)); }

        /// <summary>Gets or sets water body easement.</summary>
        public bool WaterBodyEasement { get => _waterBodyEasement; set => SetProperty(ref _waterBodyEasement, value, nameof(WaterBodyEasement)); }

        /// <summary>Gets or sets water body easement width.</summary>
        public string WaterBodyEasementWidth { get => _waterBodyEasementWidth; set => SetProperty(ref _waterBodyEasementWidth, value, nameof(WaterBodyEasementWidth)); }

        /// <summary>Gets or sets draw road.</summary>
        public bool DrawRoad { get => _drawRoad; set => SetProperty(ref _drawRoad, value, nameof(DrawRoad)); }

        /// <summary>Gets or sets road right of way.</summary>
        public bool RoadRightOfWay { get => _roadRightOfWay; set => SetProperty(ref _roadRightOfWay, value, nameof(RoadRightOfWay)); }

        /// <summary>Gets or sets road right of way width.</summary>
        public string RoadRightOfWayWidth { get => _roadRightOfWayWidth; set => SetProperty(ref _roadRightOfWayWidth, value, nameof(RoadRightOfWayWidth)); }

        /// <summary>Gets or sets run easement trimmer.</summary>
        public bool RunEasementTrimmer { get => _runEasementTrimmer; set => SetProperty(ref _runEasementTrimmer, value, nameof(RunEasementTrimmer)); }

        /// <summary>Gets or sets in-pane operation feedback.</summary>
        public string LastAction { get => _lastAction; private set => SetProperty(ref _lastAction, value, nameof(LastAction)); }

        /// <summary>Performs the set mode operation.</summary>
        private void SetMode(string mode)
        {
            // Selecting the current mode again returns early and raises nothing. Radio bindings
            // that set a false value never reach this method, because the IsXxxMode setters ignore
            // false.
            if (_adjoiningMode == mode) return;
            _adjoiningMode = mode;
            OnPropertyChanged(nameof(IsSegmentMode));
            OnPropertyChanged(nameof(IsCornerMode));
            OnPropertyChanged(nameof(IsTableMode));
            // Leaving Table mode forces automatic creation off. This keeps the rule set in the
            // IsAutomaticCreationEnabled setter when the mode changes after the flag was set.
            if (!IsTableMode) IsAutomaticCreationEnabled = false;
            // These two are raised here as well as in the IsAutomaticCreationEnabled setter. If
            // that setter makes no change (the flag was already false), it raises nothing, so the
            // bound options still need a refresh.
            OnPropertyChanged(nameof(AreAutomaticOptionsEnabled));
            OnPropertyChanged(nameof(IsEasementTrimmerEnabled));
            // The table commands check IsTableMode in their can-execute predicates. Without this
            // refresh, buttons bound to them would keep their old enabled state after a mode
            // switch.
            NotifyTableModeCommands();
        }

        /// <summary>Performs the set label case operation.</summary>
        private void SetLabelCase(string labelCase)
        {
            // Re-selecting the active case returns early, so AdjoiningText is not rebuilt from the
            // preset.
            if (_labelCase == labelCase) return;
            _labelCase = labelCase;
            OnPropertyChanged(nameof(IsUpperCase));
            OnPropertyChanged(nameof(IsTitleCase));
            // The text is rebuilt from the selected preset, not from AdjoiningText. Switching case
            // therefore replaces any hand edits to the text while a preset is selected. With no
            // preset selected, the text is left alone.
            if (!string.IsNullOrWhiteSpace(SelectedPredefinedLabel)) AdjoiningText = ApplyLabelCase(SelectedPredefinedLabel);
        }

        /// <summary>Captures a string for the requested letter casing.</summary>
        private string ApplyLabelCase(string value)
        {
            // Title Case lowers the text first because TextInfo.ToTitleCase leaves all-capital
            // words unchanged. The preset labels are all capitals, so without the lowering they
            // would stay upper case. For example, "EXISTING ROAD ROW" becomes "Existing Road Row".
            // Upper case uses invariant rules, while title case follows the current culture.
            return IsUpperCase ? value.ToUpperInvariant() : _invariantTextInfo.ToTitleCase(value.ToLower(CultureInfo.CurrentCulture));
        }

        /// <summary>Sets the automatic drawing defaults when automatic creation is turned on.</summary>
        private void ApplyAutomaticDefaults()
        {
            DrawRiver = true;
            RiverEasement = true;
            // Widths are kept as text to match the bound input boxes, and nothing here parses
            // them. River and water body default to 10.0, and road right of way defaults to 30.0.
            RiverEasementWidth = "10.0";
            DrawWaterBody = true;
            WaterBodyEasement = true;
            WaterBodyEasementWidth = "10.0";
            DrawRoad = true;
            RoadRightOfWay = true;
            RoadRightOfWayWidth = "30.0";
            // The trimmer is switched on together with the drawing defaults. It shares its enabled
            // state with the other automatic options.
            RunEasementTrimmer = true;
        }

        /// <summary>Copies an adjoining value from another row.</summary>
        private void CopyAdjoining(int offset)
        {
            // A missing selection and a selection at the edge of the table show the same message.
            // An offset below zero means copy from the row above.
            if (SelectedRow == null) { LastAction = offset < 0 ? "Select a row to copy from the row above." : "Select a row to copy from the row below."; return; }
            var index = AdjoiningRows.IndexOf(SelectedRow);
            // The source is the neighbouring row, for example index 3 with offset -1 reads row 2.
            // The first row has nothing above it, and the last row has nothing below it.
            var source = index + offset;
            // An index of -1 means SelectedRow is no longer in AdjoiningRows. That row is then
            // left unchanged.
            if (index < 0 || source < 0 || source >= AdjoiningRows.Count) { LastAction = offset < 0 ? "Select a row to copy from the row above." : "Select a row to copy from the row below."; return; }
            // Only the label is copied. From and To are read-only and stay with their own row.
            SelectedRow.AdjoiningParcel = AdjoiningRows[source].AdjoiningParcel;
            LastAction = offset < 0 ? "Copied the adjoining label from the row above." : "Copied the adjoining label from the row below.";
        }

        /// <summary>Clears adjoining labels while preserving segment and corner rows.</summary>
        private void ClearAll()
        {
            // Rows are kept and only their labels are blanked, so the collection is not modified
            // while it is being enumerated.
            foreach (var row in AdjoiningRows) row.AdjoiningParcel = string.Empty;
            LastAction = "Cleared all adjoining labels.";
        }

        /// <summary>Performs the notify table mode commands operation.</summary>
        private void NotifyTableModeCommands()
        {
            (LoadSegmentsCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (SaveAdjoiningCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CopyAboveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CopyBelowCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ClearAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>Performs the get operation.</summary>
        private void Get() => LastAction = "Get ACAD Lines found no selectable AutoCAD line.";

        /// <summary>Performs the attach operation.</summary>
        private void Attach() => LastAction = "Attach ACAD Lines found no selectable AutoCAD line.";

        /// <summary>Performs the load segments operation.</summary>
        private void LoadSegments() => LastAction = "Load Segments created no rows because no AutoCAD line geometry was available.";

        /// <summary>Performs the save adjoining operation.</summary>
        private void SaveAdjoining() => LastAction = "Save Adjoining has no rows to update.";

        /// <summary>Performs the copy above operation.</summary>
        private void CopyAbove() => CopyAdjoining(-1);

        /// <summary>Performs the copy below operation.</summary>
        private void CopyBelow() => CopyAdjoining(1);

        /// <summary>Performs the clear all parcels operation.</summary>
        private void ClearAllParcels() => ClearAll();
    }

    /// <summary>Represents one segment and its adjoining parcel label.</summary>
    public sealed class AdjoiningParcelLineRow : ViewModelBase
    {
        /// <summary>Carries implementation state for the modeled parcel or dialog object.</summary>
        private string _adjoiningParcel = string.Empty;

        /// <summary>Initializes a new instance of the AdjoiningParcelLineRow type.</summary>
        public AdjoiningParcelLineRow(string from, string to, string adjoiningParcel = "")
        {
            // From and To are fixed for the life of the row. Only the adjoining label can be
            // edited.
            From = from;
            To = to;
            // The backing field is assigned directly, so no change notification is raised during
            // construction.
            _adjoiningParcel = adjoiningParcel;
        }

        /// <summary>Gets the computed from value.</summary>
        public string From { get; }

        /// <summary>Gets the computed to value.</summary>
        public string To { get; }

        /// <summary>Gets or sets adjoining parcel.</summary>
        public string AdjoiningParcel { get => _adjoiningParcel; set => SetProperty(ref _adjoiningParcel, value, nameof(AdjoiningParcel)); }
    }
}
