/*
 * A location source starts and stops tracking and publishes LocationFix values; a locator maps a
 * fix to a PositionFix or a failure reason.
 */
namespace ParcelImport;

public interface IParcelLocationSource
{
    string Name { get; }

    bool IsSupported { get; }

    System.Threading.Tasks.Task StartTrackingAsync(System.Threading.CancellationToken cancellationToken);

    System.Threading.Tasks.Task StopTrackingAsync();

    System.IObservable<global::Core.LocationFix> LocationChanged { get; }

    global::Core.LocationFix LatestLocation { get; }
}

public enum SelectionMode
{
    All = 0,
    Layer = 1,
    Select = 2,
}

public interface IParcelLocator
{
    bool TryLocate(global::Core.LocationFix coordinate, out global::Core.PositionFix snapTarget, out string failureReason);
}
