/*
 * Holds the dialog's file path, a layer-mapping flag that starts on, and two replaceable async
 * callbacks for picking a file and showing a message. Only the path and the flag raise change
 * notifications.
 */
using System;
using System.Threading.Tasks;
using Localization;

namespace GalriNor.App.ViewModels;

public sealed class NodJsonImportDialogViewModel : ViewModelBase
{
    private string jsonFilePath;
    private bool applyLayerMapping = true;
    /// <summary>
    /// The default callbacks have no effect: the picker yields null and the message task completes
    /// at once, so calls made before real callbacks are assigned do nothing.
    /// </summary>
    private Func<Task<string?>> pickJsonFileAsync = static () => Task.FromResult<string?>(null);
    private Func<string, string, Task> showMessageAsync = static (_, _) => Task.CompletedTask;

    public NodJsonImportDialogViewModel(string jsonFilePath)
    {
        this.jsonFilePath = jsonFilePath;
    }

    public Func<Task<string?>> PickJsonFileAsync
    {
        get => pickJsonFileAsync;
        set => pickJsonFileAsync = value;
    }

    public Func<string, string, Task> ShowMessageAsync
    {
        get => showMessageAsync;
        set => showMessageAsync = value;
    }

    public string JsonFilePath
    {
        get => jsonFilePath;
        set => SetProperty(ref jsonFilePath, value ?? string.Empty);
    }

    public bool ApplyLayerMapping
    {
        get => applyLayerMapping;
        set => SetProperty(ref applyLayerMapping, value);
    }
}
