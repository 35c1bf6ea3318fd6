using System.Threading.Tasks;
using Platform;

namespace CloudSyncDialogs;

/// <summary>
/// Permission bridge used when no platform-specific implementation is active.
///
/// Reports every permission as granted.
/// </summary>
public sealed class StubPermissions : IPlatformPermissions
{
    /// <summary>
    /// IsSupported is false, yet the checks below report that permissions are granted, so code can
    /// go ahead without prompting.
    /// </summary>
    public bool IsSupported => false;

    public bool HasPermission(PermissionPurpose plugin)
    {
        return true;
    }

    /// <summary>
    /// This returns false while HasPermission returns true for the same input.
    /// </summary>
    public bool HasPermissionAsync(PermissionPurpose plugin)
    {
        return false;
    }

    public bool RequiredPermissionsGranted => true;

    public Task<bool> RequestPermissionAsync(PermissionPurpose plugin)
    {
        return Task.FromResult(true);
    }
}
