/*
 * Dialog for choosing a survey's region, province, municipality/city, barangay and island from a
 * location catalog; it returns the catalog-built selection on OK or null on Cancel. The four
 * location combos form a cascade: each selection handler fills that level's code box, blanks the
 * codes below and reloads the next combo's items from the catalog, while province and municipality
 * also drive the island combo. The constructor binds regions, then replays a stored record
 * top-down, loading each level's items before matching its code or name.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;
using Subdivision;

namespace GalriNor.App.Views;

public partial class GeographicLocationDialog : Window {
    /// <summary>
    /// Region code that switches the status hint to the reference-lot wording.
    /// </summary>
    private const string SurveyLocationLotCode = "1300000000";

    public GeographicLocationDialog() : this(new SurveyInfoRecord()) {
    }

    /// <summary>
    /// Field initializers run before either constructor body, so the catalog is ready when regions
    /// are bound.
    /// </summary>
    private readonly SurveyLocationCatalog locationDataService = new();

    /// <summary>
    /// Regions are bound before SetLocationValues, because matching is skipped for any combo whose
    /// ItemsSource is null.
    /// </summary>
    public GeographicLocationDialog(SurveyInfoRecord values) {
        InitializeComponent();
        RegionCombo.ItemsSource = locationDataService.Regions();
        SetLocationValues(values);
    }

    /// <summary>
    /// A new region invalidates every level below it: lower code boxes are blanked, provinces are
    /// reloaded for the region (which is null when the selection is cleared), and municipality,
    /// barangay and island lists are dropped.
    /// </summary>
    private void RegionComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) {
        var region = RegionCombo.SelectedItem as SurveyLocationItem;
        RegionCodeBox.Text = region?.Code ?? string.Empty;
        ProvinceCodeBox.Text = string.Empty;
        MunicipalityCodeBox.Text = string.Empty;
        BarangayCodeBox.Text = string.Empty;
        UpdateSurveyLocationHint(region);
        ProvinceCombo.ItemsSource = locationDataService.ProvincesOf(region);
        ProvinceCombo.SelectedIndex = -1;
        MunicipalityCombo.ItemsSource = null;
        BarangayCombo.ItemsSource = null;
        IslandCombo.ItemsSource = null;
    }

    /// <summary>
    /// Island is the only level auto-selected: with three islands index 0 is chosen, with none the
    /// index is -1.
    /// </summary>
    private void ProvinceComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) {
        var province = ProvinceCombo.SelectedItem as SurveyLocationItem;
        ProvinceCodeBox.Text = province?.Code ?? string.Empty;
        MunicipalityCodeBox.Text = string.Empty;
        BarangayCodeBox.Text = string.Empty;
        MunicipalityCombo.ItemsSource = locationDataService.MunicipalitiesOf(province);
        MunicipalityCombo.SelectedIndex = -1;
        BarangayCombo.ItemsSource = null;
        IslandCombo.ItemsSource = locationDataService.IslandsOf(province);
        IslandCombo.SelectedIndex = IslandCombo.ItemCount > 0 ? 0 : -1;
    }

    private void MunicipalityComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) {
        var municipality = MunicipalityCombo.SelectedItem as SurveyLocationItem;
        MunicipalityCodeBox.Text = municipality?.Code ?? string.Empty;
        BarangayCodeBox.Text = string.Empty;
        BarangayCombo.ItemsSource = locationDataService.BarangaysOf(municipality);
        BarangayCombo.SelectedIndex = -1;
        // Picks the island whose text matches the catalog's urban label for this municipality; if
        // nothing matches, the previous island stays selected.
        SelectByName(IslandCombo, locationDataService.GetUrbanLabel(municipality));
    }

    private void BarangayComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e) {
        var barangay = BarangayCombo.SelectedItem as SurveyLocationItem;
        BarangayCodeBox.Text = barangay?.Code ?? string.Empty;
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) {
        Close(null);
    }

    private void Ok_Click(object? sender, RoutedEventArgs e) {
        var region = RegionCombo.SelectedItem as SurveyLocationItem;
        var province = ProvinceCombo.SelectedItem as SurveyLocationItem;
        var municipality = MunicipalityCombo.SelectedItem as SurveyLocationItem;
        var barangay = BarangayCombo.SelectedItem as SurveyLocationItem;
        // An unselected island becomes an empty string rather than null.
        var island = IslandCombo.SelectedItem as string ?? string.Empty;
        var hasSurveyLocationLot = IslandCheckBox.IsChecked == true;

        // Region, province and municipality are always required; barangay is required only when
        // IslandCheckBox is unticked. For example, ticked with no barangay passes, while unticked
        // with no barangay shows the error and leaves the dialog open.
        if (region == null || province == null || municipality == null || (!hasSurveyLocationLot && barangay == null)) {
            ErrorText.Text = hasSurveyLocationLot
                ? "Select region, province, and municipality/city for the 1300000000 reference lot."
                : "Select all location columns before marking the survey as being within a mother lot.";
            return;
        }

        // Barangay may be null here when the box is ticked; the value the catalog builds becomes
        // the dialog result.
        Close(locationDataService.BuildSelection(
            region,
            province,
            municipality,
            barangay,
            island,
            hasSurveyLocationLot));
    }

    /// <summary>
    /// Each level's items come from its parent's selection, so a miss at any level skips loading
    /// the next level's items and leaves it unmatched; code boxes are filled once at the end.
    /// </summary>
    private void SetLocationValues(SurveyInfoRecord values) {
        SelectByCodeOrName(RegionCombo, values.RegCodeMotherLot, values.RegionMotherLot);
        UpdateSurveyLocationHint(RegionCombo.SelectedItem as SurveyLocationItem);

        if (RegionCombo.SelectedIndex >= 0) {
            ProvinceCombo.ItemsSource = locationDataService.ProvincesOf(RegionCombo.SelectedItem as SurveyLocationItem);
        }

        SelectByCodeOrName(ProvinceCombo, values.ProvCodeMotherLot, values.ProvinceMotherLot);
        if (ProvinceCombo.SelectedIndex >= 0) {
            var province = ProvinceCombo.SelectedItem as SurveyLocationItem;
            MunicipalityCombo.ItemsSource = locationDataService.MunicipalitiesOf(province);
            IslandCombo.ItemsSource = locationDataService.IslandsOf(province);
        }

        SelectByCodeOrName(MunicipalityCombo, values.MunCityCodeMotherLot, values.MunicipalityMotherLot);
        if (MunicipalityCombo.SelectedIndex >= 0) {
            BarangayCombo.ItemsSource = locationDataService.BarangaysOf(MunicipalityCombo.SelectedItem as SurveyLocationItem);
        }

        SelectByCodeOrName(BarangayCombo, values.BrgyCodeMotherLot, values.BrgyMotherLot);
        // Islands are plain strings, so they are matched by name only.
        SelectByName(IslandCombo, values.IslandMotherLot);
        UpdateCodeTextBoxes();
    }

    /// <summary>
    /// Code wins; name is tried only when code is blank or finds nothing, and if both miss the
    /// current selection is kept.
    /// </summary>
    private void SelectByCodeOrName(ComboBox comboBox, string code, string name) {
        if (comboBox.ItemsSource == null) {
            return;
        }

        var items = comboBox.Items.OfType<SurveyLocationItem>().ToList();
        var selectedItem = string.IsNullOrWhiteSpace(code) ? null : locationDataService.FindByCode(items, code);
        selectedItem ??= string.IsNullOrWhiteSpace(name) ? null : locationDataService.FindByName(items, name);
        if (selectedItem != null) {
            comboBox.SelectedItem = selectedItem;
        }
    }

    /// <summary>
    /// Non-string items are skipped, and the first case-insensitive match wins.
    /// </summary>
    private static void SelectByName(ComboBox comboBox, string name) {
        if (string.IsNullOrWhiteSpace(name) || comboBox.ItemsSource == null) {
            return;
        }

        foreach (var item in comboBox.Items) {
            var text = item as string;
            if (text != null && text.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }

    private void UpdateSurveyLocationHint(SurveyLocationItem? selectedRegion) {
        // A null region gets the NONE hint, since its code cannot equal the reference-lot code.
        StatusText.Text = selectedRegion?.Code == SurveyLocationLotCode
            ? "1300000000 is a reference lot; choose the region, province, and municipality/city where this survey is located."
            : "If this survey is not located in a mother lot, please select NONE.";
    }

    /// <summary>
    /// Blanks the code box of any level with nothing selected.
    /// </summary>
    private void UpdateCodeTextBoxes() {
        RegionCodeBox.Text = (RegionCombo.SelectedItem as SurveyLocationItem)?.Code ?? string.Empty;
        ProvinceCodeBox.Text = (ProvinceCombo.SelectedItem as SurveyLocationItem)?.Code ?? string.Empty;
        MunicipalityCodeBox.Text = (MunicipalityCombo.SelectedItem as SurveyLocationItem)?.Code ?? string.Empty;
        BarangayCodeBox.Text = (BarangayCombo.SelectedItem as SurveyLocationItem)?.Code ?? string.Empty;
    }
}
