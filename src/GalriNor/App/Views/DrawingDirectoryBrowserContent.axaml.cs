/*
 * Control that binds to whatever DrawingDirectoryBrowserViewModel is set as its DataContext and
 * answers that view model's requests. Close requests go to this control's own RequestClose
 * subscribers. New folder names, folder browsing and delete confirmation go to delegates the host
 * sets, with defaults when none is set: a null name, or a CustomPickerPanelHost picker or
 * confirmation anchored to this control.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Platform;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class DrawingDirectoryBrowserContent : UserControl
{
    private DrawingDirectoryBrowserViewModel? _viewModel;
    /// <summary>
    /// Backing store for the custom RequestClose accessors, kept as a field so
    /// OnViewModelRequestClose can invoke it.
    /// </summary>
    private Action<DrawingDirectoryBrowserResult>? _requestCloseHandlers;
    private Func<string?, Task<string?>>? _requestNewFolderNameAsync;
    private Func<string?, Task<OpenScalcFolderSelection?>>? _browseFolderAsync;
    private Func<FolderInfo, Task<bool>>? _confirmDeleteFolderAsync;

    public DrawingDirectoryBrowserContent()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    public event Action<DrawingDirectoryBrowserResult>? RequestClose
    {
        add => _requestCloseHandlers += value;
        remove => _requestCloseHandlers -= value;
    }

    public Func<string?, Task<string?>>? RequestNewFolderNameAsync
    {
        get => _requestNewFolderNameAsync;
        set => _requestNewFolderNameAsync = value;
    }

    public Func<string?, Task<OpenScalcFolderSelection?>>? BrowseFolderAsync
    {
        get => _browseFolderAsync;
        set => _browseFolderAsync = value;
    }

    public Func<FolderInfo, Task<bool>>? ConfirmDeleteFolderAsync
    {
        get => _confirmDeleteFolderAsync;
        set => _confirmDeleteFolderAsync = value;
    }

    private DrawingDirectoryBrowserViewModel? ViewModel => DataContext as DrawingDirectoryBrowserViewModel;

    private void AttachViewModel(DrawingDirectoryBrowserViewModel? viewModel)
    {
        // Skips when the same view model is set again, which would otherwise subscribe every
        // handler a second time.
        if (ReferenceEquals(_viewModel, viewModel))
            return;

        // Detaches from the previous view model first, so a replaced view model no longer drives
        // this control. A null or non-matching DataContext leaves the control detached from all
        // view models.
        if (_viewModel != null)
        {
            _viewModel.RequestClose -= OnViewModelRequestClose;
            _viewModel.NewFolderNameRequested -= HandleRequestNewFolderNameAsync;
            _viewModel.BrowseFolderRequested -= HandleBrowseFolderAsync;
            _viewModel.DeleteFolderConfirmationRequested -= HandleDeleteFolderConfirmationAsync;
        }

        _viewModel = viewModel;

        if (_viewModel != null)
        {
            _viewModel.RequestClose += OnViewModelRequestClose;
            _viewModel.NewFolderNameRequested += HandleRequestNewFolderNameAsync;
            _viewModel.BrowseFolderRequested += HandleBrowseFolderAsync;
            _viewModel.DeleteFolderConfirmationRequested += HandleDeleteFolderConfirmationAsync;
        }
    }

    private Task<string?> HandleRequestNewFolderNameAsync(string? defaultName)
    {
        // With no host delegate the request completes at once with a null name.
        return RequestNewFolderNameAsync?.Invoke(defaultName) ?? Task.FromResult<string?>(null);
    }

    private Task<OpenScalcFolderSelection?> HandleBrowseFolderAsync(string? currentPath)
    {
        // Without a host delegate, opens a folder picker titled "Select Folder" that starts at
        // currentPath.
        return BrowseFolderAsync?.Invoke(currentPath) ?? CustomPickerPanelHost.PickOpenScalcFolderAsync(this, "Select Folder", currentPath);
    }

    private Task<bool> HandleDeleteFolderConfirmationAsync(FolderInfo node)
    {
        // Without a host delegate, asks the user through the built-in confirmation for this folder
        // node.
        return ConfirmDeleteFolderAsync?.Invoke(node) ?? CustomPickerPanelHost.ConfirmDeleteFolderAsync(this, node);
    }

    private void OnViewModelRequestClose(DrawingDirectoryBrowserResult? result)
    {
        _requestCloseHandlers?.Invoke(result);
    }

    /// <summary>
    /// A tap on the backdrop activates the view model's selected item; does nothing when no view
    /// model is set.
    /// </summary>
    private void OnBackdropTapped(object? sender, TappedEventArgs e)
    {
        ViewModel?.ActivateSelectedItem();
    }

    /// <summary>
    /// Runs on every DataContext change, including a change to null.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        AttachViewModel(DataContext as DrawingDirectoryBrowserViewModel);
    }
}
