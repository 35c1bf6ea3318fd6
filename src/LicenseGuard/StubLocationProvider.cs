/*
 * Location source that always reports itself unsupported. Starting only raises StatusChanged with
 * that message, stopping does nothing, and LocationChanged and LatestLocation never receive a fix.
 */
using Core;
using ParcelImport;
using GalriNor.App.Localization;

namespace LicenseGuard;

public sealed class StubLocationProvider : IParcelLocationSource
{
    public string Name => AppLocalization.Settings.MockLocationProviderName;
    public bool IsSupported => false;

    public IObservable<LocationFix> LocationChanged => _subject;
    public LocationFix? LatestLocation { get; private set; }
    public event Action<string>? StatusChanged;

    public Task StartTrackingAsync(CancellationToken cancellationToken)
    {
        StatusChanged?.Invoke(AppLocalization.Settings.LocationProviderUnsupported);
        return Task.CompletedTask;
    }

    public Task StopTrackingAsync() => Task.CompletedTask;

    private readonly PositionBroadcaster _subject = new();
}
