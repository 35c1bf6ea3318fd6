// Stands in for the ACadSharp library: reads an ASCII DXF file into a document.
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Types.Units;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// Reads the HEADER, TABLES (LTYPE, LAYER, STYLE, APPID, DIMSTYLE, BLOCK_RECORD), BLOCKS, ENTITIES
/// and OBJECTS sections. Entity kinds the stand-in does not model are kept as read. A file that
/// is not ASCII DXF, or whose groups are broken, throws InvalidDataException.
/// </summary>
public class DxfReader : IDisposable
{
    private const double DegToRad = Math.PI / 180.0;

    private readonly Stream stream;
    private readonly bool ownsStream;
    private readonly HashSet<string> reportedKinds = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(Entity Entity, string BlockName)> pendingBlocks = new();
    private readonly List<(Leader Leader, ulong Handle)> pendingAnnotations = new();
    private CadDocument document = null!;

    public DxfReader(string filename) : this(File.OpenRead(filename), ownsStream: true)
    {
    }

    public DxfReader(Stream stream) : this(stream, ownsStream: false)
    {
    }

    private DxfReader(Stream stream, bool ownsStream)
    {
        this.stream = stream;
        this.ownsStream = ownsStream;
    }

    public event NotificationEventHandler? OnNotification;

    public static CadDocument Read(string filename, NotificationEventHandler? notification = null)
    {
        using var reader = new DxfReader(filename);
        if (notification is not null)
            reader.OnNotification += notification;
        return reader.Read();
    }

    public static CadDocument Read(Stream stream, NotificationEventHandler? notification = null)
    {
        using var reader = new DxfReader(stream);
        if (notification is not null)
            reader.OnNotification += notification;
        return reader.Read();
    }

    public CadDocument Read()
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return ReadText(Decode(buffer.ToArray()));
    }

    public void Dispose()
    {
        if (ownsStream)
            stream.Dispose();
        GC.SuppressFinalize(this);
    }

    internal CadDocument ReadText(string text)
    {
        var pairs = Tokenize(text);
        var sections = new Dictionary<string, List<DxfPair>>(StringComparer.OrdinalIgnoreCase);
        bool sawEof = false;
        for (int i = 0; i < pairs.Count;)
        {
            if (pairs[i] is { Code: 0, Value: "EOF" })
            {
                sawEof = true;
                break;
            }

            if (pairs[i] is not { Code: 0, Value: "SECTION" } || i + 1 >= pairs.Count || pairs[i + 1].Code != 2)
                throw new InvalidDataException($"DXF line {pairs[i].Line}: a SECTION is expected, found group {pairs[i].Code} '{pairs[i].Value}'.");
            string name = pairs[i + 1].Value.Trim();
            int end = pairs.FindIndex(i + 2, p => p.Code == 0 && p.Value == "ENDSEC");
            if (end < 0)
                throw new InvalidDataException($"DXF line {pairs[i].Line}: section {name} has no ENDSEC.");
            sections[name] = pairs.GetRange(i + 2, end - i - 2);
            i = end + 1;
        }

        if (!sawEof)
            Notify("The DXF file has no EOF marker.", NotificationType.Warning);
        if (sections.Count == 0)
            throw new InvalidDataException("The file holds no DXF section.");

        // The next handle is one past the highest group 5 or 105 handle, e.g. a highest handle of
        // 2A0 gives 2A1.
        ulong maxHandle = pairs.Where(p => p.Code is 5 or 105)
            .Select(p => ulong.TryParse(p.Value.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong h) ? h : 0)
            .DefaultIfEmpty(0UL).Max();
        var header = sections.GetValueOrDefault("HEADER") ?? new List<DxfPair>();
        document = new CadDocument(ACadVersion.Unknown, maxHandle + 1);
        ReadHeader(header);

        // Sections other than HEADER, OBJECTS, TABLES, BLOCKS and ENTITIES are dropped without
        // notice. ACadSharp, by contrast, reads CLASSES into the document.
        var objects = ReadObjectRecords(sections.GetValueOrDefault("OBJECTS"));
        if (sections.TryGetValue("TABLES", out var tables))
            ReadTables(Split(tables), objects);
        if (sections.TryGetValue("BLOCKS", out var blocks))
            ReadBlocks(Split(blocks));
        if (sections.TryGetValue("ENTITIES", out var entities))
        {
            var records = Split(entities);
            for (int i = 0; i < records.Count;)
            {
                var record = records[i];
                var entity = ReadEntity(records, ref i);
                if (entity is null)
                    continue;
                bool paperSpace = record.HeadStr(67) is { } space && space.Trim() == "1";
                (paperSpace ? document.PaperSpace : document.ModelSpace).Entities.Add(entity);
            }
        }

        ResolvePending();
        LinkObjects(objects);
        return document;
    }

    private static string Decode(byte[] bytes)
    {
        const string binarySentinel = "AutoCAD Binary DXF";
        // ACadSharp reads binary DXF, but this stub throws InvalidDataException as soon as it sees
        // the binary sentinel.
        if (bytes.Length >= binarySentinel.Length && Encoding.ASCII.GetString(bytes, 0, binarySentinel.Length) == binarySentinel)
            throw new InvalidDataException("Binary DXF is not read; save the drawing as ASCII DXF.");
        if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, 4096)) >= 0)
            throw new InvalidDataException("The file is not an ASCII DXF file.");

        string text = new UTF8Encoding(false, false).GetString(bytes);
        if (text.Length > 0 && text[0] == '\uFEFF')
            text = text[1..];
        // Before AutoCAD 2007 (AC1021) the text is in the code page the header names.
        var version = FindHeaderValue(text, "$ACADVER");
        if (version is not null && Enum.TryParse(version, out ACadVersion parsed) && parsed is > ACadVersion.Unknown and < ACadVersion.AC1021)
        {
            string codePage = FindHeaderValue(text, "$DWGCODEPAGE") ?? "ANSI_1252";
            if (int.TryParse(codePage.Replace("ANSI_", string.Empty, StringComparison.OrdinalIgnoreCase), out int page))
            {
                try
                {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    text = Encoding.GetEncoding(page).GetString(bytes);
                }
                catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
                {
                    text = Encoding.Latin1.GetString(bytes);
                }
            }
        }

        return text;
    }

    private static string? FindHeaderValue(string text, string name)
    {
        int at = text.IndexOf(name, StringComparison.Ordinal);
        if (at < 0)
            return null;
        var lines = text[at..].Split('\n', 4);
        return lines.Length >= 3 ? lines[2].Trim() : null;
    }

    private static List<DxfPair> Tokenize(string text)
    {
        var lines = text.Split('\n');
        int count = lines.Length;
        while (count > 0 && lines[count - 1].Trim().Length == 0)
            count--;
        if (count == 0)
            throw new InvalidDataException("The DXF file is empty.");
        if (count % 2 != 0)
            throw new InvalidDataException($"DXF line {count}: the file ends inside a group (a code without its value).");

        var pairs = new List<DxfPair>(count / 2);
        for (int i = 0; i < count; i += 2)
        {
            string codeText = lines[i].Trim();
            if (!int.TryParse(codeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code) || code < -5 || code > 1071)
                throw new InvalidDataException($"DXF line {i + 1}: '{Shorten(codeText)}' is not a group code.");
            string value = lines[i + 1].TrimEnd('\r');
            if (code is 0 or 9 || !IsTextCode(code))
                value = value.Trim();
            else if (value.Contains("\\U+", StringComparison.Ordinal))
                value = DecodeUnicodeEscapes(value);
            if (code != 999)
                pairs.Add(new DxfPair(code, value, i + 1));
        }

        return pairs;
    }

    private static string Shorten(string text) => text.Length > 40 ? text[..40] + "..." : text;

    private static bool IsTextCode(int code)
        => code is >= 0 and <= 9 or 100 or 102 or >= 300 and <= 309 or >= 410 and <= 419 or >= 430 and <= 439
            or >= 470 and <= 479 or 999 or >= 1000 and <= 1003;

    private static string DecodeUnicodeEscapes(string value)
    {
        var result = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            if (i + 7 <= value.Length && value.AsSpan(i).StartsWith("\\U+") && int.TryParse(value.AsSpan(i + 3, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int ch))
            {
                result.Append((char)ch);
                i += 6;
                continue;
            }

            result.Append(value[i]);
        }

        return result.ToString();
    }

    private static List<DxfRecord> Split(List<DxfPair> pairs)
    {
        var records = new List<DxfRecord>();
        List<DxfPair>? current = null;
        foreach (var pair in pairs)
        {
            if (pair.Code == 0)
            {
                if (current is not null)
                    records.Add(new DxfRecord(current));
                current = new List<DxfPair>();
            }
            else if (current is null)
            {
                throw new InvalidDataException($"DXF line {pair.Line}: group {pair.Code} stands outside any record.");
            }

            current.Add(pair);
        }

        if (current is not null)
            records.Add(new DxfRecord(current));
        return records;
    }

    private void Notify(string message, NotificationType type, Exception? exception = null)
        => OnNotification?.Invoke(this, new NotificationEventArgs(message, type, exception));

    // ---------------------------------------------------------------- header

    private void ReadHeader(List<DxfPair> pairs)
    {
        for (int i = 0; i < pairs.Count;)
        {
            if (pairs[i].Code != 9)
                throw new InvalidDataException($"DXF line {pairs[i].Line}: a header variable name (group 9) is expected.");
            string name = pairs[i].Value;
            int next = pairs.FindIndex(i + 1, p => p.Code == 9);
            if (next < 0)
                next = pairs.Count;
            var values = pairs.GetRange(i + 1, next - i - 1);
            i = next;
            // Only three variables become header properties here, and the rest stay as raw groups.
            // ACadSharp maps most header variables to typed properties.
            switch (name)
            {
                case "$ACADVER":
                    document.Header.Version = values.Count > 0 && Enum.TryParse(values[0].Value, out ACadVersion version) ? version : ACadVersion.Unknown;
                    break;
                case "$INSUNITS":
                    document.Header.InsUnits = values.Count > 0 ? (UnitsType)DxfRecord.ParseInt(values[0]) : UnitsType.Unitless;
                    break;
                case "$INSBASE":
                    document.Header.InsBase = new XYZ(
                        values.Count > 0 ? DxfRecord.ParseDouble(values[0]) : 0,
                        values.Count > 1 ? DxfRecord.ParseDouble(values[1]) : 0,
                        values.Count > 2 ? DxfRecord.ParseDouble(values[2]) : 0);
                    break;
                // Both are dropped here, while the ACadSharp header keeps the handle seed.
                case "$HANDSEED" or "$DWGCODEPAGE":
                    break;
                default:
                    document.Header.OtherVariables.Add((name, values.Select(v => (v.Code, v.Value)).ToList()));
                    break;
            }
        }
    }

    // ---------------------------------------------------------------- tables

    private void ReadTables(List<DxfRecord> records, Dictionary<ulong, (NonGraphicalObject Object, DxfRecord Record)> objects)
    {
        var byTable = new Dictionary<string, List<DxfRecord>>(StringComparer.OrdinalIgnoreCase);
        var tableHandles = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        string? current = null;
        foreach (var record in records)
        {
            switch (record.Type)
            {
                case "TABLE":
                    current = record.Str(2) ?? string.Empty;
                    tableHandles[current] = record.Handle(5);
                    byTable.TryAdd(current, new List<DxfRecord>());
                    break;
                case "ENDTAB":
                    current = null;
                    break;
                default:
                    if (current is null)
                        throw new InvalidDataException($"DXF line {record.Line}: {record.Type} stands outside a TABLE.");
                    byTable[current].Add(record);
                    break;
            }
        }

        void TableHandle<T>(Table<T> table) where T : TableEntry
        {
            if (tableHandles.TryGetValue(table.TableName, out ulong handle))
                document.SetHandle(table, handle);
        }

        List<DxfRecord> Entries(string name) => byTable.GetValueOrDefault(name) ?? new List<DxfRecord>();

        TableHandle(document.AppIds);
        foreach (var record in Entries("APPID"))
            Entry(document.AppIds, record, name => new AppId(name));

        TableHandle(document.LineTypes);
        foreach (var record in Entries("LTYPE"))
        {
            var lineType = Entry(document.LineTypes, record, name => new LineType(name));
            if (lineType is null)
                continue;
            lineType.Description = record.Str(3) ?? lineType.Description;
            if (lineType.Segments.Count == 0)
            {
                foreach (var pair in record.Pairs.Take(record.XDataStart).Where(p => p.Code == 49))
                    lineType.AddSegment(new LineType.Segment { Length = DxfRecord.ParseDouble(pair) });
            }
        }

        TableHandle(document.Layers);
        foreach (var record in Entries("LAYER"))
        {
            var layer = Entry(document.Layers, record, name => new Layer(name));
            if (layer is null)
                continue;
            int color = record.Int(62, 7);
            layer.IsOn = color >= 0;
            layer.Color = record.Find(420) >= 0 ? Color.FromTrueColor(record.Int(420)) : new Color((short)Math.Clamp(Math.Abs(color), 1, 255));
            layer.Flags = (LayerFlags)(record.Int(70) & 7);
            layer.LineType = LineTypeByName(record.Str(6) ?? LineType.ContinuousName);
            layer.PlotFlag = record.Int(290, 1) != 0;
            layer.LineWeight = (LineWeightType)(short)record.Int(370, (int)LineWeightType.Default);
        }

        TableHandle(document.TextStyles);
        foreach (var record in Entries("STYLE"))
        {
            var style = Entry(document.TextStyles, record, name => new TextStyle(name));
            if (style is null)
                continue;
            style.Height = record.Dbl(40);
            style.Width = record.Dbl(41, 1.0);
            style.ObliqueAngle = record.Dbl(50) * DegToRad;
            style.LastHeight = record.Dbl(42, style.LastHeight);
            style.Filename = record.Str(3) ?? string.Empty;
            style.BigFontFilename = record.Str(4) ?? string.Empty;
            if (style.ExtendedData.TryGet(AppId.DefaultName, out var acad)
                && acad.Records.FirstOrDefault(r => r.Code == DxfCode.ExtendedDataInteger32) is { RawValue: int flags })
            {
                style.TrueType = (FontFlags)(flags & (int)(FontFlags.Bold | FontFlags.Italic));
            }
        }

        TableHandle(document.DimensionStyles);
        foreach (var record in Entries("DIMSTYLE"))
        {
            var style = Entry(document.DimensionStyles, record, name => new DimensionStyle(name));
            if (style is null)
                continue;
            // Only text height and decimal places are read; ACadSharp reads the other dimension
            // style variables as well.
            style.TextHeight = record.Dbl(140, style.TextHeight);
            style.DecimalPlaces = (short)record.Int(271, style.DecimalPlaces);
        }

        TableHandle(document.BlockRecords);
        foreach (var record in Entries("BLOCK_RECORD"))
        {
            var blockRecord = Entry(document.BlockRecords, record, name => new BlockRecord(name));
            if (blockRecord is null)
                continue;
            blockRecord.Units = (UnitsType)record.Int(70);
            blockRecord.IsExplodable = record.Int(280, 1) != 0;
            if (record.Handle(340) is not 0 and var layoutHandle && objects.TryGetValue(layoutHandle, out var layout) && layout.Object is Layout found)
                blockRecord.Layout = found;
        }

        foreach (var (name, entries) in byTable)
        {
            // VPORT, VIEW and UCS entries are dropped here without a notice, whereas ACadSharp
            // reads these tables.
            if (name is not ("APPID" or "LTYPE" or "LAYER" or "STYLE" or "DIMSTYLE" or "BLOCK_RECORD" or "VPORT" or "VIEW" or "UCS") && entries.Count > 0)
                Notify($"The {name} table is not read.", NotificationType.NotImplemented);
        }
    }

    /// <summary>The entry of that name (made when missing), with the file's handle and extended data.</summary>
    private T? Entry<T>(Table<T> table, DxfRecord record, Func<string, T> create) where T : TableEntry
    {
        string name = (record.Str(2) ?? string.Empty).Trim();
        if (name.Length == 0)
            return null;
        if (name.Equals("$MODEL_SPACE", StringComparison.OrdinalIgnoreCase))
            name = BlockRecord.ModelSpaceName;
        else if (name.Equals("$PAPER_SPACE", StringComparison.OrdinalIgnoreCase))
            name = BlockRecord.PaperSpaceName;
        ulong handle = record.Handle(record.Type == "DIMSTYLE" && record.Find(105) >= 0 ? 105 : 5);
        if (!table.TryGetValue(name, out var entry))
        {
            entry = create(name);
            entry.Handle = handle;
            table.Add(entry);
        }
        else
        {
            document.SetHandle(entry, handle);
        }

        // Only the external reference bits are kept as standard flags; a block record's group 70
        // holds its units instead.
        if (entry is not BlockRecord)
            entry.StandardFlags = (short)(record.Int(70) & 0x30);
        ReadXData(entry, record);
        return entry;
    }

    private Layer LayerByName(string? name)
    {
        name = string.IsNullOrWhiteSpace(name) ? Layer.DefaultName : name;
        return document.Layers.TryGetValue(name, out var layer) ? layer : document.Layers.TryAdd(new Layer(name));
    }

    private LineType LineTypeByName(string name)
        => document.LineTypes.TryGetValue(name, out var lineType) ? lineType : document.LineTypes.TryAdd(new LineType(name));

    private TextStyle? StyleByName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return document.TextStyles.TryGetValue(name, out var style) ? style : document.TextStyles.TryAdd(new TextStyle(name));
    }

    // ---------------------------------------------------------------- blocks and entities

    private void ReadBlocks(List<DxfRecord> records)
    {
        for (int i = 0; i < records.Count;)
        {
            var begin = records[i++];
            if (begin.Type != "BLOCK")
                throw new InvalidDataException($"DXF line {begin.Line}: a BLOCK is expected, found {begin.Type}.");
            string name = (begin.Str(2) ?? begin.Str(3) ?? string.Empty).Trim();
            if (name.Equals("$MODEL_SPACE", StringComparison.OrdinalIgnoreCase))
                name = BlockRecord.ModelSpaceName;
            else if (name.Equals("$PAPER_SPACE", StringComparison.OrdinalIgnoreCase))
                name = BlockRecord.PaperSpaceName;
            if (name.Length == 0)
                throw new InvalidDataException($"DXF line {begin.Line}: a BLOCK without a name.");
            var record = document.BlockRecords.TryGetValue(name, out var existing)
                ? existing
                : document.BlockRecords.TryAdd(new BlockRecord(name));

            int flags = begin.Int(70);
            var block = record.BlockEntity;
            document.SetHandle(block, begin.Handle(5));
            block.Layer = LayerByName(begin.HeadStr(8));
            block.BasePoint = begin.Pt(10);
            block.Comments = begin.Str(4) ?? string.Empty;
            block.XRefPath = (flags & 4) != 0 ? begin.Str(1) ?? string.Empty : string.Empty;
            record.IsUnloaded = (flags & 4) != 0 && (flags & 32) == 0;
            ReadXData(block, begin);

            while (i < records.Count && records[i].Type != "ENDBLK")
            {
                var entity = ReadEntity(records, ref i);
                if (entity is not null)
                    record.Entities.Add(entity);
            }

            if (i >= records.Count)
                throw new InvalidDataException($"DXF line {begin.Line}: block {name} has no ENDBLK.");
            document.SetHandle(record.BlockEnd, records[i].Handle(5));
            i++;
        }
    }

    /// <summary>Reads the entity at index i (with its vertices or attributes) and moves i past it.</summary>
    private Entity? ReadEntity(List<DxfRecord> records, ref int i)
    {
        var record = records[i++];
        Entity? entity;
        switch (record.Type)
        {
            case "LINE":
                entity = new Line(record.Pt(10), record.Pt(11)) { Thickness = record.Dbl(39), Normal = record.Pt(210, XYZ.AxisZ) };
                break;
            case "POINT":
                entity = new Entities.Point(record.Pt(10)) { Normal = record.Pt(210, XYZ.AxisZ) };
                break;
            case "CIRCLE":
                entity = new Circle { Center = record.Pt(10), Radius = record.Dbl(40), Thickness = record.Dbl(39), Normal = record.Pt(210, XYZ.AxisZ) };
                break;
            case "ARC":
                entity = new Arc(record.Pt(10), record.Dbl(40), record.Dbl(50) * DegToRad, record.Dbl(51) * DegToRad)
                {
                    Thickness = record.Dbl(39),
                    Normal = record.Pt(210, XYZ.AxisZ)
                };
                break;
            case "LWPOLYLINE":
                entity = ReadLwPolyline(record);
                break;
            case "POLYLINE":
                entity = ReadPolyline(record, records, ref i);
                break;
            case "TEXT":
                entity = ReadText(new TextEntity(), record, verticalCode: 73);
                break;
            case "ATTDEF":
                var definition = (AttributeDefinition)ReadText(new AttributeDefinition(), record, verticalCode: 74);
                definition.Tag = record.Str(2) ?? string.Empty;
                definition.Prompt = record.Str(3) ?? string.Empty;
                definition.Flags = (AttributeFlags)(record.Int(70) & 15);
                entity = definition;
                break;
            case "ATTRIB":
                var attribute = (AttributeEntity)ReadText(new AttributeEntity(), record, verticalCode: 74);
                attribute.Tag = record.Str(2) ?? string.Empty;
                attribute.Flags = (AttributeFlags)(record.Int(70) & 15);
                entity = attribute;
                break;
            case "MTEXT":
                entity = ReadMText(record);
                break;
            case "INSERT":
                entity = ReadInsert(new Insert(), record, records, ref i);
                break;
            case "ACAD_TABLE":
                entity = ReadInsert(new TableEntity(), record, records, ref i);
                break;
            case "HATCH":
                entity = ReadHatch(record);
                break;
            case "DIMENSION":
                entity = ReadDimension(record);
                break;
            case "LEADER":
                var leader = new Leader { Normal = record.Pt(210, XYZ.AxisZ) };
                for (int p = record.HasSubclassMarkers ? record.HeadEnd : 1; p < record.XDataStart; p++)
                {
                    if (record.Pairs[p].Code == 10)
                        leader.Vertices.Add(record.PointAt(p));
                }

                if (record.Handle(340) is not 0 and var annotation)
                    pendingAnnotations.Add((leader, annotation));
                entity = leader;
                break;
            case "MULTILEADER":
                entity = ReadMultiLeader(record);
                break;
            case "SEQEND" or "VERTEX" or "ATTRIB_ORPHAN":
                Notify($"DXF line {record.Line}: a {record.Type} without its owner is skipped.", NotificationType.Warning);
                return null;
            default:
                entity = new UnknownEntity(record.Type);
                if (reportedKinds.Add(record.Type))
                    Notify($"{record.Type} entities are kept as read but not converted.", NotificationType.NotImplemented);
                break;
        }

        if (entity is Hatch or Dimension or Leader or MultiLeader or TableEntity or UnknownEntity)
            entity.SourceGroups = OwnGroups(record);
        ReadCommon(entity, record);
        return entity;
    }

    private void ReadCommon(Entity entity, DxfRecord record)
    {
        entity.Handle = record.Handle(5);
        entity.Layer = LayerByName(record.HeadStr(8));
        if (record.HeadStr(6) is { } lineType)
            entity.LineType = LineTypeByName(lineType);
        if (record.HeadStr(420) is { } trueColor)
            entity.Color = Color.FromTrueColor(int.Parse(trueColor, CultureInfo.InvariantCulture));
        else if (record.HeadStr(62) is { } color && short.TryParse(color, NumberStyles.Integer, CultureInfo.InvariantCulture, out short index))
            entity.Color = new Color((short)Math.Clamp(Math.Abs((int)index), 0, 256));
        if (record.HeadStr(370) is { } weight && short.TryParse(weight, NumberStyles.Integer, CultureInfo.InvariantCulture, out short lineWeight))
            entity.LineWeight = (LineWeightType)lineWeight;
        if (record.HeadStr(48) is { } scale && double.TryParse(scale, NumberStyles.Float, CultureInfo.InvariantCulture, out double lineTypeScale))
            entity.LineTypeScale = lineTypeScale;
        entity.IsInvisible = record.HeadStr(60) is { } invisible && invisible.Trim() == "1";
        ReadXData(entity, record);
    }

    /// <summary>The groups of the entity's own subclasses, without the head and the extended data.</summary>
    private static List<(int, string)> OwnGroups(DxfRecord record)
    {
        var result = new List<(int, string)>();
        int from = record.HasSubclassMarkers ? record.HeadEnd : 1;
        bool inGroup = false;
        for (int p = from; p < record.XDataStart; p++)
        {
            var pair = record.Pairs[p];
            if (pair.Code == 102)
            {
                inGroup = pair.Value.StartsWith('{');
                continue;
            }

            if (inGroup || (!record.HasSubclassMarkers && pair.Code is 5 or 330 or 8 or 6 or 62 or 420 or 370 or 48 or 60 or 67 or 100))
                continue;
            result.Add((pair.Code, pair.Value));
        }

        return result;
    }

    private static LwPolyline ReadLwPolyline(DxfRecord record)
    {
        var polyline = new LwPolyline
        {
            IsClosed = (record.Int(70) & 1) != 0,
            ConstantWidth = record.Dbl(43),
            Elevation = record.Dbl(38),
            Normal = record.Pt(210, XYZ.AxisZ)
        };
        LwPolyline.Vertex? vertex = null;
        for (int p = record.HasSubclassMarkers ? record.HeadEnd : 1; p < record.XDataStart; p++)
        {
            var pair = record.Pairs[p];
            switch (pair.Code)
            {
                case 10:
                    vertex = new LwPolyline.Vertex(new XY(DxfRecord.ParseDouble(pair), vertex?.Location.Y ?? 0));
                    polyline.Vertices.Add(vertex);
                    break;
                case 20 when vertex is not null:
                    vertex.Location = new XY(vertex.Location.X, DxfRecord.ParseDouble(pair));
                    break;
                case 40 when vertex is not null:
                    vertex.StartWidth = DxfRecord.ParseDouble(pair);
                    break;
                case 41 when vertex is not null:
                    vertex.EndWidth = DxfRecord.ParseDouble(pair);
                    break;
                case 42 when vertex is not null:
                    vertex.Bulge = DxfRecord.ParseDouble(pair);
                    break;
            }
        }

        return polyline;
    }

    private Entity ReadPolyline(DxfRecord record, List<DxfRecord> records, ref int i)
    {
        int flags = record.Int(70);
        var polyline = new Polyline2D
        {
            IsClosed = (flags & 1) != 0,
            StartWidth = record.Dbl(40),
            EndWidth = record.Dbl(41),
            Elevation = record.Pt(10).Z,
            Normal = record.Pt(210, XYZ.AxisZ)
        };
        while (i < records.Count && records[i].Type == "VERTEX")
        {
            var vertexRecord = records[i++];
            // Spline frame control points are not part of the drawn line.
            if ((vertexRecord.Int(70) & 16) != 0)
                continue;
            polyline.Vertices.Add(new Vertex2D(vertexRecord.Pt(10))
            {
                StartWidth = vertexRecord.Dbl(40, polyline.StartWidth),
                EndWidth = vertexRecord.Dbl(41, polyline.EndWidth),
                Bulge = vertexRecord.Dbl(42)
            });
        }

        if (i < records.Count && records[i].Type == "SEQEND")
            i++;
        // ACadSharp reads these as PolyfaceMesh and PolygonMesh entities, and a 3D polyline (flag
        // 8) as Polyline3D. Here all of them become a Polyline2D, and the 3D case raises no
        // notice.
        if ((flags & (16 | 64)) != 0)
        {
            Notify($"DXF line {record.Line}: a polygon mesh or polyface POLYLINE is read as its vertex outline.", NotificationType.NotSupported);
        }

        return polyline;
    }

    private TextEntity ReadText(TextEntity text, DxfRecord record, int verticalCode)
    {
        text.InsertPoint = record.Pt(10);
        text.AlignmentPoint = record.Find(11) >= 0 ? record.Pt(11) : text.InsertPoint;
        text.Height = record.Dbl(40, 1.0);
        text.Value = record.Str(1) ?? string.Empty;
        text.Rotation = record.Dbl(50) * DegToRad;
        text.WidthFactor = record.Dbl(41, 1.0);
        text.ObliqueAngle = record.Dbl(51) * DegToRad;
        text.Style = StyleByName(record.Str(7));
        text.Mirror = (TextMirrorFlag)(record.Int(71) & 6);
        text.HorizontalAlignment = (TextHorizontalAlignment)record.Int(72);
        text.VerticalAlignment = (TextVerticalAlignmentType)record.Int(verticalCode);
        text.Normal = record.Pt(210, XYZ.AxisZ);
        return text;
    }

    private MText ReadMText(DxfRecord record)
    {
        var value = new StringBuilder();
        for (int p = 1; p < record.XDataStart; p++)
        {
            if (record.Pairs[p].Code == 3)
                value.Append(record.Pairs[p].Value);
        }

        value.Append(record.Str(1) ?? string.Empty);
        var mText = new MText(value.ToString())
        {
            InsertPoint = record.Pt(10),
            Height = record.Dbl(40, 1.0),
            RectangleWidth = record.Dbl(41),
            HorizontalWidth = record.Dbl(42),
            AttachmentPoint = (AttachmentPointType)Math.Clamp(record.Int(71, 1), 1, 9),
            LineSpacingStyle = (LineSpacingStyleType)record.Int(73, 1),
            LineSpacing = record.Dbl(44, 1.0),
            Style = StyleByName(record.Str(7)),
            Normal = record.Pt(210, XYZ.AxisZ)
        };
        if (record.Find(11) >= 0)
        {
            var direction = record.Pt(11);
            mText.Rotation = Math.Atan2(direction.Y, direction.X);
        }
        else if (record.Find(50) >= 0)
        {
            mText.Rotation = record.Dbl(50) * DegToRad;
        }

        return mText;
    }

    private Insert ReadInsert(Insert insert, DxfRecord record, List<DxfRecord> records, ref int i)
    {
        insert.InsertPoint = record.Pt(10);
        insert.XScale = record.Dbl(41, 1.0);
        insert.YScale = record.Dbl(42, 1.0);
        insert.ZScale = record.Dbl(43, 1.0);
        insert.Rotation = record.Dbl(50) * DegToRad;
        insert.Normal = record.Pt(210, XYZ.AxisZ);
        pendingBlocks.Add((insert, record.Str(2) ?? string.Empty));
        // Cell contents are not read here: only the insert groups are, and the rest stay in
        // SourceGroups. ACadSharp reads the table's rows and cells.
        if (insert is TableEntity)
            return insert;

        while (i < records.Count && records[i].Type == "ATTRIB")
        {
            var attribute = ReadEntity(records, ref i);
            if (attribute is AttributeEntity held)
                insert.Attributes.Add(held);
        }

        if (i < records.Count && records[i].Type == "SEQEND")
            i++;
        return insert;
    }

    /// <summary>
    /// ACadSharp gives each dimension kind its own class, while here every kind shares one
    /// Dimension with a few fields and the rest stay in SourceGroups.
    /// </summary>
    private Dimension ReadDimension(DxfRecord record)
    {
        string? text = record.Str(1);
        var dimension = new Dimension
        {
            Text = text is null or "<>" ? null : text,
            DefinitionPoint = record.Pt(10),
            TextMiddlePoint = record.Pt(11),
            TextRotation = record.Dbl(53) * DegToRad,
            // Without a stored measurement, the distance between the two definition points.
            Measurement = record.Find(42) >= 0 ? record.Dbl(42) : Distance(record.Pt(13), record.Pt(14)),
            Normal = record.Pt(210, XYZ.AxisZ)
        };
        string styleName = record.Str(3) ?? DimensionStyle.DefaultName;
        dimension.Style = document.DimensionStyles.TryGetValue(styleName, out var style)
            ? style
            : document.DimensionStyles.TryAdd(new DimensionStyle(styleName));
        if (record.Str(2) is { Length: > 0 } block)
            pendingBlocks.Add((dimension, block));
        return dimension;
    }

    private static double Distance(XYZ a, XYZ b)
        => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));

    private Hatch ReadHatch(DxfRecord record)
    {
        var hatch = new Hatch
        {
            PatternName = record.Str(2) ?? string.Empty,
            IsSolid = record.Int(70) == 1,
            Elevation = record.Pt(10).Z,
            Normal = record.Pt(210, XYZ.AxisZ)
        };
        int start = record.Find(91);
        if (start < 0)
            return hatch;
        try
        {
            var cursor = new Cursor(record, start);
            int pathCount = cursor.Int(91);
            for (int path = 0; path < pathCount; path++)
                hatch.Paths.Add(ReadBoundaryPath(cursor, hatch.Elevation));
        }
        catch (InvalidDataException exception)
        {
            Notify($"DXF line {record.Line}: the HATCH boundary could not be read: {exception.Message}", NotificationType.Warning, exception);
            hatch.Paths.Clear();
        }

        return hatch;
    }

    private static Hatch.BoundaryPath ReadBoundaryPath(Cursor cursor, double elevation)
    {
        var path = new Hatch.BoundaryPath();
        int flags = cursor.Int(92);
        if ((flags & 2) != 0)
        {
            bool hasBulge = cursor.Int(72) != 0;
            cursor.Int(73);
            int count = cursor.Int(93);
            for (int v = 0; v < count; v++)
            {
                var vertex = new LwPolyline.Vertex(new XY(cursor.Dbl(10), cursor.Dbl(20)));
                if (hasBulge && cursor.Peek(42))
                    vertex.Bulge = cursor.Dbl(42);
                path.PolylineVertices.Add(vertex);
            }
        }
        else
        {
            int edges = cursor.Int(93);
            for (int e = 0; e < edges; e++)
            {
                int type = cursor.Int(72);
                switch (type)
                {
                    case 1:
                        path.Edges.Add(new Line(new XYZ(cursor.Dbl(10), cursor.Dbl(20), elevation), new XYZ(cursor.Dbl(11), cursor.Dbl(21), elevation)));
                        break;
                    case 2:
                    {
                        var center = new XYZ(cursor.Dbl(10), cursor.Dbl(20), elevation);
                        double radius = cursor.Dbl(40), start = cursor.Dbl(50), end = cursor.Dbl(51);
                        bool ccw = cursor.Int(73) != 0;
                        // Clockwise edges keep their angles negated.
                        path.Edges.Add(ccw
                            ? new Arc(center, radius, start * DegToRad, end * DegToRad)
                            : new Arc(center, radius, -end * DegToRad, -start * DegToRad));
                        break;
                    }
                    case 3:
                    {
                        double cx = cursor.Dbl(10), cy = cursor.Dbl(20), mx = cursor.Dbl(11), my = cursor.Dbl(21);
                        double ratio = cursor.Dbl(40), start = cursor.Dbl(50) * DegToRad, end = cursor.Dbl(51) * DegToRad;
                        bool ccw = cursor.Int(73) != 0;
                        if (!ccw)
                            (start, end) = (-end, -start);
                        while (end <= start)
                            end += 2 * Math.PI;
                        // ACadSharp keeps an ellipse edge as an ellipse, whereas here it becomes
                        // 33 points joined by 32 chords. For example, a full turn from 0 to 2π
                        // steps by π/16.
                        var outline = new LwPolyline { Elevation = elevation };
                        for (int s = 0; s <= 32; s++)
                        {
                            double t = start + (end - start) * s / 32;
                            outline.Vertices.Add(new LwPolyline.Vertex(new XY(
                                cx + mx * Math.Cos(t) - my * ratio * Math.Sin(t),
                                cy + my * Math.Cos(t) + mx * ratio * Math.Sin(t))));
                        }

                        path.Edges.Add(outline);
                        break;
                    }
                    case 4:
                    {
                        cursor.Int(94);
                        cursor.Int(73);
                        cursor.Int(74);
                        int knots = cursor.Int(95), controls = cursor.Int(96);
                        for (int k = 0; k < knots; k++)
                            cursor.Dbl(40);
                        // ACadSharp keeps a spline edge with its knots and control points. Here
                        // knots and weights are read and dropped, and the edge becomes a polyline
                        // through the fit points when there are at least two of them, otherwise
                        // through the control points.
                        var outline = new LwPolyline { Elevation = elevation };
                        for (int c = 0; c < controls; c++)
                        {
                            outline.Vertices.Add(new LwPolyline.Vertex(new XY(cursor.Dbl(10), cursor.Dbl(20))));
                            if (cursor.Peek(42))
                                cursor.Dbl(42);
                        }

                        if (cursor.Peek(97))
                        {
                            int fits = cursor.Int(97);
                            var fitPoints = new List<LwPolyline.Vertex>();
                            for (int f = 0; f < fits; f++)
                                fitPoints.Add(new LwPolyline.Vertex(new XY(cursor.Dbl(11), cursor.Dbl(21))));
                            if (fitPoints.Count >= 2)
                            {
                                outline.Vertices.Clear();
                                outline.Vertices.AddRange(fitPoints);
                            }

                            while (cursor.Peek(12) || cursor.Peek(22) || cursor.Peek(13) || cursor.Peek(23))
                                cursor.Skip();
                        }

                        path.Edges.Add(outline);
                        break;
                    }
                    default:
                        throw new InvalidDataException($"unknown boundary edge type {type}");
                }
            }
        }

        if (cursor.Peek(97))
        {
            int sources = cursor.Int(97);
            for (int s = 0; s < sources; s++)
                cursor.Skip();
        }

        return path;
    }

    /// <summary>Reads pairs in order, each of an expected code.</summary>
    private sealed class Cursor(DxfRecord record, int index)
    {
        public bool Peek(int code) => index < record.XDataStart && record.Pairs[index].Code == code;

        public void Skip() => index++;

        public double Dbl(int code) => DxfRecord.ParseDouble(Take(code));

        public int Int(int code) => DxfRecord.ParseInt(Take(code));

        private DxfPair Take(int code)
        {
            if (!Peek(code))
            {
                string found = index < record.Pairs.Count ? $"group {record.Pairs[index].Code}" : "the end";
                throw new InvalidDataException($"group {code} expected, {found} found");
            }

            return record.Pairs[index++];
        }
    }

    /// <summary>
    /// Only leader roots, their lines and the text context are read. ACadSharp also reads the
    /// multileader's style, arrowheads and other properties.
    /// </summary>
    private static MultiLeader ReadMultiLeader(DxfRecord record)
    {
        var multiLeader = new MultiLeader();
        var context = multiLeader.ContextData;
        MultiLeaderAnnotContext.LeaderRoot? root = null;
        MultiLeaderAnnotContext.LeaderLine? line = null;
        int depth = 0;
        for (int p = 1; p < record.XDataStart; p++)
        {
            var pair = record.Pairs[p];
            switch (depth, pair.Code)
            {
                case (0, 300):
                    depth = 1;
                    break;
                case (1, 302):
                    root = new MultiLeaderAnnotContext.LeaderRoot();
                    context.LeaderRoots.Add(root);
                    depth = 2;
                    break;
                case (1, 301):
                    depth = 0;
                    break;
                case (1, 41):
                    context.TextHeight = DxfRecord.ParseDouble(pair);
                    break;
                case (1, 304):
                    context.TextLabel = pair.Value;
                    break;
                case (1, 12):
                    context.TextLocation = record.PointAt(p);
                    break;
                case (1, 42):
                    context.TextRotation = DxfRecord.ParseDouble(pair);
                    break;
                case (1, 43):
                    context.BoundaryWidth = DxfRecord.ParseDouble(pair);
                    break;
                case (2, 10):
                    root!.ConnectionPoint = record.PointAt(p);
                    break;
                case (2, 304):
                    line = new MultiLeaderAnnotContext.LeaderLine();
                    root!.Lines.Add(line);
                    depth = 3;
                    break;
                case (2, 303):
                    foreach (var done in root!.Lines)
                        done.Points.Add(root.ConnectionPoint);
                    depth = 1;
                    break;
                case (3, 10):
                    line!.Points.Add(record.PointAt(p));
                    break;
                case (3, 305):
                    depth = 2;
                    break;
            }
        }

        return multiLeader;
    }

    // ---------------------------------------------------------------- extended data

    private void ReadXData(CadObject target, DxfRecord record)
    {
        var pairs = record.Pairs;
        int p = record.XDataStart;
        while (p < pairs.Count)
        {
            string appName = pairs[p].Value.Trim();
            p++;
            var records = new List<ExtendedDataRecord>();
            for (; p < pairs.Count && pairs[p].Code != 1001; p++)
            {
                var pair = pairs[p];
                ExtendedDataRecord? item = pair.Code switch
                {
                    1000 => new ExtendedDataString(pair.Value),
                    1002 => new ExtendedDataControlString(pair.Value.Trim() == "}"),
                    1003 => new ExtendedDataLayer(LayerHandle(pair.Value)),
                    1004 => new ExtendedDataBinaryChunk(ParseHex(pair)),
                    1005 => new ExtendedDataHandle(DxfRecord.ParseHandle(pair)),
                    1010 => new ExtendedDataCoordinate(record.PointAt(p)),
                    1011 => new ExtendedDataWorldCoordinate(record.PointAt(p)),
                    1012 => new ExtendedDataDisplacement(record.PointAt(p)),
                    1013 => new ExtendedDataDirection(record.PointAt(p)),
                    1040 => new ExtendedDataReal(DxfRecord.ParseDouble(pair)),
                    1041 => new ExtendedDataDistance(DxfRecord.ParseDouble(pair)),
                    1042 => new ExtendedDataScale(DxfRecord.ParseDouble(pair)),
                    1070 => new ExtendedDataInteger16((short)DxfRecord.ParseInt(pair)),
                    1071 => new ExtendedDataInteger32(DxfRecord.ParseInt(pair)),
                    _ => null
                };
                if (item is not null)
                    records.Add(item);
                else if (pair.Code is not (>= 1020 and <= 1023 or >= 1030 and <= 1033))
                    Notify($"DXF line {pair.Line}: extended data group {pair.Code} is skipped.", NotificationType.Warning);
            }

            var appId = document.AppIds.TryGetValue(appName, out var held) ? held : document.AppIds.TryAdd(new AppId(appName));
            target.ExtendedData.Add(appId, records);
        }
    }

    private ulong LayerHandle(string name)
    {
        if (document.Layers.TryGetValue(name.Trim(), out var layer))
            return layer.Handle;
        return ulong.TryParse(name.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong handle) ? handle : 0;
    }

    private static byte[] ParseHex(DxfPair pair)
    {
        try
        {
            return Convert.FromHexString(pair.Value.Trim());
        }
        catch (FormatException)
        {
            throw DxfRecord.Malformed(pair, "hexadecimal bytes");
        }
    }

    // ---------------------------------------------------------------- objects

    private Dictionary<ulong, (NonGraphicalObject Object, DxfRecord Record)> ReadObjectRecords(List<DxfPair>? pairs)
    {
        var result = new Dictionary<ulong, (NonGraphicalObject, DxfRecord)>();
        if (pairs is null)
            return result;
        foreach (var record in Split(pairs))
        {
            ulong handle = record.Handle(5);
            if (handle == 0 || result.ContainsKey(handle))
                continue;
            NonGraphicalObject item;
            switch (record.Type)
            {
                case "DICTIONARY" or "ACDBDICTIONARYWDFLT":
                    item = new CadDictionary { HardOwnerFlag = record.Int(280) != 0 };
                    break;
                case "XRECORD":
                    item = ReadXRecord(record);
                    break;
                case "DICTIONARYVAR":
                    item = new DictionaryVariable { Value = record.Str(1) ?? string.Empty };
                    break;
                // ACadSharp reads a layout's plot settings and limits, but here only its name is
                // read and the other groups stay in SourceGroups. Object kinds other than these
                // four become UnknownObject, where ACadSharp reads many more.
                case "LAYOUT":
                    item = new Layout { LayoutName = record.Str(1) ?? string.Empty, SourceGroups = OwnObjectGroups(record) };
                    break;
                default:
                    item = new UnknownObject(record.Type, OwnObjectGroups(record));
                    break;
            }

            item.Handle = handle;
            result[handle] = (item, record);
        }

        return result;
    }

    private static List<(int, string)> OwnObjectGroups(DxfRecord record)
    {
        var result = new List<(int, string)>();
        bool inGroup = false, ownerSeen = false;
        for (int p = 1; p < record.XDataStart; p++)
        {
            var pair = record.Pairs[p];
            if (pair.Code == 102)
            {
                inGroup = pair.Value.StartsWith('{');
                continue;
            }

            if (inGroup || pair.Code == 5 || (pair.Code == 330 && !ownerSeen))
            {
                ownerSeen |= pair.Code == 330 && !inGroup;
                continue;
            }

            result.Add((pair.Code, pair.Value));
        }

        return result;
    }

    private static XRecord ReadXRecord(DxfRecord record)
    {
        var xRecord = new XRecord();
        int start = record.Pairs.FindIndex(p => p.Code == 100 && p.Value == "AcDbXrecord");
        start = start < 0 ? 1 : start + 1;
        if (start < record.Pairs.Count && record.Pairs[start].Code == 280)
            start++;
        for (int p = start; p < record.XDataStart; p++)
        {
            var pair = record.Pairs[p];
            if (pair.Code is 5 or 102 or 330 && start == 1)
                continue;
            int code = pair.Code;
            if (code is >= 10 and <= 18 or >= 1010 and <= 1013)
            {
                bool hasZ = p + 2 < record.Pairs.Count && record.Pairs[p + 1].Code == code + 10 && record.Pairs[p + 2].Code == code + 20;
                bool hasY = p + 1 < record.Pairs.Count && record.Pairs[p + 1].Code == code + 10;
                var point = record.PointAt(p);
                xRecord.CreateEntry(code, hasZ ? point : hasY ? new XY(point.X, point.Y) : point.X);
                p += hasZ ? 2 : hasY ? 1 : 0;
                continue;
            }

            xRecord.CreateEntry(code, ValueOf(pair));
        }

        return xRecord;
    }

    /// <summary>The value of a group in the type its code range gives.</summary>
    private static object ValueOf(DxfPair pair) => pair.Code switch
    {
        >= 10 and <= 59 or >= 110 and <= 149 or >= 210 and <= 239 or >= 460 and <= 469 or >= 1010 and <= 1059 => DxfRecord.ParseDouble(pair),
        >= 60 and <= 79 or >= 170 and <= 179 or >= 270 and <= 289 or >= 370 and <= 389 or >= 400 and <= 409 or >= 1060 and <= 1070 => (short)DxfRecord.ParseInt(pair),
        >= 90 and <= 99 or >= 420 and <= 429 or >= 440 and <= 459 or 1071 => DxfRecord.ParseInt(pair),
        >= 160 and <= 169 => long.Parse(pair.Value.Trim(), CultureInfo.InvariantCulture),
        >= 290 and <= 299 => DxfRecord.ParseInt(pair) != 0,
        >= 310 and <= 319 or 1004 => ParseHex(pair),
        105 or >= 320 and <= 369 or >= 390 and <= 399 or >= 480 and <= 481 or 1005 => DxfRecord.ParseHandle(pair),
        _ => pair.Value
    };

    /// <summary>Hangs the objects under the root dictionary as the file's dictionaries hold them.</summary>
    private void LinkObjects(Dictionary<ulong, (NonGraphicalObject Object, DxfRecord Record)> objects)
    {
        var root = objects.Values.FirstOrDefault(o => o.Object is CadDictionary);
        if (root.Object is not CadDictionary rootDictionary)
            return;

        document.SetHandle(document.RootDictionary, rootDictionary.Handle);
        document.RootDictionary.HardOwnerFlag = rootDictionary.HardOwnerFlag;
        var visited = new HashSet<ulong> { rootDictionary.Handle };
        FillDictionary(document.RootDictionary, root.Record, objects, visited);
    }

    private void FillDictionary(CadDictionary dictionary, DxfRecord record, Dictionary<ulong, (NonGraphicalObject Object, DxfRecord Record)> objects, HashSet<ulong> visited)
    {
        for (int p = 1; p < record.XDataStart - 1; p++)
        {
            if (record.Pairs[p].Code != 3 || record.Pairs[p + 1].Code is not (350 or 360))
                continue;
            string name = record.Pairs[p].Value;
            ulong handle = DxfRecord.ParseHandle(record.Pairs[p + 1]);
            if (!objects.TryGetValue(handle, out var child) || !visited.Add(handle) || name.Length == 0 || dictionary.ContainsKey(name))
            {
                if (!objects.ContainsKey(handle))
                    Notify($"DXF line {record.Pairs[p].Line}: dictionary entry '{name}' points to a missing object.", NotificationType.Warning);
                continue;
            }

            dictionary.Add(name, child.Object);
            ReadXData(child.Object, child.Record);
            if (child.Object is CadDictionary inner)
                FillDictionary(inner, child.Record, objects, visited);
        }
    }

    private void ResolvePending()
    {
        foreach (var (entity, name) in pendingBlocks)
        {
            if (!document.BlockRecords.TryGetValue(name, out var block))
            {
                Notify($"Block '{name}' is referenced but not defined.", NotificationType.Warning);
                continue;
            }

            switch (entity)
            {
                case Insert insert:
                    insert.Block = block;
                    break;
                case Dimension dimension:
                    dimension.Block = block;
                    break;
            }
        }

        foreach (var (leader, handle) in pendingAnnotations)
            leader.AssociatedAnnotation = document.GetObject(handle) as Entity;
    }
}
