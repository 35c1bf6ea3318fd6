/*
 * Reads NMEA sentences from a serial GNSS receiver on a background task, parses each line into a
 * LocationFix, fills in any accuracy, heading or altitude the new fix lacks from the previous one,
 * and publishes the result through a broadcaster exposed as LocationChanged. Set PortName and
 * BaudRate before StartTrackingAsync, which launches a single read loop under a linked
 * cancellation token. StopTrackingAsync cancels that loop, waits for it, closes the port and
 * clears the token source so tracking can start again. Problems such as an unsupported OS, no
 * selected port, a failed open, no fix or a silent port are reported as text through StatusChanged
 * rather than as exceptions.
 */
using System.IO.Ports;
using Core;
using ParcelImport;
using GalriNor.App.Localization;

namespace LicenseGuard;

public sealed class SerialLocationProvider : IParcelLocationSource
{
    public string Name => AppLocalization.Settings.UsbLocationProviderName;
    public bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();
    public IObservable<LocationFix> LocationChanged => _subject;
    public LocationFix? LatestLocation { get; private set; }
    public string PortName { get; set; } = string.Empty;
    /// <summary>
    /// Read only when the port is opened in RunLoopAsync, so a change takes effect on the next
    /// start.
    /// </summary>
    public int BaudRate { get; set; } = 9600;
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Names are sorted case-insensitively, and any failure while listing ports yields an empty
    /// array instead of an exception.
    /// </summary>
    public static string[] GetAvailablePortNames()
    {
        try
        {
            return SerialPort.GetPortNames().OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns at once while the loop runs on a thread-pool task. A call made while a loop is still
    /// running is ignored, but a finished loop, for example one whose open failed, can be started
    /// again.
    /// </summary>
    public Task StartTrackingAsync(CancellationToken cancellationToken)
    {
        if (!IsSupported)
        {
            StatusChanged?.Invoke(AppLocalization.Settings.LocationProviderUnsupported);
            return Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(PortName))
        {
            StatusChanged?.Invoke(AppLocalization.Settings.UsbGnssPortNotSelected);
            return Task.CompletedTask;
        }

        Task? current = _runTask;
        if (current is { IsCompleted: false })
        {
            return Task.CompletedTask;
        }

        // Linking means either the caller's token or StopTrackingAsync can end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runTask = Task.Run(() => RunLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    /// <summary>
    /// With no run started, this only closes the port. Otherwise it cancels, waits for the loop to
    /// finish, then closes the port and resets the fields StartTrackingAsync checks.
    /// </summary>
    public async Task StopTrackingAsync()
    {
        if (_cts is null)
        {
            CloseSerial();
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
            CloseSerial();
            _runTask = null;
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// ReadLine has no token, so cancellation is seen only between reads; the 1000 ms ReadTimeout
    /// bounds that wait to about a second.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken token)
    {
        try
        {
            // NMEA lines end in CR LF, which is why NewLine is set so ReadLine splits on them.
            _serial = new SerialPort(PortName, BaudRate)
            {
                NewLine = "\r\n",
                ReadTimeout = 1000,
                DtrEnable = true,
                RtsEnable = true
            };
            _serial.Open();
            // Starting the silence timer at open means the five-second warning counts from the
            // moment the port opened.
            _lastGoodSentenceUtc = DateTime.UtcNow;
            StatusChanged?.Invoke(AppLocalization.Messages.UsbGnssOpenedPrefix + PortName + AppLocalization.Messages.UsbGnssOpenedSuffix);

            while (!token.IsCancellationRequested)
            {
                string sentence;
                try
                {
                    sentence = _serial.ReadLine();
                    // Any received line resets the timer, even one that fails to parse.
                    _lastGoodSentenceUtc = DateTime.UtcNow;
                    // A line that starts with '$' but does not parse is reported as no fix, while
                    // other text is dropped without a status message.
                    if (_parser.TryParse(sentence, out LocationFix location, Name))
                    {
                        LatestLocation = MergePrevious(location, LatestLocation);
                        _subject.Publish(LatestLocation);
                    }
                    else if (sentence.StartsWith('$'))
                    {
                        StatusChanged?.Invoke(AppLocalization.Settings.UsbGnssNoFix);
                    }
                }
                catch (TimeoutException)
                {
                    // With a 1 s timeout and no lines arriving, the warning first fires on roughly
                    // the sixth timeout, then on every later timeout until a line arrives.
                    if (DateTime.UtcNow - _lastGoodSentenceUtc > TimeSpan.FromSeconds(5))
                    {
                        StatusChanged?.Invoke(AppLocalization.Settings.UsbGnssNoSentences);
                    }
                }

                await Task.Yield();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any other failure, whether opening or reading, ends the loop with this message and
            // no retry.
            StatusChanged?.Invoke(AppLocalization.Settings.UsbGnssOpenFailed);
        }
        finally
        {
            CloseSerial();
        }
    }

    /// <summary>
    /// Handles a null or already closed port and swallows errors from Close. It always disposes and
    /// clears _serial, because both the loop and StopTrackingAsync call it.
    /// </summary>
    private void CloseSerial()
    {
        try
        {
            if (_serial?.IsOpen == true)
            {
                _serial.Close();
            }
        }
        catch
        {
        }
        finally
        {
            _serial?.Dispose();
            _serial = null;
        }
    }

    /// <summary>
    /// Each missing optional value comes from the previous fix, so a value can persist across many
    /// sentences. Example: next has altitude null and previous has 120, so the merged fix has
    /// altitude 120 with next's position.
    /// </summary>
    private static LocationFix MergePrevious(LocationFix next, LocationFix? previous)
    {
        if (previous is null)
        {
            return next;
        }

        LocationFix merged = next with
        {
            AccuracyMeters = next.AccuracyMeters ?? previous.AccuracyMeters,
            HeadingDegrees = next.HeadingDegrees ?? previous.HeadingDegrees,
            AltitudeMeters = next.AltitudeMeters ?? previous.AltitudeMeters
        };
        return merged;
    }

    private readonly PositionBroadcaster _subject = new();
    private readonly NmeaParser _parser = new();
    private CancellationTokenSource? _cts;
    private Task? _runTask;
    private SerialPort? _serial;
    private DateTime _lastGoodSentenceUtc;
}
