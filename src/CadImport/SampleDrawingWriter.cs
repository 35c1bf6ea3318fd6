using ACadSharp;
using ACadSharp.IO;

namespace CadImport;

/// <summary>
/// Writes an empty drawing as an ASCII DXF file into the output directory and answers the path of
/// the written file.
/// </summary>
internal sealed class SampleDrawingWriter
{
    public const string SampleFileName = "Sample.dxf";

    public string OutputDirectory { get; init; } = string.Empty;

    public CancellationToken CancelToken { get; init; }

    public string WriteSampleDrawing()
    {
        if (string.IsNullOrWhiteSpace(OutputDirectory))
        {
            throw new ArgumentException("The output directory cannot be empty.", nameof(OutputDirectory));
        }

        CancelToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(OutputDirectory);
        string path = Path.Combine(OutputDirectory, SampleFileName);
        var document = new CadDocument();
        using (var writer = new DxfWriter(path, document, false))
        {
            writer.Write();
        }

        return path;
    }
}
