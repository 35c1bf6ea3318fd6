/*
 * Writes the title Td file through the injected handler, then saves the workflow and shows the
 * handler's message as the status.
 */
using Avalonia.Media.Imaging;
using System;
using System.Threading.Tasks;
using App.LotAdjustment;
using Localization;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class OneProcessWorkflowDialogViewModel : ViewModelBase
{
    private async Task SaveAsync(string title)
    {
        var text = this.ActionHandlers.WriteTitleTdFileAsync;
        if (text == null)
        {
            this.SetStatus(title, StringTable.FNM());
            return;
        }
        // ConfigureAwait(true) resumes on the captured context, so SaveWorkflow and SetStatus run
        // on the caller's context once the write finishes.
        OneProcessWorkflowTitleTechDescActionResult result = await text(this.GetTechDescRows()).ConfigureAwait(continueOnCapturedContext: true);
        this.SaveWorkflow();
        this.SetStatus(title, result.Message);
    }
}
