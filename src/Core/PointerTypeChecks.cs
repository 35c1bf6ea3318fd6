/*
 * Classifies pointers by type; touch checks delegate to TouchGestureRecognizer, the pen check
 * compares PointerType directly.
 */
using Avalonia.Input;

namespace Core;

public static class PointerTypeChecks
{
    public static bool IsTouchOrPen(IPointer pointer) => TouchGestureRecognizer.IsTouchOrPen(pointer);

    public static bool IsTouch(IPointer pointer) => TouchGestureRecognizer.IsTouch(pointer);

    public static bool IsPen(IPointer pointer) => pointer.Type == PointerType.Pen;
}
