/*
 * Backs a parcel-number labelling dialog that edits one set of label options in two modes, simple
 * and complex, and returns them as a string dictionary. The constructor loads a key/value
 * dictionary through ApplyInitialValues, copies the shared numbering and area fields into the
 * complex-mode mirror, and then builds the commands. Switching modes copies values from the mode
 * being left into the one being entered. Every closing path raises RequestClose: cancel passes
 * null, and the others pass an action plus CreateOutputValues. The keys CreateOutputValues writes
 * overlap the keys ApplyInitialValues reads, so most settings round-trip through the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels
{
    /// <summary>
    /// Keeps two parallel copies of the numbering and area fields, one per mode. The complex copy
    /// is brought into step only at load time and on mode switches, not on every edit, so editing
    /// one copy leaves the other unchanged until the next switch.
    /// </summary>
    public sealed class LabelParcelNoDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// ApplyInitialValues overwrites almost every field below, using the same string-table
        /// calls as fallbacks, so these initializers mostly decide whether the first assignment at
        /// load counts as a change for SetProperty. Only statusText and useAndroidSharedLayout keep
        /// their initializer values after construction.
        /// </summary>
        private bool concatenateSurvey;
        private string parcelNumber = global::Localization.StringTable.JL();
        private string surveyNumber = string.Empty;
        private string prefix = global::Localization.StringTable.bta();
        private bool isSimpleSelected = true;
        private bool fromDefinition;
        private bool motherLot;
        private bool resultantLot = true;
        private bool consoBdry;
        private bool blockLot;
        private bool roadLot;
        private bool alley;
        private bool upperCase;
        private bool showArea;
        private bool useAreaPrefix = true;
        private string areaPrefix = global::Localization.StringTable.dha();
        private bool useAreaSuffix = true;
        private string areaSuffix = global::Localization.StringTable.CachedText12342();
        private string angle = global::Localization.StringTable.n();
        private bool autoLotLabel;
        private bool flipText;
        private string alphabeticSuffix = global::Localization.StringTable.BBs();
        private string numericSuffix = global::Localization.StringTable.JL();
        private string increment = global::Localization.StringTable.JL();
        private string parcelNumberComplex = global::Localization.StringTable.JL();
        private string prefixComplex = global::Localization.StringTable.bta();
        private bool usePrefixComplex = true;
        private string alphabeticSuffixComplex = global::Localization.StringTable.BBs();
        private string numericSuffixComplex = global::Localization.StringTable.JL();
        private string incrementComplex = global::Localization.StringTable.JL();
        private bool useAreaPrefixComplex = true;
        private bool doubleRowComplex;
        private bool alternateComplex;
        private bool perpendicularComplex = true;
        private string textHeightComplex = global::Localization.StringTable.aZS();
        private bool overrideTextHeightComplex;
        private bool useAndroidSharedLayout;
        private string statusText = string.Empty;
        private string areaSuffixComplex = global::Localization.StringTable.CachedText12342();
        private string areaPrefixComplex = global::Localization.StringTable.dha();
        private bool useAreaSuffixComplex = true;
        private bool continuesComplex = true;
        private bool alphabeticSuffixSelected;
        private bool numericSuffixSelected;
        private bool alphabeticSuffixComplexSelected;
        private bool numericSuffixComplexSelected;
        private bool showAreaComplex;
        /// <summary>
        /// Each command is created once in the constructor and exposed through a get-only property,
        /// so bindings always see the same instance.
        /// </summary>
        private readonly ICommand showSimpleCommand;
        private readonly ICommand showComplexCommand;
        private readonly ICommand okCommand;
        private readonly ICommand cancelCommand;
        private readonly ICommand getTextCommand;
        private readonly ICommand alignTextCommand;

        /// <summary>
        /// Values are loaded before the commands are built. initialValues must not be null, because
        /// ApplyInitialValues calls ContainsKey and TryGetValue on it directly and would throw.
        /// </summary>
        public LabelParcelNoDialogViewModel(IReadOnlyDictionary<string, string> initialValues)
        {
            ApplyInitialValues(initialValues);
            showSimpleCommand = new RelayCommand(delegate { SelectSimple(); });
            showComplexCommand = new RelayCommand(delegate { SelectComplex(); });
            okCommand = new RelayCommand(delegate { Approve(); });
            // Cancel raises RequestClose with null rather than a result object, and the
            // null-forgiving operator silences the non-nullable parameter type, so handlers must
            // check for null to detect a cancel.
            cancelCommand = new RelayCommand(delegate { RequestClose?.Invoke(null!); });
            getTextCommand = new RelayCommand(delegate { RequestText(); });
            alignTextCommand = new RelayCommand(delegate { ApproveWithSurveyNumber(); });
        }

        /// <summary>
        /// The ?. invocations mean that, with no handler attached, the close commands do nothing at
        /// all and the dialog stays open.
        /// </summary>
        public event Action<LabelParcelNoDialogResult>? RequestClose;

        public ICommand ShowSimpleCommand => showSimpleCommand;

        public ICommand ShowComplexCommand => showComplexCommand;

        public ICommand OkCommand => okCommand;

        public ICommand CancelCommand => cancelCommand;

        public ICommand GetTextCommand => getTextCommand;

        public ICommand AlignTextCommand => alignTextCommand;

        /// <summary>
        /// Raises no change notification, so bindings do not refresh when it changes. Nothing in
        /// this class assigns it, so it stays false and AlignTextCommand only reports a status
        /// until a caller sets it.
        /// </summary>
        public bool UseAndroidSharedLayout { get => useAndroidSharedLayout; set => useAndroidSharedLayout = value; }

        /// <summary>
        /// IsComplexSelected is derived from this flag, so its notification is raised here too, and
        /// only when SetProperty reports a real change. Setting this property directly switches the
        /// mode without copying values between the two copies; only SelectSimple and SelectComplex
        /// synchronize.
        /// </summary>
        public bool IsSimpleSelected
        {
            get => isSimpleSelected;
            set
            {
                if (SetProperty(ref isSimpleSelected, value))
                    base.OnPropertyChanged(nameof(IsComplexSelected));
            }
        }

        public bool IsComplexSelected => !IsSimpleSelected;
        public string ParcelNumber { get => parcelNumber; set => SetProperty(ref parcelNumber, value); }
        public string SurveyNumber { get => surveyNumber; set => SetProperty(ref surveyNumber, value); }
        public string Prefix { get => prefix; set => SetProperty(ref prefix, value); }
        public bool ConcatenateSurvey { get => concatenateSurvey; set => SetProperty(ref concatenateSurvey, value); }
        public bool FromDefinition { get => fromDefinition; set => SetProperty(ref fromDefinition, value); }
        public bool MotherLot { get => motherLot; set => SetProperty(ref motherLot, value); }
        public bool ResultantLot { get => resultantLot; set => SetProperty(ref resultantLot, value); }
        public bool ConsoBdry { get => consoBdry; set => SetProperty(ref consoBdry, value); }
        public bool BlockLot { get => blockLot; set => SetProperty(ref blockLot, value); }
        public bool RoadLot { get => roadLot; set => SetProperty(ref roadLot, value); }
        public bool Alley { get => alley; set => SetProperty(ref alley, value); }
        public bool UpperCase { get => upperCase; set => SetProperty(ref upperCase, value); }

        /// <summary>
        /// Both enabled flags depend on ShowArea, so both are re-announced. For example, with
        /// ShowArea false, IsAreaPrefixEnabled and IsAreaSuffixEnabled are false whatever
        /// UseAreaPrefix and UseAreaSuffix hold.
        /// </summary>
        public bool ShowArea
        {
            get => showArea;
            set
            {
                if (SetProperty(ref showArea, value))
                {
                    base.OnPropertyChanged(nameof(IsAreaPrefixEnabled));
                    base.OnPropertyChanged(nameof(IsAreaSuffixEnabled));
                }
            }
        }

        /// <summary>
        /// Only the prefix enabled flag depends on this value, so only that one is re-announced.
        /// </summary>
        public bool UseAreaPrefix
        {
            get => useAreaPrefix;
            set
            {
                if (SetProperty(ref useAreaPrefix, value))
                    base.OnPropertyChanged(nameof(IsAreaPrefixEnabled));
            }
        }

        public string AreaPrefix { get => areaPrefix; set => SetProperty(ref areaPrefix, value); }

        public bool UseAreaSuffix
        {
            get => useAreaSuffix;
            set
            {
                if (SetProperty(ref useAreaSuffix, value))
                    base.OnPropertyChanged(nameof(IsAreaSuffixEnabled));
            }
        }

        public string AreaSuffix { get => areaSuffix; set => SetProperty(ref areaSuffix, value); }
        public bool IsAreaPrefixEnabled => ShowArea && UseAreaPrefix;
        public bool IsAreaSuffixEnabled => ShowArea && UseAreaSuffix;
        public bool AutoLotLabel { get => autoLotLabel; set => SetProperty(ref autoLotLabel, value); }
        public bool FlipText { get => flipText; set => SetProperty(ref flipText, value); }
        public string Angle { get => angle; set => SetProperty(ref angle, value); }

        /// <summary>
        /// Turning this on clears the numeric flag. That nested set to false changes a value but
        /// does not recurse further, because the &amp;&amp; value guard stops it. Turning it off
        /// leaves the other flag alone, so both may be false, but never both true through these
        /// setters.
        /// </summary>
        public bool AlphabeticSuffixSelected
        {
            get => alphabeticSuffixSelected;
            set
            {
                if (SetProperty(ref alphabeticSuffixSelected, value) && value)
                    NumericSuffixSelected = false;
            }
        }

        public bool NumericSuffixSelected
        {
            get => numericSuffixSelected;
            set
            {
                if (SetProperty(ref numericSuffixSelected, value) && value)
                    AlphabeticSuffixSelected = false;
            }
        }

        public string AlphabeticSuffix { get => alphabeticSuffix; set => SetProperty(ref alphabeticSuffix, value); }
        public string NumericSuffix { get => numericSuffix; set => SetProperty(ref numericSuffix, value); }
        public string Increment { get => increment; set => SetProperty(ref increment, value); }
        public string ParcelNumberComplex { get => parcelNumberComplex; set => SetProperty(ref parcelNumberComplex, value); }
        public string PrefixComplex { get => prefixComplex; set => SetProperty(ref prefixComplex, value); }
        public bool UsePrefixComplex { get => usePrefixComplex; set => SetProperty(ref usePrefixComplex, value); }

        /// <summary>
        /// Same exclusion as the simple-mode pair: setting either complex suffix flag to true
        /// clears the other one.
        /// </summary>
        public bool AlphabeticSuffixComplexSelected
        {
            get => alphabeticSuffixComplexSelected;
            set
            {
                if (SetProperty(ref alphabeticSuffixComplexSelected, value) && value)
                    NumericSuffixComplexSelected = false;
            }
        }

        public bool NumericSuffixComplexSelected
        {
            get => numericSuffixComplexSelected;
            set
            {
                if (SetProperty(ref numericSuffixComplexSelected, value) && value)
                    AlphabeticSuffixComplexSelected = false;
            }
        }

        public string AlphabeticSuffixComplex { get => alphabeticSuffixComplex; set => SetProperty(ref alphabeticSuffixComplex, value); }
        public string NumericSuffixComplex { get => numericSuffixComplex; set => SetProperty(ref numericSuffixComplex, value); }
        public string IncrementComplex { get => incrementComplex; set => SetProperty(ref incrementComplex, value); }

        /// <summary>
        /// The dependent notification names come from the string table rather than nameof, so the
        /// compiler will not catch a mismatch if a property is renamed.
        /// </summary>
        public bool ShowAreaComplex
        {
            get => showAreaComplex;
            set
            {
                if (SetProperty(ref showAreaComplex, value))
                {
                    base.OnPropertyChanged(global::Localization.StringTable.amW());
                    base.OnPropertyChanged(global::Localization.StringTable.amY());
                }
            }
        }

        public bool UseAreaPrefixComplex
        {
            get => useAreaPrefixComplex;
            set
            {
                if (SetProperty(ref useAreaPrefixComplex, value))
                    base.OnPropertyChanged(global::Localization.StringTable.amW());
            }
        }

        public string AreaPrefixComplex { get => areaPrefixComplex; set => SetProperty(ref areaPrefixComplex, value); }

        public bool UseAreaSuffixComplex
        {
            get => useAreaSuffixComplex;
            set
            {
                if (SetProperty(ref useAreaSuffixComplex, value))
                    base.OnPropertyChanged(global::Localization.StringTable.amY());
            }
        }

        public string AreaSuffixComplex { get => areaSuffixComplex; set => SetProperty(ref areaSuffixComplex, value); }
        public bool IsAreaPrefixComplexEnabled => ShowAreaComplex && UseAreaPrefixComplex;
        public bool IsAreaSuffixComplexEnabled => ShowAreaComplex && UseAreaSuffixComplex;

        /// <summary>
        /// When double rows are switched on and neither Continues nor Alternate is set, Continues
        /// is forced on so one layout is always chosen. For example, with double row false,
        /// continues false and alternate false, setting true leaves ContinuesComplex true.
        /// Switching double rows off leaves both flags unchanged.
        /// </summary>
        public bool DoubleRowComplex
        {
            get => doubleRowComplex;
            set
            {
                if (SetProperty(ref doubleRowComplex, value))
                {
                    if (doubleRowComplex && !ContinuesComplex && !AlternateComplex)
                        ContinuesComplex = true;
                    base.OnPropertyChanged(global::Localization.StringTable.aNC());
                }
            }
        }

        /// <summary>
        /// These two flags are not kept mutually exclusive by their setters. CreateOutputValues
        /// writes only ContinuesComplex, as one of two string-table values, so AlternateComplex
        /// reaches the output only through that choice.
        /// </summary>
        public bool ContinuesComplex { get => continuesComplex; set => SetProperty(ref continuesComplex, value); }
        public bool AlternateComplex { get => alternateComplex; set => SetProperty(ref alternateComplex, value); }
        public bool IsDoubleRowModeEnabled => DoubleRowComplex;

        /// <summary>
        /// TextHeightComplex is validated in Approve only while this flag is on and complex mode is
        /// selected.
        /// </summary>
        public bool OverrideTextHeightComplex
        {
            get => overrideTextHeightComplex;
            set
            {
                if (SetProperty(ref overrideTextHeightComplex, value))
                    base.OnPropertyChanged(global::Localization.StringTable.aNf());
            }
        }

        public bool IsTextHeightComplexEnabled => OverrideTextHeightComplex;
        public string TextHeightComplex { get => textHeightComplex; set => SetProperty(ref textHeightComplex, value); }
        public bool PerpendicularComplex { get => perpendicularComplex; set => SetProperty(ref perpendicularComplex, value); }
        public string StatusText { get => statusText; set => SetProperty(ref statusText, value); }

        /// <summary>
        /// Each Clear method sets only its own flag to false. Because the exclusion acts only on
        /// true, the sibling flag is untouched and both may end up cleared.
        /// </summary>
        public void ClearAlphabeticSuffix()
        {
            AlphabeticSuffixSelected = false;
        }

        public void ClearNumericSuffix()
        {
            NumericSuffixSelected = false;
        }

        public void ClearAlphabeticSuffixComplex()
        {
            AlphabeticSuffixComplexSelected = false;
        }

        public void ClearNumericSuffixComplex()
        {
            NumericSuffixComplexSelected = false;
        }

        /// <summary>
        /// Copies from the complex copy only when actually leaving complex mode, so pressing Simple
        /// while already in simple mode does not overwrite simple values. The copy happens before
        /// the flag flips.
        /// </summary>
        private void SelectSimple()
        {
            if (!IsSimpleSelected)
                SynchronizeSimpleFromComplex();
            IsSimpleSelected = true;
        }

        private void SelectComplex()
        {
            if (IsSimpleSelected)
                SynchronizeComplexFromSimple();
            IsSimpleSelected = false;
        }

        /// <summary>
        /// The selected flags are copied alphabetic first, then numeric. Because the exclusive
        /// setters clear only on true, the result mirrors the source. For example, a source of
        /// alpha false and numeric true first sets alpha false, then numeric true, which clears
        /// alpha again.
        /// </summary>
        private void SynchronizeComplexFromSimple()
        {
            ParcelNumberComplex = ParcelNumber;
            PrefixComplex = Prefix;
            AlphabeticSuffixComplexSelected = AlphabeticSuffixSelected;
            NumericSuffixComplexSelected = NumericSuffixSelected;
            AlphabeticSuffixComplex = AlphabeticSuffix;
            NumericSuffixComplex = NumericSuffix;
            IncrementComplex = Increment;
            ShowAreaComplex = ShowArea;
            UseAreaPrefixComplex = UseAreaPrefix;
            UseAreaSuffixComplex = UseAreaSuffix;
            AreaPrefixComplex = AreaPrefix;
            AreaSuffixComplex = AreaSuffix;
        }

        /// <summary>
        /// Copies back only the number, prefix, suffix and increment fields. The simple-mode area
        /// flags and texts keep whatever values they had before complex mode was entered.
        /// </summary>
        private void SynchronizeSimpleFromComplex()
        {
            ParcelNumber = ParcelNumberComplex;
            Prefix = PrefixComplex;
            AlphabeticSuffixSelected = AlphabeticSuffixComplexSelected;
            NumericSuffixSelected = NumericSuffixComplexSelected;
            AlphabeticSuffix = AlphabeticSuffixComplex;
            NumericSuffix = NumericSuffixComplex;
            Increment = IncrementComplex;
        }

        /// <summary>
        /// Angle must parse as a double in invariant culture with NumberStyles.Float, which allows
        /// signs, a decimal point and an exponent but no thousands separators. For example, " 45.5
        /// " passes after Trim, while "45,5" fails and only sets StatusText. The parsed number is
        /// discarded, and the untrimmed Angle text goes into the output.
        /// </summary>
        private void Approve()
        {
            if (IsSimpleSelected && !double.TryParse(Angle.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                StatusText = global::Localization.StringTable.EbM();
                return;
            }

            // In complex mode Angle is not checked at all; only TextHeightComplex is, and only
            // when the override is enabled.
            if (IsComplexSelected && OverrideTextHeightComplex && !double.TryParse(TextHeightComplex.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                StatusText = global::Localization.StringTable.Ebu();
                return;
            }

            // Reached only when the checks for the current mode pass. The dialog closes with the
            // Approve action.
            RequestClose?.Invoke(new LabelParcelNoDialogResult(LabelParcelNoDialogAction.Approve, CreateOutputValues()));
        }

        /// <summary>
        /// A null or empty value only sets a status message. Any other value overwrites the
        /// parcel number in both modes.
        /// </summary>
        public void SetParcelNumber(string survey)
        {
            // Only null and "" are rejected here, so a whitespace-only string is accepted and
            // copied into both modes, unlike SetAngle.
            if (string.IsNullOrEmpty(survey))
            {
                StatusText = global::Localization.StringTable.EbV();
                return;
            }

            ParcelNumber = survey;
            ParcelNumberComplex = survey;
            StatusText = global::Localization.StringTable.dRR();
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only text, but does not check that the text is
        /// numeric. A non-numeric angle is only caught later by Approve, and only in simple mode.
        /// </summary>
        public void SetAngle(string angleText)
        {
            if (string.IsNullOrWhiteSpace(angleText))
            {
                StatusText = global::Localization.StringTable.Ebv();
                return;
            }

            Angle = angleText;
            StatusText = global::Localization.StringTable.EbW();
        }

        /// <summary>
        /// Closes without any validation, passing the current values with the GetText action.
        /// </summary>
        private void RequestText()
        {
            RequestClose?.Invoke(new LabelParcelNoDialogResult(LabelParcelNoDialogAction.GetText, CreateOutputValues()));
        }

        /// <summary>
        /// Gated only on UseAndroidSharedLayout. It skips the angle and text-height checks that
        /// Approve performs.
        /// </summary>
        private void ApproveWithSurveyNumber()
        {
            if (!UseAndroidSharedLayout)
            {
                StatusText = global::Localization.StringTable.Ebw();
                return;
            }

            RequestClose?.Invoke(new LabelParcelNoDialogResult(LabelParcelNoDialogAction.ApproveWithSurveyNumber, CreateOutputValues()));
        }

        private IReadOnlyDictionary<string, string> CreateOutputValues()
        {
            // The mode is read once, so each mode-specific key takes its value from the same copy.
            // Shared keys always come from the single fields, so Angle and TextHeightComplex are
            // written even when the current mode does not use or validate them.
            bool simple = IsSimpleSelected;
            // The keys are compared with OrdinalIgnoreCase, matching any lookup that differs only
            // in letter case. Index-initializer assignments overwrite on duplicates, so two keys
            // equal under that comparer would keep the later value instead of throwing.
            // bool.ToString yields "True" or "False", which GetBoolValue reads back through
            // bool.TryParse. The timestamp is formatted with the current culture.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [global::Localization.StringTable.dHM()] = simple ? global::Localization.StringTable.Wg() : global::Localization.StringTable.WI(),
                [global::Localization.StringTable.dHm()] = simple ? ParcelNumber : ParcelNumberComplex,
                [global::Localization.StringTable.dHn()] = simple ? NumericSuffix : NumericSuffixComplex,
                [global::Localization.StringTable.dHO()] = simple ? AlphabeticSuffix : AlphabeticSuffixComplex,
                [global::Localization.StringTable.dHo()] = simple ? Prefix : PrefixComplex,
                [global::Localization.StringTable.dHP()] = simple ? Increment : IncrementComplex,
                [global::Localization.StringTable.dHp()] = SurveyNumber,
                [global::Localization.StringTable.dHQ()] = ConcatenateSurvey.ToString(),
                [global::Localization.StringTable.dHq()] = Angle,
                [global::Localization.StringTable.dHR()] = FromDefinition.ToString(),
                [global::Localization.StringTable.dHr()] = (simple ? AlphabeticSuffixSelected : AlphabeticSuffixComplexSelected).ToString(),
                [global::Localization.StringTable.dHS()] = (simple ? NumericSuffixSelected : NumericSuffixComplexSelected).ToString(),
                [global::Localization.StringTable.dHs()] = MotherLot.ToString(),
                [global::Localization.StringTable.dHT()] = ResultantLot.ToString(),
                [global::Localization.StringTable.dHt()] = ConsoBdry.ToString(),
                [global::Localization.StringTable.dHU()] = BlockLot.ToString(),
                [global::Localization.StringTable.dHu()] = RoadLot.ToString(),
                [global::Localization.StringTable.dHV()] = Alley.ToString(),
                [global::Localization.StringTable.dHv()] = UpperCase.ToString(),
                [global::Localization.StringTable.dHW()] = (simple ? ShowArea : ShowAreaComplex).ToString(),
                [global::Localization.StringTable.dHw()] = (simple ? UseAreaPrefix : UseAreaPrefixComplex).ToString(),
                [global::Localization.StringTable.dHX()] = (simple ? UseAreaSuffix : UseAreaSuffixComplex).ToString(),
                [global::Localization.StringTable.dHx()] = simple ? AreaPrefix : AreaPrefixComplex,
                [global::Localization.StringTable.dHY()] = simple ? AreaSuffix : AreaSuffixComplex,
                [global::Localization.StringTable.dhc()] = UsePrefixComplex.ToString(),
                [global::Localization.StringTable.EbX()] = FlipText.ToString(),
                [global::Localization.StringTable.dhD()] = OverrideTextHeightComplex.ToString(),
                [global::Localization.StringTable.dhd()] = TextHeightComplex,
                [global::Localization.StringTable.dHZ()] = PerpendicularComplex.ToString(),
                [global::Localization.StringTable.dHz()] = DoubleRowComplex.ToString(),
                [global::Localization.StringTable.dhA()] = ContinuesComplex ? global::Localization.StringTable.aNB() : global::Localization.StringTable.aND(),
                [global::Localization.StringTable.dHy()] = AutoLotLabel.ToString(),
                [global::Localization.StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
            };
        }

        /// <summary>
        /// The order of the assignments matters. The simple fields are set first, the complex
        /// mirrors are then copied from them, the layout flags come next, and the mode is chosen
        /// last. Every assignment goes through the property setters, so their side effects and
        /// notifications run here as well.
        /// </summary>
        private void ApplyInitialValues(IReadOnlyDictionary<string, string> values)
        {
            // The parcel number falls back to a second key, then to the default. For example, with
            // only the second key present, its value is used; with neither key present, the
            // string-table default is used.
            ParcelNumber = GetValue(values, global::Localization.StringTable.dHm(), GetValue(values, global::Localization.StringTable.dHN(), global::Localization.StringTable.JL()));
            NumericSuffix = GetValue(values, global::Localization.StringTable.dHn(), global::Localization.StringTable.JL());
            AlphabeticSuffix = GetValue(values, global::Localization.StringTable.dHO(), global::Localization.StringTable.BBs());
            Prefix = GetValue(values, global::Localization.StringTable.dHo(), global::Localization.StringTable.bta());
            Increment = GetValue(values, global::Localization.StringTable.dHP(), global::Localization.StringTable.JL());
            Angle = GetValue(values, global::Localization.StringTable.dHq(), global::Localization.StringTable.n());
            SurveyNumber = GetValue(values, global::Localization.StringTable.dHp(), string.Empty);
            ConcatenateSurvey = GetBoolValue(values, global::Localization.StringTable.dHQ());
            // These three flags are not read from the input, so every dialog opens with them
            // cleared, even though CreateOutputValues writes them.
            FromDefinition = false;
            AlphabeticSuffixSelected = false;
            NumericSuffixSelected = false;
            MotherLot = GetBoolValue(values, global::Localization.StringTable.dHs());
            // A missing key means true, while a present key must parse to true. For example, an
            // absent entry gives true, "False" gives false, and an unparseable "yes" also gives
            // false. The same pattern is used for UseAreaPrefix, UseAreaSuffix, UsePrefixComplex
            // and PerpendicularComplex.
            ResultantLot = !values.ContainsKey(global::Localization.StringTable.dHT()) || GetBoolValue(values, global::Localization.StringTable.dHT());
            ConsoBdry = GetBoolValue(values, global::Localization.StringTable.dHt());
            BlockLot = GetBoolValue(values, global::Localization.StringTable.dHU());
            RoadLot = GetBoolValue(values, global::Localization.StringTable.dHu());
            Alley = GetBoolValue(values, global::Localization.StringTable.dHV());
            UpperCase = GetBoolValue(values, global::Localization.StringTable.dHv());
            ShowArea = GetBoolValue(values, global::Localization.StringTable.dHW());
            UseAreaPrefix = !values.ContainsKey(global::Localization.StringTable.dHw()) || GetBoolValue(values, global::Localization.StringTable.dHw());
            UseAreaSuffix = !values.ContainsKey(global::Localization.StringTable.dHX()) || GetBoolValue(values, global::Localization.StringTable.dHX());
            AreaPrefix = GetValue(values, global::Localization.StringTable.dHx(), global::Localization.StringTable.dha());
            AreaSuffix = GetValue(values, global::Localization.StringTable.dHY(), global::Localization.StringTable.CachedText12342());
            AutoLotLabel = GetBoolValue(values, global::Localization.StringTable.dHy());
            FlipText = GetBoolValue(values, global::Localization.StringTable.EbX());
            // The complex mirrors start as exact copies of the simple fields just loaded. The
            // input carries no separate complex values for them.
            ParcelNumberComplex = ParcelNumber;
            NumericSuffixComplex = NumericSuffix;
            AlphabeticSuffixComplex = AlphabeticSuffix;
            PrefixComplex = Prefix;
            IncrementComplex = Increment;
            AlphabeticSuffixComplexSelected = AlphabeticSuffixSelected;
            NumericSuffixComplexSelected = NumericSuffixSelected;
            ShowAreaComplex = ShowArea;
            UseAreaPrefixComplex = UseAreaPrefix;
            UseAreaSuffixComplex = UseAreaSuffix;
            AreaPrefixComplex = AreaPrefix;
            AreaSuffixComplex = AreaSuffix;
            // Like ResultantLot, a missing key defaults to true here.
            UsePrefixComplex = !values.ContainsKey(global::Localization.StringTable.dhc()) || GetBoolValue(values, global::Localization.StringTable.dhc());
            OverrideTextHeightComplex = GetBoolValue(values, global::Localization.StringTable.dhD());
            TextHeightComplex = GetValue(values, global::Localization.StringTable.dhd(), global::Localization.StringTable.aZS());
            PerpendicularComplex = !values.ContainsKey(global::Localization.StringTable.dHZ()) || GetBoolValue(values, global::Localization.StringTable.dHZ());
            // At this point ContinuesComplex still holds its initializer value true, so the
            // DoubleRowComplex setter does not force anything. The next two lines then set exactly
            // one of Alternate or Continues.
            DoubleRowComplex = GetBoolValue(values, global::Localization.StringTable.dHz());
            // Alternate is chosen only when the stored text equals the alternate marker, ignoring
            // case. A missing key gives an empty string, which does not match, so Continues is
            // selected.
            AlternateComplex = string.Equals(GetValue(values, global::Localization.StringTable.dhA(), string.Empty), global::Localization.StringTable.aND(), StringComparison.OrdinalIgnoreCase);
            ContinuesComplex = !AlternateComplex;
            // Complex mode is chosen only when the stored mode equals the complex marker, ignoring
            // case. A missing key falls back to the simple marker, and any other text also yields
            // simple mode.
            IsSimpleSelected = !string.Equals(GetValue(values, global::Localization.StringTable.dHM(), global::Localization.StringTable.Wg()), global::Localization.StringTable.WI(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A key that is present but holds null gets the fallback. An empty string counts as a
        /// value and is returned as is.
        /// </summary>
        private static string GetValue(IReadOnlyDictionary<string, string> values, string key, string fallback)
        {
            return values.TryGetValue(key, out string? value) && value != null ? value : fallback;
        }

        /// <summary>
        /// Returns true only for a present key whose text parses as true, case-insensitively, such
        /// as "True" or "true". A missing key, a null value, "False" or unparseable text all give
        /// false.
        /// </summary>
        private static bool GetBoolValue(IReadOnlyDictionary<string, string> values, string key)
        {
            return values.TryGetValue(key, out string? value) && bool.TryParse(value, out bool parsed) && parsed;
        }
    }
}
