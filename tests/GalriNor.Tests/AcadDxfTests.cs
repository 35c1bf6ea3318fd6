/*
 * Tests the DXF writer and reader on a round trip, checks that bad input fails with the expected
 * exception, and covers two drawing conversions: a layer mapping file and the parcel NMAX
 * migration. The round trip builds one document with an application id, a locked red layer, a
 * block holding a circle and an attribute definition, and four model-space entities. It writes
 * that document to a temporary file, reads it back and compares the results. Each test that writes
 * to disk uses a fresh temporary path and deletes it in a finally block, so a failing assertion
 * leaves no file behind.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using Xunit;

namespace GalriNor.Tests;

/// <summary>
/// The DXF stand-in (stubs/ACadSharp): the program's DXF save and open code is not in the build
/// yet, so these go through the stand-in's writer and reader directly.
/// </summary>
public class AcadDxfTests
{
    [Fact]
    public void WrittenDxfReadsBackWithEntitiesLayersAndBlocks()
    {
        var document = new CadDocument(ACadVersion.AC1032);
        // TryAdd returns the instance the table holds, so the extended data and the entities below
        // refer to table entries.
        var app = document.AppIds.TryAdd(new AppId("SURVEY"));
        var layer = document.Layers.TryAdd(new Layer("Lots") { Color = new Color(1), Flags = LayerFlags.Locked });
        var block = new BlockRecord("MONUMENT");
        document.BlockRecords.Add(block);
        // The radius 0.5 is checked after an insert scaled by 2, so the exploded circle must come
        // back with radius 1.0.
        block.Entities.Add(new Circle { Radius = 0.5 });
        block.Entities.Add(new AttributeDefinition { Tag = "NO", Value = "1", Height = 1 });

        var line = new Line(new XYZ(0, 0, 0), new XYZ(10, 5, 0)) { Layer = layer };
        line.ExtendedData.Add(app, [new ExtendedDataString("corner 1"), new ExtendedDataReal(2.5)]);
        document.Entities.Add(line);
        var polyline = new LwPolyline { IsClosed = true, Layer = layer };
        // Only the first vertex gets a bulge; the check at 841 reads that same vertex back.
        polyline.Vertices.Add(new LwPolyline.Vertex(new XY(0, 0)) { Bulge = 0.5 });
        polyline.Vertices.Add(new LwPolyline.Vertex(new XY(4, 0)));
        polyline.Vertices.Add(new LwPolyline.Vertex(new XY(4, 3)));
        document.Entities.Add(polyline);
        // The \P code is an MText paragraph break, which PlainText gives back as a newline.
        document.Entities.Add(new MText("Lot 12\\PBlock 3") { InsertPoint = new XYZ(1, 1, 0), Height = 2 });
        var insert = new Insert(block) { InsertPoint = new XYZ(20, 20, 0), XScale = 2, YScale = 2 };
        // The insert takes one attribute from the block's single attribute definition; its value
        // is set here and compared after reading.
        insert.Attributes.Single().Value = "42";
        document.Entities.Add(insert);

        string path = Path.Combine(Path.GetTempPath(), $"acad_dxf_test_{Guid.NewGuid():N}.dxf");
        try
        {
            using (var writer = new DxfWriter(path, document, false))
                writer.Write();
            CadDocument read = DxfReader.Read(path);

            // Only model-space entities are listed, in the order they were added. The block's
            // circle and attribute definition must stay inside the block.
            Assert.Equal(["LINE", "LWPOLYLINE", "MTEXT", "INSERT"], read.Entities.Select(e => e.ObjectName));
            var readLine = Assert.IsType<Line>(read.Entities[0]);
            Assert.Equal(new XYZ(10, 5, 0), readLine.EndPoint);
            Assert.Equal("Lots", readLine.Layer!.Name);
            Assert.True(readLine.ExtendedData.TryGet("SURVEY", out var xdata));
            Assert.Equal(["corner 1", 2.5], xdata.Records.Select(r => r.RawValue));

            var readPolyline = Assert.IsType<LwPolyline>(read.Entities[1]);
            Assert.True(readPolyline.IsClosed);
            Assert.Equal(0.5, readPolyline.Vertices[0].Bulge);
            Assert.Equal("Lot 12\nBlock 3", ((MText)read.Entities[2]).PlainText);

            Assert.True(read.Layers.TryGetValue("Lots", out var readLayer));
            Assert.Equal(1, readLayer.Color.Index);
            Assert.True(readLayer.Flags.HasFlag(LayerFlags.Locked));

            var readInsert = Assert.IsType<Insert>(read.Entities[3]);
            Assert.Equal("MONUMENT", readInsert.Block!.Name);
            Assert.Equal("42", readInsert.Attributes.Single().Value);
            Assert.Equal(["CIRCLE", "ATTDEF"], readInsert.Block.Entities.Select(e => e.ObjectName));
            // Worked number: block radius 0.5 times an X and Y scale of 2 gives 1.0.
            Assert.Equal(1.0, Assert.IsType<Circle>(readInsert.Explode().First()).Radius);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MalformedDxfThrows()
    {
        string path = Path.Combine(Path.GetTempPath(), $"acad_dxf_bad_{Guid.NewGuid():N}.dxf");
        try
        {
            File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n0\nLINE\n10\nnot-a-number\n0\nENDSEC\n0\nEOF\n");
            var error = Assert.Throws<InvalidDataException>(() => DxfReader.Read(path));
            Assert.Contains("line 8", error.Message);

            // Text that is not a binary drawing must make the DWG reader refuse the file rather
            // than parse it.
            File.WriteAllText(path, "AC1032 binary drawing");
            Assert.Throws<NotSupportedException>(() => DwgReader.Read(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// A mapping row OLD=NEW|red|DASHED gives the renamed layer colour red and linetype DASHED.
    /// </summary>
    [Fact]
    public void LayerMappingRowSetsTheColourAndLinetypeItNames()
    {
        var drawing = new CadImport.CadDrawing();
        drawing.Layers.Add(new GalriNor.App.CAD.Models.CadLayer("OLD"));
        string path = Path.GetTempFileName();
        try
        {
            // The row renames OLD to NEW, and the colour named red is compared below against the
            // name of ACI colour 1.
            File.WriteAllText(path, "OLD=NEW|red|DASHED\n");
            var result = new Boundary.LayerMappingLoader().ApplyMapping(drawing, path);
            var layer = drawing.Layers.TryFindByName("NEW");
            Assert.NotNull(layer);
            Assert.Equal("DASHED", layer.LineTypeName);
            Assert.Equal(Platform.LayerStandards.ColorAciToName(1), layer.ColorName);
            Assert.Equal(1, result.StyledLayers);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// A parcel (non consolidation-subdivision) NMAX conversion moves polylines off the legacy
    /// boundary layer onto the parcel boundary layer, and does not put polylines from the legacy
    /// layer that consolidation-subdivision treats as tie lines there.
    /// </summary>
    [Fact]
    public void NMaxParcelConversionMovesOnlyLegacyBoundaryPolylinesToTheParcelBoundaryLayer()
    {
        // Both polylines have the same open three-vertex shape, so only their layer decides where
        // the migration puts them.
        GalriNor.App.CAD.Entities.ScPolyline On(string layer) => new([new(0d, 0d), new(10d, 0d), new(10d, 5d)], layer);
        var drawing = new CadImport.CadDrawing();
        var boundary = On(Localization.StringTable.Cjb());
        var tieLine = On(Localization.StringTable.CjA());
        drawing.AddEntityInternal(boundary);
        drawing.AddEntityInternal(tieLine);

        var result = new Boundary.NMaxMigrator().MigrateDrawing(drawing, new GalriNor.App.CAD.Models.CadNodSidecarData(), GalriNor.App.Models.Survey.NMaxConversionType.Parcel, false, null);
        Assert.True(result.Success);
        Assert.Equal(Localization.StringTable.jG(), boundary.LayerName);
        Assert.NotEqual(Localization.StringTable.jG(), tieLine.LayerName);
    }
}
