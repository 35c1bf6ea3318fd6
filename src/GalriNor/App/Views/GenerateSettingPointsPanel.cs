/*
 * Builds a small fixed-layout dialog where the user picks one of two options with radio buttons
 * bound to the view model, then confirms or cancels. Every control sits at absolute coordinates on
 * a Canvas. Both buttons close the dialog the same way: the click asks the view model to build a
 * result for its action and raises RequestClose with that result. The host therefore learns the
 * outcome only through the event.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Models.Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class GenerateSettingPointsPanel : UserControl
{
    /// <summary>
    /// Kept so the button handlers can ask it for a result when clicked.
    /// </summary>
    private readonly GenerateSettingPointsDialogViewModel _viewModel;

    public GenerateSettingPointsPanel(GenerateSettingPointsDialogViewModel viewModel)
    {
        _viewModel = viewModel;
        // The radio buttons built below bind by property path, so they resolve against this
        // DataContext.
        DataContext = viewModel;
        Content = BuildContent();
    }

    /// <summary>
    /// Either button raises this with the view model's result. Nothing else in this class ends the
    /// dialog, so the host must subscribe to close it.
    /// </summary>
    public event Action<GenerateSettingPointsDialogResult>? RequestClose;

    private Control BuildContent()
    {
        var canvas = new Canvas
        {
            Width = 342,
            Height = 160
        };

        var outerBorder = new Border
        {
            Classes = { BorlandLnPanelFactory.GroupClass },
            Width = 300,
            Height = 80,
            Padding = new Thickness(12),
            ClipToBounds = false
        };
        // The group border covers x 16..316 and y 16..96, leaving room below for the buttons at y
        // 112.
        Canvas.SetLeft(outerBorder, 16);
        Canvas.SetTop(outerBorder, 16);
        canvas.Children.Add(outerBorder);

        var labelBorder = new Border
        {
            Padding = new Thickness(4, 0)
        };
        labelBorder.Child = new TextBlock
        {
            Text = Models.Localization.ShapeFilesStrings.SetHeightHeading,
            Classes = { BorlandLnPanelFactory.LabelClass }
        };
        // Placed at (26, 12), 4 pixels above the border's top edge and 10 in from its left, so the
        // heading overlaps the border line like a group-box caption.
        Canvas.SetLeft(labelBorder, 26);
        Canvas.SetTop(labelBorder, 12);
        canvas.Children.Add(labelBorder);

        // Each radio binds to its own view-model property, and tab order runs 0..3 through the
        // radios and then the buttons.
        var thvRadio = CreateRadioButton(LocalizationStrings.ThvCoordinatesRadio, nameof(GenerateSettingPointsDialogViewModel.IsNearestFromTraverseStation));
        thvRadio.Width = 280;
        thvRadio.TabIndex = 0;
        Canvas.SetLeft(thvRadio, 30);
        Canvas.SetTop(thvRadio, 40);
        canvas.Children.Add(thvRadio);

        var geoRadio = CreateRadioButton(LocalizationStrings.GeodeticCoordinatesRadio, nameof(GenerateSettingPointsDialogViewModel.IsManualSelection));
        geoRadio.Width = 240;
        geoRadio.TabIndex = 1;
        Canvas.SetLeft(geoRadio, 30);
        Canvas.SetTop(geoRadio, 65);
        canvas.Children.Add(geoRadio);

        var okButton = CreateButton(UiStrings.OkButton, GenerateSettingPointsDialogAction.Ok, isDefault: true);
        okButton.Width = 125;
        okButton.Height = 32;
        okButton.TabIndex = 2;
        // OK spans x 54..179 and Cancel spans 184..309, which leaves a 5-pixel gap between them.
        Canvas.SetLeft(okButton, 54);
        Canvas.SetTop(okButton, 112);
        canvas.Children.Add(okButton);

        var cancelButton = CreateButton(UiStrings.CancelButton, GenerateSettingPointsDialogAction.Cancel);
        cancelButton.Width = 125;
        cancelButton.Height = 32;
        cancelButton.TabIndex = 3;
        Canvas.SetLeft(cancelButton, 184);
        Canvas.SetTop(cancelButton, 112);
        canvas.Children.Add(cancelButton);

        return canvas;
    }

    private Button CreateButton(string content, GenerateSettingPointsDialogAction action, bool isDefault = false)
    {
        var button = AndroidPanelFactory.CreateButton(content, isDefault);
        button.MinHeight = 32;
        button.Padding = new Thickness(8, 4);
        // Cancel also goes through CreateResult with its own action. If no handler is subscribed,
        // the null-conditional call does nothing.
        button.Click += (_, _) => RequestClose?.Invoke(_viewModel.CreateResult(action));
        return button;
    }

    private static RadioButton CreateRadioButton(string content, string bindingPath)
    {
        return ReportsAndroidPanelFactory.CreateRadioButton(content, bindingPath);
    }
}
