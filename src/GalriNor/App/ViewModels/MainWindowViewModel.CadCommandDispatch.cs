/*
 * Routes a CAD command, given as a path, to one of the main window view model's async actions.
 * TryRunCadCommandAsync normalises the path into a command name, reports a status line, then
 * compares the name against StringTable entries in a fixed order. The first match awaits its
 * action and returns true, and no match returns false. A one-shot isToolbarVisible flag carries
 * state between calls: one command sets it, and the next call clears it and, for five particular
 * names, sends them through the command dispatcher instead. Most branches call a dedicated method,
 * while the later ones hand a fixed command string to ExecuteCommandSilentlyAsync.
 */
using System.Threading.Tasks;
using Localization;
using GalriNor.App.Services;
using GalriNor.App.Services.Commands;

namespace GalriNor.App.ViewModels

{
    public sealed partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns true once a matched action has been awaited to completion, and false when the
        /// guard fails or no name matches, so the caller can tell whether the command was consumed
        /// here. Names are compared with ==, an ordinal, case-sensitive string match, so any case
        /// folding has to come from NormalizeName.
        /// </summary>
        private async Task<bool> TryRunCadCommandAsync(string path)
        {
            // Unless IsUnsupportedEnvironment returns true, nothing is reported, the toolbar flag
            // is left untouched and false is returned at once.
            if (!IsUnsupportedEnvironment())
                return false;

            // Only the normalised name is compared below, while the raw path is what each
            // ReportCadCommandStatus call receives.
            string commandName = CadCommandInfo.NormalizeName(path);
            // Reported for every call that passes the guard, including calls that end up unmatched
            // and return false.
            ReportCadCommandStatus(path, StringTable.FLq() + commandName);
            // The flag is checked before any other branch, so a command arriving while it is set
            // is first tested against the five names inside.
            if (isToolbarVisible)
            {
                // Cleared whatever the name is, so the flag lasts for exactly one following
                // command. Example: EGL sets it, and the next command is avR; the flag is cleared
                // here, the five-name test fails, and control falls through to
                // ShowApprovingSignatoryAsync as usual.
                isToolbarVisible = false;
                // Only these five names take the alternative route. While the flag was set, they
                // never reach the later branches, even if one of them is also tested further down.
                if (commandName == StringTable.EGM() || commandName == StringTable.FLR() || commandName == StringTable.EGl() || commandName == StringTable.FLr() || commandName == StringTable.FLS())
                {

                    // This second status call follows the one above, so two reports go out for the
                    // same path.
                    ReportCadCommandStatus(path, StringTable.FLs());
                    // The fixed avQ command is tried first. If the dispatcher doesn't know it, or
                    // running it returns false, ShowGeodeticEngineerInfoAsync runs instead. Either way the
                    // command counts as recognised.
                    if (commandDispatcher.TryResolve(StringTable.avQ(), out CadCommandInfo commandInfo)
                        && await ExecuteCadCommandAsync(commandInfo, StringTable.avQ()))
                        return true;

                    // The fallback covers only an unresolved name or a false result. An exception
                    // from ExecuteCadCommandAsync propagates out of this method, and this call is
                    // skipped.
                    await ShowGeodeticEngineerInfoAsync();
                    return true;
                }
            }

            // From here on the tests ignore the flag. The first branch whose names match wins and
            // returns, so moving a name into an earlier branch changes which action it triggers.
            if (commandName == StringTable.EFH())
            {
                await ExecuteAdjoiningParcelInfoAsync();
                return true;
            }

            // Four aliases share one action, so adding an alias only means extending this
            // condition.
            if (commandName == StringTable.avO() ||
                commandName == StringTable.GetString16754() ||
                commandName == StringTable.GetString16755() ||
                commandName == StringTable.GetString16756())
            {
                await EditSurveyInfoAsync();
                return true;
            }

            if (commandName == StringTable.BBS() ||
                commandName == StringTable.GetString16758() ||
                commandName == StringTable.avP() ||
                commandName == StringTable.GetString16757())
            {
                // All four aliases above land on the same preferences page, chosen by the enum
                // argument.
                await ShowPreferencesAsync(PreferencesPage.PlottingScale);
                return true;
            }

            // Sets the one-shot flag for the next call instead of opening anything itself.
            if (commandName == StringTable.EGL())
            {
                isToolbarVisible = true;
                ReportCadCommandStatus(path, StringTable.FLT());
                CommandLineService.Record(StringTable.FLt());
                // RefreshViewState is called after isToolbarVisible changes. This is the only
                // branch that returns without awaiting anything.
                RefreshViewState();
                return true;
            }

            if (commandName == StringTable.EFh() ||
                commandName == StringTable.GetString16979() ||
                commandName == StringTable.GetString16980() ||
                commandName == StringTable.GetString16981() ||
                commandName == StringTable.GetString16982() ||
                commandName == StringTable.GetString16983())
            {
                // The status is reported before ShowGeodeticEngineerInfoAsync starts, so it is visible while
                // initialisation runs.
                ReportCadCommandStatus(path, StringTable.FLU());
                await ShowGeodeticEngineerInfoAsync();
                return true;
            }

            // From here through avz, each branch maps exactly one name onto one dedicated method,
            // except avx, which goes through ExecuteCommandSilentlyAsync.
            if (commandName == StringTable.avR())
            {
                await ShowApprovingSignatoryAsync();
                return true;
            }

            if (commandName == StringTable.avr())
            {
                await OpenTiePointDatabaseAsync();
                return true;
            }

            if (commandName == StringTable.EFm())
            {
                await OpenMoreSettingsLauncherDialogAsync();
                return true;
            }

            if (commandName == StringTable.avt())
            {
                await EditCustomAttributesAsync();
                return true;
            }

            if (commandName == StringTable.avu())
            {
                await LoadNodJsonAsync();
                return true;
            }

            if (commandName == StringTable.avv())
            {
                await MigrateExistingDrawingAsync();
                return true;
            }

            if (commandName == StringTable.avw())
            {
                await ConvertOldDataTraverseAsync();
                return true;
            }

            if (commandName == StringTable.avx())
            {
                // The matched name itself is forwarded as the command string, unlike most silent
                // branches further down, which forward a different fixed string.
                await ExecuteCommandSilentlyAsync(StringTable.avx());
                return true;
            }

            if (commandName == StringTable.avy())
            {
                await ImportOrthophotosAsync();
                return true;
            }

            if (commandName == StringTable.avz())
            {
                await OpenMapDataDownloadDialogAsync();
                return true;
            }

            if (commandName == StringTable.GetString16800() ||
                commandName == StringTable.aWa() ||
                commandName == StringTable.GetString16801())
            {
                await OpenExplorerAsync();
                return true;
            }

            // Cloud-related branches follow: show, root selection, a confirmed action, open, and
            // two sync variants, each accepting one to three aliases.
            if (commandName == StringTable.GetString16705() ||
                commandName == StringTable.aTi() ||
                commandName == StringTable.GetString16704())
            {
                await ShowCloudSyncAsync();
                return true;
            }

            if (commandName == StringTable.GetString16706())
            {
                await SelectCloudSyncRootAsync();
                return true;
            }

            if (commandName == StringTable.GetString16707())
            {
                await RunConfirmedCloudActionAsync();
                return true;
            }

            if (commandName == StringTable.GetString16708())
            {
                await OpenCloudProjectAsync();
                return true;
            }

            if (commandName == StringTable.GetString16710() ||
                commandName == StringTable.GetString16709())
            {
                await SyncActiveDocumentToCloudAsync();
                return true;
            }

            if (commandName == StringTable.GetString16712() ||
                commandName == StringTable.GetString16711())
            {
                await SyncCloudAsync();
                return true;
            }

            if (commandName == StringTable.GetString16713())
            {
                await CreateDocumentAsync();
                return true;
            }

            if (commandName == StringTable.aTG() ||
                commandName == StringTable.GetString16703())
            {
                // Engine and the active document's drawing name are read when the command runs.
                // The branch dereferences documentService.ActiveDocument, so it needs one to be
                // present.
                await ShowPlotDialogAsync(Engine, documentService.ActiveDocument.DrawingName);
                return true;
            }

            // Branches from here to StartSurveyReturnsAsync each pair two aliases with one method,
            // except the EFn and EFL branches, which take a single name.
            if (commandName == StringTable.GetString16751() ||
                commandName == StringTable.dAW())
            {
                await StartPartitionAsync();
                return true;
            }

            if (commandName == StringTable.daB() ||
                commandName == StringTable.cTy())
            {
                await StartLabelParcelNoAsync();
                return true;
            }

            if (commandName == StringTable.awD() ||
                commandName == StringTable.cTR())
            {
                await StartLotInfoAsync();
                return true;
            }

            if (commandName == StringTable.GetString17640() ||
                commandName == StringTable.GetString16796())
            {
                await RunParcelDatabaseAsync();
                return true;
            }

            if (commandName == StringTable.EFN() ||
                commandName == StringTable.CXU())
            {
                await StartBoundaryTdAsync();
                return true;
            }

            if (commandName == StringTable.EFn())
            {
                await StartAdjustParcelAsync();
                return true;
            }

            if (commandName == StringTable.dab() ||
                commandName == StringTable.GetString16740())
            {
                await LabelAreaAsync();
                return true;
            }

            if (commandName == StringTable.GetString16783() ||
                commandName == StringTable.dAX())
            {
                await ExecuteAdjoiningParcelLinesAsync();
                return true;
            }

            if (commandName == StringTable.cKc() ||
                commandName == StringTable.dAx())
            {
                await OpenAdjoiningParcelAsync();
                return true;
            }

            if (commandName == StringTable.EFL())
            {
                await StartDefaultWorkflowAsync();
                return true;
            }

            if (commandName == StringTable.EFI() ||
                commandName == StringTable.CWK())
            {
                await StartSurveyReturnsAsync();
                return true;
            }

            if (commandName == StringTable.Czx() ||
                commandName == StringTable.EFO())
            {
                // From here on, each branch maps one or two aliases onto a single ExecuteCommandSilentlyAsync
                // call with a fixed command string.
                await ExecuteCommandSilentlyAsync(StringTable.aXk());
                return true;
            }

            if (commandName == StringTable.EFR() ||
                commandName == StringTable.GetString16759())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXl());
                return true;
            }

            if (commandName == StringTable.EFi() ||
                commandName == StringTable.EFq())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXm());
                return true;
            }

            if (commandName == StringTable.EFr() ||
                commandName == StringTable.GetString16849())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXn());
                return true;
            }

            // Single-name branch, like the EFo, EFP and EFM branches below.
            if (commandName == StringTable.EFK())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXo());
                return true;
            }

            if (commandName == StringTable.EFJ() ||
                commandName == StringTable.GetString16850())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXp());
                return true;
            }

            if (commandName == StringTable.EFk() ||
                commandName == StringTable.GetString16774())
            {
                await ExecuteCommandSilentlyAsync(StringTable.MK());
                return true;
            }

            if (commandName == StringTable.EFo())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXR());
                return true;
            }

            if (commandName == StringTable.EFp() ||
                commandName == StringTable.GetString16851())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXS());
                return true;
            }

            if (commandName == StringTable.EFP())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXT());
                return true;
            }

            if (commandName == StringTable.EFj() ||
                commandName == StringTable.GetString17155())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXU());
                return true;
            }

            if (commandName == StringTable.EFM())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXu());
                return true;
            }

            if (commandName == StringTable.cJz() ||
                commandName == StringTable.EFQ())
            {
                await ExecuteCommandSilentlyAsync(StringTable.CB());
                return true;
            }

            if (commandName == StringTable.GetString16776() ||
                commandName == StringTable.GetString16777())
            {
                await ExecuteCommandSilentlyAsync(StringTable.aXW());
                return true;
            }

            if (commandName == StringTable.aXX() ||
                commandName == StringTable.bgX())
            {
                // As with avx, the matched name aXX is forwarded unchanged, and its alias bgX is
                // also forwarded as aXX.
                await ExecuteCommandSilentlyAsync(StringTable.aXX());
                return true;
            }

            // Runs the import directly, without the command-line records written by the
            // GetString17579 branch below, though both end in the same ImportTopoPointsAsync.
            if (commandName == StringTable.aWC())
            {
                await ImportTopoPointsAsync();
                return true;
            }

            // The two command-line writes go out before ImportTopoPointsAsync is awaited, so they appear even if it
            // takes long or fails.
            if (commandName == StringTable.GetString17579())
            {
                CommandLineService.Record(StringTable.eFU());
                CommandLineService.Record(StringTable.eFu());
                await ImportTopoPointsAsync();
                return true;
            }

            if (commandName == StringTable.ayF() ||
                commandName == StringTable.Zv() ||
                commandName == StringTable.DMx())
            {
                // Step index 0 is shared by three command names. The ayH branch further down uses
                // index 12 on the same ShowGnssNetworkAsync.
                await ShowGnssNetworkAsync(0);
                return true;
            }

            if (commandName == StringTable.EFl())
            {
                await OpenRinexConverterAsync();
                return true;
            }

            if (commandName == StringTable.ayH())
            {
                // Same method as the ayF branch, but with argument 12 instead of 0. ayH is matched
                // only after every earlier test has failed.
                await ShowGnssNetworkAsync(12);
                return true;
            }

            // Reached only when the guard passed and no name matched. The status line has still
            // been reported, and the toolbar flag, if it was set, has already been cleared.
            return false;
        }
    }
}
