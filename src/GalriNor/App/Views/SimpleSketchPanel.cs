/*
 * Builds a scrollable form of four titled sections and a bottom button row, all bound by path to
 * the view model set as DataContext. Most controls come from AndroidPanelFactory helpers, and
 * their binding paths and labels come from StringTable. The date button is the one control wired
 * in code: it awaits the replaceable PickSurveyDateAsync delegate and writes the result back to
 * the view model. A host must assign that delegate, because the default returns null and so leaves
 * the date untouched.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Localization;
using GalriNor.App.ViewModels;
using System;
using System.Threading.Tasks;

namespace GalriNor.App.Views;

public sealed class SimpleSketchPanel : UserControl
{
    private readonly SimpleSketchDialogViewModel vm;
    /// <summary>
    /// The argument passed in is the view model's current DateSurvey text, and a null or blank
    /// result means no change.
    /// </summary>
    public Func<string, Task<string?>> PickSurveyDateAsync { get; set; } = _ => Task.FromResult<string?>(null);

    public SimpleSketchPanel(SimpleSketchDialogViewModel vm)
    {
        this.vm = vm;
        // DataContext is set before any control is built, so every path binding the helpers create
        // resolves against this view model.
        DataContext = vm;
        var title = StringTable.vg();
        var root = new StackPanel { Spacing = 12 };

        var jobHeader = StringTable.vH();
        var job = new StackPanel { Spacing = 8 };
        // ComboBox takes the selected-value path first and the items-source path second.
        job.Children.Add(Field(StringTable.vh(), ComboBox(StringTable.vI(), StringTable.rS())));
        job.Children.Add(Field(StringTable.vi(), ComboBox(StringTable.vJ(), StringTable.vj())));
        job.Children.Add(Compact(StringTable.vK(), StringTable.vk()));
        job.Children.Add(Compact(StringTable.vL(), StringTable.vl()));
        // SplitButtons places the given command buttons side by side in one row.
        job.Children.Add(SplitButtons(Command(StringTable.vM(), StringTable.sF()), Command(StringTable.vm(), StringTable.vN())));
        job.Children.Add(BoundText(StringTable.cp(), StringTable.vn()));
        job.Children.Add(Command(StringTable.vO(), StringTable.vo()));
        job.Children.Add(Command(StringTable.cU(), StringTable.cu()));
        root.Children.Add(Card(jobHeader, job));

        var dateHeader = StringTable.cn();
        var date = new StackPanel { Spacing = 8 };
        // The optional third Field argument puts an extra control beside the entry, here the
        // button that opens the date picker.
        date.Children.Add(Field(StringTable.vP(), Entry(StringTable.vp()), DatePickerButton()));
        date.Children.Add(Field(StringTable.vQ(), ComboBox(StringTable.vq(), StringTable.vR())));
        date.Children.Add(Field(StringTable.vr(), ComboBox(StringTable.vS(), StringTable.vs())));
        root.Children.Add(Card(dateHeader, date));

        var instrumentHeader = StringTable.vT();
        var instrument = new StackPanel { Spacing = 8 };
        instrument.Children.Add(Field(StringTable.to(), Entry(StringTable.vt())));
        instrument.Children.Add(Field(StringTable.vU(), Entry(StringTable.vu())));
        instrument.Children.Add(Field(StringTable.vV(), Entry(StringTable.vv())));
        // The third argument places a command button beside this entry.
        instrument.Children.Add(Field(StringTable.vW(), Entry(StringTable.vw()), Command(StringTable.bd(), StringTable.vX())));
        root.Children.Add(Card(instrumentHeader, instrument));

        var parametersHeader = StringTable.vx();
        var parameters = new StackPanel { Spacing = 8 };
        parameters.Children.Add(Command(StringTable.vY(), StringTable.vy()));
        parameters.Children.Add(Field(StringTable.FF(), Entry(StringTable.vZ())));
        parameters.Children.Add(Field(StringTable.vz(), Entry(StringTable.WA())));
        parameters.Children.Add(Field(StringTable.Wa(), Entry(StringTable.WB())));
        parameters.Children.Add(Field(StringTable.Wb(), Entry(StringTable.WC())));
        parameters.Children.Add(Field(StringTable.Wc(), Entry(StringTable.WD())));
        root.Children.Add(Card(parametersHeader, parameters));

        // OkCommand is marked primary, and nameof keeps the OK and close paths tied to the view
        // model's member names.
        root.Children.Add(SplitButtons(Command(StringTable.aB(), nameof(SimpleSketchDialogViewModel.OkCommand), true), Command(StringTable.Wd(), StringTable.WE()), Command(StringTable.BQ(), nameof(SimpleSketchDialogViewModel.CloseCommand))));
        // The whole stack is wrapped in a titled scrollable section whose scrollbar shows only
        // when the content overflows.
        Content = Scroll(title, root);
    }

    private Button DatePickerButton()
    {
        var button = AndroidPanelFactory.CreateButton(StringTable.IR(), false);
        // The handler is attached once, because this button is created only once in the
        // constructor.
        button.Click += OnPickSurveyDateClick;
        return button;
    }

    /// <summary>
    /// TwoWay binding makes toggling the box write back to the bound property rather than only
    /// reflecting it.
    /// </summary>
    private static CheckBox Compact(string label, string path) { var box = new CheckBox { Content = label }; box.Classes.Add(StringTable.Bl()); box.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(path) { Mode = Avalonia.Data.BindingMode.TwoWay }); return box; }

    private static TextBlock BoundText(string path, string format)
    {
        var text = new TextBlock();
        // StringFormat is applied to the bound value before it is shown, so format must be a
        // format string that fits that value's type.
        var binding = new Avalonia.Data.Binding(path, Avalonia.Data.BindingMode.Default) { StringFormat = format };
        text.Bind(TextBlock.TextProperty, binding);
        return text;
    }

    private static TextBox Entry(string path) => AndroidPanelFactory.CreateBoundTextBox(path);

    private static ComboBox ComboBox(string path, string itemsPath) => AndroidPanelFactory.CreateBoundComboBox(path, itemsPath);

    private static Button Command(string label, string command, bool primary = false) => AndroidPanelFactory.CreateCommandButton(label, command, primary);

    private static StackPanel SplitButtons(params Button[] buttons) => AndroidPanelFactory.CreateButtonRow(buttons);

    private static Grid Field(string label, Control content, Control? extra = null) => AndroidPanelFactory.CreateLabeledField(label, content, extra);

    private static Border Scroll(string title, Control content) => AndroidPanelFactory.CreateScrollableSection(title, content, ScrollBarVisibility.Auto);

    private static Border Card(string title, Control content) => AndroidPanelFactory.CreateSection(title, content);

    private async void OnPickSurveyDateClick(object? sender, RoutedEventArgs e)
    {
        var date = await PickSurveyDateAsync(vm.DateSurvey);
        // A null, empty or whitespace result leaves the view model unchanged.
        if (string.IsNullOrWhiteSpace(date))
        {
            return;
        }

        // The trimmed text is stored before parsing, so text that TryParseDate rejects still
        // updates DateSurvey but not SurveyDatePickerValue.
        vm.DateSurvey = date.Trim();
        if (SurveyDatePickerDialog.TryParseDate(date, out var value))
        {
            // Date drops the time of day, so a parsed value at 15:30 becomes midnight of the same
            // day. Unspecified kind lets the DateTimeOffset constructor accept any offset, where a
            // Local or Utc kind would throw on a mismatched offset.
            DateTime jobDate = DateTime.SpecifyKind(value.Date, DateTimeKind.Unspecified);
            // The offset is the machine's current local offset at the moment of the click.
            vm.SurveyDatePickerValue = new DateTimeOffset(jobDate, DateTimeOffset.Now.Offset);
        }
    }
}
