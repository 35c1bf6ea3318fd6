/*
 * Edits a survey record in a dialog bound to a clone of the caller's record. Save copies trimmed
 * values from six inputs into that clone and passes it out, while Cancel passes null. Both paths
 * raise RequestClose first and then close the window with the same result if it is still visible.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.Controls;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views
{
    public partial class SurveyInfoMoreDialog : Window
    {
        private readonly SurveyInfoRecord _record;

        public SurveyInfoMoreDialog()
            : this(new SurveyInfoRecord())
        {
        }

        public SurveyInfoMoreDialog(SurveyInfoRecord source)
        {
            InitializeComponent(true);
            // Edits go to the object returned by CloneRecord, and the caller gets that object only
            // through Save.
            _record = source.CloneRecord();
            DataContext = _record;
        }

        public event Action<SurveyInfoRecord?>? RequestClose;

        private void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            CollectValues();
            CloseWith(_record);
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            CloseWith(null);
        }

        private void CloseWith(SurveyInfoRecord? result)
        {
            RequestClose?.Invoke(result);
            // A RequestClose handler that already closed or hid the window is not followed by a
            // second Close.
            if (IsVisible)
            {
                Close(result);
            }
        }

        private void CollectValues()
        {
            _record.PsuNo = ReadText(PsuNoBox);
            _record.PsuDate = ReadDate(PsuDateInput);
            _record.PsuApproved = ReadDate(PsuApprovedInput);
            _record.DecreeNo = ReadText(DecreeNoBox);
            _record.DecreeDate = ReadDate(DecreeDateInput);
            _record.LrcRecNo = ReadText(LrcRecNoBox);
        }

        private static string ReadText(TextBox box)
        {
            // A null Text is stored as an empty string, and "  12 " is stored as "12".
            return box.Text?.Trim() ?? string.Empty;
        }

        private static string ReadDate(CompactDateInput input)
        {
            return input.SelectedDateText?.Trim() ?? string.Empty;
        }
    }
}
