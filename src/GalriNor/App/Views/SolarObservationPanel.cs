/*
 * Builds a fixed 856 by 620 solar observation dialog in code by placing controls at absolute
 * coordinates on nested Canvas panels. The constructor sets the view model as DataContext, and
 * BuildContent then calls one Add method per screen region, from the menu at the top to the status
 * line at the bottom. Each region method creates a group canvas and fills it through the shared
 * helpers at the end of the class. No helper touches the view model directly: values, lists,
 * enabled states and commands all reach it through Avalonia bindings. Their paths are either view
 * model property names or strings taken from StringTable, and they resolve against the inherited
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    /// <summary>
    /// Solar observation dialog laid out on a fixed-size canvas: menu, mode/action toolbar,
    /// observation inputs, observation list with commands, calculation log and result readout,
    /// and a status line.
    /// </summary>
    public sealed class SolarObservationPanel : UserControl
    {
        public const double PanelWidth = 856;
        public const double PanelHeight = 620;

        public SolarObservationPanel(SolarObservationDialogViewModel viewModel)
        {
            // None of the bindings built below sets a Source, so each one resolves against this
            // view model through DataContext inheritance.
            DataContext = viewModel;
            Width = PanelWidth;
            Height = PanelHeight;
            Content = BuildContent();
        }

        private static Control BuildContent()
        {
            // A Canvas does no layout of its own, so every child needs explicit coordinates and
            // sizes never adapt; resizing one region means shifting its neighbours by hand.
            var canvas = new Canvas { Width = PanelWidth, Height = PanelHeight };
            AddMenu(canvas);
            AddModeToolbar(canvas);
            AddObservationInputs(canvas);
            AddObservationList(canvas);
            AddLogPanel(canvas);
            AddResultPanel(canvas);
            AddStatusBar(canvas);
            // The outer border has zero padding so the canvas fills it exactly at PanelWidth by
            // PanelHeight.
            return new Border
            {
                Classes = { StringTable.Fq() }, Width = PanelWidth, Height = PanelHeight, Padding = new Thickness(0), Child = canvas
            };
        }

        private static void AddMenu(Canvas canvas)
        {
            // The menu spans the full width at 24 px high, and the toolbar group starts at y 28
            // just below it.
            var bar = new Menu { Width = PanelWidth, Height = 24 };
            var file = new MenuItem { Header = StringTable.asy() };
            var rec = new MenuItem
                { Header = StringTable.BSe() };
            // This command path comes from the string table rather than a nameof expression.
            rec.Bind(MenuItem.CommandProperty,
                new Avalonia.Data.Binding(StringTable.BSF()));
            var next = new MenuItem
                { Header = StringTable.BVv() };
            // This item is bound to CloseCommand, the same command as the last button in the
            // command strip.
            next.Bind(MenuItem.CommandProperty,
                new Avalonia.Data.Binding(nameof(SolarObservationDialogViewModel.CloseCommand)));
            file.Items.Add(rec);
            file.Items.Add(new Separator());
            file.Items.Add(next);
            var obs = new MenuItem { Header = StringTable.ays() };
            var details = new MenuItem
                { Header = StringTable.BSG() };
            details.Bind(MenuItem.CommandProperty,
                new Avalonia.Data.Binding(StringTable.BSg()));
            obs.Items.Add(details);
            bar.Items.Add(file);
            bar.Items.Add(obs);
            Place(canvas, bar, 0, 0);
        }

        private static void AddModeToolbar(Canvas canvas)
        {
            // 836 px wide placed at x 10 leaves a 10 px margin on each side of the 856 px panel.
            var toolbar = CreateGroup(StringTable.BSH(), 836, 58);
            // Both radio buttons share one group name, so checking one method unchecks the other,
            // and each is two-way bound to its own boolean.
            AddRadioButton(toolbar, StringTable.BSh(), nameof(SolarObservationDialogViewModel.IsPagasaMethod), 190, 17,
                205);
            AddRadioButton(toolbar, StringTable.BSJ(), nameof(SolarObservationDialogViewModel.IsSolarEphemerisMethod), 450, 17,
                220);
            // The label starts with empty text, and its bound description replaces that text,
            // wrapped at 804 px in 10 pt strong text.
            AddLabel(toolbar, string.Empty, 16, 38, 804, nameof(SolarObservationDialogViewModel.CalculationMethodDescription), 10, true);
            Place(canvas, toolbar, 10, 28);
        }

        private static void AddObservationInputs(Canvas canvas)
        {
            // The group sits at x 10 and ends at x 294; field rows run 26 px apart from y 23 down
            // to y 205.
            var panel = CreateGroup(StringTable.BSk(), 284, 342);
            // The final true reaches AddTextBox as its number flag, so these boxes are 25 px high;
            // each box spans x 126 to 266 inside the 284 px group.
            AddLabeledField(panel, StringTable.BVW(), nameof(SolarObservationDialogViewModel.Latitude), 12, 23, null, 126, 140, true);
            // Longitude, Elevation and Temperature are enabled only while IsSolarEphemerisMethod
            // is true.
            AddLabeledField(panel, StringTable.BVw(), nameof(SolarObservationDialogViewModel.Longitude), 12, 49, nameof(SolarObservationDialogViewModel.IsSolarEphemerisMethod), 126, 140, true);
            AddLabeledField(panel, StringTable.BSM(), nameof(SolarObservationDialogViewModel.Elevation), 12, 75, nameof(SolarObservationDialogViewModel.IsSolarEphemerisMethod), 126, 140, true);
            AddLabeledField(panel, StringTable.BVX(), nameof(SolarObservationDialogViewModel.Temperature), 12, 101, nameof(SolarObservationDialogViewModel.IsSolarEphemerisMethod), 126, 140, true);
            AddLabeledField(panel, StringTable.BVx(), nameof(SolarObservationDialogViewModel.InitialReading), 12, 127, null, 126, 140, true);
            AddLabeledField(panel, StringTable.BVY(), nameof(SolarObservationDialogViewModel.FinalReading), 12, 153, null, 126, 140, true);
            AddLabeledField(panel, StringTable.BVy(), nameof(SolarObservationDialogViewModel.MeanReading), 12, 179, null, 126, 140, true);
            // This box is shortened to 75 px, ending at x 201, so the caption and combo at x 205
            // fit to its right; all of them follow IsPagasaMethod.
            AddLabeledField(panel, StringTable.BVZ(), nameof(SolarObservationDialogViewModel.Npd2Pm), 12, 205, nameof(SolarObservationDialogViewModel.IsPagasaMethod), 126, 75, true);
            AddCaption(panel, StringTable.BSr(), 205, 208, 70, nameof(SolarObservationDialogViewModel.IsPagasaMethod));
            // The combo shares the y 231 row with HourVariation and spans x 205 to 266; it is 28
            // px high, so it reaches y 259.
            AddComboBox(panel, nameof(SolarObservationDialogViewModel.ReferenceTimeOptions), nameof(SolarObservationDialogViewModel.ReferenceTime), 205, 231, 61,
                nameof(SolarObservationDialogViewModel.IsPagasaMethod));
            AddLabeledField(panel, StringTable.BST(), nameof(SolarObservationDialogViewModel.HourVariation), 12, 231,
                nameof(SolarObservationDialogViewModel.IsPagasaMethod), 126, 75, true);
            // From here the spacing widens to 28 px so the Pr row starts at y 259, below the combo
            // that ends there.
            AddLabeledField(panel, StringTable.BSU(), nameof(SolarObservationDialogViewModel.Pr), 12, 259, null, 126, 140, true);
            AddLabeledField(panel, StringTable.BSV(), nameof(SolarObservationDialogViewModel.ObservationDateText), 12, 287, null, 126, 140, true);
            Place(canvas, panel, 10, 96);
        }

        private static void AddObservationList(Canvas canvas)
        {
            // At x 302 this group leaves an 8 px gap after the input group, and it ends at x 846.
            var panel = CreateGroup(StringTable.BSw(), 544, 342);
            // The list host spans x 12..384 and y 23..267, leaving room for the readout at x 392
            // and the command strip at y 277.
            var listHost = new Border
            {
                Width = 372, Height = 244, Classes = { StringTable.BSB() }, Child = CreateObservationGrid()
            };
            Place(panel, listHost, 12, 23);
            var readout = CreatePanel(StringTable.BsA(), 140, 254, true);
            AddCaption(readout, StringTable.Fi(), 10, 16, 115, null);
            // The combo's items come from PositionOptions, and the chosen item is written two-way
            // to InputPosition.
            AddComboBox(readout, nameof(SolarObservationDialogViewModel.PositionOptions), nameof(SolarObservationDialogViewModel.InputPosition), 10,
                34, 120, null);
            AddCaption(readout, StringTable.Bsb(), 10, 61, 125, null);
            AddTextBox(readout, nameof(SolarObservationDialogViewModel.InputTime), 10, 78, 120, true, false, null);
            AddCaption(readout, StringTable.Bsc(), 10, 103, 122, null);
            AddTextBox(readout, nameof(SolarObservationDialogViewModel.InputHorizontalAngle), 10, 120, 120,
                true, false, null);
            AddCaption(readout, StringTable.Bsd(), 10, 145, 120, null);
            AddTextBox(readout, nameof(SolarObservationDialogViewModel.InputVerticalAngle), 10, 162, 120, true, false, null);
            // The 56 px Add button and the 58 px button at x 72 together span x 10..130, matching
            // the 120 px input boxes above them.
            AddButton(readout, StringTable.FN(), nameof(SolarObservationDialogViewModel.AddObservationCommand), 10, 188, 56, 26,
                true);
            // This button's command path and the one below come from the string table.
            AddButton(readout, StringTable.Et(), StringTable.BVz(), 72, 188, 58,
                26, false);
            AddButton(readout, StringTable.BvA(), StringTable.BsF(), 10, 218, 120, 28, false);
            Place(panel, readout, 392, 23);
            // The strip is placed at y 277, below the list host that ends at y 267, and it ends at
            // y 331 inside the 342 px group.
            var commands = CreatePanel(StringTable.dr(), 520, 54, true);
            // Six 28 px buttons run from x 10 with 8 px gaps between them; the last one ends at x
            // 510, inside the 520 px strip.
            AddButton(commands, StringTable.Bsf(), StringTable.BsG(), 10, 18, 78, 28);
            AddButton(commands, StringTable.YM(), StringTable.Ym(), 96, 18, 84, 28,
                true);
            AddButton(commands, StringTable.Bsg(), StringTable.BsH(), 188, 18, 78,
                28, true);
            AddButton(commands, StringTable.Bsh(), StringTable.BsI(), 274, 18, 88, 28);
            AddButton(commands, StringTable.Hl(), StringTable.Bsi(), 370, 18, 68,
                28);
            AddButton(commands, StringTable.BQ(), nameof(SolarObservationDialogViewModel.CloseCommand), 446, 18, 64, 28);
            Place(panel, commands, 12, 277);
            Place(canvas, panel, 302, 96);
        }

        private static Control CreateObservationGrid()
        {
            // Row 0 sizes to the header and row 1 gives the list all the remaining height.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
            };
            // The header grid and every row use the same four star columns, so header and
            // cell columns line up.
            var headers = new Grid { ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
            AddHeader(headers, StringTable.BSX(), 0);
            AddHeader(headers, StringTable.BSx(), 1);
            AddHeader(headers, StringTable.BSY(), 2);
            AddHeader(headers, StringTable.BSy(), 3);
            root.Children.Add(headers);
            // The template passes false for recycling, so CreateRow builds a fresh row control for
            // each item instead of reusing one.
            var list = new ListBox
            {
                BorderThickness = new Thickness(0), Padding = new Thickness(0),
                ItemTemplate = new FuncDataTemplate<SolarObservationRecord>((item, _) =>
                    CreateRow(item), false)
            };
            // The list shows Observations, and SelectedItem is two-way, so a selected row sets
            // SelectedObservation and a view model change moves the selection.
            list.Bind(ItemsControl.ItemsSourceProperty,
                new Avalonia.Data.Binding(nameof(SolarObservationDialogViewModel.Observations)));
            list.Bind(SelectingItemsControl.SelectedItemProperty, new Avalonia.Data.Binding(
                nameof(SolarObservationDialogViewModel.SelectedObservation))
                { Mode = Avalonia.Data.BindingMode.TwoWay });
            Grid.SetRow(list, 1);
            root.Children.Add(list);
            return root;
        }

        private static Control CreateRow(SolarObservationRecord record)
        {
            // Each row is 24 px high with the same four star columns as the header; a null record
            // yields empty cells through ?. and AddCell's ?? fallback.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, Height = 24 };
            AddCell(grid, record?.Position, 0);
            AddCell(grid, record?.Time, 1);
            AddCell(grid, record?.HorizontalAngle, 2);
            AddCell(grid, record?.VerticalAngle, 3);
            return grid;
        }

        private static void AddCell(Grid grid, string text, int column)
        {
            // Cell text is assigned once, not bound, so a later change to a record's property does
            // not update a row that already exists.
            var cell = new TextBlock { Text = text ?? string.Empty, Margin = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, FontSize = 12 };
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        private static void AddLogPanel(Canvas canvas)
        {
            // The log group spans x 10..548 and y 448..590 below the input and list groups.
            var panel = CreateGroup(StringTable.BsJ(), 538, 142);
            // The box is 510 by 104 at offset (14, 26) inside the 538 by 142 group.
            var logs = CreateTextBox(nameof(SolarObservationDialogViewModel.CalculationLog), 510, 104);
            logs.IsReadOnly = true;
            logs.AcceptsReturn = true;
            // No wrapping plus automatic scrollbars makes long log lines scroll sideways instead
            // of breaking; the font family name comes from the string table.
            logs.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
            logs.FontFamily = new Avalonia.Media.FontFamily(StringTable.dH());
            logs.FontSize = 10;
            ScrollViewer.SetVerticalScrollBarVisibility(logs, ScrollBarVisibility.Auto);
            ScrollViewer.SetHorizontalScrollBarVisibility(logs, ScrollBarVisibility.Auto);
            Place(panel, logs, 14, 26);
            Place(canvas, panel, 10, 448);
        }

        private static void AddResultPanel(Canvas canvas)
        {
            // At x 556 this group starts 8 px after the log group and ends at x 846, matching the
            // list group's right edge.
            var panel = CreateGroup(StringTable.BsK(), 290, 142);
            // The inner panel passes hasTitle false, so only its border is drawn.
            var output = CreatePanel(string.Empty, 264, 116, false);
            AddCaption(output, StringTable.Bvb(), 12, 8, 190);
            // Both azimuth boxes are read-only and 25 px high; their binding is still two-way, but
            // IsReadOnly blocks typing.
            AddTextBox(output, nameof(SolarObservationDialogViewModel.FinalAzimuthDecimal), 12, 27, 240,
                true, true);
            AddCaption(output, StringTable.BvC(), 12, 53, 180);
            AddTextBox(output, nameof(SolarObservationDialogViewModel.FinalAzimuthDms), 12, 72, 240,
                true, true);
            // A fixed 240 by 34 block of 10 pt strong text that wraps rather than growing.
            AddText(output, StringTable.Bvc(), 12, 98, 240,
                34, 10, true, true);
            Place(panel, output, 13, 26);
            Place(canvas, panel, 556, 448);
        }

        private static void AddStatusBar(Canvas canvas)
        {
            // Only the top edge of the border is 1 px, drawing a line between the status text and
            // the groups above.
            var footer = new Border
            {
                Classes = { StringTable.BSB() }, Width = PanelWidth, Height = 24,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = new TextBlock
                    { Margin = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 11 }
            };
            // The pattern match always succeeds because Child was just set to a TextBlock; it
            // gives a typed handle for the StatusText binding.
            if (footer.Child is TextBlock text)
            {
                text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(SolarObservationDialogViewModel.StatusText)));
            }
            // Placed at y 596 with a height of 24, the status line ends exactly at PanelHeight
            // 620.
            Place(canvas, footer, 0, 596);
        }

        // ===== primitives =====

        private static Canvas CreateGroup(string title, double width, double height)
        {
            // The frame border is added first so that children added later, the title included,
            // draw over it; y -8 lifts the title partly above the group's top edge.
            var panel = new Canvas { Width = width, Height = height };
            panel.Children.Add(new Border
                { Classes = { StringTable.Ug() }, Width = width, Height = height });
            AddTitle(panel, title, 10, -8, false); // title on the frame outline stroke
            return panel;
        }

        private static Canvas CreatePanel(string title, double width, double height, bool hasTitle = true)
        {
            // Unlike CreateGroup, this uses a different border class, places the title at x 8 with
            // the strong class, and can omit the title.
            var panel = new Canvas { Width = width, Height = height };
            panel.Children.Add(new Border
                { Classes = { StringTable.BSB() }, Width = width, Height = height });
            if (hasTitle)
            {
                AddTitle(panel, title, 8, -8, true);
            }

            return panel;
        }

        private static void AddTitle(Canvas canvas, string text, double x, double y, bool strong)
        {
            var label = new TextBlock { Text = text };
            // The strong flag only picks one of two style classes.
            label.Classes.Add(strong ? StringTable.BSb() : StringTable.Sy());
            Place(canvas, label, x, y);
        }

        private static void AddLabeledField(Canvas canvas, string caption, string valueText, double labelX, double y,
            string enabledBinding = null, double valueX = 149, double valueWidth = 156, bool wrap = false)
        {
            // The 20 px caption is shifted down 3 px to line up with the 25 or 27 px box; both
            // take the same enabledBinding so they enable together.
            AddCaption(canvas, caption, labelX, y + 3, 130, enabledBinding);
            AddTextBox(canvas, valueText, valueX, y, valueWidth, wrap, false, enabledBinding);
        }

        private static void AddCaption(Canvas canvas, string caption, double x, double y, double width, string enabledBinding = null) // caption label
        {
            // Width is fixed at the caller's value, and the text does not wrap.
            var label = new TextBlock { Text = caption, Width = width, Height = 20, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            label.Classes.Add(StringTable.rw());
            BindEnabled(label, enabledBinding);
            Place(canvas, label, x, y);
        }

        private static void AddText(Canvas canvas, string text, double x, double y, double width, double height,
            double fontSize, bool strong, bool wrap) // unframed readout text
        {
            // Unlike AddCaption and AddLabel, the caller sets both the height and the font size,
            // and this text never binds.
            var label = new TextBlock { Text = text, Width = width, Height = height, FontSize = fontSize, TextWrapping = wrap ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap };
            if (strong)
            {
                label.Classes.Add(StringTable.rw());
            }

            Place(canvas, label, x, y);
        }

        private static void AddLabel(Canvas canvas, string text, double x, double y, double width,
            string binding = null, double fontSize = 12, bool strong = false) // null text + binding -> bound readout
        {
            // Height stays at 20 px even though wrapping is on, so text longer than one line at
            // this width is cut off by the fixed size.
            var label = new TextBlock { Text = text, Width = width, Height = 20, FontSize = fontSize, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            if (strong)
            {
                label.Classes.Add(StringTable.rw());
            }

            // A blank path leaves the static text in place; otherwise the binding supplies the
            // text.
            if (!string.IsNullOrWhiteSpace(binding))
            {
                label.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(binding));
            }

            Place(canvas, label, x, y);
        }

        private static void AddTextBox(Canvas canvas, string binding, double x, double y, double width, bool number = false,
            bool readOnly = false, string enabledBinding = null)
        {
            // Number boxes are 25 px high and all others 27 px.
            var box = CreateTextBox(binding, width, number ? 25 : 27);
            box.IsReadOnly = readOnly;
            BindEnabled(box, enabledBinding);
            Place(canvas, box, x, y);
        }

        private static TextBox CreateTextBox(string binding, double width, double height)
        {
            // Setting MinHeight equal to Height stops a larger theme minimum from overriding the
            // fixed height.
            var box = new TextBox { Width = width, Height = height, MinHeight = height, Padding = new Thickness(4, 1), FontSize = 12 };
            // Two-way, so user edits write straight back to the bound view model property.
            box.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(binding) { Mode = Avalonia.Data.BindingMode.TwoWay });
            return box;
        }

        private static void AddComboBox(Canvas canvas, string itemsBinding, string selectedBinding, double x, double y,
            double width, string enabledBinding = null)
        {
            // Height and MinHeight are both 28, for the same reason as in CreateTextBox.
            var box = new ComboBox { Width = width, Height = 28, MinHeight = 28, Padding = new Thickness(4, 1), FontSize = 12 };
            box.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding(itemsBinding));
            box.Bind(SelectingItemsControl.SelectedItemProperty, new Avalonia.Data.Binding(selectedBinding)
                { Mode = Avalonia.Data.BindingMode.TwoWay });
            BindEnabled(box, enabledBinding);
            Place(canvas, box, x, y);
        }

        private static void AddRadioButton(Canvas canvas, string caption, string groupName, double x, double y, double width)
        {
            // Every radio made here gets the same group name from the string table, and the
            // groupName argument is used only as the IsChecked binding path.
            var radio = new RadioButton { Content = caption, GroupName = StringTable.BSI() };
            radio.Width = width;
            radio.Height = 24;
            radio.Classes.Add(StringTable.Bl());
            radio.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(groupName) { Mode = Avalonia.Data.BindingMode.TwoWay });
            Place(canvas, radio, x, y);
        }

        private static void AddButton(Canvas canvas, string caption, string command, double x, double y, double width,
            double height, bool emphasized = false)
        {
            var button = AndroidPanelFactory.CreateButton(caption, emphasized);
            // Captions longer than 14 characters become a wrapped, centred TextBlock: 18
            // characters get 11 pt, and 25 characters, being over 22, get 9 pt. A null caption
            // throws here.
            if (caption.Length > 14)
            {
                button.Content = new TextBlock { Text = caption, TextAlignment = TextAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = caption.Length > 22 ? 9 : 11 };
            }

            button.Width = width;
            button.Height = height;
            // Minimum sizes equal to the fixed size keep the button from growing past the slot
            // laid out for it.
            button.MinWidth = width;
            button.MinHeight = height;
            button.Padding = new Thickness(4, 1);
            button.FontSize = 12;
            // The command path is taken as given, either a nameof result or a string table value.
            button.Bind(Button.CommandProperty, new Avalonia.Data.Binding(command));
            Place(canvas, button, x, y);
        }

        private static void AddHeader(Grid grid, string text, int column)
        {
            // Right and bottom border edges only, so the four headers form grid lines with no
            // double borders between them.
            var header = new Border { BorderThickness = new Thickness(0, 0, 1, 1), Child = new TextBlock { Text = text, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 } };
            header.Classes.Add(StringTable.BSB());
            Grid.SetColumn(header, column);
            grid.Children.Add(header);
        }

        private static void BindEnabled(Control control, string enabledBinding)
        {
            // An empty or whitespace path skips the binding, and the control keeps its default
            // enabled state.
            if (!string.IsNullOrWhiteSpace(enabledBinding))
            {
                control.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding(enabledBinding));
            }
        }

        private static void Place(Canvas canvas, Control control, double x, double y)
        {
            // Coordinates are relative to the canvas passed in, so controls inside a group canvas
            // are offset from that group's origin, not the panel's.
            Canvas.SetLeft(control, x);
            Canvas.SetTop(control, y);
            canvas.Children.Add(control);
        }
    }
}
