/*
 * Contract for reversible drawing edits; weight defaults to one unless overridden.
 */
using CadImport;

namespace Collections;

public interface IUndoAction {
    string Name { get; }
    void Capture(CadDrawing editor);
    void Undo(CadDrawing editor);
    void Redo(CadDrawing editor);
    int ApproximateUndoWeight => 1;
}
