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
}
