/*
 * Shows the partition view model in a window that closes with the view model's result and owns the
 * parcel calculator dialog it opens; both hooks are removed on close.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class PartitionDialog : Window
    {
        public PartitionDialog()
        {
            InitializeComponent();
        }

        public PartitionDialog(PartitionDialogViewModel vm) : this()
        {
            DataContext = vm;
            // The ??= operator keeps any calculator delegate the caller already set.
            vm.ShowParcelCalculatorAsync ??= async calcVm =>
            {
                var dlg = new ParcelCalculatorDialog(calcVm);
                return await dlg.ShowDialog<ParcelCalculatorResult>(this);
            };

            void OnRequestClose(PartitionDialogResult res) => Close(res);

            vm.RequestClose += OnRequestClose;
            Closed += (_, __) =>
            {
                // Cleared so the view model cannot open calculators owned by this closed window.
                vm.ShowParcelCalculatorAsync = null;
                vm.RequestClose -= OnRequestClose;
            };
        }
    }
}
