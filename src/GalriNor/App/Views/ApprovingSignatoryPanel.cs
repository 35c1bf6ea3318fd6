/*
 * Builds a fixed-size form in code for picking a regional office and editing one approving
 * signatory's fields, with every control placed at absolute positions on nested Canvas panels. The
 * constructor makes the view model the DataContext, so each binding the helpers create needs only
 * a property name and resolves against that view model through the inherited context. BuildContent
 * centres a surface inside the root, then fills it top to bottom with the office selector band,
 * the labelled field section and the row of command buttons. Every helper places its control
 * through At, which sets Canvas coordinates and appends the child, so children added later draw
 * above earlier ones.
 */
namespace GalriNor.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.ViewModels;

public sealed class ApprovingSignatoryPanel : UserControl
{
    /// <summary>
    /// The bindings built below carry only property names, so they take their source from this
    /// DataContext as it is inherited down the control tree.
    /// </summary>
    public ApprovingSignatoryPanel(ApprovingSignatoryDialogViewModel shell)
    {
        DataContext = shell;
        Width = 508;
        Height = 511;
        Content = BuildContent();
    }

    /// <summary>
    /// The 508 by 511 root leaves a 30-unit margin on every side of the 448 by 451 surface (30 +
    /// 448 + 30 = 508 and 30 + 451 + 30 = 511).
    /// </summary>
    static Control BuildContent()
    {
        Canvas root = new() { Width = 508, Height = 511 };
        Border surface = new()
        {
            Width = 448,
            Height = 451,
            Padding = new Thickness(0)
        };
        Canvas.SetLeft(surface, 30);
        Canvas.SetTop(surface, 30);

        Canvas contents = new() { Width = 448, Height = 451 };
        surface.Child = contents;
        root.Children.Add(surface);

        // The three bands do not overlap: the role band spans 3 to 43, the section spans 49 to 398
        // and the actions span 404 to 444, all within the surface's 451 height.
        AddRole(contents);
        AddSelectedSignatory(contents);
        AddActions(contents);

        return root;
    }

    /// <summary>
    /// The label ends at 18 + 112 = 130, leaving a 10-unit gap before the combo at 140. The combo's
    /// 140 + 250 = 390 stays inside the 410-wide band.
    /// </summary>
    static void AddRole(Canvas contents)
    {
        Canvas roleBand = new() { Width = 410, Height = 40 };
        Label(roleBand, Strings.ApprovingSignatoryDialogCategory, 18, 9, 112);
        var role = Combo(
            nameof(ApprovingSignatoryDialogViewModel.RegionalOffices),
            nameof(ApprovingSignatoryDialogViewModel.SelectedRegionalOffice),
            250);
        At(roleBand, role, 140, 6);
        At(contents, roleBand, 25, 3);
    }

    static void AddSelectedSignatory(Canvas contents)
    {
        Canvas section = new()
        {
            Width = 410,
            Height = 349
        };

        Panel sectionPanel = section;
        // The background border is added first, so the title, labels and fields added after it
        // draw on top. If no brush resource is found, Brush returns null and the border has no
        // fill.
        sectionPanel.Children.Add(new Border
        {
            Width = 410,
            Height = 349,
            Background = Brush(UiStyles.PanelBackgroundResource)
        });

        TextBlock sectionTitle = new()
        {
            Text = Strings.ApprovingSignatoryDialogCurrentTitle,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        };
        At(section, sectionTitle, 17, 20);

        // Labels are right-aligned, and every left plus width here sums to 124 (69 + 55, 30 + 94,
        // 25 + 99), so all label text ends at one edge, 6 units before the fields at 130. Each
        // label sits 3 units lower than its field to line up with the taller text box.
        Label(section, "Region", 69, 57, 55);
        Field(section, nameof(ApprovingSignatoryDialogViewModel.Region), 130, 54);
        Label(section, "Address", 63, 88, 61);
        Field(section, nameof(ApprovingSignatoryDialogViewModel.Address), 130, 85);
        Label(section, "Division", 65, 120, 59);
        Field(section, nameof(ApprovingSignatoryDialogViewModel.Division), 130, 117);
        Label(section, "Name chief", 30, 151, 94);
        Field(section, nameof(ApprovingSignatoryDialogViewModel.NameChief), 130, 148);
        Label(section, "Position chief", 67, 183, 57);
        Field(section, nameof(ApprovingSignatoryDialogViewModel.PositionChief), 130, 180);
        Label(section, "Name ARD", 30, 214, 94);
        Field(section, nameof(ApprovingSignatoryDialogViewModel.NameArd), 130, 211);
        Label(section, "Position ARD", 67, 245, 57);
        Field(section, nameof(ApprovingSignatoryDialogViewModel.PosArd), 130, 242);
        Label(section, "LRA name", 30, 277, 94);
        Field(section, nameof(ApprovingSignatoryDialogViewModel.LraName), 130, 274);
        Label(section, "Admin", 25, 308, 99);
        Field(section, nameof(ApprovingSignatoryDialogViewModel.Admin), 130, 305);

        At(contents, section, 25, 49);
    }

    /// <summary>
    /// The buttons are 90 wide and start every 105 units, leaving 15-unit gaps. The last one ends
    /// at 315 + 90 = 405, inside the 410-wide band. A top of -2 raises them 2 units above the
    /// band's origin. Only Remove overrides the foreground brush.
    /// </summary>
    static void AddActions(Canvas contents)
    {
        Canvas actionsBand = new() { Width = 410, Height = 40 };

        Action(actionsBand, "Add", nameof(ApprovingSignatoryDialogViewModel.AddCommand), 0, -2, UiStyles.DialogAccentBackgroundResource);
        Action(actionsBand, "Update", nameof(ApprovingSignatoryDialogViewModel.UpdateCommand), 105, -2, UiStyles.HelpBackgroundResource);
        Action(actionsBand, "Remove", nameof(ApprovingSignatoryDialogViewModel.RemoveCommand), 210, -2, UiStyles.AbbreviationsBackgroundResource, UiStyles.DialogAccentForegroundResource);
        Action(actionsBand, "OK", nameof(ApprovingSignatoryDialogViewModel.OkCommand), 315, -2, UiStyles.LinkBackgroundResource);

        At(contents, actionsBand, 27, 404);
    }

    static void Label(Canvas band, string text, double left, double top, double width)
    {
        TextBlock label = new()
        {
            Text = text,
            Classes = { UiStyles.SharpClass },
            Width = width,
            Height = 20,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right
        };
        At(band, label, left, top);
    }

    /// <summary>
    /// The binding is two-way, so typing writes back to the named view-model property. At 260 wide,
    /// a field starting at 130 ends at 390, inside the 410-wide section.
    /// </summary>
    static void Field(Canvas band, string property, double left, double top)
    {
        TextBox value = new()
        {
            Width = 260,
            Height = 27,
            MinHeight = 27,
            FontSize = 12,
            Padding = new Thickness(5, 2)
        };
        value.Bind(TextBox.TextProperty, new Binding(property) { Mode = BindingMode.TwoWay });
        At(band, value, left, top);
    }

    /// <summary>
    /// The item list binds one-way by default, while the selection binds two-way, so choosing an
    /// entry writes the selected item back to the view model.
    /// </summary>
    static ComboBox Combo(string items, string property, double width)
    {
        ComboBox combo = new()
        {
            Width = width,
            Height = 28,
            MinHeight = 28,
            FontSize = 12,
            Padding = new Thickness(5, 1)
        };
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(items));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(property) { Mode = BindingMode.TwoWay });
        return combo;
    }

    static void Action(Canvas band, string text, string command, double left, double top, string? backgroundResource = null, string? foregroundResource = null)
    {
        // The factory flag is true only when the background key is the dialog accent key, which
        // here is only the Add button.
        Button button = AndroidPanelFactory.CreateButton(text, backgroundResource == UiStyles.DialogAccentBackgroundResource);
        button.Width = 90;
        button.Height = 40;
        // Setting the minimums equal to the size, as local values, replaces any larger minimum
        // that a style would otherwise apply.
        button.MinWidth = 90;
        button.MinHeight = 40;
        button.Padding = new Thickness(0);
        button.FontSize = 13;

        // The brush fills both the background and the border, so the outline matches the fill. A
        // blank key or an unresolved brush leaves the factory's styling unchanged.
        if (!string.IsNullOrWhiteSpace(backgroundResource) && Brush(backgroundResource) is { } background)
        {
            button.Background = background;
            button.BorderBrush = background;
        }

        if (!string.IsNullOrWhiteSpace(foregroundResource) && Brush(foregroundResource) is { } foreground)
        {
            button.Foreground = foreground;
        }

        button.Bind(Button.CommandProperty, new Binding(command));
        At(band, button, left, top);
    }

    /// <summary>
    /// Looks the key up in the current application's resources with no theme variant. It returns
    /// null when there is no current application, when the key is missing, or when the resource is
    /// not a brush. The == true comparison turns the null-conditional result into false when
    /// Application.Current is null.
    /// </summary>
    static IBrush? Brush(string resourceKey)
    {
        return Avalonia.Application.Current?.TryGetResource(resourceKey, null, out object? resource) == true
            ? resource as IBrush
            : null;
    }

    static void At(Canvas root, Control control, double left, double top)
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        root.Children.Add(control);
    }
}
