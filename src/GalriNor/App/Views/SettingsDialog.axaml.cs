/*
 * Settings window whose embedded settings view closes it by raising RequestClose, which is wired
 * straight to Close.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;

namespace GalriNor.App.Views;

/// <summary>Окно «Параметры приложения».</summary>
public partial class SettingsDialog : Window
{
    public SettingsDialog()
    {
        InitializeComponent();
        SettingsView.RequestClose += Close;
    }
}
