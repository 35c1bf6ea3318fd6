// Stands in for the ACadSharp library: block inserts, tables and hatches, which explode into plain entities.
using ACadSharp.Attributes;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

[DxfName("INSERT")]
public class Insert : Entity
{
    public Insert() => Attributes = new CadObjectCollection<AttributeEntity>(this);

    /// <summary>The insert starts with one attribute per attribute definition of the block.</summary>
    public Insert(BlockRecord block) : this()
    {
        Block = block ?? throw new ArgumentNullException(nameof(block));
        foreach (var definition in block.AttributeDefinitions)
        {
            if (!definition.Flags.HasFlag(AttributeFlags.Constant))
                Attributes.Add(new AttributeEntity(definition));
        }
    }

    public BlockRecord? Block { get; set; }
    public XYZ InsertPoint { get; set; }
    public double XScale { get; set; } = 1.0;
    public double YScale { get; set; } = 1.0;
    public double ZScale { get; set; } = 1.0;

    /// <summary>In radians.</summary>
    public double Rotation { get; set; }

    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public CadObjectCollection<AttributeEntity> Attributes { get; private set; }

    internal Placement Placement
        => new(InsertPoint, Block?.BlockEntity.BasePoint ?? XYZ.Zero, XScale, YScale, ZScale, Rotation);

    /// <summary>
    /// Copies of the block entities placed in the drawing, then copies of the attributes. Entities
    /// on layer 0 take the layer of the insert, ByBlock colours its colour. Nested inserts stay
    /// inserts; attribute definitions are left out.
    /// </summary>
    public virtual IEnumerable<Entity> Explode()
    {
        if (Block is null)
            return [];

        var placement = Placement;
        var result = new List<Entity>();
        foreach (var entity in Block.Entities)
        {
            if (entity is AttributeDefinition || entity.Transformed(placement) is not { } placed)
                continue;
            if (placed.Layer is null || placed.Layer.Name == Layer.DefaultName)
                placed.Layer = Layer;
            if (placed.Color.IsByBlock)
                placed.Color = Color;
            result.Add(placed);
        }

        foreach (var attribute in Attributes)
            result.Add(attribute.CloneDetached<AttributeEntity>());
        return result;
    }

    internal override Entity? Transformed(in Placement placement)
    {
        var copy = CloneDetached<Insert>();
        var inner = placement.Compose(InsertPoint, XYZ.Zero, XScale, YScale, ZScale, Rotation);
        copy.InsertPoint = inner.Origin;
        copy.XScale = inner.Sx;
        copy.YScale = inner.Sy;
        copy.ZScale = inner.Sz;
        copy.Rotation = inner.Rotation;
        copy.Attributes = new CadObjectCollection<AttributeEntity>(copy);
        foreach (var attribute in Attributes)
        {
            if (attribute.Transformed(placement) is AttributeEntity placed)
                copy.Attributes.Add(placed);
        }

        return copy;
    }
}

/// <summary>A table, drawn by its anonymous block.</summary>
[DxfName("ACAD_TABLE")]
public class TableEntity : Insert
{
}

/// <summary>A hatch; exploding gives its boundary as lines, arcs and polylines.</summary>
[DxfName("HATCH")]
public class Hatch : Entity
{
    public string PatternName { get; set; } = "SOLID";
    public bool IsSolid { get; set; } = true;
    public double Elevation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public List<BoundaryPath> Paths { get; } = new();

    public IEnumerable<Entity> Explode()
    {
        var result = new List<Entity>();
        foreach (var path in Paths)
        {
            if (path.PolylineVertices.Count > 0)
            {
                var polyline = new LwPolyline { IsClosed = true, Elevation = Elevation, Normal = Normal };
                polyline.Vertices.AddRange(path.PolylineVertices.Select(v => new LwPolyline.Vertex(v.Location) { Bulge = v.Bulge }));
                result.Add(polyline);
            }

            result.AddRange(path.Edges);
        }

        foreach (var entity in result)
        {
            entity.Layer = Layer;
            entity.Color = Color;
            entity.LineWeight = LineWeight;
        }

        return result;
    }

    /// <summary>One loop: polyline vertices, or edges (lines, arcs and polylines for curved edges).</summary>
    public class BoundaryPath
    {
        public List<LwPolyline.Vertex> PolylineVertices { get; } = new();
        public List<Entity> Edges { get; } = new();
    }
}
