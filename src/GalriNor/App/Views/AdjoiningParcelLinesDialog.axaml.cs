using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;
namespace GalriNor.App.Views { public partial class AdjoiningParcelLinesDialog : Window { public AdjoiningParcelLinesDialog() { InitializeComponent(); } public AdjoiningParcelLinesDialog(AdjoiningParcelLinesDialogViewModel viewModel) : this() { DataContext = viewModel; viewModel.RequestClose += (bool r) => Close(r); } } }
