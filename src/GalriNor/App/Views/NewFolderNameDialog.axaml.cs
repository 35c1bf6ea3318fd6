/*
 * Shows a dialog for entering a new folder name. The window hands its view model to the embedded
 * content control, which subscribes to the view model's RequestClose whenever its data context
 * changes and forwards the string result outward. The window relays that result to Close, so it
 * reaches the caller of ShowDialog. Enter and Escape in the text box run the create and cancel
 * commands.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class NewFolderNameDialog : Window
{
    public NewFolderNameDialog()
    {
        InitializeComponent();
    }

    public NewFolderNameDialog(NewFolderNameDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        ContentView.DataContext = viewModel;
        // Close(object?) serves as the handler, so the forwarded name (or null) becomes the dialog
        // result; OnClosed removes this subscription again.
        ContentView.RequestClose += Close;
        Closed += OnClosed;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        ContentView.RequestClose -= Close;
    }
}

public partial class NewFolderNameDialogContent : UserControl
{
    private NewFolderNameDialogViewModel? _viewModel;
    private Action<string?>? _requestClose;

    public event Action<string?> RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public NewFolderNameDialogContent()
    {
        InitializeComponent();

        if (OperatingSystem.IsAndroid())
        {
            Avalonia.Input.InputMethod.SetIsInputMethodEnabled(nameTextBox, false);
        }

        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private void BindViewModel(NewFolderNameDialogViewModel? viewModel)
    {
        // Rebinding the same instance returns early so the handler is not attached twice; a
        // previous view model is detached first, so only the current one can close the dialog.
        if (ReferenceEquals(_viewModel, viewModel))
        {
            return;
        }

        if (_viewModel is not null)
        {
            _viewModel.RequestClose -= OnRequestClose;
        }

        _viewModel = viewModel;

        if (_viewModel is not null)
        {
            _viewModel.RequestClose += OnRequestClose;
        }
    }

    private void OnRequestClose(string? result)
    {
        _requestClose?.Invoke(result);
    }

    private void OnTextBoxKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (DataContext is not NewFolderNameDialogViewModel viewModel)
        {
            return;
        }

        // Both keys are marked handled even when the command refuses, and a command runs only if
        // CanExecute allows it.
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            e.Handled = true;
            if (viewModel.CreateCommand.CanExecute(null))
            {
                viewModel.CreateCommand.Execute(null);
            }
        }
        else if (e.Key == Avalonia.Input.Key.Escape)
        {
            e.Handled = true;
            if (viewModel.CancelCommand.CanExecute(null))
            {
                viewModel.CancelCommand.Execute(null);
            }
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        BindViewModel(DataContext as NewFolderNameDialogViewModel);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Posting at Background priority runs focus and selection after higher-priority UI work
        // such as layout, so the text box is ready and its existing text ends up selected for
        // overwriting.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () =>
            {
                nameTextBox.Focus();
                nameTextBox.SelectAll();
            },
            Avalonia.Threading.DispatcherPriority.Background);
    }
}
