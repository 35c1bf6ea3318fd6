using System.Net.Sockets;
using ParcelImport;

namespace Core;

/// <summary>
/// Reads NMEA sentences line by line from a GNSS receiver that serves them over TCP (Wi-Fi), at
/// the host and port the location settings give, on a background loop.
/// </summary>
public sealed class NmeaTcpClient : IParcelLocationSource
{
    public string Name => nameof(NmeaTcpClient);
    public bool IsSupported => true;
    public IObservable<LocationFix> LocationChanged => _subject;
    public LocationFix? LatestLocation { get; private set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public event Action<string>? StatusChanged;

    public Task StartTrackingAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(Host) || Port is < 1 or > 65_535)
        {
            StatusChanged?.Invoke(Host + ":" + Port);
            return Task.CompletedTask;
        }

        // A second start while the loop is still running is ignored.
        if (_runTask is { IsCompleted: false })
        {
            return Task.CompletedTask;
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runTask = Task.Run(() => RunLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopTrackingAsync()
    {
        if (_cts is null)
        {
            return;
        }

        await _cts.CancelAsync();
        try
        {
            if (_runTask is not null)
            {
                await _runTask;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _runTask = null;
            _cts.Dispose();
            _cts = null;
        }
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(Host, Port, token).ConfigureAwait(false);
            StatusChanged?.Invoke(Host + ":" + Port);
            using var reader = new StreamReader(client.GetStream());
            while (!token.IsCancellationRequested)
            {
                string? sentence = await reader.ReadLineAsync(token).ConfigureAwait(false);
                if (sentence is null)
                {
                    // The receiver closed the connection.
                    break;
                }

                if (_parser.TryParse(sentence, out LocationFix location, Name))
                {
                    LatestLocation = MergePrevious(location, LatestLocation);
                    _subject.Publish(LatestLocation);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            // A failed connection or read ends the loop; there is no retry.
            StatusChanged?.Invoke(ex.Message);
        }
    }

    private static LocationFix MergePrevious(LocationFix next, LocationFix? previous)
    {
        if (previous is null)
        {
            return next;
        }

        // Sentence types carry different fields, so a missing accuracy, heading or altitude keeps
        // the last known value.
        return next with
        {
            AccuracyMeters = next.AccuracyMeters ?? previous.AccuracyMeters,
            HeadingDegrees = next.HeadingDegrees ?? previous.HeadingDegrees,
            AltitudeMeters = next.AltitudeMeters ?? previous.AltitudeMeters
        };
    }

    private readonly PositionBroadcaster _subject = new();
    private readonly NmeaParser _parser = new();
    private CancellationTokenSource? _cts;
    private Task? _runTask;
}
