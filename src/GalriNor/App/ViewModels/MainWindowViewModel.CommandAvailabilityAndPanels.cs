/*
 * Decides whether editor commands are enabled or allowed, turns exceptions into user-facing error
 * text, and drives the sketchpad and location-projection panels. The command checks normalize the
 * name and compare it against fixed string-table entries; the enabled state can also depend on
 * engine undo/redo state, the current selection or the clipboard. The panel methods change
 * visibility and status text, record the same text to the command-line log, refresh the view, and
 * finish by raising the optional redraw and command-completed callbacks.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Localization;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Licensing;
using GalriNor.App.Services.Location;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Null gives false. The comparison is exact and case-sensitive, with no trimming, unlike the
    /// normalized checks further down. The key array is rebuilt on every call.
    /// </summary>
    private static bool MatchesCommandKey(string commandKey)
    {
        if (commandKey == null)
        {
            return false;
        }

        string[] commandKeys =
        {
            StringTable.GetString5548(),
            StringTable.GetString22186(),
            StringTable.GetString22187(),
            StringTable.GetString5142(),
            StringTable.GetString22166(),
            StringTable.GetString22167(),
            StringTable.GetString4981(),
            StringTable.GetString16708(),
            StringTable.GetString18982(),
            StringTable.GetString22168(),
            StringTable.GetString22169(),
            StringTable.GetString22170(),
            StringTable.GetString22171(),
            StringTable.GetString4968(),
            StringTable.GetString4974(),
            StringTable.GetString4983(),
            StringTable.GetString16706(),
            StringTable.GetString16713(),
            StringTable.GetString22172(),
            StringTable.GetString22173(),
            StringTable.GetString16754(),
            StringTable.GetString16759(),
            StringTable.GetString16755(),
            StringTable.GetString16800(),
            StringTable.GetString16751(),
            StringTable.GetString15545(),
            StringTable.GetString14565(),
            StringTable.GetString16783(),
            StringTable.GetString13124(),
            StringTable.GetString13515(),
            StringTable.GetString16849(),
            StringTable.GetString17155(),
            StringTable.GetString4970(),
            StringTable.GetString4993(),
            StringTable.GetString17640(),
            StringTable.GetString22174(),
            StringTable.GetString22175(),
            StringTable.GetString16757(),
            StringTable.GetString16705(),
            StringTable.GetString16710(),
            StringTable.GetString16712(),
            StringTable.GetString4692(),
            StringTable.GetString14507(),
            StringTable.GetString2643(),
            StringTable.GetString16758(),
            StringTable.GetString16979(),
            StringTable.GetString16707(),
            StringTable.GetString22176(),
            StringTable.GetString5262(),
            StringTable.GetString16980(),
            StringTable.GetString4975(),
            StringTable.GetString22177(),
            StringTable.GetString22178(),
            StringTable.GetString22179(),
            StringTable.GetString22180(),
            StringTable.GetString4996(),
            StringTable.GetString5266(),
            StringTable.GetString16981(),
            StringTable.GetString4979(),
            StringTable.GetString4989(),
            StringTable.GetString16801(),
            StringTable.GetString22181(),
            StringTable.GetString22182(),
            StringTable.GetString16982(),
            StringTable.GetString4985(),
            StringTable.GetString4991(),
            StringTable.GetString22183(),
            StringTable.GetString16983(),
            StringTable.GetString18974(),
            StringTable.GetString4987(),
            StringTable.GetString16709(),
            StringTable.GetString16711(),
            StringTable.GetString16796(),
            StringTable.GetString4697(),
            StringTable.GetString18972(),
            StringTable.GetString18983(),
            StringTable.GetString18975(),
            StringTable.GetString22184(),
            StringTable.GetString17579(),
            StringTable.GetString16704(),
            StringTable.GetString16703(),
            StringTable.GetString5050(),
            StringTable.GetString16776(),
            StringTable.GetString17519(),
            StringTable.GetString15530(),
            StringTable.GetString13248(),
            StringTable.GetString16740(),
            StringTable.GetString22185(),
            StringTable.GetString16850(),
            StringTable.GetString16774(),
            StringTable.GetString16851(),
            StringTable.GetString8834(),
            StringTable.GetString16777()
        };

        // IndexOf uses default string equality, so a key differing only in case or whitespace is
        // not found.
        return Array.IndexOf(commandKeys, commandKey) >= 0;
    }

    /// <summary>
    /// A platform-unsupported error is replaced by one fixed string-table message, the same one
    /// ShowStatusMessage shows; any other exception surfaces its own Message unchanged.
    /// </summary>
    private static string GetErrorMessage(Exception exception)
    {
        if (IsUnsupportedPlatformError(exception))
        {
            return StringTable.GetString22188();
        }

        return exception.Message;
    }

    private static bool IsUnsupportedPlatformError(Exception exception)
    {
        // An exception that was never thrown has a null StackTrace; treating it as empty lets the
        // Contains checks below simply fail instead of throwing.
        var stackTrace = exception.StackTrace ?? string.Empty;
        // A match on this stack-trace marker counts in any environment. Every later check applies
        // only when IsUnsupportedEnvironment is true.
        if (stackTrace.Contains(StringTable.GetString22189(), StringComparison.Ordinal))
        {
            return true;
        }

        if (!IsUnsupportedEnvironment())
        {
            return false;
        }

        if (exception is PlatformNotSupportedException platformException)
        {
            // Any one of three substrings is enough, compared without regard to case.
            if (platformException.Message.Contains(StringTable.GetString22190(), StringComparison.OrdinalIgnoreCase) ||
                platformException.Message.Contains(StringTable.GetString22191(), StringComparison.OrdinalIgnoreCase) ||
                platformException.Message.Contains(StringTable.GetString22192(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // PlatformNotSupportedException derives from NotSupportedException, so one whose message
        // failed the substring test above can still match here. This needs an exact,
        // case-sensitive message match and a second stack-trace marker.
        return exception is NotSupportedException &&
            exception.Message.Equals(StringTable.GetString22193(), StringComparison.Ordinal) &&
            stackTrace.Contains(StringTable.GetString22194(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Reports the unsupported-platform message without an exception. It logs the message, sets the
    /// status, refreshes the view and signals completion, but does not request a redraw.
    /// </summary>
    private void ShowStatusMessage()
    {
        CommandLineService.Record(StringTable.GetString22188());
        StatusText = StringTable.GetString22188();
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// True on Android, when the runtime identifier contains a given fragment, or when the install
    /// directory contains any of four fragments.
    /// </summary>
    private static bool IsUnsupportedEnvironment()
    {
        if (OperatingSystem.IsAndroid())
        {
            return true;
        }

        if (RuntimeInformation.RuntimeIdentifier.Contains(StringTable.GetString4399(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Backslashes become forward slashes so each directory fragment matches both Windows and
        // Unix separators.
        var baseDirectory = AppContext.BaseDirectory.Replace('\\', '/');
        return baseDirectory.Contains(StringTable.GetString4400(), StringComparison.OrdinalIgnoreCase) ||
            baseDirectory.Contains(StringTable.GetString4401(), StringComparison.OrdinalIgnoreCase) ||
            baseDirectory.Contains(StringTable.GetString4402(), StringComparison.OrdinalIgnoreCase) ||
            baseDirectory.Contains(StringTable.GetString4403(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Public entry point for UI enabled-state queries. It defers entirely to EvaluateCommandState.
    /// </summary>
    public bool IsCommandEnabled(string commandName)
    {
        return EvaluateCommandState(commandName);
    }

    private bool EvaluateCommandState(string commandName)
    {
        // The name is trimmed and upper-cased, so the string-table entries it is compared with
        // match only if stored in upper case without surrounding spaces. A null name throws here.
        var normalizedCommandName = commandName.Trim().ToUpperInvariant();

        if (normalizedCommandName == StringTable.GetString5546() ||
            normalizedCommandName == StringTable.GetString4406())
        {
            // These two names both depend on the engine's undo state.
            return Engine.CanUndo;
        }

        if (normalizedCommandName == StringTable.GetString4511())
        {
            return Engine.CanRedo;
        }

        if (normalizedCommandName == StringTable.GetString9181() ||
            normalizedCommandName == StringTable.GetString4512() ||
            normalizedCommandName == StringTable.GetString4514() ||
            normalizedCommandName == StringTable.GetString4513())
        {
            // Selection-based commands are enabled only while at least one entity is selected.
            return Engine.GetSelectedEntities().Count > 0;
        }

        if (normalizedCommandName == StringTable.GetString17684() ||
            normalizedCommandName == StringTable.GetString4515() ||
            normalizedCommandName == StringTable.GetString4516() ||
            normalizedCommandName == StringTable.GetString4718())
        {
            // Paste-style commands depend on the clipboard held by the document service, not on
            // the engine.
            return documentService.Clipboard.HasEntities;
        }

        if (normalizedCommandName == StringTable.GetString4710() ||
            normalizedCommandName == StringTable.GetString17695() ||
            normalizedCommandName == StringTable.GetString4716() ||
            normalizedCommandName == StringTable.GetString17690() ||
            normalizedCommandName == StringTable.GetString4720())
        {
            // These five commands always report disabled, whatever the engine state.
            return false;
        }

        // Any name not listed above is enabled by default.
        return true;
    }

    /// <summary>
    /// Blank or null names are refused. In an unsupported environment every other name is allowed;
    /// otherwise only the names in IsSpecialCommand are.
    /// </summary>
    private bool IsAllowedCommand(string commandName)
    {
        if (string.IsNullOrWhiteSpace(commandName))
        {
            return false;
        }

        return IsUnsupportedEnvironment() || IsSpecialCommand(commandName);
    }

    /// <summary>
    /// The check runs synchronously and is wrapped in a completed task. Allow carries only the
    /// current reason; Block carries both the reason and the block kind from the export worker's
    /// current state.
    /// </summary>
    private Task<LicenseGateResult> GetLicenseGate(CadCommandInfo command)
    {
        if (exportWorker.IsCommandAllowed(command))
        {
            return Task.FromResult(LicenseGateResult.Allow(exportWorker.CurrentState.Reason));
        }

        return Task.FromResult(
            LicenseGateResult.Block(
                exportWorker.CurrentState.Reason,
                exportWorker.CurrentState.BlockKind));
    }

    /// <summary>
    /// Uses the same trim and upper-case normalization as EvaluateCommandState and matches seven
    /// string-table entries.
    /// </summary>
    private static bool IsSpecialCommand(string commandName)
    {
        var normalizedCommandName = commandName.Trim().ToUpperInvariant();
        return normalizedCommandName == StringTable.GetString4504() ||
            normalizedCommandName == StringTable.GetString4506() ||
            normalizedCommandName == StringTable.GetString4507() ||
            normalizedCommandName == StringTable.GetString4505() ||
            normalizedCommandName == StringTable.GetString4503() ||
            normalizedCommandName == StringTable.GetString4931() ||
            normalizedCommandName == StringTable.GetString16882();
    }

    public void ToggleSketchpad()
    {
        CommandLineService.Record(StringTable.GetString22195());
        // The flip happens first, so the branch below sees the new visibility. The sketch
        // properties are pushed to the engine on every toggle, both opening and closing.
        IsSketchpadPanelVisible = !IsSketchpadPanelVisible;
        HoverEntity = null;
        // The thickness, opacity and text-height values are cast to float for the sketchpad API.
        Engine.Sketchpad.SetCurrentProperties(
            SelectedSketchColor,
            (float)SketchThickness,
            (float)SketchOpacity,
            (float)SketchTextHeight,
            SketchNoteText);
        Engine.Sketchpad.SetStyle(SelectedSketchStyle);
        if (!IsSketchpadPanelVisible)
        {
            // Closing disables the sketchpad in the engine. Opening does not enable it; it only
            // shows the panel.
            Engine.Sketchpad.Disable();
            StatusText = StringTable.GetString22196();
            CommandLineService.Record(StringTable.GetString22196());
        }
        else
        {
            // On opening, the status text and the logged text come from different string-table
            // entries.
            StatusText = StringTable.GetString22197();
            CommandLineService.Record(StringTable.GetString22198());
        }

        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// When the sketchpad is already disabled and its panel hidden, this returns without changing
    /// status or raising any callbacks.
    /// </summary>
    public void CloseSketchpad()
    {
        if (!Engine.Sketchpad.IsEnabled && !IsSketchpadPanelVisible)
        {
            return;
        }

        Engine.Sketchpad.Disable();
        IsSketchpadPanelVisible = false;
        HoverEntity = null;
        StatusText = StringTable.GetString22199();
        CommandLineService.Record(StringTable.GetString22199());
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// The projection settings are applied before the panel becomes visible. No redraw is requested
    /// here.
    /// </summary>
    public void ShowLocationProjection()
    {
        ApplyProjectionSettings();
        IsLocationProjectionPanelVisible = true;
        CommandLineService.Record(StringTable.GetString22200());
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Validates, stores and applies the selected datum and zone.
    /// </summary>
    private void ApplyLocationProjection()
    {
        // Both selections must appear in the known lists, compared without regard to case. On
        // failure, nothing in the document or service changes; the error goes to both status
        // fields and the log, and completion is signaled without a redraw.
        if (!LocationProjectionSettings.KnownDatums.Contains(SelectedLocationProjectionDatum, StringComparer.OrdinalIgnoreCase) ||
            !LocationProjectionSettings.KnownZones.Contains(SelectedLocationProjectionZone, StringComparer.OrdinalIgnoreCase))
        {
            StatusText = StringTable.GetString22201();
            LocationStatusText = StatusText;
            CommandLineService.Record(StatusText);
            commandCompleted?.Invoke();
            return;
        }

        var document = documentService.ActiveDocument;
        // The datum and zone are also saved in the document's metadata, so they stay with the
        // document rather than only with the service.
        document.AppMetadata[StringTable.GetString14270()] = SelectedLocationProjectionDatum;
        document.AppMetadata[StringTable.GetString14271()] = SelectedLocationProjectionZone;
        locationProjectionService.Settings = new LocationProjectionSettings(
            SelectedLocationProjectionDatum,
            SelectedLocationProjectionZone);
        // The spatial-index, overlay and location-state refreshes run after the service settings
        // are replaced. Anything they read from the service therefore sees the new datum and zone.
        NotifyLocationPropertiesChanged();
        document.Engine.RefreshSpatialIndex();
        LocationOverlay.RefreshLocationOverlay();
        RefreshLocationState();
        // The message is built from a prefix, the datum, a separator, the zone and a suffix, all
        // from the string table.
        StatusText = $"{StringTable.GetString22202()}{SelectedLocationProjectionDatum}{StringTable.GetString918()}{SelectedLocationProjectionZone}{StringTable.GetString4486()}";
        CommandLineService.Record(StatusText);
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Only hides the panel and signals completion. Settings already applied stay in effect.
    /// </summary>
    private void HideLocationProjection()
    {
        IsLocationProjectionPanelVisible = false;
        commandCompleted?.Invoke();
    }
}
