/*
 * Runs the RTKLIB runtime check, saves the project, copies the selected CRS as a custom
 * definition, reports processing failures and zooms the map. CheckRuntimeAsync checks the
 * directory from the project's processing settings, shows a report, and logs each message and then
 * a pass or fail line. PushAndSaveProjectAsync copies view state into Project before passing it to
 * the optional save callback.
 */
using BaselineProcessing;
using Core;
using Localization;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
    private async Task CheckRuntimeAsync()
    {
        RtklibInstallation installation = await rtklibInstallChecker.CheckAsync(Project.ProcessingSettings.RtklibDirectory);
        RuntimeStatusText = BuildToolReport(installation);
        foreach (string message in installation.Messages)
        {
            AppendLog(StringTable.DbJ() + message);
        }

        AppendLog(installation.Passed ? StringTable.FAC() : (StringTable.FAb() + installation.Status + StringTable.aRH()));
    }

    private async Task PushAndSaveProjectAsync(bool force)
    {
        PushStateToProject(force);
        // Without a save handler the state is still pushed into Project, but nothing is saved and
        // status properties are not raised.
        if (RequestSaveProjectAsync != null)
        {
            await RequestSaveProjectAsync(Project);
            RaiseStatusProperties();
        }
    }

    public async Task SaveSelectedCrsAsCustomAsync()
    {
        if (SelectedProjectCrsOption == null) return;
        // For a user-defined option, the catalog entry for its base CRS is the template, falling
        // back to the option itself when that id is not found.
        var source = SelectedProjectCrsOption.IsUserDefined
            ? crsCatalog.FindById(SelectedProjectCrsOption.BaseCrsId) ?? SelectedProjectCrsOption
            : SelectedProjectCrsOption;
        // A user-defined option copies its stored definition through CloneDefinition; a built-in
        // option gets a new definition named with a suffix appended.
        var toSave = SelectedProjectCrsOption.IsUserDefined
            ? CustomCrsStore.CloneDefinition(FindCustomCrs(SelectedProjectCrsOption.Id) ?? CustomCrsStore.FromCrsOption(source, null))
            : CustomCrsStore.FromCrsOption(source, SelectedProjectCrsOption.Name + StringTable.dxo());
        // The id is generated from the name before EnsureDefaultSuffix can change it, and the
        // created and modified times start equal.
        toSave.Id       = CustomCrsStore.GenerateId(toSave.Name);
        toSave.Name     = EnsureDefaultSuffix(toSave.Name);
        toSave.IsUserDefined = true;
        toSave.CreatedAt     = DateTimeOffset.UtcNow;
        toSave.ModifiedAt    = toSave.CreatedAt;
        await SaveCustomCrsAsync(toSave);
    }

    private async Task ReportProcessingFailureAsync(string message)
    {
        // A null or blank message is replaced by a fallback text, and the same text is both logged
        // and shown.
        string text = (string.IsNullOrWhiteSpace(message) ? StringTable.FAc() : message.Trim());
        ProcessingProgressText = StringTable.FAD();
        AppendLog(StringTable.FAd() + text);
        await ShowMessageAsync(StringTable.FAE(), text);
    }

    private async Task ZoomMapToSelectedAsync()
    {
        // Zooming needs a selected station or baseline; otherwise the same notice is logged and
        // shown in a dialog.
        if (SelectedStation == null && SelectedBaseline == null)
        {
            AppendLog(StringTable.FAe());
            await ShowMessageAsync(StringTable.FAF(), StringTable.FAe());
        }
        else
        {
            SetMapZoomAction(StringTable.dJT());
        }
    }

    private enum StationEditCoordinateFrame
    {
        Geodetic,
        Geocentric,
        Projected,
        Local
    }
}
