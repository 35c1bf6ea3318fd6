using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Licensing;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns true only when the licence blocks the command; false means the caller should go on
    /// and run it, so the name does not mean the command ran.
    /// </summary>
    private async Task<bool> ExecuteCadCommandAsync(
        CadCommandInfo command,
        string route)
    {
        LicenseGateResult licenseGate = await GetLicenseGate(command);

        if (licenseGate.IsAllowed)
        {
            return false;
        }

        // Cancel any command in progress before showing the notice.
        if (this.cadInputController.HasActiveCommandState)
        {
            await CancelActiveCommand();
        }

        await ShowLicenseBlockAsync(command, licenseGate);

        SendCommandLineInput(route, command.Name, false, global::Localization.StringTable.AbortStatus());

        return true;
    }
}
