using CloudSyncDialogs;

namespace Platform;

/// <summary>
/// Cross-platform permission bridge used by SeltaNo.
///
/// Assigning null restores the stub implementation.
/// </summary>
public static class PermissionService
{
    private static IPlatformPermissions current = new StubPermissions();

    public static IPlatformPermissions Current
    {
        get => current;
        // Null is replaced by a fresh stub so callers never need to check Current for null.
        set => current = value ?? new StubPermissions();
    }
}
