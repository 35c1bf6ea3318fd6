/*
 * Opens MainView's dialogs and builds the converters and data templates its resources use. Each
 * dialog method checks IsMobileEnvironment: on mobile the content is hosted inside the view
 * through ShowControlDialog or ShowControlMessageDialog, which get add and remove delegates for
 * the view model's RequestClose event so the view model can close it; elsewhere a window owned by
 * DialogOwner is opened. A held toolbar press becomes a drag only after a cancellable 320 ms
 * delay. MainViewResourceFactories returns a new converter, or a DataTemplate whose Content is a
 * Func that builds controls in code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Threading;
using CloudSync2;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{

    /// <summary>
    /// The result comes from the hosted dialog on mobile and from the window's ShowDialog on
    /// desktop; either way the caller awaits until the dialog closes.
    /// </summary>
    private async Task<ViewTin3dDialogResult?> ShowViewTin3dDialogAsync(ViewTin3dDialogViewModel vm)
    {
        return IsMobileEnvironment()
            ? await ShowControlDialog<ViewTin3dDialogResult?>(
                "TIN 바라보기",
                new ViewTin3dDialogContent(vm),
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler,
                new Size(460, 220),
                true,
                true,
                false,
                false)
            : await new ViewTin3dDialog(vm).ShowDialog<ViewTin3dDialogResult?>(DialogOwner);
    }

    /// <summary>
    /// The scene has no close event, so on mobile the subscribe and unsubscribe delegates do
    /// nothing and no view model event can end the hosted viewer.
    /// </summary>
    private async Task ShowViewTin3dSceneAsync(ViewTin3dScene scene)
    {
        if (IsMobileEnvironment())
        {
            var content = new ViewTin3dViewerContent(scene);
            await ShowControlDialog<object?>(
                string.IsNullOrWhiteSpace(scene.SurfaceLabel) ? "TIN 3D" : "TIN 3D - " + scene.SurfaceLabel,
                content,
                static _ => { },
                static _ => { },
                new Size(980, 680),
                true,
                true,
                false,
                false);
            return;
        }

        // Show is not modal, so on desktop this method completes while the viewer window stays
        // open.
        new ViewTin3dViewerWindow(scene).Show(DialogOwner);
    }

    private async Task ShowVolumeManagerDialog(VolumeManagerDialogViewModel vm)
    {
        if (IsMobileEnvironment())
        {
            // Export paths on mobile come from PickReportSavePathAsync with the suggested file
            // name; only this branch sets the callback here.
            vm.RequestExportPathAsync = request => PickReportSavePathAsync(request.SuggestedFileName);
            await ShowControlMessageDialog(
                "성토 및 토량 관리",
                BuildPropertyPanel("성토 및 토량 관리", vm),
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler,
                null,
                false,
                false);
            return;
        }

        await new VolumeManagerDialog(vm).ShowDialog(DialogOwner);
    }

    private async Task ShowXDataListDialog(XDataListViewModel vm)
    {
        // Assigned before either host is built, so entity picking works in both the hosted and the
        // windowed dialog.
        vm.PickObjectAsync = ReadEntityAsync;
        var content = new XDataListDialogContent { DataContext = vm };
        if (IsMobileEnvironment())
        {
            // The host task is started but not awaited yet, so the pick below can be queued while
            // the dialog is open.
            var hostTask = ShowControlMessageDialog(
                vm.Title,
                content,
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler,
                new Size(800, 560),
                true,
                true);
            if (vm.ShouldPickObjectOnOpen)
                Dispatcher.UIThread.Post(() => _ = vm.PickAndShowAsync(), DispatcherPriority.Background);

            await hostTask;
            // Sends focus back to the command box once the hosted dialog has closed.
            ScheduleCommandBoxFocus();
            return;
        }

        var window = new Window
        {
            Title = vm.Title,
            Width = 800,
            Height = 600,
            MinWidth = 420,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
        // Lets the view model close the window; the handler is removed in finally so the window is
        // not kept subscribed after it closes.
        vm.RequestClose += window.Close;
        try
        {
            await window.ShowDialog(DialogOwner);
        }
        finally
        {
            vm.RequestClose -= window.Close;
            // Runs even if ShowDialog throws, so command box focus is restored in every exit path.
            ScheduleCommandBoxFocus();
        }
    }

    /// <summary>
    /// A held toolbar group turns into a drag: the view captures the pointer and the view model
    /// starts moving the group from the geometry captured at the press.
    /// </summary>
    private void AnimateToolbarGroup(ToolbarGroupViewModel group, Point pointerView, Point pointerOnButton, double buttonWidth, double buttonHeight)
    {
        // Clearing isTapPending means the release that follows is no longer handled as a pending
        // tap.
        isCursorCaptured = true;
        isTapPending = false;
        activeToolbarGroup = group;
        ViewModel?.BeginToolbarDrag(
            group.Id,
            pointerView.X,
            pointerView.Y,
            pointerOnButton.X,
            pointerOnButton.Y,
            buttonWidth,
            buttonHeight);
    }

    /// <summary>
    /// A hold-to-drag timer: if the token is cancelled within 320 ms, Task.Delay throws
    /// TaskCanceledException, which is swallowed, and no drag starts.
    /// </summary>
    private async Task RunToolbarGroupDragAsync(ToolbarGroupViewModel group, Point startPoint, Point endPoint, double deltaX, double deltaY, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(320, cancellationToken);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Cancellation can arrive after the delay ends but before this runs on the UI
                // thread, so it is checked again.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // Arguments pass in order: startPoint as pointerView, endPoint as pointerOnButton,
                // and deltaX and deltaY as the button width and height.
                AnimateToolbarGroup(group, startPoint, endPoint, deltaX, deltaY);
            });
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// No picker is opened here: the preferred path is returned unchanged once it is checked.
    /// projectTitle and projectCode appear only in the log.
    /// </summary>
    private async Task<CreateProjectFolderSelection?> PickCreateProjectFolderWithBookmarkAsync(string projectTitle, string projectCode, string folderPath, string folderLabel)
    {
        // The label itself is never logged, only whether it is set.
        AppLogger.WriteLog($"PickProjectParentFolder req projectTitle='{projectTitle}', projectCode='{projectCode}', preferredParent='{folderPath}', folderLabel={(string.IsNullOrWhiteSpace(folderLabel) ? "none" : "set")}");

        // An empty or whitespace path shows a message and returns null, before any folder check.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            await ShowMessageAsync("폴더 선택", "시작 폴더를 찾을 수 없습니다. 폴더 선택 화면을 열 수 없습니다.");
            return null;
        }

        // A folder that fails the writability check is logged with its reason, shown to the user,
        // and gives null.
        if (!ValidateWritableFolder(folderPath, out var error))
        {
            AppLogger.WriteLog($"PickProjectParentFolder done cancel invalidRemoteBase='{folderPath}', reason={error}");
            await ShowMessageAsync("폴더 선택", error);
            return null;
        }

        return new CreateProjectFolderSelection(folderPath, folderLabel);
    }

    private partial class MainViewResourceFactories
    {
        /// <summary>
        /// Each factory here ignores serviceProvider and returns a new instance on every call.
        /// </summary>
        public static object CreateCadColorBrush(IServiceProvider serviceProvider)
        {
            return new CadColorBrushConverter();
        }

        public static object CreateResourceKeyConverter(IServiceProvider serviceProvider)
        {
            return new ResourceKeyConverter();
        }

        public static object CreateDoubleProductConverter(IServiceProvider serviceProvider)
        {
            return new DoubleProductConverter();
        }

        public static object CreateEnumEqualsConverter(IServiceProvider serviceProvider)
        {
            return new EnumEqualsConverter();
        }

        /// <summary>
        /// The Func ignores its own argument and captures the factory's serviceProvider; it builds
        /// a fresh control tree whenever the template is applied.
        /// </summary>
        public static object CreateContentTemplate(IServiceProvider serviceProvider)
        {
            return new DataTemplate
            {
                Content = new Func<IServiceProvider?, object?>(_ => BuildContentTemplateContent(serviceProvider))
            };
        }

        /// <summary>
        /// DataType limits this template to CadOptionItem items.
        /// </summary>
        public static object CreateCadOptionItemTemplate(IServiceProvider serviceProvider)
        {
            return new DataTemplate
            {
                DataType = typeof(CadOptionItem),
                Content = new Func<IServiceProvider?, object?>(_ => BuildCadOptionItemContent(serviceProvider))
            };
        }

        public static object CreateCadOptionItemDetailTemplate(IServiceProvider serviceProvider)
        {
            return new DataTemplate
            {
                DataType = typeof(CadOptionItem),
                Content = new Func<IServiceProvider?, object?>(_ => BuildCadOptionItemDetailContent(serviceProvider))
            };
        }

        public static object CreateLayerRowTemplate(IServiceProvider serviceProvider)
        {
            return new DataTemplate
            {
                DataType = typeof(LayerRow),
                Content = new Func<IServiceProvider?, object?>(_ => BuildLayerRowContent(serviceProvider))
            };
        }

        public static object CreateLayerRowDetailTemplate(IServiceProvider serviceProvider)
        {
            return new DataTemplate
            {
                DataType = typeof(LayerRow),
                Content = new Func<IServiceProvider?, object?>(_ => BuildLayerRowDetailContent(serviceProvider))
            };
        }

        public static object CreateCadOptionItemCompactTemplate(IServiceProvider serviceProvider)
        {
            return new DataTemplate
            {
                DataType = typeof(CadOptionItem),
                Content = new Func<IServiceProvider?, object?>(_ => BuildCadOptionItemCompactContent(serviceProvider))
            };
        }
    }

    private partial class MainViewResourceFactories
    {
        /// <summary>
        /// Looks a resource up by the key the bound value names; an unknown key gives no value.
        /// </summary>
        private sealed class ResourceKeyConverter : Avalonia.Data.Converters.IValueConverter
        {
            public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            {
                // Looks up the key in the application's resources for the current theme variant,
                // so theme-specific values resolve to the active theme.
                if (value is string key && Application.Current is { } application
                    && application.TryFindResource(key, application.ActualThemeVariant, out var resource))
                {
                    return resource;
                }

                // A non-string value, no application, or an unknown key gives UnsetValue, which
                // leaves the binding to its fallback.
                return AvaloniaProperty.UnsetValue;
            }

            /// <summary>
            /// Converting back is not supported: it returns UnsetValue, so the converter only works
            /// one way.
            /// </summary>
            public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
                => AvaloniaProperty.UnsetValue;
        }

        private static Control BuildContentTemplateContent(IServiceProvider serviceProvider)
            => new ContentControl { [!ContentControl.ContentProperty] = new Avalonia.Data.Binding(".") };

        private static Control BuildCadOptionItemContent(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
            // A 12 by 12 swatch whose background CadColorBrushConverter derives from ColorName.
            panel.Children.Add(new Border
            {
                Width = 12,
                Height = 12,
                [!Border.BackgroundProperty] = new Avalonia.Data.Binding(nameof(CadOptionItem.ColorName)) { Converter = new CadColorBrushConverter() }
            });
            panel.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(CadOptionItem.Name)) });
            return panel;
        }

        private static Control BuildCadOptionItemDetailContent(IServiceProvider serviceProvider)
        {
            // The cast holds because BuildCadOptionItemContent returns a StackPanel; the detail
            // form adds PreviewText after the swatch and name.
            var panel = (StackPanel)BuildCadOptionItemContent(serviceProvider);
            panel.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(CadOptionItem.PreviewText)) });
            return panel;
        }

        private static Control BuildCadOptionItemCompactContent(IServiceProvider serviceProvider)
            => new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(CadOptionItem.Name)) };

        private static Control BuildLayerRowContent(IServiceProvider serviceProvider)
            => new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(LayerRow.EditableName)) };

        private static Control BuildLayerRowDetailContent(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
            // Name first, then status, spaced 6 apart in one row.
            panel.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(LayerRow.EditableName)) });
            panel.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(LayerRow.Status)) });
            return panel;
        }
    }
}
