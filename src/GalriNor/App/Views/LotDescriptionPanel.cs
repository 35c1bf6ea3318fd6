/*
 * Lays out a large lot description form on a fixed 728x578 canvas. It holds a caption group with
 * two radio options, a left-hand group of labelled parameter boxes, two stacked groups of terms on
 * the right, and OK/Cancel buttons along the bottom. Every input binds two-way by property path to
 * the DataContext view model, so the panel keeps no state of its own. Each Build method creates
 * one group through AddGroup, then places labels and inputs relative to that group's own canvas
 * through PlaceControl. The buttons bind to view-model commands instead of handling clicks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class LotDescriptionPanel : UserControl
{
    /// <summary>
    /// The same constants size the control, the inner canvas and the outer border, so all three
    /// always match.
    /// </summary>
    public const double PanelWidth = 728d;
    public const double PanelHeight = 578d;

    public LotDescriptionPanel(LotDescriptionDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = PanelWidth;
        Height = PanelHeight;
        Content = BuildLayout();
    }

    /// <summary>
    /// Static because the layout depends only on bindings resolved through the DataContext, not on
    /// any instance state.
    /// </summary>
    private static Control BuildLayout()
    {
        var root = new Canvas
        {
            Width = PanelWidth,
            Height = PanelHeight
        };

        // The right column stacks the caption group (y 20..92), terms (98..308) and additional
        // terms (312..510). The parameters take the left column (98..437), and the buttons occupy
        // y 535..575, inside the 578 height.
        BuildCaption(root);
        BuildParameters(root);
        BuildTerms(root);
        BuildAdditionalTerms(root);
        BuildButtons(root);

        var container = new Border
        {
            Classes = { BorlandModalPanelFactory.ContainerClass },
            Width = PanelWidth,
            Height = PanelHeight,
            Padding = new Thickness(0),
            Child = root
        };

        return container;
    }

    private static void BuildCaption(Canvas root)
    {
        var headerGroup = AddGroup(root, Models.Localization.SurveyNetStrings.DescriptionHeading,
            395, 20, 320, 72);

        // Both radios share the group name "lotdesc-apportionment", so checking one unchecks the
        // other. Each writes its IsChecked state back to its own property.
        AddRadioButton(headerGroup, Models.Localization.LotDescriptionStrings.AreaWithThis,
            nameof(LotDescriptionDialogViewModel.CompileTransferRatioAreas), "lotdesc-apportionment", 40, 35, 96, 0);
        AddRadioButton(headerGroup, Models.Localization.LotDescriptionStrings.ExpectedValue,
            nameof(LotDescriptionDialogViewModel.CompileTransferRatioValues), "lotdesc-apportionment", 180, 33, 116, 1);
    }

    private static void BuildParameters(Canvas root)
    {
        var paramsGroup = AddGroup(root, Models.Localization.FormStrings.LotDescriptionCaption,
            13, 98, 371, 339);

        // Labels are right-aligned, so their left and width vary per row. Every text box starts at
        // x 212, and rows step down by roughly 33 pixels.
        AddAppLabel(paramsGroup, Models.Localization.LotDescriptionStrings.Upelnummer, 53, 28, 82);
        AddTextBox(paramsGroup, nameof(LotDescriptionDialogViewModel.TerrainLotNumber), 212, 25, 166, 9);

        AddAppLabel(paramsGroup, Models.Localization.LotDescriptionStrings.Postalnummer, 54, 60, 82);
        AddTextBox(paramsGroup, nameof(LotDescriptionDialogViewModel.TerrainPostalCode), 212, 58, 166, 10);

        AddAppLabel(paramsGroup, Models.Localization.LotDescriptionStrings.Pousat, 1, 90, 138);
        AddTextBox(paramsGroup, nameof(LotDescriptionDialogViewModel.TerrainAddress), 212, 88, 166, 11);

        AddAppLabel(paramsGroup, Models.Localization.LotDescriptionStrings.Pikkoskunta, 44, 124, 90);
        AddTextBox(paramsGroup, nameof(LotDescriptionDialogViewModel.TerrainMunicipality), 212, 121, 166, 12);

        AddAppLabel(paramsGroup, Models.Localization.LotDescriptionStrings.Tilanumber, 66, 157, 67);
        AddTextBox(paramsGroup, nameof(LotDescriptionDialogViewModel.TerrainLotNumberInGroup), 212, 155, 166, 13);

        AddAppLabel(paramsGroup, Models.Localization.LotDescriptionStrings.Kiinteistotunnus, 57, 193, 77);
        AddTextBox(paramsGroup, nameof(LotDescriptionDialogViewModel.TerrainPropertyId), 212, 190, 166, 14);

        AddAppLabel(paramsGroup, Models.Localization.LotDescriptionStrings.Maakunta, 57, 225, 77);
        AddTextBox(paramsGroup, nameof(LotDescriptionDialogViewModel.TerrainCounty), 212, 223, 166, 15);

        AddAppLabel(paramsGroup, Models.Localization.LotDescriptionStrings.Ha, 30, 260, 127);
        AddTextBox(paramsGroup, nameof(LotDescriptionDialogViewModel.TerrainLotAreaHectares), 212, 257, 166, 17);

        AddAppLabel(paramsGroup, Models.Localization.LotDescriptionStrings.M2, 23, 296, 134);
        AddTextBox(paramsGroup, nameof(LotDescriptionDialogViewModel.TerrainLotAreaSquareMeters), 212, 294, 166, 19);
    }

    private static void BuildTerms(Canvas root)
    {
        var termsGroup = AddGroup(root, Models.Localization.LotDescriptionStrings.GroundReservation,
            395, 98, 320, 210);
        AddAppLabel(termsGroup, Models.Localization.LotDescriptionStrings.RecipientLocation, 12, 35, 96);
        AddTextBox(termsGroup, nameof(LotDescriptionDialogViewModel.CompileTransferPlace), 116, 32, 186, 29);
        AddAppLabel(termsGroup, Models.Localization.LotDescriptionStrings.GroundsForRedemption, 28, 70, 75);
        AddTextBox(termsGroup, nameof(LotDescriptionDialogViewModel.CompileTransferReason), 116, 68, 186, 21);
        AddAppLabel(termsGroup, Models.Localization.LotDescriptionStrings.ParcelsCostsSharingRatio, 18, 105, 96);
        // This binding path comes from a StringTable call rather than nameof, so the compiler does
        // not tie it to a view-model member.
        AddTextBox(termsGroup, StringTable.apd(), 116, 102, 186, 23);
        AddAppLabel(termsGroup, Models.Localization.LotDescriptionStrings.OwnershipPercentage, 8, 140, 102);
        AddTextBox(termsGroup, nameof(LotDescriptionDialogViewModel.CompileMergedParcelsRatio), 116, 138, 186, 25);
        // The same label text is used again here, this time beside the CompileContributories box.
        AddAppLabel(termsGroup, Models.Localization.LotDescriptionStrings.ParcelsCostsSharingRatio, 18, 175, 96);
        AddTextBox(termsGroup, nameof(LotDescriptionDialogViewModel.CompileContributories), 115, 170, 186, 27);
    }

    private static void BuildAdditionalTerms(Canvas root)
    {
        var additionalGroup = AddGroup(root, StringTable.apf(), 395, 312, 320, 198);
        // These two radios share the group name returned by StringTable.apG(), so they are
        // mutually exclusive. Yes binds IsTransferEqually, and No binds the path returned by
        // StringTable.apI().
        AddRadioButton(additionalGroup, Models.Localization.LotDescriptionStrings.Yes,
            nameof(LotDescriptionDialogViewModel.IsTransferEqually), StringTable.apG(), 102, 24, 82, 0);
        AddRadioButton(additionalGroup, Models.Localization.LotDescriptionStrings.No,
            StringTable.apI(), StringTable.apG(), 213, 24, 82, 1);
        AddAppLabel(additionalGroup, StringTable.api(), 65, 60, 93);
        // The boxes in this group are narrower (72 wide, x 164..236) than those in the other
        // groups, and their binding paths also come from StringTable calls.
        AddTextBox(additionalGroup, StringTable.apJ(), 164, 57, 72, 7);
        AddAppLabel(additionalGroup, StringTable.apj(), 44, 94, 114);
        AddTextBox(additionalGroup, StringTable.apK(), 164, 90, 72, 9);
        AddAppLabel(additionalGroup, StringTable.apk(), 48, 126, 110);
        AddTextBox(additionalGroup, StringTable.apL(), 164, 123, 72, 3);
        AddAppLabel(additionalGroup, StringTable.apl(), 26, 160, 132);
        AddTextBox(additionalGroup, StringTable.apM(), 164, 156, 72, 5);
    }

    private static void BuildButtons(Canvas root)
    {
        // Only OK passes true for isDefault. OK spans x 182..307 and Cancel spans 341..466.
        AddButton(root, Models.Localization.UiStrings.OkButton, nameof(LotDescriptionDialogViewModel.OkCommand), 182, 535, true);
        AddButton(root, Models.Localization.UiStrings.CancelButton, nameof(LotDescriptionDialogViewModel.CloseCommand), 341, 535);
    }

    /// <summary>
    /// Returns the inner canvas, so callers give coordinates relative to the group's top-left
    /// corner rather than the root. ClipToBounds is off so the caption, which sits above the
    /// container's top, is still drawn.
    /// </summary>
    private static Canvas AddGroup(Canvas parent, string title, double left, double top, double width, double height)
    {
        var container = new Canvas
        {
            Width = width,
            Height = height,
            ClipToBounds = false
        };

        // Added first and sized like the container, so every later child is drawn on top of the
        // frame.
        var border = new Border
        {
            Classes = { BorlandLnPanelFactory.GroupClass },
            Width = width,
            Height = height
        };
        container.Children.Add(border);

        var labelBorder = new Border
        {
            Padding = new Thickness(4, 0)
        };
        labelBorder.Child = new TextBlock
        {
            Text = title,
            Classes = { BorlandLnPanelFactory.LabelClass, BorlandLnPanelFactory.GroupLabelClass }
        };
        Canvas.SetLeft(labelBorder, 12);
        // A top of -8 lifts the caption half above the frame. Because it is added after the
        // border, it covers the frame line behind it.
        Canvas.SetTop(labelBorder, -8);
        container.Children.Add(labelBorder);

        Canvas.SetLeft(container, left);
        Canvas.SetTop(container, top);
        parent.Children.Add(container);
        return container;
    }

    private static void AddAppLabel(Canvas parent, string text, double left, double top, double width)
    {
        // The fixed width with right alignment makes the text end at left + width. The 20-pixel
        // height against 27-pixel text boxes is why label tops sit 2 to 3 pixels lower than their
        // box.
        var label = new TextBlock
        {
            Text = text,
            Width = width,
            Height = 20,
            FontFamily = BorlandAppPanelFactory.FontFamily,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right
        };
        label.Classes.Add(BorlandLnPanelFactory.LabelClass);
        PlaceControl(parent, label, left, top);
    }

    private static void AddTextBox(Canvas parent, string bindingPath, double left, double top, double width, int tabIndex)
    {
        var control = new TextBox
        {
            Width = width,
            Height = 27,
            MinHeight = 27,
            Padding = new Thickness(4, 1),
            FontFamily = BorlandAppPanelFactory.FontFamily,
            FontSize = 12,
            TabIndex = tabIndex
        };

        // Two-way, so typing updates the view model and changes raised by the view model show up
        // in the box.
        control.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(bindingPath, Avalonia.Data.BindingMode.TwoWay));
        PlaceControl(parent, control, left, top);
    }

    private static void AddRadioButton(Canvas parent, string content, string bindingPath, string groupName, double left, double top, double width, int tabIndex)
    {
        var radio = new RadioButton
        {
            Content = content,
            Width = width,
            Height = 24,
            MinHeight = 24,
            FontFamily = BorlandAppPanelFactory.FontFamily,
            FontSize = 12,
            GroupName = groupName,
            TabIndex = tabIndex,
            ClipToBounds = false
        };

        // IsChecked is bound two-way, so selecting a radio updates the view model and the view
        // model can preselect one.
        radio.Classes.Add(BorlandLnPanelFactory.RadioButtonClass);
        radio.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(bindingPath, Avalonia.Data.BindingMode.TwoWay));
        PlaceControl(parent, radio, left, top);
    }

    /// <summary>
    /// Buttons carry the name of the view-model command they bind to rather than a click handler;
    /// the view model then raises RequestClose for the host.
    /// </summary>
    private static void AddButton(Canvas parent, string content, string action, double left, double top, bool isDefault = false)
    {
        // The factory wires the button to the command named by action. The size and font are then
        // overridden to 125x40 at 12 points.
        var button = AndroidPanelFactory.CreateCommandButton(content, action, isDefault);
        button.Width = 125;
        button.Height = 40;
        button.MinHeight = 40;
        button.FontFamily = BorlandAppPanelFactory.FontFamily;
        button.FontSize = 12;
        PlaceControl(parent, button, left, top);
    }

    /// <summary>
    /// Every control passes through here. It sets the attached Canvas position before adding the
    /// control, so coordinates are always relative to the given parent canvas.
    /// </summary>
    private static void PlaceControl(Canvas parent, Control control, double left, double top)
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        parent.Children.Add(control);
    }
}
