/*
 * Picks one of four location sources by name, starts it with a fresh cancellation token and routes
 * its fixes into HandleLocation. HandleLocation projects each fix through the injected parcel
 * locator into LatestWorldLocation, with a smoothed heading. Heading-sensor readings feed the same
 * smoother and also rotate the last projected position, throttled by angle and time. Provider,
 * Bluetooth and WiFi settings are copied onto a provider only when StartTrackingAsync runs.
 * Starting and stopping both tear down the previous subscription, token and provider first. Status
 * text goes through SetStatus, which raises StatusChanged only when the text differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Collections;
using LicenseGuard;
using ParcelImport;

namespace Core;

/// <summary>
/// Coordinates the live location overlay with the selectable location providers.
/// </summary>
public sealed class LocationOverlayController
{
	private const string DeviceGpsProviderName = "Device GPS";
	private const string BluetoothNmeaProviderName = "Bluetooth NMEA";
	private const string WifiNmeaProviderName = "WiFi NMEA";
	private const string MockProviderName = "Mock GPS";

	private readonly IReadOnlyList<string> _providerNames;
	/// <summary>
	/// SetBluetoothPort accepts only these rates and replaces any other value with 9600.
	/// </summary>
	private readonly IReadOnlyList<int> _supportedBaudRates = new ArrayReadOnlyList<int>(new[] { 4800, 9_600, 38_400, 115_200 });
	private readonly StubLocationProvider _deviceGpsProvider = new();
	private readonly SerialLocationProvider _bluetoothNmeaProvider = new();
	private readonly NmeaTcpClient _wifiNmeaProvider = new();
	private readonly SimulatedLocationProvider _mockLocationProvider = new();
	private readonly HeadingSensor _headingSensor = new();
	private readonly HeadingSmoother _headingSmoother = new();
	private readonly IParcelLocator _projectionService;
	private CancellationTokenSource? _locationCancellationTokenSource;
	private IDisposable? _locationSubscription;
	private IParcelLocationSource? _activeProvider;
	private HeadingReading? _headingReading;
	private long _lastDirectionUpdateTick = 0;
	private bool _showDirectionCone = true;
	private System.Action? _overlayChanged;
	private Action<string>? _statusChanged;
	private bool _isLocationOverlayEnabled;
	private LocationFix? _latestLocation;
	private PositionFix? _latestWorldLocation;
	private string _statusText = "GPS overlay is off.";
	private string _selectedProviderName;
	private string _bluetoothPortName = string.Empty;
	private int _bluetoothBaudRate = 9_600;
	private string _wifiHost = "0.0.0.0";
	private int _wifiPort;

	public LocationOverlayController(IParcelLocator parcelLocator)
	{
		_projectionService = parcelLocator;
		// Device GPS is listed, and becomes the default first entry, only when the stub provider
		// reports support; otherwise Bluetooth NMEA comes first.
		_providerNames = _deviceGpsProvider.IsSupported
			? new ArrayReadOnlyList<string>(new[] { DeviceGpsProviderName, BluetoothNmeaProviderName, WifiNmeaProviderName, MockProviderName })
			: new ArrayReadOnlyList<string>(new[] { BluetoothNmeaProviderName, WifiNmeaProviderName, MockProviderName });
		SelectedProviderName = ProviderNames[0];
		// Provider status messages reach SetStatus and also raise OverlayChanged.
		_deviceGpsProvider.StatusChanged += OnProviderStatusChanged;
		_bluetoothNmeaProvider.StatusChanged += OnProviderStatusChanged;
		_wifiNmeaProvider.StatusChanged += OnProviderStatusChanged;
		_headingSensor.HeadingChanged += OnObservedHeadingChanged;
	}

	public bool ShowDirectionCone
	{
		get => _showDirectionCone;
		set => _showDirectionCone = value;
	}

	public event System.Action OverlayChanged
	{
		add => _overlayChanged += value;
		remove => _overlayChanged -= value;
	}

	public event Action<string> StatusChanged
	{
		add => _statusChanged += value;
		remove => _statusChanged -= value;
	}

	public bool IsLocationOverlayEnabled
	{
		get => _isLocationOverlayEnabled;
		private set => _isLocationOverlayEnabled = value;
	}

	public string StatusText
	{
		get => _statusText;
		private set => _statusText = value;
	}

	public LocationFix? LatestLocation
	{
		get => _latestLocation;
		private set => _latestLocation = value;
	}

	public PositionFix? LatestWorldLocation
	{
		get => _latestWorldLocation;
		private set => _latestWorldLocation = value;
	}

	public string SelectedProviderName
	{
		get => _selectedProviderName;
		private set => _selectedProviderName = value;
	}

	public string BluetoothPortName
	{
		get => _bluetoothPortName;
		private set => _bluetoothPortName = value;
	}

	public int BluetoothBaudRate
	{
		get => _bluetoothBaudRate;
		private set => _bluetoothBaudRate = value;
	}

	public string WifiHost
	{
		get => _wifiHost;
		private set => _wifiHost = value;
	}

	public int WifiPort
	{
		get => _wifiPort;
		private set => _wifiPort = value;
	}

	public IReadOnlyList<string> ProviderNames => _providerNames;

	public IReadOnlyList<int> SupportedBaudRates => _supportedBaudRates;

	public string[] GetBluetoothPortNames()
	{
		return SerialLocationProvider.GetAvailablePortNames();
	}

	public void SelectProvider(string? providerName)
	{
		if (string.IsNullOrWhiteSpace(providerName))
		{
			return;
		}

		// Matching ignores case and stores the listed spelling, so "wifi nmea" becomes "WiFi
		// NMEA"; an unknown name selects the first provider, whereas null or blank input leaves
		// the selection unchanged.
		SelectedProviderName = _providerNames.FirstOrDefault(candidate => candidate.Equals(providerName, StringComparison.OrdinalIgnoreCase))
			?? _providerNames[0];
	}

	public void SetBluetoothPort(string? portName, int baudRate)
	{
		BluetoothPortName = portName?.Trim() ?? string.Empty;
		// For example, 57600 is not in the list and is stored as 9600.
		BluetoothBaudRate = _supportedBaudRates.Contains(baudRate) ? baudRate : 9_600;
	}

	public void SetWifiEndpoint(string? host, int wifiPort)
	{
		WifiHost = string.IsNullOrWhiteSpace(host) ? "0.0.0.0" : host.Trim();
		// Values outside 1 to 65535, such as 70000, are stored as 0.
		WifiPort = wifiPort is >= 1 and <= 65_535 ? wifiPort : 0;
	}

	public async Task StartTrackingAsync()
	{
		// Releases the previous provider, subscription and token before a new provider is chosen.
		await StopLocationCaptureAsync().ConfigureAwait(false);
		IsLocationOverlayEnabled = true;
		// Clears both fixes so the overlay does not keep showing a position from the previous
		// provider.
		LatestWorldLocation = null;
		LatestLocation = null;
		// SelectedProviderName is always a listed name, so the final fallback is reached only for
		// Mock GPS.
		_activeProvider = SelectedProviderName.Equals(DeviceGpsProviderName, StringComparison.OrdinalIgnoreCase)
			? _deviceGpsProvider
			: SelectedProviderName.Equals(BluetoothNmeaProviderName, StringComparison.OrdinalIgnoreCase)
				? _bluetoothNmeaProvider
				: SelectedProviderName.Equals(WifiNmeaProviderName, StringComparison.OrdinalIgnoreCase)
					? (IParcelLocationSource)_wifiNmeaProvider
					: _mockLocationProvider;
		// Returns before subscribing, so no fixes arrive and OverlayChanged is not raised.
		if (!_activeProvider.IsSupported)
		{
			SetStatus("GPS is unavailable on this device.");
			return;
		}

		if (_activeProvider == _deviceGpsProvider)
		{
			SetStatus("Starting GPS overlay...");
		}
		else if (_activeProvider == _bluetoothNmeaProvider)
		{
			// The port and baud rate are copied only here, so a later SetBluetoothPort call does
			// not affect a running connection.
			_bluetoothNmeaProvider.PortName = BluetoothPortName;
			_bluetoothNmeaProvider.BaudRate = BluetoothBaudRate;
			SetStatus("Connecting to Bluetooth NMEA receiver...");
		}
		else if (_activeProvider == _wifiNmeaProvider)
		{
			_wifiNmeaProvider.Host = WifiHost;
			_wifiNmeaProvider.Port = WifiPort;
			SetStatus($"Listening for WiFi NMEA at {WifiHost}:{WifiPort}...");
		}
		else
		{
			SetStatus("Using development mock GPS.");
		}

		_locationCancellationTokenSource = new CancellationTokenSource();
		// The observer is attached before the provider starts, so fixes raised during startup
		// already reach HandleLocation.
		_locationSubscription = _activeProvider.LocationChanged.Subscribe(new ActionObserver(HandleLocation));
		await _activeProvider.StartTrackingAsync(_locationCancellationTokenSource.Token).ConfigureAwait(false);
		// The heading sensor is used only with device GPS and only while the cone is shown.
		if (_activeProvider == _deviceGpsProvider && ShowDirectionCone && _headingSensor.IsSupported)
		{
			_headingSensor.Refresh();
		}

		_overlayChanged?.Invoke();
	}

	public async Task StopOverlayAsync()
	{
		await StopLocationCaptureAsync().ConfigureAwait(false);
		// LatestLocation is kept, but RefreshLocationOverlay does nothing while the overlay is
		// disabled.
		IsLocationOverlayEnabled = false;
		LatestWorldLocation = null;
		SetStatus("GPS overlay is off.");
		_overlayChanged?.Invoke();
	}

	public void SetDirectionConeVisible(bool isVisible)
	{
		ShowDirectionCone = isVisible;
		if (isVisible)
		{
			// The sensor is refreshed only while device GPS is actively tracking.
			if (ReferenceEquals(_activeProvider, _deviceGpsProvider) && IsLocationOverlayEnabled && _headingSensor.IsSupported)
			{
				_headingSensor.Refresh();
			}
		}
		else
		{
			// Hiding the cone drops the reading and the smoother state, so showing it again starts
			// from fresh sensor data.
			_headingSensor.Reset();
			_headingReading = null;
			_headingSmoother.Reset();
		}

		// Reprojects the last fix so its heading follows the new cone setting.
		RefreshLocationOverlay();
		_overlayChanged?.Invoke();
	}

	internal void OnLocationChanged(LocationFix location)
	{
		// Enables the overlay without starting a provider, letting internal callers push a fix
		// directly.
		IsLocationOverlayEnabled = true;
		HandleLocation(location);
	}

	public void RefreshLocationOverlay()
	{
		if (!IsLocationOverlayEnabled)
		{
			return;
		}

		var location = LatestLocation;
		if (location is null)
		{
			return;
		}
		HandleLocation(location);
	}

	private async Task StopLocationCaptureAsync()
	{
		_headingSensor.Reset();
		_headingReading = null;
		_headingSmoother.Reset();
		// The observer is detached before cancellation and provider shutdown.
		_locationSubscription?.Dispose();
		_locationSubscription = null;
		if (_locationCancellationTokenSource is not null)
		{
			// The source is cancelled, disposed and cleared, so the next start creates a new one.
			await _locationCancellationTokenSource.CancelAsync().ConfigureAwait(false);
			_locationCancellationTokenSource.Dispose();
			_locationCancellationTokenSource = null;
		}

		if (_activeProvider is not null)
		{
			await _activeProvider.StopTrackingAsync().ConfigureAwait(false);
			_activeProvider = null;
		}
	}

	private void HandleLocation(LocationFix location)
	{
		// The raw fix is stored even when the overlay is disabled or the fix is missing, so
		// RefreshLocationOverlay can reproject it later.
		LatestLocation = location;
		if (!IsLocationOverlayEnabled)
		{
			LatestWorldLocation = null;
			return;
		}

		if (!location.HasFix)
		{
			LatestWorldLocation = null;
			SetStatus("Waiting for a GPS fix.");
			_overlayChanged?.Invoke();
			return;
		}

		// The locator's status text is shown on both success and failure.
		if (_projectionService.TryLocate(location, out var projection, out var projectionStatus))
		{
			// Copies the projected record and replaces only its heading with the smoothed value,
			// which may be null.
			var optimizedProjection = projection with { HeadingDegrees = GetDisplayHeading(location) };
			LatestWorldLocation = optimizedProjection;
			SetStatus(projectionStatus);
		}
		else
		{
			LatestWorldLocation = null;
			SetStatus(projectionStatus);
		}

		_overlayChanged?.Invoke();
	}

	private void OnObservedHeadingChanged(HeadingReading observedSensorData)
	{
		_headingReading = observedSensorData;
		if (!IsLocationOverlayEnabled)
		{
			return;
		}

		var latestWorldLocation = LatestWorldLocation;
		if (latestWorldLocation is null)
		{
			return;
		}

		// Recomputes the smoothed heading from the stored fix and the new sensor reading.
		var courseOverGround = GetDisplayHeading(LatestLocation);
		if (courseOverGround is not double targetHeading)
		{
			return;
		}

		var currentHeading = latestWorldLocation.HeadingDegrees;
		// Gives the unsigned shortest angle between the two headings. For target 10 and current
		// 350: (10 - 350 + 540) % 360 = 200, and 200 - 180 = 20. A null current heading yields
		// 360, which forces an update.
		var headingDelta = currentHeading is double value
			? Math.Abs(((targetHeading - value + 540d) % 360d) - 180d)
			: 360d;
		// Turns of less than one degree are ignored.
		if (headingDelta < 1d)
		{
			return;
		}

		// TickCount64 counts milliseconds and the last tick starts at 0, so updates pass at most
		// once per 100 ms.
		var now = Environment.TickCount64;
		// Sensor callbacks arrive far faster than the overlay can meaningfully
		// animate.
		if (now - _lastDirectionUpdateTick < 100)
		{
			return;
		}

		_lastDirectionUpdateTick = now;
		// Only the heading changes; the position stays from the last projection.
		var optimizedDirectionUpdate = latestWorldLocation with { HeadingDegrees = targetHeading };
		LatestWorldLocation = optimizedDirectionUpdate;
		_overlayChanged?.Invoke();
	}

	private double? GetDisplayHeading(LocationFix? location)
	{
		// The smoother receives the fix, the latest sensor reading and the cone flag, and may
		// return null.
		return _headingSmoother.SmoothHeading(location, _headingReading, ShowDirectionCone);
	}

	private void OnProviderStatusChanged(string status)
	{
		SetStatus(status);
		// OverlayChanged is raised for every provider status, even when SetStatus skips the text
		// as unchanged.
		_overlayChanged?.Invoke();
	}

	private void SetStatus(string status)
	{
		// Identical text is skipped, so repeated fixes do not raise StatusChanged again.
		if (StatusText == status)
		{
			return;
		}

		StatusText = status;
		_statusChanged?.Invoke(status);
	}
}
