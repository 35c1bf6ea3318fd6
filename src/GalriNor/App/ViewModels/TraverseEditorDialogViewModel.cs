/*
 * Backs a traverse editor dialog: option pairs, starting and back-sight coordinates, a grid of
 * traverse legs (rows), and misclosure totals, all held as text for binding. While Encoding is on,
 * any change to the start values, to the rows collection, or to a row's station, azimuth or
 * distance numbers the stations from the starting number and chains each leg's azimuth and
 * distance into coordinates from the start point. The totals compare the last computed point with
 * the start. The Adjust command distributes that misclosure over the legs by the compass or
 * transit rule and writes the corrected legs back. Every other command only raises RequestClose
 * with an action and a snapshot of the current state. The suspendRecalculation flag stops row
 * edits made during these passes from starting nested recalculations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed class TraverseEditorDialogViewModel : ViewModelBase
{
    private bool byTraverse = true;
    private bool setAlongBoundary;
    private bool encoding;
    private bool pickOnScreen = true;
    private bool compassAdjustment;
    private bool transitAdjustment;
    private string loopNumber = string.Empty;
    private string startingTraverseNumber = string.Empty;
    private string startingNorthing = string.Empty;
    private string startingEasting = string.Empty;
    private string backSightNorthing = string.Empty;
    private string backSightEasting = string.Empty;
    private string totalLength = string.Empty;
    private string errorNorthing = string.Empty;
    private string errorEasting = string.Empty;
    private string linearError = string.Empty;
    private string statusText = string.Empty;
    /// <summary>
    /// True while a pass is writing to rows or while rows are being loaded. Row setters raise
    /// PropertyChanged, which would call RecalculateGeneratedNeighbors again inside itself, so each
    /// pass sets this first and clears it in a finally block.
    /// </summary>
    private bool suspendRecalculation;
    /// <summary>
    /// Plain delegate field behind the RequestClose event, so the command handlers can invoke it
    /// directly; with no subscriber the commands do nothing.
    /// </summary>
    private Action<TraverseEditorDialogResult>? requestClose;

    /// <summary>
    /// Subscribes to the collection before EnsureDefaultRows adds the three blank rows, so those
    /// adds go through the handler. Encoding starts false, so they calculate nothing. The final
    /// notify publishes the initial enabled states; ByTraverse starts true, so no totals are
    /// cleared.
    /// </summary>
    public TraverseEditorDialogViewModel()
    {
        Rows.CollectionChanged += OnRowsCollectionChanged;
        PickStartingPointCommand = new RelayCommand(PickStartingPoint);
        PickBackSightCommand = new RelayCommand(PickBackSight);
        OkCommand = new RelayCommand(Ok);
        CloseCommand = new RelayCommand(Close);
        AdjustCommand = new RelayCommand(Adjust);
        DrawCommand = new RelayCommand(Draw);
        ReadCommand = new RelayCommand(Read);
        WriteCommand = new RelayCommand(Write);
        EnsureDefaultRows();
        NotifyTraverseRelatedPropertiesChanged();
    }

    public event Action<TraverseEditorDialogResult>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public ObservableCollection<TraverseEditorRowViewModel> Rows { get; } = new();

    public ICommand PickStartingPointCommand { get; }

    public ICommand PickBackSightCommand { get; }

    public ICommand OkCommand { get; }

    public ICommand CloseCommand { get; }

    public ICommand AdjustCommand { get; }

    public ICommand DrawCommand { get; }

    public ICommand ReadCommand { get; }

    public ICommand WriteCommand { get; }

    /// <summary>
    /// ByTraverse and SetAlongBoundary switch each other off only when one is turned on. Turning
    /// one off does not turn the other on, so both can be false. The reverse assignment ends the
    /// chain because the other setter then sees a false value and does nothing more.
    /// </summary>
    public bool ByTraverse
    {
        get => byTraverse;
        set
        {
            if (SetProperty(ref byTraverse, value, nameof(ByTraverse)) && value)
            {
                SetAlongBoundary = false;
                NotifyTraverseRelatedPropertiesChanged();
            }
        }
    }

    public bool SetAlongBoundary
    {
        get => setAlongBoundary;
        set
        {
            if (SetProperty(ref setAlongBoundary, value, nameof(SetAlongBoundary)) && value)
            {
                ByTraverse = false;
                NotifyTraverseRelatedPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Turning Encoding on switches PickOnScreen off. It then copies the starting station number
    /// into the first row and recalculates all rows. Turning it off leaves the rows and totals as
    /// they were.
    /// </summary>
    public bool Encoding
    {
        get => encoding;
        set
        {
            if (SetProperty(ref encoding, value, nameof(Encoding)) && value)
            {
                PickOnScreen = false;
                NotifyTraverseRelatedPropertiesChanged();
                EnsureStartingRowFromStationNumber();
                RecalculateGeneratedNeighbors();
            }
        }
    }

    public bool PickOnScreen
    {
        get => pickOnScreen;
        set
        {
            if (SetProperty(ref pickOnScreen, value, nameof(PickOnScreen)) && value)
            {
                Encoding = false;
                NotifyTraverseRelatedPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Compass and transit exclude each other in the same way. They affect only which rule Adjust
    /// applies; nothing is recalculated here.
    /// </summary>
    public bool CompassAdjustment
    {
        get => compassAdjustment;
        set
        {
            if (SetProperty(ref compassAdjustment, value, nameof(CompassAdjustment)) && value)
            {
                TransitAdjustment = false;
            }
        }
    }

    public bool TransitAdjustment
    {
        get => transitAdjustment;
        set
        {
            if (SetProperty(ref transitAdjustment, value, nameof(TransitAdjustment)) && value)
            {
                CompassAdjustment = false;
            }
        }
    }

    public string LoopNumber
    {
        get => loopNumber;
        set => SetProperty(ref loopNumber, value ?? string.Empty, nameof(LoopNumber));
    }

    /// <summary>
    /// A changed station number is copied into the first row and renumbers every row. Text that
    /// does not parse as an integer makes the pass clear the totals instead.
    /// </summary>
    public string StartingTraverseNumber
    {
        get => startingTraverseNumber;
        set
        {
            if (SetProperty(ref startingTraverseNumber, value ?? string.Empty, nameof(StartingTraverseNumber)))
            {
                EnsureStartingRowFromStationNumber();
                RecalculateGeneratedNeighbors();
            }
        }
    }

    /// <summary>
    /// Starting northing and easting are parsed together with their label prefix, so either one
    /// changing triggers a full recalculation.
    /// </summary>
    public string StartingNorthing
    {
        get => startingNorthing;
        set
        {
            if (SetProperty(ref startingNorthing, value ?? string.Empty, nameof(StartingNorthing)))
            {
                RecalculateGeneratedNeighbors();
            }
        }
    }

    public string StartingEasting
    {
        get => startingEasting;
        set
        {
            if (SetProperty(ref startingEasting, value ?? string.Empty, nameof(StartingEasting)))
            {
                RecalculateGeneratedNeighbors();
            }
        }
    }

    public string BackSightNorthing
    {
        get => backSightNorthing;
        set => SetProperty(ref backSightNorthing, value ?? string.Empty, nameof(BackSightNorthing));
    }

    public string BackSightEasting
    {
        get => backSightEasting;
        set => SetProperty(ref backSightEasting, value ?? string.Empty, nameof(BackSightEasting));
    }

    public string TotalLength
    {
        get => totalLength;
        set => SetProperty(ref totalLength, value ?? string.Empty, nameof(TotalLength));
    }

    public string ErrorNorthing
    {
        get => errorNorthing;
        set => SetProperty(ref errorNorthing, value ?? string.Empty, nameof(ErrorNorthing));
    }

    public string ErrorEasting
    {
        get => errorEasting;
        set => SetProperty(ref errorEasting, value ?? string.Empty, nameof(ErrorEasting));
    }

    public string LinearError
    {
        get => linearError;
        set => SetProperty(ref linearError, value ?? string.Empty, nameof(LinearError));
    }

    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value ?? string.Empty, nameof(StatusText));
    }

    /// <summary>
    /// These read-only flags are computed on each read. Their change notifications come only from
    /// NotifyTraverseRelatedPropertiesChanged, so any new condition they depend on must also call
    /// it.
    /// </summary>
    public bool TraverseControlsEnabled => ByTraverse;

    public bool EncodedTraverseControlsEnabled => ByTraverse && Encoding;

    public bool AnalysisControlsEnabled => ByTraverse && Encoding;

    public bool FileOperationsEnabled => ByTraverse;

    public bool ActionButtonsEnabled => ByTraverse;

    /// <summary>
    /// Writes both coordinates as prefixed text in the fixed coordinate format. Each setter
    /// recalculates only if its text actually changed, so the last call makes sure a pass runs even
    /// when the picked point formats to the same text.
    /// </summary>
    public void ApplyStartingPoint(double northing, double easting)
    {
        StartingNorthing = EncodingSettings.NorthingPrefix + northing.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
        StartingEasting = EncodingSettings.EastingPrefix + easting.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
        RecalculateGeneratedNeighbors();
    }

    public void ApplyBackSight(double northing, double easting)
    {
        BackSightNorthing = EncodingSettings.NorthingPrefix + northing.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
        BackSightEasting = EncodingSettings.EastingPrefix + easting.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces every row with the given snapshots. Recalculation is suspended so that the clear
    /// and each add, which all fire CollectionChanged, don't each run a pass. A single pass runs
    /// after the flag is reset.
    /// </summary>
    public void LoadRows(IEnumerable<TraverseEditorRowSnapshot> rows)
    {
        suspendRecalculation = true;
        try
        {
            Rows.Clear();
            foreach (var row in rows)
            {
                AddRow(new TraverseEditorRowViewModel
                {
                    StationOccupied = row.StationOccupied,
                    StationObserved = row.StationObserved,
                    Azimuth = row.Azimuth,
                    Distance = row.Distance,
                    Northing = row.Northing,
                    Easting = row.Easting
                });
            }

            // An empty input still leaves three blank rows, so code that indexes Rows[0] can rely
            // on at least one row.
            EnsureDefaultRows();
        }
        finally
        {
            suspendRecalculation = false;
        }

        RecalculateGeneratedNeighbors();
    }

    public TraverseEditorDialogResult BuildResult(TraverseEditorDialogAction action)
    {
        return new TraverseEditorDialogResult(action, CreateSnapshot());
    }

    /// <summary>
    /// Copies every option, every text field and each row's six text values into a new row array.
    /// Later edits to the rows don't change a snapshot already built.
    /// </summary>
    public TraverseEditorDialogSnapshot CreateSnapshot()
    {
        return new TraverseEditorDialogSnapshot(
            ByTraverse,
            SetAlongBoundary,
            Encoding,
            PickOnScreen,
            CompassAdjustment,
            TransitAdjustment,
            LoopNumber,
            StartingTraverseNumber,
            StartingNorthing,
            StartingEasting,
            BackSightNorthing,
            BackSightEasting,
            TotalLength,
            ErrorNorthing,
            ErrorEasting,
            LinearError,
            Rows.Select(row => new TraverseEditorRowSnapshot(row.StationOccupied, row.StationObserved, row.Azimuth, row.Distance, row.Northing, row.Easting)).ToArray());
    }

    /// <summary>
    /// Adds three blank rows only when there are none; it never trims or tops up a shorter list.
    /// </summary>
    private void EnsureDefaultRows()
    {
        if (Rows.Count > 0)
        {
            return;
        }

        for (var i = 0; i < 3; i++)
        {
            AddRow(new TraverseEditorRowViewModel());
        }
    }

    /// <summary>
    /// Every row must be added through here. The PropertyChanged subscription is what makes edits
    /// inside a row trigger recalculation.
    /// </summary>
    private void AddRow(TraverseEditorRowViewModel row)
    {
        row.PropertyChanged += OnRowPropertyChanged;
        Rows.Add(row);
    }

    /// <summary>
    /// Raises change notifications for all five enabled flags, because each of them depends on
    /// ByTraverse and some also on Encoding.
    /// </summary>
    private void NotifyTraverseRelatedPropertiesChanged()
    {
        OnPropertyChanged(nameof(TraverseControlsEnabled));
        OnPropertyChanged(nameof(EncodedTraverseControlsEnabled));
        OnPropertyChanged(nameof(AnalysisControlsEnabled));
        OnPropertyChanged(nameof(FileOperationsEnabled));
        OnPropertyChanged(nameof(ActionButtonsEnabled));
        // When traverse mode is off, the misclosure totals no longer apply to what is shown, so
        // they are blanked.
        if (!ByTraverse)
        {
            TotalLength = string.Empty;
            ErrorNorthing = string.Empty;
            ErrorEasting = string.Empty;
            LinearError = string.Empty;
        }
    }

    /// <summary>
    /// Does nothing unless Encoding is on and a station number has been entered. Writing Rows[0]
    /// raises a row change, which may itself start a recalculation.
    /// </summary>
    private void EnsureStartingRowFromStationNumber()
    {
        if (!Encoding || string.IsNullOrWhiteSpace(StartingTraverseNumber))
        {
            return;
        }

        EnsureDefaultRows();
        Rows[0].StationOccupied = StartingTraverseNumber;
    }

    /// <summary>
    /// Runs only when Encoding is on and no other pass is in progress. It walks the rows in order,
    /// keeping a running position that starts at the parsed start point. Each leg that has a usable
    /// azimuth and distance moves that position through ApplyTraverseVector and writes the result
    /// into the row. The misclosure is then the final position minus the start.
    /// </summary>
    private void RecalculateGeneratedNeighbors()
    {
        if (suspendRecalculation || !Encoding)
        {
            return;
        }

        // All three inputs must parse, the coordinates with their label prefix and the station
        // number as an invariant-culture integer. If any fails, the old totals are cleared so they
        // can't describe outdated input.
        if (!TraverseDrawingBuilder.TryParseLabeledNumber(StartingNorthing, EncodingSettings.NorthingPrefix, out var baseNorthing) ||
            !TraverseDrawingBuilder.TryParseLabeledNumber(StartingEasting, EncodingSettings.EastingPrefix, out var baseEasting) ||
            !int.TryParse(StartingTraverseNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var firstStation))
        {
            ClearDerivedTotals();
            return;
        }

        suspendRecalculation = true;
        try
        {
            var traverseLength = 0.0;
            var currentNorthing = baseNorthing;
            var currentEasting = baseEasting;
            var hasCalculatedPoint = false;

            for (var i = 0; i < Rows.Count; i++)
            {
                var row = Rows[i];
                // Station numbers are always overwritten in sequence, while a non-blank observed
                // station is kept. For example, with a first station of 100, row 0 occupies 100
                // and, if blank, observes 101, and row 2 occupies 102 and observes 103.
                row.StationOccupied = (firstStation + i).ToString(CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(row.StationObserved))
                {
                    row.StationObserved = (firstStation + i + 1).ToString(CultureInfo.InvariantCulture);
                }

                // A row with no usable leg has its coordinates blanked and is skipped without
                // moving the running position. The next valid leg therefore continues from the
                // last computed point.
                if (!TryParseAngle(row.Azimuth, out var azimuth) ||
                    !double.TryParse(row.Distance, NumberStyles.Float, CultureInfo.InvariantCulture, out var distance))
                {
                    row.Northing = string.Empty;
                    row.Easting = string.Empty;
                    continue;
                }

                (currentNorthing, currentEasting) = ApplyTraverseVector(currentNorthing, currentEasting, azimuth, distance);
                row.Northing = currentNorthing.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
                row.Easting = currentEasting.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
                traverseLength += distance;
                hasCalculatedPoint = true;
            }

            // With no valid leg at all, the running position is still the start point. Showing a
            // zero misclosure would be misleading, so the totals are cleared instead.
            if (!hasCalculatedPoint)
            {
                ClearDerivedTotals();
                return;
            }

            // The misclosure is measured back to the start point, which treats the traverse as a
            // closed loop. For example, an error of 3 in northing and 4 in easting gives a linear
            // error of sqrt(9 + 16) = 5.
            var errorNorthing = currentNorthing - baseNorthing;
            var errorEasting = currentEasting - baseEasting;
            TotalLength = traverseLength.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
            ErrorNorthing = errorNorthing.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
            ErrorEasting = errorEasting.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
            LinearError = Math.Sqrt((errorNorthing * errorNorthing) + (errorEasting * errorEasting)).ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
        }
        finally
        {
            suspendRecalculation = false;
        }
    }

    private void ClearDerivedTotals()
    {
        TotalLength = string.Empty;
        ErrorNorthing = string.Empty;
        ErrorEasting = string.Empty;
        LinearError = string.Empty;
    }

    /// <summary>
    /// Reads a compact degrees-minutes-seconds form in which the text after the single dot holds at
    /// least four digits. The first two digits are minutes and the next two are seconds; anything
    /// after them is ignored. For example, "45.3015" gives 45 + 30/60 + 15/3600 ≈ 45.5042. Any
    /// other text is parsed as plain decimal degrees, so "45.5" means 45.5.
    /// </summary>
    private static bool TryParseAngle(string text, out double degrees)
    {
        degrees = 0.0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = text.Split('.');
        // A fraction shorter than four digits, or text with more than one dot, fails this test and
        // falls through to the decimal parse below.
        if (parts.Length == 2 &&
            parts[1].Length >= 4 &&
            int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) &&
            int.TryParse(parts[1][..2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) &&
            int.TryParse(parts[1].Substring(2, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s))
        {
            degrees = d + (m / 60.0) + (s / 3600.0);
            return true;
        }

        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out degrees);
    }

    /// <summary>
    /// Converts the azimuth to radians and subtracts both leg components from the current position.
    /// For example, azimuth 90 and distance 5 from (100, 50) gives roughly (100, 45).
    /// RecalculateGeneratedNeighbors and BuildAdjustedPoints use this to write row coordinates.
    /// </summary>
    private static (double Northing, double Easting) ApplyTraverseVector(double northing, double easting, double azimuthDegrees, double distance)
    {
        var azimuthRadians = azimuthDegrees * Math.PI / 180.0;
        var deltaNorthing = -distance * Math.Cos(azimuthRadians);
        var deltaEasting = distance * Math.Sin(azimuthRadians);
        return (northing + deltaNorthing, easting - deltaEasting);
    }

    /// <summary>
    /// Checks, in order, that an adjustment rule is chosen, that the start coordinates parse, that
    /// there are at least two valid legs and that their total length is positive, reporting the
    /// first failure in StatusText. It then computes open-traverse coordinates, takes the closing
    /// error against the start, and corrects each leg's azimuth and distance. Unlike the automatic
    /// pass, it does not require Encoding.
    /// </summary>
    private void Adjust(object? parameter)
    {
        StatusText = string.Empty;
        if (!CompassAdjustment && !TransitAdjustment)
        {
            StatusText = "Select an adjustment type first.";
            return;
        }

        if (!TraverseDrawingBuilder.TryParseLabeledNumber(StartingNorthing, EncodingSettings.NorthingPrefix, out var startingNorthing) ||
            !TraverseDrawingBuilder.TryParseLabeledNumber(StartingEasting, EncodingSettings.EastingPrefix, out var startingEasting))
        {
            StatusText = "Enter a numeric starting northing and easting before adjusting.";
            return;
        }

        // The points hold only azimuth and distance at this stage; their coordinates start at zero
        // until BuildOpenPoints fills them.
        var points = GetTraversePoints();
        if (points.Count < 2)
        {
            StatusText = "Enter at least two azimuth and distance rows before adjusting.";
            return;
        }

        // The length check also guards the compass rule, which divides each leg length by this
        // total.
        var totalLength = points.Sum(point => point.Distance);
        if (totalLength <= 0)
        {
            StatusText = "Enter traverse distances before adjusting.";
            return;
        }

        // The misclosure is the last open point minus the start, so a loop that closes exactly
        // yields zero errors and leaves every leg unchanged.
        BuildOpenPoints(points, startingNorthing, startingEasting);
        var errorNorthing = points.Last().Northing - startingNorthing;
        var errorEasting = points.Last().Easting - startingEasting;

        if (CompassAdjustment)
        {
            AdjustByCompassRule(points, errorNorthing, errorEasting, totalLength);
        }
        else
        {
            AdjustByTransitRule(points, errorNorthing, errorEasting);
        }

        // Uses the same parse test as GetTraversePoints, so legRows[i] is the row that produced
        // points[i] and the two lists have the same length.
        var legRows = Rows.Where(row => TryParseAngle(row.Azimuth, out _) &&
            double.TryParse(row.Distance, NumberStyles.Float, CultureInfo.InvariantCulture, out _)).ToList();
        // Writing azimuths and distances raises row changes; suspension keeps those from starting
        // automatic passes partway through the write-back.
        suspendRecalculation = true;
        try
        {
            for (var i = 0; i < points.Count; i++)
            {
                legRows[i].Azimuth = FormatAngle(points[i].Azimuth);
                legRows[i].Distance = points[i].Distance.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
            }

            // Reads back the text just written, so the coordinates follow the formatted, rounded
            // azimuths and distances rather than the exact adjusted values.
            BuildAdjustedPoints(startingNorthing, startingEasting, Rows.Count);
        }
        finally
        {
            suspendRecalculation = false;
        }

        // Runs after suspension ends, and computes the totals from the row text rather than from
        // the adjusted points.
        UpdateErrorFields(startingNorthing, startingEasting);
        StatusText = "Adjustment applied.";
    }

    /// <summary>
    /// Collects only rows whose azimuth and distance both parse, in row order. Blank or invalid
    /// rows are silently left out.
    /// </summary>
    private List<TraversePoint> GetTraversePoints()
    {
        var points = new List<TraversePoint>();
        foreach (var row in Rows)
        {
            if (!TryParseAngle(row.Azimuth, out var azimuth) ||
                !double.TryParse(row.Distance, NumberStyles.Float, CultureInfo.InvariantCulture, out var distance))
            {
                continue;
            }

            points.Add(new TraversePoint(0, 0, azimuth, distance));
        }

        return points;
    }

    /// <summary>
    /// Accumulates the legs from the start point, adding distance times cos(azimuth) to northing
    /// and distance times sin(azimuth) to easting, and stores the running position in each point.
    /// </summary>
    private static void BuildOpenPoints(List<TraversePoint> points, double startingNorthing, double startingEasting)
    {
        var northing = startingNorthing;
        var easting = startingEasting;
        for (var i = 0; i < points.Count; i++)
        {
            var azimuthRadians = points[i].Azimuth * Math.PI / 180d;
            var deltaNorthing = points[i].Distance * Math.Cos(azimuthRadians);
            var deltaEasting = points[i].Distance * Math.Sin(azimuthRadians);
            northing += deltaNorthing;
            easting += deltaEasting;
            points[i].Northing = northing;
            points[i].Easting = easting;
        }
    }

    /// <summary>
    /// The compass rule corrects each leg's northing and easting components in proportion to its
    /// share of the total length. The corrected components are then turned back into a distance,
    /// and into an azimuth normalized to the range 0 to 360.
    /// </summary>
    private static void AdjustByCompassRule(List<TraversePoint> points, double errorNorthing, double errorEasting, double totalLength)
    {
        for (var i = 0; i < points.Count; i++)
        {
            var azimuthRadians = points[i].Azimuth * Math.PI / 180d;
            var deltaNorthing = points[i].Distance * Math.Cos(azimuthRadians);
            var deltaEasting = points[i].Distance * Math.Sin(azimuthRadians);
            // For example, a leg of 40 in a total of 100, with a northing error of 0.5, has 0.5 ×
            // 0.4 = 0.2 subtracted from its northing component.
            var ratio = points[i].Distance / totalLength;
            var adjustedNorthing = deltaNorthing - (errorNorthing * ratio);
            var adjustedEasting = deltaEasting - (errorEasting * ratio);
            points[i].Distance = Math.Sqrt(Math.Pow(adjustedNorthing, 2) + Math.Pow(adjustedEasting, 2));
            // Atan2 returns values from -180 to 180 degrees. Adding 360 and taking the remainder
            // maps them into the range 0 to 360; for example, -90 becomes 270.
            points[i].Azimuth = (Math.Atan2(adjustedEasting, adjustedNorthing) * 180d / Math.PI + 360d) % 360d;
        }
    }

    /// <summary>
    /// The transit rule shares each axis's error in proportion to the absolute size of each leg's
    /// component on that axis, not to leg length. The first loop totals those absolute components
    /// for both axes.
    /// </summary>
    private static void AdjustByTransitRule(List<TraversePoint> points, double errorNorthing, double errorEasting)
    {
        var absoluteNorthing = 0.0;
        var absoluteEasting = 0.0;
        foreach (var point in points)
        {
            var azimuthRadians = point.Azimuth * Math.PI / 180d;
            absoluteNorthing += Math.Abs(point.Distance * Math.Cos(azimuthRadians));
            absoluteEasting += Math.Abs(point.Distance * Math.Sin(azimuthRadians));
        }

        for (var i = 0; i < points.Count; i++)
        {
            var azimuthRadians = points[i].Azimuth * Math.PI / 180d;
            var deltaNorthing = points[i].Distance * Math.Cos(azimuthRadians);
            var deltaEasting = points[i].Distance * Math.Sin(azimuthRadians);
            // When an axis has no total movement, no correction is applied on that axis, which
            // avoids dividing by zero. For example, with component sums of 60 and a leg component
            // of 15, the leg takes a quarter of the error.
            var northingAdjustment = absoluteNorthing <= 0 ? 0 : errorNorthing * Math.Abs(deltaNorthing) / absoluteNorthing;
            var eastingAdjustment = absoluteEasting <= 0 ? 0 : errorEasting * Math.Abs(deltaEasting) / absoluteEasting;
            var adjustedNorthing = deltaNorthing - northingAdjustment;
            var adjustedEasting = deltaEasting - eastingAdjustment;
            points[i].Distance = Math.Sqrt(Math.Pow(adjustedNorthing, 2) + Math.Pow(adjustedEasting, 2));
            points[i].Azimuth = (Math.Atan2(adjustedEasting, adjustedNorthing) * 180d / Math.PI + 360d) % 360d;
        }
    }

    /// <summary>
    /// Walks the rows from the start point, as the automatic pass does, but leaves unparseable rows
    /// unchanged instead of blanking them. The count limit is clamped to Rows.Count, so a larger
    /// value cannot index past the end.
    /// </summary>
    private void BuildAdjustedPoints(double startingNorthing, double startingEasting, int count)
    {
        var northing = startingNorthing;
        var easting = startingEasting;
        for (var i = 0; i < Math.Min(count, Rows.Count); i++)
        {
            var row = Rows[i];
            if (!TryParseAngle(row.Azimuth, out var azimuth) ||
                !double.TryParse(row.Distance, NumberStyles.Float, CultureInfo.InvariantCulture, out var distance))
            {
                continue;
            }

            (northing, easting) = ApplyTraverseVector(northing, easting, azimuth, distance);
            row.Northing = northing.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
            row.Easting = easting.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Totals every parseable distance, including rows whose coordinates are blank. The error is
    /// measured from the last row that holds both coordinates, back to the start point.
    /// </summary>
    private void UpdateErrorFields(double startingNorthing, double startingEasting)
    {
        var totalLength = 0.0;
        TraverseEditorRowViewModel? lastCalculatedRow = null;
        foreach (var row in Rows)
        {
            if (double.TryParse(row.Distance, NumberStyles.Float, CultureInfo.InvariantCulture, out var distance))
            {
                totalLength += distance;
            }

            if (!string.IsNullOrWhiteSpace(row.Northing) && !string.IsNullOrWhiteSpace(row.Easting))
            {
                lastCalculatedRow = row;
            }
        }

        // Totals are cleared when no row has coordinates or when the stored coordinate text
        // doesn't parse as a plain number.
        if (lastCalculatedRow == null ||
            !double.TryParse(lastCalculatedRow.Northing, NumberStyles.Float, CultureInfo.InvariantCulture, out var finalNorthing) ||
            !double.TryParse(lastCalculatedRow.Easting, NumberStyles.Float, CultureInfo.InvariantCulture, out var finalEasting))
        {
            ClearDerivedTotals();
            return;
        }

        var errorNorthing = finalNorthing - startingNorthing;
        var errorEasting = finalEasting - startingEasting;
        TotalLength = totalLength.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
        ErrorNorthing = errorNorthing.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
        ErrorEasting = errorEasting.ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
        LinearError = Math.Sqrt((errorNorthing * errorNorthing) + (errorEasting * errorEasting)).ToString(EncodingSettings.CoordinateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Truncates to whole degrees and minutes and rounds the seconds, then joins them with
    /// EncodingSettings.DmsDivisor and pads minutes and seconds to two digits. For example,
    /// 45.50417 becomes 45, 30 and 15.
    /// </summary>
    private static string FormatAngle(double degrees)
    {
        var wholeDegrees = (int)degrees;
        var decimalPart = degrees - wholeDegrees;
        var minutes = (int)(decimalPart * 60);
        var seconds = (int)Math.Round(((decimalPart * 60) - minutes) * 60);
        // Rounding can give 60 seconds, so the carry moves into minutes and then degrees. For
        // example, 10.99999 gives 59 minutes and a rounded 60 seconds, which becomes 11 degrees,
        // 00 minutes and 00 seconds.
        if (seconds == 60)
        {
            seconds = 0;
            minutes += 1;
            if (minutes == 60)
            {
                minutes = 0;
                wholeDegrees += 1;
            }
        }

        return $"{wholeDegrees}{EncodingSettings.DmsDivisor}{minutes:00}{seconds:00}";
    }

    /// <summary>
    /// Each command handler only reports its action and a fresh snapshot through RequestClose; the
    /// subscriber carries out the work.
    /// </summary>
    private void PickStartingPoint(object? parameter)
    {
        requestClose?.Invoke(BuildResult(TraverseEditorDialogAction.PickStartingPoint));
    }

    private void PickBackSight(object? parameter)
    {
        requestClose?.Invoke(BuildResult(TraverseEditorDialogAction.PickBackSight));
    }

    private void Ok(object? parameter)
    {
        requestClose?.Invoke(BuildResult(TraverseEditorDialogAction.Save));
    }

    private void Draw(object? parameter)
    {
        requestClose?.Invoke(BuildResult(TraverseEditorDialogAction.Recalculate));
    }

    private void Read(object? parameter)
    {
        requestClose?.Invoke(BuildResult(TraverseEditorDialogAction.Edit));
    }

    private void Close(object? parameter)
    {
        requestClose?.Invoke(BuildResult(TraverseEditorDialogAction.Close));
    }

    private void Write(object? parameter)
    {
        requestClose?.Invoke(BuildResult(TraverseEditorDialogAction.TraverseCoordinates));
    }

    /// <summary>
    /// Any add, remove or clear of rows reruns the pass, unless a load or another pass has
    /// suspended it.
    /// </summary>
    private void OnRowsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RecalculateGeneratedNeighbors();
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only station, azimuth and distance edits trigger a pass. Northing and Easting are
        // excluded, so the coordinates written by a pass don't start another one.
        if (e.PropertyName is nameof(TraverseEditorRowViewModel.StationOccupied) or nameof(TraverseEditorRowViewModel.Azimuth) or nameof(TraverseEditorRowViewModel.Distance))
        {
            RecalculateGeneratedNeighbors();
        }
    }

    /// <summary>
    /// Mutable working record for Adjust. BuildOpenPoints fills in its coordinates, and the
    /// adjustment rules then overwrite its azimuth and distance in place.
    /// </summary>
    private sealed class TraversePoint
    {
        public TraversePoint(double northing, double easting, double azimuth, double distance)
        {
            Northing = northing;
            Easting = easting;
            Azimuth = azimuth;
            Distance = distance;
        }

        public double Northing { get; set; }

        public double Easting { get; set; }

        public double Azimuth { get; set; }

        public double Distance { get; set; }
    }
}
