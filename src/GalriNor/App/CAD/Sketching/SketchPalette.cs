/*
 * Five stroke kinds and thirteen tools; names in both, like Brush, carry different numbers.
 */
namespace GalriNor.App.CAD.Sketching;

public enum SketchStrokeKind
{
    Pen,
    Brush,
    Marker,
    Calligraphy,
    Freehand
}

public enum SketchTool
{
    Pen,
    Handwriting,
    Highlighter,
    Eraser,
    Arrow,
    Ellipse,
    Rectangle,
    Text,
    Brush,
    Marker,
    Calligraphy,
    Line,
    Fill
}
