// Stands in for the ACadSharp library: the base of every drawing entity.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

public abstract class Entity : CadObject
{
    /// <summary>Null until the entity joins a document, which then sets layer 0.</summary>
    public Layer? Layer { get; set; }

    public Color Color { get; set; } = Color.ByLayer;

    /// <summary>Null until the entity joins a document, which then sets ByLayer.</summary>
    public LineType? LineType { get; set; }

    public LineWeightType LineWeight { get; set; } = LineWeightType.ByLayer;
    public double LineTypeScale { get; set; } = 1.0;
    public bool IsInvisible { get; set; }

    /// <summary>
    /// For kinds the stand-in reads but does not model in full: their own group code/value pairs
    /// as read, which the writer puts back after the common entity groups.
    /// </summary>
    internal IReadOnlyList<(int Code, string Value)>? SourceGroups { get; set; }

    /// <summary>A detached copy placed by a block insert; null for kinds that cannot be placed.</summary>
    internal virtual Entity? Transformed(in Placement placement) => null;
}

/// <summary>
/// The placement of block geometry by an insert: shifted by the block base point, scaled, rotated
/// and moved to the insertion point.
/// </summary>
internal readonly struct Placement
{
    public Placement(XYZ origin, XYZ basePoint, double sx, double sy, double sz, double rotation)
    {
        Origin = origin;
        Base = basePoint;
        Sx = sx;
        Sy = sy;
        Sz = sz;
        Rotation = rotation;
    }

    public XYZ Origin { get; }
    public XYZ Base { get; }
    public double Sx { get; }
    public double Sy { get; }
    public double Sz { get; }
    public double Rotation { get; }

    public bool Mirrors => Sx * Sy < 0;
    public double Scale => (Math.Abs(Sx) + Math.Abs(Sy)) / 2.0;

    public XYZ Map(XYZ p)
    {
        double x = (p.X - Base.X) * Sx, y = (p.Y - Base.Y) * Sy;
        double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
        return new XYZ(Origin.X + x * c - y * s, Origin.Y + x * s + y * c, Origin.Z + (p.Z - Base.Z) * Sz);
    }

    public XY Map(XY p)
    {
        var mapped = Map(new XYZ(p.X, p.Y, Base.Z));
        return new XY(mapped.X, mapped.Y);
    }

    /// <summary>The direction of the given angle once scaled and rotated.</summary>
    public double MapAngle(double angle)
        => Math.Atan2(Math.Sin(angle) * Sy, Math.Cos(angle) * Sx) + Rotation;

    /// <summary>This placement applied after an inner one (an insert nested in a block).</summary>
    public Placement Compose(XYZ innerOrigin, XYZ innerBase, double sx, double sy, double sz, double rotation)
        => new(Map(innerOrigin), innerBase, sx * Sx, sy * Sy, sz * Sz, MapAngle(rotation));
}
