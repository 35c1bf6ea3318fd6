/*
 * Binds the mapping-file view model to reusable content. The 800 by 566 size constants are public,
 * and this class never applies them itself.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MappingFileDialogContent : UserControl
{
    public const double DefaultWidth = 800.0;
    public const double DefaultHeight = 566.0;

    public MappingFileDialogContent()
    {
        InitializeComponent();
    }

    public MappingFileDialogContent(MappingFileDialogViewModel vm) : this()
    {
        DataContext = vm;
    }
}
