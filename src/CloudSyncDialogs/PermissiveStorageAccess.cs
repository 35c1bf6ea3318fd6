/*
 * Grants storage access unconditionally; every request completes at once with true.
 */
using Platform;

namespace CloudSyncDialogs;

public sealed class PermissiveStorageAccess : IStoragePermissions
{
    public bool HasPublicStorageAccess => true;

    public Task<bool> RequestStorageAccessAsync()
    {
        return Task.FromResult(true);
    }
}
