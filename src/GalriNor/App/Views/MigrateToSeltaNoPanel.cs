/*
 * Lays out a fixed 459 by 362 dialog with absolute Canvas positions: a two-tab control with
 * Options and Read Me pages above Yes and No buttons. Tab selection, radio buttons, check boxes,
 * the path text box, enable states and one button label are bound to the view model set as
 * DataContext in the constructor. The Yes, No and text-scale buttons read DataContext when clicked
 * and raise RequestClose with the view model's result for their action; the panel does not close
 * itself. Backgrounds come from application resources and are left null when a key cannot be
 * found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Models.Survey;
using System;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class MigrateToSeltaNoPanel : UserControl
{
    public event Action<MigrateToSeltaNoDialogResult>? RequestClose;

    /// <summary>
    /// DataContext is assigned before BuildContent, and the panel size matches the root canvas
    /// size.
    /// </summary>
    public MigrateToSeltaNoPanel(MigrateToSeltaNoDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = 459;
        Height = 362;
        Content = BuildContent();
    }

    private Control BuildContent()
    {
        var canvas = new Canvas { Width = 459, Height = 362, Background = GetBrush("ClientBackgroundBrush") };
        var tabs = new TabControl
        {
            Width = 435,
            Height = 292,
            FontFamily = new FontFamily(SeltaNoAndroidTheme.FontFamilyName),
            FontSize = 12
        };
        // The binding is two-way, so clicking a tab writes SelectedTabIndex back and a change on
        // the view model switches the tab.
        tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(nameof(MigrateToSeltaNoDialogViewModel.SelectedTabIndex), BindingMode.TwoWay));
        tabs.Items.Add(new TabItem { Header = CreateTabHeader("Options"), Content = CreateOptionsTab() });
        tabs.Items.Add(new TabItem { Header = CreateTabHeader("Read Me"), Content = CreateReadMeTab() });
        // At x 12 with width 435 the tabs leave a 12 pixel margin on the right (459 - 447). They
        // end at y 304, which leaves an 8 pixel gap above the buttons.
        AddCanvasControl(canvas, tabs, 12, 12);
        // Both buttons are 104 by 40 at y 312, so they end at 352. Yes spans x 105 to 209 and No
        // spans 240 to 344. Yes carries the primary style.
        AddCanvasControl(canvas, CreateActionButton(SeltaNoAndroidResources.Strings["Yes"], MigrateToSeltaNoDialogAction.DoMigration, true), 105, 312);
        AddCanvasControl(canvas, CreateActionButton(SeltaNoAndroidResources.Strings["No"], MigrateToSeltaNoDialogAction.Cancel), 240, 312);
        return canvas;
    }

    private static TextBlock CreateTabHeader(string text) =>
        new()
        {
            Text = text,
            FontFamily = new FontFamily(SeltaNoAndroidTheme.FontFamilyName),
            FontSize = 20
        };

    private Control CreateOptionsTab()
    {
        var canvas = new Canvas { Width = 427, Height = 259, Background = GetBrush("ClientHighlightedBackgroundBrush") };

        AddSection(canvas, SeltaNoAndroidResources.Strings["StationNumbering"], 6, 6, 412, 80);
        // Both radio buttons join one group, so checking one clears the other. Each also writes
        // its own view model property two-way.
        AddRadioButton(canvas, SeltaNoAndroidResources.Strings["Automatic"], nameof(MigrateToSeltaNoDialogViewModel.IsSubdivision), 31, 41, 106);
        AddRadioButton(canvas, SeltaNoAndroidResources.Strings["ManualStartingWithTwo"], nameof(MigrateToSeltaNoDialogViewModel.IsConsolidationSubdivision), 206, 41, 204);

        AddSection(canvas, SeltaNoAndroidResources.Strings["Options"], 6, 105, 412, 80);
        AddCheckBox(canvas, SeltaNoAndroidResources.Strings["ConvertDualDirectionLinesToZeroLength"], nameof(MigrateToSeltaNoDialogViewModel.ConvertExistingTraverse), 31, 135, 195);
        // This button sits at x 226, right where the 195 wide check box that starts at x 31 ends.
        AddCanvasControl(canvas, CreateTextScaleControl(), 226, 130);

        return canvas;
    }

    private static Control CreateReadMeTab()
    {
        // It is the same 427 by 259 highlighted canvas as the Options tab.
        var canvas = new Canvas { Width = 427, Height = 259, Background = GetBrush("ClientHighlightedBackgroundBrush") };
        var body = new TextBlock
        {
            Text = SeltaNoAndroidResources.Strings["MigrateToSeltaNoReadMe"],
            Width = 378,
            Height = 44,
            FontFamily = new FontFamily(SeltaNoAndroidTheme.FontFamilyName),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        body.Classes.Add("message");
        AddCanvasControl(canvas, body, 20, 24);

        // The section covers y 72 to 190 and encloses the check box, the label, the text box and
        // the button placed below.
        AddSection(canvas, SeltaNoAndroidResources.Strings["DwgDxfTextScale"], 6, 72, 412, 118);
        AddCheckBox(canvas, SeltaNoAndroidResources.Strings["MultipleDrawingUnitsReadMe"], nameof(MigrateToSeltaNoDialogViewModel.FromGedFile), 31, 106, 170);
        var scaleLabel = new TextBlock
        {
            Text = SeltaNoAndroidResources.Strings["TextScale"],
            Width = 65,
            Height = 20,
            FontFamily = new FontFamily(SeltaNoAndroidTheme.FontFamilyName),
            FontSize = 12
        };
        // The label, text box and button all bind IsEnabled to IsGedFileInputEnabled, so they
        // enable and disable together.
        scaleLabel.Bind(InputElement.IsEnabledProperty, new Binding(nameof(MigrateToSeltaNoDialogViewModel.IsGedFileInputEnabled)));
        AddCanvasControl(canvas, scaleLabel, 31, 146);

        var textBox = new TextBox
        {
            Width = 200,
            Height = 27,
            MinHeight = 27,
            Padding = new Thickness(4, 2),
            FontFamily = new FontFamily(SeltaNoAndroidTheme.FontFamilyName),
            FontSize = 12
        };
        // This binding is two-way on the raw text; the view model keeps the path as typed.
        textBox.Bind(TextBox.TextProperty, new Binding(nameof(MigrateToSeltaNoDialogViewModel.GeSurveyFilePath), BindingMode.TwoWay));
        textBox.Bind(InputElement.IsEnabledProperty, new Binding(nameof(MigrateToSeltaNoDialogViewModel.IsGedFileInputEnabled)));
        // The text box spans x 96 to 296, and the button is placed 10 pixels after it at x 306.
        AddCanvasControl(canvas, textBox, 96, 142);

        var applyButton = CreateSimpleButton(SeltaNoAndroidResources.Strings["ApplyToAll"], 104, 31);
        // Clicking runs BrowseGedFileCommand from the view model; the panel adds no click handler
        // of its own here.
        applyButton.Bind(Button.CommandProperty, new Binding(nameof(MigrateToSeltaNoDialogViewModel.BrowseGedFileCommand)));
        applyButton.Bind(InputElement.IsEnabledProperty, new Binding(nameof(MigrateToSeltaNoDialogViewModel.IsGedFileInputEnabled)));
        AddCanvasControl(canvas, applyButton, 306, 138);

        return canvas;
    }

    private static void AddSection(Canvas canvas, string title, double x, double y, double width, double height)
    {
        AddCanvasControl(canvas, new Border { Classes = { "border" }, Width = width, Height = height }, x, y);
        // The title is drawn 12 pixels right of and 4 pixels above the border's top left corner,
        // so it sits over the border line.
        AddCanvasControl(canvas, new TextBlock { Text = title, Classes = { "title", "bold" } }, x + 12, y - 4);
    }

    private static void AddRadioButton(Canvas canvas, string label, string propertyName, double x, double y, double width)
    {
        // Every radio button made by this method gets the same GroupName, so all of them on the
        // panel form one exclusive group.
        var control = new RadioButton
        {
            Content = label,
            GroupName = nameof(MigrateToSeltaNoDialogViewModel.IsSubdivision),
            Width = width,
            Height = 24,
            FontFamily = new FontFamily(SeltaNoAndroidTheme.FontFamilyName),
            FontSize = 12
        };
        // The "checkbox" class is shared with AddCheckBox, so styles can treat radio buttons and
        // check boxes alike.
        control.Classes.Add("checkbox");
        control.Bind(ToggleButton.IsCheckedProperty, new Binding(propertyName, BindingMode.TwoWay));
        AddCanvasControl(canvas, control, x, y);
    }

    private static void AddCheckBox(Canvas canvas, string label, string propertyName, double x, double y, double width)
    {
        var control = new CheckBox
        {
            Content = label,
            Width = width,
            Height = 24,
            FontFamily = new FontFamily(SeltaNoAndroidTheme.FontFamilyName),
            FontSize = 12
        };
        control.Classes.Add("checkbox");
        control.Bind(ToggleButton.IsCheckedProperty, new Binding(propertyName, BindingMode.TwoWay));
        AddCanvasControl(canvas, control, x, y);
    }

    /// <summary>
    /// The handler reads DataContext when clicked rather than capturing the view model. If
    /// DataContext is no longer a MigrateToSeltaNoDialogViewModel, the click raises nothing.
    /// </summary>
    private Button CreateActionButton(string text, MigrateToSeltaNoDialogAction action, bool isPrimary = false)
    {
        var button = CreateSimpleButton(text, 104, 40, isPrimary);
        button.Click += (_, _) =>
        {
            if (DataContext is MigrateToSeltaNoDialogViewModel vm)
            {
                RequestClose?.Invoke(vm.CreateResult(action));
            }
        };
        return button;
    }

    private Button CreateTextScaleControl()
    {
        var button = CreateSimpleButton(SeltaNoAndroidResources.Strings["ChangeDwgDxfTextScale"], 184, 42);
        // The Content binding takes over from the resource text passed to CreateSimpleButton, so
        // the label follows BackSightButtonText.
        button.Bind(ContentControl.ContentProperty, new Binding(nameof(MigrateToSeltaNoDialogViewModel.BackSightButtonText)));
        // The button is only clickable while CanPickBackSight is true.
        button.Bind(InputElement.IsEnabledProperty, new Binding(nameof(MigrateToSeltaNoDialogViewModel.CanPickBackSight)));
        // This button closes the dialog with the ApplyPresets action instead of opening anything
        // itself; the host then starts the back-sight pick.
        button.Click += (_, _) =>
        {
            if (DataContext is MigrateToSeltaNoDialogViewModel vm)
            {
                RequestClose?.Invoke(vm.CreateResult(MigrateToSeltaNoDialogAction.ApplyPresets));
            }
        };
        return button;
    }

    private static Button CreateSimpleButton(string text, double width, double height, bool isPrimary = false)
    {
        // MinWidth and MinHeight equal the requested size, so layout cannot shrink the button
        // below it.
        var button = new Button
        {
            Content = text,
            Width = width,
            Height = height,
            MinWidth = width,
            MinHeight = height,
            Padding = new Thickness(4, 0),
            FontFamily = new FontFamily(SeltaNoAndroidTheme.FontFamilyName),
            FontSize = 12
        };
        if (isPrimary)
        {
            button.Classes.Add("primary");
        }

        return button;
    }

    /// <summary>
    /// The lookup passes a null theme variant. It returns null when there is no current
    /// application, the key is missing or the value is not a brush. A null background leaves the
    /// canvas unpainted.
    /// </summary>
    private static IBrush? GetBrush(string key) => Application.Current?.TryGetResource(key, null, out var value) == true ? value as IBrush : null;

    private static void AddCanvasControl(Canvas canvas, Control control, double left, double top)
    {
        // The attached Left and Top values are set before the control is added, so it is placed at
        // its position from its first layout.
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        canvas.Children.Add(control);
    }
}
