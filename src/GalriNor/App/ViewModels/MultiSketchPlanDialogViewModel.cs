/*
 * Backs a dialog that gathers sketch-plan options as bindable properties and turns them into a
 * MultiSketchPlanDialogResult. The constructor first fills the certification choices from two JSON
 * settings files, then overlays saved values passed in as a string dictionary keyed by
 * string-table entries. Several boolean pairs and one triple act as radio groups: setting one
 * member true clears the others through their setters, and switching between simple and complex
 * rebuilds the block list. TryBuildResult validates the text inputs, writes normalized text back
 * into the properties, and maps each radio group to a string-table value in the result.
 */
using Alignment;
using Localization;
using GalriNor.App.Models.Survey;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GalriNor.App.ViewModels
{
    public sealed class MultiSketchPlanDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Used as the initial offset text and as the value TryBuildResult falls back to when the
        /// entered offset is not a positive number.
        /// </summary>
        private const double DefaultOffsetMultiplier = 1.8;

        /// <summary>
        /// The flags below come in mutually exclusive groups (simple/complex, variable/fixed scale,
        /// three paper sizes, all/single sketch, upper/title); each group starts with its first
        /// member true.
        /// </summary>
        private string _sketchPlanLocation;
        private bool _openFolderAfterProcessing;
        private bool _isSimple = true;
        private bool _isComplex;
        private bool _isScaleVariable = true;
        private bool _isScaleFixed;
        private bool _isPaperLegal = true;
        private bool _isPaperA3;
        private bool _isPaperStandard;
        private bool _isSketchAll = true;
        private bool _isSketchSingle;
        private bool _isUpper = true;
        private bool _isTitle;
        private string _fixedScale = string.Empty;
        private string _offsetMultiplier = DefaultOffsetMultiplier.ToString(CultureInfo.InvariantCulture);
        private string _selectedCertificationStatus = string.Empty;
        /// <summary>
        /// Seeded from today's date independently of _selectedDate; the two only line up once
        /// SelectedDate is changed or TryBuildResult fills a blank date.
        /// </summary>
        private string _datePrepared = DateTime.Today.ToString(CultureInfo.CurrentCulture);
        private DateTimeOffset _selectedDate = DateTimeOffset.Now;
        private string _approvedSurveyNo = string.Empty;
        private string _selectedBlockNo = string.Empty;
        private bool _labelParcelNo = true;
        private bool _labelArea = true;
        private bool _labelClaimant = true;
        private bool _legalDescription;
        private bool _dedication;
        private string _dedicationText = string.Empty;
        private string _horizontalDatum = string.Empty;
        private bool _canEditSurvey = true;
        private bool _use12HourClock;
        private bool _use24HourClock;
        private string _timePrepared = string.Empty;
        private bool _canEditTime = true;
        private bool _shortFileSystemName;
        private bool _longFileSystemName;
        private bool _insertUnFiledNote;
        private bool _am;
        private bool _pm;
        private bool _useWholeNumbers;
        private bool _useFeet;
        private string _lineTableWholeNumbers = string.Empty;
        private bool _includeRadii;
        private bool _includeCorners;
        private bool _includeCurves;
        private string _clientReferenceNo = string.Empty;
        private bool _canEditClientReference = true;
        private string _clientName = string.Empty;
        private bool _createSubFolder;

        /// <summary>
        /// Scalar setup must come before the saved values are applied, because a saved
        /// certification status is only accepted when it matches an entry already loaded into
        /// CertificationStatuses.
        /// </summary>
        public MultiSketchPlanDialogViewModel(
            string pSketchPlanLocation,
            IReadOnlyDictionary<string, string>? existingValues = null)
        {
            _sketchPlanLocation = pSketchPlanLocation;
            InitializeScalarValues();
            ApplyExistingValues(existingValues);
        }

        /// <summary>
        /// Filled once during construction and never empty afterwards, because
        /// InitializeScalarValues adds two fallback entries when the settings files yield nothing.
        /// </summary>
        public ObservableCollection<string> CertificationStatuses { get; } = new();

        /// <summary>
        /// Rebuilt by RefreshBlockChoices on every simple/complex switch, so any extra entries,
        /// such as a saved block number, are lost when the mode changes.
        /// </summary>
        public ObservableCollection<string> BlockNumbers { get; } = new();

        public string FixedScale
        {
            get => _fixedScale;
            set => SetProperty(ref _fixedScale, value);
        }

        public string OffsetMultiplier
        {
            get => _offsetMultiplier;
            set => SetProperty(ref _offsetMultiplier, value);
        }

        public string SelectedCertificationStatus
        {
            get => _selectedCertificationStatus;
            set => SetProperty(ref _selectedCertificationStatus, value);
        }

        public string DatePrepared
        {
            get => _datePrepared;
            set => SetProperty(ref _datePrepared, value);
        }

        public DateTimeOffset SelectedDate
        {
            get => _selectedDate;
            set
            {
                // DatePrepared is only rewritten when the picked date actually changes;
                // DateTime.ToString with a culture uses the general format, so the text also
                // carries the midnight time of day.
                if (SetProperty(ref _selectedDate, value))
                {
                    DatePrepared = _selectedDate.Date.ToString(CultureInfo.CurrentCulture);
                }
            }
        }

        public string ApprovedSurveyNo
        {
            get => _approvedSurveyNo;
            set => SetProperty(ref _approvedSurveyNo, value);
        }

        public string SketchPlanLocation
        {
            get => _sketchPlanLocation;
            set => SetProperty(ref _sketchPlanLocation, value);
        }

        public bool OpenFolderAfterProcessing
        {
            get => _openFolderAfterProcessing;
            set => SetProperty(ref _openFolderAfterProcessing, value);
        }

        public bool LabelParcelNo
        {
            get => _labelParcelNo;
            set => SetProperty(ref _labelParcelNo, value);
        }

        public bool LabelArea
        {
            get => _labelArea;
            set => SetProperty(ref _labelArea, value);
        }

        public bool LabelClaimant
        {
            get => _labelClaimant;
            set => SetProperty(ref _labelClaimant, value);
        }

        public string SelectedBlockNo
        {
            get => _selectedBlockNo;
            set => SetProperty(ref _selectedBlockNo, value);
        }

        public bool IsSimple
        {
            get => _isSimple;
            set
            {
                // Only a change to true is propagated; setting IsSimple to false leaves IsComplex
                // as it is. Assigning IsComplex through its setter also refreshes the blocks and
                // raises IsBlockSelectionEnabled when it was true, and the block list is then
                // refreshed again here.
                if (SetProperty(ref _isSimple, value) && value)
                {
                    IsComplex = false;
                    RefreshBlockChoices();
                }
            }
        }

        public bool IsComplex
        {
            get => _isComplex;
            set
            {
                if (SetProperty(ref _isComplex, value))
                {
                    if (value)
                    {
                        // The field is written directly and the change raised by hand, so the
                        // IsSimple setter does not run and does not call RefreshBlockChoices a
                        // second time.
                        _isSimple = false;
                        OnPropertyChanged(nameof(IsSimple));
                    }

                    RefreshBlockChoices();
                    // IsBlockSelectionEnabled has no backing field, so its change has to be raised
                    // here whenever IsComplex changes.
                    OnPropertyChanged(nameof(IsBlockSelectionEnabled));
                }
            }
        }

        public bool IsScaleVariable
        {
            get => _isScaleVariable;
            set
            {
                if (SetProperty(ref _isScaleVariable, value) && value)
                {
                    // Clearing IsScaleFixed through its setter also raises IsFixedScaleEnabled, so
                    // the notification that follows repeats it.
                    IsScaleFixed = false;
                    OnPropertyChanged(nameof(IsFixedScaleEnabled));
                }
            }
        }

        public bool IsScaleFixed
        {
            get => _isScaleFixed;
            set
            {
                if (SetProperty(ref _isScaleFixed, value))
                {
                    if (value)
                    {
                        // Same pattern as IsComplex: the field is set directly so the
                        // IsScaleVariable setter does not run again.
                        _isScaleVariable = false;
                        OnPropertyChanged(nameof(IsScaleVariable));
                    }

                    OnPropertyChanged(nameof(IsFixedScaleEnabled));
                }
            }
        }

        /// <summary>
        /// Computed from IsScaleFixed; both scale setters raise its change, since nothing else
        /// would.
        /// </summary>
        public bool IsFixedScaleEnabled => IsScaleFixed;

        public bool IsPaperLegal
        {
            get => _isPaperLegal;
            set
            {
                if (SetProperty(ref _isPaperLegal, value) && value)
                {
                    // Clearing the other two sizes runs their setters with false, which does not
                    // cascade further because they only act on true.
                    IsPaperA3 = false;
                    IsPaperStandard = false;
                }
            }
        }

        public bool IsPaperA3
        {
            get => _isPaperA3;
            set
            {
                if (SetProperty(ref _isPaperA3, value) && value)
                {
                    IsPaperLegal = false;
                    IsPaperStandard = false;
                }
            }
        }

        public bool IsPaperStandard
        {
            get => _isPaperStandard;
            set
            {
                if (SetProperty(ref _isPaperStandard, value) && value)
                {
                    IsPaperLegal = false;
                    IsPaperA3 = false;
                }
            }
        }

        public bool IsSketchAll
        {
            get => _isSketchAll;
            set
            {
                if (SetProperty(ref _isSketchAll, value) && value)
                {
                    IsSketchSingle = false;
                }
            }
        }

        public bool IsSketchSingle
        {
            get => _isSketchSingle;
            set
            {
                if (SetProperty(ref _isSketchSingle, value) && value)
                {
                    IsSketchAll = false;
                }
            }
        }

        public bool IsUpper
        {
            get => _isUpper;
            set
            {
                if (SetProperty(ref _isUpper, value) && value)
                {
                    IsTitle = false;
                }
            }
        }

        public bool IsTitle
        {
            get => _isTitle;
            set
            {
                if (SetProperty(ref _isTitle, value) && value)
                {
                    IsUpper = false;
                }
            }
        }

        /// <summary>
        /// Survey, time, line-table and client inputs of the hosted panel (MultiSketchPlanPanel).
        /// They hold what the user enters; TryBuildResult does not read them.
        /// </summary>
        public ObservableCollection<string> HorizontalDatumOptions { get; } = new(TiePoints.PhilippineGridConverter.SupportedDatums);

        public bool LegalDescription
        {
            get => _legalDescription;
            set => SetProperty(ref _legalDescription, value);
        }

        public bool Dedication
        {
            get => _dedication;
            set => SetProperty(ref _dedication, value);
        }

        public string DedicationText
        {
            get => _dedicationText;
            set => SetProperty(ref _dedicationText, value);
        }

        public string HorizontalDatum
        {
            get => _horizontalDatum;
            set => SetProperty(ref _horizontalDatum, value);
        }

        public bool CanEditSurvey
        {
            get => _canEditSurvey;
            set => SetProperty(ref _canEditSurvey, value);
        }

        public bool Use12HourClock
        {
            get => _use12HourClock;
            set => SetProperty(ref _use12HourClock, value);
        }

        public bool Use24HourClock
        {
            get => _use24HourClock;
            set => SetProperty(ref _use24HourClock, value);
        }

        public string TimePrepared
        {
            get => _timePrepared;
            set => SetProperty(ref _timePrepared, value);
        }

        public bool CanEditTime
        {
            get => _canEditTime;
            set => SetProperty(ref _canEditTime, value);
        }

        public bool ShortFileSystemName
        {
            get => _shortFileSystemName;
            set => SetProperty(ref _shortFileSystemName, value);
        }

        public bool LongFileSystemName
        {
            get => _longFileSystemName;
            set => SetProperty(ref _longFileSystemName, value);
        }

        public bool InsertUnFiledNote
        {
            get => _insertUnFiledNote;
            set => SetProperty(ref _insertUnFiledNote, value);
        }

        public bool AM
        {
            get => _am;
            set => SetProperty(ref _am, value);
        }

        public bool PM
        {
            get => _pm;
            set => SetProperty(ref _pm, value);
        }

        public bool UseWholeNumbers
        {
            get => _useWholeNumbers;
            set => SetProperty(ref _useWholeNumbers, value);
        }

        public bool UseFeet
        {
            get => _useFeet;
            set => SetProperty(ref _useFeet, value);
        }

        public string LineTableWholeNumbers
        {
            get => _lineTableWholeNumbers;
            set => SetProperty(ref _lineTableWholeNumbers, value);
        }

        public bool IncludeRadii
        {
            get => _includeRadii;
            set => SetProperty(ref _includeRadii, value);
        }

        public bool IncludeCorners
        {
            get => _includeCorners;
            set => SetProperty(ref _includeCorners, value);
        }

        public bool IncludeCurves
        {
            get => _includeCurves;
            set => SetProperty(ref _includeCurves, value);
        }

        public string ClientReferenceNo
        {
            get => _clientReferenceNo;
            set => SetProperty(ref _clientReferenceNo, value);
        }

        public bool CanEditClientReference
        {
            get => _canEditClientReference;
            set => SetProperty(ref _canEditClientReference, value);
        }

        public string ClientName
        {
            get => _clientName;
            set => SetProperty(ref _clientName, value);
        }

        public bool CreateSubFolder
        {
            get => _createSubFolder;
            set => SetProperty(ref _createSubFolder, value);
        }

        /// <summary>
        /// Computed from IsComplex and raised from the IsComplex setter.
        /// </summary>
        public bool IsBlockSelectionEnabled => IsComplex;

        /// <summary>
        /// Checks run in a fixed order (location, fixed scale, offset, certification) and the first
        /// failure returns a localized message with pResult null. Normalized scale and offset text
        /// is written back before later checks, so a failed call can still change those fields.
        /// </summary>
        public bool TryBuildResult(out MultiSketchPlanDialogResult? pResult, out string pErrorMessage)
        {
            pResult = null;
            pErrorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(SketchPlanLocation))
            {
                pErrorMessage = StringTable.ElP();
                return false;
            }

            if (IsScaleFixed)
            {
                // The fixed scale is only checked when the fixed mode is chosen; for example "
                // 0500 " parses to 500 and is stored back as "500", while "0", "-5" or "1.5" fail.
                if (!int.TryParse(FixedScale.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fixedScaleValue) || fixedScaleValue <= 0)
                {
                    pErrorMessage = StringTable.Elp();
                    return false;
                }

                FixedScale = fixedScaleValue.ToString(CultureInfo.InvariantCulture);
            }

            // An offset that is blank, unparseable or not positive is replaced silently by the
            // default instead of producing an error. For example "2,5" fails the invariant parse
            // (Float does not allow group separators) but succeeds as 2.5 under a comma-decimal
            // culture and is stored back as "2.5".
            if (!TryParsePositiveNumber(OffsetMultiplier.Trim(), out double offsetMultiplier))
            {
                offsetMultiplier = DefaultOffsetMultiplier;
            }

            OffsetMultiplier = offsetMultiplier.ToString(CultureInfo.InvariantCulture);

            if (string.IsNullOrWhiteSpace(SelectedCertificationStatus))
            {
                pErrorMessage = StringTable.ElQ();
                return false;
            }

            // A blank prepared date is rebuilt from the picker, using the same format as the
            // SelectedDate setter.
            if (string.IsNullOrWhiteSpace(DatePrepared))
            {
                DatePrepared = SelectedDate.Date.ToString(CultureInfo.CurrentCulture);
            }

            // Each radio group becomes one string-table value. Paper size checks A3 first, then
            // standard, and otherwise uses the legal value. The block number is sent only in
            // complex mode and only when it differs, ignoring case, from the placeholder entry
            // that RefreshBlockChoices adds.
            pResult = new MultiSketchPlanDialogResult(
                IsComplex ? StringTable.WI() : StringTable.Wg(),
                IsScaleFixed ? StringTable.Wm() : StringTable.Wl(),
                IsScaleFixed ? FixedScale.Trim() : string.Empty,
                IsPaperA3 ? StringTable.WR() : IsPaperStandard ? StringTable.CIe() : StringTable.aHH(),
                IsSketchSingle ? StringTable.CHv() : StringTable.Wt(),
                IsTitle ? StringTable.Wx() : StringTable.Ww(),
                OffsetMultiplier.Trim(),
                SelectedCertificationStatus.Trim(),
                DatePrepared.Trim(),
                ApprovedSurveyNo.Trim(),
                SketchPlanLocation.Trim(),
                OpenFolderAfterProcessing,
                IsComplex && !string.Equals(SelectedBlockNo, StringTable.Wt(), StringComparison.OrdinalIgnoreCase)
                    ? SelectedBlockNo.Trim()
                    : string.Empty,
                LabelParcelNo,
                LabelArea,
                LabelClaimant);

            return true;
        }

        /// <summary>
        /// In complex mode the list is reset to the single placeholder entry that TryBuildResult
        /// treats as "no specific block", and that entry is selected. In simple mode the list is
        /// left empty and the selection blank.
        /// </summary>
        private void RefreshBlockChoices()
        {
            BlockNumbers.Clear();

            if (!IsComplex)
            {
                SelectedBlockNo = string.Empty;
                return;
            }

            BlockNumbers.Add(StringTable.Wt());
            SelectedBlockNo = StringTable.Wt();
        }

        private void InitializeScalarValues()
        {
            // Statuses from the two files are concatenated and deduplicated ignoring case;
            // Distinct keeps the first spelling and order seen, so entries from the first file
            // come first.
            StringComparer pComparer = StringComparer.OrdinalIgnoreCase;
            foreach (string statusOption in GetCertificationStatuses(StringTable.CzL())
                         .Concat(GetCertificationStatuses(StringTable.Czl()))
                         .Distinct(pComparer))
            {
                CertificationStatuses.Add(statusOption);
            }

            if (CertificationStatuses.Count == 0)
            {
                CertificationStatuses.Add(StringTable.BWc());
                CertificationStatuses.Add(StringTable.BWC());
            }

            // The first status becomes the default selection; saved values may replace it later.
            SelectedCertificationStatus = CertificationStatuses[0];
        }

        /// <summary>
        /// Most groups fall back to their default member when the key is missing or unmatched, but
        /// paper size is only touched when its key is present. Order matters: the complex flag is
        /// set before the block number, because setting IsComplex clears BlockNumbers through
        /// RefreshBlockChoices and the block is only applied in complex mode.
        /// </summary>
        private void ApplyExistingValues(IReadOnlyDictionary<string, string>? pExistingValues)
        {
            // A null or empty dictionary leaves every constructor default untouched.
            if (pExistingValues is null || pExistingValues.Count == 0)
            {
                return;
            }

            if (pExistingValues.TryGetValue(StringTable.apP(), out string? complexValue) &&
                complexValue.Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase))
            {
                IsComplex = true;
            }
            else
            {
                // When the value is already true, these setters see no change and do nothing, so
                // the defaults cost no refresh.
                IsSimple = true;
            }

            if (pExistingValues.TryGetValue(StringTable.Chq(), out string? scaleMode) &&
                scaleMode.Equals(StringTable.Wm(), StringComparison.OrdinalIgnoreCase))
            {
                IsScaleFixed = true;
            }
            else
            {
                IsScaleVariable = true;
            }

            if (pExistingValues.TryGetValue(StringTable.Wo(), out string? fixedScale))
            {
                // Stored as given without trimming or validation; TryBuildResult checks it only if
                // fixed scale is chosen.
                FixedScale = fixedScale;
            }

            if (pExistingValues.TryGetValue(StringTable.ChR(), out string? paperSize))
            {
                if (paperSize.Equals(StringTable.WR(), StringComparison.OrdinalIgnoreCase))
                {
                    IsPaperA3 = true;
                }
                else if (paperSize.Equals(StringTable.CIe(), StringComparison.OrdinalIgnoreCase) ||
                         paperSize.Equals(StringTable.WS(), StringComparison.OrdinalIgnoreCase))
                {
                    IsPaperStandard = true;
                }
                else
                {
                    IsPaperLegal = true;
                }
            }

            if (pExistingValues.TryGetValue(StringTable.Chr(), out string? sketchType) &&
                sketchType.Equals(StringTable.CHv(), StringComparison.OrdinalIgnoreCase))
            {
                IsSketchSingle = true;
            }
            else
            {
                IsSketchAll = true;
            }

            if (pExistingValues.TryGetValue(StringTable.ChT(), out string? titlePosition) &&
                titlePosition.StartsWith(StringTable.Wx(), StringComparison.OrdinalIgnoreCase))
            {
                IsTitle = true;
            }
            else
            {
                IsUpper = true;
            }

            if (pExistingValues.TryGetValue(StringTable.WZ(), out string? offsetMultiplier) &&
                !string.IsNullOrWhiteSpace(offsetMultiplier))
            {
                OffsetMultiplier = offsetMultiplier.Trim();
            }

            if (pExistingValues.TryGetValue(StringTable.BXp(), out string? certificationStatus) &&
                !string.IsNullOrWhiteSpace(certificationStatus))
            {
                // A saved status not among the loaded options is ignored and the default first
                // entry stays selected.
                string? matchValue = CertificationStatuses.FirstOrDefault(pItem => pItem.Equals(certificationStatus, StringComparison.OrdinalIgnoreCase));
                if (matchValue is not null)
                {
                    SelectedCertificationStatus = matchValue;
                }
            }

            if (pExistingValues.TryGetValue(StringTable.BdX(), out string? datePrepared) &&
                !string.IsNullOrWhiteSpace(datePrepared))
            {
                DatePrepared = datePrepared.Trim();
            }

            if (pExistingValues.TryGetValue(StringTable.wE(), out string? approvedSurveyNo))
            {
                ApprovedSurveyNo = approvedSurveyNo;
            }

            if (pExistingValues.TryGetValue(StringTable.wG(), out string? location) &&
                !string.IsNullOrWhiteSpace(location))
            {
                SketchPlanLocation = location.Trim();
            }

            if (pExistingValues.TryGetValue(StringTable.wH(), out string? openFolder))
            {
                // Unlike the label toggles, a present but unrecognized or blank value turns this
                // off rather than keeping a default.
                OpenFolderAfterProcessing = openFolder.Equals(StringTable.bLI(), StringComparison.OrdinalIgnoreCase) ||
                                            openFolder.Equals(StringTable.JL(), StringComparison.OrdinalIgnoreCase) ||
                                            openFolder.Equals(StringTable.buD(), StringComparison.OrdinalIgnoreCase);
            }

            if (pExistingValues.TryGetValue(StringTable.wA(), out string? labelParcelNo))
            {
                // A missing key leaves the label on; a blank or unrecognized value also keeps it
                // on through ParseToggle's default.
                LabelParcelNo = ParseToggle(labelParcelNo, pDefaultValue: true);
            }

            if (pExistingValues.TryGetValue(StringTable.wa(), out string? labelArea))
            {
                LabelArea = ParseToggle(labelArea, pDefaultValue: true);
            }

            if (pExistingValues.TryGetValue(StringTable.wB(), out string? labelClaimant))
            {
                LabelClaimant = ParseToggle(labelClaimant, pDefaultValue: true);
            }

            // A saved block that is not in the list is appended next to the placeholder so it can
            // be shown as the selection.
            if (IsComplex &&
                pExistingValues.TryGetValue(StringTable.Chs(), out string? blockNo) &&
                !string.IsNullOrWhiteSpace(blockNo))
            {
                string trimmedBlockNo = blockNo.Trim();
                if (!BlockNumbers.Contains(trimmedBlockNo, StringComparer.OrdinalIgnoreCase))
                {
                    BlockNumbers.Add(trimmedBlockNo);
                }

                SelectedBlockNo = trimmedBlockNo;
            }
        }

        /// <summary>
        /// Lazy iterator: the files are read only when the caller enumerates. C# does not allow
        /// yield return inside a try with a catch, so locating and parsing are wrapped separately
        /// and any failure there simply ends the sequence with no items.
        /// </summary>
        private static IEnumerable<string> GetCertificationStatuses(string pSettingsFilePath)
        {
            string resolvedPath;
            try
            {
                resolvedPath = SupportFileLocator.Shared.ResolveWithFallback(pSettingsFilePath, true);
            }
            catch
            {
                yield break;
            }

            JsonDocument document;
            try
            {
                string jsonText = File.ReadAllText(resolvedPath);
                JsonDocumentOptions documentOptions = new JsonDocumentOptions();
                document = JsonDocument.Parse(jsonText, documentOptions);
            }
            catch
            {
                yield break;
            }

            // The document is disposed when enumeration finishes or the enumerator is disposed
            // early, for example by Distinct or Concat stopping.
            using (document)
            {
                // A missing or non-array status property yields nothing, which in turn lets the
                // caller's fallback list apply.
                if (!document.RootElement.TryGetProperty(StringTable.CyS(), out JsonElement statusArrayElement) ||
                    statusArrayElement.ValueKind != JsonValueKind.Array)
                {
                    yield break;
                }

                foreach (JsonElement item in statusArrayElement.EnumerateArray())
                {
                    if (!item.TryGetProperty(StringTable.CzM(), out JsonElement statusElement))
                    {
                        continue;
                    }

                    // Items lacking the status property are skipped; a JSON null or
                    // whitespace-only status trims to empty and is skipped too.
                    string status = statusElement.GetString()?.Trim() ?? string.Empty;
                    if (status.Length > 0)
                    {
                        yield return status;
                    }
                }
            }
        }

        private static bool TryParsePositiveNumber(string pValue, out double pResult)
        {
            pResult = 0d;
            // Invariant culture is tried first, then the current culture, and each parse must also
            // be greater than zero. For example "-3" fails both and returns false. pResult may
            // then hold a non-positive parse, which callers replace with their default.
            return double.TryParse(pValue, NumberStyles.Float, CultureInfo.InvariantCulture, out pResult) && pResult > 0d ||
                   double.TryParse(pValue, NumberStyles.Float, CultureInfo.CurrentCulture, out pResult) && pResult > 0d;
        }

        /// <summary>
        /// A blank value or one matching none of the three true tokens or three false tokens,
        /// compared ignoring case after trimming, returns pDefaultValue.
        /// </summary>
        private static bool ParseToggle(string pValue, bool pDefaultValue)
        {
            if (string.IsNullOrWhiteSpace(pValue))
            {
                return pDefaultValue;
            }

            string trimmedValue = pValue.Trim();
            if (trimmedValue.Equals(StringTable.bLI(), StringComparison.OrdinalIgnoreCase) ||
                trimmedValue.Equals(StringTable.JL(), StringComparison.OrdinalIgnoreCase) ||
                trimmedValue.Equals(StringTable.buD(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (trimmedValue.Equals(StringTable.bLg(), StringComparison.OrdinalIgnoreCase) ||
                trimmedValue.Equals(StringTable.n(), StringComparison.OrdinalIgnoreCase) ||
                trimmedValue.Equals(StringTable.GetString16681(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return pDefaultValue;
        }
    }
}
