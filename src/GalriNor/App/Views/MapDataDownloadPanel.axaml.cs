/*
 * Builds a fixed-size dialog body for map-data download settings, with every control at absolute
 * coordinates on one Canvas. BuildContent calls one method per group, and each one draws a frame
 * through AddGroupBox and then adds labelled inputs through small helpers. Each helper creates a
 * styled control, binds it by property path to the view model that the constructor sets as
 * DataContext, and positions it with Place. Most settings use two-way bindings, so edits go
 * straight into the view model. The action buttons call view-model methods and report how the
 * dialog should close by raising RequestClose with a result built by ToDialogResult.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// 地図データのダウンロード設定ダイアログの内容パネル。
/// </summary>
public sealed class MapDataDownloadPanel : UserControl
{
    /// <summary>
    /// The canvas size in device-independent pixels, which every hard-coded coordinate below
    /// assumes. For example, the output group ends at 546 + 167 = 713, exactly CanvasHeight, and
    /// the action panel ends at 768 + 280 = 1048, inside the 1060 width.
    /// </summary>
    private const double CanvasWidth = 1060d;
    private const double CanvasHeight = 713d;

    /// <summary>
    /// The panel never closes anything itself, so a listener must close the host. If no handler is
    /// attached, the null-conditional invokes do nothing and the dialog stays open.
    /// </summary>
    public event Action<MapDataDownloadDialogResult>? RequestClose;

    /// <summary>
    /// The same viewModel instance is both the DataContext that every binding resolves against and
    /// the object the button handlers capture and call directly.
    /// </summary>
    public MapDataDownloadPanel(MapDataDownloadDialogViewModel viewModel)
    {
        DataContext = viewModel;
        // The layout is built once. If DataContext is later replaced, the bindings follow the new
        // value but the click handlers keep calling the captured viewModel.
        Content = BuildContent(viewModel);
    }

    private Control BuildContent(MapDataDownloadDialogViewModel viewModel)
    {
        // With ClipToBounds false, a child that extends past the canvas size is still drawn rather
        // than cut off at the edge.
        Canvas canvas = new()
        {
            Width = CanvasWidth,
            Height = CanvasHeight,
            ClipToBounds = false,
        };

        // The order of additions sets drawing order, because later children draw above earlier
        // ones, and the action panel is added last.
        AddDataSettingsGroup(canvas);
        AddCurrentLocationGroup(canvas);
        AddMapTypeGroup(canvas);
        AddScaleGroup(canvas);
        AddAreaGroup(canvas);
        AddDatasetGroup(canvas);
        AddOutputGroup(canvas);
        AddActionPanel(canvas, viewModel);

        return canvas;
    }

    private static void AddDataSettingsGroup(Canvas root)
    {
        // 取得データ設定 (Group1)
        AddGroupBox(root, StringTable.uY(), 15d, 15d, 360d, 175d, 25d, 7d);

        AddLabel(root, StringTable.uR(), 25d, 39d, 78d, TextAlignment.Left);
        // The items come from ProjectionOptions, and the selection is written back two-way to
        // Projection.
        AddComboBox(root, nameof(MapDataDownloadDialogViewModel.ProjectionOptions), nameof(MapDataDownloadDialogViewModel.Projection), 126d, 31d, 249d);

        AddLabel(root, StringTable.uS(), 43d, 70d, 58d, TextAlignment.Left);
        AddComboBox(root, nameof(MapDataDownloadDialogViewModel.DatumOptions), nameof(MapDataDownloadDialogViewModel.Datum), 126d, 69d, 249d);

        AddLabel(root, StringTable.uT(), 50d, 109d, 50d, TextAlignment.Left);
        AddComboBox(root, nameof(MapDataDownloadDialogViewModel.ZoneOptions), nameof(MapDataDownloadDialogViewModel.Zone), 126d, 109d, 244d);

        AddCheckBox(root, StringTable.BCv(), nameof(MapDataDownloadDialogViewModel.DoNotUseReferencePoint), 126d, 145d, 236d);
    }

    private static void AddCurrentLocationGroup(Canvas root)
    {
        // 現在地周辺 (Group2)
        AddGroupBox(root, StringTable.aJv(), 15d, 190d, 360d, 295d, 25d, 182d);

        // The inner canvas is the same size as the frame and is later placed at the same (15,190)
        // origin, so coordinates here are relative to the frame. For example, the combo at (20,58)
        // lands at (35,248) on the root canvas.
        Canvas canvas = new()
        {
            Width = 360,
            Height = 295,
        };

        // Binding IsEnabled on this container turns all of its child inputs on or off together.
        // The frame and title were placed on root, so they stay enabled either way.
        canvas.Bind(Canvas.IsEnabledProperty, new global::Avalonia.Data.Binding(nameof(MapDataDownloadDialogViewModel.IsReferencePointEnabled), global::Avalonia.Data.BindingMode.Default));

        // 現在地を中心に周辺地図を取得
        AddLabel(canvas, StringTable.BCX(), 15d, 31d, 120d, TextAlignment.Left);
        AddComboBox(canvas, nameof(MapDataDownloadDialogViewModel.ReferencePointOptions), nameof(MapDataDownloadDialogViewModel.ReferencePoint), 20d, 58d, 320d);

        // 緯度・経度から地図を取得
        AddLabel(canvas, StringTable.aJw(), 15d, 98d, 160, TextAlignment.Left);

        AddLabel(canvas, StringTable.aOh(), 19d, 128d, 24d, TextAlignment.Left);
        // The north and east values are bound as plain text in both directions, so any conversion
        // of the typed text happens on the view-model side.
        AddTextBox(canvas, nameof(MapDataDownloadDialogViewModel.DrawingNorth), 53d, 125d, 132);
        AddLabel(canvas, StringTable.hL(), 192d, 128d, 24d, TextAlignment.Left);
        AddTextBox(canvas, nameof(MapDataDownloadDialogViewModel.DrawingEast), 220d, 125d, 120d);

        AddLabel(canvas, StringTable.BCZ(), 15d, 165d, 260d, TextAlignment.Left);

        AddLabel(canvas, StringTable.BCz(), 15d, 195d, 35, TextAlignment.Left);
        AddTextBox(canvas, nameof(MapDataDownloadDialogViewModel.GoogleEarthLatitude), 53d, 192d, 132);
        AddLabel(canvas, StringTable.Bca(), 183d, 195d, 35, TextAlignment.Left);
        AddTextBox(canvas, nameof(MapDataDownloadDialogViewModel.GoogleEarthLongitude), 220d, 192d, 120);

        // Because this button is bound to a command, the command's CanExecute can also disable it,
        // in addition to the inner canvas's IsEnabled.
        Button currentLocationButton = CreateButton(StringTable.Bcb(), 310d, 40d);
        currentLocationButton.Bind(Button.CommandProperty, new global::Avalonia.Data.Binding(nameof(MapDataDownloadDialogViewModel.AddReferencePointCommand), global::Avalonia.Data.BindingMode.Default));
        Place(canvas, currentLocationButton, 25d, 235d);

        // The inner canvas is added after the group's Border, so its inputs draw above the frame.
        Place(root, canvas, 15d, 190d);
    }

    private static void AddMapTypeGroup(Canvas root)
    {
        // 取得地図の種類 (Group3)
        AddGroupBox(root, StringTable.cH(), 15d, 491d, 360d, 176d, 25d, 483d);

        AddCheckBox(root, StringTable.Bcc(), nameof(MapDataDownloadDialogViewModel.SimplifyGeometry), 35d, 521d, 190d);
        AddCheckBox(root, StringTable.Bcd(), nameof(MapDataDownloadDialogViewModel.MergeWithExistingLayers), 35d, 556d, 220d);
        AddCheckBox(root, StringTable.Bce(), nameof(MapDataDownloadDialogViewModel.RemoveDuplicates), 35d, 586d, 190d);

        AddLabel(root, StringTable.lz(), 31d, 624d, 76d, TextAlignment.Left);
        // Tolerance is edited as text through a 75 px field placed to the right of its label.
        AddTextBox(root, nameof(MapDataDownloadDialogViewModel.Tolerance), 117d, 622d, 75);
    }

    private static void AddScaleGroup(Canvas root)
    {
        // 縮尺 (Group4)
        AddGroupBox(root, StringTable.Bcf(), 390d, 15d, 360d, 120d, 400d, 7d);

        AddCheckBox(root, StringTable.BcG(), nameof(MapDataDownloadDialogViewModel.SatelliteImagery), 410d, 35d, 190d);
        AddLabel(root, StringTable.BcH(), 410d, 65d, 60d, TextAlignment.Left);
        AddComboBox(root, nameof(MapDataDownloadDialogViewModel.SatelliteSourceOptions), nameof(MapDataDownloadDialogViewModel.SatelliteSource), 480d, 62d, 250);
    }

    private static void AddAreaGroup(Canvas root)
    {
        // 領域 (Group5)
        AddGroupBox(root, StringTable.Bci(), 390d, 145d, 360d, 165d, 400d, 137d);

        AddCheckBox(root, StringTable.BcJ(), nameof(MapDataDownloadDialogViewModel.DownloadDem), 410d, 175d, 160d);
        AddCheckBox(root, StringTable.BcK(), nameof(MapDataDownloadDialogViewModel.AddHillshade), 605d, 175d, 140d);

        // This row reuses the label text from the scale group's source row, but it drives
        // DemSource instead.
        AddLabel(root, StringTable.BcH(), 410d, 205d, 60d, TextAlignment.Left);
        AddComboBox(root, nameof(MapDataDownloadDialogViewModel.DemSourceOptions), nameof(MapDataDownloadDialogViewModel.DemSource), 500d, 202d, 230);

        AddLabel(root, StringTable.BcM(), 410d, 240d, 80d, TextAlignment.Left);
        AddComboBox(root, nameof(MapDataDownloadDialogViewModel.DemResolutionOptions), nameof(MapDataDownloadDialogViewModel.DemResolution), 500d, 237d, 100);

        AddLabel(root, StringTable.kB(), 615d, 240d, 45d, TextAlignment.Left);
        // In the DEM resolution row, the layer field sits at x 665 after its label at x 615, and
        // it is only 60 px wide.
        AddTextBox(root, nameof(MapDataDownloadDialogViewModel.DemLayer), 665d, 237d, 60);

        AddCheckBox(root, StringTable.BcO(), nameof(MapDataDownloadDialogViewModel.CreateDemPointGrid), 410d, 265d, 205d);
    }

    private static void AddDatasetGroup(Canvas root)
    {
        // データセット (Group6)
        AddGroupBox(root, StringTable.BcW(), 390d, 305d, 360d, 235d, 400d, 297d);

        AddCheckBox(root, StringTable.BcP(), nameof(MapDataDownloadDialogViewModel.RoadsAndStreets), 410d, 335d, 190d);
        AddCheckBox(root, StringTable.BcQ(), nameof(MapDataDownloadDialogViewModel.Buildings), 410d, 370d, 220d);
        AddCheckBox(root, StringTable.BcR(), nameof(MapDataDownloadDialogViewModel.WaterFeatures), 410d, 400d, 230d);

        AddCheckBox(root, StringTable.BcS(), nameof(MapDataDownloadDialogViewModel.AdministrativeBoundaries), 410d, 430d, 245d);
        AddCheckBox(root, StringTable.BcT(), nameof(MapDataDownloadDialogViewModel.LandUse), 410d, 460d, 220d);
        AddCheckBox(root, StringTable.BcU(), nameof(MapDataDownloadDialogViewModel.Railways), 410d, 490d, 160d);
    }

    private static void AddOutputGroup(Canvas root)
    {
        // 出力先 (Group7)
        AddGroupBox(root, StringTable.BDd(), 390d, 546d, 360d, 167d, 400d, 538d);

        AddCheckBox(root, StringTable.Bcw(), nameof(MapDataDownloadDialogViewModel.AutoCreateLayers), 410d, 576d, 260d);

        AddLabel(root, StringTable.Bcx(), 410d, 615d, 80d, TextAlignment.Left);
        // The binding path here is the string returned by StringTable.BcY() rather than a nameof
        // expression, so it is matched against the DataContext only at runtime. The same applies
        // to the two text boxes below.
        AddTextBox(root, StringTable.BcY(), 500d, 612d, 225);

        AddLabel(root, StringTable.Bcy(), 410d, 650d, 80d, TextAlignment.Left);
        AddTextBox(root, StringTable.BcZ(), 500d, 647d, 225);

        AddLabel(root, StringTable.Bcz(), 410d, 685d, 80d, TextAlignment.Left);
        AddTextBox(root, StringTable.BDA(), 500d, 682d, 225);
    }

    private void AddActionPanel(Canvas root, MapDataDownloadDialogViewModel viewModel)
    {
        // 右側パネル
        AddGroupBox(root, StringTable.dr(), 768d, 26d, 280d, 641d, 778d, 18d);

        Button viewerButton = CreateButton(StringTable.BDE(), 240d, 50d);
        viewerButton.FontWeight = FontWeight.SemiBold;
        // The enablement path comes from a StringTable call, so it resolves only at runtime
        // against the view model.
        viewerButton.Bind(Button.IsEnabledProperty, new global::Avalonia.Data.Binding(StringTable.BDe(), global::Avalonia.Data.BindingMode.Default));
        // Closes with the Continue action through ToDialogResult; this button does no download of its own and
        // is enabled only while the bound flag allows it.
        viewerButton.Click += (_, _) => RequestClose?.Invoke(viewModel.ToDialogResult(MapDataDownloadDialogAction.Continue));
        Place(root, viewerButton, 783d, 57d);

        // AreaMessage is shown read-only in an 80 px high block that wraps text at 240 px.
        TextBlock statusView = CreateBoundTextBlock(nameof(MapDataDownloadDialogViewModel.AreaMessage), 240d, 80d);
        Place(root, statusView, 783d, 120d);

        // Passing true selects the primary style class, BP, instead of IY.
        Button executeButton = CreateButton(StringTable.BDf(), 240d, 50d, true);
        executeButton.FontWeight = FontWeight.SemiBold;
        executeButton.Bind(Button.IsEnabledProperty, new global::Avalonia.Data.Binding(StringTable.BDG(), global::Avalonia.Data.BindingMode.Default));
        executeButton.Click += async (_, _) =>
        {
            // RunDownloadAsync returning true keeps the dialog open, so only a false result closes
            // it with the Download action. The handler is async void, so anything thrown after the await is
            // not seen by a caller.
            if (await viewModel.RunDownloadAsync()) return;
            RequestClose?.Invoke(viewModel.ToDialogResult(MapDataDownloadDialogAction.Download));
        };
        Place(root, executeButton, 783d, 205d);

        // ProgressValue is drawn on a 0 to 100 scale, so a value of 25 fills a quarter of the bar.
        ProgressBar progressBar = new()
        {
            Width = 240d,
            Height = 30d,
            Minimum = 0d,
            Maximum = 100d,
        };
        progressBar.Bind(ProgressBar.ValueProperty, new global::Avalonia.Data.Binding(nameof(MapDataDownloadDialogViewModel.ProgressValue), global::Avalonia.Data.BindingMode.Default));
        // When IsProgressIndeterminate is true, the bar shows the indeterminate animation instead
        // of the ProgressValue fill.
        progressBar.Bind(ProgressBar.IsIndeterminateProperty, new global::Avalonia.Data.Binding(nameof(MapDataDownloadDialogViewModel.IsProgressIndeterminate), global::Avalonia.Data.BindingMode.Default));
        Place(root, progressBar, 783d, 248d);

        // The log block runs from y 292 to 547, which leaves a gap above the close button at y
        // 602.
        TextBlock logView = CreateBoundTextBlock(nameof(MapDataDownloadDialogViewModel.StatusText), 240d, 255d);
        Place(root, logView, 783d, 292d);

        Button closeButton = CreateButton(StringTable.BQ(), 240d, 50d);
        // As with the other action buttons, the enablement path is a StringTable string that
        // resolves only at runtime.
        closeButton.Bind(Button.IsEnabledProperty, new global::Avalonia.Data.Binding(StringTable.BDh(), global::Avalonia.Data.BindingMode.Default));
        // The first click during a download goes to CancelDownload; when that returns true the
        // dialog stays open, and only a false return closes it with the Cancel action.
        closeButton.Click += (_, _) => { if (!viewModel.CancelDownload()) RequestClose?.Invoke(viewModel.ToDialogResult(MapDataDownloadDialogAction.Cancel)); };
        // The close button is placed at x 787, 4 px further right than the other action controls.
        Place(root, closeButton, 787d, 602d);
    }

    /// <summary>
    /// Draws a group frame as two separate canvas children: a styled Border and a title TextBlock.
    /// titleLeft and titleTop are absolute canvas coordinates, not offsets from the box. The title
    /// is added after the Border, so it draws over the frame's edge.
    /// </summary>
    private static void AddGroupBox(
        Canvas canvas,
        string title,
        double left,
        double top,
        double width,
        double height,
        double titleLeft,
        double titleTop)
    {
        // The collection initializer adds the style class to the Border's existing Classes
        // collection rather than replacing it.
        Border border = new()
        {
            Classes = { StringTable.hG() },
            Width = width,
            Height = height,
        };

        Place(canvas, border, left, top);

        TextBlock textBlock = new()
        {
            Text = title,
            Classes = { StringTable.Bk() },
            FontFamily = new Avalonia.Media.FontFamily(StringTable.Be()),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Avalonia.Thickness(5, 0),
        };

        Place(canvas, textBlock, titleLeft, titleTop);
    }

    /// <summary>
    /// All callers in this panel pass TextAlignment.Left. The fixed width of each label sets the
    /// area that alignment works within.
    /// </summary>
    private static void AddLabel(
        Canvas canvas,
        string text,
        double left,
        double top,
        double width,
        global::Avalonia.Media.TextAlignment alignment)
    {
        TextBlock textBlock = new()
        {
            Text = text,
            Width = width,
            Height = 20,
            Classes = { StringTable.rw() },
            FontFamily = new Avalonia.Media.FontFamily(StringTable.Be()),
            FontSize = 12,
            TextAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Place(canvas, textBlock, left, top);
    }

    private static void AddTextBox(Canvas canvas, string textPath, double left, double top, double width)
    {
        TextBox textBox = new()
        {
            Width = width,
            Height = 27,
            MinHeight = 27,
            FontFamily = new Avalonia.Media.FontFamily(StringTable.Be()),
            FontSize = 12,
            Padding = new Avalonia.Thickness(5, 2),
        };
        // TwoWay is explicit, so text typed into the box is written back to the property at
        // textPath.
        textBox.Bind(TextBox.TextProperty, new global::Avalonia.Data.Binding(textPath, BindingMode.TwoWay));

        Place(canvas, textBox, left, top);
    }

    /// <summary>
    /// The item list uses the default binding mode, while the selection is TwoWay. A selection only
    /// shows if the bound value is found among the items from itemsPath.
    /// </summary>
    private static void AddComboBox(Canvas canvas, string itemsPath, string selectedItemPath, double left, double top, double width)
    {
        ComboBox comboBox = new()
        {
            Width = width,
            Height = 28,
            MinHeight = 28,
            FontFamily = new Avalonia.Media.FontFamily(StringTable.Be()),
            FontSize = 12,
            Padding = new Avalonia.Thickness(6, 2),
        };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new global::Avalonia.Data.Binding(itemsPath, BindingMode.Default));
        // The selected-item binding is the one that writes the user's choice back to the view
        // model.
        comboBox.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new global::Avalonia.Data.Binding(selectedItemPath, BindingMode.TwoWay));

        Place(canvas, comboBox, left, top);
    }

    /// <summary>
    /// The label text is the checkbox Content, and the IsChecked state is bound two-way to
    /// isCheckedPath. Zero padding keeps the box and its text inside the fixed width.
    /// </summary>
    private static void AddCheckBox(Canvas canvas, string content, string isCheckedPath, double left, double top, double width)
    {
        CheckBox checkBox = new()
        {
            Content = content,
            Width = width,
            Height = 24,
            MinHeight = 24,
            Classes = { StringTable.Bl() },
            FontFamily = new Avalonia.Media.FontFamily(StringTable.Be()),
            FontSize = 12,
            Padding = new Avalonia.Thickness(0),
        };

        checkBox.Bind(ToggleButton.IsCheckedProperty, new global::Avalonia.Data.Binding(isCheckedPath, BindingMode.TwoWay));
        Place(canvas, checkBox, left, top);
    }

    /// <summary>
    /// Returns the block without placing it, so the caller decides its position.
    /// </summary>
    private static TextBlock CreateBoundTextBlock(string textPath, double width, double height)
    {
        TextBlock textBlock = new()
        {
            Width = width,
            Height = height,
            Classes = { StringTable.rw() },
            FontFamily = new Avalonia.Media.FontFamily(StringTable.Be()),
            FontSize = 12,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
        };

        // The text binding uses the default mode and only shows view-model text.
        textBlock.Bind(TextBlock.TextProperty, new global::Avalonia.Data.Binding(textPath, BindingMode.Default));
        return textBlock;
    }

    /// <summary>
    /// MinWidth and MinHeight equal the requested size, so styles cannot shrink the button below
    /// the given width and height. isPrimary chooses between the two style classes.
    /// </summary>
    private static Button CreateButton(string content, double width, double height, bool isPrimary = false)
    {
        Button button = new()
        {
            Content = content,
            Width = width,
            Height = height,
            MinWidth = width,
            MinHeight = height,
            FontFamily = new Avalonia.Media.FontFamily(StringTable.Be()),
            FontSize = 12,
            Padding = new Avalonia.Thickness(8, 4),
            Classes = { isPrimary ? StringTable.BP() : StringTable.IY() },
        };

        return button;
    }

    /// <summary>
    /// Canvas.Left and Canvas.Top are attached properties that the canvas reads when it arranges
    /// its children. Each control is passed here exactly once, because a control can have only one
    /// parent.
    /// </summary>
    private static void Place(Canvas canvas, Control control, double left, double top)
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        canvas.Children.Add(control);
    }
}
