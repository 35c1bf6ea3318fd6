using System.Diagnostics;
using Core;

namespace Checks;

/// <summary>
/// The integrity guard's debugger check: it reports true when a managed debugger is attached to
/// the process.
/// </summary>
public sealed class DebuggerProbe : ILicenseCheck
{
    public string Name => nameof(DebuggerProbe);

    public bool IsValid() => Debugger.IsAttached;
}
