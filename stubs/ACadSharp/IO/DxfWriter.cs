// Stands in for the ACadSharp library: writes a document as an ASCII DXF file (R2018 layout, UTF-8).
using System.Globalization;
using System.Text;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO;

public class DxfWriter : IDisposable
{
    private const double RadToDeg = 180.0 / Math.PI;

    private readonly Stream stream;
    private readonly bool ownsStream;
    private readonly CadDocument document;
    private TextWriter output = TextWriter.Null;
    private ulong extraHandle;

    public DxfWriter(string filename, CadDocument document, bool binary)
        : this(File.Create(filename), document, binary, ownsStream: true)
    {
    }

    public DxfWriter(Stream stream, CadDocument document, bool binary)
        : this(stream, document, binary, ownsStream: false)
    {
    }

    private DxfWriter(Stream stream, CadDocument document, bool binary, bool ownsStream)
    {
        // This stub refuses binary output and throws NotSupportedException, closing first a stream
        // it opened from a file name. ACadSharp's own DxfWriter can write binary DXF when binary
        // is true.
        if (binary)
        {
            if (ownsStream)
                stream.Dispose();
            throw new NotSupportedException("Only ASCII DXF is written.");
        }

        this.stream = stream;
        this.ownsStream = ownsStream;
        this.document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public void Write()
    {
        RegisterApplications();
        extraHandle = document.NextHandle;
        var text = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };
        output = text;
        // Handles for the objects written that the document does not hold (empty tables, vertices,
        // sequence ends) are taken first, so $HANDSEED can be written ahead of them.
        var tableHandles = new[] { NewHandle(), NewHandle(), NewHandle() };
        string body = WriteBody(tableHandles);
        output = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };
        WriteHeader();
        output.Write(body);
        Pair(0, "EOF");

        var bytes = new UTF8Encoding(false).GetBytes(output.ToString()!);
        stream.Write(bytes);
        stream.Flush();
    }

    public void Dispose()
    {
        if (ownsStream)
            stream.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>Every application named in extended data gets its APPID entry.</summary>
    private void RegisterApplications()
    {
        IEnumerable<CadObject> owners = document.Layers.Cast<CadObject>()
            .Concat(document.LineTypes).Concat(document.TextStyles).Concat(document.DimensionStyles)
            .Concat(document.BlockRecords)
            .Concat(document.BlockRecords.SelectMany(record => record.Entities))
            .Concat(document.BlockRecords.SelectMany(record => record.Entities.OfType<Insert>().SelectMany(insert => insert.Attributes)));
        foreach (var owner in owners.ToList())
        {
            foreach (var (app, _) in owner.ExtendedData.ToList())
            {
                var held = document.AppIds.Import(app);
                if (!ReferenceEquals(held, app))
                    owner.ExtendedData.ReplaceAppId(app, held);
            }
        }
    }

    private string WriteBody(ulong[] emptyTableHandles)
    {
        Section("CLASSES");
        Pair(0, "ENDSEC");

        Section("TABLES");
        // This stub writes VPORT, VIEW and UCS as empty tables under handles it makes up.
        // ACadSharp writes the entries the document holds in those tables.
        EmptyTable("VPORT", emptyTableHandles[0]);
        Table(document.LineTypes, WriteLineType);
        Table(document.Layers, WriteLayer);
        Table(document.TextStyles, WriteTextStyle);
        EmptyTable("VIEW", emptyTableHandles[1]);
        EmptyTable("UCS", emptyTableHandles[2]);
        Table(document.AppIds, entry => Record(entry, "AcDbRegAppTableRecord"));
        Table(document.DimensionStyles, WriteDimensionStyle);
        Table(document.BlockRecords, WriteBlockRecord);
        Pair(0, "ENDSEC");

        Section("BLOCKS");
        foreach (var record in document.BlockRecords)
            WriteBlock(record);
        Pair(0, "ENDSEC");

        Section("ENTITIES");
        foreach (var entity in document.ModelSpace.Entities)
            WriteEntity(entity, paperSpace: false);
        foreach (var entity in document.PaperSpace.Entities)
            WriteEntity(entity, paperSpace: true);
        Pair(0, "ENDSEC");

        Section("OBJECTS");
        WriteObject(document.RootDictionary);
        Pair(0, "ENDSEC");
        return output.ToString()!;
    }

    private void WriteHeader()
    {
        Section("HEADER");
        Variable("$ACADVER");
        // The layout written is that of AutoCAD 2007 and later (UTF-8 text), so an older version
        // read from a file is written as 2018.
        Pair(1, (document.Header.Version < ACadVersion.AC1021 ? ACadVersion.AC1032 : document.Header.Version).ToString());
        Variable("$DWGCODEPAGE");
        Pair(3, "ANSI_1252");
        Variable("$INSBASE");
        Point(10, document.Header.InsBase);
        Variable("$INSUNITS");
        Pair(70, (short)document.Header.InsUnits);
        Variable("$HANDSEED");
        Pair(5, Hex(extraHandle));
        foreach (var (name, values) in document.Header.OtherVariables)
        {
            Variable(name);
            foreach (var (code, value) in values)
                Pair(code, value);
        }

        Pair(0, "ENDSEC");
    }

    private void Variable(string name) => Pair(9, name);

    private void Section(string name)
    {
        Pair(0, "SECTION");
        Pair(2, name);
    }

    private void EmptyTable(string name, ulong handle)
    {
        Pair(0, "TABLE");
        Pair(2, name);
        Pair(5, Hex(handle));
        Pair(330, "0");
        Pair(100, "AcDbSymbolTable");
        Pair(70, 0);
        Pair(0, "ENDTAB");
    }

    private void Table<T>(Table<T> table, Action<T> writeEntry) where T : TableEntry
    {
        Pair(0, "TABLE");
        Pair(2, table.TableName);
        Pair(5, Hex(table.Handle));
        Pair(330, "0");
        Pair(100, "AcDbSymbolTable");
        Pair(70, table.Count);
        if (table.TableName == "DIMSTYLE")
        {
            Pair(100, "AcDbDimStyleTable");
            Pair(71, 0);
        }

        foreach (var entry in table)
            writeEntry(entry);
        Pair(0, "ENDTAB");
    }

    /// <summary>The groups every table entry starts with; DIMSTYLE entries give their handle under 105.</summary>
    private void Record(TableEntry entry, string subclass, short flags = 0, bool writeXData = true)
    {
        Pair(0, entry.ObjectName);
        Pair(entry is DimensionStyle ? 105 : 5, Hex(entry.Handle));
        Pair(330, Hex(entry.Owner?.Handle ?? 0));
        Pair(100, "AcDbSymbolTableRecord");
        Pair(100, subclass);
        Pair(2, entry.Name);
        // A block record has no standard flags: its group 70 holds the insertion units.
        if (entry is not BlockRecord)
            Pair(70, (short)(entry.StandardFlags | flags));
        if (writeXData)
            WriteXData(entry.ExtendedData);
    }

    private void WriteLineType(LineType lineType)
    {
        Record(lineType, "AcDbLinetypeTableRecord", writeXData: false);
        Pair(3, lineType.Description);
        Pair(72, 65);
        Pair(73, lineType.Segments.Count);
        Pair(40, lineType.PatternLength);
        foreach (var segment in lineType.Segments)
        {
            Pair(49, segment.Length);
            Pair(74, 0);
        }

        WriteXData(lineType.ExtendedData);
    }

    private void WriteLayer(Layer layer)
    {
        Record(layer, "AcDbLayerTableRecord", (short)layer.Flags, writeXData: false);
        short index = layer.Color.IsTrueColor ? layer.Color.GetApproxIndex() : layer.Color.Index;
        if (index is <= 0 or > 255)
            index = 7;
        Pair(62, (short)(layer.IsOn ? index : -index));
        if (layer.Color.IsTrueColor)
            Pair(420, layer.Color.TrueColor);
        Pair(6, layer.LineType?.Name ?? LineType.ContinuousName);
        Pair(290, layer.PlotFlag ? 1 : 0);
        Pair(370, (short)layer.LineWeight);
        WriteXData(layer.ExtendedData);
    }

    private void WriteTextStyle(TextStyle style)
    {
        Record(style, "AcDbTextStyleTableRecord", writeXData: false);
        Pair(40, style.Height);
        Pair(41, style.Width);
        Pair(50, style.ObliqueAngle * RadToDeg);
        Pair(71, 0);
        Pair(42, style.LastHeight);
        Pair(3, style.Filename);
        Pair(4, style.BigFontFilename);
        // TrueType flags travel in the ACAD extended data of the style, unless the style carries
        // ACAD extended data of its own.
        if (style.TrueType != FontFlags.Regular && !style.ExtendedData.TryGet(AppId.DefaultName, out _))
        {
            Pair(1001, AppId.DefaultName);
            Pair(1000, Path.GetFileNameWithoutExtension(style.Filename));
            Pair(1071, (int)style.TrueType);
        }

        WriteXData(style.ExtendedData);
    }

    private void WriteDimensionStyle(DimensionStyle style)
    {
        Record(style, "AcDbDimStyleTableRecord", writeXData: false);
        Pair(140, style.TextHeight);
        Pair(271, style.DecimalPlaces);
        WriteXData(style.ExtendedData);
    }

    private void WriteBlockRecord(BlockRecord record)
    {
        Record(record, "AcDbBlockTableRecord", writeXData: false);
        Pair(340, Hex(record.Layout?.Handle ?? 0));
        Pair(70, (short)record.Units);
        Pair(280, record.IsExplodable ? 1 : 0);
        Pair(281, 1);
        WriteXData(record.ExtendedData);
    }

    private void WriteBlock(BlockRecord record)
    {
        bool paperSpace = ReferenceEquals(record, document.PaperSpace);
        bool isSpace = paperSpace || ReferenceEquals(record, document.ModelSpace);
        Block block = record.BlockEntity;
        Pair(0, "BLOCK");
        Pair(5, Hex(block.Handle));
        Pair(330, Hex(record.Handle));
        Pair(100, "AcDbEntity");
        if (paperSpace)
            Pair(67, 1);
        Pair(8, block.Layer?.Name ?? Layer.DefaultName);
        Pair(100, "AcDbBlockBegin");
        Pair(2, record.Name);
        short flags = 0;
        if (record.Name.StartsWith('*') && !isSpace)
            flags |= 1;
        if (record.AttributeDefinitions.Any())
            flags |= 2;
        if (record.IsUnloaded || block.XRefPath.Length > 0)
            flags |= 4;
        if (block.XRefPath.Length > 0 && !record.IsUnloaded)
            flags |= 32;
        Pair(70, flags);
        Point(10, block.BasePoint);
        Pair(3, record.Name);
        Pair(1, block.XRefPath);
        if (block.Comments.Length > 0)
            Pair(4, block.Comments);

        if (!isSpace)
        {
            foreach (var entity in record.Entities)
                WriteEntity(entity, paperSpace: false);
        }

        Pair(0, "ENDBLK");
        Pair(5, Hex(record.BlockEnd.Handle));
        Pair(330, Hex(record.Handle));
        Pair(100, "AcDbEntity");
        if (paperSpace)
            Pair(67, 1);
        Pair(8, Layer.DefaultName);
        Pair(100, "AcDbBlockEnd");
    }

    private void Common(Entity entity, bool paperSpace, ulong? handle = null, ulong? owner = null)
    {
        Pair(0, entity.ObjectName);
        Pair(5, Hex(handle ?? entity.Handle));
        Pair(330, Hex(owner ?? entity.Owner?.Handle ?? 0));
        Pair(100, "AcDbEntity");
        if (paperSpace)
            Pair(67, 1);
        Pair(8, entity.Layer?.Name ?? Layer.DefaultName);
        if (entity.LineType is not null && !entity.LineType.Name.Equals(LineType.ByLayerName, StringComparison.OrdinalIgnoreCase))
            Pair(6, entity.LineType.Name);
        if (entity.Color.IsTrueColor)
        {
            Pair(62, entity.Color.GetApproxIndex());
            Pair(420, entity.Color.TrueColor);
        }
        else if (!entity.Color.IsByLayer)
        {
            Pair(62, entity.Color.Index);
        }

        if (entity.LineWeight != LineWeightType.ByLayer)
            Pair(370, (short)entity.LineWeight);
        if (Math.Abs(entity.LineTypeScale - 1.0) > 1e-12)
            Pair(48, entity.LineTypeScale);
        if (entity.IsInvisible)
            Pair(60, 1);
    }

    private void WriteEntity(Entity entity, bool paperSpace)
    {
        switch (entity)
        {
            case Line line:
                Common(line, paperSpace);
                Pair(100, "AcDbLine");
                if (line.Thickness != 0)
                    Pair(39, line.Thickness);
                Point(10, line.StartPoint);
                Point(11, line.EndPoint);
                Normal(line.Normal);
                break;
            case Entities.Point point:
                Common(point, paperSpace);
                Pair(100, "AcDbPoint");
                Point(10, point.Location);
                Normal(point.Normal);
                break;
            case Circle circle:
                Common(circle, paperSpace);
                Pair(100, "AcDbCircle");
                if (circle.Thickness != 0)
                    Pair(39, circle.Thickness);
                Point(10, circle.Center);
                Pair(40, circle.Radius);
                Normal(circle.Normal);
                if (circle is Arc arc)
                {
                    Pair(100, "AcDbArc");
                    Pair(50, arc.StartAngle * RadToDeg);
                    Pair(51, arc.EndAngle * RadToDeg);
                }

                break;
            case LwPolyline lwPolyline:
                WriteLwPolyline(lwPolyline, paperSpace);
                break;
            case Polyline2D polyline:
                WritePolyline2D(polyline, paperSpace);
                return;
            case AttributeDefinition definition:
                WriteText(definition, paperSpace, "AcDbAttributeDefinition");
                Pair(3, definition.Prompt);
                Pair(2, definition.Tag);
                Pair(70, (short)definition.Flags);
                Pair(73, 0);
                Pair(74, (short)definition.VerticalAlignment);
                break;
            case AttributeEntity attribute:
                WriteText(attribute, paperSpace, "AcDbAttribute");
                Pair(2, attribute.Tag);
                Pair(70, (short)attribute.Flags);
                Pair(73, 0);
                Pair(74, (short)attribute.VerticalAlignment);
                break;
            case TextEntity text:
                WriteText(text, paperSpace, "AcDbText");
                Pair(73, (short)text.VerticalAlignment);
                break;
            case MText mText:
                WriteMText(mText, paperSpace);
                break;
            case Insert insert when insert.SourceGroups is null:
                WriteInsert(insert, paperSpace);
                return;
            default:
                if (entity.SourceGroups is null)
                    return;
                Common(entity, paperSpace);
                foreach (var (code, value) in entity.SourceGroups)
                    Pair(code, value);
                break;
        }

        WriteXData(entity.ExtendedData);
    }

    private void WriteLwPolyline(LwPolyline polyline, bool paperSpace)
    {
        Common(polyline, paperSpace);
        Pair(100, "AcDbPolyline");
        Pair(90, polyline.Vertices.Count);
        Pair(70, (short)(polyline.IsClosed ? 1 : 0));
        Pair(43, polyline.ConstantWidth);
        if (polyline.Elevation != 0)
            Pair(38, polyline.Elevation);
        foreach (var vertex in polyline.Vertices)
        {
            Pair(10, vertex.Location.X);
            Pair(20, vertex.Location.Y);
            if (vertex.StartWidth != 0 || vertex.EndWidth != 0)
            {
                Pair(40, vertex.StartWidth);
                Pair(41, vertex.EndWidth);
            }

            if (vertex.Bulge != 0)
                Pair(42, vertex.Bulge);
        }

        Normal(polyline.Normal);
    }

    private void WritePolyline2D(Polyline2D polyline, bool paperSpace)
    {
        Common(polyline, paperSpace);
        Pair(100, "AcDb2dPolyline");
        Pair(66, 1);
        Point(10, new XYZ(0, 0, polyline.Elevation));
        Pair(70, (short)(polyline.IsClosed ? 1 : 0));
        if (polyline.StartWidth != 0 || polyline.EndWidth != 0)
        {
            Pair(40, polyline.StartWidth);
            Pair(41, polyline.EndWidth);
        }

        Normal(polyline.Normal);
        WriteXData(polyline.ExtendedData);
        foreach (var vertex in polyline.Vertices)
        {
            Pair(0, "VERTEX");
            Pair(5, Hex(NewHandle()));
            Pair(330, Hex(polyline.Handle));
            Pair(100, "AcDbEntity");
            Pair(8, polyline.Layer?.Name ?? Layer.DefaultName);
            Pair(100, "AcDbVertex");
            Pair(100, "AcDb2dVertex");
            Point(10, vertex.Location);
            if (vertex.StartWidth != 0 || vertex.EndWidth != 0)
            {
                Pair(40, vertex.StartWidth);
                Pair(41, vertex.EndWidth);
            }

            if (vertex.Bulge != 0)
                Pair(42, vertex.Bulge);
            Pair(70, 0);
        }

        SequenceEnd(polyline);
    }

    private void WriteText(TextEntity text, bool paperSpace, string lastSubclass)
    {
        Common(text, paperSpace);
        Pair(100, "AcDbText");
        Point(10, text.InsertPoint);
        Pair(40, text.Height);
        Pair(1, text.Value);
        if (text.Rotation != 0)
            Pair(50, text.Rotation * RadToDeg);
        if (Math.Abs(text.WidthFactor - 1.0) > 1e-12)
            Pair(41, text.WidthFactor);
        if (text.ObliqueAngle != 0)
            Pair(51, text.ObliqueAngle * RadToDeg);
        Pair(7, text.Style?.Name ?? TextStyle.DefaultName);
        if (text.Mirror != TextMirrorFlag.None)
            Pair(71, (short)text.Mirror);
        if (text.HorizontalAlignment != TextHorizontalAlignment.Left)
            Pair(72, (short)text.HorizontalAlignment);
        if (text.HorizontalAlignment != TextHorizontalAlignment.Left || text.VerticalAlignment != TextVerticalAlignmentType.Baseline)
            Point(11, text.AlignmentPoint);
        Normal(text.Normal);
        Pair(100, lastSubclass);
    }

    private void WriteMText(MText mText, bool paperSpace)
    {
        Common(mText, paperSpace);
        Pair(100, "AcDbMText");
        Point(10, mText.InsertPoint);
        Pair(40, mText.Height);
        Pair(41, mText.RectangleWidth);
        Pair(71, (short)mText.AttachmentPoint);
        Pair(72, 1);
        string value = mText.Value;
        for (; value.Length > 250; value = value[250..])
            Pair(3, value[..250]);
        Pair(1, value);
        Pair(7, mText.Style?.Name ?? TextStyle.DefaultName);
        Normal(mText.Normal);
        Pair(42, mText.HorizontalWidth);
        // The rotation goes as the direction of the text, which every reader takes the same way.
        if (mText.Rotation != 0)
            Point(11, new XYZ(Math.Cos(mText.Rotation), Math.Sin(mText.Rotation), 0));
        Pair(73, (short)mText.LineSpacingStyle);
        Pair(44, mText.LineSpacing);
    }

    private void WriteInsert(Insert insert, bool paperSpace)
    {
        Common(insert, paperSpace);
        Pair(100, "AcDbBlockReference");
        if (insert.Attributes.Count > 0)
            Pair(66, 1);
        Pair(2, insert.Block?.Name ?? string.Empty);
        Point(10, insert.InsertPoint);
        Pair(41, insert.XScale);
        Pair(42, insert.YScale);
        Pair(43, insert.ZScale);
        if (insert.Rotation != 0)
            Pair(50, insert.Rotation * RadToDeg);
        Normal(insert.Normal);
        WriteXData(insert.ExtendedData);
        if (insert.Attributes.Count == 0)
            return;
        foreach (var attribute in insert.Attributes)
            WriteEntity(attribute, paperSpace);
        SequenceEnd(insert);
    }

    private void SequenceEnd(Entity owner)
    {
        Pair(0, "SEQEND");
        Pair(5, Hex(NewHandle()));
        Pair(330, Hex(owner.Handle));
        Pair(100, "AcDbEntity");
        Pair(8, owner.Layer?.Name ?? Layer.DefaultName);
    }

    private void WriteXData(ExtendedDataDictionary data)
    {
        foreach (var (app, xdata) in data)
        {
            Pair(1001, app.Name);
            foreach (var record in xdata.Records)
            {
                int code = (int)record.Code;
                switch (record.RawValue)
                {
                    case bool closing:
                        Pair(code, closing ? "}" : "{");
                        break;
                    case ulong handle when record.Code == DxfCode.ExtendedDataLayerName:
                        Pair(code, document.GetObject(handle) is Layer layer ? layer.Name : Hex(handle));
                        break;
                    default:
                        Value(code, record.RawValue);
                        break;
                }
            }
        }
    }

    private void WriteObject(NonGraphicalObject item)
    {
        Pair(0, item.ObjectName);
        Pair(5, Hex(item.Handle));
        Pair(330, Hex(item.Owner?.Handle ?? 0));
        switch (item)
        {
            case CadDictionary dictionary:
                Pair(100, "AcDbDictionary");
                Pair(280, dictionary.HardOwnerFlag ? 1 : 0);
                Pair(281, 1);
                var entries = dictionary.Entries.ToList();
                foreach (var entry in entries)
                {
                    Pair(3, entry.Name);
                    Pair(dictionary.HardOwnerFlag ? 360 : 350, Hex(entry.Handle));
                }

                WriteXData(item.ExtendedData);
                foreach (var entry in entries)
                    WriteObject(entry);
                return;
            case XRecord xRecord:
                Pair(100, "AcDbXrecord");
                Pair(280, 1);
                foreach (var entry in xRecord.Entries)
                {
                    if (entry.Value is not null)
                        Value(entry.Code, entry.Value);
                }

                break;
            case DictionaryVariable variable:
                Pair(100, "DictionaryVariables");
                Pair(280, 0);
                Pair(1, variable.Value ?? string.Empty);
                break;
            case Layout { SourceGroups: { } groups }:
                foreach (var (code, value) in groups)
                    Pair(code, value);
                break;
            case Layout layout:
                Pair(100, "AcDbLayout");
                Pair(1, layout.LayoutName);
                break;
            case UnknownObject unknown:
                foreach (var (code, value) in unknown.Groups)
                    Pair(code, value);
                break;
        }

        WriteXData(item.ExtendedData);
    }

    private ulong NewHandle() => extraHandle++;

    internal static string Hex(ulong handle) => handle.ToString("X", CultureInfo.InvariantCulture);

    private void Normal(XYZ normal)
    {
        if (normal != XYZ.AxisZ && normal != XYZ.Zero)
            Point(210, normal);
    }

    private void Point(int code, XYZ point)
    {
        Pair(code, point.X);
        Pair(code + 10, point.Y);
        Pair(code + 20, point.Z);
    }

    /// <summary>Writes a value of any kind an XRecord or extended data record can hold.</summary>
    private void Value(int code, object value)
    {
        switch (value)
        {
            case string text:
                Pair(code, text);
                break;
            case double number:
                Pair(code, number);
                break;
            case float number:
                Pair(code, (double)number);
                break;
            case bool flag:
                Pair(code, flag ? 1 : 0);
                break;
            case byte[] bytes:
                Pair(code, Convert.ToHexString(bytes));
                break;
            case ulong handle:
                Pair(code, Hex(handle));
                break;
            case XYZ point:
                Point(code, point);
                break;
            case XY point:
                Pair(code, point.X);
                Pair(code + 10, point.Y);
                break;
            case IFormattable formattable:
                Pair(code, formattable.ToString(null, CultureInfo.InvariantCulture));
                break;
            default:
                Pair(code, value.ToString() ?? string.Empty);
                break;
        }
    }

    private void Pair(int code, double value) => Pair(code, value.ToString("R", CultureInfo.InvariantCulture));

    private void Pair(int code, int value) => Pair(code, value.ToString(CultureInfo.InvariantCulture));

    private void Pair(int code, string value)
    {
        output.WriteLine(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
        // A value never spans lines in DXF: line breaks inside text are written as MTEXT codes.
        output.WriteLine(value.Replace("\r\n", "\\P").Replace('\n', ' ').Replace('\r', ' '));
    }
}
