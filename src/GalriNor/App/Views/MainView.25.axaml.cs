using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
}
