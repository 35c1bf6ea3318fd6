/*
 * Generates a synthetic moving position for demonstration. StartTrackingAsync launches a
 * background loop that, once per second, computes a point on an 18 m circle around the base
 * coordinates. It stores that point as LatestLocation and publishes it through the broadcaster
 * exposed as LocationChanged. StopTrackingAsync cancels the loop, waits for it and disposes the
 * token source, after which tracking can start again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ParcelImport;
using Core;

namespace LicenseGuard;

public sealed class SimulatedLocationProvider : IParcelLocationSource
{
    private readonly PositionBroadcaster _buffer = new();
    private CancellationTokenSource? _cts;
    private Task? _runTask;
    private double _baseLatitude = 14.5995;
    private double _baseLongitude = 120.9842;
    private LocationFix? _latestLocation;

    public string Name => "Demo Mover";

    public bool IsSupported => true;

    public IObservable<LocationFix> LocationChanged => _buffer;

    public LocationFix? LatestLocation
    {
        get => _latestLocation;
        private set => _latestLocation = value;
    }

    public double BaseLatitude
    {
        get => _baseLatitude;
        set => _baseLatitude = value;
    }

    public double BaseLongitude
    {
        get => _baseLongitude;
        set => _baseLongitude = value;
    }

    public Task StartTrackingAsync(CancellationToken cancellationToken)
    {
        // A loop that is still running makes a repeated start do nothing.
        if (_runTask is { IsCompleted: false })
        {
            return Task.CompletedTask;
        }

        // The linked source lets either the caller's token or StopTrackingAsync end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runTask = Task.Run(() => RunSimulationAsync(_cts!.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopTrackingAsync()
    {
        if (_cts == null)
        {
            return;
        }

        await _cts.CancelAsync();

        try
        {
            if (_runTask != null)
            {
                // Awaiting the loop surfaces the cancellation thrown by Task.Delay, which the
                // catch below absorbs.
                await _runTask;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _runTask = null;
            _cts!.Dispose();
            _cts = null;
        }
    }

    private async Task RunSimulationAsync(CancellationToken ct)
    {
        double angleDegrees = 0;

        while (!ct.IsCancellationRequested)
        {
            double radiusMeters = 18;
            // Position advances 0.18 rad per tick while heading advances 22.5°, so the heading
            // does not follow the motion; tick 4, for example, reports heading 90.
            double headingDegrees = angleDegrees * 22.5 % 360;
            double radians = angleDegrees * 0.18;
            double offsetNorth = Math.Sin(radians) * radiusMeters;
            double offsetEast = Math.Cos(radians) * radiusMeters;

            // One degree of latitude is taken as 111320 m, and a degree of longitude shrinks by
            // cos(latitude), to about 107,700 m at the default base; the base is read each tick,
            // so changing it moves later points.
            double latitude = _baseLatitude + (offsetNorth / 111320.0);
            double longitude = _baseLongitude + (offsetEast / (111320.0 * Math.Cos(_baseLatitude * Math.PI / 180.0)));

            LatestLocation = new LocationFix
            {
                Latitude = latitude,
                Longitude = longitude,
                AccuracyMeters = 5,
                HeadingDegrees = headingDegrees,
                AltitudeMeters = 12,
                TimestampUtc = DateTime.UtcNow,
                SourceName = Name,
                HasFix = true,
                FixStatusText = "Synthetic demo source"
            };

            _buffer.Publish(LatestLocation);

            angleDegrees += 1.0;
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }
}
