/*
 * Fixed switches that IntegrityGuard reads. Because AntiDebugFailsClosed is false, a debugger
 * detection is only logged, and GetKind requires a signed manifest.
 */
using Localization;

namespace Core;

public static class GuardPolicy
{
    public static bool IntegrityEnforced => !IsOverridden(StringTable.cRh());

    public static bool AntiDebugFailsClosed => false;

    public static bool AntiDebugDetectionEnabled => !IsOverridden(StringTable.cRI());

    public static bool IntegrityManifestSignatureRequired => true;

    private static bool IsOverridden(string name)
    {
        return false;
    }
}
