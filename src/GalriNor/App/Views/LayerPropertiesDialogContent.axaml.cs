/*
 * Code-behind for a layer-properties view whose rows can be renamed in place. A tap on a row's
 * name puts its LayerRow into edit mode, then focuses the text box used for editing and selects
 * its text. Enter or losing focus commits the new name, and Escape cancels it. Each handler takes
 * its LayerRow from the sender's DataContext and does nothing for a sender without one.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App.Models;

namespace GalriNor.App.Views
{
public partial class LayerPropertiesDialogContent : UserControl
    {
        public const double DesignWidth = 960;
        public const double DesignHeight = 520;

        public LayerPropertiesDialogContent()
        {
            InitializeComponent();
        }

        public LayerPropertiesDialogContent(ViewModels.LayerPropertiesDialogViewModel vm) : this()
        {
            DataContext = vm;
        }

        private void OnNameTapped(object? sender, TappedEventArgs e)
        {
            if (sender is not Control { DataContext: LayerRow row })
            {
                return;
            }

            row.BeginEditingName();

            // The focus step is posted to run later, after the edit-mode change has been handled,
            // so the editing text box can be shown before it is searched for.
            Dispatcher.UIThread.Post(() =>
            {
                // The search starts at the tapped control's visual parent and takes the first
                // TextBox beneath it, so the name editor must be the first TextBox under that
                // parent.
                var textBox = (sender as Control)?
                    .GetVisualParent()?
                    .GetVisualDescendants()
                    .OfType<TextBox>()
                    .FirstOrDefault();

                textBox?.Focus();
                textBox?.SelectAll();
            });

            // Marking the tap handled stops it from routing on to ancestor controls.
            e.Handled = true;
        }

        private void OnNameEditLostFocus(object? sender, RoutedEventArgs e)
        {
            // A commit happens only while the row still reports editing, so losing focus after
            // editing has already ended does nothing.
            if (sender is Control { DataContext: LayerRow row } && row.IsEditingName)
            {
                row.CommitNameEdit();
            }
        }

        private void OnNameEditKeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not Control { DataContext: LayerRow row })
            {
                return;
            }

            // Enter commits the name, and the event is marked handled so the key goes no further.
            if (e.Key == Key.Enter)
            {
                row.CommitNameEdit();
                e.Handled = true;
                return;
            }

            // Escape drops the edit through CancelEditingName rather than committing it.
            if (e.Key == Key.Escape)
            {
                row.CancelEditingName();
                e.Handled = true;
            }
        }
    }
}
