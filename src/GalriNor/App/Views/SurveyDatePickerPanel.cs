/*
 * Shows a single-date calendar and reports the user's choice to any RequestClose subscriber. The
 * constructor seeds the calendar from the initial text, falling back to today when parsing fails.
 * Commit raises the event with the selected date as current-culture text, or today if nothing is
 * selected; Cancel raises it with null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public sealed class SurveyDatePickerPanel : UserControl
{
    private readonly Calendar calendar;
    /// <summary>
    /// Backing delegate for RequestClose, invoked by both buttons; with no subscriber, the ?. call
    /// does nothing.
    /// </summary>
    private Action<string?>? requestClose;

    public SurveyDatePickerPanel(string? initialValue)
    {
        calendar = new Calendar
        {
            SelectionMode = CalendarSelectionMode.SingleDate,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };
        calendar.Classes.Add(StringTable.wl());
        ApplyInitialValue(initialValue);

        StackPanel content = new()
        {
            Spacing = 12
        };
        content.Children.Add(calendar);
        content.Children.Add(AndroidPanelFactory.CreateButtonRow(CreateCommitButton(), CreateCancelButton()));

        Content = AndroidPanelFactory.CreateScrollableSection(StringTable.wM(), content, ScrollBarVisibility.Auto);
    }

    public event Action<string?>? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    private void ApplyInitialValue(string? initialValue)
    {
        DateTime selectedDate;
        if (!SurveyDatePickerDialog.TryParseDate(initialValue, out selectedDate))
        {
            selectedDate = DateTime.Today;
        }

        // DisplayDate is set along with SelectedDate so the calendar opens on the month holding
        // the selection; .Date drops any time part the parsed value carried.
        calendar.DisplayDate = selectedDate.Date;
        calendar.SelectedDate = selectedDate.Date;
    }

    private Button CreateCommitButton()
    {
        Button button = AndroidPanelFactory.CreateButton(StringTable.aB(), true);
        button.Click += (_, _) =>
        {
            DateTime selectedDate = calendar.SelectedDate?.Date ?? DateTime.Today;
            // ToString with a culture and no format string uses the general pattern, so the text
            // carries a midnight time as well as the date.
            requestClose?.Invoke(selectedDate.ToString(System.Globalization.CultureInfo.CurrentCulture));
        };
        return button;
    }

    private Button CreateCancelButton()
    {
        Button button = AndroidPanelFactory.CreateButton(StringTable.GR(), false);
        button.Click += (_, _) => requestClose?.Invoke(null);
        return button;
    }
}
