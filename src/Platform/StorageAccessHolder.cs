/*
 * Holds a replaceable process-wide storage-permission object; assigning null falls back to a new
 * PermissiveStorageAccess.
 */
using CloudSyncDialogs;

namespace Platform;

public static class StorageAccessHolder
{
    private static IStoragePermissions _current = new PermissiveStorageAccess();

    public static IStoragePermissions Current
    {
        get => _current;
        set => _current = value ?? new PermissiveStorageAccess();
    }
}
