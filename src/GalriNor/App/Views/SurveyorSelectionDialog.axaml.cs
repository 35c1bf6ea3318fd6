using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Localization;

namespace GalriNor.App.Views;

public partial class SurveyorSelectionDialog : Avalonia.Controls.Window
{
    private readonly Subdivision.SurveyorCatalogStore surveyorStore = new(null);
    private System.Collections.Generic.List<string> surveyorNames = [];

    public SurveyorSelectionDialog() : this(string.Empty)
    {
    }

    public SurveyorSelectionDialog(string? initialSelection)
    {
        InitializeComponent();
        LoadSurveyors(initialSelection);
    }

    public event System.Action<string?>? RequestClose;

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        var name = SurveyorInput?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            if (StatusText is null)
            {
                return;
            }

            StatusText.Text = StringTable.BxF();
            return;
        }

        if (!surveyorNames.Contains(name, System.StringComparer.OrdinalIgnoreCase))
        {
            surveyorNames.Add(name);
            surveyorStore.SaveSurveyorNames(surveyorNames);
        }

        if (SurveyorInput is not null)
        {
            SurveyorInput.Text = string.Empty;
        }

        LoadSurveyors(name);

        if (StatusText is not null)
        {
            StatusText.Text = string.Empty;
        }
    }

    private void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        var name = SurveyorComboBox?.SelectedItem as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            if (StatusText is not null)
            {
                StatusText.Text = StringTable.Bxf();
            }
            return;
        }

        surveyorNames = [.. surveyorNames.Where(surveyor => !surveyor.Equals(name, System.StringComparison.OrdinalIgnoreCase))];
        surveyorStore.SaveSurveyorNames(surveyorNames);
        LoadSurveyors(string.Empty);

        if (StatusText is not null)
        {
            StatusText.Text = string.Empty;
        }
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var selected = (SurveyorComboBox?.SelectedItem as string) ?? (SurveyorInput?.Text?.Trim()) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(selected))
        {
            if (StatusText is not null)
            {
                StatusText.Text = StringTable.BxG();
            }
            return;
        }

        CloseWithResult(selected);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        CloseWithResult(null);
    }

    private void CloseWithResult(string? result)
    {
        RequestClose?.Invoke(result);
        if (IsVisible)
        {
            base.Close(result);
        }
    }

    private void LoadSurveyors(string? initialSelection)
    {
        surveyorNames = [.. surveyorStore.LoadSurveyorNames()];

        if (SurveyorComboBox is null)
        {
            return;
        }

        SurveyorComboBox.ItemsSource = surveyorNames;
        SurveyorComboBox.SelectedItem = surveyorNames.FirstOrDefault(surveyor => surveyor.Equals(initialSelection, System.StringComparison.OrdinalIgnoreCase));
        if (SurveyorComboBox.SelectedItem is null && surveyorNames.Count > 0)
        {
            SurveyorComboBox.SelectedIndex = 0;
        }
    }
}
