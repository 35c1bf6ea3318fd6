/*
 * Window that shows the narrative conformance view model and closes with the result the view model
 * raises through RequestClose.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;
using System.Collections.Generic;
using System;

namespace GalriNor.App.Views;

public partial class NarrativeTdComplexConformanceDialog : Window
{
    /// <summary>
    /// Passes the view model's result, possibly null, straight to Close so a ShowDialog caller
    /// receives it.
    /// </summary>
    private void CloseRequested(Models.Survey.NarrativeTechnicalDescriptionDialogResult? result)
    {
        Close(result);
    }

    /// <summary>
    /// Lets the dialog be built without arguments, using an empty case-insensitive dictionary and
    /// an empty array.
    /// </summary>
    public NarrativeTdComplexConformanceDialog()
        : this(new NarrativeTdComplexConformanceDialogViewModel(
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            Array.Empty<string>()))
    {
    }

    public NarrativeTdComplexConformanceDialog(NarrativeTdComplexConformanceDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Subscribed after InitializeComponent and DataContext, so a close request from the view
        // model shuts this window.
        viewModel.RequestClose += CloseRequested;
    }
}
