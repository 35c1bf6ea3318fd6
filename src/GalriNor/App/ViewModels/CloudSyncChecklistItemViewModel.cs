/*
 * Copies a checklist item's name and existence flag into a read-only object for binding.
 */
using CloudSync2;

namespace GalriNor.App.ViewModels;

public sealed class CloudSyncChecklistItemViewModel
{
    public CloudSyncChecklistItemViewModel(ChecklistItem item)
    {
        Name = item.Name;
        Exists = item.Exists;
    }

    public string Name { get; }

    public bool Exists { get; }
}
