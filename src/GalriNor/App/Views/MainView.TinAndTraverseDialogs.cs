/*
 * Opens the TIN, text-height, plot-scale, title-block and traverse dialogs for the main view, each
 * driven by a view model passed in by the caller. Most methods pick a host first: on a mobile
 * environment, or for the title block when a keypad should show, the view model is wrapped in a
 * panel that a shared control-dialog helper hosts. That helper is given attach and detach
 * delegates for the view model's RequestClose event, so the view model's close request ends the
 * hosted dialog with its result. Otherwise a window is shown modally over DialogOwner and its
 * typed result is returned. The corner-number label dialog has no hosted path and always uses a
 * window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Localization;
using ACadSharp;
using ACadSharp.IO;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private async Task<TinMeshSelectionResult> ShowTinMeshSelectorDialogAsync(
        TinMeshSelectorDialogViewModel dialogVm)
    {
        // On mobile the selector is hosted inside the view at a fixed 500 by 363 starting size
        // that the user may resize, with the dialog title bar hidden.
        if (IsMobileEnvironment())
        {
            var dialogContent = new TinMeshSelectorDialogContent(dialogVm);

            return await ShowControlDialog<TinMeshSelectionResult>(
                title: MenuDialogTitles.TinMeshSelector,
                content: dialogContent,
                attachClose: handler => dialogVm.RequestClose += handler,
                detachClose: handler => dialogVm.RequestClose -= handler,
                size: new Size(500, 363),
                resizable: true,
                hideTitleBar: true,
                false,
                false);
        }

        var dialog = new TinMeshSelectorDialog(dialogVm);

        return await dialog.ShowDialog<TinMeshSelectionResult>(DialogOwner);
    }

    /// <summary>
    /// Messages raised by a hosted panel are shown in a message dialog; a panel that gives no
    /// title gets the general note title.
    /// </summary>
    private void RelayStatusMessage(string? title, string message)
    {
        // The task is discarded, so the panel's raise of the message returns at once without
        // waiting for the user to dismiss the message dialog.
        _ = ShowMessageAsync(title ?? StringTable.SituationNote(), message);
    }

    private async Task<TinSectionDialogResult> ShowTinSectionDialogAsync(
        TinSectionDialogViewModel options)
    {
        if (IsMobileEnvironment())
        {
            // Only the hosted path wires the settings callback and the message relay here; the
            // window path below hands the same view model to the dialog untouched.
            var dialogVm = options;

            // Points the view model's cross-section settings request at this view's dialog method,
            // so that request opens while the section panel is still hosted.
            dialogVm.ShowCrossSectionSettingsAsync = ShowCrossSectionSettingsDialogAsync;

            dialogVm.MessageRequested += RelayStatusMessage;

            try
            {
                var dialogContent = new TinSectionDialogContent(dialogVm);

                return await ShowControlDialog<TinSectionDialogResult>(
                    title: MenuDialogTitles.TinSectionSettings,
                    content: dialogContent,
                    attachClose: handler => dialogVm.RequestClose += handler,
                    detachClose: handler => dialogVm.RequestClose -= handler,
                    size: new Size(930, 692),
                    resizable: true,
                    hideTitleBar: true,
                    false,
                    false);
            }
            finally
            {
                // Runs whether the dialog closes normally or throws. Afterwards the settings
                // callback just completes with false instead of opening a dialog through this
                // view. Removing the relay matters because each call adds it with +=; without the
                // removal, repeated openings would stack handlers and show each message several
                // times.
                dialogVm.ShowCrossSectionSettingsAsync = static _ => Task.FromResult(false);
                dialogVm.MessageRequested -= RelayStatusMessage;
            }
        }

        var dialog = new TinSectionDialog(options);

        return await dialog.ShowDialog<TinSectionDialogResult>(DialogOwner);
    }

    private async Task<UpdateCornerNoLabelsDialogResult> ShowUpdateCornerNoLabelsDialog(
        UpdateCornerNoLabelsDialogViewModel dialogVm)
    {
        // There is no mobile branch here, so this dialog is always a window owned by DialogOwner.
        var dialog = new UpdateCornerNoLabelsDialog(dialogVm);

        return await dialog.ShowDialog<UpdateCornerNoLabelsDialogResult>(DialogOwner);
    }

    private async Task<UpdateTextHeightOptions> ShowUpdateTextHeightDialog(
        UpdateTextHeightDialogViewModel dialogVm)
    {
        if (IsMobileEnvironment())
        {
            // Unlike the other hosted dialogs, this one uses a generic property panel built from
            // the view model, passes no size, is not resizable and keeps its title bar.
            return await ShowControlDialog<UpdateTextHeightOptions>(
                title: MenuDialogTitles.UpdateTextHeight,
                content: BuildPropertyPanel(MenuDialogTitles.UpdateTextHeight, dialogVm),
                attachClose: handler => dialogVm.RequestClose += handler,
                detachClose: handler => dialogVm.RequestClose -= handler,
                size: null,
                resizable: false,
                hideTitleBar: false,
                false,
                false);
        }

        // The window gets the view model as DataContext, not through a constructor, so the close
        // wiring is done here rather than by the window.
        var dialog = new UpdateTextHeightDialog { DataContext = dialogVm };
        // The view model's close request carries the result that ends ShowDialog.
        Action<UpdateTextHeightOptions?> closeHandler = result => dialog.Close(result);
        dialogVm.RequestClose += closeHandler;
        try
        {
            return await dialog.ShowDialog<UpdateTextHeightOptions>(DialogOwner);
        }
        finally
        {
            // Removed in finally so the view model stops referring to this window once ShowDialog
            // ends, even on failure, and a reused view model does not close an old window.
            dialogVm.RequestClose -= closeHandler;
        }
    }

    private async Task<UserDefinedPlotScaleDialogResult> ShowUserDefinedPlotScaleDialog(
        UserDefinedPlotScaleDialogViewModel dialogVm)
    {
        if (IsMobileEnvironment())
        {
            var dialogContent = new UserDefinedPlotScalePanel(dialogVm);

            return await ShowControlDialog<UserDefinedPlotScaleDialogResult>(
                title: MenuDialogTitles.UserDefinedPlotScale,
                content: dialogContent,
                attachClose: handler => dialogVm.RequestClose += handler,
                detachClose: handler => dialogVm.RequestClose -= handler,
                size: new Size(500, 270),
                resizable: false,
                hideTitleBar: true,
                false,
                false);
        }

        var dialog = new UserDefinedPlotScaleDialog(dialogVm);

        return await dialog.ShowDialog<UserDefinedPlotScaleDialogResult>(DialogOwner);
    }

    private async Task<TitleTechDescDialogResult> ShowTitleTechDescDialog(TitleTechDescDialogViewModel dialogVm)
    {
        // The switch here is ShouldShowKeypad rather than IsMobileEnvironment, and the host waits
        // for visibility through ShowControlDialogWhenVisible rather than ShowControlDialog.
        if (ShouldShowKeypad())
        {
            var panel = new TitleTechDescPanel(dialogVm);

            return await ShowControlDialogWhenVisible<TitleTechDescDialogResult>(
                title: MenuDialogTitles.EditTitleBlock,
                content: panel,
                attachClose: handler => dialogVm.RequestClose += handler,
                detachClose: handler => dialogVm.RequestClose -= handler,
                size: new Size(705, 450),
                resizable: true,
                hideTitleBar: true,
                false,
                false);
        }

        var dialog = new TitleTechDescDialog(dialogVm);

        return await dialog.ShowDialog<TitleTechDescDialogResult>(DialogOwner);
    }

    private async Task<TraverseReportDialogResult> ShowTraverseReportDialogAsync(
        TraverseReportDialogViewModel dialogVm)
    {
        // On mobile the report is hosted at a 700 by 430 starting size, resizable, with the title
        // bar hidden.
        if (IsMobileEnvironment())
        {
            var panel = new TraverseReportPanel(dialogVm);

            return await ShowControlDialog<TraverseReportDialogResult>(
                title: MenuDialogTitles.TraverseReport,
                content: panel,
                attachClose: handler => dialogVm.RequestClose += handler,
                detachClose: handler => dialogVm.RequestClose -= handler,
                size: new Size(700, 430),
                resizable: true,
                hideTitleBar: true,
                false,
                false);
        }

        var dialog = new TraverseReportDialog(dialogVm);

        return await dialog.ShowDialog<TraverseReportDialogResult>(DialogOwner);
    }

    private async Task<TraverseEditorDialogResult> ShowTraverseEditorDialog(
        TraverseEditorDialogViewModel dialogVm)
    {
        // The editor gets the largest hosted width in this view, 928 by 504, resizable, with the
        // title bar hidden.
        if (IsMobileEnvironment())
        {
            var panel = new TraverseEditorPanel(dialogVm);

            return await ShowControlDialog<TraverseEditorDialogResult>(
                title: MenuDialogTitles.TraverseDataEditor,
                content: panel,
                attachClose: handler => dialogVm.RequestClose += handler,
                detachClose: handler => dialogVm.RequestClose -= handler,
                size: new Size(928, 504),
                resizable: true,
                hideTitleBar: true,
                false,
                false);
        }

        var dialog = new TraverseEditorDialog(dialogVm);

        // Attached before ShowDialog so the handler is in place before the window opens; no other
        // window dialog here has this step.
        AttachOpenedHandler(dialog);

        return await dialog.ShowDialog<TraverseEditorDialogResult>(DialogOwner);
    }
}
