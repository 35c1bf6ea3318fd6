/*
 * Heading source that reports unsupported; Refresh and Reset raise no HeadingChanged events.
 */
namespace ParcelImport;

public sealed class HeadingSensor
{
    public bool IsSupported => false;

    public event Action<HeadingReading>? HeadingChanged;

    public void Refresh()
    {
        _ = HeadingChanged;
    }

    public void Reset()
    {
    }
}
