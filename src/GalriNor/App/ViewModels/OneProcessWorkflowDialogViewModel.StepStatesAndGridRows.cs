/*
 * Snapshots the dialog's current values into state objects for each workflow step, edits the
 * observable Title Techdesc, LDC, adjoining and traverse grids, and switches the visible step.
 * Grid commands pass a string that ResolveGridKind folds into one of four kinds. Each edit updates
 * the grid's selected row, calls SaveWorkflow and writes StatusText through SetStatus. Option
 * modes are kept as strings, and their setters raise change notices for the boolean properties
 * derived from them. Plain string properties are stored in the caseInsensitiveValues dictionary,
 * keyed by the calling property's name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Collections;
using Localization;
using GalriNor.App.Helpers;
using TiePoints;

namespace GalriNor.App.ViewModels
{
    public sealed partial class OneProcessWorkflowDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Clears the stored OCR result and debug log path, and blanks the raw-text path and error
        /// message on every title OCR page. It then raises the notices so the bound open-file
        /// properties are re-read against the emptied state.
        /// </summary>
        private void ResetTitleOcrState()
        {
            titleOcrResult = null;
            titleOcrDebugLogPath = string.Empty;
            foreach (var page in TitleOcrPages)
            {
                page.RawTextPath = string.Empty;
                page.ErrorMessage = string.Empty;
            }

            RaiseTitleOcrNotifications();
        }

        /// <summary>
        /// Call this after any change to the OCR result or its paths, because the three properties
        /// below are read from that state.
        /// </summary>
        private void RaiseTitleOcrNotifications()
        {
            OnPropertyChanged(nameof(CanOpenSelectedTitleRawOcr));
            OnPropertyChanged(nameof(CanOpenTitleParserDebug));
            OnPropertyChanged(nameof(CanOpenTitleOcrDebug));
        }

        /// <summary>
        /// Splits on semicolons and on CR or LF, trims each entry and drops empty ones, so null
        /// gives an empty sequence. For example, " a.pdf;\r\nb.png ; " yields "a.pdf" and "b.png".
        /// </summary>
        private static IEnumerable<string> SplitSupportedPaths(string? pathList)
        {
            return (pathList ?? string.Empty)
                .Split([';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(path => !string.IsNullOrWhiteSpace(path));
        }

        /// <summary>
        /// Path.GetExtension returns the extension with its leading dot, for example ".pdf", or an
        /// empty string when there is none. Whether case matters depends on how knownKeys compares
        /// its entries.
        /// </summary>
        public static bool IsSupportedFileExtension(string? path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && knownKeys.Contains(Path.GetExtension(path));
        }

        // Carry app preferences into the first-class workflow window.
        internal OneProcessWorkflowPreferencesState BuildPreferencesState()
        {
            // Arguments are passed by position, so their order must match the constructor of the
            // state type.
            return new OneProcessWorkflowPreferencesState(
                TitleBlockName,
                FieldNotesCover,
                PlottingScale,
                LinearPrecision,
                CoordinatePrecision,
                AreaPrecision,
                LotNoFactor,
                AdjoiningLotFactor,
                AreaFactor,
                MonumentSize,
                OffsetDistance);
        }

        internal OneProcessWorkflowLocationProjectionState BuildLocationProjectionState()
        {
            return new OneProcessWorkflowLocationProjectionState(
                Region,
                Province,
                CityMunicipality,
                Barangay,
                Datum,
                ProjectionZone,
                Northing,
                Easting);
        }

        // Carry Step 3 partition settings into the dialog.
        internal OneProcessWorkflowPartitionState BuildPartitionState()
        {
            // Passes the raw partitionMode and subdivisionMethod strings rather than the boolean
            // properties derived from them.
            return new OneProcessWorkflowPartitionState(
                partitionMode,
                subdivisionMethod,
                PartitionAreaPerPortion,
                PartitionAreaUnit,
                PartitionPortionCount,
                CleanupAndDefineMotherLot,
                CreateConsolidationBoundary,
                DistributeRemainder);
        }

        // Carry label defaults into the dialog.
        internal OneProcessWorkflowLabelParcelNoState BuildLabelParcelNoState()
        {
            return new OneProcessWorkflowLabelParcelNoState(
                ParcelLabelNumber,
                ParcelLabelPrefix,
                ParcelLabelSurveyNumber,
                ConcatenateSurveyNo,
                FromParcelDefinition,
                LabelMotherLot,
                LabelResultantLot,
                suffixMode,
                AlphabeticSuffixValue,
                NumericSuffixValue,
                SuffixIncrement);
        }

        // Carry lot information controls into the dialog.
        internal OneProcessWorkflowLotInfoState BuildLotInfoState()
        {
            // The parcel type is normalized through ResolveParcelTypeLabel before it is handed
            // over.
            return new OneProcessWorkflowLotInfoState(
                lotInfoMode,
                ResolveParcelTypeLabel(ParcelType),
                LotInfoLotNumber,
                LotInfoSurveyNumber,
                LotInfoClaimant);
        }

        // Carry OCR document selections into the dialog.
        internal OneProcessWorkflowImportFileState BuildImportFileState()
        {
            // Here the parcel type goes through ResolveParcelTypeName instead.
            return new OneProcessWorkflowImportFileState(
                OcrTextFile,
                ocrSourceMode,
                PlotParcelNumber,
                PlotSurveyNumber,
                PlotClaimant,
                PlotDefineParcel,
                ResolveParcelTypeName(ParcelType));
        }

        // Normalize parcel-type labels.
        private static string ResolveParcelTypeLabel(string? value)
        {
            // Compares the trimmed value against six StringTable entries in order, using ordinal,
            // case-sensitive ==. The first match returns its paired entry, and the sixth entry
            // maps to itself. Anything unmatched comes back trimmed, and null comes back as an
            // empty string.
            var trimmed = value?.Trim();
            if (trimmed == StringTable.amF())
            {
                return StringTable.jG();
            }

            if (trimmed == StringTable.amf())
            {
                return StringTable.jF();
            }

            if (trimmed == StringTable.bZe())
            {
                return StringTable.jq();
            }

            if (trimmed == StringTable.amI())
            {
                return StringTable.jH();
            }

            if (trimmed == StringTable.ami())
            {
                return StringTable.jI();
            }

            if (trimmed == StringTable.jJ())
            {
                return StringTable.jJ();
            }

            return value?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Runs the same six comparisons, with the same fallback, as ResolveParcelTypeLabel,
        /// written as a switch with guards. Unmatched values come back trimmed, and null becomes an
        /// empty string.
        /// </summary>
        private static string ResolveParcelTypeName(string? value)
        {
            var trimmed = value?.Trim();
            return trimmed switch
            {
                _ when trimmed == StringTable.amF() => StringTable.jG(),
                _ when trimmed == StringTable.amf() => StringTable.jF(),
                _ when trimmed == StringTable.bZe() => StringTable.jq(),
                _ when trimmed == StringTable.amI() => StringTable.jH(),
                _ when trimmed == StringTable.ami() => StringTable.jI(),
                _ when trimmed == StringTable.jJ() => StringTable.jJ(),
                _ => value?.Trim() ?? string.Empty
            };
        }

        // Carry the survey returns output folder and format extension into the dialog.
        internal OneProcessWorkflowSurveyReturnsState BuildSurveyReturnsState()
        {
            // SimpleSurveyReturns picks the format label: true gives the DWG label and false gives
            // the KMZ label.
            return new OneProcessWorkflowSurveyReturnsState(
                SurveyReturnsOutputFolder,
                SimpleSurveyReturns ? "Autocad Drawing (.dwg)" : "Google Maps KMZ File (.kmz)"
            );
        }

        // Carry adjoining rows and symbol options into the dialog.
        internal OneProcessWorkflowAdjoiningParcelState BuildAdjoiningParcelState()
        {
            // Copies From, To and AdjoiningParcel from each grid row into a new list. The state
            // then refers to that list, wrapped in ListReadOnlyWrapper, and not to the observable
            // collection.
            var rows = new List<OneProcessWorkflowAdjoiningParcelRow>();
            rows.AddRange(AdjoiningRows.Select(row => new OneProcessWorkflowAdjoiningParcelRow(row.From, row.To, row.AdjoiningParcel)));
            return new OneProcessWorkflowAdjoiningParcelState(
                adjoiningSource,
                adjoiningLabelCase,
                AdjoiningText,
                PredefinedAdjoiningLabel,
                SelectedAdjoiningLotNumber,
                AutomaticAdjoiningCreation,
                CreateRiverSymbol,
                CreateWaterBodySymbol,
                CreateRoadSymbol,
                new ListReadOnlyWrapper<OneProcessWorkflowAdjoiningParcelRow>(rows));
        }

        // Carry Boundary TD bearings and conformance settings into the dialog.
        internal OneProcessWorkflowBoundaryTdState BuildBoundaryTdState()
        {
            var rows = new List<OneProcessWorkflowBoundaryTdRow>();
            // Only From and To come from each LDC row; the other five row fields are passed as
            // empty strings.
            rows.AddRange(LdcRows.Select(row => new OneProcessWorkflowBoundaryTdRow(
                row.From,
                row.To,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty)));
            return new OneProcessWorkflowBoundaryTdState(
                BoundaryLotNumber,
                ApplyConformance,
                new ListReadOnlyWrapper<OneProcessWorkflowBoundaryTdRow>(rows));
        }

        // Carry adjust-parcel settings and results into the dialog.
        internal OneProcessWorkflowAdjustParcelState BuildAdjustParcelState()
        {
            return new OneProcessWorkflowAdjustParcelState(
                AdjustParcelType,
                AdjustTargetArea,
                AdjustTolerance,
                ComputedArea,
                AreaDifference,
                CheckResult);
        }

        // Carry traverse setup and traverse rows into the dialog.
        internal OneProcessWorkflowTraverseState BuildTraverseState()
        {
            // Copies each traverse row's six fields in the order the row constructor takes them.
            var rows = new List<OneProcessWorkflowTraverseRow>();
            rows.AddRange(TraverseRows.Select(row => new OneProcessWorkflowTraverseRow(
                row.Station,
                row.Backsight,
                row.Foresight,
                row.Angle,
                row.Distance,
                row.Description)));
            return new OneProcessWorkflowTraverseState(
                TraverseAzimuthFormat,
                TraverseDistancePrecision,
                TraverseByTraverse,
                TraverseSetAlongBoundary,
                TraverseEncoding,
                TraversePickOnScreen,
                TraverseCompassAdjustment,
                TraverseTransitAdjustment,
                TraverseLoopNumber,
                TraverseStartingNumber,
                TraverseStartingNorthing,
                TraverseStartingEasting,
                TraverseBackSightNorthing,
                TraverseBackSightEasting,
                new ListReadOnlyWrapper<OneProcessWorkflowTraverseRow>(rows));
        }

        /// <summary>
        /// ResolveGridKind always returns one of the four cases, so every call adds a row; a null
        /// or unknown parameter adds to the LDC grid. Each new row goes through SubscribeItem
        /// before it is appended at the end, and it becomes the grid's selected row.
        /// </summary>
        private void AddRowForGrid(string? parameter)
        {
            var gridName = ResolveGridKind(parameter);
            switch (gridName)
            {
                case "titletechdesc":
                    {
                        var row = new WorkflowBearingRow();
                        SubscribeItem(row);
                        TitleTechDescRows.Add(row);
                        SelectedTitleTechDescRow = row;
                        SetStatus("Added Title Techdesc Row", "A new Title Techdesc row is ready for entry.");
                        break;
                    }
                case "ldc":
                    {
                        var row = new WorkflowBearingRow();
                        SubscribeItem(row);
                        LdcRows.Add(row);
                        SelectedLdcRow = row;
                        SetStatus("Added LDC Row", "A new LDC bearing row is ready for entry.");
                        break;
                    }
                case "adjoining":
                    {
                        var row = new WorkflowAdjoiningRow();
                        SubscribeItem(row);
                        AdjoiningRows.Add(row);
                        SelectedAdjoiningRow = row;
                        SetStatus("Added Adjoining Row", "A new adjoining-parcel row is ready for entry.");
                        break;
                    }
                case "traverse":
                    {
                        var row = new WorkflowTraverseRow();
                        SubscribeItem(row);
                        TraverseRows.Add(row);
                        SelectedTraverseRow = row;
                        SetStatus("Added Traverse Row", "A new traverse row is ready for entry.");
                        break;
                    }
            }

            // Saves once after the switch, whichever grid got the new row.
            SaveWorkflow();
        }

        /// <summary>
        /// Inserts beside the selected row: for example, with 5 rows and row 2 selected, below
        /// inserts at 3 and above inserts at 2. With no selection, or a selected row that is not in
        /// the collection, IndexOf gives -1 and the row is appended at the end.
        /// </summary>
        private void AddTitleTechDescRow(bool below)
        {
            var insertionIndex = TitleTechDescRows.Count;
            var currentIndex = SelectedTitleTechDescRow is null ? -1 : TitleTechDescRows.IndexOf(SelectedTitleTechDescRow);
            if (currentIndex >= 0)
            {
                insertionIndex = currentIndex + (below ? 1 : 0);
            }

            // Clamps the index into 0..Count, the range that Insert accepts.
            insertionIndex = Math.Max(0, Math.Min(insertionIndex, TitleTechDescRows.Count));
            var row = new WorkflowBearingRow();
            SubscribeItem(row);
            TitleTechDescRows.Insert(insertionIndex, row);
            SelectedTitleTechDescRow = row;
            SaveWorkflow();
            SetStatus(
                below ? "Added Row Below" : "Added Row Above",
                StringTable.EMU());
        }

        /// <summary>
        /// With no selection, the last row is the target. A selected row that is missing from the
        /// collection, or an empty collection, gives -1 and only sets a status message.
        /// </summary>
        private void RemoveTitleTechDescRow()
        {
            var currentIndex = SelectedTitleTechDescRow is null
                ? TitleTechDescRows.Count - 1
                : TitleTechDescRows.IndexOf(SelectedTitleTechDescRow);

            if (currentIndex < 0 || currentIndex >= TitleTechDescRows.Count)
            {
                SetStatus("Delete Row", "Select a Title Techdesc row before deleting it.");
                return;
            }

            TitleTechDescRows.RemoveAt(currentIndex);
            // Keeps the selection at the same position. For example, removing index 1 of 4 selects
            // the row that moved into index 1, and removing index 3 of 4 selects the new last row,
            // index 2.
            SelectedTitleTechDescRow = TitleTechDescRows.Count == 0
                ? null
                : TitleTechDescRows[Math.Min(currentIndex, TitleTechDescRows.Count - 1)];
            SaveWorkflow();
            SetStatus("Delete Row", "Removed the selected Title Techdesc row.");
        }

        /// <summary>
        /// Removes the selected row, or the last row when there is none, and then always selects
        /// the last remaining row, or null once the grid is empty. The status is set and
        /// SaveWorkflow runs even when the grid was already empty and nothing was removed.
        /// </summary>
        private void RemoveRowForGrid(string? parameter)
        {
            var gridName = ResolveGridKind(parameter);
            switch (gridName)
            {
                case "titletechdesc":
                    RemoveSelectedOrLastRow(TitleTechDescRows, SelectedTitleTechDescRow);
                    SelectedTitleTechDescRow = TitleTechDescRows.LastOrDefault();
                    SetStatus("Delete Row", "Title Techdesc grid updated.");
                    break;
                case "ldc":
                    RemoveSelectedOrLastRow(LdcRows, SelectedLdcRow);
                    SelectedLdcRow = LdcRows.LastOrDefault();
                    SetStatus("Removed LDC Row", "LDC bearing grid updated.");
                    break;
                case "adjoining":
                    RemoveSelectedOrLastRow(AdjoiningRows, SelectedAdjoiningRow);
                    SelectedAdjoiningRow = AdjoiningRows.LastOrDefault();
                    SetStatus("Removed Adjoining Row", "Adjoining grid updated.");
                    break;
                case "traverse":
                    RemoveSelectedOrLastRow(TraverseRows, SelectedTraverseRow);
                    SelectedTraverseRow = TraverseRows.LastOrDefault();
                    SetStatus("Removed Traverse Row", "Traverse grid updated.");
                    break;
            }

            SaveWorkflow();
        }

        /// <summary>
        /// With no selection, currentIndex is -1 and the move is refused. For example, with 3 rows
        /// and row 0 selected, moving up gives otherIndex -1 and is refused, while moving down
        /// swaps with row 1. SelectedAdjoiningRow keeps pointing at the same row object, which now
        /// holds its neighbour's parcel.
        /// </summary>
        private void MoveAdjoiningParcelSelection(bool moveUp)
        {
            var currentIndex = SelectedAdjoiningRow is null ? -1 : AdjoiningRows.IndexOf(SelectedAdjoiningRow);
            var otherIndex = moveUp ? currentIndex - 1 : currentIndex + 1;
            if (currentIndex < 0 || otherIndex < 0 || otherIndex >= AdjoiningRows.Count)
            {
                SetStatus(moveUp ? "Move Up" : "Move Down", "Select an adjoining row that can move in that direction.");
                return;
            }

            // The two rows swap their AdjoiningParcel values; From and To stay on both rows.
            (AdjoiningRows[currentIndex].AdjoiningParcel, AdjoiningRows[otherIndex].AdjoiningParcel) = (AdjoiningRows[otherIndex].AdjoiningParcel, AdjoiningRows[currentIndex].AdjoiningParcel);
            SaveWorkflow();
            SetStatus(
                moveUp ? "Move Up" : "Move Down",
                "Swapped the adjoining parcel relation with the adjacent row.");
        }

        /// <summary>
        /// Only the AdjoiningParcel text is blanked; the rows and their From and To values stay in
        /// the grid.
        /// </summary>
        private void ClearAdjoiningParcels()
        {
            foreach (var row in AdjoiningRows)
            {
                row.AdjoiningParcel = string.Empty;
            }

            SaveWorkflow();
            SetStatus("Clear All", "Cleared all adjoining rows from the current grid workspace.");
        }

        /// <summary>
        /// Sets the adjoining source first, which raises its notices when the value changes, and
        /// then rebuilds the grid from the boundaries with every field trimmed. The first row is
        /// selected, or null when no boundaries were given.
        /// </summary>
        private void ReplaceAdjoiningRows(string title, IReadOnlyList<ParcelBoundary> boundaries, string detail)
        {
            SetAdjoiningSource(StringTable.bk());
            AdjoiningRows.Clear();
            foreach (var boundary in boundaries)
            {
                AdjoiningRows.Add(new WorkflowAdjoiningRow
                {
                    From = boundary.From.Trim(),
                    To = boundary.To.Trim(),
                    AdjoiningParcel = boundary.AdjoiningParcel.Trim()
                });
            }

            SelectedAdjoiningRow = AdjoiningRows.FirstOrDefault();
            SaveWorkflow();
            SetStatus(title, detail);
        }

        /// <summary>
        /// An explicit MotherLotNo wins and is returned trimmed. Otherwise the selected adjoining
        /// lot number is used, unless it equals one of the ParcelTypes ignoring case. For example,
        /// MotherLotNo "" with selection " 12 " gives "12", and with neither value set the result
        /// is empty.
        /// </summary>
        private string ResolveMotherLotNo()
        {
            if (!string.IsNullOrWhiteSpace(MotherLotNo))
            {
                return MotherLotNo.Trim();
            }

            var selected = (SelectedAdjoiningLotNumber ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(selected)
                && !ParcelTypes.Any(type => string.Equals(selected, type, StringComparison.OrdinalIgnoreCase)))
            {
                return selected;
            }

            return string.Empty;
        }

        /// <summary>
        /// For example, ("Lot 5", "A") gives "Lot 5 - A #", and a blank or null optional gives "Lot
        /// 5". The optional part is not trimmed before it is appended.
        /// </summary>
        private static string AppendWithSeparator(string primary, string? optional)
        {
            return string.IsNullOrWhiteSpace(optional)
                ? primary
                : primary + " - " + optional + " #";
        }

        /// <summary>
        /// True only when both the trimmed From and the trimmed To parse as int. For example, "1"
        /// and "2" give true, "1" with a blank To gives false, and a null row gives false.
        /// </summary>
        private static bool IsNumericBearingRow(WorkflowBearingRow? row)
        {
            if (row is null)
            {
                return false;
            }

            return int.TryParse(row.From.Trim(), out _) && int.TryParse(row.To.Trim(), out _);
        }

        /// <summary>
        /// Remove finds the row by equality and returns false when the row is absent. In that case,
        /// or when nothing is selected, the last row goes instead; an empty collection is left
        /// unchanged.
        /// </summary>
        private static void RemoveSelectedOrLastRow<T>(ObservableCollection<T> rows, T? selectedRow) where T : class
        {
            if (selectedRow is not null && rows.Remove(selectedRow))
            {
                return;
            }

            if (rows.Count > 0)
            {
                rows.RemoveAt(rows.Count - 1);
            }
        }

        /// <summary>
        /// Checks for substrings in a fixed order, so a name containing both "titletechdesc" and
        /// "traverse" resolves to "titletechdesc". For example, "AdjoiningGrid" gives "adjoining",
        /// while null, empty or any other text, such as "LdcGrid", falls back to "ldc".
        /// </summary>
        private static string ResolveGridKind(string? gridName)
        {
            var normalized = (gridName ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.Contains("titletechdesc", StringComparison.OrdinalIgnoreCase))
            {
                return "titletechdesc";
            }

            if (normalized.Contains("adjoining", StringComparison.OrdinalIgnoreCase))
            {
                return "adjoining";
            }

            if (normalized.Contains("traverse", StringComparison.OrdinalIgnoreCase))
            {
                return "traverse";
            }

            return "ldc";
        }

        /// <summary>
        /// For example, ("Delete Row", "Grid updated.") gives "Delete Row - Grid updated.".
        /// </summary>
        private void SetStatus(string title, string detail)
        {
            StatusText = $"{title} - {detail}";
        }

        /// <summary>
        /// Needs a whole-string match ignoring case, not a substring match; an empty pattern list
        /// gives false.
        /// </summary>
        private static bool MatchesAnyPattern(string value, params string[] patterns)
        {
            return patterns.Any(pattern => string.Equals(value, pattern, StringComparison.OrdinalIgnoreCase));
        }

        // Switch the visible step and refresh the properties around it.
        private void SelectStep(int index, bool runWorkflow)
        {
            // The range check runs before SetProperty, so an invalid index is never stored. The
            // method also returns early when SetProperty returns false, which it treats as no
            // change, so re-selecting the current step neither refreshes nor saves.
            if (index < 0 || index >= Steps.Count || !SetProperty(ref selectedStepIndex, index, nameof(SelectedStepIndex)))
            {
                return;
            }

            // Update step selection
            foreach (var step in Steps)
            {
                // Each step's stored Index is compared with the new value, not the step's position
                // in the list.
                step.IsSelected = step.Index == selectedStepIndex;
            }

            // Notices are raised before the optional save, and only runWorkflow decides whether
            // the save happens.
            RaiseDerivedProperties();
            if (runWorkflow)
            {
                SaveWorkflow();
            }
        }

        // Refresh the properties that depend on step context.
        private void RaiseDerivedProperties()
        {
            // Any new property that depends on the selected step needs a line here, or bound views
            // will keep showing its old value.
            OnPropertyChanged(nameof(HeaderText));
            OnPropertyChanged(nameof(StepTitle));
            OnPropertyChanged(nameof(StepSummary));
            OnPropertyChanged(nameof(StepFooterText));
            OnPropertyChanged(nameof(PreviousButtonText));
            OnPropertyChanged(nameof(IsLastStep));
            OnPropertyChanged(nameof(IsNextVisible));
            OnPropertyChanged(nameof(IsSurveyInformationSelected));
            OnPropertyChanged(nameof(IsOcrLamsSelected));
            OnPropertyChanged(nameof(IsLocationProjectionSelected));
            OnPropertyChanged(nameof(IsParcelStructureSelected));
            OnPropertyChanged(nameof(IsBoundaryAdjustmentSelected));
            OnPropertyChanged(nameof(IsAdjoiningParcelSelected));
            OnPropertyChanged(nameof(IsTraverseSelected));
            OnPropertyChanged(nameof(IsTitleStepActionsVisible));
            // The Next command's enabled state is re-queried only when it is a RelayCommand.
            if (NextCommand is RelayCommand nextRelay)
            {
                nextRelay.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The calling property's name is the key, and a missing key gives defaultValue.
        /// </summary>
        private string GetPropertyValue(string defaultValue = "", [CallerMemberName] string? propertyName = null)
        {
            return propertyName is not null && caseInsensitiveValues.TryGetValue(propertyName, out var value)
                ? value
                : defaultValue;
        }

        /// <summary>
        /// Both the storage key and the notice name default to the calling member's name. Null is
        /// stored as an empty string, so setting null over a stored "" raises nothing. For example,
        /// a setter named Foo passing null stores "" under "Foo" and notifies "Foo" only when the
        /// stored value differs.
        /// </summary>
        private void SetPropertyValue(string? value, [CallerMemberName] string? propertyName = null, [CallerMemberName] string? noticeName = null)
        {
            if (propertyName is null)
            {
                return;
            }

            var normalized = value ?? string.Empty;
            if (caseInsensitiveValues.TryGetValue(propertyName, out var current) && current == normalized)
            {
                return;
            }

            caseInsensitiveValues[propertyName] = normalized;
            OnPropertyChanged(noticeName);
        }

        /// <summary>
        /// Each mode setter below follows one pattern: an unchanged value returns without notices,
        /// and a new value re-raises every boolean property derived from that mode string.
        /// </summary>
        private void SetOcrSourceMode(string value)
        {
            if (ocrSourceMode == value) return;
            ocrSourceMode = value;
            OnPropertyChanged(nameof(OcrSourceReviewed));
            OnPropertyChanged(nameof(OcrSourceTextFile));
        }

        /// <summary>
        /// Three partition options are read from this one string.
        /// </summary>
        private void SetPartitionMode(string value)
        {
            if (partitionMode == value) return;
            partitionMode = value;
            OnPropertyChanged(nameof(PartitionSimple));
            OnPropertyChanged(nameof(PartitionComplex));
            OnPropertyChanged(nameof(PartitionOffset));
        }

        /// <summary>
        /// The by-area and by-portions options both derive from subdivisionMethod.
        /// </summary>
        private void SetSubdivisionMethod(string value)
        {
            if (subdivisionMethod == value) return;
            subdivisionMethod = value;
            OnPropertyChanged(nameof(SubdivisionByArea));
            OnPropertyChanged(nameof(SubdivisionByPortions));
        }

        /// <summary>
        /// Alphabetic and numeric suffix options both read suffixMode.
        /// </summary>
        private void SetSuffixMode(string value)
        {
            if (suffixMode == value) return;
            suffixMode = value;
            OnPropertyChanged(nameof(SuffixAlphabetic));
            OnPropertyChanged(nameof(SuffixNumeric));
        }

        /// <summary>
        /// The simple and complex lot-info options derive from lotInfoMode.
        /// </summary>
        private void SetLotInfoMode(string value)
        {
            if (lotInfoMode == value) return;
            lotInfoMode = value;
            OnPropertyChanged(nameof(LotInfoSimple));
            OnPropertyChanged(nameof(LotInfoComplex));
        }

        /// <summary>
        /// ReplaceAdjoiningRows calls this before it rebuilds the grid, so the attach options
        /// change before the rows do.
        /// </summary>
        private void SetAdjoiningSource(string value)
        {
            if (adjoiningSource == value) return;
            adjoiningSource = value;
            OnPropertyChanged(nameof(AdjoiningAttachSegment));
            OnPropertyChanged(nameof(AdjoiningAttachCorner));
            OnPropertyChanged(nameof(AdjoiningAttachTable));
        }

        /// <summary>
        /// The upper-case and title-case options derive from adjoiningLabelCase.
        /// </summary>
        private void SetAdjoiningLabelCase(string value)
        {
            if (adjoiningLabelCase == value) return;
            adjoiningLabelCase = value;
            OnPropertyChanged(nameof(AdjoiningCaseUpper));
            OnPropertyChanged(nameof(AdjoiningCaseTitle));
        }
    }
}
