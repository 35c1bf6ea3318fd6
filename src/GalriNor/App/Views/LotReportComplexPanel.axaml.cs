/*
 * User control showing the report view model, with a public method that highlights a range of the
 * report text.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class LotReportComplexPanel : UserControl
{
    /// <summary>
    /// Nominal size in pixels; nothing in this code-behind applies it.
    /// </summary>
    public const double DesignWidth = 972;
    public const double DesignHeight = 628;

    public LotReportComplexPanel()
    {
        InitializeComponent();
    }

    public LotReportComplexPanel(LotReportComplexDialogViewModel vm) : this()
    {
        DataContext = vm;
    }

    /// <summary>
    /// Same selection as the dialog's: caretIndex through caretIndex plus length, with the caret
    /// left at the end.
    /// </summary>
    public void SelectReportText(int caretIndex, int length)
    {
        ReportTextBox.Focus();
        ReportTextBox.SelectionStart = caretIndex;
        ReportTextBox.SelectionEnd = caretIndex + length;
        ReportTextBox.CaretIndex = caretIndex + length;
    }
}
