// Stands in for the ACadSharp library: the line, point, circle, arc and polyline entities.
using ACadSharp.Attributes;
using CSMath;

namespace ACadSharp.Entities;

[DxfName("LINE")]
public class Line : Entity
{
    public Line()
    {
    }

    public Line(XYZ start, XYZ end)
    {
        StartPoint = start;
        EndPoint = end;
    }

    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public double Thickness { get; set; }

    internal override Entity? Transformed(in Placement placement)
    {
        var copy = CloneDetached<Line>();
        copy.StartPoint = placement.Map(StartPoint);
        copy.EndPoint = placement.Map(EndPoint);
        return copy;
    }
}

[DxfName("POINT")]
public class Point : Entity
{
    public Point()
    {
    }

    public Point(XYZ location) => Location = location;

    public XYZ Location { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    internal override Entity? Transformed(in Placement placement)
    {
        var copy = CloneDetached<Point>();
        copy.Location = placement.Map(Location);
        return copy;
    }
}

[DxfName("CIRCLE")]
public class Circle : Entity
{
    public XYZ Center { get; set; }
    public double Radius { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public double Thickness { get; set; }

    internal override Entity? Transformed(in Placement placement)
    {
        var copy = CloneDetached<Circle>();
        copy.Center = placement.Map(Center);
        copy.Radius = Radius * placement.Scale;
        return copy;
    }
}

/// <summary>Angles in radians, counter-clockwise from start to end.</summary>
[DxfName("ARC")]
public class Arc : Circle
{
    public Arc()
    {
    }

    public Arc(XYZ center, double radius, double startAngle, double endAngle)
    {
        Center = center;
        Radius = radius;
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    public double StartAngle { get; set; }
    public double EndAngle { get; set; }

    internal override Entity? Transformed(in Placement placement)
    {
        var copy = (Arc)base.Transformed(placement)!;
        double start = placement.MapAngle(StartAngle), end = placement.MapAngle(EndAngle);
        (copy.StartAngle, copy.EndAngle) = placement.Mirrors ? (end, start) : (start, end);
        return copy;
    }
}

[DxfName("LWPOLYLINE")]
public class LwPolyline : Entity
{
    public List<Vertex> Vertices { get; private set; } = new();
    public bool IsClosed { get; set; }
    public double ConstantWidth { get; set; }
    public double Elevation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    internal override Entity? Transformed(in Placement placement)
    {
        var copy = CloneDetached<LwPolyline>();
        double widthScale = placement.Scale;
        bool mirrors = placement.Mirrors;
        var map = placement;
        copy.Vertices = Vertices.Select(v => new Vertex(map.Map(v.Location))
        {
            Bulge = mirrors ? -v.Bulge : v.Bulge,
            StartWidth = v.StartWidth * widthScale,
            EndWidth = v.EndWidth * widthScale
        }).ToList();
        copy.ConstantWidth = ConstantWidth * widthScale;
        copy.Elevation = placement.Map(new XYZ(0, 0, Elevation)).Z;
        return copy;
    }

    public class Vertex
    {
        public Vertex()
        {
        }

        public Vertex(XY location) => Location = location;

        public XY Location { get; set; }
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
    }
}

/// <summary>A 2D POLYLINE with its VERTEX entities.</summary>
[DxfName("POLYLINE")]
public class Polyline2D : Entity
{
    public List<Vertex2D> Vertices { get; private set; } = new();
    public bool IsClosed { get; set; }
    public double StartWidth { get; set; }
    public double EndWidth { get; set; }
    public double Elevation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    internal override Entity? Transformed(in Placement placement)
    {
        var copy = CloneDetached<Polyline2D>();
        double widthScale = placement.Scale;
        bool mirrors = placement.Mirrors;
        var map = placement;
        copy.Vertices = Vertices.Select(v => new Vertex2D(map.Map(v.Location))
        {
            Bulge = mirrors ? -v.Bulge : v.Bulge,
            StartWidth = v.StartWidth * widthScale,
            EndWidth = v.EndWidth * widthScale
        }).ToList();
        copy.StartWidth = StartWidth * widthScale;
        copy.EndWidth = EndWidth * widthScale;
        return copy;
    }
}

/// <summary>
/// In ACadSharp a vertex is an entity with its own handle, layer and colour, and a 2D polyline
/// keeps its vertices in an owned sequence. This stub's Vertex2D is a plain value holder in a List.
/// </summary>
[DxfName("VERTEX")]
public class Vertex2D
{
    public Vertex2D()
    {
    }

    public Vertex2D(XYZ location) => Location = location;

    public XYZ Location { get; set; }
    public double Bulge { get; set; }
    public double StartWidth { get; set; }
    public double EndWidth { get; set; }
}
