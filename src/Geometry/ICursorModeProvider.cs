/*
 * Exposes the current CadCursorMode from the global Collections namespace as a read-only property.
 */
namespace Geometry;

public interface ICursorModeProvider
{
    global::Collections.CadCursorMode CursorMode { get; }
}
