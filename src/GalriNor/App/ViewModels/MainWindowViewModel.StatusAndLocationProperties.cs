/*
 * Holds the bindable state behind the main window's status bar, location panel and current drawing
 * properties (layer, color, line type, line weight), and rebuilds the toolbar from a saved layout.
 * Most public setters go through SetProperty and act only when the value really changes. Location
 * setters pass changes to LocationOverlay and then raise redrawRequested or commandCompleted.
 * Option and layer-row setters forward a name to the matching name setter, which calls
 * ApplySelectedProperties with only its own argument set. The isRefreshing flag stops that chain
 * while the class fills these values itself.
 */
using System;
using System.Linq;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using GalriNor.App.Services;
using GalriNor.App.Services.Location;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Backing field for SelectedEntity; the status text fields below are written only through the
    /// private setters of their properties.
    /// </summary>
    private ScEntity? activeEntity;
    private string activeToolText;
    private string entityCountText;
    private string cloudSyncStatusText;
    private string colorStatusText;
    private string draftingModesStatusText;
    private string coordinateText;
    private ToolbarCommandItemViewModel? defaultToolbarCommand;
    private string selectedLayerNameValue;
    private string selectedLocationProvider;
    private string selectedLocationProjectionDatum;
    private string selectedLocationComPort;
    private string selectedLocationProjectionZone;
    private string selectedLocationIcon;
    private bool isLocationCoordinateReadoutVisible;
    private bool isLocationOverlayEnabledValue;
    private bool isLocationPanelVisibleValue;
    private bool isLocationProjectionPanelVisibleValue;
    private string layerStatusText;
    private string lineTypeStatusText;
    private string locationWifiHostValue;
    private string locationWifiPortValue;
    private string zoomText;
    private string selectedColorNameValue;
    private CadOptionItem? selectedColorOptionValue;
    private string selectedCountText;
    private string selectedLineTypeNameValue;
    private CadOptionItem? selectedLineTypeOption;
    private LayerRow? selectedLayer;
    private CadOptionItem? selectedLineWeight;
    private string selectedLineWeightNameValue;
    private int selectedLocationBaudRateValue;

    public bool IsLocationCoordinateReadoutVisible
    {
        get => isLocationCoordinateReadoutVisible;
        private set => SetProperty(ref isLocationCoordinateReadoutVisible, value);
    }

    /// <summary>
    /// Backed by appSettings, not a field, so the value survives restarts. On a change the setting
    /// is saved first, then the overlay cone is toggled, then bindings are notified and a redraw is
    /// requested. The equality check means a binding writing back the same value causes no save and
    /// no redraw.
    /// </summary>
    public bool ShowGpsDirectionCone
    {
        get => appSettings.ShowGpsDirectionCone;
        set
        {
            if (appSettings.ShowGpsDirectionCone == value)
            {
                return;
            }

            appSettings.ShowGpsDirectionCone = value;
            settingsStore.Save(appSettings);
            LocationOverlay.SetDirectionConeVisible(value);

            OnPropertyChanged();

            redrawRequested?.Invoke();
        }
    }

    /// <summary>
    /// False when the projection service has no settings object, and also when the settings exist
    /// but are not complete.
    /// </summary>
    public bool GpsDatumZoneIsSet
    {
        get
        {
            var s = locationProjectionService.Settings;
            return s is not null && s.IsComplete;
        }
    }

    /// <summary>
    /// Reads the projection settings on every get. For example, Datum "ABC / XYZ" and Zone "nztm 5"
    /// give "ABC - 5"; missing or incomplete settings give the fixed placeholder text.
    /// </summary>
    public string GpsDatumZoneSummary
    {
        get
        {
            var s = locationProjectionService.Settings;
            if (s is null || !s.IsComplete)
            {
                return "Datum/zone not set";
            }

            return ExtractDatumName(s.Datum) + " - " + NormalizeZoneName(s.Zone);
        }
    }

    /// <summary>
    /// Keeps only the text before the first slash, trimmed. A slash at index 0 fails the slash &gt;
    /// 0 test, so the whole string is kept; a string with no slash is also kept whole.
    /// </summary>
    private static string ExtractDatumName(string datum)
    {
        var slash = datum.IndexOf('/');
        var head  = slash > 0 ? datum[..slash] : datum;
        return head.Trim();
    }

    /// <summary>
    /// Removes every occurrence of "NZTM " in any letter case, not only a leading one, and then
    /// trims the result.
    /// </summary>
    private static string NormalizeZoneName(string zone)
    {
        return zone.Replace("NZTM ", "", StringComparison.OrdinalIgnoreCase).Trim();
    }

    /// <summary>
    /// Both properties read locationProjectionService.Settings directly and have no backing field,
    /// so their bindings refresh only when this method raises change notifications for them.
    /// </summary>
    private void NotifyLocationPropertiesChanged()
    {
        OnPropertyChanged(nameof(GpsDatumZoneSummary));
        OnPropertyChanged(nameof(GpsDatumZoneIsSet));
    }

    public bool IsLocationOverlayEnabled
    {
        get => isLocationOverlayEnabledValue;
        private set => SetProperty(ref isLocationOverlayEnabledValue, value);
    }

    public bool IsLocationPanelVisible
    {
        get => isLocationPanelVisibleValue;
        private set => SetProperty(ref isLocationPanelVisibleValue, value);
    }

    public bool IsLocationProjectionPanelVisible
    {
        get => isLocationProjectionPanelVisibleValue;
        private set => SetProperty(ref isLocationProjectionPanelVisibleValue, value);
    }

    /// <summary>
    /// An unchanged value returns before anything else. On a real change the overlay switches
    /// provider, and the three Is*Selected flags are re-announced because they are computed from
    /// this string.
    /// </summary>
    public string SelectedLocationProvider
    {
        get => selectedLocationProvider;
        set
        {
            if (!SetProperty(ref selectedLocationProvider, value))
            {
                return;
            }

            LocationOverlay.SelectProvider(value);
            OnPropertyChanged(nameof(IsBluetoothLocationProviderSelected));
            OnPropertyChanged(nameof(IsAndroidLocationProviderSelected));
            OnPropertyChanged(nameof(IsWifiLocationProviderSelected));
            commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// The provider flags compare against the provider keys ignoring case, so a key stored in any
    /// casing still matches.
    /// </summary>
    public bool IsBluetoothLocationProviderSelected =>
        SelectedLocationProvider.Equals(LocationProviderKeys.Bluetooth, StringComparison.OrdinalIgnoreCase);

    public bool IsAndroidLocationProviderSelected =>
        SelectedLocationProvider.Equals(LocationProviderKeys.Android, StringComparison.OrdinalIgnoreCase);

    public bool IsWifiLocationProviderSelected =>
        SelectedLocationProvider.Equals(LocationProviderKeys.Wifi, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An icon change requests a redraw and then signals commandCompleted, in that order, and only
    /// when the value actually changed.
    /// </summary>
    public string SelectedLocationIcon
    {
        get => selectedLocationIcon;
        set
        {
            if (SetProperty(ref selectedLocationIcon, value))
            {
                redrawRequested?.Invoke();
                commandCompleted?.Invoke();
            }
        }
    }

    /// <summary>
    /// A null value is stored as an empty string, so bindings never put null into this field. The
    /// change only signals commandCompleted and is not sent to the overlay here.
    /// </summary>
    public string SelectedLocationProjectionDatum
    {
        get => selectedLocationProjectionDatum;
        set
        {
            if (SetProperty(ref selectedLocationProjectionDatum, value ?? string.Empty))
            {
                commandCompleted?.Invoke();
            }
        }
    }

    public string SelectedLocationProjectionZone
    {
        get => selectedLocationProjectionZone;
        set
        {
            if (SetProperty(ref selectedLocationProjectionZone, value ?? string.Empty))
            {
                commandCompleted?.Invoke();
            }
        }
    }

    /// <summary>
    /// The COM port and the baud rate are always sent to the overlay as a pair. Changing either one
    /// reconfigures the port using the other's current value.
    /// </summary>
    public string SelectedLocationComPort
    {
        get => selectedLocationComPort;
        set
        {
            if (SetProperty(ref selectedLocationComPort, value))
            {
                LocationOverlay.SetBluetoothPort(value, SelectedLocationBaudRate);
                commandCompleted?.Invoke();
            }
        }
    }

    /// <summary>
    /// Mirrors SelectedLocationComPort. If the port is still unset, the baud rate is sent along
    /// with that unset port.
    /// </summary>
    public int SelectedLocationBaudRate
    {
        get => selectedLocationBaudRateValue;
        set
        {
            if (SetProperty(ref selectedLocationBaudRateValue, value))
            {
                LocationOverlay.SetBluetoothPort(SelectedLocationComPort, value);
                commandCompleted?.Invoke();
            }
        }
    }

    /// <summary>
    /// The host and port are kept as raw text, with null turned into empty. Nothing here validates
    /// or parses them or passes them to the overlay.
    /// </summary>
    public string LocationWifiHost
    {
        get => locationWifiHostValue;
        set => SetProperty(ref locationWifiHostValue, value ?? string.Empty);
    }

    public string LocationWifiPort
    {
        get => locationWifiPortValue;
        set => SetProperty(ref locationWifiPortValue, value ?? string.Empty);
    }

    /// <summary>
    /// The read-only status texts below have private setters, so only this class updates them.
    /// Their bindings are notified through SetProperty.
    /// </summary>
    public string CoordinateText
    {
        get => coordinateText;
        private set => SetProperty(ref coordinateText, value);
    }

    public string ZoomText
    {
        get => zoomText;
        private set => SetProperty(ref zoomText, value);
    }

    public string SelectedCountText
    {
        get => selectedCountText;
        private set => SetProperty(ref selectedCountText, value);
    }

    public string CloudSyncStatusText
    {
        get => cloudSyncStatusText;
        private set => SetProperty(ref cloudSyncStatusText, value);
    }

    public string ActiveToolText
    {
        get => activeToolText;
        private set => SetProperty(ref activeToolText, value);
    }

    public string EntityCountText
    {
        get => entityCountText;
        private set => SetProperty(ref entityCountText, value);
    }

    public string LayerStatusText
    {
        get => layerStatusText;
        private set => SetProperty(ref layerStatusText, value);
    }

    public string ColorStatusText
    {
        get => colorStatusText;
        private set => SetProperty(ref colorStatusText, value);
    }

    public string LineTypeStatusText
    {
        get => lineTypeStatusText;
        private set => SetProperty(ref lineTypeStatusText, value);
    }

    public string DraftingModesStatusText
    {
        get => draftingModesStatusText;
        private set => SetProperty(ref draftingModesStatusText, value);
    }

    /// <summary>
    /// Returns early when the value is unchanged, during isRefreshing, or when the name is blank.
    /// Otherwise it applies only the layer, passing null for color, line type and line weight.
    /// </summary>
    public string SelectedLayerName
    {
        get => selectedLayerNameValue;
        set
        {
            if (!SetProperty(ref selectedLayerNameValue, value) || isRefreshing || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            ApplySelectedProperties(value, null, null, null);
        }
    }

    /// <summary>
    /// Selecting a row forwards its layer name to SelectedLayerName, which does the actual apply.
    /// During isRefreshing the row is stored but the name is not updated from it.
    /// </summary>
    public LayerRow? SelectedLayerRow
    {
        get => selectedLayer;
        set
        {
            if (!SetProperty(ref selectedLayer, value) || isRefreshing || value == null)
            {
                return;
            }

            SelectedLayerName = value.Layer.Name;
        }
    }

    public string SelectedColorName
    {
        get => selectedColorNameValue;
        set
        {
            if (!SetProperty(ref selectedColorNameValue, value) || isRefreshing || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            ApplySelectedProperties(null, value, null, null);
        }
    }

    /// <summary>
    /// Same pattern as the layer row: the option only forwards its Name, and SelectedColorName
    /// performs the apply and repeats the isRefreshing and blank checks.
    /// </summary>
    public CadOptionItem? SelectedColorOption
    {
        get => selectedColorOptionValue;
        set
        {
            if (!SetProperty(ref selectedColorOptionValue, value) || isRefreshing || value == null)
            {
                return;
            }

            SelectedColorName = value.Name;
        }
    }

    /// <summary>
    /// After applying the line type, SelectedLineTypePreviewText is also notified, because it is
    /// derived from this name and has no setter of its own.
    /// </summary>
    public string SelectedLineTypeName
    {
        get => selectedLineTypeNameValue;
        set
        {
            if (!SetProperty(ref selectedLineTypeNameValue, value) || isRefreshing || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            ApplySelectedProperties(null, null, value, null);
            OnPropertyChanged(nameof(SelectedLineTypePreviewText));
        }
    }

    public CadOptionItem? SelectedLineTypeOption
    {
        get => selectedLineTypeOption;
        set
        {
            if (!SetProperty(ref selectedLineTypeOption, value) || isRefreshing || value == null)
            {
                return;
            }

            SelectedLineTypeName = value.Name;
        }
    }

    public string SelectedLineWeightName
    {
        get => selectedLineWeightNameValue;
        set
        {
            if (!SetProperty(ref selectedLineWeightNameValue, value) || isRefreshing || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            ApplySelectedProperties(null, null, null, value);
        }
    }

    public CadOptionItem? SelectedLineWeightOption
    {
        get => selectedLineWeight;
        set
        {
            if (!SetProperty(ref selectedLineWeight, value) || isRefreshing || value == null)
            {
                return;
            }

            SelectedLineWeightName = value.Name;
        }
    }

    /// <summary>
    /// Computed from the current line type name on each read via ResolveLabelKey.
    /// </summary>
    public string SelectedLineTypePreviewText => ResolveLabelKey(SelectedLineTypeName);

    /// <summary>
    /// SelectionText is built from this entity, so it is re-announced whenever the selection
    /// changes.
    /// </summary>
    public ScEntity? SelectedEntity
    {
        get => activeEntity;
        private set
        {
            if (SetProperty(ref activeEntity, value))
            {
                OnPropertyChanged(nameof(SelectionText));
            }
        }
    }

    /// <summary>
    /// For example, a selected entity of type Foo on layer "0" gives "Selected: Foo on 0".
    /// </summary>
    public string SelectionText
    {
        get
        {
            if (SelectedEntity != null)
            {
                return $"Selected: {SelectedEntity.GetType().Name} on {SelectedEntity.LayerName}";
            }

            return "No selection";
        }
    }

    /// <summary>
    /// Returns the result of IsUnsupportedEnvironment and nothing else.
    /// </summary>
    public bool IsAndroid => IsUnsupportedEnvironment();

    /// <summary>
    /// Increments activeTabIndex and passes the new value on as requestId. It then copies the
    /// mapper's profiles, clears the groups and registers the core items. A reset in an unsupported
    /// environment hands a cloned layout to the async path and returns early, so the synchronous
    /// group build and UpdateDefaultToolbarCommand are skipped on that path.
    /// </summary>
    private void ApplyToolbarLayout(ToolbarLayoutSettings toolbarLayout, bool resetToDefault = false)
    {
        var requestId = ++activeTabIndex;

        ToolbarProfiles.Clear();
        foreach (var profile in layoutMapper.Profiles)
        {
            ToolbarProfiles.Add(profile);
        }

        ToolbarGroups.Clear();
        RegisterCoreItems();

        if (resetToDefault && IsUnsupportedEnvironment())
        {
            // The task is discarded rather than awaited, so this method returns before the async
            // path has built any groups.
            _ = ApplyToolbarLayoutAsync(toolbarLayout.Clone(), requestId);
            return;
        }

        // Groups are added by ascending Order; OrderBy is stable, so groups with equal
        // order keep their saved sequence.
        foreach (var group in toolbarLayout.Groups.OrderBy(group => group.Order))
        {
            var groupViewModel = CreateToolbarGroup(group);
            ToolbarGroups.Add(groupViewModel);
        }

        UpdateDefaultToolbarCommand();
    }

    /// <summary>
    /// Picks, in group order and then item order, the first toolbar item whose CommandName matches
    /// BllLocationCommandName exactly (case-sensitive); if no item matches, the field becomes null.
    /// It then updates the layer toggle and calls RegisterCoreItems again, now that the groups
    /// exist.
    /// </summary>
    private void UpdateDefaultToolbarCommand()
    {
        defaultToolbarCommand = ToolbarGroups
            .SelectMany(group => group.Items)
            .FirstOrDefault(item => string.Equals(item.CommandName, ToolbarCommandItemViewModel.BllLocationCommandName, StringComparison.Ordinal));
        UpdateLayerToggle();
        RegisterCoreItems();
    }
}
