/*
 * Lets the user pick a cascading Region, Province, Municipality and Barangay location from a
 * SurveyLocationCatalog, plus an island label, and shows each pick's code in a read-only box
 * beside it. Each combo's SelectionChanged handler reloads the next level's items from the catalog
 * and clears everything below it, so lower choices never outlive a changed parent. The constructor
 * pre-selects values from a SurveyInfoRecord and lets those same handlers cascade. Apply checks
 * the picks and raises RequestClose with the catalog-built selection, while Close raises it with
 * null.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Subdivision;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class GeographicLocationPanel : UserControl
{
    private const string EmptyBarangayCode = "1300000000";
    private readonly SurveyLocationCatalog catalog;
    private readonly ComboBox regionComboBox;
    private readonly ComboBox provinceComboBox;
    private readonly ComboBox municipalityComboBox;
    private readonly ComboBox barangayComboBox;
    private readonly ComboBox islandComboBox;
    private readonly TextBox regionCodeBox;
    private readonly TextBox provinceCodeBox;
    private readonly TextBox municipalityCodeBox;
    private readonly TextBox barangayCodeBox;
    private readonly CheckBox independentBarangayCheckBox;
    private readonly TextBlock statusText;
    private TextBlock? barangayLabel;

    /// <summary>
    /// Raised with the built selection on Apply, or with null when the user closes without
    /// choosing; the host decides how to close.
    /// </summary>
    public event Action<SurveyLocationSelection?>? RequestClose;

    public GeographicLocationPanel(SurveyInfoRecord info)
    {
        catalog = new SurveyLocationCatalog();
        regionComboBox = CreateComboBox();
        provinceComboBox = CreateComboBox();
        municipalityComboBox = CreateComboBox();
        barangayComboBox = CreateComboBox();
        islandComboBox = CreateComboBox();
        regionCodeBox = CreateCodeBox();
        provinceCodeBox = CreateCodeBox();
        municipalityCodeBox = CreateCodeBox();
        barangayCodeBox = CreateCodeBox();
        independentBarangayCheckBox = new CheckBox { Content = "Independent Barangay" };
        independentBarangayCheckBox.Classes.Add("inline-check");
        statusText = new TextBlock { Classes = { "muted-text" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // The layout is built first so barangayLabel exists before UpdateBarangayLabel runs. The
        // handlers are attached before the region items and LoadInfo, so restored selections
        // cascade through them.
        Content = BuildLayout();

        regionComboBox.SelectionChanged += OnRegionChanged;
        provinceComboBox.SelectionChanged += OnProvinceChanged;
        municipalityComboBox.SelectionChanged += OnMunicipalityChanged;
        barangayComboBox.SelectionChanged += OnBarangayChanged;
        regionComboBox.ItemsSource = catalog.Regions();
        LoadInfo(info);
    }

    /// <summary>
    /// Arranges a three-column grid of 112-pixel labels, stretching inputs and 70-pixel code boxes.
    /// It has one row per level, then the island row, the independent-barangay check and the status
    /// line, all above a right-aligned Close/Apply bar.
    /// </summary>
    private Control BuildLayout()
    {
        var fieldGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("112,*,70"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 10
        };

        AddRow(fieldGrid, 0, "Region", regionComboBox, regionCodeBox);
        AddRow(fieldGrid, 1, "Province", provinceComboBox, provinceCodeBox);
        AddRow(fieldGrid, 2, "Municipality", municipalityComboBox, municipalityCodeBox);
        // Kept so UpdateBarangayLabel can rename this row when the region changes.
        barangayLabel = AddRow(fieldGrid, 3, "Barangay", barangayComboBox, barangayCodeBox);
        // Island has no code column; its items are read as plain strings, not SurveyLocationItem.
        AddRow(fieldGrid, 4, "Island", islandComboBox, null);

        Grid.SetRow(independentBarangayCheckBox, 5);
        Grid.SetColumn(independentBarangayCheckBox, 1);
        Grid.SetColumnSpan(independentBarangayCheckBox, 2);
        fieldGrid.Children.Add(independentBarangayCheckBox);

        Grid.SetRow(statusText, 6);
        Grid.SetColumnSpan(statusText, 2);
        fieldGrid.Children.Add(statusText);

        var fieldBorder = new Border { Classes = { "preview-box", "table-card-shell" }, Child = fieldGrid };
        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { CreateButton("Close", CloseWithoutSelection, false), CreateButton("Apply", Apply, true) } };
        var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 12, Children = { new StackPanel { Children = { new TextBlock { Text = "Geographic Location", Classes = { "section-title" } }, new TextBlock { Text = "Select legacy geographic labels before saving Survey Infos.", Classes = { "muted-text" } } } }, fieldBorder, buttonPanel } };
        Grid.SetRow(fieldBorder, 1);
        Grid.SetRow(buttonPanel, 2);
        return new Border { Classes = { "table-card-shell", "surface-card-shell" }, Margin = new Avalonia.Thickness(12), Child = rootGrid };
    }

    /// <summary>
    /// Places the label in column 0, the input in column 1 and, when given, the code control in
    /// column 2 of the row. It returns the label so callers can change its text later.
    /// </summary>
    private static TextBlock AddRow(Grid grid, int row, string labelText, Control input, Control? codeControl)
    {
        var label = new TextBlock { Text = labelText, Classes = { "field-label" }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(label, row);
        grid.Children.Add(label);
        Grid.SetRow(input, row);
        Grid.SetColumn(input, 1);
        grid.Children.Add(input);
        if (codeControl is null)
        {
            return label;
        }

        Grid.SetRow(codeControl, row);
        Grid.SetColumn(codeControl, 2);
        grid.Children.Add(codeControl);
        return label;
    }

    private static ComboBox CreateComboBox() => new() { HorizontalAlignment = HorizontalAlignment.Stretch, Classes = { "number-fill" } };

    private static TextBox CreateCodeBox() => new() { IsReadOnly = true, Classes = { "number-fill" } };

    /// <summary>
    /// Every button gets the ghost class, and the primary one also gets primary. Clicks call the
    /// action and discard the event arguments.
    /// </summary>
    private static Button CreateButton(string text, System.Action action, bool isPrimary)
    {
        var button = new Button { Content = text, Width = 96, Classes = { "ghost" } };
        if (isPrimary)
        {
            button.Classes.Add("primary");
        }

        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A new region invalidates every lower level: the codes below it are blanked and the
    /// municipality, barangay and island lists are emptied, because only the province list can be
    /// rebuilt from a region.
    /// </summary>
    private void OnRegionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var region = regionComboBox.SelectedItem as SurveyLocationItem;
        regionCodeBox.Text = region?.Code ?? string.Empty;
        provinceCodeBox.Text = string.Empty;
        municipalityCodeBox.Text = string.Empty;
        barangayCodeBox.Text = string.Empty;
        UpdateBarangayLabel(region);
        provinceComboBox.ItemsSource = catalog.ProvincesOf(region);
        provinceComboBox.SelectedIndex = -1;
        municipalityComboBox.ItemsSource = null;
        barangayComboBox.ItemsSource = null;
        islandComboBox.ItemsSource = null;
    }

    /// <summary>
    /// Rebuilds the municipality and island lists for the new province and blanks the lower codes.
    /// The island defaults to the first entry, or to none when the province has no islands.
    /// </summary>
    private void OnProvinceChanged(object? sender, SelectionChangedEventArgs e)
    {
        var province = provinceComboBox.SelectedItem as SurveyLocationItem;
        provinceCodeBox.Text = province?.Code ?? string.Empty;
        municipalityCodeBox.Text = string.Empty;
        barangayCodeBox.Text = string.Empty;
        municipalityComboBox.ItemsSource = catalog.MunicipalitiesOf(province);
        municipalityComboBox.SelectedIndex = -1;
        barangayComboBox.ItemsSource = null;
        islandComboBox.ItemsSource = catalog.IslandsOf(province);
        islandComboBox.SelectedIndex = islandComboBox.ItemCount > 0 ? 0 : -1;
    }

    /// <summary>
    /// The island follows the catalog's urban label for the municipality. If that label is blank or
    /// is not among the island items, SelectText leaves the current island choice, such as the
    /// province default.
    /// </summary>
    private void OnMunicipalityChanged(object? sender, SelectionChangedEventArgs e)
    {
        var municipality = municipalityComboBox.SelectedItem as SurveyLocationItem;
        municipalityCodeBox.Text = municipality?.Code ?? string.Empty;
        barangayCodeBox.Text = string.Empty;
        barangayComboBox.ItemsSource = catalog.BarangaysOf(municipality);
        barangayComboBox.SelectedIndex = -1;
        SelectText(islandComboBox, catalog.GetUrbanLabel(municipality));
    }

    private void OnBarangayChanged(object? sender, SelectionChangedEventArgs e)
    {
        var barangay = barangayComboBox.SelectedItem as SurveyLocationItem;
        barangayCodeBox.Text = barangay?.Code ?? string.Empty;
    }

    /// <summary>
    /// Reads every combo at once. Region, province and municipality are required, and the barangay
    /// is required only when the independent-barangay box is unchecked. A missing pick writes a
    /// hint to the status line and keeps the panel open. Island falls back to an empty string when
    /// nothing is selected.
    /// </summary>
    private void Apply()
    {
        var region = regionComboBox.SelectedItem as SurveyLocationItem;
        var province = provinceComboBox.SelectedItem as SurveyLocationItem;
        var municipality = municipalityComboBox.SelectedItem as SurveyLocationItem;
        var barangay = barangayComboBox.SelectedItem as SurveyLocationItem;
        var island = islandComboBox.SelectedItem as string ?? string.Empty;
        // IsChecked is nullable, so comparing with true treats an indeterminate state as
        // unchecked.
        var isIndependent = independentBarangayCheckBox.IsChecked == true;
        if (region is null || province is null || municipality is null || (!isIndependent && barangay is null))
        {
            statusText.Text = isIndependent ? "Select Region, Province, and Municipality first." : "Select Region, Province, Municipality, and Barangas.";
            return;
        }

        RequestClose?.Invoke(catalog.BuildSelection(region, province, municipality, barangay, island, isIndependent));
    }

    /// <summary>
    /// Restores a saved location level by level. Setting SelectedItem raises SelectionChanged, so
    /// each match also runs its handler, which reloads the child list and clears lower codes.
    /// Island text is applied last, so the saved value overrides both the province default and the
    /// municipality's urban label. RefreshCodes then rewrites every code box from what ended up
    /// selected.
    /// </summary>
    private void LoadInfo(SurveyInfoRecord info)
    {
        SelectLocation(regionComboBox, info.RegCodeMotherLot, info.RegionMotherLot);
        UpdateBarangayLabel(regionComboBox.SelectedItem as SurveyLocationItem);
        // When no region matched, the province list stays empty, so each lower SelectLocation
        // returns early at its null ItemsSource check.
        if (regionComboBox.SelectedIndex >= 0)
        {
            provinceComboBox.ItemsSource = catalog.ProvincesOf(regionComboBox.SelectedItem as SurveyLocationItem);
        }

        SelectLocation(provinceComboBox, info.ProvCodeMotherLot, info.ProvinceMotherLot);
        if (provinceComboBox.SelectedIndex >= 0)
        {
            var province = provinceComboBox.SelectedItem as SurveyLocationItem;
            municipalityComboBox.ItemsSource = catalog.MunicipalitiesOf(province);
            islandComboBox.ItemsSource = catalog.IslandsOf(province);
        }

        SelectLocation(municipalityComboBox, info.MunCityCodeMotherLot, info.MunicipalityMotherLot);
        if (municipalityComboBox.SelectedIndex >= 0)
        {
            barangayComboBox.ItemsSource = catalog.BarangaysOf(municipalityComboBox.SelectedItem as SurveyLocationItem);
        }

        SelectLocation(barangayComboBox, info.BrgyCodeMotherLot, info.BrgyMotherLot);
        SelectText(islandComboBox, info.IslandMotherLot);
        RefreshCodes();
    }

    /// <summary>
    /// Matches by code first and falls back to name, so a record with a blank or unmatched code but
    /// a known name still selects. For example, code "" with a name that FindByName finds selects
    /// that item. With no match, the current selection is left as it is.
    /// </summary>
    private void SelectLocation(ComboBox comboBox, string code, string name)
    {
        if (comboBox.ItemsSource is null)
        {
            return;
        }

        var items = comboBox.Items.OfType<SurveyLocationItem>().ToList();
        var match = string.IsNullOrWhiteSpace(code) ? null : catalog.FindByCode(items, code);
        match ??= string.IsNullOrWhiteSpace(name) ? null : catalog.FindByName(items, name);
        if (match is not null)
        {
            comboBox.SelectedItem = match;
        }
    }

    /// <summary>
    /// Selects the first string item that equals text ignoring case, so "abc" matches "ABC". Blank
    /// text, no items or no match leave the selection unchanged.
    /// </summary>
    private static void SelectText(ComboBox comboBox, string text)
    {
        if (string.IsNullOrWhiteSpace(text) || comboBox.ItemsSource is null)
        {
            return;
        }

        foreach (var item in comboBox.Items)
        {
            if (item is string itemText && itemText.Equals(text, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// The row reads "Barangay Text" only when the region's code equals
    /// SurveyLocation.IndependentBarangayRegionCode; any other region, or null, gives "Barangay".
    /// </summary>
    private void UpdateBarangayLabel(SurveyLocationItem? region)
    {
        if (barangayLabel is not null)
        {
            barangayLabel.Text = region?.Code == SurveyLocation.IndependentBarangayRegionCode ? "Barangay Text" : "Barangay";
        }
    }

    /// <summary>
    /// Rewrites all four code boxes from the current selections and blanks any level that has
    /// nothing selected.
    /// </summary>
    private void RefreshCodes()
    {
        regionCodeBox.Text = (regionComboBox.SelectedItem as SurveyLocationItem)?.Code ?? string.Empty;
        provinceCodeBox.Text = (provinceComboBox.SelectedItem as SurveyLocationItem)?.Code ?? string.Empty;
        municipalityCodeBox.Text = (municipalityComboBox.SelectedItem as SurveyLocationItem)?.Code ?? string.Empty;
        barangayCodeBox.Text = (barangayComboBox.SelectedItem as SurveyLocationItem)?.Code ?? string.Empty;
    }

    private void CloseWithoutSelection() => RequestClose?.Invoke(null);
}
