/*
 * Builds a fixed-layout form in code for choosing a geodetic engineer profile by name and editing
 * its details, with controls placed absolutely on nested Canvas panels and the view model as
 * DataContext. The selector binds to ProfileNames and SelectedProfileName. Every text field binds
 * through a Current.<property> path, so the fields edit whatever object the view model exposes as
 * Current. Down the surface sit two outlined sections built by Band, a status line and a row of
 * five command buttons, each placed through At.
 */
namespace GalriNor.App.Views;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia;
using Avalonia.Data;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

public sealed class GeodeticEngineerInfoPanel : UserControl
{
    public GeodeticEngineerInfoPanel(GeodeticEngineerInfoDialogViewModel shell)
    {
        DataContext = shell;
        Width = 799;
        Height = 712;
        Content = BuildContent();
    }
    /// <summary>
    /// The 799 by 712 root leaves a 20-unit margin around the 759 by 672 surface. The parts stack
    /// without overlap: role 10 to 50, firm 60 to 390, authority 394 to 589, status 592 to 610 and
    /// buttons 612 to 652.
    /// </summary>
    static Control BuildContent()
    {
        Canvas root = new() { Width = 799, Height = 712 };
        Border surface = new() { Classes = { UiStyles.DialogClass }, Width = 759, Height = 672, Padding = new(0) };
        Canvas.SetLeft(surface, 20);
        Canvas.SetTop(surface, 20);
        Canvas contents = new() { Width = 759, Height = 672 };
        surface.Child = contents;
        root.Children.Add(surface);
        AddRole(contents); AddFirm(contents); AddAuthority(contents); AddDetails(contents); AddStatus(contents);
        return root;
    }
    /// <summary>
    /// The label ends at 10 + 180 = 190 and the combo starts at 205. The combo ends at 205 + 489 =
    /// 694, matching the right edge of the widest fields below.
    /// </summary>
    static void AddRole(Canvas contents)
    {
        Canvas roleBand = new() { Width = 719, Height = 40 };
        Label(roleBand, Strings.GeodeticEngineerInfoUserCategory, 10, 9, 180);
        ComboBox role = Combo(nameof(GeodeticEngineerInfoDialogViewModel.ProfileNames), nameof(GeodeticEngineerInfoDialogViewModel.SelectedProfileName), 489);
        At(roleBand, role, 205, 5);
        At(contents, roleBand, 20, 10);
    }
    /// <summary>
    /// Fields form two columns: left fields start at 140 and are 210 wide, ending at 350, and right
    /// fields start at 500 and are 194 wide, ending at 694. The Name and Firm rows span both
    /// columns, 140 + 554 = 694. Right-aligned labels end a few units before each column.
    /// </summary>
    static void AddFirm(Canvas contents)
    {
        Canvas firmBand = Band(719, 330, Strings.GeodeticEngineerInfoFirmSectionTitle, 20, 10);
        Label(firmBand, "Name", 71, 48, 62); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.Name), 140, 45, 554);
        Label(firmBand, "Firm", 56, 82, 78); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.Gefirm), 140, 80, 554);
        Label(firmBand, "PRC no.", 61, 118, 75); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.PrcNo), 140, 115, 210);
        Label(firmBand, "PRC date", 441, 118, 52); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.DatePrc), 500, 115, 194);
        Label(firmBand, "PTR no.", 61, 152, 75); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.PtrNo), 140, 150, 210);
        Label(firmBand, "PTR date", 400, 152, 96); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.DatePtr), 500, 150, 194);
        Label(firmBand, "Res. cert. no.", 26, 188, 112); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.ResCertNo), 140, 185, 210);
        Label(firmBand, "Res. cert. date", 355, 188, 140); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.DateRes), 500, 185, 194);
        Label(firmBand, "Issued at", 27, 222, 110); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.Issuedat), 140, 220, 210);
        Label(firmBand, "TIN", 385, 222, 110); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.Tin), 500, 220, 194);
        Label(firmBand, "Instrument type", 61, 258, 75); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.InsType), 140, 255, 210);
        Label(firmBand, "Maker", 425, 258, 70); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.Maker), 500, 255, 194);
        Label(firmBand, "Model", 29, 292, 110); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.Model), 140, 290, 210);
        Label(firmBand, "Serial no.", 450, 292, 45); Field(firmBand, "Current." + nameof(GeodeticEngineerProfile.SerialNo), 500, 290, 194);
        At(contents, firmBand, 20, 60);
    }
    /// <summary>
    /// The title sits at (10, 5), tighter than the firm section's (20, 10). Field rows start at 40
    /// and step by about 35.
    /// </summary>
    static void AddAuthority(Canvas contents)
    {
        Canvas authorityBand = Band(719, 195, Strings.GeodeticEngineerInfoAuthoritySectionTitle, 10, 5);
        Label(authorityBand, "LMB cert.", 10, 42, 125); Field(authorityBand, "Current." + nameof(GeodeticEngineerProfile.LMBcert), 140, 40, 210);
        Label(authorityBand, "LMB date", 415, 42, 80); Field(authorityBand, "Current." + nameof(GeodeticEngineerProfile.LMBdate), 500, 40, 194);
        Label(authorityBand, "Address", 74, 78, 60); Field(authorityBand, "Current." + nameof(GeodeticEngineerProfile.GeAddress), 140, 75, 210);
        Label(authorityBand, "Province", 380, 78, 115); Field(authorityBand, "Current." + nameof(GeodeticEngineerProfile.GeProvince), 500, 75, 194);
        Label(authorityBand, "Email", 28, 112, 106); Field(authorityBand, "Current." + nameof(GeodeticEngineerProfile.GeEmail), 140, 110, 210);
        Label(authorityBand, "Contact no.", 445, 112, 50); Field(authorityBand, "Current." + nameof(GeodeticEngineerProfile.GeContactNo), 500, 110, 194);
        At(contents, authorityBand, 20, 394);
    }
    /// <summary>
    /// The outline is added before the title, and the caller adds fields afterwards, so everything
    /// draws over the outline. The band is returned unplaced, so the caller must fill it and then
    /// pass it to At.
    /// </summary>
    static Canvas Band(double width, double height, string title, double labelLeft, double labelTop)
    {
        Canvas band = new() { Width = width, Height = height };
        Border outline = new() { Classes = { UiStyles.SectionBorderClass }, Width = width, Height = height };
        band.Children.Add(outline);
        TextBlock label = new() { Text = title, FontWeight = FontWeight.Bold, FontSize = 13 };
        At(band, label, labelLeft, labelTop);
        return band;
    }
    static void Label(Canvas band, string text, double left, double top, double width)
    {
        TextBlock label = new() { Text = text, Classes = { UiStyles.SharpClass }, Width = width, Height = 20, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
        At(band, label, left, top);
    }
    /// <summary>
    /// The width comes from each call, so full-width and column fields share this helper. The
    /// two-way binding writes edits back through the Current path.
    /// </summary>
    static void Field(Canvas band, string property, double left, double top, double width)
    {
        TextBox field = new() { Width = width, Height = 27, MinHeight = 27, FontSize = 12, Padding = new Thickness(4, 1) };
        field.Bind(TextBox.TextProperty, new Binding(property) { Mode = BindingMode.TwoWay });
        At(band, field, left, top);
    }
    static ComboBox Combo(string items, string property, double width)
    {
        ComboBox combo = new()
        {
            Width = width,
            Height = 28,
            MinHeight = 28,
            FontSize = 12,
            Padding = new Thickness(4, 1)
        };
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(items));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(property) { Mode = BindingMode.TwoWay });
        return combo;
    }
    static void Action(Canvas band, string text, string command, double left, double top, bool cancel = false)
    {
        // The flag passed here selects the factory's cancel styling; only the cancel button sets
        // it.
        Button button = AndroidPanelFactory.CreateButton(text, cancel);
        // At 125 wide with the 140-unit spacing used in AddStatus, buttons keep 15-unit gaps
        // between them.
        button.Width = 125;
        button.Height = 40;
        button.MinWidth = 125;
        button.MinHeight = 40;
        button.FontSize = 12;
        button.Bind(Button.CommandProperty, new Binding(command));
        At(band, button, left, top);
    }
    /// <summary>
    /// Adds the single-line status text. Its visibility follows HasStatusMessage, so the line is
    /// hidden when the view model reports no message. Text longer than the 719 width is cut with an
    /// ellipsis.
    /// </summary>
    static void AddDetails(Canvas contents)
    {
        TextBlock status = new() { Width = 719, Height = 18, Classes = { UiStyles.SharpClass }, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        status.Bind(TextBlock.TextProperty, new Binding(nameof(GeodeticEngineerInfoDialogViewModel.StatusMessage)));
        status.Bind(Visual.IsVisibleProperty, new Binding(nameof(GeodeticEngineerInfoDialogViewModel.HasStatusMessage)));
        At(contents, status, 20, 592);
    }
    /// <summary>
    /// Adds the command buttons at 0, 140, 280, 420 and 560. The last ends at 685, inside the
    /// 699-wide band, and the band at left 30 ends at 729, inside the 759-wide surface.
    /// </summary>
    static void AddStatus(Canvas contents)
    {
        Canvas actionsBand = new() { Width = 699, Height = 40 };
        Action(actionsBand, "Add", nameof(GeodeticEngineerInfoDialogViewModel.AddCommand), 0, 0);
        Action(actionsBand, "Update", nameof(GeodeticEngineerInfoDialogViewModel.UpdateCommand), 140, 0);
        Action(actionsBand, "Remove", nameof(GeodeticEngineerInfoDialogViewModel.RemoveCommand), 280, 0);
        Action(actionsBand, "OK", nameof(GeodeticEngineerInfoDialogViewModel.OkCommand), 420, 0);
        Action(actionsBand, "Cancel", nameof(GeodeticEngineerInfoDialogViewModel.CancelCommand), 560, 0, true);
        At(contents, actionsBand, 30, 612);
    }
    /// <summary>
    /// Sets the Canvas coordinates before appending the control, and child order sets the drawing
    /// order, so later calls draw on top.
    /// </summary>
    static void At(Canvas root, Control control, double left, double top)
    { Canvas.SetLeft(control, left); Canvas.SetTop(control, top); root.Children.Add(control); }
}
