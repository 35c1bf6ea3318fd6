/*
 * Keeps the main window a thin shell: its closing event goes to the hosted content view, which
 * gets the same event args, so any cancellation the view sets on them affects this close.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalriNor.App.Models;
using GalriNor.App.Services;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Subscribing here means every close attempt, whether from the user or from code, passes
        // through the content view first.
        Closing += MainWindow_Closing;
    }

    private void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        ContentView.OnWindowClosing(this, e);
    }
}
