/*
 * Binds the audit report drawing view model to this window and closes the window when the view
 * model raises RequestClose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class AuditReportDrawingDialog : Window
{
    public AuditReportDrawingDialog()
    {
        InitializeComponent();
    }

    public AuditReportDrawingDialog(AuditReportDrawingDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        // Unsubscribing on close stops the view model from reaching a window that is already
        // closed.
        Closed += (_, _) => viewModel.RequestClose -= Close;
    }

    private new void Close()
    {
        base.Close();
    }
}
