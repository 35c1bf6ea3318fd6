namespace GalriNor.App.Models.Survey;

/// <summary>
/// Durable Survey polyline export extraction package serialized as PolylineExport.json.
/// </summary>
public sealed class PolylineExportPackage
{
    /// <summary>
    /// Gets or sets the CAD drawing path that was extracted.
    /// </summary>
    public string? DrawingPath { get; set; }

    /// <summary>
    /// Gets or sets the CAD drawing name that was extracted.
    /// </summary>
    public string? DrawingName { get; set; }

    /// <summary>
    /// Gets or sets the local extraction timestamp.
    /// </summary>
    public DateTime ExportedAt { get; set; }

    /// <summary>
    /// Gets or sets unique layer names from extracted line entities.
    /// </summary>
    public List<string> Layers { get; set; } = [];

    /// <summary>
    /// Gets or sets extracted line entities with vertex and styling data.
    /// </summary>
    public List<PolylineExportEntry> Polylines { get; set; } = [];
}

/// <summary>
/// One CAD line export record, including Polyline2D and Polyline3D payload data.
/// </summary>
public sealed class PolylineExportEntry
{
    /// <summary>
    /// Gets or sets the DXF entity handle.
    /// </summary>
    public string? Handle { get; set; }

    /// <summary>
    /// Gets or sets the source layer name.
    /// </summary>
    public string? Layer { get; set; }

    /// <summary>
    /// Gets or sets whether the line is closed.
    /// </summary>
    public bool Closed { get; set; }

    /// <summary>
    /// Gets or sets whether the line entity is visible.
    /// </summary>
    public bool Visible { get; set; }

    /// <summary>
    /// Gets or sets the resolved source linetype name.
    /// </summary>
    public string? Linetype { get; set; }

    /// <summary>
    /// Gets or sets the linetype scale.
    /// </summary>
    public double LinetypeScale { get; set; }

    /// <summary>
    /// Gets or sets the DXF lineweight enumeration integer.
    /// </summary>
    public int LineWeight { get; set; }

    /// <summary>
    /// Gets or sets the entity color payload.
    /// </summary>
    public ColorData? Color { get; set; }

    /// <summary>
    /// Gets or sets the explicit elevation when source geometry is 2D.
    /// </summary>
    public double Elevation { get; set; }

    /// <summary>
    /// Gets or sets thickness when the source entity provides it.
    /// </summary>
    public double Thickness { get; set; }

    /// <summary>
    /// Gets or sets the object normal vector when provided.
    /// </summary>
    public Vector3dData? Normal { get; set; }

    /// <summary>
    /// Gets or sets constant width when provided.
    /// </summary>
    public double ConstantWidth { get; set; }

    /// <summary>
    /// Gets or sets Polyline2D vertices, including bulge and width data when supplied by the source.
    /// </summary>
    public List<VertexData> Vertices { get; set; } = [];

    /// <summary>
    /// Gets or sets extended entity data supplied by the source file.
    /// </summary>
    public List<XDataItem> XData { get; set; } = [];
}

/// <summary>
/// One Polyline2D vertex.
/// </summary>
public sealed class VertexData
{
    /// <summary>
    /// Gets or sets X.
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Gets or sets Y.
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Gets or sets bulge used for arc segments.
    /// </summary>
    public double Bulge { get; set; }

    /// <summary>
    /// Gets or sets start width when supplied by the vertex.
    /// </summary>
    public double StartWidth { get; set; }

    /// <summary>
    /// Gets or sets end width when supplied by the vertex.
    /// </summary>
    public double EndWidth { get; set; }
}

/// <summary>
/// Double-backed CAD vector payload.
/// </summary>
public sealed class Vector3dData
{
    /// <summary>
    /// Gets or sets X.
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Gets or sets Y.
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Gets or sets Z.
    /// </summary>
    public double Z { get; set; }
}

/// <summary>
/// Double-backed CAD point payload.
/// </summary>
public sealed class Point3dData
{
    /// <summary>
    /// Gets or sets X.
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Gets or sets Y.
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Gets or sets Z.
    /// </summary>
    public double Z { get; set; }
}

/// <summary>
/// CAD color payload. Use Method to select the meaningful channel fields.
/// </summary>
public sealed class ColorData
{
    /// <summary>
    /// Gets or sets the source color method, such as byLayer, byBlock, byColor, or byEntity.
    /// </summary>
    public string? Method { get; set; }

    /// <summary>
    /// Gets or sets the index color value.
    /// </summary>
    public short? ColorIndex { get; set; }

    /// <summary>
    /// Gets or sets the 24-bit RGB red channel.
    /// </summary>
    public byte? Red { get; set; }

    /// <summary>
    /// Gets or sets the 24-bit RGB green channel.
    /// </summary>
    public byte? Green { get; set; }

    /// <summary>
    /// Gets or sets the 24-bit RGB blue channel.
    /// </summary>
    public byte? Blue { get; set; }
}

/// <summary>
/// One extended entity data item. Populate only the value field matching TypeCode.
/// </summary>
public sealed class XDataItem
{
    /// <summary>
    /// Gets or sets the XData group-code type.
    /// </summary>
    public int TypeCode { get; set; }

    /// <summary>
    /// Gets or sets text-backed XData.
    /// </summary>
    public string? StringValue { get; set; }

    /// <summary>
    /// Gets or sets real-backed XData.
    /// </summary>
    public double? DoubleValue { get; set; }

    /// <summary>
    /// Gets or sets integral-backed XData.
    /// </summary>
    public int? IntValue { get; set; }

    /// <summary>
    /// Gets or sets short-backed XData.
    /// </summary>
    public short? ShortValue { get; set; }

    /// <summary>
    /// Gets or sets point-backed XData.
    /// </summary>
    public Point3dData? PointValue { get; set; }

    /// <summary>
    /// Gets or sets binary XData encoded as Base64.
    /// </summary>
    public string? BinaryValueBase64 { get; set; }
}
