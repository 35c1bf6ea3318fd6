/*
 * Opens traverse and sketch dialogs by passing the caller's view model to a Template…Form method
 * and returning its nullable result unchanged. ShowTraverseEditorDialog instead shows a
 * TraverseEditorDialog window modally over the Window from hnu(). It uses the template form only
 * when hnu() gives no Window.
 */
using System.Threading.Tasks;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView
{
    private async Task<SectionGuideInputDialogResult?> ShowSectionGuideInputDialog(SectionGuideInputDialogViewModel viewModel)
    {
        var result = Views.TemplateSectionGuideInputDialogForm.hfo(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<SimpleSketchDialogResult?> ShowSimpleSketchDialog(SimpleSketchDialogViewModel viewModel)
    {
        var result = Views.TemplateSimpleSketchDialogForm.hbn(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<CreateCornerMonDialogResult?> ShowCreateCornerMonDialog(CreateCornerMonDialogViewModel viewModel)
    {
        // A typed null is passed, so the argument binds as Window? and no owner is given.
        var result = Views.TemplateCreateCornerMonDialogForm.fnf(
            viewModel,
            (Avalonia.Controls.Window?)null);
        return result;
    }

    private async Task<MigrateToSeltaNoDialogResult?> ShowMigrateToSeltaNoDialog(MigrateToSeltaNoDialogViewModel viewModel)
    {
        var result = Views.TemplateMigrateToSeltaNoDialogForm.hbj(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<ConvertTraverseDialogResult?> ShowConvertTraverseDialog(ConvertTraverseDialogViewModel viewModel)
    {
        // Only the view model is passed; there is no window argument.
        var result = Views.TemplateConvertTraverseDialogForm.eqv(viewModel);
        return result;
    }

    private async Task<TraverseEditorDialogResult?> ShowTraverseEditorDialog(TraverseEditorDialogViewModel viewModel)
    {
        // The dialog is created before the owner is known and is left unused when the fallback
        // path runs.
        var dlg = frb.Ico<TraverseEditorDialog>();
        dlg.DataContext = viewModel;

        // Local function that runs once, just below; both of its paths return the same nullable
        // result type.
        async System.Threading.Tasks.Task<TraverseEditorDialogResult?> ShowAsync()
        {
            if (hnu() is not Avalonia.Controls.Window owner)
            {
                return Views.TemplateTraverseEditorDialogForm.eqe(viewModel);
            }

            owner.Activate();
            // ShowDialog's own return value is discarded; the result is read from dlg.Iff after
            // the modal window closes.
            await dlg.ShowDialog<object?>(owner);
            return dlg.Iff;
        }

        return await ShowAsync();
    }
}
