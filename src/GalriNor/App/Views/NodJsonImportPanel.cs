/*
 * Shows a fixed-size import dialog whose controls sit at absolute positions on canvases, coloured
 * from dynamic theme resources. The path box and the checkbox are two-way bound to the view model,
 * and the browse button writes a picked file into the same path property. Import checks the path
 * and then raises RequestClose with the path and the checkbox state, while cancel raises it with
 * null. The panel never closes itself; whoever handles RequestClose owns the dialog's lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using System.IO;

namespace GalriNor.App.Views;

public sealed class NodJsonImportPanel : UserControl
{
    public NodJsonImportPanel(NodJsonImportDialogViewModel viewModel)
    {
        DataContext = viewModel;
        Width = 584;
        Height = 244;
        Content = CreateContent(viewModel);
    }

    /// <summary>
    /// A null argument means the user cancelled. A non-null result is raised only after the path
    /// has passed both checks in ConfirmAsync.
    /// </summary>
    public event Action<NodJsonImportDialogResult>? RequestClose;

    /// <summary>
    /// Reads the view model from DataContext rather than taking it as a parameter, so nothing
    /// happens if DataContext has been replaced with another type. A blank result, such as a
    /// cancelled picker, leaves the current path untouched.
    /// </summary>
    private async Task PickFileAsync()
    {
        if (DataContext is not NodJsonImportDialogViewModel viewModel)
        {
            return;
        }

        string? path = await viewModel.PickJsonFileAsync();
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.JsonFilePath = path;
        }
    }

    /// <summary>
    /// The path is trimmed before both checks and the trimmed form is returned, so " a.json " is
    /// checked and passed on as "a.json". On either failure a message is shown and the dialog stays
    /// open.
    /// </summary>
    private async Task ConfirmAsync(NodJsonImportDialogViewModel viewModel)
    {
        string path = viewModel.JsonFilePath.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            await viewModel.ShowMessageAsync("NODファイルのインポート", "NODファイルのパスを入力してください。");
            return;
        }

        // File.Exists also returns false for an invalid path or one the process may not access, so
        // those cases get the same not-found message.
        if (!File.Exists(path))
        {
            await viewModel.ShowMessageAsync("NODファイルのインポート", "指定した NODファイルが見つかりません。");
            return;
        }

        RequestClose?.Invoke(new NodJsonImportDialogResult(path, viewModel.ApplyLayerMapping));
    }

    private Control CreateContent(NodJsonImportDialogViewModel viewModel)
    {
        // The layout is the 64-pixel header stacked on the 180-pixel body, which together fill the
        // 244-pixel height set in the constructor.
        var panel = new Canvas { Width = 584, Height = 244 };
        Bind(panel, Panel.BackgroundProperty, "AppWindowBrush");

        var header = new Border { Width = 584, Height = 64 };
        Bind(header, Border.BackgroundProperty, "AppSidebarDeepBrush");
        var headerCanvas = new Canvas { Width = 584, Height = 64 };
        header.Child = headerCanvas;

        var title = new TextBlock { Text = "NODファイルのインポート", Width = 260, Height = 28, FontSize = 18, FontWeight = FontWeight.Bold };
        Bind(title, TextBlock.ForegroundProperty, "AppTextPrimaryBrush");
        Place(headerCanvas, title, 16, 10);

        var subtitle = new TextBlock { Text = "nod_json_converter で作成した NODファイル(.json)を読み込みます", Width = 360, Height = 19, FontSize = 12 };
        Bind(subtitle, TextBlock.ForegroundProperty, "AppTextSecondaryBrush");
        Place(headerCanvas, subtitle, 18, 34);
        Place(panel, header, 0, 0);

        var body = new Border { Width = 584, Height = 180 };
        Bind(body, Border.BackgroundProperty, "AppHeaderPanelBrush");
        var bodyCanvas = new Canvas { Width = 584, Height = 180 };
        body.Child = bodyCanvas;
        Place(panel, body, 0, 64);

        var label = new TextBlock { Text = "NODファイル", Width = 77, Height = 20, FontSize = 13, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        Bind(label, TextBlock.ForegroundProperty, "AppTextSecondaryBrush");
        Place(bodyCanvas, label, 19, 28);

        var pathBox = new TextBox { Width = 346, Height = 27, MinHeight = 27, FontSize = 13, Padding = new Thickness(5, 2) };
        // The binding is two-way, so both typed text and a path written by PickFileAsync end up in
        // JsonFilePath, which ConfirmAsync reads.
        pathBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(nameof(NodJsonImportDialogViewModel.JsonFilePath)) { Mode = Avalonia.Data.BindingMode.TwoWay });
        Place(bodyCanvas, pathBox, 111, 24);

        Button browse = AndroidPanelFactory.CreateButton("...", false);
        browse.Width = 93;
        browse.Height = 32;
        browse.MinWidth = 93;
        browse.MinHeight = 32;
        browse.FontSize = 13;
        browse.Click += async (_, _) => await PickFileAsync();
        Place(bodyCanvas, browse, 472, 22);

        CheckBox apply = new CheckBox { Content = "線画のレイヤー名をNODに適応", Width = 330, Height = 24, FontSize = 13 };
        apply.Classes.Add("CandidateCheckBox");
        Bind(apply, TemplatedControl.ForegroundProperty, "AppTextSecondaryBrush");
        apply.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(nameof(NodJsonImportDialogViewModel.ApplyLayerMapping)) { Mode = Avalonia.Data.BindingMode.TwoWay });
        Place(bodyCanvas, apply, 19, 50);

        Button importButton = AndroidPanelFactory.CreateButton("インポート", true);
        importButton.Width = 120;
        importButton.Height = 40;
        importButton.MinWidth = 120;
        importButton.MinHeight = 40;
        importButton.Click += async (_, _) => await ConfirmAsync(viewModel);
        Place(bodyCanvas, importButton, 322, 99);

        Button cancelButton = AndroidPanelFactory.CreateButton("デフォルト復元（フォルダ保持）", false);
        cancelButton.Width = 120;
        cancelButton.Height = 40;
        cancelButton.MinWidth = 120;
        cancelButton.MinHeight = 40;
        // Cancelling skips all validation and passes null to the listener.
        cancelButton.Click += (_, _) => RequestClose?.Invoke(null);
        Place(bodyCanvas, cancelButton, 448, 99);

        return panel;
    }

    /// <summary>
    /// Assigning through the indexer with !property binds the property to the resource key instead
    /// of copying its current value, so theme changes repaint the control. The overloads differ
    /// only in the control type they accept.
    /// </summary>
    private static void Bind(Panel panel, AvaloniaProperty property, string resourceKey) =>
        panel[!property] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(resourceKey);

    private static void Bind(Border border, AvaloniaProperty property, string resourceKey) =>
        border[!property] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(resourceKey);

    private static void Bind(TextBlock textBlock, AvaloniaProperty property, string resourceKey) =>
        textBlock[!property] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(resourceKey);

    private static void Bind(CheckBox control, AvaloniaProperty property, string resourceKey) =>
        control[!property] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(resourceKey);

    /// <summary>
    /// The attached Left and Top values are measured from the given canvas's own origin, so
    /// controls in the body canvas are offset by the body's 64-pixel top.
    /// </summary>
    private static void Place(Canvas canvas, Control control, double left, double top)
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        canvas.Children.Add(control);
    }
}
