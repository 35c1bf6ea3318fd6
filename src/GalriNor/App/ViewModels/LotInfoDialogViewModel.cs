/*
 * Backs a lot-information dialog. The constructor reads stored string and survey values from the
 * sidecar data, restores the procedure, method and label location from them, and builds the parcel
 * class list, while isInitializing keeps anything from being saved. Paired boolean properties act
 * as radio groups: setting one to true clears its siblings through ApplyMethodSelection or
 * ApplyLabelSelection, then writes the settings back. Accept, Close and the text-pick commands end
 * the dialog by raising RequestClose with a LotInfoDialogResult, or with null on Close. The
 * procedure decides which parcel classes are offered, and the selected class decides whether
 * IsAutoDefine may be set.
 */
using Subdivision;
using Localization;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace GalriNor.App.ViewModels
{
    public sealed class LotInfoDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Read in the constructor and written back by SaveSetting and SaveDefaultClaimantSetting.
        /// </summary>
        private readonly CadNodSidecarData cadData;
        private string selectedParcelClass = string.Empty;
        private string lotNumber = string.Empty;
        private string claimant = string.Empty;
        private bool isSimple = true;
        private bool isComplex;
        /// <summary>
        /// The four method flags form one radio group. isSelectObject starts true, so a method is
        /// chosen even when no stored method matches.
        /// </summary>
        private bool isSelectObject = true;
        private bool isPickInternal;
        private bool isPickAllCorners;
        private bool isAutoDefine;
        private bool addCornerNumberLabel = true;
        /// <summary>
        /// isOutsideLabel starts true for the same reason, and isInsideLabel is its only sibling.
        /// </summary>
        private bool isOutsideLabel = true;
        private bool isInsideLabel;
        /// <summary>
        /// Stays true until the end of the constructor. While it is set, the radio-group helpers
        /// skip SaveSetting, so restoring stored values does not write them straight back.
        /// </summary>
        private bool isInitializing = true;

        /// <summary>
        /// A null argument means the dialog was closed without a result.
        /// </summary>
        public event Action<LotInfoDialogResult?>? RequestClose;

        public LotInfoDialogViewModel(CadNodSidecarData sidecarData)
        {
            cadData = sidecarData;
            // Claimant is prefilled from the string values under the StringTable.bTb() key. It is
            // assigned to the field directly, so no change notification fires during construction.
            var globalText = SidecarStore.CollectStringValues(sidecarData, StringTable.bOB());
            if (globalText.TryGetValue(StringTable.bTb(), out var storedText))
            {
                claimant = storedText;
            }

            // Each setting is looked up first in these survey values, with the string values as a
            // fallback; see ResolveSetting.
            var values = SidecarStore.CollectSurveyValues(sidecarData, StringTable.bOB());
            var globalProcedure = ResolveSetting(StringTable.apP(), values, globalText);
            // Only a case-insensitive match to StringTable.WI() after trimming selects complex;
            // any other or empty value keeps the simple default. The fields are set before
            // RefreshParcelClasses runs, so the class list matches the stored procedure.
            if (string.Equals(globalProcedure.Trim(), StringTable.WI(), StringComparison.OrdinalIgnoreCase))
            {
                isSimple = false;
                isComplex = true;
            }

            // The class list must exist before ApplyCurrentSelection runs, because IsAutoDefine
            // refuses true unless the selected class matches StringTable.jF(). A stored
            // auto-define method therefore applies only when the class chosen by
            // RefreshParcelClasses allows it.
            RefreshParcelClasses();
            ApplyCurrentSelection(ResolveSetting(StringTable.oS(), values, globalText));
            ApplyStoredLabelLocation(ResolveSetting(StringTable.apZ(), values, globalText));

            OkCommand = new RelayCommand(_ => Accept());
            CloseCommand = new RelayCommand(_ => Close());
            SaveDefaultClaimantCommand = new RelayCommand(_ => SaveDefaultClaimantSetting());
            GetLotNumberTextCommand = new RelayCommand(_ => RequestTextPick(LotInfoTextPickTarget.LotNumber));
            GetClaimantTextCommand = new RelayCommand(_ => RequestTextPick(LotInfoTextPickTarget.Claimant));
            // Cleared last, so each selection the user makes afterwards is saved at once.
            isInitializing = false;
        }

        public ObservableCollection<string> ParcelClasses { get; } = new();

        public ICommand OkCommand { get; }

        public ICommand CloseCommand { get; }

        public ICommand SaveDefaultClaimantCommand { get; }

        public ICommand GetLotNumberTextCommand { get; }

        public ICommand GetClaimantTextCommand { get; }

        public string LotNumber
        {
            get => lotNumber;
            // Null is stored as an empty string, so the Trim call in Accept never meets null.
            set => SetProperty(ref lotNumber, value ?? string.Empty);
        }

        public string Claimant
        {
            get => claimant;
            set => SetProperty(ref claimant, value ?? string.Empty);
        }

        public string SelectedParcelClass
        {
            get => selectedParcelClass;
            set
            {
                // On a change, auto-define is re-evaluated and cleared if the new class no longer
                // allows it. If auto-define was the chosen method, no other method flag is then
                // set, and Method yields an empty string until the user picks one.
                if (SetProperty(ref selectedParcelClass, value))
                {
                    OnPropertyChanged(nameof(IsAutoDefineEnabled));
                    if (!IsAutoDefineEnabled)
                    {
                        IsAutoDefine = false;
                    }
                }
            }
        }

        public bool IsSimple
        {
            get => isSimple;
            set
            {
                // Only setting true acts: it clears IsComplex and rebuilds the class list. Setting
                // false on its own leaves both procedure flags false, and Procedure then yields
                // StringTable.WI().
                if (SetProperty(ref isSimple, value) && value)
                {
                    isComplex = false;
                    OnPropertyChanged(nameof(IsComplex));
                    RefreshParcelClasses();
                }
            }
        }

        public bool IsComplex
        {
            get => isComplex;
            set
            {
                // Mirrors IsSimple. Switching to complex adds three more classes and keeps the
                // current selection.
                if (SetProperty(ref isComplex, value) && value)
                {
                    isSimple = false;
                    OnPropertyChanged(nameof(IsSimple));
                    RefreshParcelClasses();
                }
            }
        }

        public bool IsSelectObject
        {
            get => isSelectObject;
            set
            {
                // True triggers the radio-group update; false is stored without touching the
                // siblings.
                if (SetProperty(ref isSelectObject, value) && value)
                {
                    ApplyMethodSelection(nameof(IsSelectObject));
                }
            }
        }

        public bool IsPickInternal
        {
            get => isPickInternal;
            set
            {
                if (SetProperty(ref isPickInternal, value) && value)
                {
                    ApplyMethodSelection(nameof(IsPickInternal));
                }
            }
        }

        public bool IsPickAllCorners
        {
            get => isPickAllCorners;
            set
            {
                if (SetProperty(ref isPickAllCorners, value) && value)
                {
                    ApplyMethodSelection(nameof(IsPickAllCorners));
                }
            }
        }

        public bool IsAutoDefine
        {
            get => isAutoDefine;
            set
            {
                // Refuses true unless the selected class allows auto-define. False is accepted, so
                // the SelectedParcelClass setter can clear it.
                if (!IsAutoDefineEnabled && value)
                {
                    return;
                }

                if (SetProperty(ref isAutoDefine, value) && value)
                {
                    ApplyMethodSelection(nameof(IsAutoDefine));
                }
            }
        }

        /// <summary>
        /// SelectedParcelClass raises this property's change notification whenever it changes.
        /// </summary>
        public bool IsAutoDefineEnabled => string.Equals(SelectedParcelClass, StringTable.jF(), StringComparison.OrdinalIgnoreCase);

        public bool AddCornerNumberLabel
        {
            get => addCornerNumberLabel;
            set
            {
                if (SetProperty(ref addCornerNumberLabel, value))
                {
                    OnPropertyChanged(nameof(IsCornerLabelPlacementEnabled));
                }
            }
        }

        public bool IsCornerLabelPlacementEnabled => AddCornerNumberLabel;

        public bool IsOutsideLabel
        {
            get => isOutsideLabel;
            set
            {
                if (SetProperty(ref isOutsideLabel, value) && value)
                {
                    ApplyLabelSelection(nameof(IsOutsideLabel));
                }
            }
        }

        public bool IsInsideLabel
        {
            get => isInsideLabel;
            set
            {
                if (SetProperty(ref isInsideLabel, value) && value)
                {
                    ApplyLabelSelection(nameof(IsInsideLabel));
                }
            }
        }

        /// <summary>
        /// Any state other than IsSimple maps to StringTable.WI(), the value the constructor checks
        /// to restore complex.
        /// </summary>
        private string Procedure => IsSimple ? StringTable.Wg() : StringTable.WI();

        private string Method
        {
            get
            {
                // Flags are checked in a fixed order, so the first set flag wins. With none set
                // the result is empty, which ResolveSetting skips in the survey values next time.
                if (IsSelectObject)
                {
                    return StringTable.aps();
                }

                if (IsPickInternal)
                {
                    return StringTable.apt();
                }

                if (IsPickAllCorners)
                {
                    return StringTable.apu();
                }

                return IsAutoDefine ? StringTable.apv() : string.Empty;
            }
        }

        /// <summary>
        /// Sets the siblings of the chosen flag to false, raising notifications only for flags that
        /// actually change. The chosen flag was already set by its setter, so its own
        /// SetMethodOption call returns early.
        /// </summary>
        private void ApplyMethodSelection(string selectedOption)
        {
            SetMethodOption(nameof(IsSelectObject), selectedOption, ref isSelectObject);
            SetMethodOption(nameof(IsPickInternal), selectedOption, ref isPickInternal);
            SetMethodOption(nameof(IsPickAllCorners), selectedOption, ref isPickAllCorners);
            SetMethodOption(nameof(IsAutoDefine), selectedOption, ref isAutoDefine);
            if (!isInitializing)
            {
                SaveSetting();
            }
        }

        private void SetMethodOption(string option, string selectedOption, ref bool flag)
        {
            // Matches property names ordinally, so selectedOption must be one of this class's
            // nameof values.
            var value = string.Equals(selectedOption, option, StringComparison.Ordinal);
            if (value == flag)
            {
                return;
            }

            flag = value;
            OnPropertyChanged(option);
        }

        /// <summary>
        /// Same pattern for the two-way label group.
        /// </summary>
        private void ApplyLabelSelection(string selectedOption)
        {
            SetLabelOption(nameof(IsOutsideLabel), selectedOption, ref isOutsideLabel);
            SetLabelOption(nameof(IsInsideLabel), selectedOption, ref isInsideLabel);
            if (!isInitializing)
            {
                SaveSetting();
            }
        }

        private void SetLabelOption(string option, string selectedOption, ref bool flag)
        {
            var value = string.Equals(selectedOption, option, StringComparison.Ordinal);
            if (value == flag)
            {
                return;
            }

            flag = value;
            OnPropertyChanged(option);
        }

        /// <summary>
        /// Saves the settings and the claimant default before closing. Lot number, claimant and
        /// class are trimmed here, unlike in RequestTextPick, which passes them untrimmed.
        /// </summary>
        private void Accept()
        {
            SaveSetting();
            SaveDefaultClaimantSetting();
            RequestClose?.Invoke(new LotInfoDialogResult(
                LotInfoDialogAction.Accept,
                Procedure,
                LotNumber.Trim(),
                Claimant.Trim(),
                SelectedParcelClass?.Trim() ?? string.Empty,
                Method,
                AddCornerNumberLabel,
                IsOutsideLabel,
                IsInsideLabel));
        }

        /// <summary>
        /// Closing still saves the procedure, method and label choices, but not the claimant.
        /// </summary>
        private void Close()
        {
            SaveSetting();
            RequestClose?.Invoke(null);
        }

        /// <summary>
        /// Saves nothing; it hands the current values and the target back through RequestClose with
        /// the PickText action.
        /// </summary>
        private void RequestTextPick(LotInfoTextPickTarget target)
        {
            RequestClose?.Invoke(new LotInfoDialogResult(
                LotInfoDialogAction.PickText,
                Procedure,
                LotNumber,
                Claimant,
                SelectedParcelClass ?? string.Empty,
                Method,
                AddCornerNumberLabel,
                IsOutsideLabel,
                IsInsideLabel,
                target));
        }

        /// <summary>
        /// Writes one entry under StringTable.bTb(), the same key the constructor reads the
        /// claimant from.
        /// </summary>
        private void SaveDefaultClaimantSetting()
        {
            SidecarStore.MergeValueSet(cadData, StringTable.bOB(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.bTb()] = Claimant.Trim(),
            }, true);
        }

        /// <summary>
        /// Writes the three settings the constructor restores, under the same keys. Label location
        /// is StringTable.ECt() when inside and StringTable.ECT() otherwise, the two values
        /// ApplyStoredLabelLocation recognises.
        /// </summary>
        private void SaveSetting()
        {
            SidecarStore.MergeValueSet(cadData, StringTable.bOB(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.apP()] = Procedure,
                [StringTable.oS()] = Method,
                [StringTable.apZ()] = IsInsideLabel ? StringTable.ECt() : StringTable.ECT(),
            }, true);
        }

        /// <summary>
        /// Compares ordinally after trimming, unlike the case-insensitive procedure and label
        /// checks; an unknown or empty value keeps the select-object default. Each flag is set
        /// through its property, so its siblings are cleared, and nothing is saved because
        /// isInitializing is still true.
        /// </summary>
        private void ApplyCurrentSelection(string method)
        {
            var trimmed = method.Trim();
            if (trimmed == StringTable.apt())
            {
                IsPickInternal = true;
            }
            else if (trimmed == StringTable.apu())
            {
                IsPickAllCorners = true;
            }
            else if (trimmed == StringTable.apv())
            {
                IsAutoDefine = true;
            }
            else if (trimmed == StringTable.aps())
            {
                IsSelectObject = true;
            }
        }

        /// <summary>
        /// Inside is tested first, and an unmatched value keeps the outside default.
        /// </summary>
        private void ApplyStoredLabelLocation(string labelLocation)
        {
            if (string.Equals(labelLocation.Trim(), StringTable.ECt(), StringComparison.OrdinalIgnoreCase))
            {
                IsInsideLabel = true;
            }
            else if (string.Equals(labelLocation.Trim(), StringTable.ECT(), StringComparison.OrdinalIgnoreCase))
            {
                IsOutsideLabel = true;
            }
        }

        private void RefreshParcelClasses()
        {
            // Keeps the current class if the rebuilt list still contains it and otherwise falls
            // back to the first entry. Example: switching from complex to simple while a class
            // that only the complex list holds is selected drops it and selects StringTable.jG().
            var selected = SelectedParcelClass;
            ParcelClasses.Clear();
            ParcelClasses.Add(StringTable.jG());
            ParcelClasses.Add(StringTable.jF());
            ParcelClasses.Add(StringTable.jq());
            if (IsComplex)
            {
                ParcelClasses.Add(StringTable.jH());
                ParcelClasses.Add(StringTable.jI());
                ParcelClasses.Add(StringTable.jJ());
            }

            // Assigning through the property re-evaluates whether auto-define is allowed.
            SelectedParcelClass = selected != null && ParcelClasses.Contains(selected)
                ? selected
                : ParcelClasses.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Returns the survey value when it exists and is not blank, otherwise the string value for
        /// the same key, or empty when neither has it. Example: if the survey value is only spaces
        /// and a string value exists, the string value is returned.
        /// </summary>
        private static string ResolveSetting(
            string key,
            IReadOnlyDictionary<string, string> values,
            IReadOnlyDictionary<string, string> valuesKnownGlobal)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return valuesKnownGlobal.TryGetValue(key, out value) ? value : string.Empty;
        }
    }

    /// <summary>
    /// Carries the dialog outcome to the RequestClose handler. TextPickTarget is set only by
    /// RequestTextPick.
    /// </summary>
    public sealed record LotInfoDialogResult(
        LotInfoDialogAction Action,
        string Procedure,
        string LotNumber,
        string Claimant,
        string ParcelClass,
        string Method,
        bool AddCornerNumberLabel,
        bool IsOutsideLabel,
        bool IsInsideLabel,
        LotInfoTextPickTarget? TextPickTarget = null);
}
