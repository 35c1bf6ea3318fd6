/*
 * Builds a fixed-size multi sketch plan form entirely in code. Its controls bind by property path
 * to a MultiSketchPlanDialogViewModel, which is set as the DataContext. The constructor wraps a
 * two-column header in a titled card, and small static helpers create and style each bound radio
 * button, text box, combo box, date input and check box. The host supplies delegates for folder
 * picking and message display, and these default to doing nothing. OK asks the view model for a
 * result and either raises RequestClose with it or shows the error text; Close raises RequestClose
 * with null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using GalriNor.App.Controls;
using GalriNor.App.ViewModels;
using GalriNor.App.Models.Survey;
using System;
using System.Threading.Tasks;

namespace GalriNor.App.Views;

public sealed class MultiSketchPlanPanel : UserControl
{
    /// <summary>
    /// Applied as the panel's fixed Width and Height in the constructor, so the header's 440-pixel
    /// left column leaves the rest of the 900-pixel width to the right panel.
    /// </summary>
    public const double DefaultWidth = 900;
    public const double DefaultHeight = 400;

    private readonly MultiSketchPlanDialogViewModel _viewModel;
    /// <summary>
    /// Backing delegate for RequestClose, kept as a field so the button handlers can invoke it
    /// directly; it is null until a listener subscribes, hence the null-conditional calls.
    /// </summary>
    private Action<MultiSketchPlanDialogResult> RequestCloseHandler;

    /// <summary>
    /// Raised with the built result when OK succeeds, or with null when Close is pressed, so a null
    /// argument means the form was dismissed without a result.
    /// </summary>
    public event Action<MultiSketchPlanDialogResult> RequestClose
    {
        add { RequestCloseHandler += value; }
        remove { RequestCloseHandler -= value; }
    }

    /// <summary>
    /// Host hook for choosing a directory; the default yields null, which OpenFolder treats as a
    /// cancelled pick and ignores.
    /// </summary>
    public Func<Task<string>> PickFolderAsync { get; set; } = () => Task.FromResult<string>(null);

    public Func<string, Task<string>> PickSurveyDateAsync { get; set; } = _ => Task.FromResult<string>(null);

    /// <summary>
    /// Host hook taking a title and a message; the default completes at once, so validation errors
    /// from OK are silently dropped unless the host replaces it.
    /// </summary>
    public Func<string, string, Task> ShowInfoAsync { get; set; } = (_, _) => Task.CompletedTask;

    public MultiSketchPlanPanel(MultiSketchPlanDialogViewModel viewModel)
    {
        _viewModel = viewModel;
        // Every binding created by the helpers uses a plain relative path, so it resolves against
        // this DataContext rather than against a source of its own.
        DataContext = viewModel;
        Width = DefaultWidth;
        Height = DefaultHeight;

        var title = "Multi Sketch Plan";
        // Two rows are declared, but only the header is added and it lands in row 0, the Auto row.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        root.Children.Add(CreateHeader());
        Content = Card(title, root);
    }

    private Control CreateHeader()
    {
        // The left column is fixed at 440 while the right one takes the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("440,*"),
            ColumnSpacing = 10
        };

        var leftPanel = new StackPanel { Spacing = 6 };
        // The three survey-type radio buttons share no group with the other sections, because each
        // Radio call passes its own GroupName; "SurveyType" makes Legal Description and Dedication
        // mutually exclusive.
        leftPanel.Children.Add(Section("Survey", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 6,
            Children =
            {
                Radio("Legal Description", nameof(MultiSketchPlanDialogViewModel.LegalDescription), "SurveyType"),
                Column(Radio("Dedication", nameof(MultiSketchPlanDialogViewModel.Dedication), "SurveyType"), 1),
                Column(BoundTextBlock(nameof(MultiSketchPlanDialogViewModel.DedicationText)), 2),
                Column(ComboBox(nameof(MultiSketchPlanDialogViewModel.HorizontalDatumOptions),
                        nameof(MultiSketchPlanDialogViewModel.HorizontalDatum), nameof(MultiSketchPlanDialogViewModel.CanEditSurvey), 110), 3)
            }
        }));

        leftPanel.Children.Add(Section("Date Prepared", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 8,
            Children =
            {
                Group("Time", new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        Radio("12 Hour Clock", "Use12HourClock", "Time"),
                        Radio("24 Hour Clock", nameof(MultiSketchPlanDialogViewModel.Use24HourClock), "Time"),
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                            ColumnSpacing = 4,
                            Children =
                            {
                                ValueTextBlock("Time:"),
                                Column(TextBox(nameof(MultiSketchPlanDialogViewModel.TimePrepared), "CanEditTime", 72), 1)
                            }
                        }
                    }
                }),
                Column(Group("Sketch Plan", new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        Radio("Short File System Name", nameof(MultiSketchPlanDialogViewModel.ShortFileSystemName), "Sketch"),
                        Radio("Use Long Name", nameof(MultiSketchPlanDialogViewModel.LongFileSystemName), "Sketch"),
                        Radio("Insert Unfiled Note", nameof(MultiSketchPlanDialogViewModel.InsertUnFiledNote), "Sketch")
                    }
                }), 1),
                Column(Group("AM/PM", new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        Radio("AM", nameof(MultiSketchPlanDialogViewModel.AM), "AM/PM"),
                        Radio("PM", nameof(MultiSketchPlanDialogViewModel.PM), "AM/PM")
                    }
                }), 2)
            }
        }));

        leftPanel.Children.Add(Section("Line Table", new StackPanel
        {
            Spacing = 7,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                    ColumnSpacing = 16,
                    Children =
                    {
                        Radio("Whole Numbers", "UseWholeNumbers", "Units"),
                        Column(Radio("Use Feet", nameof(MultiSketchPlanDialogViewModel.UseFeet), "Units"), 1),
                        Column(ValueTextBlock("0.0999 = whole foot\n2.9999 = 2 feet 0.99"), 2),
                        Column(TextBox(nameof(MultiSketchPlanDialogViewModel.LineTableWholeNumbers), null, 80), 3)
                    }
                },
                HorizontalChecks(
                    ("Radii", nameof(MultiSketchPlanDialogViewModel.IncludeRadii)),
                    ("Corners", nameof(MultiSketchPlanDialogViewModel.IncludeCorners)),
                    ("Curves", nameof(MultiSketchPlanDialogViewModel.IncludeCurves)))
            }
        }));

        var rightPanel = new StackPanel { Spacing = 6 };
        rightPanel.Children.Add(Section("Client", new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Field("Client Reference:", TextBox(nameof(MultiSketchPlanDialogViewModel.ClientReferenceNo), "CanEditClientReference")),
                Field("Date:", DateInput(nameof(MultiSketchPlanDialogViewModel.SelectedDate))),
                Field("Client Name:", TextBox(nameof(MultiSketchPlanDialogViewModel.ClientName)))
            }
        }));

        rightPanel.Children.Add(Section("File Directory", new StackPanel
        {
            Spacing = 7,
            Children =
            {
                ValueTextBlock("Sketch Plan Directory:"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8,
                    Children =
                    {
                        TextBox(nameof(MultiSketchPlanDialogViewModel.SketchPlanLocation)),
                        Column(BrowseButton(), 1)
                    }
                },
                Check("Create Sub Folder", "CreateSubFolder")
            }
        }));

        // OK and Close sit at the bottom of the right panel, centered by ButtonRow.
        rightPanel.Children.Add(ButtonRow(OkButton(), CloseButton()));

        grid.Children.Add(leftPanel);
        // The right panel is moved to column 1 before it is added; the left panel keeps the
        // default column 0.
        Grid.SetColumn(rightPanel, 1);
        grid.Children.Add(rightPanel);
        return grid;
    }

    /// <summary>
    /// Stacks the title above the content in a two-row grid and wraps both in a padded card-styled
    /// border.
    /// </summary>
    private static Border Card(string title, Control content)
    {
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 8
        };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            Classes = { "AndroidMenuCaption" },
            FontWeight = FontWeight.SemiBold,
            FontSize = 18
        });
        // The content must go in row 1, or it would overlap the title in row 0.
        Grid.SetRow(content, 1);
        panel.Children.Add(content);

        return new Border
        {
            Classes = { "AndroidMenuCard", "Flat" },
            Padding = new Thickness(12),
            Child = panel
        };
    }

    /// <summary>
    /// Section and Group build the same bordered label-over-content block and differ only in
    /// padding, spacing and the label's style class.
    /// </summary>
    private static Border Section(string label, Control content)
    {
        return new Border
        {
            Classes = { "ProjectMetadataField", "Flat" },
            Padding = new Thickness(9, 8),
            Child = new StackPanel
            {
                Spacing = 5,
                Children =
                {
                    new TextBlock { Text = label, Classes = { "AndroidLabel" }, FontWeight = FontWeight.SemiBold },
                    content
                }
            }
        };
    }

    private static Border Group(string label, Control content)
    {
        return new Border
        {
            Classes = { "ProjectMetadataField", "Flat" },
            Padding = new Thickness(8, 7),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = label, Classes = { "ProjectMetadataFieldName" } },
                    content
                }
            }
        };
    }

    private static TextBlock ValueTextBlock(string text)
    {
        return new TextBlock
        {
            Text = text,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 12
        };
    }

    /// <summary>
    /// Starts from ValueTextBlock with null text, so it shares the same centering and font size,
    /// and then takes its text from the bound property.
    /// </summary>
    private static TextBlock BoundTextBlock(string path)
    {
        var textBlock = ValueTextBlock(null);
        textBlock.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(path));
        return textBlock;
    }

    private static T Column<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// GroupName makes the button exclusive with others of the same name. IsChecked is bound
    /// two-way, so selecting one button writes true to its property, and the one it replaces in the
    /// group is unchecked.
    /// </summary>
    private static RadioButton Radio(string label, string isCheckedProperty, string groupName)
    {
        var radio = new RadioButton
        {
            Content = label,
            Classes = { "ProjectModeRadio" },
            GroupName = groupName,
            FontSize = 12,
            MinHeight = 24
        };
        radio.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(isCheckedProperty) { Mode = Avalonia.Data.BindingMode.TwoWay });
        return radio;
    }

    /// <summary>
    /// Gives the factory-made bound box a fixed 30-pixel height. A width is set only when one is
    /// given, so otherwise the box fills its layout slot. An IsEnabled binding is added only when
    /// the path is non-blank.
    /// </summary>
    private static TextBox TextBox(string path, string isEnabledProperty = null, double? width = null)
    {
        var textBox = AndroidPanelFactory.CreateBoundTextBox(path);
        textBox.Height = 30;
        textBox.MinHeight = 30;
        textBox.FontSize = 12;
        textBox.Padding = new Thickness(6, 2);
        if (width.HasValue)
        {
            textBox.Width = width.Value;
        }
        if (!string.IsNullOrWhiteSpace(isEnabledProperty))
        {
            textBox.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding(isEnabledProperty));
        }
        return textBox;
    }

    private static CompactDateInput DateInput(string path)
    {
        // Uses day/month/year display and disallows an empty date. SelectedDate is bound two-way,
        // so picking a date updates the view model.
        var input = new CompactDateInput
        {
            Height = 30,
            MinHeight = 30,
            DateFormat = "dd/MM/yyyy",
            IsNullable = false
        };
        input.Bind(CompactDateInput.SelectedDateProperty, new Avalonia.Data.Binding(path)
        {
            Mode = Avalonia.Data.BindingMode.TwoWay
        });
        return input;
    }

    /// <summary>
    /// Mirrors the TextBox helper: the items and the selection are bound through the factory, while
    /// the width and the IsEnabled binding stay optional.
    /// </summary>
    private static ComboBox ComboBox(string itemsPath, string selectedPath, string isEnabledProperty = null, double? width = null)
    {
        var comboBox = AndroidPanelFactory.CreateBoundComboBox(itemsPath, selectedPath);
        comboBox.Height = 30;
        comboBox.MinHeight = 30;
        comboBox.FontSize = 12;
        comboBox.Padding = new Thickness(6, 0);
        if (width.HasValue)
        {
            comboBox.Width = width.Value;
        }
        if (!string.IsNullOrWhiteSpace(isEnabledProperty))
        {
            comboBox.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding(isEnabledProperty));
        }
        return comboBox;
    }

    /// <summary>
    /// With no extra control the grid has two columns (label, field); with one it gets a third Auto
    /// column placed after the star-sized field.
    /// </summary>
    private static Grid Field(string label, Control field, Control extra = null)
    {
        var grid = new Grid
        {
            ColumnDefinitions = extra == null ? new ColumnDefinitions("Auto,*") : new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 6
        };
        grid.Children.Add(ValueTextBlock(label));
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
        if (extra != null)
        {
            Grid.SetColumn(extra, 2);
            grid.Children.Add(extra);
        }

        return grid;
    }

    private static StackPanel ButtonRow(params Button[] buttons)
    {
        var panel = AndroidPanelFactory.CreateButtonRow(buttons);
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        return panel;
    }

    /// <summary>
    /// isDefault is passed on to the factory; only the OK button sets it. The size settings keep
    /// all buttons the same 36-pixel height and at least 112 wide.
    /// </summary>
    private static Button MakeButton(string text, bool isDefault = false)
    {
        var button = AndroidPanelFactory.CreateButton(text, isDefault);
        button.MinWidth = 112;
        button.MinHeight = 36;
        button.Height = 36;
        button.Padding = new Thickness(12, 4);
        return button;
    }

    private Button BrowseButton()
    {
        var button = MakeButton("Browse...");
        button.Click += OpenFolder;
        return button;
    }

    private Button OkButton()
    {
        var button = MakeButton("OK", true);
        button.Click += Ok;
        return button;
    }

    private Button CloseButton()
    {
        var button = MakeButton("Close");
        // Closing without validation passes null, letting a listener tell dismissal apart from a
        // successful OK.
        button.Click += (_, _) => RequestCloseHandler?.Invoke(null);
        return button;
    }

    /// <summary>
    /// Each label and binding-path pair becomes one two-way bound check box, laid out left to right
    /// with 18-pixel gaps.
    /// </summary>
    private static StackPanel HorizontalChecks(params (string Label, string Binding)[] items)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        foreach (var item in items)
        {
            panel.Children.Add(Check(item.Label, item.Binding));
        }
        return panel;
    }

    private static CheckBox Check(string label, string isCheckedProperty)
    {
        var checkBox = new CheckBox
        {
            Content = label,
            Classes = { "ProjectModeRadio" },
            FontSize = 12,
            MinHeight = 24
        };
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(isCheckedProperty) { Mode = Avalonia.Data.BindingMode.TwoWay });
        return checkBox;
    }

    /// <summary>
    /// An async void event handler; a null or whitespace path from the picker leaves
    /// SketchPlanLocation unchanged.
    /// </summary>
    private async void OpenFolder(object sender, RoutedEventArgs e)
    {
        var folder = await PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            _viewModel.SketchPlanLocation = folder;
        }
    }

    /// <summary>
    /// On success the close event carries the result and the method returns before any message is
    /// shown. On failure the panel stays open and the view model's error text is passed to
    /// ShowInfoAsync under a fixed title.
    /// </summary>
    private async void Ok(object sender, RoutedEventArgs e)
    {
        if (_viewModel.TryBuildResult(out var result, out var errorText))
        {
            RequestCloseHandler?.Invoke(result);
            return;
        }

        await ShowInfoAsync("Multi Sketch Plan Information", errorText);
    }
}
