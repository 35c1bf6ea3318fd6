/*
 * Shows the main view's section, scaling, labelling, report and save or discard dialogs, choosing
 * for each call between an in-view dialog and a separate modal window. Most branches test
 * IsMobileEnvironment, and the section guide input tests ShouldShowKeypad instead. Most in-view
 * branches pass a panel, a size and lambdas that add and remove a handler on a RequestClose event
 * to ShowControlDialog, whose task gives the typed result. The window branches await ShowDialog
 * with DialogOwner as owner and return the same result type, so callers get one result shape
 * either way.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Collections;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView
{
    /// <summary>
    /// Resolves to the bool the dialog closes with. On mobile, the add and remove lambdas tie the
    /// view model's RequestClose event to the in-view dialog for as long as ShowControlDialog needs
    /// it.
    /// </summary>
    private async Task<bool> ShowRiverWaterBodyDialogAsync(RiverWaterBodyDialogViewModel viewModelSource)
    {
        if (IsMobileEnvironment())
        {
            var compactBody = new RiverWaterBodyPanel(viewModelSource);
            return await ShowControlDialog<bool>(
                StringTable.RiverWaterBodyDialogTitle(),
                compactBody,
                handler => viewModelSource.RequestClose += handler,
                handler => viewModelSource.RequestClose -= handler,
                new Size(762, 462),
                true,
                true,
                false,
                false);
        }

        return await new RiverWaterBodyDialog(viewModelSource).ShowDialog<bool>(DialogOwner);
    }

    /// <summary>
    /// Resolves to the user's answer about dropping unsaved changes for the given path. On mobile,
    /// the path is passed as its own argument to the conformance confirm. On desktop, the path is
    /// appended to a fixed prefix to build one message string.
    /// </summary>
    private async Task<bool> ConfirmDiscardChangesAsync(string path)
    {
        if (IsMobileEnvironment())
        {
            return await ShowConformanceConfirmAsync(StringTable.DiscardChangesTitle(), path);
        }

        return await ConfirmAsync(StringTable.DiscardChangesTitle(), string.Concat(StringTable.DiscardChangesMessagePrefix(), path));
    }

    /// <summary>
    /// Resolves to Save, Discard or Cancel. On mobile, all five strings go on to the custom dialog
    /// unchanged.
    /// </summary>
    private async Task<SaveChangesChoice> ShowSaveChangesDialogAsync(string title, string header, string prompt, string saveOptionLabel, string discardOptionLabel)
    {
        if (IsMobileEnvironment())
        {
            return await ShowCustomSaveChangesDialogAsync(title, header, prompt, saveOptionLabel, discardOptionLabel);
        }

        var window = new Window
        {
            Title = title,
            Width = 440,
            Height = 190,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // The choices are listed in the order save, discard, cancel, and only save is flagged as
        // primary. The cancel label comes from the string table rather than from a parameter.
        var choices = new ArrayReadOnlyList<(string Label, bool IsPrimary, SaveChangesChoice Result)>(new (string Label, bool IsPrimary, SaveChangesChoice Result)[]
        {
            (saveOptionLabel, true, SaveChangesChoice.Save),
            (discardOptionLabel, false, SaveChangesChoice.Discard),
            (StringTable.Cancel(), false, SaveChangesChoice.Cancel),
        });

        // Each choice's callback closes the window with that choice's result, and that result
        // completes the ShowDialog task below.
        window.Content = BuildChoiceLayout(header, prompt, choices, choice => window.Close(choice));
        return await window.ShowDialog<SaveChangesChoice>(DialogOwner);
    }

    /// <summary>
    /// Resolves to a ScMultiBPolyDialogResult and follows the same split, with the smallest in-view
    /// size in this group.
    /// </summary>
    private async Task<ScMultiBPolyDialogResult> ShowScMultiBPolyDialog(ScMultiBPolyDialogViewModel viewModelSource)
    {
        if (IsMobileEnvironment())
        {
            return await ShowControlDialog<ScMultiBPolyDialogResult>(
                StringTable.ScMultiBPolyDialogTitle(),
                new ScMultiBPolyDialogContent(viewModelSource),
                handler => viewModelSource.RequestClose += handler,
                handler => viewModelSource.RequestClose -= handler,
                new Size(364, 226),
                true,
                true,
                false,
                false);
        }

        return await new ScMultiBPolyDialog(viewModelSource).ShowDialog<ScMultiBPolyDialogResult>(DialogOwner);
    }

    /// <summary>
    /// Resolves to the bool set when the scale blocks dialog closes.
    /// </summary>
    private async Task<bool> ShowScaleBlocksDialog(ScaleBlocksDialogViewModel viewModelSource)
    {
        if (IsMobileEnvironment())
        {
            var compactBody = new ScaleBlocksPanel(viewModelSource);
            return await ShowControlDialog<bool>(
                StringTable.ScaleBlocksDialogTitle(),
                compactBody,
                handler => viewModelSource.RequestClose += handler,
                handler => viewModelSource.RequestClose -= handler,
                new Size(400, 352),
                true,
                true,
                false,
                false);
        }

        return await new ScaleBlocksDialog(viewModelSource).ShowDialog<bool>(DialogOwner);
    }

    private async Task<SectionGuideInputDialogResult?> ShowSectionGuideInputDialog(SectionGuideInputDialogViewModel viewModelSource)
    {
        // Here the keypad check picks the in-view path, and the close event comes from the panel
        // itself rather than from the view model. ShowControlDialog gets eight arguments here, not
        // the nine used by the other in-view branches.
        if (ShouldShowKeypad())
        {
            var body = new SectionGuideInputPanel(viewModelSource);
            return await ShowControlDialog<SectionGuideInputDialogResult?>(
                StringTable.SectionGuideInputDialogTitle(),
                body,
                handler => body.RequestClose += handler,
                handler => body.RequestClose -= handler,
                new Size(540, 220),
                true,
                true,
                false);
        }

        // The result type is nullable, so callers must handle a null result from either path.
        return await new SectionGuideInputDialog(viewModelSource).ShowDialog<SectionGuideInputDialogResult?>(DialogOwner);
    }

    /// <summary>
    /// Resolves to a SegmentLabelerDialogResult from the panel or window that shares the given view
    /// model.
    /// </summary>
    private async Task<SegmentLabelerDialogResult> ShowSegmentLabelerDialog(SegmentLabelerDialogViewModel viewModelSource)
    {
        if (IsMobileEnvironment())
        {
            var body = new SegmentLabelerPanel(viewModelSource);
            return await ShowControlDialog<SegmentLabelerDialogResult>(
                StringTable.SegmentLabelerDialogTitle(),
                body,
                handler => viewModelSource.RequestClose += handler,
                handler => viewModelSource.RequestClose -= handler,
                new Size(509, 327),
                true,
                true,
                false,
                false);
        }

        return await new SegmentLabelerDialog(viewModelSource).ShowDialog<SegmentLabelerDialogResult>(DialogOwner);
    }

    /// <summary>
    /// Resolves to a SettingOutReportDialogResult, and uses the largest in-view height in this
    /// group.
    /// </summary>
    private async Task<SettingOutReportDialogResult> ShowSettingOutReportDialogAsync(SettingOutReportDialogViewModel viewModelSource)
    {
        if (IsMobileEnvironment())
        {
            var body = new SettingOutReportPanel(viewModelSource);
            return await ShowControlDialog<SettingOutReportDialogResult>(
                StringTable.SettingOutReportDialogTitle(),
                body,
                handler => viewModelSource.RequestClose += handler,
                handler => viewModelSource.RequestClose -= handler,
                new Size(700, 430),
                true,
                true,
                false,
                false);
        }

        return await new SettingOutReportDialog(viewModelSource).ShowDialog<SettingOutReportDialogResult>(DialogOwner);
    }
}
#nullable restore
