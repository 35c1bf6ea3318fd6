/*
 * Opens tool and settings dialogs by handing the caller's view model, together with RC.xm.zkr() as
 * WindowLevel?, to a static method on the matching Template…Form class. Where that call returns a
 * value, it goes back to the caller unchanged, so null results from the nullable-typed dialogs
 * arrive as null. None of these methods awaits anything, so each returned task has already
 * finished when the method returns.
 */
using System.Threading.Tasks;
using Avalonia.Threading;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView
{
    /// <summary>
    /// The bool from fzu is the whole outcome; the view model is the caller's own, so anything the
    /// form writes into it stays with the caller.
    /// </summary>
    private async Task<bool> ShowTiePointDatabaseDialog(TiePointDatabaseDialogViewModel viewModel)
    {
        var result = Views.TemplateTiePointDatabaseDialogForm.fzu(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<bool> ShowSolarObservationDialog(SolarObservationDialogViewModel viewModel)
    {
        var result = Views.TemplateSolarObservationDialogForm.hbx(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<bool> ShowScaleBlocksDialog(ScaleBlocksDialogViewModel viewModel)
    {
        var result = Views.TemplateScaleBlocksDialogForm.hcu(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    /// <summary>
    /// A null result is passed back as is, so callers must check for null before reading it.
    /// </summary>
    private async Task<Models.Survey.RescaleDiagramDialogResult?> ShowRescaleDiagramDialog(RescaleDiagramDialogViewModel viewModel)
    {
        var result = Views.TemplateRescaleDiagramDialogForm.hak(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<bool> ShowMappingFileDialog(MappingFileDialogViewModel viewModel)
    {
        var result = Views.TemplateMappingFileDialogForm.hco(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<PasteSurfaceDialogResult?> ShowPasteSurfaceDialog(PasteSurfaceDialogViewModel viewModel)
    {
        var result = Views.TemplatePasteSurfaceDialogForm.hea(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    private async Task<ScMultiBPolyDialogResult?> ShowScMultiBPolyDialog(ScMultiBPolyDialogViewModel viewModel)
    {
        var result = Views.TemplateScMultiBPolyDialogForm.hdl(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }

    /// <summary>
    /// No result is returned, so anything the dialog produces can reach the caller only through the
    /// view model.
    /// </summary>
    private async Task ShowGeoCalcDialog(GeoCalcDialogViewModel viewModel)
    {
        Views.TemplateGeoCalcDialogForm.era(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
    }

    /// <summary>
    /// Calls a method with the same name, era, on a different form class, again keeping no result.
    /// </summary>
    private async Task ShowDmsDecimalConverterDialog(DmsDecimalConverterDialogViewModel viewModel)
    {
        Views.TemplateDmsDecimalConverterDialogForm.era(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
    }

    private async Task<bool> ShowStandardTitleBlocksDialog(StandardTitleBlocksDialogViewModel viewModel)
    {
        var result = Views.TemplateStandardTitleBlocksDialogForm.hhk(
            viewModel,
            RC.xm.zkr() as WindowLevel?);
        return result;
    }
}
