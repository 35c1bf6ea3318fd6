using CadImport;
using Xunit;

namespace GalriNor.Tests;

public class DxfRoundTripTests
{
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

    /// <summary>
    /// An MTEXT bearing written with the %%d degree code opens with the degree sign.
    /// </summary>
    [Fact]
    public async Task MTextDegreeCodeOpensAsTheDegreeSign()
    {
        var document = new ACadSharp.CadDocument(ACadSharp.ACadVersion.AC1032);
        document.Entities.Add(new ACadSharp.Entities.MText("N 45%%d30' E") { InsertPoint = new CSMath.XYZ(1, 1, 0), Height = 2 });
        string path = Path.Combine(Path.GetTempPath(), $"galrinor_mtext_{Guid.NewGuid():N}.dxf");
        try
        {
            using (var writer = new ACadSharp.IO.DxfWriter(path, document, false))
                writer.Write();
            var result = await new CadEntityImporter().ImportDwgDxfAsync(path);
            Assert.Equal("N 45°30' E", Assert.Single(result.Entities.OfType<GalriNor.App.CAD.Entities.ScMText>()).Text);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
