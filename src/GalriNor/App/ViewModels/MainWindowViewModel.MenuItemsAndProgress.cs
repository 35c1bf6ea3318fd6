/*
 * Builds the menu item lists for the snap, grid, dimension, plot style, stamp, print and sheet
 * menus as (label, tooltip, command) tuples read from StringTable, and picks the title,
 * description, file and command for each more-settings option. It also stores the chosen plot
 * style table, toggles the ortho and polar drawing aids, opens the object properties window and
 * keeps the document tab strip in step with the document service. Long DWG/DXF imports and
 * auto-overlay map downloads feed progress reports into bound properties and the command line.
 * Each of these has a cancellation source that is cancelled at most once and then disposed and
 * cleared by its reset method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CadImport;
using Localization;
using PlatformLaunchers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each call builds a new list, so the strings are read from StringTable at call time. The
    /// first and third entries use one string for both label and tooltip, and every entry uses the
    /// default command.
    /// </summary>
    private static IReadOnlyList<(string Label, string ToolTip, string Command)> BuildSnapItems()
    {
        return
        [
            (StringTable.SnapItem1Text(), StringTable.SnapItem1Text(), StringTable.DefaultItemCommand()),
            (StringTable.SnapItem2Label(), StringTable.SnapItem2ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SnapItem3Text(), StringTable.SnapItem3Text(), StringTable.DefaultItemCommand()),
            (StringTable.SnapItem4Label(), StringTable.SnapItem4ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SnapItem5Label(), StringTable.SnapItem5ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SnapItem6Label(), StringTable.SnapItem6ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SnapItem7Label(), StringTable.SnapItem7ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SnapItem8Label(), StringTable.SnapItem8ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SnapItem9Label(), StringTable.SnapItem9ToolTip(), StringTable.DefaultItemCommand())
        ];
    }

    /// <summary>
    /// Ten entries, all with the default command. Entries 7 and 8 take their tooltips from
    /// GridStampText1 and GridStampText2, which the stamp list also uses, so changing those strings
    /// affects both menus.
    /// </summary>
    private static IReadOnlyList<(string Label, string ToolTip, string Command)> BuildGridItems()
    {
        return
        [
            (StringTable.GridItem1Label(), StringTable.GridItem1ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.GridItem2Label(), StringTable.GridItem2ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.GridItem3Label(), StringTable.GridItem3ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.GridItem4Label(), StringTable.GridItem4ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.GridItem5Label(), StringTable.GridItem5ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.GridItem6Label(), StringTable.GridItem6ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.GridItem7Label(), StringTable.GridStampText1(), StringTable.DefaultItemCommand()),
            (StringTable.GridItem8Label(), StringTable.GridStampText2(), StringTable.DefaultItemCommand()),
            (StringTable.GridItem9Text(), StringTable.GridItem9Text(), StringTable.DefaultItemCommand()),
            (StringTable.GridItem10Text(), StringTable.GridItem10Text(), StringTable.DefaultItemCommand())
        ];
    }

    /// <summary>
    /// Six entries. Unlike the snap and grid lists, each entry has its own command string.
    /// </summary>
    private static IReadOnlyList<(string Label, string ToolTip, string Command)> BuildDimensionItems()
    {
        return
        [
            (StringTable.DimensionItem1Label(), StringTable.DimensionItem1ToolTip(), StringTable.DimensionItem1Command()),
            (StringTable.DimensionItem2Label(), StringTable.DimensionItem2ToolTip(), StringTable.DimensionItem2Command()),
            (StringTable.DimensionItem3Label(), StringTable.DimensionItem3ToolTip(), StringTable.DimensionItem3Command()),
            (StringTable.DimensionItem4Label(), StringTable.DimensionItem4ToolTip(), StringTable.DimensionItem4Command()),
            (StringTable.DimensionItem5Label(), StringTable.DimensionItem5ToolTip(), StringTable.DimensionItem5Command()),
            (StringTable.DimensionItem6Label(), StringTable.DimensionItem6ToolTip(), StringTable.DimensionItem6Command())
        ];
    }

    /// <summary>
    /// Each option yields a target built from four strings. FieldNotesCover and CustomSketchPlan
    /// reuse the labels of dimension items 6 and 5 as their second value. Any option not listed
    /// here, including values added to the enum later, gets the default target rather than an
    /// exception.
    /// </summary>
    private static MoreSettingsTarget GetMoreSettingsTarget(MoreSettingsOption option)
    {
        return option switch
        {
            MoreSettingsOption.StandardTitleBlocks => new MoreSettingsTarget(
                StringTable.StandardTitleBlocksTitle(),
                StringTable.GetString16765(),
                StringTable.StandardTitleBlocksFile(),
                StringTable.StandardTitleBlocksCommand()),
            MoreSettingsOption.FieldNotesCover => new MoreSettingsTarget(
                StringTable.FieldNotesCoverTitle(),
                StringTable.DimensionItem6Label(),
                StringTable.FieldNotesCoverFile(),
                StringTable.FieldNotesCoverCommand()),
            MoreSettingsOption.SketchPlanCertification => new MoreSettingsTarget(
                StringTable.SketchPlanCertificationTitle(),
                StringTable.GetString16768(),
                StringTable.SketchPlanCertificationFile(),
                StringTable.SketchPlanCertificationCommand()),
            MoreSettingsOption.ConformityCertification => new MoreSettingsTarget(
                StringTable.ConformityCertificationTitle(),
                StringTable.GetString16769(),
                StringTable.ConformityCertificationFile(),
                StringTable.ConformityCertificationCommand()),
            MoreSettingsOption.AuthorityToPrint => new MoreSettingsTarget(
                StringTable.AuthorityToPrintTitle(),
                StringTable.GetString16770(),
                StringTable.AuthorityToPrintFile(),
                StringTable.AuthorityToPrintCommand()),
            MoreSettingsOption.CustomSketchPlan => new MoreSettingsTarget(
                StringTable.CustomSketchPlanTitle(),
                StringTable.DimensionItem5Label(),
                StringTable.CustomSketchPlanFile(),
                StringTable.CustomSketchPlanCommand()),
            _ => new MoreSettingsTarget(
                StringTable.DefaultMoreSettingsTitle(),
                StringTable.DefaultMoreSettingsDescription(),
                StringTable.DefaultMoreSettingsFile(),
                StringTable.DefaultMoreSettingsCommand())
        };
    }

    /// <summary>
    /// The caller's command goes only to the first entry. The fourth entry has its own fixed
    /// command, and the rest use the default. As in the print and sheet lists, the last entry is
    /// the shared trailing item.
    /// </summary>
    private static IReadOnlyList<(string Label, string ToolTip, string Command)> BuildPlotStyleItems(string command)
    {
        return
        [
            (StringTable.PlotStyleItem1Label(), StringTable.PlotStyleItem1ToolTip(), command),
            (StringTable.PlotStyleItem2Label(), StringTable.PlotStyleItem2ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.PlotStyleItem3Label(), StringTable.PlotStyleItem3ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.PlotStyleItem4Label(), StringTable.PlotStyleItem4ToolTip(), StringTable.PlotStyleItem4Command()),
            (StringTable.TrailingItemText(), StringTable.TrailingItemText(), StringTable.DefaultItemCommand())
        ];
    }

    /// <summary>
    /// The first entry's command is today's date formatted with the invariant culture. That gives
    /// month/day/year followed by a 00:00:00 time, fixed when the list is built, so a list kept
    /// past midnight holds the previous day's date.
    /// </summary>
    private static IReadOnlyList<(string Label, string ToolTip, string Command)> BuildStampItems()
    {
        return
        [
            (StringTable.CachedText12554(), StringTable.StampItem1ToolTip(), DateTime.Today.ToString(CultureInfo.InvariantCulture)),
            (StringTable.GridStampText1(), StringTable.GridStampText1(), StringTable.DefaultItemCommand()),
            (StringTable.GridStampText2(), StringTable.GridStampText2(), StringTable.DefaultItemCommand()),
            (StringTable.StampItem4Text(), StringTable.StampItem4Text(), StringTable.DefaultItemCommand()),
            (StringTable.StampItem5Text(), StringTable.StampItem5Text(), StringTable.StampItem5Command()),
            (StringTable.StampItem6Text(), StringTable.StampItem6Text(), StringTable.CachedText12547()),
            (StringTable.StampItem7Text(), StringTable.StampItem7Text(), StringTable.StampItem7Command()),
            (StringTable.StampItem8Label(), StringTable.StampItem8ToolTip(), StringTable.StampItem8Command()),
            (StringTable.StampItem9Label(), StringTable.StampItem9ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.StampItem10Label(), StringTable.StampItem10ToolTip(), StringTable.StampItem10Command())
        ];
    }

    /// <summary>
    /// The third entry is the same sheet-print label and tooltip that BuildSheetItems uses, and the
    /// list ends with the shared trailing item.
    /// </summary>
    private static IReadOnlyList<(string Label, string ToolTip, string Command)> BuildPrintItems()
    {
        return
        [
            (StringTable.PrintItem1Label(), StringTable.PrintItem1ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.PrintItem2Label(), StringTable.PrintItem2ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SheetPrintItemLabel(), StringTable.SheetPrintItemToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.PrintItem4Label(), StringTable.PrintItem4ToolTip(), StringTable.PrintItem4Command()),
            (StringTable.TrailingItemText(), StringTable.TrailingItemText(), StringTable.DefaultItemCommand())
        ];
    }

    /// <summary>
    /// The fourth entry repeats the print list's sheet-print item, and only the fifth entry has a
    /// command of its own.
    /// </summary>
    private static IReadOnlyList<(string Label, string ToolTip, string Command)> BuildSheetItems()
    {
        return
        [
            (StringTable.SheetItem1Text(), StringTable.SheetItem1Text(), StringTable.DefaultItemCommand()),
            (StringTable.SheetItem2Label(), StringTable.SheetItem2ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SheetItem3Label(), StringTable.SheetItem3ToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SheetPrintItemLabel(), StringTable.SheetPrintItemToolTip(), StringTable.DefaultItemCommand()),
            (StringTable.SheetItem5Label(), StringTable.SheetItem5ToolTip(), StringTable.SheetItem5Command()),
            (StringTable.TrailingItemText(), StringTable.TrailingItemText(), StringTable.DefaultItemCommand())
        ];
    }

    /// <summary>
    /// A blank name, or either reserved name compared case-insensitively, is ignored, so the field
    /// and the saved settings keep their previous table. Any other name is stored unnormalized and
    /// written to the settings store on every call.
    /// </summary>
    public void SetPlotStyleTable(string? tableName)
    {
        if (string.IsNullOrWhiteSpace(tableName)
            || tableName.Equals(StringTable.PlotStyleNoneName(), StringComparison.OrdinalIgnoreCase)
            || tableName.Equals(StringTable.CachedString6670(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        plotStyleTableName = tableName;
        appSettings.CurrentPlotStyleTableName = tableName;
        settingsStore.Save(appSettings);
    }

    /// <summary>
    /// The rejection test matches SetPlotStyleTable, but here a rejected name resolves to the
    /// default table instead of being skipped. Accepted names are normalized, with the default as
    /// fallback. The two tests should be changed together.
    /// </summary>
    private static string ResolvePlotStyleTableName(string? tableName)
    {
        return string.IsNullOrWhiteSpace(tableName)
            || tableName.Equals(StringTable.PlotStyleNoneName(), StringComparison.OrdinalIgnoreCase)
            || tableName.Equals(StringTable.CachedString6670(), StringComparison.OrdinalIgnoreCase)
                ? StringTable.DefaultPlotStyleTableName()
                : PlotStyleStore.NormalizeStyleFileName(tableName, StringTable.DefaultPlotStyleTableName());
    }

    public Task ShowActiveCommandHelpAsync()
    {
        // When no user command is active, null is passed on, and ShowCommandHelpAsync handles that
        // case.
        var commandName = cadInputController.IsUserCommandActive ? cadInputController.CurrentCommandName : null;
        return ShowCommandHelpAsync(commandName);
    }

    /// <summary>
    /// Ortho and polar tracking are kept mutually exclusive. Turning ortho on switches polar off,
    /// while turning ortho off leaves polar as it was. The log line reads the state after the
    /// toggle, and the view state is refreshed before the redraw request.
    /// </summary>
    public void ToggleOrthoMode()
    {
        Engine.SetOrthoMode(!Engine.OrthoModeEnabled);
        if (Engine.OrthoModeEnabled)
        {
            Engine.SetPolarTracking(false);
        }

        CommandLineService.Record(StringTable.OrthoModePrefix() + (Engine.OrthoModeEnabled ? StringTable.OnText() : StringTable.OffText()));
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    public void TogglePolarTracking()
    {
        // This mirrors ToggleOrthoMode: turning polar tracking on switches ortho off.
        Engine.SetPolarTracking(!Engine.PolarTrackingEnabled);
        if (Engine.PolarTrackingEnabled)
        {
            Engine.SetOrthoMode(false);
        }

        // The angle is formatted with the current culture, so a fractional angle such as 22.5 may
        // show a comma as the decimal separator.
        var state = Engine.PolarTrackingEnabled
            ? StringTable.PolarTrackingOnPrefix()
                + Engine.PolarTrackingAngleDegrees.ToString()
                + StringTable.PolarTrackingOnSuffix()
            : StringTable.OffText();
        CommandLineService.Record(StringTable.PolarTrackingPrefix() + state);
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    public void ShowObjectProperties()
    {
        // The window gets the engine, the current selection and two callbacks: one for view
        // refresh and one for applying edits.
        ObjectPropertiesWindow.Attach(Engine, Engine.Selection.SelectedEntities, NotifyViewChanged, ApplyObjectProperties);
        // The vertex marker is read after Attach so that it reflects the newly attached selection
        // rather than the previous one.
        ObjectPropertiesCurrentVertexMarker = ObjectPropertiesWindow.CurrentPolylineVertex;
        objectPropertiesChanged?.Invoke();
        CommandLineService.Record(StringTable.ObjectPropertiesShownMessage());
    }

    private void SyncDocumentTabs()
    {
        // Tabs are reused only when they already match the open documents one-to-one, by reference
        // and in the same order. For example, two documents whose order is swapped fail the check
        // and cause a full rebuild.
        var openDocuments = documentService.OpenDocuments;
        var unchanged = DocumentTabs.Count == openDocuments.Count;
        if (unchanged)
        {
            for (var index = 0; index < openDocuments.Count; index++)
            {
                if (!ReferenceEquals(DocumentTabs[index].Document, openDocuments[index]))
                {
                    unchanged = false;
                    break;
                }
            }
        }

        if (unchanged)
        {
            // In the fast path, only the active flag and brushes are updated, so existing tab view
            // models and their bindings survive a change of active document.
            foreach (var tab in DocumentTabs)
            {
                tab.IsActive = ReferenceEquals(tab.Document, documentService.ActiveDocument);
                tab.RefreshBrushes();
            }

            return;
        }

        // In the rebuild path, every tab is recreated, with the active flag set before
        // RefreshBrushes so each brush matches its state.
        DocumentTabs.Clear();
        foreach (var document in openDocuments)
        {
            var tab = new DocumentTabViewModel(document, SelectDocumentCommand, CloseDocumentCommand)
            {
                IsActive = ReferenceEquals(document, documentService.ActiveDocument)
            };
            tab.RefreshBrushes();
            DocumentTabs.Add(tab);
        }
    }

    private void HidePropertiesPanel()
    {
        IsPropertiesPanelVisible = false;
    }

    private void ReportImportResult(ImportReport report)
    {
        // Report messages are logged first, in their given order.
        foreach (var message in report.Messages)
        {
            CommandLineService.Record(message);
        }

        // Unsupported entity types are then logged sorted by name, ignoring case, each with its
        // value. For example, "line" and "ARC" are logged ARC first.
        foreach (var entry in report.UnsupportedEntityTypes.OrderBy(static entry => entry.Key, StringComparer.OrdinalIgnoreCase))
        {
            CommandLineService.Record(
                $"{StringTable.UnsupportedEntityPrefix()}{entry.Key}{StringTable.UnsupportedEntitySeparator()}{entry.Value}{StringTable.UnsupportedEntitySuffix()}");
        }
    }

    private void ApplyDwgDxfProgress(ProgressReport progress)
    {
        // Stage is copied as given, and a blank message falls back to the default import text.
        DwgDxfImportProgressStage = progress.Stage;
        DwgDxfImportProgressMessage = string.IsNullOrWhiteSpace(progress.Message)
            ? StringTable.DwgDxfImportDefaultMessage()
            : progress.Message;
        if (progress.Percent is double percent)
        {
            IsDwgDxfImportProgressIndeterminate = false;
            DwgDxfImportProgressValue = percent;
        }
        else
        {
            // With no percent, the bar switches to indeterminate and DwgDxfImportProgressValue
            // keeps its last value, so that value reappears when a later report carries a percent.
            IsDwgDxfImportProgressIndeterminate = true;
        }

        // Entity text appears only when both counts are present and the total is positive. For
        // example, 40 of 200 gives prefix + "40" + separator + "200", while a total of 0 or a
        // missing count clears the text.
        DwgDxfImportProgressEntityText = progress.ProcessedEntities is int processed
            && progress.TotalEntities is int total
            && total > 0
                ? StringTable.EntityProgressPrefix()
                    + processed.ToString()
                    + StringTable.CountSeparator()
                    + total.ToString()
                : string.Empty;
    }

    private void ShowDwgDxfProgress(string stage, string message, double? percent = null)
    {
        // Reports built here never carry entity counts, so applying one also clears the entity
        // text.
        var report = percent.HasValue
            ? ProgressReport.Create(stage, message, percent.Value, null, null)
            : ProgressReport.Create(stage, message);
        ApplyDwgDxfProgress(report);
    }

    private void ResetDwgDxfImportState()
    {
        CanCancelDwgDxfImport = false;
        IsDwgDxfImportProgressVisible = false;
        DwgDxfImportProgressEntityText = string.Empty;
        // Disposing and nulling the source means CancelDwgDxfImport does nothing until a new
        // import assigns a fresh source.
        dwgImportCancellation?.Dispose();
        dwgImportCancellation = null;
    }

    private void CancelDwgDxfImport()
    {
        // This guard makes repeated cancel requests, or requests after a reset, no-ops, so the
        // cancel log line is written once per import.
        if (dwgImportCancellation == null || dwgImportCancellation.IsCancellationRequested)
        {
            return;
        }

        // The cancel button is disabled and the status text is switched to the cancel stage before
        // Cancel() runs, so the UI shows cancelling even while registered callbacks run inside
        // that call.
        CanCancelDwgDxfImport = false;
        DwgDxfImportProgressStage = StringTable.DwgDxfCancelStage();
        DwgDxfImportProgressMessage = StringTable.DwgDxfCancelMessage();
        dwgImportCancellation.Cancel();
        CommandLineService.Record(StringTable.DwgDxfCancelLog());
    }

    private void ApplyAutoOverlayProgress(MapDataDownloadProgress progress)
    {
        AutoOverlayProgressStatusText = string.IsNullOrWhiteSpace(progress.Message)
            ? StringTable.AutoOverlayDefaultStatus()
            : progress.Message;
        // Percent is not nullable here, so a negative value signals an unknown percent. Known
        // values are clamped; for example, 130 shows as 100.
        if (progress.Percent >= 0d)
        {
            IsAutoOverlayProgressIndeterminate = false;
            AutoOverlayProgressValue = Math.Clamp(progress.Percent, 0d, 100d);
        }
        else
        {
            IsAutoOverlayProgressIndeterminate = true;
        }

        // This follows the same rule as the import entity text: both counts are required and the
        // total must be positive, otherwise the detail text is empty.
        AutoOverlayProgressDetailText = progress.CurrentItem is int current
            && progress.TotalItems is int total
            && total > 0
                ? StringTable.AutoOverlayItemPrefix()
                    + current.ToString()
                    + StringTable.CountSeparator()
                    + total.ToString()
                : string.Empty;
    }

    private void HandleAutoOverlayMessage(MapDataDownloadProgress progress)
    {
        // The checks run in priority order. A progress report with valid item counts logs only the
        // item position, and its message is not examined.
        if (progress.CurrentItem is int current
            && progress.TotalItems is int total
            && total > 0)
        {
            CommandLineService.Record($"{StringTable.AutoOverlayItemLogPrefix()}{current}{StringTable.AutoOverlayItemLogSeparator()}{total}");
            return;
        }

        // Keyword matching is a case-insensitive substring test. A message that contains both
        // keywords gets only the keyword A handling, because this check returns first.
        if (progress.Message.Contains(StringTable.AutoOverlayKeywordA(), StringComparison.OrdinalIgnoreCase))
        {
            CommandLineService.Record(StringTable.AutoOverlayMessageA());
            return;
        }

        if (progress.Message.Contains(StringTable.AutoOverlayKeywordB(), StringComparison.OrdinalIgnoreCase))
        {
            // For keyword B, the fixed message is logged and then the raw message, so both appear
            // on the command line.
            CommandLineService.Record(StringTable.AutoOverlayMessageB());
            CommandLineService.Record(StringTable.AutoOverlayLogPrefix() + progress.Message);
            return;
        }

        // Messages that contain either ignored keyword are dropped without logging. Anything that
        // matches none of the earlier checks is logged with the prefix.
        if (progress.Message.Contains(StringTable.AutoOverlayIgnoredKeywordA(), StringComparison.OrdinalIgnoreCase)
            || progress.Message.Contains(StringTable.AutoOverlayIgnoredKeywordB(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        CommandLineService.Record(StringTable.AutoOverlayLogPrefix() + progress.Message);
    }

    private void ResetAutoOverlayDownloadState()
    {
        CanCancelAutoOverlayDownload = false;
        IsAutoOverlayProgressVisible = false;
        AutoOverlayProgressDetailText = string.Empty;
        // Disposing and clearing the source makes later cancel requests no-ops until a new
        // download starts.
        autoOverlayCancellation?.Dispose();
        autoOverlayCancellation = null;
    }

    private void CancelAutoOverlayDownload()
    {
        // A second request, or one made after a reset, returns here, so the cancel status and log
        // line are applied only once per download.
        if (autoOverlayCancellation == null || autoOverlayCancellation.IsCancellationRequested)
        {
            return;
        }

        CanCancelAutoOverlayDownload = false;
        AutoOverlayProgressStatusText = StringTable.AutoOverlayCancelStatus();
        AutoOverlayProgressDetailText = StringTable.AutoOverlayCancelDetail();
        autoOverlayCancellation.Cancel();
        CommandLineService.Record(StringTable.AutoOverlayCancelLog());
    }
}
