/*
 * Builds a fixed-size panel for entering sideshots from a station. It has three parts: a
 * station-pick button with the station's northing and easting, an editable five-column table bound
 * to the view model's Rows, and OK and Close buttons. Labeled wraps each part in a captioned
 * frame, and all values flow through bindings on the DataContext the constructor sets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.ViewModels;
using StringTable = Localization.StringTable;

namespace GalriNor.App.Views;

public sealed class SideshotEncoderPanel : UserControl
{
    public const double PanelWidth = 520, PanelHeight = 380;
    public SideshotEncoderPanel(SideshotEncoderDialogViewModel vm)
    {
        DataContext = vm;
        // With scrolling, sorting, reordering and resizing off, rows show at a fixed 22-pixel
        // height in the order the Rows collection holds them.
        var grid=new DataGrid{AutoGenerateColumns=false,CanUserReorderColumns=false,CanUserResizeColumns=false,CanUserSortColumns=false,HeadersVisibility=DataGridHeadersVisibility.Column,GridLinesVisibility=DataGridGridLinesVisibility.All,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,RowHeight=22,MinHeight=162};
        grid.Columns.Add(new DataGridTextColumn{Header=StringTable.VM(),Binding=new Binding(nameof(SideshotEncoderRow.Azimuth)){Mode=BindingMode.TwoWay},Width=new DataGridLength(82)});
        grid.Columns.Add(new DataGridTextColumn{Header=StringTable.IC(),Binding=new Binding(nameof(SideshotEncoderRow.Distance)){Mode=BindingMode.TwoWay},Width=new DataGridLength(82)});
        grid.Columns.Add(new DataGridTextColumn{Header=StringTable.lH(),Binding=new Binding(nameof(SideshotEncoderRow.Description)){Mode=BindingMode.TwoWay},Width=new DataGridLength(118)});
        // Northing and Easting each take one star, so they split the width left after the 82, 82
        // and 118 pixel columns equally.
        grid.Columns.Add(new DataGridTextColumn{Header=StringTable.hZ(),Binding=new Binding(nameof(SideshotEncoderRow.Northing)){Mode=BindingMode.TwoWay},Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        grid.Columns.Add(new DataGridTextColumn{Header=StringTable.hz(),Binding=new Binding(nameof(SideshotEncoderRow.Easting)){Mode=BindingMode.TwoWay},Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
        grid.Bind(DataGrid.ItemsSourceProperty,new Binding(nameof(SideshotEncoderDialogViewModel.Rows)){Mode=BindingMode.Default});
        // The station group falls to the default row 0, the table goes to row 2, whose star height
        // gives it the leftover space, and the buttons go to row 4.
        Content=new Border{Classes={StringTable.Fq(),StringTable.FR()},Padding=new Thickness(12),Child=new Grid{RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Star),new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto)},Children={Labeled(StringTable.VN(),new Grid{ColumnDefinitions={new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Auto)},Children={B(StringTable.Eq(),nameof(SideshotEncoderDialogViewModel.PickStationCommand)),Result(nameof(SideshotEncoderDialogViewModel.StationNorthing),2),Result(nameof(SideshotEncoderDialogViewModel.StationEasting),4)}}),R(Labeled(StringTable.Vp(),grid),2),R(Labeled(StringTable.dr(),new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Top,Spacing=8,Children={B(StringTable.aB(),nameof(SideshotEncoderDialogViewModel.OkCommand),true,100,32),B(StringTable.BQ(),nameof(SideshotEncoderDialogViewModel.CloseCommand),false,100,32)}}),4)}}};
    }
    static TextBlock Result(string path,int c){var t=new TextBlock{VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis};t.Bind(TextBlock.TextProperty,new Binding(path){Mode=BindingMode.Default});Grid.SetColumn(t,c);return t;}
    /// <summary>
    /// Explicit sizes set both the minimum and the fixed size, so OK's 100 and 32 give
    /// MinWidth=Width=100 and MinHeight=Height=32. Without them, any button labelled with the
    /// station-pick text gets 60 by 30, and the others keep the factory minimum and size to their
    /// content.
    /// </summary>
    static Button B(string text,string path,bool ok=false,double? minWidth=null,double? minHeight=null){var b=AndroidPanelFactory.CreateCommandButton(text,path,ok);var sign=text==StringTable.Eq();b.MinWidth=minWidth??(sign?60:b.MinWidth);b.Width=minWidth??(sign?60:double.NaN);b.MinHeight=minHeight??(sign?30:b.MinHeight);b.Height=minHeight??(sign?30:double.NaN);b.Padding=new Thickness(8,2);return b;}
    /// <summary>
    /// The frame, caption and child share one grid cell and draw in that order. The child's
    /// 20-pixel top margin leaves room for the caption, the caption's -1 margin lifts it onto the
    /// frame edge, and ClipToBounds=false keeps it from being clipped.
    /// </summary>
    static Border Labeled(string label,Control child){child.Margin=new Thickness(10,20,10,8);child.HorizontalAlignment=HorizontalAlignment.Stretch;child.VerticalAlignment=VerticalAlignment.Stretch;return new Border{ClipToBounds=false,Child=new Grid{ClipToBounds=false,Children={new Border{Classes={StringTable.Iz()}},new TextBlock{Text=label,Classes={StringTable.Bk()},Margin=new Thickness(10,-1,0,0),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top},child}}};}
    static T R<T>(T c,int r) where T:Control{Grid.SetRow(c,r);return c;}
}
