/*
 * Builds a fixed-size orthophoto import dialog in code: a 1036 by 632 canvas of absolutely
 * positioned controls, wrapped in a Viewbox that only ever shrinks it. The constructor sets the
 * view model as DataContext, and BuildDesignCanvas calls one Add method per section. Each section
 * calls small Add helpers that create a styled control, bind it to a property path and place it
 * through AddControl. Brush keys, style classes, the font and most binding paths come from
 * StringTable, and brushes are looked up in application resources by ResolveBrush. Canvas children
 * paint in the order they are added, so each group box goes in before the controls laid over it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Holds no state of its own; all data reaches the controls through bindings to the view model set
/// in the constructor.
/// </summary>
public sealed class OrthophotoImportPanel : UserControl
{
    /// <summary>
    /// Design-space size of the canvas; every left, top and width passed to the helpers is in these
    /// units, and the Viewbox maps them to screen pixels.
    /// </summary>
    private const double DesignWidth = 1036;
    private const double DesignHeight = 632;

    public OrthophotoImportPanel(OrthophotoImportDialogViewModel viewModel)
    {
        // The view model is set as DataContext before the content exists, so every binding built
        // below resolves against it as soon as the controls attach. Paths still taken from
        // StringTable name no view-model property, so they bind to nothing at runtime.
        DataContext = viewModel;
        // Uniform keeps the aspect ratio, and DownOnly allows shrinking but never enlarging. In a
        // space 518 wide with enough height, the canvas scales by 0.5 to 518 by 316; in a larger
        // window it stays 1036 by 632 and is centred.
        var viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = BuildDesignCanvas()
        };

        Content = viewbox;
    }

    private static Control BuildDesignCanvas()
    {
        // The fixed Width and Height give the Viewbox a definite size to scale, since a Canvas
        // takes no size from its children.
        var canvas = new Canvas
        {
            Width = DesignWidth,
            Height = DesignHeight,
            Background = ResolveBrush(StringTable.ShellPanel())
        };

        // The call order sets the paint order of whole sections, because Canvas draws children in
        // the order they were added.
        AddCenterLabel(canvas);
        AddSettings(canvas);
        AddPreview(canvas);
        AddUnitScale(canvas);
        AddAreaScale(canvas);
        AddFooter(canvas);

        return canvas;
    }

    private static void AddCenterLabel(Canvas canvas)
    {
        // The group box comes first, so the check box, buttons, list and hint added after it draw
        // on top of its background.
        AddGroup(canvas, StringTable.OrthoImageCenter(), 668, 13, 369, 536, 680, 5);
        AddCheck(canvas, StringTable.OrthoCenterEasting(), StringTable.OrthoCenterEastingProperty(), 684, 53, 116, StringTable.OrthoCenterCheckEnabledProperty());
        AddButton(canvas, StringTable.OrthoCenterPickCenter(), StringTable.PickCenterCommandName(), 808, 46, 105, 35);
        AddButton(canvas, StringTable.OrthoCenterSampleH(), StringTable.PickSampleHCommandName(), 921, 46, 94, 35);
        AddLabel(canvas, StringTable.OrthoCenterCase(), 689, 78, 104);

        // SelectionMode.Multiple lets the user mark several rows, but only SelectedItem is bound
        // below, so the view model sees one item rather than the whole selection.
        var listBox = new ListBox
        {
            Width = 328,
            Height = 424,
            FontFamily = new FontFamily(StringTable.FontFamily()),
            FontSize = 12,
            SelectionMode = SelectionMode.Multiple,
            Background = ResolveBrush(StringTable.ShellPanelAlt()),
            BorderBrush = ResolveBrush(StringTable.SurfaceBorder()),
            BorderThickness = new Avalonia.Thickness(1)
        };
        listBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(OrthophotoImportDialogViewModel.Orthophotos)));
        listBox.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding(nameof(OrthophotoImportDialogViewModel.SelectedOrthophoto), BindingMode.TwoWay));
        // The row text is set once from the item's FilePath when the TextBlock is built. A null
        // item gives an empty row, and long paths are cut with an ellipsis instead of widening the
        // 328-wide list.
        listBox.ItemTemplate = new FuncDataTemplate<OrthophotoImageItem>((item, _) => new TextBlock
        {
            Text = item?.FilePath ?? string.Empty,
            TextTrimming = TextTrimming.CharacterEllipsis
        }, true);
        AddControl(canvas, listBox, 687, 98);

        // The label is created empty because its text comes only from the binding; a height of 42
        // with wrapping leaves room for roughly two 12-point lines.
        var hint = AddLabel(canvas, string.Empty, 689, 262, 320);
        hint.Height = 42;
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Bind(TextBlock.TextProperty, new Binding(StringTable.HintTextProperty()));
    }

    private static void AddSettings(Canvas canvas)
    {
        // The last two arguments put the title at 25,5, eight units above the box top at 13, so
        // the caption sits across the top border like a group-box header.
        AddGroup(canvas, StringTable.ScaleSet(), 13, 13, 335, 291, 25, 5);
        AddLabel(canvas, StringTable.OrthoDifference(), 33, 53, 120);
        // These five boxes are read-only and so bound OneWay: the view model fills them and the
        // user cannot edit them.
        AddText(canvas, StringTable.DifferenceProperty(), 185, 50, 155, isReadOnly: true);

        AddLabel(canvas, StringTable.OrthoCellSize(), 33, 93, 120);
        AddText(canvas, StringTable.CellSizeProperty(), 185, 90, 155, isReadOnly: true);

        AddLabel(canvas, StringTable.OrthoMaxPointsX(), 33, 133, 120);
        AddText(canvas, StringTable.MaxPointNumXProperty(), 185, 130, 155, isReadOnly: true);

        AddLabel(canvas, StringTable.OrthoMaxPointsY(), 33, 173, 120);
        AddText(canvas, StringTable.MaxPointNumYProperty(), 185, 170, 155, isReadOnly: true);

        AddLabel(canvas, StringTable.OrthoDistSetting(), 33, 213, 120);
        AddText(canvas, StringTable.DistSettingProperty(), 185, 210, 155, isReadOnly: true);
    }

    private static void AddPreview(Canvas canvas)
    {
        AddGroup(canvas, StringTable.OrthoPreview(), 356, 20, 304, 133, 368, 12);
        AddLabel(canvas, StringTable.OrthoDifference(), 384, 66, 90);
        // This box is editable and bound TwoWay, and it is enabled only while the path passed as
        // isEnabledBinding evaluates to true.
        AddText(canvas, StringTable.PreviewScaleValueProperty(), 493, 64, 159, isReadOnly: false, isEnabledBinding: StringTable.IsEnglishModeProperty());
        AddLabel(canvas, StringTable.OrthoCellSize(), 384, 114, 90);
        AddText(canvas, StringTable.PreviewCellSizeTextProperty(), 493, 111, 159, isReadOnly: false, isEnabledBinding: StringTable.IsEnglishModeProperty());
    }

    private static void AddUnitScale(Canvas canvas)
    {
        // The box runs from top 312 to 603, with its title at 304 straddling the upper edge.
        AddGroup(canvas, StringTable.OrthoUnitScale(), 5, 312, 335, 291, 17, 304);
        AddLabel(canvas, StringTable.OrthoUnitScaleCaption(), 25, 341, 130);
        // The first path supplies the choices, and the second holds the chosen entry two-way.
        AddCombo(canvas, StringTable.MiddleMapItemsProperty(), StringTable.MiddleMapProperty(), 180, 337, 144);

        AddLabel(canvas, StringTable.OrthoUnitMaxPointsX(), 25, 374, 130);
        // Unlike the settings group, these boxes are editable and bound TwoWay, so typed values go
        // back to the view model.
        AddText(canvas, StringTable.UnitMaxPointNumXProperty(), 180, 372, 144, isReadOnly: false);

        AddLabel(canvas, StringTable.OrthoNumberingX(), 25, 417, 130);
        AddText(canvas, StringTable.NumberingXProperty(), 180, 410, 144, isReadOnly: false);

        AddLabel(canvas, StringTable.OrthoOriginX(), 58, 453, 80);
        AddText(canvas, StringTable.UnorderedScaleOriginXProperty(), 180, 451, 144, isReadOnly: false);

        AddLabel(canvas, StringTable.OrthoOriginY(), 61, 493, 80);
        AddText(canvas, StringTable.UnorderedScaleOriginYProperty(), 180, 486, 144, isReadOnly: false);

        AddLabel(canvas, StringTable.OrthoGroundElevation(), 34, 529, 110);
        AddCombo(canvas, StringTable.GroundAltitudeItemsProperty(), StringTable.GSIGroundAltitudeProperty(), 177, 521, 147);
    }

    private static void AddAreaScale(Canvas canvas)
    {
        AddGroup(canvas, StringTable.OrthoAreaScale(), 357, 157, 303, 233, 369, 149);
        AddLabel(canvas, StringTable.OrthoAreaScaleX(), 383, 189, 105);
        AddText(canvas, StringTable.AreaScaleXProperty(), 493, 185, 160, isReadOnly: true);

        AddLabel(canvas, StringTable.OrthoAreaScaleY(), 383, 229, 110);
        AddText(canvas, StringTable.AreaScaleYProperty(), 493, 225, 160, isReadOnly: true);

        AddLabel(canvas, StringTable.OrthoAreaOriginX(), 383, 269, 110);
        AddText(canvas, StringTable.AreaScaleOriginXProperty(), 493, 265, 160, isReadOnly: true);

        AddLabel(canvas, StringTable.OrthoAreaOriginY(), 383, 309, 110);
        AddText(canvas, StringTable.AreaScaleOriginYProperty(), 493, 305, 160, isReadOnly: true);
        // The button starts at 340 and is 35 high, so it ends at 375, inside the group that ends
        // at 390 (157 plus 233).
        AddButton(canvas, StringTable.OrthoAreaCalculate(), StringTable.CalculateAreaScaleCommandName(), 387, 340, 266, 35);
    }

    private static void AddFooter(Canvas canvas)
    {
        // The preview check box and its note sit just below the area-scale group, which ends at
        // 390.
        AddCheck(canvas, StringTable.OrthoPreviewImage(), StringTable.ShowPreviewImageProperty(), 361, 389, 159);
        AddLabel(canvas, StringTable.OrthoPreviewNote(), 528, 389, 110);

        // The border gives the image a fixed 299 by 183 frame. Uniform stretch fits the bound
        // PreviewImage inside without distortion, leaving empty bands where the aspect ratios
        // differ.
        var border = new Border
        {
            Width = 299,
            Height = 183,
            BorderBrush = ResolveBrush(StringTable.SurfaceBorder()),
            BorderThickness = new Avalonia.Thickness(1),
            Background = ResolveBrush(StringTable.ShellPanelAlt()),
            Child = new Image
            {
                Stretch = Stretch.Uniform,
                [!Image.SourceProperty] = new Binding(nameof(OrthophotoImportDialogViewModel.PreviewImage))
            }
        };
        AddControl(canvas, border, 361, 420);

        // accent: true selects the accent class for the primary action, while the close button
        // gets the ribbon class. These command paths use nameof, so renaming the view-model
        // members updates them.
        AddButton(canvas, StringTable.OrthoSave(), nameof(OrthophotoImportDialogViewModel.PrepareCommand), 707, 559, 150, 35, accent: true);
        AddButton(canvas, StringTable.OrthoClose(), nameof(OrthophotoImportDialogViewModel.CloseCommand), 865, 557, 132, 35);

        // This label spans nearly the full 1036 width along the bottom; 598 plus 25 ends at 623,
        // inside the 632 design height.
        var info = AddLabel(canvas, string.Empty, 17, 598, 1006);
        info.Height = 25;
        info.Classes.Add(StringTable.HintSmallClass());
        info.TextWrapping = TextWrapping.Wrap;
        info.Bind(TextBlock.TextProperty, new Binding(StringTable.FileInfoProperty()));
    }

    /// <summary>
    /// Draws a bordered box and a separate caption. titleLeft and titleTop are independent of left
    /// and top, so each caption is placed by hand relative to its box.
    /// </summary>
    private static void AddGroup(
        Canvas canvas,
        string title,
        double left,
        double top,
        double width,
        double height,
        double titleLeft,
        double titleTop)
    {
        var border = new Border
        {
            Width = width,
            Height = height,
            Background = ResolveBrush(StringTable.Surface()),
            BorderBrush = ResolveBrush(StringTable.SurfaceBorder()),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(4)
        };
        // The border is added before the label, so the caption paints above the border line where
        // the two overlap.
        AddControl(canvas, border, left, top);

        var label = new TextBlock
        {
            Text = title,
            Classes = { StringTable.SectionTitleClass() },
            FontFamily = new FontFamily(StringTable.FontFamily()),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Avalonia.Thickness(3, 0)
        };
        AddControl(canvas, label, titleLeft, titleTop);
    }

    /// <summary>
    /// Returns the TextBlock so callers can set height, wrapping, classes or a binding afterwards,
    /// as the hint and info lines do.
    /// </summary>
    private static TextBlock AddLabel(Canvas canvas, string text, double left, double top, double width)
    {
        var label = new TextBlock
        {
            Text = text,
            Width = width,
            Height = 20,
            Classes = { StringTable.MutedClass() },
            FontFamily = new FontFamily(StringTable.FontFamily()),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        AddControl(canvas, label, left, top);
        return label;
    }

    private static void AddText(Canvas canvas, string binding, double left, double top, double width, bool isReadOnly, string? isEnabledBinding = null)
    {
        var textBox = new TextBox
        {
            Width = width,
            Height = 27,
            MinHeight = 27,
            FontFamily = new FontFamily(StringTable.FontFamily()),
            FontSize = 12,
            Padding = new Avalonia.Thickness(4, 2),
            CornerRadius = new Avalonia.CornerRadius(0),
            IsReadOnly = isReadOnly
        };
        // Read-only boxes use OneWay, so nothing in the box is written back; editable ones use
        // TwoWay.
        textBox.Bind(TextBox.TextProperty, new Binding(binding, isReadOnly ? BindingMode.OneWay : BindingMode.TwoWay));
        // A null, empty or whitespace path leaves IsEnabled at its default of true.
        if (!string.IsNullOrWhiteSpace(isEnabledBinding))
        {
            textBox.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding(isEnabledBinding));
        }
        AddControl(canvas, textBox, left, top);
    }

    private static void AddNumeric(
        Canvas canvas,
        string binding,
        double left,
        double top,
        double width,
        decimal minimum,
        decimal maximum,
        decimal increment,
        string formatString,
        string? isEnabledBinding = null)
    {
        var numeric = new NumericUpDown
        {
            Width = width,
            Height = 27,
            MinHeight = 27,
            FontFamily = new FontFamily(StringTable.FontFamily()),
            FontSize = 12,
            Padding = new Avalonia.Thickness(4, 1),
            CornerRadius = new Avalonia.CornerRadius(0),
            Minimum = minimum,
            Maximum = maximum,
            Increment = increment,
            FormatString = formatString
        };
        numeric.Bind(NumericUpDown.ValueProperty, new Binding(binding, BindingMode.TwoWay));
        if (!string.IsNullOrWhiteSpace(isEnabledBinding))
        {
            numeric.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding(isEnabledBinding));
        }
        AddControl(canvas, numeric, left, top);
    }

    private static void AddCombo(Canvas canvas, string itemsBinding, string selectedBinding, double left, double top, double width)
    {
        var combo = new ComboBox
        {
            Width = width,
            Height = 28,
            MinHeight = 28,
            FontFamily = new FontFamily(StringTable.FontFamily()),
            FontSize = 12,
            Padding = new Avalonia.Thickness(4, 1),
            CornerRadius = new Avalonia.CornerRadius(0)
        };
        // The items path fills the drop-down. The selection is TwoWay, so a pick updates the view
        // model and a change there updates the combo.
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsBinding));
        combo.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding(selectedBinding, BindingMode.TwoWay));
        AddControl(canvas, combo, left, top);
    }

    private static void AddCheck(Canvas canvas, string content, string binding, double left, double top, double width, string? isEnabledBinding = null)
    {
        var checkBox = new CheckBox
        {
            Content = content,
            Width = width,
            Height = 23,
            MinHeight = 23,
            Padding = new Avalonia.Thickness(0),
            FontFamily = new FontFamily(StringTable.FontFamily()),
            FontSize = 11,
            Classes = { StringTable.CompactCheckboxClass() }
        };
        // The check state is TwoWay: clicking writes the bool back, and a change in the view model
        // re-checks the box.
        checkBox.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(binding, BindingMode.TwoWay));
        if (!string.IsNullOrWhiteSpace(isEnabledBinding))
        {
            checkBox.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding(isEnabledBinding));
        }
        AddControl(canvas, checkBox, left, top);
    }

    private static void AddButton(Canvas canvas, string text, string command, double left, double top, double width, double height, bool accent = false)
    {
        // Setting MinWidth and MinHeight locally to the requested size overrides any larger
        // minimum from a theme style, which would otherwise exceed the set Width or Height.
        var button = new Button
        {
            Content = text,
            Width = width,
            Height = height,
            MinWidth = width,
            MinHeight = height,
            Padding = new Avalonia.Thickness(4, 0),
            FontFamily = new FontFamily(StringTable.FontFamily()),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new Avalonia.CornerRadius(4)
        };
        button.Classes.Add(accent ? StringTable.AccentButtonClass() : StringTable.RibbonButtonClass());
        // The command path resolves against the DataContext, and the button's enabled state then
        // follows the command's CanExecute.
        button.Bind(Button.CommandProperty, new Binding(command));
        AddControl(canvas, button, left, top);
    }

    /// <summary>
    /// Looks up the key in the application's resources with no theme variant. It returns null when
    /// there is no current Application, the key is missing, or the resource is not an IBrush; a
    /// null brush leaves that background or border unpainted.
    /// </summary>
    private static IBrush? ResolveBrush(string key)
    {
        return Application.Current?.TryGetResource(key, null, out var resource) == true
            ? resource as IBrush
            : null;
    }

    /// <summary>
    /// Positions the control in design units through the attached Canvas.Left and Canvas.Top
    /// properties, then appends it, so the order of calls here is the paint order.
    /// </summary>
    private static void AddControl(Canvas canvas, Control control, double left, double top)
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        canvas.Children.Add(control);
    }
}
