/*
 * Builds a card that shows a field list, a check box, a header line and a row of three buttons,
 * all set up from one view model. Each button asks the view model for the result of one action and
 * passes it to RequestClose subscribers, so the host decides what to do next. DataContext is set
 * before any child control is built, so the property names handed to the helpers can resolve
 * against that view model.
 */
using System;
using Avalonia.Controls;
using GalriNor.App.ViewModels;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public sealed class ConvertTraversePanel : UserControl
{
    /// <summary>
    /// This is raised with the view model's result for Cancel (Back), ApplyPresets (the back-sight
    /// pick) or Continue. The panel does not close itself.
    /// </summary>
    public event Action<ConvertTraverseDialogResult>? RequestClose;

    /// <summary>
    /// The view model is used twice: as DataContext for the named properties, and captured directly
    /// by the button lambdas. The buttons therefore keep building results from this instance even
    /// if DataContext is replaced later.
    /// </summary>
    public ConvertTraversePanel(ConvertTraverseDialogViewModel viewModel)
    {
        DataContext = viewModel;
        // The card title and every label come from the Strings resource table by key.
        string title = SeltaNoAndroidResources.Strings["HeaderDataFieldsTitle"];
        var content = new StackPanel { Spacing = 10 };
        // Each tuple pairs a display label with a view model property name, taken through nameof
        // so that a renamed property shows up as a compile error.
        content.Children.Add(CreateFieldGrid(
            (SeltaNoAndroidResources.Strings["Label"], nameof(ConvertTraverseDialogViewModel.SupportedBlockNames)),
            (SeltaNoAndroidResources.Strings["Bearings"], nameof(ConvertTraverseDialogViewModel.SourceTraverseLayer)),
            (SeltaNoAndroidResources.Strings["Precision"], nameof(ConvertTraverseDialogViewModel.TargetTraverseLayers))));
        content.Children.Add(CreateCheckBox(SeltaNoAndroidResources.Strings["IncludeBackSightInTraverseReport"], nameof(ConvertTraverseDialogViewModel.HasBackSightPoint)));
        content.Children.Add(CreateHeader(SeltaNoAndroidResources.Strings["TraverseObservations"]));
        content.Children.Add(CreateButtonRow(
            CreateAction(SeltaNoAndroidResources.Strings["Back"], () => RequestClose?.Invoke(viewModel.BuildResult(ConvertTraverseDialogAction.Cancel))),
            CreateAction(viewModel.BackSightButtonText, () => RequestClose?.Invoke(viewModel.BuildResult(ConvertTraverseDialogAction.ApplyPresets))),
            CreateAction(SeltaNoAndroidResources.Strings["Continue"], () => RequestClose?.Invoke(viewModel.BuildResult(ConvertTraverseDialogAction.Continue)), true)));

        // The card wraps the finished stack, so every child has been added before the panel gets
        // its content.
        Content = CreateHeaderedPanel(title, content);
    }

    private static StackPanel CreateFieldGrid(params (string Label, string Value)[] fields) =>
        SeltaNoAndroidPanelHelpers.CreateFieldList(fields);

    private static CheckBox CreateCheckBox(string text, string property) =>
        SeltaNoAndroidPanelHelpers.CreateBoundCheckBox(text, property);

    /// <summary>
    /// Unlike the other builders, this one is local: it tags the text with the "ItemMeta" class and
    /// wraps long localized text across lines.
    /// </summary>
    private static TextBlock CreateHeader(string text) =>
        new() { Text = text, Classes = { "ItemMeta" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    private static Button CreateAction(string text, Action click, bool isPrimary = false) =>
        SeltaNoAndroidPanelHelpers.CreateActionButton(text, click, isPrimary);

    private static StackPanel CreateButtonRow(params Button[] buttons) =>
        AndroidPanelFactory.CreateButtonRow(buttons);

    private static Border CreateHeaderedPanel(string title, Control content) =>
        SeltaNoAndroidPanelHelpers.CreateCard(title, content);
}
