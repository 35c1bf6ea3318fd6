/*
 * Simple sketch dialog that closes with its view model's result. It also fills the survey date,
 * first through a pluggable picker delegate and then through the built-in date picker dialog,
 * storing the trimmed text and, when it parses, a date value.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SimpleSketchDialog : Window
{
    public SimpleSketchDialog()
    {
        InitializeComponent();
    }

    public SimpleSketchDialog(SimpleSketchDialogViewModel vm)
        : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
        Closed += (_, _) =>
        {
            vm.RequestClose -= OnRequestClose;
        };
    }

    /// <summary>
    /// By default this returns null, which sends every pick to the built-in SurveyDatePickerDialog
    /// fallback.
    /// </summary>
    public Func<string, Task<string?>> PickSurveyDateAsync { get; set; } = _ => Task.FromResult<string?>(null);

    private void OnRequestClose(SimpleSketchDialogResult result)
    {
        Close(result);
    }

    private async void OnPickSurveyDateClickAsync(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SimpleSketchDialogViewModel vm)
        {
            return;
        }

        var picked = await PickSurveyDateAsync(vm.DateSurvey);
        // The fallback opens only while this window is visible, because that dialog is shown
        // modally with this window as owner.
        if (string.IsNullOrWhiteSpace(picked) && IsVisible)
        {
            picked = await new SurveyDatePickerDialog(vm.DateSurvey).ShowDialog<string?>(this);
        }

        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        // The text is stored even if it does not parse. In that case SurveyDatePickerValue keeps
        // its previous value.
        vm.DateSurvey = picked.Trim();
        if (SurveyDatePickerDialog.TryParseDate(picked, out var parsedDate))
        {
            // The time of day is dropped. For example, a parsed date of the 5th becomes midnight
            // on the 5th, tagged with the current local UTC offset.
            var unspecified = DateTime.SpecifyKind(parsedDate.Date, DateTimeKind.Unspecified);
            vm.SurveyDatePickerValue = new DateTimeOffset(unspecified, DateTimeOffset.Now.Offset);
        }
    }
}
