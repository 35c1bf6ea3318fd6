/*
 * Lets the user pick a date on a calendar and returns it as yyyy-MM-dd text, or null when cleared.
 * Starting text is parsed leniently, falling back to today.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GalriNor.App.Views;

public partial class SurveyDatePickerDialog : Window
{
    public event Action<string?>? RequestClose;

    public SurveyDatePickerDialog() : this(string.Empty)
    {
    }

    public SurveyDatePickerDialog(string dateText)
    {
        InitializeComponent();
        var parsed = TryParseDate(dateText, out var date) ? date : DateTime.Today;
        SetSelectedDate(parsed);
    }

    /// <summary>
    /// Tries the fixed formats in invariant culture first, then free parsing in the current
    /// culture, then in invariant culture; null is treated as an empty string, which all three
    /// reject.
    /// </summary>
    public static bool TryParseDate(string? text, out DateTime value)
    {
        var normalized = (text ?? string.Empty).Trim();
        var formats = new[] { "yyyy-MM-dd", "yyyy/M/d", "yyyy.MM.dd", "yyyy年M月d日", "yyyyMMdd", "M/d/yyyy", "d/M/yyyy", "yyyy-M-d", "M-d-yyyy" };
        return DateTime.TryParseExact(normalized, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
               || DateTime.TryParse(normalized, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
               || DateTime.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    private void OnTodayClick(object? sender, RoutedEventArgs e) => SetSelectedDate(DateTime.Today);

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // With nothing selected, OK still returns today's date.
        var value = calendar.SelectedDate?.Date ?? DateTime.Today;
        CloseWithValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    private void OnClearClick(object? sender, RoutedEventArgs e)
    {
        CloseWithValue(null);
    }

    /// <summary>
    /// The window closes even when RequestClose has a subscriber, unless that handler already hid
    /// or closed it.
    /// </summary>
    private void CloseWithValue(string? value)
    {
        RequestClose?.Invoke(value);
        if (IsVisible)
            Close(value);
    }

    private void SetSelectedDate(DateTime date)
    {
        // DisplayDate is set too so the calendar shows the month holding the selection; the time
        // of day is dropped.
        calendar.DisplayDate = date.Date;
        calendar.SelectedDate = date.Date;
    }
}
