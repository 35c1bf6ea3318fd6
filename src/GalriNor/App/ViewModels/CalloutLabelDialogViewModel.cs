/*
 * Backs a callout-label dialog whose state is loaded from, and saved back to, a string dictionary
 * keyed by DxfLabelSettings names. The constructor parses that dictionary into toggles, an
 * arrow-size text and at most one parcel type. The five parcel-type flags behave as a radio group,
 * where turning one on clears the rest. Apply parses the arrow size, builds CalloutLabelOptions
 * and raises RequestClose with an Apply result, while Close raises it with null. ToDictionary
 * writes the current state in the same string form the constructor reads, so the two round-trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels
{
    public sealed class CalloutLabelDialogViewModel : ViewModelBase
    {
        private Action<CalloutLabelDialogResult>? _requestClose;
        private readonly ICommand _applyCommand;
        private readonly ICommand _closeCommand;

        private bool _parcelNumberEnabled = true;
        private bool _areaEnabled = true;
        private bool _claimantEnabled;
        private bool _twoPersonClaimantEnabled;
        private bool _filletBoundingBox;
        private bool _autoDetectPolyline;

        private bool _isResultantLot;
        private bool _isMotherLot;
        private bool _isBlockLot;
        private bool _isRoadLot;
        private bool _isAlley;

        /// <summary>
        /// Kept as raw text so that whatever the user typed is saved unchanged by ToDictionary. It
        /// is parsed only on Apply.
        /// </summary>
        private string _arrowSizeText = string.Empty;

        /// <summary>
        /// initialValues must not be null, because GetBool calls TryGetValue on it directly. Fields
        /// are assigned without notifications.
        /// </summary>
        public CalloutLabelDialogViewModel(IReadOnlyDictionary<string, string> initialValues)
        {
            _parcelNumberEnabled = GetBool(initialValues, DxfLabelSettings.ShowParcelNumber, true);
            _areaEnabled = GetBool(initialValues, DxfLabelSettings.ShowArea, true);
            _claimantEnabled = GetBool(initialValues, DxfLabelSettings.ShowClaimant, false);
            _twoPersonClaimantEnabled = GetBool(initialValues, DxfLabelSettings.TwoPersonClaimant, false);
            // The FilletOuterBoundingBox key wins whenever it is present, and yields false if its
            // value fails to parse. UseFilletBoundingBox is read only when that key is absent.
            // ToDictionary writes only the first key.
            _filletBoundingBox = initialValues.ContainsKey(DxfLabelSettings.FilletOuterBoundingBox)
                ? GetBool(initialValues, DxfLabelSettings.FilletOuterBoundingBox, false)
                : GetBool(initialValues, DxfLabelSettings.UseFilletBoundingBox, false);
            _autoDetectPolyline = GetBool(initialValues, DxfLabelSettings.AutoDetectPolyline, false);
            // A present ArrowSize value is taken verbatim, even if it is empty or non-numeric. A
            // size is computed from the scale settings only when the key is missing.
            _arrowSizeText = GetString(initialValues, DxfLabelSettings.ArrowSize, GetDefaultArrowSize(initialValues).ToString(CultureInfo.InvariantCulture));

            // Sets at most one flag, directly, bypassing the setters and their clearing logic.
            ApplyParcelTypeSelection(GetString(initialValues, DxfLabelSettings.ParcelType, string.Empty));

            _applyCommand = new RelayCommand(_ => Apply(), null);
            _closeCommand = new RelayCommand(_ => Close(), null);
        }

        public event Action<CalloutLabelDialogResult>? RequestClose
        {
            add => _requestClose += value;
            remove => _requestClose -= value;
        }

        public ICommand ApplyCommand => _applyCommand;

        public ICommand CloseCommand => _closeCommand;

        public bool ParcelNumberEnabled
        {
            get => _parcelNumberEnabled;
            set => SetProperty(ref _parcelNumberEnabled, value);
        }

        public bool AreaEnabled
        {
            get => _areaEnabled;
            set => SetProperty(ref _areaEnabled, value);
        }

        public bool ClaimantEnabled
        {
            get => _claimantEnabled;
            set => SetProperty(ref _claimantEnabled, value);
        }

        public bool TwoPersonClaimantEnabled
        {
            get => _twoPersonClaimantEnabled;
            set => SetProperty(ref _twoPersonClaimantEnabled, value);
        }

        public bool FilletBoundingBox
        {
            get => _filletBoundingBox;
            set => SetProperty(ref _filletBoundingBox, value);
        }

        public bool AutoDetectPolyline
        {
            get => _autoDetectPolyline;
            set => SetProperty(ref _autoDetectPolyline, value);
        }

        public bool IsResultantLot
        {
            get => _isResultantLot;
            set
            {
                // Only a change to true clears the other parcel types. Turning a flag off can
                // leave none selected, which GetSelectedParcelType reports as null.
                if (SetProperty(ref _isResultantLot, value) && value)
                {
                    ClearOtherParcelTypes(nameof(IsResultantLot));
                }
            }
        }

        public bool IsMotherLot
        {
            get => _isMotherLot;
            set
            {
                if (SetProperty(ref _isMotherLot, value) && value)
                {
                    ClearOtherParcelTypes(nameof(IsMotherLot));
                }
            }
        }

        public bool IsBlockLot
        {
            get => _isBlockLot;
            set
            {
                if (SetProperty(ref _isBlockLot, value) && value)
                {
                    ClearOtherParcelTypes(nameof(IsBlockLot));
                }
            }
        }

        public bool IsRoadLot
        {
            get => _isRoadLot;
            set
            {
                if (SetProperty(ref _isRoadLot, value) && value)
                {
                    ClearOtherParcelTypes(nameof(IsRoadLot));
                }
            }
        }

        public bool IsAlley
        {
            get => _isAlley;
            set
            {
                if (SetProperty(ref _isAlley, value) && value)
                {
                    ClearOtherParcelTypes(nameof(IsAlley));
                }
            }
        }

        public string ArrowSizeText
        {
            get => _arrowSizeText;
            set => SetProperty(ref _arrowSizeText, value);
        }

        public Dictionary<string, string> ToDictionary()
        {
            // Uses a case-insensitive key comparer. bool.ToString yields "True" or "False", which
            // bool.TryParse accepts when the dictionary is fed back to the constructor. ParcelType
            // is the enum name, or empty when none is selected.
            var patch = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [DxfLabelSettings.ShowParcelNumber] = ParcelNumberEnabled.ToString(CultureInfo.InvariantCulture),
                [DxfLabelSettings.ShowArea] = AreaEnabled.ToString(CultureInfo.InvariantCulture),
                [DxfLabelSettings.ShowClaimant] = ClaimantEnabled.ToString(CultureInfo.InvariantCulture),
                [DxfLabelSettings.TwoPersonClaimant] = TwoPersonClaimantEnabled.ToString(CultureInfo.InvariantCulture),
                [DxfLabelSettings.FilletOuterBoundingBox] = FilletBoundingBox.ToString(CultureInfo.InvariantCulture),
                [DxfLabelSettings.AutoDetectPolyline] = AutoDetectPolyline.ToString(CultureInfo.InvariantCulture),
                [DxfLabelSettings.ParcelType] = GetSelectedParcelType()?.ToString() ?? string.Empty,
                [DxfLabelSettings.ArrowSize] = ArrowSizeText ?? string.Empty
            };

            return patch;
        }

        private void Apply()
        {
            float? arrowSizeOverride = null;
            // Only a positive invariant-culture number overrides the size. For example, "2.5"
            // gives 2.5, while "", "abc", "0" or "-1" give null.
            if (float.TryParse(ArrowSizeText, NumberStyles.Float, CultureInfo.InvariantCulture, out float arrowSize) && arrowSize > 0)
            {
                arrowSizeOverride = arrowSize;
            }

            var options = new CalloutLabelOptions(
                ParcelNumberEnabled,
                AreaEnabled,
                ClaimantEnabled,
                TwoPersonClaimantEnabled,
                FilletBoundingBox,
                AutoDetectPolyline,
                GetSelectedParcelType(),
                arrowSizeOverride);

            // The result carries the options, and what happens next is up to the RequestClose
            // subscriber.
            _requestClose?.Invoke(new CalloutLabelDialogResult(CalloutLabelDialogAction.Apply, options));
        }

        private void ApplyParcelTypeSelection(string parcelType)
        {
            // Parsing ignores case, so "roadlot" selects RoadLot. An empty or unknown name leaves
            // every flag false. Enum.TryParse also accepts numeric text, and a number with no
            // matching case falls through the switch without selecting anything.
            if (!Enum.TryParse<CalloutLabelParcelType>(parcelType, true, out CalloutLabelParcelType parsed))
            {
                return;
            }

            switch (parsed)
            {
                case CalloutLabelParcelType.ResultantLot:
                    _isResultantLot = true;
                    break;
                case CalloutLabelParcelType.MotherLot:
                    _isMotherLot = true;
                    break;
                case CalloutLabelParcelType.BlockLot:
                    _isBlockLot = true;
                    break;
                case CalloutLabelParcelType.RoadLot:
                    _isRoadLot = true;
                    break;
                case CalloutLabelParcelType.Alley:
                    _isAlley = true;
                    break;
            }
        }

        private CalloutLabelParcelType? GetSelectedParcelType()
        {
            // The setters' clearing and the constructor's single assignment keep at most one flag
            // true, so the first true flag is the selection. Null means none is selected.
            if (IsResultantLot)
            {
                return CalloutLabelParcelType.ResultantLot;
            }

            if (IsMotherLot)
            {
                return CalloutLabelParcelType.MotherLot;
            }

            if (IsBlockLot)
            {
                return CalloutLabelParcelType.BlockLot;
            }

            if (IsRoadLot)
            {
                return CalloutLabelParcelType.RoadLot;
            }

            if (IsAlley)
            {
                return CalloutLabelParcelType.Alley;
            }

            return null;
        }

        /// <summary>
        /// Writes the backing fields instead of going through the setters, so clearing never
        /// re-enters this method. A notification is raised only for a flag that was actually true.
        /// </summary>
        private void ClearOtherParcelTypes(string keepEnabled)
        {
            if (keepEnabled != nameof(IsResultantLot) && _isResultantLot)
            {
                _isResultantLot = false;
                OnPropertyChanged(nameof(IsResultantLot));
            }

            if (keepEnabled != nameof(IsMotherLot) && _isMotherLot)
            {
                _isMotherLot = false;
                OnPropertyChanged(nameof(IsMotherLot));
            }

            if (keepEnabled != nameof(IsBlockLot) && _isBlockLot)
            {
                _isBlockLot = false;
                OnPropertyChanged(nameof(IsBlockLot));
            }

            if (keepEnabled != nameof(IsRoadLot) && _isRoadLot)
            {
                _isRoadLot = false;
                OnPropertyChanged(nameof(IsRoadLot));
            }

            if (keepEnabled != nameof(IsAlley) && _isAlley)
            {
                _isAlley = false;
                OnPropertyChanged(nameof(IsAlley));
            }
        }

        private static string GetString(IReadOnlyDictionary<string, string>? source, string key, string fallback)
        {
            // Returns the stored text unchanged when the key exists, including an empty string. A
            // null source yields the fallback.
            if (source is not null && source.TryGetValue(key, out string? value))
            {
                return value;
            }

            return fallback;
        }

        private static bool GetBool(IReadOnlyDictionary<string, string> source, string key, bool fallback)
        {
            // A missing key, or text that bool.TryParse rejects such as "yes" or "1", yields the
            // fallback.
            if (!source.TryGetValue(key, out string? value) || !bool.TryParse(value, out bool parsed))
            {
                return fallback;
            }

            return parsed;
        }

        private static float GetDefaultArrowSize(IReadOnlyDictionary<string, string> source)
        {
            // With the defaults of 1000 and 2 the size is 1000 × 2 / 1000 × 1.5 = 3. A scale
            // factor of 250 with a line-type scale of 2 gives 250 × 2 / 1000 × 1.5 = 0.75.
            float scaleFactor = GetFloat(source, DxfLabelSettings.ScaleFactorSetting, 1000f);
            float lineTypeScale = GetFloat(source, DxfLabelSettings.LineTypeScale, 2f);
            return scaleFactor * lineTypeScale / 1000f * 1.5f;
        }

        private static float GetFloat(IReadOnlyDictionary<string, string> source, string key, float fallback)
        {
            // Unlike GetBool, this tolerates a null source. Missing or non-numeric text falls
            // back, and parsing uses invariant culture so "0.5" reads the same on any locale.
            if (source is null || !source.TryGetValue(key, out string? value))
            {
                return fallback;
            }

            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                return fallback;
            }

            return parsed;
        }

        private void Close()
        {
            // Subscribers receive null instead of a result object, which is how a plain close is
            // told apart from Apply.
            _requestClose?.Invoke(null!);
        }
    }
}
