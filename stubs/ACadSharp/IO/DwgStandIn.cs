// Stands in for the ACadSharp library's DWG reader and writer. This is NOT the binary DWG format:
// the stand-in's own DWG form is one marker line followed by the document as ASCII DXF text, so
// the program's DWG open and save paths run and read back what they wrote. A real (binary) DWG
// file is refused with a NotSupportedException, which the callers' own error path reports.
using System.Text;

namespace ACadSharp.IO;

internal static class DwgStandIn
{
    public const string Marker = "ACADSHARP-STANDIN-DWG 1";
}

public class DwgReader : IDisposable
{
    private readonly Stream stream;
    private readonly bool ownsStream;

    public DwgReader(string filename) : this(File.OpenRead(filename), ownsStream: true)
    {
    }

    public DwgReader(Stream stream) : this(stream, ownsStream: false)
    {
    }

    private DwgReader(Stream stream, bool ownsStream)
    {
        this.stream = stream;
        this.ownsStream = ownsStream;
    }

    public event NotificationEventHandler? OnNotification;

    public static CadDocument Read(string filename, NotificationEventHandler? notification = null)
    {
        using var reader = new DwgReader(filename);
        if (notification is not null)
            reader.OnNotification += notification;
        return reader.Read();
    }

    public static CadDocument Read(Stream stream, NotificationEventHandler? notification = null)
    {
        using var reader = new DwgReader(stream);
        if (notification is not null)
            reader.OnNotification += notification;
        return reader.Read();
    }

    /// <summary>
    /// Where ACadSharp decodes a binary DWG of the version named in its first six bytes, this stub
    /// reads only its own form and hands the bytes after the marker line to the DXF reader.
    /// </summary>
    public CadDocument Read()
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        byte[] bytes = buffer.ToArray();
        byte[] marker = Encoding.ASCII.GetBytes(DwgStandIn.Marker);
        if (bytes.Length < marker.Length || !bytes.AsSpan(0, marker.Length).SequenceEqual(marker))
        {
            string version = bytes.Length >= 6 ? Encoding.ASCII.GetString(bytes, 0, 6) : string.Empty;
            throw new NotSupportedException(version.StartsWith("AC", StringComparison.Ordinal)
                ? $"Binary DWG files ({version}) are not read here; save the drawing as DXF."
                : "The file is not a DWG file.");
        }

        int start = Array.IndexOf(bytes, (byte)'\n', marker.Length) + 1;
        using var dxf = new MemoryStream(bytes, start, bytes.Length - start);
        using var reader = new DxfReader(dxf);
        reader.OnNotification += (sender, e) => OnNotification?.Invoke(this, e);
        return reader.Read();
    }

    public void Dispose()
    {
        if (ownsStream)
            stream.Dispose();
        GC.SuppressFinalize(this);
    }
}

public class DwgWriter : IDisposable
{
    private readonly Stream stream;
    private readonly bool ownsStream;
    private readonly CadDocument document;

    public DwgWriter(string filename, CadDocument document) : this(File.Create(filename), document, ownsStream: true)
    {
    }

    public DwgWriter(Stream stream, CadDocument document) : this(stream, document, ownsStream: false)
    {
    }

    private DwgWriter(Stream stream, CadDocument document, bool ownsStream)
    {
        this.stream = stream;
        this.ownsStream = ownsStream;
        this.document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public void Write()
    {
        // ACadSharp's DwgWriter writes binary DWG. This one writes the marker line, ending in CR
        // LF, and then the document as ASCII DXF.
        stream.Write(Encoding.ASCII.GetBytes(DwgStandIn.Marker + "\r\n"));
        using var writer = new DxfWriter(stream, document, false);
        writer.Write();
    }

    public void Dispose()
    {
        if (ownsStream)
            stream.Dispose();
        GC.SuppressFinalize(this);
    }
}
