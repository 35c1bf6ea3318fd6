/*
 * Lays out the import dialog on a fixed 489 by 430 canvas with absolute positions and binds each
 * control by property name to the view model set as DataContext. Three titled frames hold the
 * connection, file and coordinate options. Section builds each frame as a nested canvas, so
 * positions given to Place inside it are relative to that frame's top-left corner. Buttons act
 * only through view model commands named by string. The text box, combo, radio and checkbox
 * helpers all bind IsEnabled to IsInputEnabled, so those inputs switch on and off together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class ImportFieldDataPanel : UserControl
{
    public const double PanelWidth = 489;
    public const double PanelHeight = 430;

    public ImportFieldDataPanel(ImportFieldDataDialogViewModel viewModel)
    {
        DataContext = viewModel;
        var canvas = new Canvas { Width = PanelWidth, Height = PanelHeight };

        // Frame at (25, 23) and 444 by 140. It ends at x 469, leaving 20 on the right of the 489
        // width, and at y 163, above the file frame at y 172.
        var connectionSection = Section(
            StringTable.VQ(),
            444,
            140);
        Canvas.SetLeft(connectionSection, 25);
        Canvas.SetTop(connectionSection, 23);
        connectionSection.Children.Add(Place(Label(StringTable.Vq(), 68), 1, 39));
        connectionSection.Children.Add(Place(ContentBox(nameof(ImportFieldDataDialogViewModel.FieldDataPath), 250), 77, 37));
        connectionSection.Children.Add(Place(ActionButton(StringTable.PG(), nameof(ImportFieldDataDialogViewModel.BrowseCommand), width: 80, height: 35), 345, 34));
        // The initial content Vr is replaced by the ReceiveBluetoothButtonText binding. At x 20
        // and 405 wide, the button leaves 19 spare inside the 444 frame.
        connectionSection.Children.Add(Place(ActionButton(StringTable.Vr(), nameof(ImportFieldDataDialogViewModel.ReceiveBluetoothCommand), primary: true, width: 405, height: 40, semiBold: true, contentBinding: nameof(ImportFieldDataDialogViewModel.ReceiveBluetoothButtonText)), 20, 81));
        // The status line sits below the button (81 + 40 = 121, placed at 124) and shows only
        // while IsBluetoothReceiveStatusVisible is true.
        connectionSection.Children.Add(Place(StatusText(), 20, 124));

        // Frame at (25, 172) and 268 by 185, so it ends at y 357, above the bottom buttons at y
        // 370.
        var fileSection = Section(StringTable.VT(), 268, 185);
        Canvas.SetLeft(fileSection, 25);
        Canvas.SetTop(fileSection, 172);
        fileSection.Children.Add(Place(Label(StringTable.Vt(), 56), 28, 29));
        fileSection.Children.Add(Place(Combo(nameof(ImportFieldDataDialogViewModel.Formats), nameof(ImportFieldDataDialogViewModel.SelectedFormat), width: 139), 110, 24));
        fileSection.Children.Add(Place(Label(StringTable.VV(), 85), 20, 69));
        fileSection.Children.Add(Place(ContentBox(nameof(ImportFieldDataDialogViewModel.TextHeight), 140), 110, 64));
        fileSection.Children.Add(Place(Label(StringTable.Vv(), 53), 20, 109));
        // The point and circle radios share group VX, so checking one clears the other. Each
        // writes its own boolean back through a TwoWay binding.
        fileSection.Children.Add(Place(
            Radio(StringTable.VW(), nameof(ImportFieldDataDialogViewModel.IsPointObject), StringTable.VX(), 63),
            110,
            106));
        fileSection.Children.Add(Place(
            Radio(StringTable.Vx(), nameof(ImportFieldDataDialogViewModel.IsCircleObject), StringTable.VX(), 67),
            182,
            107));
        fileSection.Children.Add(Place(Label(StringTable.Vy(), 82), 20, 138));
        fileSection.Children.Add(Place(Combo(nameof(ImportFieldDataDialogViewModel.PointColors), nameof(ImportFieldDataDialogViewModel.SelectedPointColor), width: 139), 110, 133));

        // Placed right of the file frame, which ends at x 293 (25 + 268), and 14 lower at y 186.
        var coordinateSection = Section(StringTable.vA(), 145, 98);
        Canvas.SetLeft(coordinateSection, 319);
        Canvas.SetTop(coordinateSection, 186);
        // The 2D and 3D radios share group vb, which is separate from the point and circle group.
        coordinateSection.Children.Add(Place(Radio(StringTable.va(), nameof(ImportFieldDataDialogViewModel.Is2D), StringTable.vb(), 72), 25, 35));
        coordinateSection.Children.Add(Place(Radio(StringTable.vC(), nameof(ImportFieldDataDialogViewModel.Is3D), StringTable.vb(), 72), 25, 60));

        canvas.Children.Add(connectionSection);
        canvas.Children.Add(fileSection);
        canvas.Children.Add(coordinateSection);
        // Placed below the coordinate frame, which ends at y 284 (186 + 98).
        canvas.Children.Add(Place(Check(StringTable.vD(), nameof(ImportFieldDataDialogViewModel.CreateLineworks), 143), 320, 291));
        // Two buttons, each 125 wide, span 102 to 227 and 253 to 378 with a 26 gap. Both end at y
        // 410, 20 above the panel's bottom edge.
        canvas.Children.Add(Place(
            ActionButton(StringTable.aB(), nameof(ImportFieldDataDialogViewModel.OkCommand), true, width: 125, height: 40, semiBold: true),
            102,
            370));
        canvas.Children.Add(Place(
            ActionButton(StringTable.BQ(), nameof(ImportFieldDataDialogViewModel.CloseCommand), width: 125, height: 40),
            253,
            370));

        // The wrapper border has the canvas size and zero padding, so the absolute positions are
        // not shifted.
        Content = new Border
        {
            Classes = { StringTable.Fq(), StringTable.FR() },
            Padding = new Avalonia.Thickness(0),
            Width = PanelWidth,
            Height = PanelHeight,
            Child = canvas,
        };
    }

    /// <summary>
    /// Builds a titled frame as its own canvas. A border of the full size is added first, so it
    /// draws beneath later children, and the title is then placed at (11, -1). With ClipToBounds
    /// false, the title stays visible where it reaches one pixel above the frame. Callers add their
    /// controls to the returned canvas's Children.
    /// </summary>
    private static Canvas Section(string title, double width, double height)
    {
        var canvas = new Canvas { Width = width, Height = height, ClipToBounds = false };
        var box = canvas.Children;
        box.Add(new Border
        {
            Classes = { StringTable.FT(), StringTable.Ft() },
            Width = width,
            Height = height,
            Padding = new Avalonia.Thickness(0),
        });
        box.Add(Place(new TextBlock
        {
            Classes = { StringTable.Bk() },
            Text = title,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Avalonia.Thickness(4, 0),
        }, 11, -1));
        return canvas;
    }

    private static TextBlock Label(string text, double width) =>
        new TextBlock { Text = text, Width = width, FontSize = 12, Classes = { StringTable.rw() }, VerticalAlignment = VerticalAlignment.Center };

    private static RadioButton Radio(string label, string binding, string group, double width)
    {
        var radio = new RadioButton { Content = label, Classes = { StringTable.Bl() }, FontSize = 12, Width = width, Height = 24, MinHeight = 24, GroupName = group };
        radio.Bind(ToggleButton.IsCheckedProperty, new Binding(binding, BindingMode.TwoWay));
        // Disabled along with the other inputs while IsInputEnabled is false.
        radio.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ImportFieldDataDialogViewModel.IsInputEnabled)));
        return radio;
    }

    private static CheckBox Check(string label, string binding, double width)
    {
        var check = new CheckBox { Content = label, Classes = { StringTable.Bl() }, FontSize = 12, Width = width, Height = 24, MinHeight = 24 };
        check.Bind(ToggleButton.IsCheckedProperty, new Binding(binding, BindingMode.TwoWay));
        check.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ImportFieldDataDialogViewModel.IsInputEnabled)));
        return check;
    }

    private static TextBlock StatusText()
    {
        // Starts empty; its text and visibility come only from the bindings below. The 405 width
        // matches the Bluetooth button above it.
        var text = Label(string.Empty, 405);
        text.FontSize = 11;
        text.Bind(TextBlock.TextProperty, new Binding(nameof(ImportFieldDataDialogViewModel.BluetoothReceiveStatusText)));
        text.Bind(Visual.IsVisibleProperty, new Binding(nameof(ImportFieldDataDialogViewModel.IsBluetoothReceiveStatusVisible)));
        return text;
    }

    private static TextBox ContentBox(string binding, double width)
    {
        var box = AndroidPanelFactory.CreateBoundTextBox(binding);
        box.Width = width;
        box.Height = 27;
        box.MinHeight = 27;
        box.FontSize = 12;
        box.Padding = new Avalonia.Thickness(5, 2);
        box.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ImportFieldDataDialogViewModel.IsInputEnabled)));
        return box;
    }

    private static ComboBox Combo(string items, string selected, double width)
    {
        var combo = AndroidPanelFactory.CreateBoundComboBox(items, selected);
        combo.Width = width;
        combo.Height = 28;
        combo.MinHeight = 28;
        combo.FontSize = 12;
        combo.Padding = new Avalonia.Thickness(5, 1);
        combo.Bind(InputElement.IsEnabledProperty, new Binding(nameof(ImportFieldDataDialogViewModel.IsInputEnabled)));
        return combo;
    }

    /// <summary>
    /// Creates a button bound to the named command, then applies the optional size and weight. A
    /// given width or height also sets the matching minimum, because layout never renders a control
    /// smaller than its MinWidth or MinHeight, and a larger styled minimum would otherwise override
    /// the size. Font size 12 and zero padding apply to every button.
    /// </summary>
    private static Button ActionButton(
        string content,
        string command,
        bool primary = false,
        double? width = null,
        double? height = null,
        bool semiBold = false,
        string? contentBinding = null)
    {
        var button = AndroidPanelFactory.CreateCommandButton(content, command, primary);
        if (width.HasValue)
        {
            button.Width = width.Value;
            button.MinWidth = width.Value;
        }
        if (height.HasValue)
        {
            button.Height = height.Value;
            button.MinHeight = height.Value;
        }
        if (semiBold) button.FontWeight = FontWeight.SemiBold;
        button.FontSize = 12;
        button.Padding = new Avalonia.Thickness(0);
        // A given contentBinding replaces the static content passed in; null or blank keeps that
        // content.
        if (!string.IsNullOrWhiteSpace(contentBinding)) button.Bind(ContentControl.ContentProperty, new Binding(contentBinding));
        return button;
    }

    /// <summary>
    /// Sets Canvas.Left and Canvas.Top and returns the same element with its own type, so controls
    /// can be positioned inline where they are added. The values take effect only inside a Canvas
    /// parent.
    /// </summary>
    private static T Place<T>(T element, double left, double top) where T : Control
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        return element;
    }

}
