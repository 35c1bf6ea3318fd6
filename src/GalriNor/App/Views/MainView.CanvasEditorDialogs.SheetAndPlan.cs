/*
 * Opens sheet, plan and certification dialogs by passing the caller's view model to a static form
 * method and returning what it gives back. Most of these methods pass RC.xm.zkr() as WindowLevel?
 * as the second argument. ShowFieldNotesCoverDialog passes only the view model, to Views.ef.dtv.
 * ShowConformityCertificationDialog passes a null ox and takes its answer from the view model's
 * SelectedAction rather than from a return value. No method here awaits, so each task is complete
 * when it is returned.
 */
using System.Threading.Tasks;
using Avalonia.Threading;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView
{
    /// <summary>
    /// Takes its bool straight from Views.ef.dtv, with no window-level argument, unlike the other
    /// methods here.
    /// </summary>
    private async Task<bool> ShowFieldNotesCoverDialog(FieldNotesCoverDialogViewModel viewModel)
    {
        var result = Views.ef.dtv(viewModel);
        return result;
    }

    private async Task<bool> ShowSketchPlanCertificationDialog(SketchPlanCertificationDialogViewModel viewModel)
    {
        var result = Views.TemplateSketchPlanCertificationDialogForm.hew(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    /// <summary>
    /// The bool comes from SelectedAction after epr returns, so the view model must hold the user's
    /// choice when the form is done.
    /// </summary>
    private async Task<bool> ShowConformityCertificationDialog(ConformityCertificationDialogViewModel viewModel)
    {
        Views.TemplateConformityCertificationDialogForm.epr(
            viewModel,
            ox: null);
        return viewModel.SelectedAction == SeltaNoDialogAction.Ok;
    }

    private async Task<bool> ShowAuthorityToPrintDialog(AuthorityToPrintDialogViewModel viewModel)
    {
        var result = Views.TemplateAuthorityToPrintDialogForm.elj(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<bool> ShowCustomSketchPlanDialog(CustomSketchPlanDialogViewModel viewModel)
    {
        var result = Views.TemplateCustomSketchPlanDialogForm.fcn(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<bool> ShowOrthophotoImportDialog(OrthophotoImportDialogViewModel viewModel)
    {
        var result = Views.TemplateOrthophotoImportDialogForm.hcr(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<bool> ShowSeltaNoDataDialog(SeltaNoDataDialogViewModel viewModel)
    {
        var result = Views.TemplateSeltaNoDataDialogForm.hbw(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<bool> ShowPreferencesDialog(PreferencesDialogViewModel viewModel)
    {
        var result = Views.TemplatePreferencesDialogForm.hbo(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    /// <summary>
    /// Returns a nullable result object; null passes through unchanged, as it does for the two
    /// methods below.
    /// </summary>
    private async Task<PlanCertificationDialogResult?> ShowPlanCertificationDialog(PlanCertificationDialogViewModel viewModel)
    {
        var result = Views.TemplatePlanCertificationDialogForm.fez(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<TitleTechDescDialogResult?> ShowTitleTechDescDialog(TitleTechDescDialogViewModel viewModel)
    {
        var result = Views.TemplateTitleTechDescDialogForm.hbl(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<UserDefinedPlotScaleDialogResult?> ShowUserDefinedPlotScaleDialog(UserDefinedPlotScaleDialogViewModel viewModel)
    {
        var result = Views.TemplateUserDefinedPlotScaleDialogForm.hbb(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }
}
