/*
 * Provides a dialog window for editing a GNSS station's name, coordinates, antenna and observation
 * details, with Save and Cancel closing it with a true or false result. The nested model holds the
 * station passed in and writes each bound edit straight to it. Setting any geographic, projected
 * or ECEF coordinate switches the station to manual entry of that type. It then raises change
 * notices for the read-only summary texts, which are rebuilt from the station on every read.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.Views;

public partial class StationEditorDialog : Window
{
    /// <summary>
    /// Carries the Save/Cancel result when the dialog is not shown as a visible window on Android,
    /// since Close is skipped in that case.
    /// </summary>
    public event Action<bool?>? RequestClose;

    public StationEditorDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only this constructor sets a DataContext; with the parameterless one the bindings have no
    /// model.
    /// </summary>
    public StationEditorDialog(GnssStation station) : this()
    {
        DataContext = new StationEditorDialogModel(station);
    }

    private void Save_Click(object? sender, RoutedEventArgs e) => CloseDialog(true);

    private void Cancel_Click(object? sender, RoutedEventArgs e) => CloseDialog(false);

    /// <summary>
    /// Save passes true and Cancel passes false. Edits have already been written to the station by
    /// then, so Cancel does not undo them.
    /// </summary>
    private void CloseDialog(bool? result)
    {
        // On Android with the window hidden, subscribers of RequestClose must close whatever hosts
        // the view. If none subscribe, nothing happens.
        if (OperatingSystem.IsAndroid() && !IsVisible)
        {
            RequestClose?.Invoke(result);
            return;
        }

        Close(result);
    }

    /// <summary>
    /// Setters write through to the station but do not raise PropertyChanged for themselves; only
    /// the three derived texts are announced.
    /// </summary>
    private sealed class StationEditorDialogModel : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly GnssStation _station;
        /// <summary>
        /// Enum.GetValues returns an array, which serves as the read-only list of choices for each
        /// combo box.
        /// </summary>
        private readonly IReadOnlyList<GnssStationRole> _roleOptions = Enum.GetValues<GnssStationRole>();
        private readonly IReadOnlyList<GnssControlType> _controlTypeOptions = Enum.GetValues<GnssControlType>();
        private readonly IReadOnlyList<GnssCoordinateSource> _coordinateSourceOptions = Enum.GetValues<GnssCoordinateSource>();
        /// <summary>
        /// Names rather than values are used because AntennaHeightType is stored on the station as
        /// a string.
        /// </summary>
        private readonly IReadOnlyList<string> _antennaHeightTypeOptions = Enum.GetNames<GnssAntennaHeightType>();

        private bool _geographicEditedLast;
        private bool _projectedEditedLast;
        private bool _ecefEditedLast;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public StationEditorDialogModel(GnssStation station)
        {
            _station = station;
        }

        public GnssStation Station => _station;
        public IReadOnlyList<GnssStationRole> RoleOptions => _roleOptions;
        public IReadOnlyList<GnssControlType> ControlTypeOptions => _controlTypeOptions;
        public IReadOnlyList<GnssCoordinateSource> CoordinateSourceOptions => _coordinateSourceOptions;
        public IReadOnlyList<string> AntennaHeightTypeOptions => _antennaHeightTypeOptions;

        /// <summary>
        /// Changing the source by hand also refreshes the summary text. A later coordinate edit
        /// forces it back to ManualEntry.
        /// </summary>
        public GnssCoordinateSource CoordinateSource
        {
            get => _station.CoordinateSource;
            set
            {
                _station.CoordinateSource = value;
                RefreshReadOnlyDerivedProperties();
            }
        }

        public string CoordinateSourceSummaryText => $"Active source: {FormatEnum(_station.CoordinateSource)}";

        /// <summary>
        /// The pending type wins whenever it is not None. Because coordinate edits set only
        /// ManualCoordinateType, a pending value keeps showing after such edits.
        /// </summary>
        public string AuthoritativeCoordinateText
        {
            get
            {
                var pending = _station.PendingManualCoordinateType != GnssManualCoordinateType.None
                    ? _station.PendingManualCoordinateType
                    : _station.ManualCoordinateType;
                return $"Active type: {FormatManualCoordinateType(pending)}";
            }
        }

        /// <summary>
        /// Text setters turn a null from the binding into an empty string, so the station never
        /// stores null here.
        /// </summary>
        public string StationName
        {
            get => _station.StationName;
            set => _station.StationName = value ?? string.Empty;
        }

        public string Description
        {
            get => _station.Description;
            set => _station.Description = value ?? string.Empty;
        }

        /// <summary>
        /// Each of the nine coordinate setters stores the value, including null when a field is
        /// cleared, and then marks its coordinate group as manually edited.
        /// </summary>
        public double? Latitude
        {
            get => _station.Latitude;
            set
            {
                _station.Latitude = value;
                MarkManualCoordinateEdited(GnssManualCoordinateType.Geographic);
            }
        }

        public double? Longitude
        {
            get => _station.Longitude;
            set
            {
                _station.Longitude = value;
                MarkManualCoordinateEdited(GnssManualCoordinateType.Geographic);
            }
        }

        public double? EllipsoidHeight
        {
            get => _station.EllipsoidHeight;
            set
            {
                _station.EllipsoidHeight = value;
                MarkManualCoordinateEdited(GnssManualCoordinateType.Geographic);
            }
        }

        public double? Easting
        {
            get => _station.Easting;
            set
            {
                _station.Easting = value;
                MarkManualCoordinateEdited(GnssManualCoordinateType.Projected);
            }
        }

        public double? Northing
        {
            get => _station.Northing;
            set
            {
                _station.Northing = value;
                MarkManualCoordinateEdited(GnssManualCoordinateType.Projected);
            }
        }

        public double? Elevation
        {
            get => _station.Elevation;
            set
            {
                _station.Elevation = value;
                MarkManualCoordinateEdited(GnssManualCoordinateType.Projected);
            }
        }

        public double? EcefX
        {
            get => _station.EcefX;
            set
            {
                _station.EcefX = value;
                MarkManualCoordinateEdited(GnssManualCoordinateType.Ecef);
            }
        }

        public double? EcefY
        {
            get => _station.EcefY;
            set
            {
                _station.EcefY = value;
                MarkManualCoordinateEdited(GnssManualCoordinateType.Ecef);
            }
        }

        public double? EcefZ
        {
            get => _station.EcefZ;
            set
            {
                _station.EcefZ = value;
                MarkManualCoordinateEdited(GnssManualCoordinateType.Ecef);
            }
        }

        public string RinexObservationPath
        {
            get => _station.RinexObservationPath;
            set => _station.RinexObservationPath = value ?? string.Empty;
        }

        public string ReceiverType
        {
            get => _station.ReceiverType;
            set => _station.ReceiverType = value ?? string.Empty;
        }

        public string Status
        {
            get => _station.Status;
            set => _station.Status = value ?? string.Empty;
        }

        /// <summary>
        /// Non-nullable, so a cleared field cannot be written as null here, unlike the coordinates.
        /// </summary>
        public double AntennaHeight
        {
            get => _station.AntennaHeight;
            set => _station.AntennaHeight = value;
        }

        public string AntennaHeightType
        {
            get => _station.AntennaHeightType;
            set => _station.AntennaHeightType = value ?? string.Empty;
        }

        public string AntennaModel
        {
            get => _station.AntennaModel;
            set => _station.AntennaModel = value ?? string.Empty;
        }

        public string AntennaSerial
        {
            get => _station.AntennaSerial;
            set => _station.AntennaSerial = value ?? string.Empty;
        }

        public string AntennaReferencePoint
        {
            get => _station.AntennaReferencePoint;
            set => _station.AntennaReferencePoint = value ?? string.Empty;
        }

        /// <summary>
        /// Prints each end in the "u" universal sortable format, with a dash for a missing end,
        /// joined by an arrow.
        /// </summary>
        public string ObservationWindowText
        {
            get
            {
                var start = _station.ObservationStart?.ToString("u") ?? "—";
                var end = _station.ObservationEnd?.ToString("u") ?? "—";
                return start + " → " + end;
            }
        }

        /// <summary>
        /// Each flag only turns on and stays on once its group has been edited; none is cleared
        /// here.
        /// </summary>
        private void MarkManualCoordinateEdited(GnssManualCoordinateType vType)
        {
            _geographicEditedLast = vType == GnssManualCoordinateType.Geographic || _geographicEditedLast;
            _projectedEditedLast = vType == GnssManualCoordinateType.Projected || _projectedEditedLast;
            _ecefEditedLast = vType == GnssManualCoordinateType.Ecef || _ecefEditedLast;
            // An edit in any group makes manual entry the active source and that group the manual
            // type. Editing Easting after Latitude therefore leaves the type as Projected.
            _station.CoordinateSource = GnssCoordinateSource.ManualEntry;
            _station.ManualCoordinateType = vType;
            RefreshReadOnlyDerivedProperties();
        }

        /// <summary>
        /// Raised after every source or coordinate change so bound labels re-read their computed
        /// text.
        /// </summary>
        private void RefreshReadOnlyDerivedProperties()
        {
            Raise(nameof(CoordinateSourceSummaryText));
            Raise(nameof(AuthoritativeCoordinateText));
            Raise(nameof(ObservationWindowText));
        }

        private void Raise(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private static string FormatManualCoordinateType(GnssManualCoordinateType vType)
        {
            return vType switch
            {
                GnssManualCoordinateType.Geographic => "Manual geographic",
                GnssManualCoordinateType.Projected => "Manual projected",
                GnssManualCoordinateType.Ecef => "Manual ECEF",
                _ => "None"
            };
        }

        /// <summary>
        /// Puts a space before each capital letter except the first. For example, ManualEntry
        /// becomes "Manual Entry".
        /// </summary>
        private static string FormatEnum(Enum value)
        {
            var text = value.ToString();
            var chars = new System.Collections.Generic.List<char>();
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Every capital in a run gets a space, so an all-caps name like ABC would become
                // "A B C".
                if (i > 0 && char.IsUpper(c))
                {
                    chars.Add(' ');
                }

                chars.Add(c);
            }

            return new string(chars.ToArray());
        }
    }
}
