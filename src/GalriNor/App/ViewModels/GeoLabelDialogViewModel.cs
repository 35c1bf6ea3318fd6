/*
 * Holds the editable state of a dialog that sets up geographic labels and turns it into a
 * GeoLabelOptions value. The constructor fills every field from a settings dictionary. It tries a
 * primary key, then an alternate key, then a default, and forces zone and format to entries of
 * their option lists. Radio-style bool properties map onto three enum fields, and changing the
 * drawing system switches which group of inputs is enabled. OK validates the plane-mode inputs and
 * either shows an error in StatusText or raises RequestClose with a result; Close raises it with
 * null. BuildOptionMap flattens the same options into a case-insensitive string map.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels
{
    /// <summary>MVVM state for configuring and confirming geographic label text.</summary>
    public sealed class GeoLabelDialogViewModel : ViewModelBase
    {
        private GeoLabelDrawingCoordinateSystem _drawingCoordinateSystem;
        private GeoLabelTargetCoordinateSystem _targetCoordinateSystem;
        private string _tiePointLatitude;
        private string _tiePointLongitude;
        private string _northing;
        private string _easting;
        private string _parallelConstant;
        private string _meridianConstant;
        /// <summary>
        /// Read from settings in the constructor and passed unchanged to GeoLabelOptions, together
        /// with _formatFailed; no property exposes either of them to the view.
        /// </summary>
        private string _formatGood;
        private string _formatFailed;
        private const string DmsFormat = "DMS (DD°MM'SS.SSSS\")";
        private const string DecimalFormat = "Decimal (DD.DDDDDD°)";
        /// <summary>
        /// Backing delegate for the RequestClose event; both Confirm and OnClose invoke it with the
        /// null-conditional operator, so having no subscriber is allowed.
        /// </summary>
        private Action<GeoLabelDialogResult> _requestClose;
        private readonly ObservableCollection<string> _zoneOptions;
        private readonly ObservableCollection<string> _formatOptions;
        private readonly ICommand _okCommand;
        private readonly ICommand _closeCommand;
        /// <summary>
        /// Content mode starts at Both, while the two coordinate-system fields start at their enum
        /// default values until a radio setter changes them.
        /// </summary>
        private GeoLabelContentMode _contentMode = GeoLabelContentMode.Both;
        private string _selectedZone = StringTable.byw();
        private string _selectedFormat = StringTable.duU();
        private string _statusText = string.Empty;

        public GeoLabelDialogViewModel(IReadOnlyDictionary<string, string> existingSettings)
        {
            // The first zone option is also the fallback wherever a zone is missing, null or not
            // in this list.
            _zoneOptions = new ObservableCollection<string> { StringTable.byw(), StringTable.byx(), StringTable.byZ(), StringTable.byY(), StringTable.byX(), StringTable.byy(), StringTable.byz() };
            _formatOptions = new ObservableCollection<string> { StringTable.duU(), StringTable.duu() };

            // Looks up the zone under the first key. If that is absent or blank, the inner call
            // tries the second key, then falls back to the first zone option.
            _selectedZone = ResolveExistingValue(
                existingSettings,
                StringTable.duV(),
                ResolveExistingValue(existingSettings, StringTable.qO(), StringTable.byw()));
            // A stored zone that is not one of the offered options is replaced by the first
            // option, so the selector always starts on a listed entry.
            if (!ZoneOptions.Contains(_selectedZone))
            {
                _selectedZone = ZoneOptions[0];
            }

            _selectedFormat = ResolveExistingValue(existingSettings, StringTable.duv(), StringTable.duU());
            // Same rule for the format: an unknown stored format string becomes the first format
            // option.
            if (!FormatOptions.Contains(_selectedFormat))
            {
                _selectedFormat = FormatOptions[0];
            }

            // The tie-point fields and the constants use the same two-level lookup. Latitude,
            // longitude and both constants default to empty text, which fails TryValidate in plane
            // mode until the user fills them in.
            _tiePointLatitude = ResolveExistingValue(existingSettings, StringTable.DwS(), ResolveExistingValue(existingSettings, StringTable.duW(), string.Empty));
            _tiePointLongitude = ResolveExistingValue(existingSettings, StringTable.Dws(), ResolveExistingValue(existingSettings, StringTable.duw(), string.Empty));
            _northing = ResolveExistingValue(existingSettings, StringTable.BrT(), ResolveExistingValue(existingSettings, StringTable.duX(), StringTable.CwS()));
            _easting = ResolveExistingValue(existingSettings, StringTable.Brt(), ResolveExistingValue(existingSettings, StringTable.dux(), StringTable.CwS()));
            _parallelConstant = ResolveExistingValue(existingSettings, StringTable.duY(), string.Empty);
            _meridianConstant = ResolveExistingValue(existingSettings, StringTable.duy(), string.Empty);
            _formatGood = ResolveExistingValue(existingSettings, StringTable.cp(), StringTable.mh());
            _formatFailed = ResolveExistingValue(existingSettings, StringTable.Chl(), StringTable.aZr());

            // Neither command has a CanExecute check, so OK is always clickable and validation
            // happens inside Confirm instead.
            _okCommand = new RelayCommand(OnOk);
            _closeCommand = new RelayCommand(OnClose);
            // Both enabled flags start false, so this first call always raises them. For Grid,
            // false != true triggers the update. For any other system, IsPlaneSettingsEnabled
            // being false equals isGrid, which also triggers it.
            UpdateEnabledStates();
        }

        public event Action<GeoLabelDialogResult> RequestClose
        {
            add => _requestClose += value;
            remove => _requestClose -= value;
        }

        public ObservableCollection<string> ZoneOptions => _zoneOptions;
        public ObservableCollection<string> FormatOptions => _formatOptions;
        public ICommand OKCommand => _okCommand;
        public ICommand CloseCommand => _closeCommand;

        /// <summary>
        /// Each radio-style setter acts only on true. The false sent when a button is unchecked is
        /// ignored, and the enum changes when the newly checked button sends true.
        /// </summary>
        public bool IsGridCoordinateSystem
        {
            get => _drawingCoordinateSystem == GeoLabelDrawingCoordinateSystem.Grid;
            set
            {
                if (value)
                {
                    SetDrawingCoordinateSystem(GeoLabelDrawingCoordinateSystem.Grid);
                }
            }
        }

        public bool IsPlaneCoordinateSystem
        {
            get => _drawingCoordinateSystem == GeoLabelDrawingCoordinateSystem.Plane;
            set
            {
                if (value)
                {
                    SetDrawingCoordinateSystem(GeoLabelDrawingCoordinateSystem.Plane);
                }
            }
        }

        public bool IsPrs92Target
        {
            get => _targetCoordinateSystem == GeoLabelTargetCoordinateSystem.Prs92;
            set
            {
                if (value)
                {
                    SetTargetCoordinateSystem(GeoLabelTargetCoordinateSystem.Prs92);
                }
            }
        }

        public bool IsWgs84Target
        {
            get => _targetCoordinateSystem == GeoLabelTargetCoordinateSystem.Wgs84;
            set
            {
                if (value)
                {
                    SetTargetCoordinateSystem(GeoLabelTargetCoordinateSystem.Wgs84);
                }
            }
        }

        public bool IsLatitudeOnly
        {
            get => _contentMode == GeoLabelContentMode.LatitudeOnly;
            set
            {
                if (value)
                {
                    SetContentMode(GeoLabelContentMode.LatitudeOnly);
                }
            }
        }

        public bool IsLongitudeOnly
        {
            get => _contentMode == GeoLabelContentMode.LongitudeOnly;
            set
            {
                if (value)
                {
                    SetContentMode(GeoLabelContentMode.LongitudeOnly);
                }
            }
        }

        public bool IsBoth
        {
            get => _contentMode == GeoLabelContentMode.Both;
            set
            {
                if (value)
                {
                    SetContentMode(GeoLabelContentMode.Both);
                }
            }
        }

        /// <summary>
        /// Changed only through UpdateEnabledStates, which always keeps IsPlaneSettingsEnabled as
        /// the opposite of IsTargetCoordinateEnabled.
        /// </summary>
        public bool IsTargetCoordinateEnabled { get; private set; }
        public bool IsPlaneSettingsEnabled { get; private set; }

        public string SelectedZone
        {
            get => _selectedZone;
            // Null falls back to the first option, but any other string is stored as given, even
            // one that is not in ZoneOptions.
            set => SetProperty(ref _selectedZone, value ?? ZoneOptions[0]);
        }

        public string SelectedFormat
        {
            get => _selectedFormat;
            set => SetProperty(ref _selectedFormat, value ?? FormatOptions[0]);
        }

        public string TiePointLatitude
        {
            get => _tiePointLatitude;
            // The text setters turn null into empty text, so the later Trim call in TryParseAngle
            // never receives null from these properties.
            set => SetProperty(ref _tiePointLatitude, value ?? string.Empty);
        }

        public string TiePointLongitude
        {
            get => _tiePointLongitude;
            set => SetProperty(ref _tiePointLongitude, value ?? string.Empty);
        }

        public string TiePointNorthing
        {
            get => _northing;
            set => SetProperty(ref _northing, value ?? string.Empty);
        }

        public string TiePointEasting
        {
            get => _easting;
            set => SetProperty(ref _easting, value ?? string.Empty);
        }

        public string ParallelConstant
        {
            get => _parallelConstant;
            set => SetProperty(ref _parallelConstant, value ?? string.Empty);
        }

        public string MeridianConstant
        {
            get => _meridianConstant;
            set => SetProperty(ref _meridianConstant, value ?? string.Empty);
        }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value ?? string.Empty);
        }

        /// <summary>
        /// Flattens the current state into a case-insensitive map without running validation. For
        /// zone, format, tie points and constants it uses the same keys the constructor reads
        /// first. The format entry stores the selected display string rather than the enum, and the
        /// last two entries are fixed string-table values.
        /// </summary>
        public IReadOnlyDictionary<string, string> BuildOptionMap()
        {
            GeoLabelOptions options = BuildOptions();
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.duZ()] = options.DrawingCoordinateSystem.ToString(),
                [StringTable.duz()] = options.TargetCoordinateSystem.ToString(),
                [StringTable.duV()] = options.Zone,
                [StringTable.dVA()] = options.ContentMode.ToString(),
                [StringTable.duv()] = SelectedFormat,
                [StringTable.DwS()] = options.TiePointLatitude,
                [StringTable.Dws()] = options.TiePointLongitude,
                [StringTable.BrT()] = options.TiePointNorthing,
                [StringTable.Brt()] = options.TiePointEasting,
                [StringTable.duY()] = options.ParallelConstant,
                [StringTable.duy()] = options.MeridianConstant,
                [StringTable.CAi()] = StringTable.dVa(),
                [StringTable.bWe()] = StringTable.dVB()
            };
        }

        /// <summary>
        /// Validation failure leaves the dialog open with the error in StatusText. Success clears
        /// the status text before raising RequestClose with the built options.
        /// </summary>
        private void Confirm()
        {
            if (!TryValidate(out string error))
            {
                StatusText = error;
                return;
            }

            StatusText = string.Empty;
            _requestClose?.Invoke(new GeoLabelDialogResult(BuildOptions()));
        }

        /// <summary>
        /// Only plane mode is checked; any other drawing system passes whatever the text fields
        /// hold. The order of the checks decides which error is shown when several fields are bad.
        /// </summary>
        private bool TryValidate(out string error)
        {
            if (_drawingCoordinateSystem == GeoLabelDrawingCoordinateSystem.Plane)
            {
                // The parsed values are discarded; only whether each field parses matters here.
                double value;
                if (!TryParseAngle(TiePointLatitude, out value))
                {
                    error = StringTable.dVb();
                    return false;
                }

                if (!TryParseAngle(TiePointLongitude, out value))
                {
                    error = StringTable.dVC();
                    return false;
                }

                if (!TryParsePositiveNumber(ParallelConstant, out value))
                {
                    error = StringTable.dVc();
                    return false;
                }

                if (!TryParsePositiveNumber(MeridianConstant, out value))
                {
                    error = StringTable.dVD();
                    return false;
                }
            }

            error = string.Empty;
            return true;
        }

        private GeoLabelOptions BuildOptions()
        {
            // The format is mapped with an ordinal string comparison. Only the exact second format
            // option gives DecimalDegrees; every other string, including one outside the list,
            // gives Dms.
            return new GeoLabelOptions(
                _drawingCoordinateSystem,
                _targetCoordinateSystem,
                SelectedZone,
                _contentMode,
                SelectedFormat == StringTable.duu() ? GeoLabelCoordinateFormat.DecimalDegrees : GeoLabelCoordinateFormat.Dms,
                TiePointLatitude,
                TiePointLongitude,
                TiePointNorthing,
                TiePointEasting,
                ParallelConstant,
                MeridianConstant,
                _formatGood,
                _formatFailed);
        }

        private void SetDrawingCoordinateSystem(GeoLabelDrawingCoordinateSystem system)
        {
            // Returns early when nothing changes, so notifications and the enabled-state update
            // fire only on a real switch.
            if (_drawingCoordinateSystem == system)
            {
                return;
            }

            _drawingCoordinateSystem = system;
            OnPropertyChanged(nameof(IsGridCoordinateSystem));
            OnPropertyChanged(nameof(IsPlaneCoordinateSystem));
            UpdateEnabledStates();
        }

        private void SetTargetCoordinateSystem(GeoLabelTargetCoordinateSystem system)
        {
            // Unlike SetDrawingCoordinateSystem, this method and SetContentMode raise their
            // notifications even when the value is unchanged.
            _targetCoordinateSystem = system;
            OnPropertyChanged(nameof(IsPrs92Target));
            OnPropertyChanged(nameof(IsWgs84Target));
        }

        private void SetContentMode(GeoLabelContentMode mode)
        {
            _contentMode = mode;
            OnPropertyChanged(nameof(IsLatitudeOnly));
            OnPropertyChanged(nameof(IsLongitudeOnly));
            OnPropertyChanged(nameof(IsBoth));
        }

        private void UpdateEnabledStates()
        {
            bool isGrid = _drawingCoordinateSystem == GeoLabelDrawingCoordinateSystem.Grid;
            // Notifies only when either flag differs from the value it should now have. For
            // example, switching from Grid to Plane sets target to false and plane settings to
            // true, then raises both notifications.
            if (IsTargetCoordinateEnabled != isGrid || IsPlaneSettingsEnabled == isGrid)
            {
                IsTargetCoordinateEnabled = isGrid;
                IsPlaneSettingsEnabled = !isGrid;
                OnPropertyChanged(nameof(IsTargetCoordinateEnabled));
                OnPropertyChanged(nameof(IsPlaneSettingsEnabled));
            }
        }

        private static string ResolveExistingValue(IReadOnlyDictionary<string, string> settings, string key, string fallback)
        {
            // A missing key and a null, empty or whitespace value all count as absent. Key
            // matching follows the comparer of the caller's dictionary.
            if (!settings.TryGetValue(key, out string value) || string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            return value;
        }

        private static bool TryParsePositiveNumber(string text, out double value)
        {
            // Tries the invariant culture first, then the current culture. NumberStyles.Float
            // allows no thousands separator, so "1,5" fails the invariant parse and is accepted
            // only where the current culture uses a comma decimal, giving 1.5.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                // Rejects zero, negative numbers, NaN and infinities; the text "NaN" parses
                // successfully but fails this check.
                if (double.IsFinite(value) && value > 0d)
                {
                    return true;
                }
            }

            value = 0d;
            return false;
        }

        private static bool TryParseAngle(string text, out double value)
        {
            // A plain number in either culture is taken as decimal degrees with its own sign and
            // no range check. The degrees-minutes-seconds path below runs only when both parses
            // fail.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return double.IsFinite(value);
            }

            // Upper-casing lets a hemisphere letter in either case set the sign below.
            string normalized = text.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                value = 0d;
                return false;
            }

            // Any S or W anywhere in the text, or a leading token from the string table, marks the
            // angle as negative.
            bool negative = normalized.Contains('S') || normalized.Contains('W') || normalized.StartsWith(StringTable.BBk(), StringComparison.Ordinal);
            // Eight string-table tokens are replaced with two separator tokens before the
            // string-table pattern collects the number matches.
            MatchCollection matches = Regex.Matches(
                normalized
                    .Replace(StringTable.aHG(), StringTable.Bqh(), StringComparison.OrdinalIgnoreCase)
                    .Replace(StringTable.BBT(), StringTable.Bqh(), StringComparison.OrdinalIgnoreCase)
                    .Replace(StringTable.aHg(), StringTable.Bqh(), StringComparison.OrdinalIgnoreCase)
                    .Replace(StringTable.BBp(), StringTable.Bqh(), StringComparison.OrdinalIgnoreCase)
                    .Replace(StringTable.X(), StringTable.bDQ())
                    .Replace(StringTable.BBt(), StringTable.bDQ())
                    .Replace(StringTable.Y(), StringTable.bDQ())
                    .Replace(StringTable.BBK(), StringTable.bDQ()),
                StringTable.dVd());
            // Fewer than three matches fails the parse; any matches after the third are ignored.
            if (matches.Count < 3)
            {
                value = 0d;
                return false;
            }

            // Commas are turned into dots so each of the three parts parses under the invariant
            // culture.
            if (!double.TryParse(matches[0].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees)
                || !double.TryParse(matches[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes)
                || !double.TryParse(matches[2].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            {
                value = 0d;
                return false;
            }

            // Degrees lose their own sign and the hemisphere flag alone sets it. For example,
            // matches 14, 35 and 24 give 14 + 35/60 + 24/3600 = 14.59, or -14.59 when the angle is
            // marked negative.
            value = Math.Abs(degrees) + minutes / 60d + seconds / 3600d;
            if (negative)
            {
                value = -value;
            }

            return double.IsFinite(value);
        }

        private void OnOk(object obj)
        {
            Confirm();
        }

        private void OnClose(object obj)
        {
            // A null result tells listeners that the dialog closed without being confirmed.
            _requestClose?.Invoke(null);
        }
    }
}
