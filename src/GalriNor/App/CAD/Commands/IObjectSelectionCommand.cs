using System.Collections.Generic;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
namespace GalriNor.App.CAD.Commands;

public interface IObjectSelectionCommand
{
    bool IsSelectingObjects { get; }
    void SelectAt(ScPoint point);
    void SelectWindow(ScPoint a, ScPoint b, bool windowSelection);
    void OnSelectionResult(IReadOnlyList<ScEntity> entities, CadSelectionResultKind kind, bool additive)
    {
    }

    /// <summary>
    /// By default a pick is passed on as a picked result; implementers wanting other handling
    /// override this method.
    /// </summary>
    void OnSelectionPicked(IReadOnlyList<ScEntity> entities, ScPoint clickPoint, bool additive)
    {
        OnSelectionResult(entities, CadSelectionResultKind.Picked, additive);
    }
}
