using ACadSharp.Entities;
using CSMath;
using GalriNor.App.CAD.Entities;

namespace CadImport;

public sealed partial class CadEntityImporter
{
    /// <summary>
    /// Layer names whose blocks count as title-block content when exporting.
    /// </summary>
    private static class DxfLayerNames
    {
        public const string Text = "TEXT";
        public const string Tb = "TB";
        public const string Title = "TITLE";
    }

    /// <summary>
    /// Maps the 2D vertices of a lightweight polyline, which lie in its object coordinate system
    /// at the polyline's elevation, to world points.
    /// </summary>
    private sealed class LwVertexPointConverter
    {
        public LwPolyline Polyline { get; init; } = null!;

        public ScPoint ConvertVertex(LwPolyline.Vertex vertex)
            => ObjectToWorldPoint(new XYZ(vertex.Location.X, vertex.Location.Y, Polyline.Elevation), Polyline.Normal);
    }

    /// <summary>
    /// Maps the vertices of a 2D polyline, which lie in its object coordinate system at the
    /// polyline's elevation, to world points.
    /// </summary>
    private sealed class Vertex2DPointConverter
    {
        public Polyline2D Polyline { get; init; } = null!;

        public ScPoint ConvertVertex2D(Vertex2D vertex)
            => ObjectToWorldPoint(new XYZ(vertex.Location.X, vertex.Location.Y, Polyline.Elevation), Polyline.Normal);
    }
}
