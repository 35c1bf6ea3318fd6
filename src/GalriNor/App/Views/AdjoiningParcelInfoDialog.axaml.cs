using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class AdjoiningParcelInfoDialog : Window
{
    private bool isClosed;

    public AdjoiningParcelInfoDialog()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public AdjoiningParcelInfoDialog(AdjoiningParcelInfoDialogViewModel i)
        : this()
    {
        base.DataContext = i;
        i.RequestClose += OnRequestClose;
        i.RequestPolygonSelection += OnRequestPolygonSelectionAsync;
        i.RequestSegmentLabeler += OnRequestSegmentLabelerAsync;
        base.Closed += delegate
        {
            isClosed = true;
            i.RequestClose -= OnRequestClose;
            i.RequestPolygonSelection -= OnRequestPolygonSelectionAsync;
            i.RequestSegmentLabeler -= OnRequestSegmentLabelerAsync;
        };
    }

    private void OnRequestClose(AdjoiningParcelInfoDialogResult i)
    {
        Close(i);
    }

    private async Task OnRequestPolygonSelectionAsync()
    {
        AdjoiningParcelInfoSelectionResult selectionResult = AdjoiningParcelInfoSelectionResult.Cancel();
        if (base.IsVisible)
        {
            Hide();
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            base.Owner?.Activate();
        }, Avalonia.Threading.DispatcherPriority.Background);
        Exception ex = null;
        try
        {
            if (base.DataContext is AdjoiningParcelInfoDialogViewModel viewModel)
            {
                selectionResult = await viewModel.SelectPolygonAsync();
            }
        }
        catch (Exception ex2)
        {
            ex = ex2;
        }
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(delegate
        {
            if (!isClosed)
            {
                Show();
                Activate();
            }
        });
        if (ex != null)
        {
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
        if (base.DataContext is AdjoiningParcelInfoDialogViewModel adjoiningParcelInfoDialogViewModel)
        {
            adjoiningParcelInfoDialogViewModel.ApplySelectionResult(selectionResult);
        }
    }

    private async Task OnRequestSegmentLabelerAsync()
    {
        if (base.IsVisible)
        {
            Hide();
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(delegate
        {
            base.Owner?.Activate();
        }, Avalonia.Threading.DispatcherPriority.Background);
        Exception ex = null;
        try
        {
            if (base.DataContext is AdjoiningParcelInfoDialogViewModel viewModel)
            {
                await viewModel.RunSegmentLabeler();
            }
        }
        catch (Exception ex2)
        {
            ex = ex2;
        }
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(delegate
        {
            if (!isClosed)
            {
                Show();
                Activate();
            }
        });
        if (ex != null)
        {
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }
}
