/*
 * Lets the user choose a survey project and then one of its monuments, previews the tie point's
 * northing, easting, projection, bearing, province and municipality, and returns that selection.
 * The constructor loads projects from a SurveyFacade and can preselect a project and monument from
 * a SurveyInfoRecord. Changing the project reloads the monument list and clears the preview;
 * changing the monument looks up the tie point and shows it. OK and Cancel both go through
 * CloseDialog, which raises RequestClose and then closes the window with the same result.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Subdivision;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public partial class TiePointSelectionDialog : Window
{
    private readonly SurveyFacade tiePointProvider = new();
    /// <summary>
    /// Tie point for the current project and monument pair; null until a lookup succeeds, and reset
    /// to null whenever the preview is cleared, so OK only returns a pair that is still on screen.
    /// </summary>
    private SurveyTiePointSelection? selection;
    /// <summary>
    /// Backing delegate for RequestClose, raised by CloseDialog before the window itself closes.
    /// </summary>
    private Action<SurveyTiePointSelection?>? requestClose;

    /// <summary>Invoked with the final selection (<c>null</c> on cancel).</summary>
    public event Action<SurveyTiePointSelection?>? RequestClose
    {
        add { requestClose += value; }
        remove { requestClose -= value; }
    }

    public TiePointSelectionDialog()
        : this(new SurveyInfoRecord()) { }

    public TiePointSelectionDialog(SurveyInfoRecord infoRecord)
    {
        InitializeComponent(true);
        // Projects must be loaded before ApplyPrefill, because prefill searches
        // ProjectComboBox.Items.
        ProjectComboBox.ItemsSource = tiePointProvider.GetSurveyEntries();
        ApplyPrefill(infoRecord);
    }

    private void OnProjNoComboBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        MonumentComboBox.ItemsSource = tiePointProvider.GetMonumentNames(ProjectComboBox.SelectedItem as SurveyEntry);
        // Index -1 drops the previous project's monument, and ClearDetailPreview nulls selection
        // so OK cannot return a tie point from the old project.
        MonumentComboBox.SelectedIndex = -1;
        ClearDetailPreview();
    }

    private void OnMonumentComboBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A missing monument is passed as an empty string; if the lookup returns null,
        // RenderSelectionDetails clears the preview.
        selection = tiePointProvider.GetTiePointSelection(ProjectComboBox.SelectedItem as SurveyEntry, MonumentComboBox.SelectedItem as string ?? string.Empty);
        RenderSelectionDetails(selection);
    }

    private void CancelDialogButton_Click(object? sender, RoutedEventArgs e)
    {
        CloseDialog(null);
    }

    private void OkDialogButton_Click(object? sender, RoutedEventArgs e)
    {
        if (selection is null)
        {
            ErrorTextBlock.Text = "Select both Tie Point items first.";
            return;
        }
        CloseDialog(selection);
    }

    private void CloseDialog(SurveyTiePointSelection? result)
    {
        requestClose?.Invoke(result);
        // The window is closed only if it is still visible; listeners on RequestClose are notified
        // either way.
        if (IsVisible)
        {
            Close(result);
        }
    }

    private void RenderSelectionDetails(SurveyTiePointSelection? value)
    {
        if (value is null)
        {
            ClearDetailPreview();
            return;
        }
        NorthingTextBox.Text = value.Northing;
        EastingTextBox.Text = value.Easting;
        ProjectionTextBox.Text = value.Projection;
        BearingTextBox.Text = value.Bearing;
        ProvinceTextBox.Text = value.Province;
        MunCityTextBox.Text = value.MunCity;
        // Removes any earlier "select both" message once a valid tie point is shown.
        ErrorTextBlock.Text = string.Empty;
    }

    private void ClearDetailPreview()
    {
        selection = null;
        NorthingTextBox.Text = string.Empty;
        EastingTextBox.Text = string.Empty;
        ProjectionTextBox.Text = string.Empty;
        BearingTextBox.Text = string.Empty;
        ProvinceTextBox.Text = string.Empty;
        MunCityTextBox.Text = string.Empty;
    }

    private void ApplyPrefill(SurveyInfoRecord infoRecord)
    {
        // Prefill needs both a project number and a monument name; otherwise nothing is
        // preselected.
        if (string.IsNullOrWhiteSpace(infoRecord.TpSurveyProjectNo) || string.IsNullOrWhiteSpace(infoRecord.TpMonumentName))
        {
            return;
        }

        foreach (object? item in ProjectComboBox.Items)
        {
            if (item is not SurveyEntry project)
            {
                continue;
            }

            // Both the project number and MunCity against ProjName must match, ignoring case (so
            // "p-12" matches "P-12"); the first such project wins.
            if (!project.SurveyProjectNo.Equals(infoRecord.TpSurveyProjectNo, StringComparison.OrdinalIgnoreCase) ||
                !project.MunCity.Equals(infoRecord.ProjName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            ProjectComboBox.SelectedItem = project;
            // The monument list is filled here because SelectMonument searches
            // MonumentComboBox.Items.
            MonumentComboBox.ItemsSource = tiePointProvider.GetMonumentNames(project);
            SelectMonument(infoRecord.TpMonumentName);
            return;
        }
    }

    private void SelectMonument(string monumentName)
    {
        foreach (object? item in MonumentComboBox.Items)
        {
            // If no monument name matches, nothing is selected and the preview stays empty.
            if (item is not string monument || !monument.Equals(monumentName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            MonumentComboBox.SelectedItem = item;
            return;
        }
    }
}
