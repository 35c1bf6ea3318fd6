/*
 * Holds the state of a sideshot encoder dialog: station northing and easting strings plus editable
 * rows of azimuth, distance, description and computed coordinates. Whenever a station coordinate
 * or a row's azimuth or distance changes, Recalculate parses the station and offsets each fully
 * parsable row through SideshotEncoder, writing the formatted result back into the row. The
 * constructor builds six blank rows, then optionally replaces them from a prior request. Each of
 * the three commands raises RequestClose with an action and a snapshot of the non-empty rows, so
 * the caller can reopen the dialog from that snapshot.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using App.LotAdjustment;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

/// <summary>
/// ViewModel para o diálogo do Codificador de Irradiadas.
/// </summary>
public sealed class SideshotEncoderDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Number of decimals used in every "F" format string. It is clamped so a negative input
    /// becomes 0.
    /// </summary>
    private readonly int _coordinatePrecision;
    /// <summary>
    /// Station defaults come from StringTable, and the setters fall back to the same text when
    /// given blank input, so the station strings are never empty.
    /// </summary>
    private string _stationNorthing = StringTable.CachedText12515();
    private string _stationEasting = StringTable.CachedText12516();
    private string _statusText = string.Empty;
    /// <summary>
    /// Private backing delegate, so that only this class can invoke the close request exposed
    /// through RequestClose.
    /// </summary>
    private Action<SideshotEncoderDialogResult>? _requestClose;

    public SideshotEncoderDialogViewModel(
        int coordinatePrecision = 3,
        SideshotEncoderRequest? initialRequest = null)
    {
        // For example, precision 3 formats 1234.56789 as "1234.568", and -2 becomes 0, giving
        // "F0".
        _coordinatePrecision = Math.Max(0, coordinatePrecision);
        // Starts with six empty rows, the same minimum that LoadRequest pads back to.
        for (var index = 0; index < 6; index++)
        {
            AddRow();
        }

        if (initialRequest is not null)
        {
            LoadRequest(initialRequest);
        }

        PickStationCommand = new RelayCommand(OnPick);
        OkCommand = new RelayCommand(OnOk);
        CloseCommand = new RelayCommand(OnClose);
    }

    public event Action<SideshotEncoderDialogResult>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public ObservableCollection<SideshotEncoderRow> Rows { get; } = [];

    public ICommand PickStationCommand { get; }

    public ICommand OkCommand { get; }

    public ICommand CloseCommand { get; }

    /// <summary>
    /// Coordenada Norte da estação.
    /// </summary>
    public string StationNorthing
    {
        get => _stationNorthing;
        set
        {
            // Recalculate runs only when SetProperty reports a real change, so assigning the same
            // text does not trigger a recompute.
            if (SetProperty(ref _stationNorthing, string.IsNullOrWhiteSpace(value) ? StringTable.CachedText12515() : value))
            {
                Recalculate();
            }
        }
    }

    /// <summary>
    /// Coordenada Leste da estação.
    /// </summary>
    public string StationEasting
    {
        get => _stationEasting;
        set
        {
            if (SetProperty(ref _stationEasting, string.IsNullOrWhiteSpace(value) ? StringTable.CachedText12516() : value))
            {
                Recalculate();
            }
        }
    }

    /// <summary>
    /// Mensagem curta de estado do diálogo.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Aplica o ponto escolhido no canvas à estação do diálogo.
    /// </summary>
    public void LoadStation(ScPoint point)
    {
        // Uses invariant culture so the text matches what SideshotEncoder.TryParseCoordinate reads
        // back; each assignment triggers Recalculate through the setter.
        StationNorthing = point.PreciseY.ToString($"F{_coordinatePrecision}", CultureInfo.InvariantCulture);
        StationEasting = point.PreciseX.ToString($"F{_coordinatePrecision}", CultureInfo.InvariantCulture);
        StatusText = string.Empty;
    }

    /// <summary>
    /// Snapshot handed to the caller. Rows with no text in any field are dropped, so blank padding
    /// rows are not carried over.
    /// </summary>
    private SideshotEncoderRequest BuildRequest()
    {
        return new SideshotEncoderRequest
        {
            StationNorthing = StationNorthing,
            StationEasting = StationEasting,
            Rows = Rows
                .Where(static row => row.HasAnyValue)
                .Select(static row => new SideshotEncoderRowSnapshot(row.Azimuth, row.Distance, row.Description, row.Northing, row.Easting))
                .ToList()
        };
    }

    /// <summary>
    /// Setting the station strings may already trigger Recalculate, but the rows are replaced
    /// afterwards, so the final Recalculate call is the one that fills the loaded rows.
    /// </summary>
    private void LoadRequest(SideshotEncoderRequest request)
    {
        StationNorthing = request.StationNorthing;
        StationEasting = request.StationEasting;
        Rows.Clear();
        foreach (var row in request.Rows)
        {
            AddRow(row);
        }

        // Pads to at least six rows. A request with more rows keeps all of them.
        while (Rows.Count < 6)
        {
            AddRow();
        }

        Recalculate();
    }

    private void AddRow(SideshotEncoderRowSnapshot? snapshot = null)
    {
        var row = snapshot is null
            ? new SideshotEncoderRow()
            : new SideshotEncoderRow(snapshot);
        // Subscribes every row, including padding rows, so typing an azimuth or distance anywhere
        // recomputes all rows.
        row.AzimuthDistanceChanged += Recalculate;
        Rows.Add(row);
    }

    private void Recalculate()
    {
        // If either station value does not parse, no row is touched and previously computed
        // coordinates stay as they were.
        if (!SideshotEncoder.TryParseCoordinate(StationNorthing, out var northing) || !SideshotEncoder.TryParseCoordinate(StationEasting, out var easting))
        {
            return;
        }

        foreach (var row in Rows)
        {
            if (string.IsNullOrWhiteSpace(row.Azimuth) || string.IsNullOrWhiteSpace(row.Distance))
            {
                continue;
            }

            // Rows whose distance or azimuth fails to parse are skipped and also keep their old
            // Northing and Easting.
            if (!SideshotEncoder.TryParseDecimalDegrees(row.Distance, out var distance) || !SideshotEncoder.TryParseAngle(row.Azimuth, out var azimuth))
            {
                continue;
            }

            // Only rows that parse get new coordinates, formatted with the same precision as the
            // station.
            var (pointNorthing, pointEasting) = SideshotEncoder.OffsetPoint(northing, easting, azimuth, distance);
            row.SetCoordinates(
                pointNorthing.ToString($"F{_coordinatePrecision}", CultureInfo.InvariantCulture),
                pointEasting.ToString($"F{_coordinatePrecision}", CultureInfo.InvariantCulture));
        }
    }

    private void OnPick(object? _)
    {
        _requestClose?.Invoke(new SideshotEncoderDialogResult(SideshotEncoderDialogAction.PickStation, BuildRequest()));
    }

    private void OnOk(object? _)
    {
        _requestClose?.Invoke(new SideshotEncoderDialogResult(SideshotEncoderDialogAction.Ok, BuildRequest()));
    }

    private void OnClose(object? _)
    {
        _requestClose?.Invoke(new SideshotEncoderDialogResult(SideshotEncoderDialogAction.Close, BuildRequest()));
    }
}

/// <summary>
/// Linha editável do codificador de irradiadas.
/// </summary>
public sealed class SideshotEncoderRow : ViewModelBase
{
    public SideshotEncoderRow()
    {
    }

    /// <summary>
    /// Copies the snapshot straight into the fields, so no change notification or recalculation is
    /// raised while the row is being built.
    /// </summary>
    public SideshotEncoderRow(SideshotEncoderRowSnapshot snapshot)
    {
        _azimuth = snapshot.Azimuth;
        _distance = snapshot.Distance;
        _description = snapshot.Description;
        _northing = snapshot.Northing;
        _easting = snapshot.Easting;
    }

    /// <summary>
    /// Raised only by the Azimuth and Distance setters, never by the coordinate or description
    /// setters, so SetCoordinates cannot re-enter Recalculate.
    /// </summary>
    public event Action? AzimuthDistanceChanged;

    private string _azimuth = string.Empty;
    private string _distance = string.Empty;
    private string _description = string.Empty;
    private string _northing = string.Empty;
    private string _easting = string.Empty;

    /// <summary>
    /// Azimute / rumo digitado.
    /// </summary>
    public string Azimuth
    {
        get => _azimuth;
        set
        {
            // Null is stored as an empty string, which keeps HasAnyValue and Recalculate's blank
            // checks consistent.
            if (SetProperty(ref _azimuth, value ?? string.Empty))
            {
                AzimuthDistanceChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Distância digitada.
    /// </summary>
    public string Distance
    {
        get => _distance;
        set
        {
            if (SetProperty(ref _distance, value ?? string.Empty))
            {
                AzimuthDistanceChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Descrição / código.
    /// </summary>
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value ?? string.Empty);
    }

    /// <summary>
    /// Coordenada Norte calculada.
    /// </summary>
    public string Northing
    {
        get => _northing;
        set => SetProperty(ref _northing, value ?? string.Empty);
    }

    /// <summary>
    /// Coordenada Leste calculada.
    /// </summary>
    public string Easting
    {
        get => _easting;
        set => SetProperty(ref _easting, value ?? string.Empty);
    }

    /// <summary>
    /// Indica se a linha tem algum dado preenchido.
    /// </summary>
    public bool HasAnyValue => !string.IsNullOrWhiteSpace(Azimuth)
        || !string.IsNullOrWhiteSpace(Distance)
        || !string.IsNullOrWhiteSpace(Description)
        || !string.IsNullOrWhiteSpace(Northing)
        || !string.IsNullOrWhiteSpace(Easting);

    /// <summary>
    /// Called by Recalculate to write computed values. It passes the property names explicitly
    /// because SetProperty is invoked outside the matching property setters.
    /// </summary>
    public void SetCoordinates(string northing, string easting)
    {
        SetProperty(ref _northing, northing ?? string.Empty, nameof(Northing));
        SetProperty(ref _easting, easting ?? string.Empty, nameof(Easting));
    }
}
