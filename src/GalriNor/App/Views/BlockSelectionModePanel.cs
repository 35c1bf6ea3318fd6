/*
 * Builds a fixed-size dialog body that offers two selection choices as radio buttons, each two-way
 * bound to a view-model flag, above OK and Cancel buttons bound by name to view-model commands.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GalriNor.App.ViewModels;
using StringTable = Localization.StringTable;
namespace GalriNor.App.Views;
public sealed class BlockSelectionModePanel : UserControl
{
 public const double PanelWidth=336, PanelHeight=226;
 public BlockSelectionModePanel(BlockSelectionModeDialogViewModel vm){DataContext=vm;
 // The prompt sits in row 0, the radio group in row 1
 // and the OK and Cancel row in row 2. Only the first command button is created with the default
 // flag.
 Content=new Border{Classes={StringTable.Fq(),StringTable.FR()},Padding=new Avalonia.Thickness(14),Width=PanelWidth,Height=PanelHeight,Child=new Grid{RowDefinitions=new RowDefinitions{new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto)},RowSpacing=12,Children={new TextBlock{Classes={StringTable.FS(),StringTable.Fs()},Text=StringTable.Iv()},R(new Border{Classes={StringTable.FT(),StringTable.Ft()},Padding=new Avalonia.Thickness(12,10),Child=new StackPanel{Spacing=8,Children={RB(StringTable.IW(),nameof(vm.IsAllSelected)),RB(StringTable.IX(),nameof(vm.IsManualSelected))}}},1),R(P(B(StringTable.aB(),nameof(vm.OkCommand),true),B(StringTable.GR(),nameof(vm.CancelCommand))),2)}}};}
 /// <summary>
 /// Both radio buttons share one StackPanel parent, so Avalonia groups them and checking one clears
 /// the other; the two-way binding writes each change back to the named property.
 /// </summary>
 static RadioButton RB(string t,string b){var r=new RadioButton{Content=t};r.Classes.Add(StringTable.Bl());r.Bind(ToggleButton.IsCheckedProperty,new Avalonia.Data.Binding(b){Mode=Avalonia.Data.BindingMode.TwoWay});return r;}
 static Button B(string t,string b,bool f=false)=>AndroidPanelFactory.CreateCommandButton(t,b,f);
 static StackPanel P(params Button[] b)=>AndroidPanelFactory.CreateButtonRow(b);
 /// <summary>
 /// Sets the Grid row attached property and returns the same control, so placement can be written
 /// inline in a collection initializer.
 /// </summary>
 static T R<T>(T c,int r) where T:Control{Grid.SetRow(c,r);return c;}
}
