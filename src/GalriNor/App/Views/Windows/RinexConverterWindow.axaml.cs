using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Shell;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views.Windows;

public partial class RinexConverterWindow : Window
{
}
