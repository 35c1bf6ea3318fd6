/*
 * Shows a block of text to the user in one of two ways. On mobile it builds a file-open row and
 * hosts it in an in-view message dialog of 880 by 520. Everywhere else it opens a TextViewerDialog
 * window that is modal to DialogOwner.
 */
using Avalonia;
using Avalonia.Controls;
using GalriNor.App.Services.Shell;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        private async Task ShowTextViewerDialogAsync(string title, string text, string subtitle)
        {
            if (IsMobileEnvironment())
            {
                // This starts as null and gets handlers only through the subscribe lambda passed
                // below. The row's close action reads the variable when it runs, so handlers
                // attached after the row was built are still called.
                Action? close = null;
                Control content = BuildFileOpenRow(
                    title,
                    text,
                    subtitle,
                    OpenLocalFileAsync,
                    () => close?.Invoke());

                // Control returns as soon as this dialog finishes, and the early return keeps the
                // window-based viewer below from also opening.
                await ShowControlMessageDialog(
                    title,
                    content,
                    handler => close += handler,
                    handler => close -= handler,
                    new Size(880, 520),
                    true,
                    true);
                return;
            }

            await new TextViewerDialog { DialogTitle = title, TextContent = text }.ShowDialog(DialogOwner);
        }
    }
}
