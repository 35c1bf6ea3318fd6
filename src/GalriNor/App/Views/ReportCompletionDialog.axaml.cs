/*
 * Dialog that closes itself when its view model raises RequestClose. The subscription follows
 * DataContext: each change detaches from the previous view model and attaches to the new one. This
 * means replacing the context never leaves a stale handler.
 */
using System;
using GalriNor.App.ViewModels;
using Avalonia.Controls;

namespace GalriNor.App.Views
{
    public partial class ReportCompletionDialog : Window
    {
        private ReportCompletionDialogViewModel? _viewModel;

        public ReportCompletionDialog()
        {
            InitializeComponent();
            // The handler is hooked before the second constructor sets DataContext, so that
            // assignment triggers the first attach.
            DataContextChanged += OnDataContextChanged;
        }

        public ReportCompletionDialog(ReportCompletionDialogViewModel viewModel)
            : this()
        {
            DataContext = viewModel;
        }

        private void AttachToViewModel()
        {
            if (_viewModel is not null)
                _viewModel.RequestClose -= OnClose;

            // A context of any other type leaves no subscription.
            _viewModel = DataContext as ReportCompletionDialogViewModel;

            if (_viewModel is not null)
                _viewModel.RequestClose += OnClose;
        }

        private void OnClose()
        {
            // On Android, a request that arrives while the window is not visible is ignored.
            if (OperatingSystem.IsAndroid() && !IsVisible)
                return;
            Close();
        }

        private void OnDataContextChanged(object? sender, System.EventArgs e) => AttachToViewModel();
    }
}
