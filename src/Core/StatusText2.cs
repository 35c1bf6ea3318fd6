/*
 * Supplies the table text that GetKind passes as the manifest's public key.
 */
using Localization;

namespace Core;

internal static class StatusText2
{
    internal static string GetText()
    {
        return StringTable.cRJ();
    }
}
