/*
 * Embeddable sketch content that works like the sketch dialog for survey dates, using the window
 * hosting it as the picker's owner. Buttons tagged with an action name route through
 * RunInlineActionAsync, which the host sets.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SimpleSketchDialogContent : UserControl
{
    public SimpleSketchDialogContent()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The default returns null, so the built-in picker is used unless the host supplies its own.
    /// </summary>
    public Func<string, Task<string?>> PickSurveyDateAsync { get; set; } = _ => Task.FromResult<string?>(null);

    /// <summary>
    /// The default is a no-op, so inline buttons do nothing until the host assigns a handler.
    /// </summary>
    public Func<SimpleSketchDialogAction, Task> RunInlineActionAsync { get; set; } = _ => Task.CompletedTask;

    private async void OnPickSurveyDateClickAsync(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SimpleSketchDialogViewModel vm)
        {
            return;
        }

        var picked = await PickSurveyDateAsync(vm.DateSurvey);
        // The fallback is skipped when this control is not hosted in a Window, because no modal
        // owner exists.
        if (string.IsNullOrWhiteSpace(picked) && TopLevel.GetTopLevel(this) is Window ownerWindow)
        {
            picked = await new SurveyDatePickerDialog(vm.DateSurvey).ShowDialog<string?>(ownerWindow);
        }

        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        vm.DateSurvey = picked.Trim();
        if (SurveyDatePickerDialog.TryParseDate(picked, out var parsedDate))
        {
            var unspecified = DateTime.SpecifyKind(parsedDate.Date, DateTimeKind.Unspecified);
            vm.SurveyDatePickerValue = new DateTimeOffset(unspecified, DateTimeOffset.Now.Offset);
        }
    }

    private async void OnInlineActionClickAsync(object? sender, RoutedEventArgs e)
    {
        // Marked handled before validation, so even ignored clicks do not bubble further.
        e.Handled = true;
        if (sender is not Button button || button.Tag is null)
        {
            return;
        }

        // The tag text must match an enum member name exactly (case-sensitive) or be a numeric
        // value. Otherwise the click is ignored.
        if (!Enum.TryParse<SimpleSketchDialogAction>(button.Tag.ToString(), out var action))
        {
            return;
        }

        await RunInlineActionAsync(action);
    }
}
