using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using Xunit;

namespace GalriNor.Tests;

public class DxfRoundTripTests
{
    /// <summary>
    /// A drawing with a line, a closed polyline and a text on a layer, saved as DXF by the
    /// program's exporter and opened back by its importer, keeps the three entities and the layer.
    /// </summary>
    [Fact]
    public async Task SavedDxfOpensBackWithLinePolylineTextAndLayer()
    {
        var drawing = new CadDrawing();
        drawing.Layers.CreateLayer("LOTS");
        drawing.AddEntities(
        [
            new ScLine(new ScPoint(0d, 0d), new ScPoint(10d, 5d), "LOTS", "ByLayer", "ByLayer"),
            new ScPolyline([new ScPoint(0d, 0d), new ScPoint(4d, 0d), new ScPoint(4d, 3d)], "LOTS", isClosed: true),
            new ScDText(new ScPoint(1d, 1d), "LOT 12", 2.5f, "LOTS", "ByLayer", "ByLayer"),
        ]);

        string folder = Directory.CreateTempSubdirectory("galrinor_dxf_").FullName;
        try
        {
            string path = Path.Combine(folder, "lot.dxf");
            var written = await new DxfExporter().ExportAsync(path, drawing, "lot", null, new CadNodSidecarData(), null);
            Assert.Equal(3, written.EntityCount);
            Assert.True(File.Exists(written.SidecarPath));

            var opened = await new CadEntityImporter().ImportDwgDxfAsync(path);
            Assert.Contains(opened.Layers, layer => layer.Name == "LOTS");
            Assert.All(opened.Entities, entity => Assert.Equal("LOTS", entity.LayerName));

            var line = Assert.Single(opened.Entities.OfType<ScLine>());
            Assert.Equal((10d, 5d), (line.End.PreciseX, line.End.PreciseY));
            var polyline = Assert.Single(opened.Entities.OfType<ScPolyline>());
            Assert.True(polyline.IsClosed);
            Assert.Equal([0d, 4d, 4d], polyline.Vertices.Select(vertex => vertex.PreciseX));
            Assert.Equal([0d, 0d, 3d], polyline.Vertices.Select(vertex => vertex.PreciseY));
            var text = Assert.Single(opened.Entities.OfType<ScText>());
            Assert.Equal("LOT 12", text.TextString);
            Assert.Equal(2.5f, text.Height);
            Assert.Equal(3, opened.Entities.Count);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Opening a missing file, a file of another type or a broken DXF fails with an error, not an
    /// empty drawing.
    /// </summary>
    [Fact]
    public async Task OpeningMissingWrongTypeOrBrokenFilesFails()
    {
        var importer = new CadEntityImporter();
        string folder = Directory.CreateTempSubdirectory("galrinor_dxf_").FullName;
        try
        {
            await Assert.ThrowsAsync<FileNotFoundException>(() => importer.ImportDwgDxfAsync(Path.Combine(folder, "none.dxf")));

            string text = Path.Combine(folder, "lot.txt");
            File.WriteAllText(text, "0\nEOF\n");
            await Assert.ThrowsAsync<NotSupportedException>(() => importer.ImportDwgDxfAsync(text));

            string broken = Path.Combine(folder, "broken.dxf");
            File.WriteAllText(broken, "0\nSECTION\n2\nENTITIES\n0\nLINE\n10\nnot-a-number\n0\nENDSEC\n0\nEOF\n");
            await Assert.ThrowsAsync<InvalidDataException>(() => importer.ImportDwgDxfAsync(broken));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
