/*
 * Bundles a dialog action with title block, plot scale and paper size strings.
 */
using System;

namespace GalriNor.App.ViewModels
{
    public sealed record SimpleSketchDialogResult(
        SimpleSketchDialogAction Action,
        string TitleBlockFileName,
        string PlotScale,
        string PaperSize);
}
